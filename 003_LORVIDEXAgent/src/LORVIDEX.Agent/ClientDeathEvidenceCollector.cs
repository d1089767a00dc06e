/*
 * Gathers crash evidence for a packaged client over a rolling seven-day window, using the
 * Application event log (queried through wevtutil) and Windows Error Reporting archives. On
 * relaunch, Observe reads a session breadcrumb from the package's local state and queues sessions
 * judged to have ended unexpectedly. It then decides, under a lock it shares with the background
 * task, whether to start a collection. CollectAsync rebuilds the snapshot, carries earlier death
 * records forward, enriches them with fresh Windows records and drains the queue. It then writes
 * the snapshot atomically and posts unacknowledged records as telemetry, recording each success in
 * an acknowledgement file. The running flag lets only one collection run at a time.
 */
using LORVIDEX.Core.Diagnostics;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace LORVIDEX.Agent;

internal sealed class ClientDeathEvidenceCollector
{
    /// <summary>
    /// Persisted shape of client-death-records.json; the status strings used are "ok", "partial",
    /// "access-denied" and "unavailable".
    /// </summary>
    internal sealed class Snapshot
    {
        public int SchemaVersion { get; set; } = 1;
        public DateTimeOffset CollectedUtc { get; set; }
        public DateTimeOffset WindowStartUtc { get; set; }
        public string EventLogStatus { get; set; }
        public string WerStatus { get; set; }
        public List<ClientDeathWindowsRecord> WindowsRecords { get; set; } = new();
        public List<ClientDeathRecord> DeathRecords { get; set; } = new();
    }

    /// <summary>
    /// One cap used in four places: the wevtutil /c count, the WER directories inspected, the
    /// Windows records kept and the "partial" threshold for event counts.
    /// </summary>
    private const int MaxRecords = 500;
    /// <summary>
    /// Shared by Read and WriteAsync, so the snapshot, breadcrumb and acknowledgement files all use
    /// camelCase names; reads also accept other casing.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };
    /// <summary>
    /// A single static client is reused for every send; a timeout surfaces as an exception, which
    /// SendTelemetryAsync turns into false.
    /// </summary>
    private static readonly HttpClient Telemetry = new() { Timeout = TimeSpan.FromSeconds(5) };
    private readonly FileDiagnosticsLog log;
    private readonly object gate = new();
    /// <summary>
    /// Breadcrumbs wait here until a collection drains them; queuedSessions keeps a session id from
    /// being queued twice until that collection clears it.
    /// </summary>
    private readonly Queue<(SessionBreadcrumb Breadcrumb, DateTimeOffset DetectedUtc)> pending = new();
    private readonly HashSet<string> queuedSessions = new(StringComparer.Ordinal);
    /// <summary>
    /// running and lastRefresh are read and written only under gate, by Observe and by the
    /// background task.
    /// </summary>
    private bool running;
    private DateTimeOffset lastRefresh;

    public ClientDeathEvidenceCollector(FileDiagnosticsLog log) => this.log = log;

    /// <summary>
    /// One-off check of both sources over the last seven days that returns statuses and record
    /// counts and writes nothing.
    /// </summary>
    public static async Task<object> ProbeAsync(string packageFamily)
    {
        var now = DateTimeOffset.UtcNow;
        var events = await ReadEventsAsync(packageFamily, now.AddDays(-7));
        var wer = ReadWer(packageFamily, now.AddDays(-7));
        return new { generatedUtc = now, events = events.Status, eventArtifacts = events.Records.Count, wer = wer.Status, werArtifacts = wer.Records.Count };
    }

