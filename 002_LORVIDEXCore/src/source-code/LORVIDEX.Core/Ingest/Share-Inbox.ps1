# Share-Inbox.ps1 - DradeZa's Set up sharing (Config > Devices), started as administrator by Set-Up-Sharing.cmd.
# Shares the inbox and each device folder under it for the one device account, checks each share, and writes
# result.json for the Devices cards (and, when the password works, secret.txt: the run id, then the password).
param(
    [string]$InboxRoot,
    [string]$DeviceFolders,
    [string]$AppHandover,
    [string]$ResultPath,
    [string]$SecretOutPath,
    [string]$RunId,
    [switch]$PauseOnlyOnFailure
)

# The handover the app wrote: the mode (new or known), the password, the device account. It is spent here.
$mode = ''
$password = ''
$account = ''
$handoverRead = 'none'
if (Test-Path -LiteralPath $AppHandover) {
    $lines = [IO.File]::ReadAllLines($AppHandover)
    if ($lines.Count -gt 0) { $mode = $lines[0].Trim() }
    if ($lines.Count -gt 1) { $password = $lines[1] }
    if ($lines.Count -gt 2) { $account = $lines[2].Trim() }
    $handoverRead = 'app-' + $mode
    Remove-Item -LiteralPath $AppHandover -Force
}
if ($account -eq '') { $account = 'unified' }
$user = $account.Substring($account.LastIndexOf('\') + 1)
$domain = '.'
$deviceAccount = $env:COMPUTERNAME + '\' + $user
if ($account.Contains('\')) {
    $domain = $account.Substring(0, $account.LastIndexOf('\'))
    $deviceAccount = $account
}
Write-Host "Device account: $deviceAccount"

Add-Type -Namespace DradeZa -Name Logon -MemberDefinition @'
[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
static extern bool LogonUser(string user, string domain, string password, int logonType, int provider, out IntPtr token);
[DllImport("kernel32.dll")]
static extern bool CloseHandle(IntPtr handle);
// 0 when the password signs in over the network, otherwise the Windows error.
public static int Check(string user, string domain, string password)
{
    IntPtr token;
    if (LogonUser(user, domain, password, 3, 0, out token)) { CloseHandle(token); return 0; }
    return Marshal.GetLastWin32Error();
}
'@

# The account: made now with the handover's password (mode new, no such account yet), otherwise its password is tried.
$created = $false
$createdWith = ''
$passwordCheck = ''
if ($mode -eq 'new' -and $password -ne '' -and -not (Get-LocalUser -Name $user -ErrorAction SilentlyContinue)) {
    try {
        New-LocalUser -Name $user -Password (ConvertTo-SecureString $password -AsPlainText -Force) -PasswordNeverExpires -ErrorAction Stop | Out-Null
        $created = $true
        $createdWith = 'given'
        $passwordCheck = 'set-now'
        Write-Host "Created the account $deviceAccount."
    } catch {
        $passwordCheck = 'could-not-check'
        Write-Host "FAILED to create the account ${deviceAccount}: $($_.Exception.Message)"
    }
} elseif ($password -ne '') {
    switch ([DradeZa.Logon]::Check($user, $domain, $password)) {
        0 { $passwordCheck = 'works' }
        1326 { $passwordCheck = 'wrong' }
        1909 { $passwordCheck = 'locked' }
        1331 { $passwordCheck = 'disabled' }
        1330 { $passwordCheck = 'expired' }
        1907 { $passwordCheck = 'must-change' }
        1793 { $passwordCheck = 'account-expired' }
        1328 { $passwordCheck = 'not-allowed-now' }
        1385 { $passwordCheck = 'network-sign-in-denied' }
        1329 { $passwordCheck = 'not-allowed-on-this-pc' }
        1327 { $passwordCheck = 'restricted' }
        default { $passwordCheck = 'could-not-check' }
    }
}
$works = $passwordCheck -eq 'works' -or $passwordCheck -eq 'set-now'
Write-Host "Password check: $passwordCheck"

# The inbox and each device folder: shared under its own folder name for the account (change), the account may save in it
# (NTFS modify), and, when the password works, a file is written and removed through the share as the account.
$everyone = ([Security.Principal.SecurityIdentifier]'S-1-1-0').Translate([Security.Principal.NTAccount]).Value
$names = @($DeviceFolders -split '\|' | Where-Object { $_ -ne '' })
$failures = 0
function Set-AccountShare([string]$folder, [string]$path) {
    $outcome = ''
    $problem = ''
    $test = ''
    $open = $false
    try {
        if (-not (Test-Path -LiteralPath $path)) { New-Item -ItemType Directory -Path $path -ErrorAction Stop | Out-Null }
        $existing = Get-SmbShare -Name $folder -ErrorAction SilentlyContinue
        if (-not $existing) {
            New-SmbShare -Name $folder -Path $path -ChangeAccess $deviceAccount -ErrorAction Stop | Out-Null
            $outcome = 'created'
        } elseif ($existing.Path.TrimEnd('\') -ne $path.TrimEnd('\')) {
            $outcome = 'name-taken'
            $problem = "the share name $folder is already used for $($existing.Path)"
        } elseif (Get-SmbShareAccess -Name $folder | Where-Object { $_.AccountName -eq $deviceAccount -and $_.AccessControlType -eq 'Allow' -and ($_.AccessRight -eq 'Full' -or $_.AccessRight -eq 'Change') }) {
            $outcome = 'reused'
        } else {
            Grant-SmbShareAccess -Name $folder -AccountName $deviceAccount -AccessRight Change -Force -ErrorAction Stop | Out-Null
            $outcome = 'reused-access-added'
        }
        if ($problem -eq '') {
            $icacls = icacls $path /grant "${deviceAccount}:(OI)(CI)M" 2>&1
            if ($LASTEXITCODE -ne 0) { $problem = "could not let $deviceAccount save in ${path}: $(($icacls | Out-String).Trim())" }
            $open = [bool](Get-SmbShareAccess -Name $folder | Where-Object { $_.AccountName -eq $everyone -and $_.AccessControlType -eq 'Allow' })
        }
        if ($problem -eq '' -and $works) {
            $unc = '\\localhost\' + $folder
            $net = net use $unc $password "/user:$deviceAccount" 2>&1
            if ($LASTEXITCODE -ne 0) {
                $test = 'failed'
                $problem = "could not sign in to $unc as ${deviceAccount}: $(($net | Out-String).Trim())"
            } else {
                try {
                    $file = Join-Path $unc ('share-check-' + $RunId + '.tmp')
                    Set-Content -LiteralPath $file -Value $RunId -ErrorAction Stop
                    Remove-Item -LiteralPath $file -Force -ErrorAction Stop
                    $test = 'passed'
                } catch {
                    $test = 'failed'
                    $problem = $_.Exception.Message
                }
                net use $unc /delete /y 2>&1 | Out-Null
            }
        }
    } catch {
        if ($outcome -eq '') { $outcome = 'failed' }
        $problem = $_.Exception.Message
    }
    if (-not ($outcome -eq 'created' -or $outcome -eq 'reused' -or $outcome -eq 'reused-access-added') -or $test -eq 'failed' -or $problem -ne '') { $script:failures++ }
    Write-Host "$folder : $outcome $test $problem"
    [pscustomobject]@{ Folder = $folder; ShareName = $folder; Outcome = $outcome; Problem = $problem; Test = $test; OpenToEveryone = $open }
}
$inboxName = $InboxRoot.TrimEnd('\').Substring($InboxRoot.TrimEnd('\').LastIndexOf('\') + 1)
$inbox = Set-AccountShare $inboxName $InboxRoot
$shares = @($names | ForEach-Object { Set-AccountShare $_ (Join-Path $InboxRoot $_) })

# What else this PC shares, and its addresses (the Devices cards use them to choose how device computers connect).
try {
    $otherShares = @(Get-SmbShare -ErrorAction Stop | Where-Object { -not $_.Special -and $names -notcontains $_.Name -and $_.Name -ne $inboxName } | ForEach-Object { $_.Name })
} catch {
    $otherShares = @("(this PC's list of shares could not be read)")
}
$addresses = @(Get-NetIPAddress -AddressFamily IPv4 -ErrorAction SilentlyContinue | ForEach-Object { $_.IPAddress })
$signing = (Get-SmbServerConfiguration -ErrorAction SilentlyContinue).RequireSecuritySignature

# The password goes to the app before the result, so the app finds it when it reads the result.
if ($works) { Set-Content -LiteralPath $SecretOutPath -Value @($RunId, $password) -Encoding UTF8 }
[ordered]@{
    GeneratedAt = (Get-Date).ToString('o')
    RunId = $RunId
    ComputerName = $env:COMPUTERNAME
    InboxRoot = $InboxRoot
    ShareName = $inboxName
    ShareOutcome = $inbox.Outcome
    EndToEndTest = $inbox.Test
    HandoverRead = $handoverRead
    DeviceUser = $user
    DeviceAccount = $deviceAccount
    DeviceUserCreated = $created
    AccountCreatedWith = $createdWith
    PasswordCheck = $passwordCheck
    AppPasswordCheck = $passwordCheck
    ApprovedBy = [Security.Principal.WindowsIdentity]::GetCurrent().Name
    SigningRequired = $signing
    OtherShares = $otherShares
    IPv4Addresses = $addresses
    DeviceShares = @($shares)
    Failures = $failures
} | ConvertTo-Json -Depth 4 | Set-Content -LiteralPath $ResultPath -Encoding UTF8
Write-Host "Wrote $ResultPath ($($names.Count) device folder(s), $failures problem(s))."

if (-not $PauseOnlyOnFailure -or $failures -gt 0 -or -not $works) {
    Read-Host 'Press Enter to close this window' | Out-Null
}
