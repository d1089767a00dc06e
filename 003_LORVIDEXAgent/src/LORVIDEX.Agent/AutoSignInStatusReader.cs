using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Claims;
using System.Security.Principal;
using LORVIDEX.Core.Hosting;
using LORVIDEX.Core.Net;
using Microsoft.Win32;

namespace LORVIDEX.Agent;

/// <summary>
/// Reads what <see cref="AutoSignInStatus.Evaluate"/> judges: the Winlogon auto-sign-in values, the
/// sign-in notice and idle-lock policies, the setup's four scheduled tasks, the guard's heartbeat file,
/// the setup's last result, and the mains sleep and hibernate timeouts. Each part is read on its own;
/// a part that cannot be read (off Windows: all of them) stays unknown and is named in Error.
/// </summary>
internal static class AutoSignInStatusReader
{
    private const string WinlogonKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";
    private const string SystemPolicyKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
    private const string AdministratorsSid = "S-1-5-32-544";

    /// <summary>The file the guard task rewrites on every run, in the setup's tools folder.</summary>
    public const string GuardStateFileName = "guard-state.txt";

    public static AutoSignInFacts Read(bool probeSecret)
    {
        var facts = new AutoSignInFacts
        {
            MachineName = Environment.MachineName,
            AgentUserDomain = Environment.UserDomainName,
            AgentUserName = Environment.UserName
        };
        var errors = new List<string>();
        Part(errors, "winlogon", () => ReadWinlogon(facts));
        Part(errors, "policy", () => ReadPolicies(facts));
        Part(errors, "tasks", () => ReadTasks(facts), () =>
            facts.SignInTask = facts.StartTask = facts.GuardTask = facts.ShutdownTask = AutoSignInStatus.TaskError);
        Part(errors, "guard", () => ReadToolsFolder(facts, DateTimeOffset.UtcNow));
        Part(errors, "power", () => ReadSleep(facts));
        Part(errors, "admin", () => facts.AccountIsLocalAdmin = AccountIsLocalAdmin(facts));
        if (probeSecret) Part(errors, "secret", () => facts.PasswordSecret = ProbeStoredPassword(), () => facts.PasswordSecret = AutoSignInStatus.TaskError);
        facts.PartOfDomain = string.Equals(NetworkFactsPublisher.Current?.Latest?.MembershipKind,
            NetworkFacts.MembershipDomain, StringComparison.OrdinalIgnoreCase);
        facts.Error = errors.Count == 0 ? null : string.Join("; ", errors);
        return facts;
    }

    private static void Part(List<string> errors, string name, Action read, Action unknown = null)
    {
        try { read(); }
        catch (Exception exception)
        {
            unknown?.Invoke();
            errors.Add(name + " unavailable (" + exception.GetType().Name + ")");
        }
    }

    private static RegistryKey OpenLocalMachine(string path)
    {
        using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        return hive.OpenSubKey(path, false);
    }

    private static string Text(RegistryKey key, string name) =>
        key?.GetValue(name) is { } value ? Convert.ToString(value, CultureInfo.InvariantCulture) : null;