    public void Observe(ClientPackageLocation package, bool relaunch, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(package?.LocalStatePath)) return;
        try
        {
            // The breadcrumb is read only on relaunch; a missing, unparsable or over-16 KiB file
            // yields null and queues nothing.
            var breadcrumb = relaunch ? Read<SessionBreadcrumb>(Path.Combine(package.LocalStatePath, "client-session-breadcrumb.json"), 16 * 1024) : null;
            string request;
            lock (gate)
            {
                // queuedSessions.Add returns false for a session id that is already queued, so a
                // duplicate is not enqueued again.
                if (breadcrumb != null && ClientDeathEvidence.IsNewUnexpectedSession(breadcrumb, now) && queuedSessions.Add(breadcrumb.SessionId))
                    pending.Enqueue((breadcrumb, now));
                request = Path.Combine(package.LocalStatePath, "client-death-records-request.json");
                // Skip when a collection is running, or when the queue is empty, the last refresh
                // was under ten minutes ago and no request file exists. Example: lastRefresh
                // 10:00, now 10:05, empty queue, no request file: return; at 10:10 a collection
                // starts.
                if (running || (pending.Count == 0 && now - lastRefresh < TimeSpan.FromMinutes(10) && !File.Exists(request))) return;
                // Both fields are set inside the lock, so a concurrent Observe sees running before
                // the task starts.
                running = true;
                lastRefresh = now;
            }
            // Fire-and-forget; the finally clears running even when collection throws, so later
            // calls can start a new one.
            _ = Task.Run(async () =>
            {
                try { await CollectAsync(package, now, request); }
                catch (Exception exception)
                {
                    if (log != null)
                        await log.AppendAsync("ClientDeathEvidence", "collection=unavailable errorType=" + exception.GetType().Name);
                }
                finally { lock (gate) running = false; }
            });
        }
        catch { }
    }

    private async Task CollectAsync(ClientPackageLocation package, DateTimeOffset now, string request)
    {
        var path = Path.Combine(package.LocalStatePath, "client-death-records.json");
        // The previous snapshot is capped at 2 MiB; if it cannot be read, an empty snapshot is
        // used and no earlier death records are carried forward.
        var previous = Read<Snapshot>(path, 2 * 1024 * 1024) ?? new Snapshot();
        var snapshot = new Snapshot { CollectedUtc = now, WindowStartUtc = now.AddDays(-7) };
        var events = await ReadEventsAsync(package.PackageFamilyName, snapshot.WindowStartUtc);
        snapshot.EventLogStatus = events.Status;
        snapshot.WindowsRecords.AddRange(events.Records);
        var wer = ReadWer(package.PackageFamilyName, snapshot.WindowStartUtc);
        snapshot.WerStatus = wer.Status;
        snapshot.WindowsRecords.AddRange(wer.Records);
        // Counting happens before trimming, because after Take the truncation would no longer be
        // visible. Example: 620 records in the window turn a WerStatus of "ok" into "partial"; any
        // other status is kept.
        if (snapshot.WindowsRecords.Count(x => x.Utc >= snapshot.WindowStartUtc && x.Utc <= now) > MaxRecords)
            snapshot.WerStatus = snapshot.WerStatus == "ok" ? "partial" : snapshot.WerStatus;
        // Keeps the newest 500 records inside [window start, now].
        snapshot.WindowsRecords = snapshot.WindowsRecords
            .Where(x => x.Utc >= snapshot.WindowStartUtc && x.Utc <= now).OrderByDescending(x => x.Utc).Take(MaxRecords).ToList();
        // Earlier death records survive only while detected within the window, at most the last
        // 200.
        snapshot.DeathRecords = (previous.DeathRecords ?? new List<ClientDeathRecord>())
            .Where(x => x.DetectedUtc >= snapshot.WindowStartUtc).TakeLast(200).ToList();
        // Each kept record is re-enriched against the fresh Windows records; the flag is true only
        // when both sources reported "ok".
        snapshot.DeathRecords = snapshot.DeathRecords.Select(x => ClientDeathEvidence.Enrich(x, snapshot.WindowsRecords,
            snapshot.EventLogStatus == "ok" && snapshot.WerStatus == "ok")).ToList();
        lock (gate)
        {
            // The queue is drained under the lock; checking against the existing DeathRecords
            // stops a session that is already recorded from being added again.
            while (pending.Count > 0)
            {
                var item = pending.Dequeue();
                if (ClientDeathEvidence.IsNewUnexpectedSession(item.Breadcrumb, item.DetectedUtc, snapshot.DeathRecords))
                    snapshot.DeathRecords.Add(ClientDeathEvidence.Create(item.Breadcrumb, item.DetectedUtc, snapshot.WindowsRecords,
                        snapshot.EventLogStatus == "ok" && snapshot.WerStatus == "ok"));
            }
            // Trim again, because the queued additions can push the list past 200.
            snapshot.DeathRecords = snapshot.DeathRecords.TakeLast(200).ToList();
            // Clearing lets sessions be queued again later; from then on, duplicate detection
            // relies on DeathRecords.
            queuedSessions.Clear();
        }
        await WriteAsync(path, snapshot);
        // The request file is deleted only after the snapshot is written, so a failed write leaves
        // it in place and forces another collection.
        try { if (File.Exists(request)) File.Delete(request); } catch { }

        var acknowledgements = Path.Combine(package.LocalStatePath, "client-death-telemetry-ack.json");
        var sent = Read<List<string>>(acknowledgements, 64 * 1024) ?? new List<string>();
        // Acknowledgement keys are kept only while their record is still in the snapshot, at most
        // 200.
        sent = sent.Where(id => snapshot.DeathRecords.Any(x => ClientDeathTelemetry.AcknowledgementKey(x) == id)).TakeLast(200).ToList();
        // At most five sends per collection. The loop stops at the first failure, so the rest are
        // retried by a later collection. The acknowledgement file is rewritten after each success,
        // so records already sent are not resent if the run stops partway.
        foreach (var record in snapshot.DeathRecords.Where(x => !sent.Contains(ClientDeathTelemetry.AcknowledgementKey(x))).Take(5))
        {
            if (!await SendTelemetryAsync(record, package.PackageVersion)) break;
            sent.Add(ClientDeathTelemetry.AcknowledgementKey(record));
            await WriteAsync(acknowledgements, sent);
        }
    }

    private static async Task<(string Status, List<ClientDeathWindowsRecord> Records)> ReadEventsAsync(string family, DateTimeOffset since)
    {
        var records = new List<ClientDeathWindowsRecord>();
        try
        {
            using var process = new Process();
            process.StartInfo = new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "wevtutil.exe"),
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            // XPath filter over the three crash providers and the window start, given as an
            // invariant round-trip UTC timestamp.
            var query = "*[System[((EventID=1000 and Provider[@Name='Application Error']) or " +
                "(EventID=1001 and Provider[@Name='Windows Error Reporting']) or " +
                "(EventID=1026 and Provider[@Name='.NET Runtime'])) " +
                "and TimeCreated[@SystemTime>='" + since.UtcDateTime.ToString("o", System.Globalization.CultureInfo.InvariantCulture) + "']]]";
            // /rd:true returns newest first, so the /c:500 cap keeps the most recent events;
            // ArgumentList quotes each argument separately.
            foreach (var arg in new[] { "qe", "Application", "/q:" + query, "/f:xml", "/rd:true", "/c:500" })
                process.StartInfo.ArgumentList.Add(arg);
            process.Start();
            // One five-second deadline covers the process exit and both stream reads.
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            // Both streams are drained while waiting for exit, because a full pipe buffer could
            // otherwise stall wevtutil until the deadline.
            var output = ReadBoundedAsync(process.StandardOutput, 4 * 1024 * 1024, deadline.Token);
            var error = ReadBoundedAsync(process.StandardError, 8192, deadline.Token);
            try { await process.WaitForExitAsync(deadline.Token); }
            catch
            {
                // On timeout, the process tree is killed and the readers are awaited so they
                // finish before the process is disposed.
                try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch { }
                try { await Task.WhenAll(output, error); } catch { }
                return ("unavailable", records);
            }
            // If output exceeded 4 MiB, ReadBoundedAsync's IOException surfaces here and the outer
            // catch returns "unavailable".
            var xml = await output;
            var errorText = await error;
            if (process.ExitCode != 0)
                return (process.ExitCode == 5 || errorText.IndexOf("access", StringComparison.OrdinalIgnoreCase) >= 0 ? "access-denied" : "unavailable", records);
            var count = 0;
            // Fragment conformance is needed because the output is a run of Event elements without
            // one root; DTDs are refused.
            using var reader = System.Xml.XmlReader.Create(new StringReader(xml), new System.Xml.XmlReaderSettings
            {
                ConformanceLevel = System.Xml.ConformanceLevel.Fragment,
                DtdProcessing = System.Xml.DtdProcessing.Prohibit,
                XmlResolver = null
            });
            while (!reader.EOF)
            {
                // ReadOuterXml moves the reader past the element, so this branch must not also
                // call Read.
                if (reader.NodeType == System.Xml.XmlNodeType.Element && reader.LocalName == "Event")
                {
                    count++;
                    var record = ClientDeathEvidence.ParseEvent(reader.ReadOuterXml(), family);
                    if (record != null) records.Add(record);
                }
                else reader.Read();
            }
            // count includes events ParseEvent rejected, so 500 means the /c cap may have cut
            // results.
            return (count >= MaxRecords ? "partial" : "ok", records);
        }
        catch (UnauthorizedAccessException) { return ("access-denied", records); }
        catch { return ("unavailable", records); }
    }

    /// <summary>
    /// Reads until end of stream in 4096-char chunks and throws IOException once the total would
    /// exceed maximum; cancellation ends the read with an exception.
    /// </summary>
    private static async Task<string> ReadBoundedAsync(StreamReader reader, int maximum, CancellationToken cancellation)
    {
        var result = new StringBuilder();
        var buffer = new char[4096];
        int count;
        while ((count = await reader.ReadAsync(buffer.AsMemory(), cancellation)) > 0)
        {
            if (result.Length + count > maximum) throw new IOException("Diagnostic input exceeds cap");
            result.Append(buffer, 0, count);
        }
        return result.ToString();
    }

    /// <summary>
    /// Scans the machine-wide and per-user WER report archives and parses each recent Report.wer.
    /// </summary>
    private static (string Status, List<ClientDeathWindowsRecord> Records) ReadWer(string family, DateTimeOffset since)
    {
        var records = new List<ClientDeathWindowsRecord>();
        var status = "ok";
        var stopwatch = Stopwatch.StartNew();
        var inspected = 0;
        foreach (var root in new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
        })
        {
            var archive = Path.Combine(root, "Microsoft", "Windows", "WER", "ReportArchive");
            try
            {
                foreach (var directory in Directory.EnumerateDirectories(archive))
                {
                    // inspected counts across both roots; a 501st directory or more than three
                    // seconds elapsed returns "partial" at once with the records so far.
                    if (++inspected > MaxRecords || stopwatch.Elapsed > TimeSpan.FromSeconds(3))
                        return ("partial", records);
                    var report = Path.Combine(directory, "Report.wer");
                    try
                    {
                        // Opening first means a directory without Report.wer throws
                        // FileNotFoundException and is skipped silently.
                        using var stream = new FileStream(report, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                        var modified = File.GetLastWriteTimeUtc(report);
                        // Age is judged by the file's last-write time.
                        if (modified < since.UtcDateTime) continue;
                        // Reports over 256 KiB are skipped and mark the result "partial".
                        if (stream.Length > 262144) { status = "partial"; continue; }
                        using var reader = new StreamReader(stream);
                        var text = new StringBuilder();
                        var buffer = new char[4096];
                        int count;
                        while ((count = reader.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            if (text.Length + count > 262144 || stopwatch.Elapsed > TimeSpan.FromSeconds(3))
                                throw new IOException("Diagnostic input exceeds cap");
                            text.Append(buffer, 0, count);
                        }
                        // Gives each report an identifier derived from its directory path:
                        // lowercase hex SHA-256 of the UTF-8 path.
                        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(directory))).ToLowerInvariant();
                        var record = ClientDeathEvidence.ParseWer(text.ToString(), family, modified, hash);
                        if (record != null) records.Add(record);
                    }
                    catch (UnauthorizedAccessException) { status = "access-denied"; }
                    catch (FileNotFoundException) { }
                    catch (DirectoryNotFoundException) { }
                    catch { status = "partial"; }
                }
            }
            catch (UnauthorizedAccessException) { status = "access-denied"; }
            catch (DirectoryNotFoundException) { }
            catch { status = "unavailable"; }
        }
        return (status, records);
    }

    /// <summary>
    /// Returns null for a missing, unreadable, oversized or unparsable file, so callers substitute
    /// defaults.
    /// </summary>
    private static T Read<T>(string path, int maximum) where T : class
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return stream.Length > maximum ? null : JsonSerializer.Deserialize<T>(stream, Json);
        }
        catch { return null; }
    }

    /// <summary>
    /// Writes to a .tmp file and then moves it over the target, so readers see the old or new
    /// content, not a partial write.
    /// </summary>
    private static async Task WriteAsync<T>(string path, T value)
    {
        var temporary = path + ".tmp";
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(value, Json));
        File.Move(temporary, path, true);
    }

    /// <summary>
    /// Only 200 OK counts as delivered; any other status or exception returns false.
    /// </summary>
    private static async Task<bool> SendTelemetryAsync(ClientDeathRecord record, string packageVersion)
    {
        try
        {
            using var response = await Telemetry.PostAsync(
                AgentSettingsStore.TelemetryUrl,
                new StringContent(ClientDeathTelemetry.CreateEnvelope(record, Environment.MachineName, packageVersion,
                    "00000000-0000-0000-0000-000000000000"), Encoding.UTF8, "application/json"));
            return response.StatusCode == HttpStatusCode.OK;
        }
        catch { return false; }
    }
}
