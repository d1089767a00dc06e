# Enable-DicomInbound.ps1: lets programs on this PC send DICOM to DradeZa (loopback exemption for its package), now and after every restart. Safe to run again.
param(
    [string]$PackageFamilyName = 'FensaRia.DradeZa_ytf96cz97jc64'
)

$ErrorActionPreference = 'Stop'
$taskName = 'DradeZaDicomInbound'
$exe = Join-Path $env:SystemRoot 'System32\CheckNetIsolation.exe'

# CheckNetIsolation lets loopback connections in only while it runs, so a task starts it at every restart.
if (Get-ScheduledTask -TaskName $taskName -ErrorAction SilentlyContinue) {
    Stop-ScheduledTask -TaskName $taskName
}
$action = New-ScheduledTaskAction -Execute $exe -Argument "LoopbackExempt -is -n=$PackageFamilyName"
$trigger = New-ScheduledTaskTrigger -AtStartup
$principal = New-ScheduledTaskPrincipal -UserId 'SYSTEM' -LogonType ServiceAccount -RunLevel Highest
$settings = New-ScheduledTaskSettingsSet -ExecutionTimeLimit ([TimeSpan]::Zero) -AllowStartIfOnBatteries -DontStopIfGoingOnBatteries
Register-ScheduledTask -TaskName $taskName -Action $action -Trigger $trigger -Principal $principal -Settings $settings -Force | Out-Null
Start-ScheduledTask -TaskName $taskName

Write-Host "Programs on this PC can now send DICOM to $PackageFamilyName (scheduled task $taskName)."