    private static int? Number(RegistryKey key, string name) =>
        int.TryParse(Text(key, name)?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : null;

    private static void ReadWinlogon(AutoSignInFacts facts)
    {
        using var winlogon = OpenLocalMachine(WinlogonKey);
        if (winlogon is null) return;
        facts.AutoAdminLogon = Text(winlogon, "AutoAdminLogon");
        facts.ForceAutoLogon = Text(winlogon, "ForceAutoLogon");
        facts.DefaultUserName = Text(winlogon, "DefaultUserName");
        facts.DefaultDomainName = Text(winlogon, "DefaultDomainName");
        facts.AutoLogonCountPresent = winlogon.GetValue("AutoLogonCount") is not null;
        // Only whether a password is there; its text is never kept.
        facts.PlainTextPasswordInRegistry = !string.IsNullOrEmpty(Text(winlogon, "DefaultPassword"));
        if (!string.IsNullOrWhiteSpace(Text(winlogon, "LegalNoticeCaption")) || !string.IsNullOrWhiteSpace(Text(winlogon, "LegalNoticeText")))
            facts.SignInNoticePolicy = true;
    }

    /// <summary>The sign-in notice, the machine inactivity limit (else this user's secure screen saver),
    /// and whether Windows may sign this user back in after an update restart.</summary>
    private static void ReadPolicies(AutoSignInFacts facts)
    {
        using (var policy = OpenLocalMachine(SystemPolicyKey))
        {
            if (!string.IsNullOrWhiteSpace(Text(policy, "LegalNoticeCaption")) || !string.IsNullOrWhiteSpace(Text(policy, "LegalNoticeText")))
                facts.SignInNoticePolicy = true;
            if (Number(policy, "InactivityTimeoutSecs") is > 0 and var inactivity) facts.IdleLockSeconds = inactivity;
            if (Number(policy, "DisableAutomaticRestartSignOn") == 1) facts.LastUserRestartSignInOff = true;
        }
        if (facts.IdleLockSeconds is null)
        {
            using var desktop = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop", false);
            if (Text(desktop, "ScreenSaveActive") == "1" && Text(desktop, "ScreenSaverIsSecure") == "1" &&
                Number(desktop, "ScreenSaveTimeOut") is > 0 and var screenSaver)
                facts.IdleLockSeconds = screenSaver;
        }
        if (facts.LastUserRestartSignInOff is null)
        {
            using var identity = WindowsIdentity.GetCurrent();
            using var arso = OpenLocalMachine(WinlogonKey + @"\UserARSO\" + identity.User?.Value);
            if (Number(arso, "OptOut") is { } optOut) facts.LastUserRestartSignInOff = optOut == 1;
        }
    }

    /// <summary>The setup's tasks in the Task Scheduler root folder, through its COM service.</summary>
    private static void ReadTasks(AutoSignInFacts facts)
    {
        var type = Type.GetTypeFromProgID("Schedule.Service", true);
        dynamic service = Activator.CreateInstance(type);
        service.Connect();
        dynamic root = service.GetFolder("\\");
        var hasUser = !string.IsNullOrWhiteSpace(facts.DefaultUserName);
        var taskUser = hasUser
            ? AutoSignInStatus.TaskSafeUser(string.IsNullOrWhiteSpace(facts.DefaultDomainName) ? facts.MachineName : facts.DefaultDomainName.Trim(), facts.DefaultUserName.Trim())
            : AutoSignInStatus.TaskSafeUser(facts.AgentUserDomain, facts.AgentUserName);
        object folder = root;
        facts.SignInTask = TaskState(folder, AutoSignInStatus.SignInTaskPrefix + taskUser, out var signInTask);
        facts.StartTask = TaskState(folder, AutoSignInStatus.StartTaskPrefix + taskUser, out _);
        facts.GuardTask = TaskState(folder, AutoSignInStatus.GuardTaskName, out _);
        facts.ShutdownTask = TaskState(folder, AutoSignInStatus.ShutdownTaskName, out _);
        if (signInTask is not null)
        {
            try
            {
                dynamic task = signInTask;
                DateTime lastRun = task.LastRunTime;
                int lastResult = task.LastTaskResult;
                facts.LastSignInLock = lastRun.Year < 2000 ? "never"
                    : new DateTimeOffset(DateTime.SpecifyKind(lastRun, DateTimeKind.Local)).ToUniversalTime().ToString("o", CultureInfo.InvariantCulture) +
                      " result 0x" + lastResult.ToString("X8", CultureInfo.InvariantCulture);
            }
            catch (COMException) { facts.LastSignInLock = AutoSignInStatus.TaskNotReadable; }
        }
    }

    private static string TaskState(object folder, string name, out object task)
    {
        task = null;
        try
        {
            dynamic found = ((dynamic)folder).GetTask(name);
            task = found;
            bool enabled = found.Enabled;
            return enabled ? AutoSignInStatus.TaskEnabled : AutoSignInStatus.TaskDisabled;
        }
        catch (Exception exception) when (exception.HResult is unchecked((int)0x80070002) or unchecked((int)0x80070003))
        {
            return AutoSignInStatus.TaskAbsent;
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException || exception.HResult == unchecked((int)0x80070005))
        {
            return AutoSignInStatus.TaskNotReadable;
        }
        catch (COMException)
        {
            return AutoSignInStatus.TaskError;
        }
    }

    /// <summary>The guard's heartbeat file and the setup's newest result, in the setup's tools folder
    /// under Program Files (the folder <see cref="AutoSignInSetupAgentChannel.ToolsResultsRelativeToProgramFiles"/> is in).</summary>
    private static void ReadToolsFolder(AutoSignInFacts facts, DateTimeOffset now)
    {
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        if (string.IsNullOrEmpty(programFiles)) throw new PlatformNotSupportedException("no Program Files folder");
        var parts = AutoSignInSetupAgentChannel.ToolsResultsRelativeToProgramFiles.Split('\\');
        var results = Path.Combine(new[] { programFiles }.Concat(parts).ToArray());
        var tools = Path.GetDirectoryName(results);

        var guard = new FileInfo(Path.Combine(tools, GuardStateFileName));
        if (guard.Exists)
        {
            var age = now - new DateTimeOffset(guard.LastWriteTimeUtc, TimeSpan.Zero);
            facts.GuardHeartbeatAgeMinutes = (int)Math.Max(0, Math.Floor(age.TotalMinutes));
            using var reader = new StreamReader(new FileStream(guard.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
            var buffer = new char[512];
            var text = new string(buffer, 0, reader.Read(buffer, 0, buffer.Length));
            var line = text.Split('\n').Select(x => x.Trim()).FirstOrDefault(x => x.Length > 0);
            facts.GuardLastState = line is null ? null : new string(line.Where(c => !char.IsControl(c)).Take(80).ToArray());
        }

        // The setup's newest result marks that it ran here, for which account and when.
        var newest = Directory.Exists(results)
            ? new DirectoryInfo(results).EnumerateFiles(AutoSignInSetupAgentChannel.ResultFileName("*"))
                .OrderByDescending(x => x.LastWriteTimeUtc).FirstOrDefault()
            : null;
        if (newest is null || newest.Length > 256 * 1024) return;
        var result = AutoSignInSetupAgentChannel.ParseResult(File.ReadAllText(newest.FullName));
        if (result is null) return;
        facts.MarkerPresent = true;
        facts.MarkerAccount = result.Account;
        facts.MarkerWrittenAt = (result.GeneratedAt ?? new DateTimeOffset(newest.LastWriteTimeUtc, TimeSpan.Zero))
            .ToString("o", CultureInfo.InvariantCulture);
    }

    private static readonly Guid SleepSubgroup = new("238C9FA8-0AAD-41ED-83F4-97BE242C8F20");
    private static readonly Guid StandbyTimeout = new("29F6C1DB-86DA-48C5-9FDB-F2B67B1F44DA");
    private static readonly Guid HibernateTimeout = new("9D7815A6-7EE4-497E-8888-515A05F02364");

    /// <summary>The active power plan's mains (AC) sleep and hibernate timeouts, in minutes (0 = never).</summary>
    private static void ReadSleep(AutoSignInFacts facts)
    {
        var scheme = IntPtr.Zero;
        try
        {
            var status = PowerGetActiveScheme(IntPtr.Zero, out scheme);
            if (status != 0) throw new InvalidOperationException("PowerGetActiveScheme " + status);
            var active = Marshal.PtrToStructure<Guid>(scheme);
            var subgroup = SleepSubgroup;
            var standby = StandbyTimeout;
            var hibernate = HibernateTimeout;
            if (PowerReadACValueIndex(IntPtr.Zero, ref active, ref subgroup, ref standby, out var sleepSeconds) == 0)
                facts.SleepOnMainsMinutes = (int)(sleepSeconds / 60);
            if (PowerReadACValueIndex(IntPtr.Zero, ref active, ref subgroup, ref hibernate, out var hibernateSeconds) == 0)
                facts.HibernateOnMainsMinutes = (int)(hibernateSeconds / 60);
        }
        finally
        {
            if (scheme != IntPtr.Zero) LocalFree(scheme);
        }
    }

    /// <summary>Known only for the agent's own account: whether its token holds the Administrators
    /// group (enabled, or deny-only under UAC).</summary>
    private static bool? AccountIsLocalAdmin(AutoSignInFacts facts)
    {
        if (string.IsNullOrWhiteSpace(facts.DefaultUserName) ||
            !string.Equals(facts.DefaultUserName.Trim(), facts.AgentUserName, StringComparison.OrdinalIgnoreCase))
            return null;
        var domain = string.IsNullOrWhiteSpace(facts.DefaultDomainName) ? facts.MachineName : facts.DefaultDomainName.Trim();
        var sameDomain = AutoSignInStatus.IsLocalDomain(domain, facts.MachineName)
            ? AutoSignInStatus.IsLocalDomain(facts.AgentUserDomain, facts.MachineName)
            : string.Equals(domain, facts.AgentUserDomain, StringComparison.OrdinalIgnoreCase);
        if (!sameDomain) return null;
        using var identity = WindowsIdentity.GetCurrent();
        return identity.Claims.Any(claim => claim.Value == AdministratorsSid &&
            (claim.Type == ClaimTypes.GroupSid || claim.Type == ClaimTypes.DenyOnlySid));
    }

    /// <summary>Whether the LSA secret behind automatic sign-in (DefaultPassword) exists. Only its
    /// existence is read; the buffer is wiped and freed unread. An unelevated agent gets not-readable.</summary>
    private static string ProbeStoredPassword()
    {
        var attributes = new LsaObjectAttributes { Length = Marshal.SizeOf<LsaObjectAttributes>() };
        var status = LsaOpenPolicy(IntPtr.Zero, ref attributes, PolicyGetPrivateInformation, out var policy);
        if (status != 0) return Judge(status);
        var name = "DefaultPassword";
        var key = new LsaUnicodeString
        {
            Length = (ushort)(name.Length * 2),
            MaximumLength = (ushort)((name.Length + 1) * 2),
            Buffer = Marshal.StringToHGlobalUni(name)
        };
        var data = IntPtr.Zero;
        try
        {
            status = LsaRetrievePrivateData(policy, ref key, out data);
            if (status != 0) return Judge(status);
            var secret = Marshal.PtrToStructure<LsaUnicodeString>(data);
            if (secret.Buffer != IntPtr.Zero && secret.Length > 0)
                Marshal.Copy(new byte[secret.Length], 0, secret.Buffer, secret.Length);
            return secret.Length > 0 ? "present" : "empty";
        }
        finally
        {
            if (data != IntPtr.Zero) LsaFreeMemory(data);
            Marshal.FreeHGlobal(key.Buffer);
            LsaClose(policy);
        }
    }

    private static string Judge(uint status) => status switch
    {
        StatusObjectNameNotFound => AutoSignInStatus.TaskAbsent,
        StatusAccessDenied => AutoSignInStatus.TaskNotReadable,
        _ => AutoSignInStatus.TaskError
    };

    private const int PolicyGetPrivateInformation = 0x00000004;
    private const uint StatusObjectNameNotFound = 0xC0000034;
    private const uint StatusAccessDenied = 0xC0000022;

    [StructLayout(LayoutKind.Sequential)]
    private struct LsaUnicodeString
    {
        public ushort Length;
        public ushort MaximumLength;
        public IntPtr Buffer;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LsaObjectAttributes
    {
        public int Length;
        public IntPtr RootDirectory;
        public IntPtr ObjectName;
        public uint Attributes;
        public IntPtr SecurityDescriptor;
        public IntPtr SecurityQualityOfService;
    }

    [DllImport("advapi32.dll")]
    private static extern uint LsaOpenPolicy(IntPtr systemName, ref LsaObjectAttributes attributes, int access, out IntPtr policy);

    [DllImport("advapi32.dll")]
    private static extern uint LsaRetrievePrivateData(IntPtr policy, ref LsaUnicodeString keyName, out IntPtr privateData);

    [DllImport("advapi32.dll")]
    private static extern uint LsaFreeMemory(IntPtr buffer);

    [DllImport("advapi32.dll")]
    private static extern uint LsaClose(IntPtr policy);

    [DllImport("powrprof.dll")]
    private static extern uint PowerGetActiveScheme(IntPtr userRootPowerKey, out IntPtr activePolicyGuid);

    [DllImport("powrprof.dll")]
    private static extern uint PowerReadACValueIndex(IntPtr rootPowerKey, ref Guid schemeGuid, ref Guid subGroupOfPowerSettingsGuid,
        ref Guid powerSettingGuid, out uint acValueIndex);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr memory);
}
