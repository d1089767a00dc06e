using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using LORVIDEX.Core.Diagnostics;

namespace LORVIDEX.Agent;

/// <summary>
/// The rules of the dump finder: what the WER LocalDumps keys mean, where WerFault writes the dumps
/// and how they are named, which dumps are new, and the envelopes that report them.
/// </summary>
internal static class AppCrashDumps
{
    /// <summary>A dump written this recently may still be growing; it waits for a later scan.</summary>
    public static readonly TimeSpan SettleTime = TimeSpan.FromSeconds(30);

    /// <summary>A dump that stays busy this long is reported without its hash.</summary>
    public static readonly TimeSpan BusyGiveUp = TimeSpan.FromMinutes(10);

    /// <summary>How long a dump waits for its Application log crash record before it is reported without one.</summary>
    public static readonly TimeSpan CrashRecordWait = TimeSpan.FromMinutes(5);

    /// <summary>Dumps older than this are remembered, not reported.</summary>
    public static readonly TimeSpan MaxReportAge = TimeSpan.FromDays(7);

    /// <summary>The values the one-prompt setup writes on the app's own key.</summary>
    public const int SetupDumpType = 1;
    public const int SetupDumpCount = 3;

    private const int MaxRemembered = 500;

    /// <summary>
    /// The LocalDumps state word the app's card reads (<see cref="CrashReportsSetupAgentChannel.DescribeForCard"/>):
    /// "on" (the app's key with the setup's values), "on-other-values" (the app's key, other values),
    /// "parent-only" (only the parent key, which keeps dumps of every program), "off-by-parent" (only the
    /// parent key, with DumpCount 0), "off" (no LocalDumps key) or "unreadable".
    /// </summary>
    public static string DescribeKeys(AppCrashDumpKeyState keys)
    {
        if (keys is null || keys.Error is not null) return CrashReportsSetupAgentChannel.OutcomeUnreadable;
        if (!keys.ParentExists) return "off";
        if (keys.AppKeyExists)
            return keys.AppDumpType == SetupDumpType && keys.AppDumpCount == SetupDumpCount ? "on" : "on-other-values";
        return keys.ParentDumpCount == 0 ? "off-by-parent" : "parent-only";
    }

    /// <summary>WER's own order: the app key's DumpFolder, then the parent's, then %LOCALAPPDATA%\CrashDumps.</summary>
    public static string ResolveDumpFolder(AppCrashDumpKeyState keys, string localAppData,
        Func<string, string> expand, out string source)
    {
        if (keys?.AppKeyExists == true && !string.IsNullOrWhiteSpace(keys.AppDumpFolder))
        {
            source = "app-key";
            return expand(keys.AppDumpFolder.Trim());
        }
        if (keys?.ParentExists == true && !string.IsNullOrWhiteSpace(keys.ParentDumpFolder))
        {
            source = "parent-key";
            return expand(keys.ParentDumpFolder.Trim());
        }
        source = "default";
        return Path.Combine(localAppData ?? string.Empty, "CrashDumps");
    }

    /// <summary>WerFault names a dump &lt;executable&gt;.&lt;pid&gt;.dmp.</summary>
    public static string SearchPattern(string executableName) => executableName + ".*.dmp";

    public static bool TryParseFileName(string fileName, string executableName, out int processId)
    {
        processId = 0;
        if (string.IsNullOrEmpty(fileName) || string.IsNullOrEmpty(executableName)) return false;
        var prefix = executableName + ".";
        if (!fileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ||
            !fileName.EndsWith(".dmp", StringComparison.OrdinalIgnoreCase)) return false;
        var middle = fileName.Substring(prefix.Length, fileName.Length - prefix.Length - 4);
        return middle.Length > 0 && middle.All(char.IsAsciiDigit) &&
            int.TryParse(middle, NumberStyles.None, CultureInfo.InvariantCulture, out processId);
    }

