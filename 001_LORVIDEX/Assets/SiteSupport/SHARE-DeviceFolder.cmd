<# : SHARE-DeviceFolder.cmd - the DradeZa device share kit - this cmd header runs the rest of the file as PowerShell
@echo off
set "KIT=%~f0"
powershell -NoProfile -Command "& ([ScriptBlock]::Create([IO.File]::ReadAllText($env:KIT))) %*"
pause
exit /b
#>
# Run it on the PC that holds the device folder (CIRRUS, Optos or EyeSuite): it shares that folder for a local
# account it makes (the same account on a rerun) and gives that account read access, allows file sharing (TCP 445)
# from its own network and from the address given with -AllowFrom, and prints the connection code for DradeZa.
param([string]$AllowFrom)
$ErrorActionPreference = 'Stop'

$me = New-Object Security.Principal.WindowsPrincipal([Security.Principal.WindowsIdentity]::GetCurrent())
if (-not $me.IsInRole([Security.Principal.WindowsBuiltInRole]::Administrator)) {
    Write-Host 'The kit needs administrator rights: Windows asks for them, and the kit goes on in a new window.'
    $arguments = '/c ""' + $env:KIT + '"'
    if ($AllowFrom) { $arguments += ' -AllowFrom ' + $AllowFrom }
    Start-Process cmd.exe -Verb RunAs -ArgumentList ($arguments + '"')
    return
}

$labels = @{ '1' = 'CIRRUS'; '2' = 'Optos'; '3' = 'EyeSuite' }
do { $label = $labels[(Read-Host 'Which device folder is on this PC? 1 = CIRRUS, 2 = Optos, 3 = EyeSuite').Trim()] } until ($label)
do { $folder = (Read-Host ('The ' + $label + ' folder on this PC (its full path)')).Trim().Trim('"') } until ($folder -and (Test-Path -LiteralPath $folder -PathType Container))
$folder = (Get-Item -LiteralPath $folder).FullName

$pc = $env:COMPUTERNAME
$user = 'DradeZaShare'
$share = 'DradeZa-' + $label

# The local account, with a new password on each run.
$chars = 'abcdefghijkmnopqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789'
$bytes = New-Object byte[] 20
do {
    [Security.Cryptography.RandomNumberGenerator]::Create().GetBytes($bytes)
    $password = -join ($bytes | ForEach-Object { $chars[$_ % $chars.Length] })
} until ($password -cmatch '[a-z]' -and $password -cmatch '[A-Z]' -and $password -match '[0-9]')
$secret = ConvertTo-SecureString $password -AsPlainText -Force
if (Get-LocalUser -Name $user -ErrorAction SilentlyContinue) {
    Set-LocalUser -Name $user -Password $secret -PasswordNeverExpires $true
    Enable-LocalUser -Name $user
} else {
    New-LocalUser -Name $user -Password $secret -PasswordNeverExpires -Description 'Reads a device folder for DradeZa' | Out-Null
}

# The share, and read access for the account (share and folder).
if (Get-SmbShare -Name $share -ErrorAction SilentlyContinue) { Remove-SmbShare -Name $share -Force }
New-SmbShare -Name $share -Path $folder -ReadAccess "$pc\$user" | Out-Null
icacls $folder /grant "$pc\${user}:(OI)(CI)RX" | Out-Null
if ($LASTEXITCODE -ne 0) { throw ('icacls could not give ' + $user + ' read access to ' + $folder) }

# File sharing (TCP 445) from this PC's own network, and from -AllowFrom when given.
$rule = 'DradeZa device share (TCP 445)'
Get-NetFirewallRule -DisplayName $rule -ErrorAction SilentlyContinue | Remove-NetFirewallRule
$from = @('LocalSubnet')
if ($AllowFrom) { $from += $AllowFrom }
New-NetFirewallRule -DisplayName $rule -Direction Inbound -Protocol TCP -LocalPort 445 -RemoteAddress $from -Action Allow | Out-Null

# The connection code: IASHARE1. + base64url JSON {kind, pc, addresses, share, user, password}.
$addresses = [string[]]@(Get-NetIPAddress -AddressFamily IPv4 -AddressState Preferred | Where-Object { $_.IPAddress -notlike '127.*' -and $_.IPAddress -notlike '169.254.*' } | ForEach-Object { $_.IPAddress })
$json = [ordered]@{ kind = $label.ToLowerInvariant(); pc = $pc; addresses = $addresses; share = $share; user = $user; password = $password } | ConvertTo-Json -Compress
$code = 'IASHARE1.' + [Convert]::ToBase64String([Text.Encoding]::UTF8.GetBytes($json)).TrimEnd('=').Replace('+', '-').Replace('/', '_')

Write-Host ''
Write-Host ('Shared ' + $folder + ' as \\' + $pc + '\' + $share + ' with read access for ' + $pc + '\' + $user + '.')
Write-Host ('File sharing (TCP 445) is allowed from ' + ($from -join ', ') + '.')
Write-Host ''
Write-Host ('Paste this connection code into DradeZa (the ' + $label + ' card, Connection code, Use code):')
Write-Host ''
Write-Host $code
Write-Host ''
