# Uninstalls UPGBackground from this computer.
$keys = 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\*', 'HKLM:\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\*'
$apps = @(Get-ItemProperty -Path $keys -ErrorAction SilentlyContinue | Where-Object { $_.DisplayName -like '*UPGBackground*' })
if ($apps.Count -eq 0) {
    Write-Output "UPGBackground is not installed."
}
foreach ($app in $apps) {
    if ($app.WindowsInstaller -eq 1) {
        $process = Start-Process -FilePath 'msiexec.exe' -ArgumentList "/x $($app.PSChildName) /qn /norestart" -Wait -PassThru
    }
    else {
        $process = Start-Process -FilePath 'cmd.exe' -ArgumentList "/c $($app.UninstallString)" -Wait -PassThru
    }
    Write-Output "Uninstalled $($app.DisplayName) $($app.DisplayVersion), exit code $($process.ExitCode)."
}