    /// <summary>
    /// Sorts the dumps found: already reported, still settling, too old (remembered unreported), or
    /// new (oldest first). A dump dated ahead of the clock is new.
    /// </summary>
    public static AppCrashDumpSelection SelectNew(IEnumerable<AppCrashDumpFile> candidates,
        AppCrashDumpState state, DateTimeOffset now)
    {
        var selection = new AppCrashDumpSelection();
        var reported = new HashSet<string>(state?.Reported ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
        foreach (var dump in candidates.OrderBy(x => x.WrittenUtc))
        {
            var age = now - dump.WrittenUtc;
            if (reported.Contains(Key(dump))) selection.AlreadyReported++;
            else if (age >= TimeSpan.Zero && age < SettleTime) selection.Settling++;
            else if (age > MaxReportAge) selection.TooOld.Add(dump);
            else selection.New.Add(dump);
        }
        return selection;
    }

    /// <summary>Keeps the dump's key (bounded list); a reported one also counts toward ReportedTotal.</summary>
    public static void Remember(AppCrashDumpState state, AppCrashDumpFile dump, bool reported)
    {
        state.Reported ??= new List<string>();
        var key = Key(dump);
        if (!state.Reported.Contains(key, StringComparer.OrdinalIgnoreCase)) state.Reported.Add(key);
        if (state.Reported.Count > MaxRemembered) state.Reported.RemoveRange(0, state.Reported.Count - MaxRemembered);
        if (reported) state.ReportedTotal++;
    }

    /// <summary>The crash providers' records written around the dump's creation.</summary>
    public static string BuildCrashRecordQuery(AppCrashDumpFile dump)
    {
        var first = (dump.CreatedUtc < dump.WrittenUtc ? dump.CreatedUtc : dump.WrittenUtc) - TimeSpan.FromMinutes(2);
        var last = dump.WrittenUtc + TimeSpan.FromMinutes(10);
        return "*[System[" + AppCrashRecords.CrashProviders + " and TimeCreated[@SystemTime>='" + XmlTime(first) +
            "' and @SystemTime<='" + XmlTime(last) + "']]]";
    }

    /// <summary>
    /// The record of the dump's process (nearest in time), or, when no record in the window names a
    /// process, the one nearest the dump within two minutes; null otherwise.
    /// </summary>
    public static AppCrashRecord MatchCrashRecord(IEnumerable<AppCrashRecord> records, AppCrashDumpFile dump)
    {
        var list = records.ToList();
        TimeSpan Distance(AppCrashRecord record) => (record.TimeCreatedUtc - dump.CreatedUtc).Duration();
        var own = list.Where(x => x.ProcessId == dump.ProcessId).OrderBy(Distance).FirstOrDefault();
        if (own is not null || list.Any(x => x.ProcessId.HasValue)) return own;
        return list.Where(x => Distance(x) <= TimeSpan.FromMinutes(2)).OrderBy(Distance).FirstOrDefault();
    }

    /// <summary>One new dump as an "AppCrashDumpFound" event, with its crash record when one matched.</summary>
    public static string CreateFoundEnvelope(AppCrashDumpFile dump, AppCrashRecord crash, string crashStatus,
        string folder, string folderSource, bool firstScan, AppCrashSendContext context, DateTimeOffset utc)
    {
        var properties = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["fileName"] = dump.FileName ?? "",
            ["sizeBytes"] = dump.SizeBytes.ToString(CultureInfo.InvariantCulture),
            ["sha256"] = dump.Sha256 ?? "",
            ["processId"] = dump.ProcessId.ToString(CultureInfo.InvariantCulture),
            ["writtenUtc"] = dump.WrittenUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture),
            ["createdUtc"] = dump.CreatedUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture),
            ["dumpFolder"] = folder ?? "",
            ["dumpFolderSource"] = folderSource ?? "",
            ["firstScan"] = firstScan ? "true" : "false",
            ["crashLink"] = crashStatus ?? "",
            ["crashRecordId"] = crash?.RecordId.ToString(CultureInfo.InvariantCulture) ?? "",
            ["crashKind"] = crash?.Kind ?? "",
            ["crashRecordTimeUtc"] = crash?.TimeCreatedUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture) ?? "",
            ["appVersion"] = crash?.AppVersion ?? "",
            ["moduleName"] = crash?.ModuleName ?? "",
            ["moduleVersion"] = crash?.ModuleVersion ?? "",
            ["exceptionCode"] = crash?.ExceptionCode ?? "",
            ["faultOffset"] = crash?.FaultOffset ?? "",
            ["bucketId"] = crash?.BucketId ?? "",
            ["matchedExecutable"] = context?.ExecutableName ?? "",
            ["runMode"] = context?.RunMode ?? "",
            ["agentUser"] = context?.AgentUser ?? "",
            ["machineName"] = context?.MachineName ?? "",
            ["hostName"] = context?.HostName ?? "",
            ["agentVersion"] = context?.AgentVersion ?? ""
        };
        return AppCrashRecords.CreateEventEnvelope("AppCrashDumpFound", properties, context?.MachineName,
            context?.AgentVersion, context?.InstrumentationKey, utc);
    }

    /// <summary>The LocalDumps keys as status properties.</summary>
    public static void AddKeyProperties(IDictionary<string, string> properties, AppCrashDumpKeyState keys)
    {
        string Number(int? value) => value?.ToString(CultureInfo.InvariantCulture) ?? "";
        properties["localDumps"] = DescribeKeys(keys);
        properties["localDumpsParentExists"] = keys?.ParentExists == true ? "true" : "false";
        properties["localDumpsParentValueCount"] = (keys?.ParentValueCount ?? 0).ToString(CultureInfo.InvariantCulture);
        properties["localDumpsParentDumpFolder"] = keys?.ParentDumpFolder ?? "";
        properties["localDumpsParentDumpCount"] = Number(keys?.ParentDumpCount);
        properties["localDumpsParentDumpType"] = Number(keys?.ParentDumpType);
        properties["localDumpsAppKeyExists"] = keys?.AppKeyExists == true ? "true" : "false";
        properties["localDumpsAppDumpFolder"] = keys?.AppDumpFolder ?? "";
        properties["localDumpsAppDumpCount"] = Number(keys?.AppDumpCount);
        properties["localDumpsAppDumpType"] = Number(keys?.AppDumpType);
        properties["localDumpsError"] = keys?.Error ?? "";
    }

    private static string Key(AppCrashDumpFile dump) =>
        dump.FileName + "|" + dump.WrittenUtc.UtcTicks.ToString(CultureInfo.InvariantCulture) + "|" +
        dump.SizeBytes.ToString(CultureInfo.InvariantCulture);

    private static string XmlTime(DateTimeOffset value) =>
        value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
}

/// <summary>The LocalDumps state the dump finder last read, for the status snapshot's CrashReports bucket.</summary>
internal sealed class CrashReportsFact
{
    private volatile CrashReportsStatusSnapshot latest;

    /// <summary>Null until the keys were read once.</summary>
    public CrashReportsStatusSnapshot Latest => latest;

    public void Update(AppCrashDumpKeyState keys) =>
        latest = new CrashReportsStatusSnapshot { LocalDumps = AppCrashDumps.DescribeKeys(keys) };
}
