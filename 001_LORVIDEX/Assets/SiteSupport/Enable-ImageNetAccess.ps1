# Enable-ImageNetAccess.ps1: lets DradeZa read IMAGEnet's SQL Server on this PC, then prints its setup code (run by CONNECT-ImageNet.cmd as administrator).
# Arguments: OTHERPC <pc> when DradeZa runs on another PC; KEEP to keep the read-only login's password (the code then carries none).

$PackageFamilyName = 'FensaRia.DradeZa_ytf96cz97jc64'
$Login = 'DradeZaReadOnly'

$OtherPc = ''
$Keep = $false
for ($i = 0; $i -lt $args.Count; $i++) {
    if ($args[$i] -eq 'KEEP') { $Keep = $true }
    elseif ($args[$i] -eq 'OTHERPC' -and $i + 1 -lt $args.Count) { $i++; $OtherPc = $args[$i] }
}

function Invoke-Sql([string]$Server, [string]$Query) {
    $connection = New-Object System.Data.SqlClient.SqlConnection "Server=$Server;Database=master;Integrated Security=True;Connect Timeout=10"
    $connection.Open()
    try {
        $command = $connection.CreateCommand()
        $command.CommandText = $Query
        $reader = $command.ExecuteReader()
        $rows = @()
        while ($reader.Read()) { $rows += $reader.GetValue(0) }
        $reader.Close()
        $rows
    }
    finally { $connection.Close() }
}

function New-SetupCode([string]$Server, [string]$Database, [string]$Login, [string]$Password, [string]$Pc) {
    $fields = [ordered]@{ v = 1; server = $Server; database = $Database; login = $Login }
    if ($Password) { $fields.password = $Password }
    $fields.pc = $Pc
    $fields.made = (Get-Date).ToUniversalTime().ToString('yyyy-MM-ddTHH:mm:ssZ')
    $json = $fields | ConvertTo-Json -Compress
    'IMAGENET1:' + [Convert]::ToBase64String([Text.Encoding]::UTF8.GetBytes($json)).TrimEnd('=').Replace('+', '-').Replace('/', '_')
}

function Write-Problem([string]$Text) { Write-Host ('PROBLEM: ' + $Text) -ForegroundColor Red }

