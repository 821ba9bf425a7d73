# Removes all existing schedules and reruns TSLaunch on this computer.
$tasks = @(Get-ScheduledTask -TaskName 'TSLaunch*' -ErrorAction SilentlyContinue)
$action = $tasks | ForEach-Object { $_.Actions } | Where-Object { $_.Execute } | Select-Object -First 1
$tasks | Unregister-ScheduledTask -Confirm:$false
if (-not $action) {
    Write-Output "No TSLaunch schedule found, nothing to rerun."
    exit
}
$start = @{ FilePath = $action.Execute }
if ($action.Arguments) { $start.ArgumentList = $action.Arguments }
if ($action.WorkingDirectory) { $start.WorkingDirectory = $action.WorkingDirectory }
Start-Process @start
Write-Output "Removed $($tasks.Count) TSLaunch scheduled task(s) and started $($action.Execute) $($action.Arguments)"
