using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using LORVIDEX.Core.Diagnostics;

namespace LORVIDEX.Agent;

/// <summary>Who sends: the machine, the agent build and run, and the executable whose crashes are read.</summary>
internal sealed class AppCrashSendContext
{
    public string MachineName { get; set; }
    public string HostName { get; set; }
    public string AgentVersion { get; set; }
    public string AgentUser { get; set; }
    public string RunMode { get; set; }
    public string ExecutableName { get; set; }
    public string InstrumentationKey { get; set; }
}

/// <summary>The Application log boundary already handled, as kept in app-crash-records-cursor.json.</summary>
internal sealed class AppCrashCursor
{
    public int SchemaVersion { get; set; } = 2;
    public bool Initialized { get; set; }
    public long LastRecordId { get; set; }
    public long SentTotal { get; set; }
    /// <summary>The log's oldest record id when the cursor was written; 0 when unknown (schema 1).</summary>
    public long LogOldestRecordId { get; set; }
    public DateTimeOffset UpdatedUtc { get; set; }
    public List<string> RecentSent { get; set; } = new();
}

/// <summary>The oldest and newest EventRecordID the Application log holds right now.</summary>
internal sealed class AppCrashLogInfo
{
    public long OldestRecordId { get; set; }
    public long NewestRecordId { get; set; }
}

/// <summary>Where one scan starts, and what the cursor said about the log.</summary>
internal sealed class AppCrashScanPlan
{
    public long AfterRecordId { get; set; }
    public bool FirstScan { get; set; }
    public bool LogCleared { get; set; }
    public long EntriesLostBeforeRead { get; set; }
    public bool CursorAheadOfLog { get; set; }
}

/// <summary>One crash record of the executable in the Application log.</summary>
internal sealed class AppCrashRecord
{
    public long RecordId { get; set; }
    /// <summary>application-error (1000), wer-report (1001) or dotnet-runtime (1026).</summary>
    public string Kind { get; set; }
    public int EventId { get; set; }
    public string Provider { get; set; }
    public DateTimeOffset TimeCreatedUtc { get; set; }
    public string AppName { get; set; }
    public string AppVersion { get; set; }
    public string ModuleName { get; set; }
    public string ModuleVersion { get; set; }
    public string ExceptionCode { get; set; }
    public string FaultOffset { get; set; }
    public int? ProcessId { get; set; }
    public string AppPath { get; set; }
    public string PackageFullName { get; set; }
    public string ReportId { get; set; }
    public string BucketId { get; set; }
    public string EventName { get; set; }
    /// <summary>The .NET Runtime text (first lines, bounded).</summary>
    public string Message { get; set; }
}

/// <summary>The keys of the records sent most recently, oldest first, bounded.</summary>
internal sealed class AppCrashSentList : IEnumerable<string>
{
    private readonly int capacity;
    private readonly LinkedList<string> order = new();
    private readonly HashSet<string> keys = new(StringComparer.Ordinal);

    public AppCrashSentList(int capacity) => this.capacity = Math.Max(1, capacity);

    public void Add(string key)
    {
        if (string.IsNullOrEmpty(key) || !keys.Add(key)) return;
        order.AddLast(key);
        while (order.Count > capacity)
        {
            keys.Remove(order.First!.Value);
            order.RemoveFirst();
        }
    }

    public bool Contains(string key) => key is not null && keys.Contains(key);

    public IEnumerator<string> GetEnumerator() => order.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>What one page of log entries came to.</summary>
internal sealed class AppCrashProcessResult
{
    public int Read { get; set; }
    public int Matched { get; set; }
    public int Sent { get; set; }
    public int Refused { get; set; }
    public int AlreadySent { get; set; }
    /// <summary>The highest record id handled, in order; the next page starts after it.</summary>
    public long Cursor { get; set; }
    public bool SendFailed { get; set; }
    public bool SendLimitReached { get; set; }
}

/// <summary>
/// The rules of the crash-record reader: the Application log XML as wevtutil prints it, the cursor
/// plan against the log's current bounds, the App Insights v2 envelopes (the shape of
/// <see cref="ClientDeathTelemetry.CreateEnvelope"/>).
/// </summary>
internal static class AppCrashRecords
{
    /// <summary>The three crash providers, as an XPath condition on System.</summary>
    internal const string CrashProviders =
        "((EventID=1000 and Provider[@Name='Application Error']) or " +
        "(EventID=1001 and Provider[@Name='Windows Error Reporting']) or " +
        "(EventID=1026 and Provider[@Name='.NET Runtime']))";

