# Removes all previous schedules and ends all attempts to run TSLaunch on this computer.
$tasks = @(Get-ScheduledTask -TaskName 'TSLaunch*' -ErrorAction SilentlyContinue)
$tasks | Unregister-ScheduledTask -Confirm:$false
Write-Output "Removed $($tasks.Count) TSLaunch scheduled task(s)."