# IMAGEnet's SQL instance: the first one holding a database with the dbo.Media table.
$found = $null
foreach ($root in 'HKLM:\SOFTWARE\Microsoft\Microsoft SQL Server', 'HKLM:\SOFTWARE\WOW6432Node\Microsoft\Microsoft SQL Server') {
    $key = Get-Item "$root\Instance Names\SQL" -ErrorAction SilentlyContinue
    if (-not $key) { continue }
    foreach ($instance in $key.GetValueNames()) {
        if ($found) { break }
        $local = if ($instance -eq 'MSSQLSERVER') { '.' } else { '.\' + $instance }
        try {
            foreach ($db in Invoke-Sql $local 'SELECT name FROM sys.databases WHERE state = 0 AND HAS_DBACCESS(name) = 1') {
                if ((Invoke-Sql $local ("SELECT OBJECT_ID(N'[" + $db.Replace(']', ']]').Replace("'", "''") + "].dbo.Media', N'U')")) -is [int]) {
                    $found = @{ Root = $root; Instance = $instance; Id = $key.GetValue($instance); Local = $local; Database = $db }
                    break
                }
            }
        }
        catch { Write-Host ('SQL Server ' + $local + ' could not be read: ' + $_.Exception.Message) }
    }
}
if (-not $found) {
    Write-Problem ('No database with the dbo.Media table was found on this PC''s SQL Server (signed in as ' + $env:USERDOMAIN + '\' + $env:USERNAME + '). Run this on the PC where IMAGEnet''s SQL Server runs, as a Windows user that can sign in to it.')
    Read-Host 'Press Enter to close'
    exit 1
}
Write-Host ('IMAGEnet database: ' + $found.Database + ' on SQL Server ' + $found.Local)
$config = "$($found.Root)\$($found.Id)"
$service = if ($found.Instance -eq 'MSSQLSERVER') { 'MSSQLSERVER' } else { 'MSSQL$' + $found.Instance }

# A read-only SQL login for IMAGEnet's database.
$Password = ''
$loginName = "N'" + $Login + "'"
$dbName = '[' + $found.Database.Replace(']', ']]') + ']'
try {
    if ($Keep) {
        if (-not (Invoke-Sql $found.Local ('SELECT name FROM sys.server_principals WHERE name = ' + $loginName))) {
            throw ('the login ' + $Login + ' does not exist yet: run CONNECT-ImageNet.cmd without KEEP')
        }
    }
    else {
        $Password = 'Dz-' + [guid]::NewGuid().ToString('N')
        Invoke-Sql $found.Local ('IF NOT EXISTS (SELECT 1 FROM sys.server_principals WHERE name = ' + $loginName + ') CREATE LOGIN [' + $Login + '] WITH PASSWORD = N''' + $Password + '''' +
            ' ELSE ALTER LOGIN [' + $Login + '] WITH PASSWORD = N''' + $Password + '''') | Out-Null
    }
    Invoke-Sql $found.Local ('USE ' + $dbName + '; IF NOT EXISTS (SELECT 1 FROM sys.database_principals WHERE name = ' + $loginName + ') CREATE USER [' + $Login + '] FOR LOGIN [' + $Login + ']; ' +
        'EXEC sp_addrolemember N''db_datareader'', ' + $loginName) | Out-Null
    Write-Host ('Read-only SQL login ' + $Login + ' can read ' + $found.Database + '.')
}
catch { Write-Problem ('The read-only SQL login ' + $Login + ' could not be set up: ' + $_.Exception.Message) }

# TCP/IP on, and SQL logins allowed; SQL Server restarts when either changes.
try {
    $changed = $false
    if ((Get-ItemProperty "$config\MSSQLServer\SuperSocketNetLib\Tcp" -ErrorAction Stop).Enabled -ne 1) {
        Set-ItemProperty "$config\MSSQLServer\SuperSocketNetLib\Tcp" -Name Enabled -Value 1 -ErrorAction Stop
        $changed = $true
    }
    if ((Get-ItemProperty "$config\MSSQLServer").LoginMode -ne 2) {
        Set-ItemProperty "$config\MSSQLServer" -Name LoginMode -Value 2 -ErrorAction Stop
        $changed = $true
    }
    if ($changed) { Restart-Service $service -Force -ErrorAction Stop }
    Write-Host ('SQL Server ' + $found.Local + ' accepts TCP/IP and SQL logins.')
}
catch { Write-Problem ('TCP/IP could not be turned on for SQL Server ' + $found.Local + ': ' + $_.Exception.Message) }

# SQL Server Browser running.
try {
    Set-Service SQLBrowser -StartupType Automatic -ErrorAction Stop
    Start-Service SQLBrowser -ErrorAction Stop
    Write-Host 'SQL Server Browser is running.'
}
catch { Write-Problem ('SQL Server Browser could not be started: ' + $_.Exception.Message) }

# Windows lets DradeZa reach SQL Server: this app on this PC, or the other PC through the firewall.
if ($OtherPc) {
    try {
        $addresses = @([System.Net.Dns]::GetHostAddresses($OtherPc) | ForEach-Object { $_.IPAddressToString })
        $program = (Get-ItemProperty "$config\Setup" -ErrorAction Stop).SQLBinRoot + '\sqlservr.exe'
        Remove-NetFirewallRule -DisplayName "DradeZa SQL Server for $OtherPc", "DradeZa SQL Server Browser for $OtherPc" -ErrorAction SilentlyContinue
        New-NetFirewallRule -DisplayName "DradeZa SQL Server for $OtherPc" -Direction Inbound -Program $program -RemoteAddress $addresses -Action Allow -ErrorAction Stop | Out-Null
        New-NetFirewallRule -DisplayName "DradeZa SQL Server Browser for $OtherPc" -Direction Inbound -Protocol UDP -LocalPort 1434 -RemoteAddress $addresses -Action Allow -ErrorAction Stop | Out-Null
        Write-Host ('Windows lets ' + $OtherPc + ' reach SQL Server on this PC.')
    }
    catch { Write-Problem ('Windows could not be set to let ' + $OtherPc + ' reach SQL Server on this PC: ' + $_.Exception.Message) }
    $server = $env:COMPUTERNAME
}
else {
    CheckNetIsolation.exe LoopbackExempt -a "-n=$PackageFamilyName" | Out-Null
    if ($LASTEXITCODE -eq 0) { Write-Host 'Windows lets DradeZa reach SQL Server on this PC.' }
    else { Write-Problem ('Windows could not be set to let DradeZa (' + $PackageFamilyName + ') reach SQL Server on this PC.') }
    $server = 'localhost'
}
if ($found.Instance -ne 'MSSQLSERVER') { $server += '\' + $found.Instance }

$code = New-SetupCode $server $found.Database $Login $Password $env:COMPUTERNAME
Set-Clipboard -Value $code
Write-Host ''
Write-Host 'Setup code (also copied to the clipboard): paste it into DradeZa, Settings > IMAGEnet 5.'
Write-Host $code -ForegroundColor Green
Write-Host ''
Read-Host 'Press Enter to close'