    private const int MaxPropertyChars = 8192;
    private const int MaxDegradedChars = 128;
    private const int MaxMessageChars = 4000;

    public static string CreateEventEnvelope(string name, IDictionary<string, string> properties,
        string machineName, string agentVersion, string instrumentationKey, DateTimeOffset utc)
    {
        var key = instrumentationKey ?? string.Empty;
        var bounded = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in properties ?? new Dictionary<string, string>())
            bounded[pair.Key] = Bound(pair.Value ?? string.Empty, MaxPropertyChars);
        var envelope = new
        {
            name = "Microsoft.ApplicationInsights." + key.Replace("-", "") + ".Event",
            time = utc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture),
            iKey = key,
            tags = new Dictionary<string, string>
            {
                ["ai.device.id"] = machineName ?? string.Empty,
                ["ai.cloud.roleInstance"] = machineName ?? string.Empty,
                ["ai.application.ver"] = agentVersion ?? string.Empty,
                ["ai.cloud.role"] = "LORVIDEX.Agent"
            },
            data = new { baseType = "EventData", baseData = new { ver = 2, name, properties = bounded } }
        };
        return JsonSerializer.Serialize(envelope);
    }

    /// <summary>One crash record as an "AppCrashRecorded" event. The degraded form, sent after the
    /// endpoint refused the full one, drops the free text and keeps every value short.</summary>
    public static string CreateEnvelope(AppCrashRecord record, AppCrashScanPlan plan,
        AppCrashSendContext context, DateTimeOffset utc, bool degraded)
    {
        var properties = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["recordId"] = record.RecordId.ToString(CultureInfo.InvariantCulture),
            ["kind"] = record.Kind ?? "",
            ["eventId"] = record.EventId.ToString(CultureInfo.InvariantCulture),
            ["provider"] = record.Provider ?? "",
            ["recordTimeUtc"] = record.TimeCreatedUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture),
            ["appName"] = record.AppName ?? "",
            ["appVersion"] = record.AppVersion ?? "",
            ["moduleName"] = record.ModuleName ?? "",
            ["moduleVersion"] = record.ModuleVersion ?? "",
            ["exceptionCode"] = record.ExceptionCode ?? "",
            ["faultOffset"] = record.FaultOffset ?? "",
            ["processId"] = record.ProcessId?.ToString(CultureInfo.InvariantCulture) ?? "",
            ["packageFullName"] = record.PackageFullName ?? "",
            ["reportId"] = record.ReportId ?? "",
            ["bucketId"] = record.BucketId ?? "",
            ["eventName"] = record.EventName ?? "",
            ["firstScan"] = Bool(plan?.FirstScan == true),
            ["logCleared"] = Bool(plan?.LogCleared == true),
            ["logEntriesLostBeforeRead"] = (plan?.EntriesLostBeforeRead ?? 0).ToString(CultureInfo.InvariantCulture),
            ["cursorAheadOfLog"] = Bool(plan?.CursorAheadOfLog == true),
            ["matchedExecutable"] = context?.ExecutableName ?? "",
            ["runMode"] = context?.RunMode ?? "",
            ["agentUser"] = context?.AgentUser ?? "",
            ["machineName"] = context?.MachineName ?? "",
            ["hostName"] = context?.HostName ?? "",
            ["agentVersion"] = context?.AgentVersion ?? "",
            ["degraded"] = Bool(degraded)
        };
        if (degraded)
        {
            foreach (var name in properties.Keys.ToList())
                properties[name] = Bound(properties[name], MaxDegradedChars);
        }
        else
        {
            properties["appPath"] = record.AppPath ?? "";
            properties["message"] = record.Message ?? "";
        }
        return CreateEventEnvelope("AppCrashRecorded", properties, context?.MachineName,
            context?.AgentVersion, context?.InstrumentationKey, utc);
    }

    /// <summary>The log's bounds from the newest record (<c>/rd:true /c:1</c>) and the oldest (<c>/c:1</c>);
    /// null when either cannot be read.</summary>
    public static AppCrashLogInfo LogInfoFromRecords(string newestXml, string oldestXml)
    {
        var newest = FirstRecordId(newestXml);
        var oldest = FirstRecordId(oldestXml);
        if (newest is null || oldest is null) return null;
        return new AppCrashLogInfo
        {
            OldestRecordId = Math.Min(oldest.Value, newest.Value),
            NewestRecordId = Math.Max(oldest.Value, newest.Value)
        };
    }

    /// <summary>
    /// Where this scan starts. A first scan reads the whole log. A log whose oldest record went back
    /// (it was cleared and numbering restarted) or whose newest record is below the cursor is read
    /// again from its start; the recently-sent keys keep that from sending anything twice. Records
    /// overwritten before they were read are counted.
    /// </summary>
    public static AppCrashScanPlan Plan(AppCrashCursor cursor, AppCrashLogInfo logInfo)
    {
        var start = logInfo is null ? 0 : Math.Max(0, logInfo.OldestRecordId - 1);
        if (cursor is null || !cursor.Initialized)
            return new AppCrashScanPlan { FirstScan = true, AfterRecordId = start };
        var plan = new AppCrashScanPlan { AfterRecordId = Math.Max(0, cursor.LastRecordId) };
        if (logInfo is null) return plan;
        if (cursor.LogOldestRecordId > 0 && logInfo.OldestRecordId < cursor.LogOldestRecordId)
        {
            plan.LogCleared = true;
            plan.AfterRecordId = start;
        }
        else if (plan.AfterRecordId > logInfo.NewestRecordId)
        {
            plan.CursorAheadOfLog = true;
            plan.AfterRecordId = start;
        }
        else if (logInfo.OldestRecordId > plan.AfterRecordId + 1)
        {
            plan.EntriesLostBeforeRead = logInfo.OldestRecordId - plan.AfterRecordId - 1;
            plan.AfterRecordId = start;
        }
        return plan;
    }

    /// <summary>The wevtutil XPath: the crash providers' records after the plan's boundary.</summary>
    public static string BuildQuery(AppCrashScanPlan plan) =>
        "*[System[(EventRecordID>" + Math.Max(0, plan?.AfterRecordId ?? 0).ToString(CultureInfo.InvariantCulture) +
        ") and " + CrashProviders + "]]";

    /// <summary>
    /// Every Event element of the wevtutil output with a readable EventRecordID, in log order; Record is
    /// set only for crash records of <paramref name="executableName"/>. <paramref name="listed"/> counts
    /// all Event elements, <paramref name="unreadable"/> those without a usable record id.
    /// </summary>
    public static List<(long RecordId, AppCrashRecord Record)> ParseEvents(
        string xml, string executableName, out int listed, out int unreadable)
    {
        var entries = new List<(long RecordId, AppCrashRecord Record)>();
        listed = 0;
        unreadable = 0;
        foreach (var element in EventElements(xml))
        {
            listed++;
            if (element is null) { unreadable++; continue; }
            var recordId = RecordIdOf(element);
            if (recordId is null) { unreadable++; continue; }
            AppCrashRecord record = null;
            try { record = ToRecord(element, recordId.Value, executableName); }
            catch (FormatException) { }
            entries.Add((recordId.Value, record));
        }
        return entries.OrderBy(x => x.RecordId).ToList();
    }

    /// <summary>
    /// Sends the page's matched records in log order, at most <paramref name="remaining"/> of them,
    /// and moves the boundary over every entry handled. A record already in the recently-sent list
    /// is not sent again; a refused one is not retried. A send that must be retried stops the page
    /// before its record, so the boundary stays in front of it.
    /// </summary>
    public static async Task<AppCrashProcessResult> ProcessAsync(
        IReadOnlyList<(long RecordId, AppCrashRecord Record)> entries, long after,
        Func<AppCrashRecord, Task<AppCrashSendOutcome>> send, Func<long, Task> writeCursor,
        int remaining, CancellationToken cancellation, AppCrashSentList sentList)
    {
        var result = new AppCrashProcessResult { Cursor = after };
        foreach (var entry in entries.OrderBy(x => x.RecordId))
        {
            if (entry.RecordId <= after) continue;
            if (cancellation.IsCancellationRequested) break;
            if (entry.Record is null)
            {
                result.Read++;
                result.Cursor = entry.RecordId;
                continue;
            }
            var key = SentKey(entry.Record);
            if (sentList is not null && sentList.Contains(key))
            {
                result.Read++;
                result.Matched++;
                result.AlreadySent++;
                result.Cursor = entry.RecordId;
                continue;
            }
            if (result.Sent + result.Refused >= remaining)
            {
                result.SendLimitReached = true;
                break;
            }
            result.Read++;
            result.Matched++;
            var outcome = await send(entry.Record);
            if (outcome == AppCrashSendOutcome.Retry)
            {
                result.SendFailed = true;
                break;
            }
            if (outcome == AppCrashSendOutcome.Sent) result.Sent++;
            else result.Refused++;
            sentList?.Add(key);
            result.Cursor = entry.RecordId;
            await writeCursor(entry.RecordId);
        }
        return result;
    }

    /// <summary>
    /// The boundary to keep after the pages: past the log's newest record when the reading reached
    /// the end (the query returned every crash record up to it), otherwise the last entry handled.
    /// Null when nothing was read and nothing is known of the log.
    /// </summary>
    public static long? SettleCursor(AppCrashScanPlan plan, AppCrashLogInfo logInfo, long after, bool reachedEnd)
    {
        if (reachedEnd && logInfo is not null) return Math.Max(after, logInfo.NewestRecordId);
        if (!reachedEnd && logInfo is null && after == (plan?.AfterRecordId ?? 0)) return null;
        return after;
    }

    internal static string SentKey(AppCrashRecord record) =>
        record.Kind + "|" + record.RecordId.ToString(CultureInfo.InvariantCulture) + "|" +
        record.TimeCreatedUtc.UtcTicks.ToString(CultureInfo.InvariantCulture);

    private static long? FirstRecordId(string xml)
    {
        foreach (var element in EventElements(xml))
            return element is null ? null : RecordIdOf(element);
        return null;
    }

    /// <summary>The Event elements of a wevtutil output (a fragment of sibling elements). An element that
    /// does not parse ends the output with one null.</summary>
    private static IEnumerable<XElement> EventElements(string xml)
    {
        if (string.IsNullOrWhiteSpace(xml)) yield break;
        using var reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings
        {
            ConformanceLevel = ConformanceLevel.Fragment,
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null
        });
        while (true)
        {
            XElement element = null;
            var failed = false;
            try
            {
                if (reader.EOF) yield break;
                if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "Event")
                    element = XElement.Parse(reader.ReadOuterXml());
                else
                    reader.Read();
            }
            catch (XmlException) { failed = true; }
            if (failed)
            {
                yield return null;
                yield break;
            }
            if (element is not null) yield return element;
        }
    }

    private static XElement Child(XElement parent, string name) =>
        parent?.Elements().FirstOrDefault(x => x.Name.LocalName == name);

    private static long? RecordIdOf(XElement element) =>
        long.TryParse(Child(Child(element, "System"), "EventRecordID")?.Value?.Trim(),
            NumberStyles.None, CultureInfo.InvariantCulture, out var id) && id > 0 ? id : null;

    private static AppCrashRecord ToRecord(XElement element, long recordId, string executableName)
    {
        var system = Child(element, "System");
        if (!int.TryParse(Child(system, "EventID")?.Value?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
            return null;
        var provider = Child(system, "Provider")?.Attribute("Name")?.Value;
        var kind = id == 1000 && provider == "Application Error" ? "application-error"
            : id == 1001 && provider == "Windows Error Reporting" ? "wer-report"
            : id == 1026 && provider == ".NET Runtime" ? "dotnet-runtime" : null;
        if (kind is null) return null;
        if (!DateTimeOffset.TryParse(Child(system, "TimeCreated")?.Attribute("SystemTime")?.Value,
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var created))
            return null;

        var fields = element.Descendants().Where(x => x.Name.LocalName == "Data").ToList();
        var named = fields.Any(x => x.Attribute("Name") is not null);
        string Field(string name, int index)
        {
            if (named) return fields.FirstOrDefault(x => (string)x.Attribute("Name") == name)?.Value?.Trim();
            return index >= 0 && index < fields.Count ? fields[index].Value?.Trim() : null;
        }

        var exe = string.IsNullOrWhiteSpace(executableName) ? "LORVIDEX.exe" : executableName.Trim();
        var record = new AppCrashRecord
        {
            RecordId = recordId, Kind = kind, EventId = id, Provider = provider,
            TimeCreatedUtc = created.ToUniversalTime()
        };
        if (kind == "application-error")
        {
            record.AppName = Field("AppName", 0);
            if (!string.Equals(FileNameOf(record.AppName), exe, StringComparison.OrdinalIgnoreCase)) return null;
            record.AppVersion = Field("AppVersion", 1);
            record.ModuleName = FileNameOf(Field("ModuleName", 3));
            record.ModuleVersion = Field("ModuleVersion", 4);
            record.ExceptionCode = ClientDeathEvidence.Code(Field("ExceptionCode", 6));
            record.FaultOffset = Field("FaultingOffset", 7);
            record.ProcessId = ParseProcessId(Field("ProcessId", 8));
            record.AppPath = Field("AppPath", 10);
            record.ReportId = ClientDeathEvidence.SafeToken(Field("IntegratorReportId", 12));
            record.PackageFullName = Field("PackageFullName", 13);
            return record;
        }
        if (kind == "wer-report")
        {
            // Classic APPCRASH reports name the executable in P1 (the Data list, Bucket first, P1 at index 5).
            record.EventName = Field("EventName", 2);
            record.AppName = Field("P1", 5);
            if (!string.Equals(FileNameOf(record.AppName), exe, StringComparison.OrdinalIgnoreCase)) return null;
            record.BucketId = ClientDeathEvidence.SafeToken(Field("Bucket", 0));
            record.AppVersion = Field("P2", 6);
            record.ModuleName = FileNameOf(Field("P4", 8));
            record.ModuleVersion = Field("P5", 9);
            record.ExceptionCode = ClientDeathEvidence.Code(Field("P7", 11));
            record.FaultOffset = Field("P8", 12);
            record.ReportId = ClientDeathEvidence.SafeToken(Field("ReportId", 19));
            return record;
        }
        var text = string.Join("\n", fields.Select(x => x.Value ?? string.Empty));
        if (!Regex.IsMatch(text, @"(?:^|[\r\n])Application:\s*" + Regex.Escape(exe) + @"(?:\s|$)", RegexOptions.IgnoreCase))
            return null;
        record.AppName = exe;
        record.Message = Bound(text.Trim(), MaxMessageChars);
        var exception = Regex.Match(text, @"Exception Info:\s*([^\r\n]+)");
        if (exception.Success) record.ExceptionCode = Bound(exception.Groups[1].Value.Trim(), 256);
        return record;
    }

    private static int? ParseProcessId(string value)
    {
        value = (value ?? string.Empty).Trim();
        if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            return int.TryParse(value.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hex) ? hex : null;
        return int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var number) ? number : null;
    }

    private static string FileNameOf(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return value;
        var trimmed = value.Trim().Replace('/', '\\');
        var slash = trimmed.LastIndexOf('\\');
        return slash >= 0 ? trimmed.Substring(slash + 1) : trimmed;
    }

    private static string Bool(bool value) => value ? "true" : "false";

    private static string Bound(string value, int maximum) =>
        value is null || value.Length <= maximum ? value : value.Substring(0, maximum);
}
