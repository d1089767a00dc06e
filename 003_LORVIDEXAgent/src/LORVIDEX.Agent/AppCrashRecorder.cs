/*
 * Periodically reads the Windows Application event log through wevtutil.exe, picks out crash
 * records for one executable, and posts them as JSON envelopes to a telemetry endpoint. A JSON
 * cursor file in the state folder keeps the last handled record id, a running sent total and
 * recently sent keys, so later scans resume after that boundary. Each scan first learns the log's
 * range, lets AppCrashRecords plan a start point, then pages through events while ProcessAsync
 * sends records and advances the cursor. The results fill a ScanSummary, which is logged when
 * anything notable happened and reported as a status event. In dry-run mode records are only
 * collected, with nothing sent and no cursor written.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Diagnostics;

namespace LORVIDEX.Agent;

internal sealed class AppCrashRecorder
{
    /// <summary>
    /// The first scan waits StartDelay after RunLoopAsync starts, and ScanInterval is counted from
    /// the end of one scan, so scans are spaced by the interval plus the scan's own run time.
    /// </summary>
    public static readonly TimeSpan StartDelay = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan ScanInterval = TimeSpan.FromMinutes(5);

    /// <summary>
    /// The send budget for one scan counts both sends and refusals. MaxQueriesPerScan caps paging
    /// at 10 queries of up to 200 events each, so one scan lists at most 2000 events.
    /// </summary>
    private const int MaxSendsPerScan = 25;
    private const int MaxQueriesPerScan = 10;
    /// <summary>
    /// Read on every post, so a changed setting applies from the next envelope onward.
    /// </summary>
    private static string TelemetryUrl =>
        AgentSettingsStore.TelemetryUrl;
    private const string InstrumentationKey = "00000000-0000-0000-0000-000000000000";

    /// <summary>
    /// An unchanged status is re-posted at most once in this span.
    /// </summary>
    private static readonly TimeSpan StatusRefresh = TimeSpan.FromHours(24);
    /// <summary>
    /// A single client is shared by every instance. A request that exceeds the 10 second timeout
    /// throws, and PostEnvelopeAsync turns that into Retry.
    /// </summary>
    private static readonly HttpClient Telemetry =
        new() { Timeout = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// The same options serve both reading and writing the cursor file.
    /// </summary>
    private static readonly JsonSerializerOptions Json =
        new() { WriteIndented = true };

    private readonly string cursorPath;
    private readonly FileDiagnosticsLog log;
    private readonly bool dryRun;
    private readonly AppCrashSendContext context;
    /// <summary>
    /// Sends counted in this process. Each scan raises it to the persisted total with Math.Max, so
    /// it never moves backwards.
    /// </summary>
    private long sentTotal;
    // Last boundary persisted by this process; replaces the on-disk cursor
    // on later passes.
    private long handledFloor = -1;
    /// <summary>
    /// The log's oldest record id seen at the last cursor write. It is kept when a later write has
    /// no log info.
    /// </summary>
    private long handledOldest;
    /// <summary>
    /// The schema version written into the cursor. It is taken from the file on first load and
    /// forced to 2 once the log range is known or no initialized cursor exists.
    /// </summary>
    private int handledSchema = 2;
    /// <summary>
    /// Message of the most recent failed cursor write. It is cleared by the next successful write
    /// and is not reset at the start of a scan.
    /// </summary>
    private string cursorWriteError;
    // The on-disk list of recently sent keys is loaded once per process.
    private bool recentSentLoaded;
    /// <summary>
    /// Keys of recently sent records. They are seeded once from the cursor file, handed to
    /// ProcessAsync, and written back with every cursor.
    /// </summary>
    private readonly AppCrashSentList recentSent = new(500);
    /// <summary>
    /// The state key and time of the last status event that posted successfully. Together they let
    /// ReportStatusAsync skip repeats.
    /// </summary>
    private string reportedState;
    private DateTimeOffset reportedUtc;

    /// <summary>
    /// The cursor file name is fixed under stateFolder. A blank executable name falls back to
    /// LORVIDEX.exe, and any other name is trimmed. The host name is resolved once here and reused
    /// for every envelope.
    /// </summary>
    public AppCrashRecorder(
        string stateFolder, FileDiagnosticsLog log,
        string executableName = "LORVIDEX.exe", bool dryRun = false, string runMode = "agent")
    {
        cursorPath = Path.Combine(stateFolder, "app-crash-records-cursor.json");
        this.log = log;
        this.dryRun = dryRun;
        context = new AppCrashSendContext
        {
            MachineName = Environment.MachineName,
            HostName = HostName(),
            AgentVersion = AgentSelfUpdater.CurrentAgentVersion.ToString(),
            AgentUser = $"{Environment.UserDomainName}\\{Environment.UserName}",
            RunMode = runMode,
            ExecutableName = string.IsNullOrWhiteSpace(executableName)
                ? "LORVIDEX.exe" : executableName.Trim(),
            InstrumentationKey = InstrumentationKey
        };
    }

    public async Task RunLoopAsync(CancellationToken cancellation)
    {
        try
        {
            // Cancellation during either delay ends the loop quietly through the outer catch.
            await Task.Delay(StartDelay, cancellation);
            while (!cancellation.IsCancellationRequested)
            {
                // ScanOnceAsync already turns scan failures into a summary, so this catch mainly
                // covers failures while logging or reporting status. Such an error is logged and
                // the loop goes on.
                try { await ScanOnceAsync(cancellation); }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { return; }
                catch (Exception error)
                {
                    if (log is not null)
                        await log.AppendAsync("AppCrashRecords", "stage=loop outcome=error", error);
                }
                // The loop waits here after failed scans as well, so a persistent error retries
                // only once per interval.
                await Task.Delay(ScanInterval, cancellation);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Always returns a summary unless the caller's token was cancelled. In that case the
    /// cancellation propagates and nothing is logged or reported.
    /// </summary>
    public async Task<ScanSummary> ScanOnceAsync(CancellationToken cancellation)
    {
        var stopwatch = Stopwatch.StartNew();
        var summary = new ScanSummary
        {
            ExecutableName = context.ExecutableName,
            RunMode = context.RunMode,
            DryRun = dryRun,
            CursorPath = cursorPath
        };
        // True shutdown aborts the scan; any other failure is reported.
        try { await ScanAsync(summary, cancellation); }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
        catch (Exception error)
        {
            // The error text is the exception type name and its message, for example "IOException:
            // ..." when a read cap is exceeded.
            summary.Status = "error";
            summary.Error = $"{error.GetType().Name}: {error.Message}";
            if (log is not null)
                await log.AppendAsync("AppCrashRecords", "stage=scan outcome=error", error);
        }
        // A cursor write failure replaces only an "ok" status, so statuses such as send-retry stay
        // visible. The error text is still attached in every case.
        if (cursorWriteError is not null && summary.Status == "ok")
            summary.Status = "cursor-write-failed";
        summary.CursorWriteError = cursorWriteError;
        summary.Milliseconds = stopwatch.ElapsedMilliseconds;
        // A fully quiet scan is not logged.
        if (log is not null && (summary.FirstScan || summary.LogCleared || summary.Matched > 0 ||
                                summary.Status != "ok" || summary.AlreadySent > 0 || summary.CursorAheadOfLog ||
                                summary.EntriesLostBeforeRead > 0 || summary.Unreadable > 0
                                || summary.CursorState == "unreadable"))
            await log.AppendAsync("AppCrashRecords", summary.ToLogLine());
        // No status event is posted in dry run or once shutdown has begun.
        if (!dryRun && !cancellation.IsCancellationRequested)
            await ReportStatusAsync(summary, cancellation);
        return summary;
    }

    private async Task ScanAsync(ScanSummary summary, CancellationToken cancellation)
    {
        // The state is one of "ok", "missing", "unreadable" or "locked". An "unreadable" state may
        // still come with a parsed cursor whose Initialized flag is false.
        var cursor = ReadCursor(out var cursorState);
        summary.CursorState = cursorState;
        // A busy cursor file is not missing; without a boundary from this
        // process the scan is skipped.
        if (cursorState == "locked" && handledFloor < 0)
        {
            summary.Status = "cursor-locked";
            return;
        }
        // Seeding happens only from a parsed cursor. If the first read fails, a later scan can
        // still seed the list and schema from the file.
        if (!recentSentLoaded && cursor is not null)
        {
            foreach (var key in cursor.RecentSent ?? new())
                recentSent.Add(key);
            recentSentLoaded = true;
            handledSchema = cursor.SchemaVersion;
        }
        // Once this process has written a cursor, its in-memory boundary wins over the file. The
        // recent-sent keys need no reload because they are already held in memory.
        if (handledFloor >= 0)
        {
            cursor = new AppCrashCursor
            {
                SchemaVersion = handledSchema,
                Initialized = true,
                LastRecordId = handledFloor,
                SentTotal = sentTotal,
                LogOldestRecordId = handledOldest
            };
        }
        // Stays null when no initialized cursor exists, so the first scan logs "none" as the
        // starting cursor.
        summary.CursorBefore = cursor?.Initialized == true ? cursor.LastRecordId : null;
        sentTotal = Math.Max(sentTotal, cursor?.SentTotal ?? 0);

        // With /rd:true and /c:1 wevtutil returns only the newest event. The next query, without
        // /rd, returns only the oldest. LogInfoFromRecords derives the log range from the pair.
        var listing = await RunWevtutilAsync(
            new[] { "qe", "Application", "/c:1", "/rd:true", "/f:xml" },
            1024 * 1024, Encoding.UTF8, cancellation);
        // The oldest-event query runs only when the first succeeded. Otherwise rendered reuses the
        // failed listing, so both carry its status.
        var rendered = listing.Status == "ok"
            ? await RunWevtutilAsync(
                new[] { "qe", "Application", "/c:1", "/f:xml" },
                1024 * 1024, Encoding.UTF8, cancellation)
            : listing;
        var logInfo = listing.Status == "ok" && rendered.Status == "ok"
            ? AppCrashRecords.LogInfoFromRecords(listing.Output, rendered.Output) : null;
        // Execution failure and an unparsed result are reported separately.
        summary.LogInfoStatus = listing.Status != "ok"
            ? listing.Status : rendered.Status != "ok"
            ? rendered.Status : logInfo is null ? "unparsed" : "ok";
        // The first failure wins. An access-denied listing gives "access-denied", while two
        // successful queries that fail to parse give "unparsed".
        summary.LogOldestRecordId = logInfo?.OldestRecordId;
        summary.LogNewestRecordId = logInfo?.NewestRecordId;

        // Plan works from a null cursor, null log info, or both, and yields the starting boundary
        // and the flags copied below.
        var plan = AppCrashRecords.Plan(cursor, logInfo);
        if (logInfo is not null || cursor?.Initialized != true)
            handledSchema = 2;
        summary.FirstScan = plan.FirstScan;
        summary.LogCleared = plan.LogCleared;
        summary.CursorAheadOfLog = plan.CursorAheadOfLog;
        summary.EntriesLostBeforeRead = plan.EntriesLostBeforeRead;
        // Dropping the in-memory boundary makes the next scan read the file again, unless a cursor
        // write later in this scan sets a new one.
        if (plan.LogCleared)
            handledFloor = -1;

        var after = plan.AfterRecordId;
        // Example: with 25 allowed, a first page that sends 20 and has 2 refused leaves 3 for the
        // next page.
        var remaining = MaxSendsPerScan;
        var reachedEnd = false;
        for (var page = 0; page < MaxQueriesPerScan; page++)
        {
            // Every page is queried from the current boundary.
            var batchPlan = new AppCrashScanPlan
            {
                AfterRecordId = after,
                FirstScan = plan.FirstScan,
                LogCleared = plan.LogCleared,
                EntriesLostBeforeRead = plan.EntriesLostBeforeRead,
                CursorAheadOfLog = plan.CursorAheadOfLog
            };
            // Each page asks for up to 200 events after the current boundary. The output is UTF-16
            // (/uni:true), decoded with Encoding.Unicode and capped at 16M characters.
            var query = await RunWevtutilAsync(
                new[] { "qe", "Application", $"/q:{AppCrashRecords.BuildQuery(batchPlan)}",
                    "/f:RenderedXml", "/uni:true", "/c:200" },
                16 * 1024 * 1024, Encoding.Unicode, cancellation);
            // The status is overwritten on every page. A failing query stops paging and leaves its
            // own status as the scan's status.
            summary.Status = query.Status;
            if (query.Status != "ok") break;

            // listed counts events in the output whether or not they match the executable. Only
            // entries with a Record matched it.
            var entries = AppCrashRecords.ParseEvents(
                query.Output, context.ExecutableName, out var listed, out var unreadable);
            summary.Unreadable += unreadable;
            // A page with 200 listed events may have more behind it. A shorter page means the log
            // has no more events after the boundary.
            var pageFull = listed >= 200;
            // A dry run advances only a local boundary, to the highest record id on the page. It
            // stops at a short page (end reached) or at an empty full page (end not reached).
            if (dryRun)
            {
                summary.Read += entries.Count;
                summary.Records.AddRange(entries.Where(x => x.Record is not null)
                    .Select(x => x.Record!));
                summary.Matched += entries.Count(x => x.Record is not null);
                if (!pageFull || entries.Count == 0)
                {
                    reachedEnd = !pageFull;
                    break;
                }
                // entries is non-empty here because of the check above, so Max cannot throw.
                after = entries.Max(x => x.RecordId);
            }
            else
            {
                // ProcessAsync receives the send callback, a cursor-write callback, the remaining
                // budget and the sent list. It returns the counts and the boundary it reached.
                var result = await AppCrashRecords.ProcessAsync(
                    entries, after, record => SendAsync(record, batchPlan, summary, cancellation),
                    next => WriteCursorAsync(next, logInfo),
                    remaining, cancellation, recentSent);
                summary.Read += result.Read;
                summary.Matched += result.Matched;
                summary.Sent += result.Sent;
                summary.Refused += result.Refused;
                summary.AlreadySent += result.AlreadySent;
                remaining -= result.Sent + result.Refused;
                after = result.Cursor;
                // Cancellation is checked first, then a send failure marked send-retry, then an
                // exhausted budget. Each of these ends paging before the end-of-log check.
                if (cancellation.IsCancellationRequested) break;
                else if (result.SendFailed) { summary.Status = "send-retry"; break; }
                else if (result.SendLimitReached) { summary.Status = "send-limit"; break; }
                // A page shorter than the query limit is the end of the log.
                if (!pageFull) { reachedEnd = true; break; }
                // A full page with no usable entries stops paging without marking the end as
                // reached.
                if (entries.Count == 0) break;
            }
        }

        if (!dryRun)
        {
            // The last argument is true only when paging reached the end of the log and every page
            // succeeded. SettleCursor may return no value, in which case nothing is written.
            var settled = AppCrashRecords.SettleCursor(plan, logInfo, after,
                reachedEnd && summary.Status == "ok");
            // The cursor is rewritten only when something changed: no initialized cursor yet, a
            // moved boundary, new sends (the total and key list changed), an old schema, or a
            // changed oldest record id.
            if (settled is { } appliedCursor
                && (cursor?.Initialized != true ||
                    appliedCursor != cursor.LastRecordId ||
                    summary.Sent > 0 ||
                    (logInfo is not null && cursor.SchemaVersion < 2) ||
                    // An older cursor is rewritten in the current shape.
                    (logInfo is not null && cursor.LogOldestRecordId != logInfo.OldestRecordId)))
            {
                await WriteCursorAsync(appliedCursor, logInfo);
            }
            if (settled is { } continuation) after = continuation;
        }
        // A dry run never moves the cursor, so the reported end equals the start.
        summary.CursorAfter = dryRun ? summary.CursorBefore : after;
    }

    private async Task<AppCrashSendOutcome> SendAsync(
        AppCrashRecord record, AppCrashScanPlan plan, ScanSummary summary,
        CancellationToken cancellation)
    {
        // The first attempt passes false as the last argument. Only a Refused outcome triggers the
        // second attempt with true, and a Retry outcome is returned as is.
        var envelope = AppCrashRecords.CreateEnvelope(
            record, plan, context, DateTimeOffset.UtcNow, false);
        var outcome = await PostEnvelopeAsync(envelope, cancellation);
        // A rejected envelope is retried once in degraded form.
        if (outcome == AppCrashSendOutcome.Refused)
        {
            outcome = await PostEnvelopeAsync(
                AppCrashRecords.CreateEnvelope(record, plan, context,
                    DateTimeOffset.UtcNow, true), cancellation);
        }
        // Only a successful send updates sentTotal and the summary. ProcessAsync acts on the
        // returned outcome.
        if (outcome == AppCrashSendOutcome.Sent)
        {
            sentTotal++;
            summary.SentRecordIds.Add(record.RecordId);
            summary.Records.Add(record);
        }
        if (outcome == AppCrashSendOutcome.Refused && log is not null)
            await log.AppendAsync("AppCrashRecords",
                $"stage=send outcome=refused recordId={record.RecordId} kind={record.Kind}");
        return outcome;
    }

    private async Task ReportStatusAsync(ScanSummary summary, CancellationToken cancellation)
    {
        // The key holds statuses and flags but no counts. Repeated "ok|ok|ok" scans within 24
        // hours post nothing, while a change to "ok|ok|ok|lost" posts at once.
        var state = $"{summary.Status}|{summary.LogInfoStatus}|{summary.CursorState}" +
            (summary.LogCleared ? "|cleared" : "") +
            (summary.EntriesLostBeforeRead > 0 ? "|lost" : "") +
            (summary.Unreadable > 0 ? "|unreadable" : "") +
            (summary.AlreadySent > 0 ? "|already-sent" : "") +
            (summary.CursorAheadOfLog ? "|cursor-ahead" : "");
        var now = DateTimeOffset.UtcNow;
        if (state == reportedState && now - reportedUtc < StatusRefresh) return;
        // Every value is a string. Booleans are lower-cased and missing values are sent as empty
        // strings.
        var add = new Dictionary<string, string>
        {
            ["status"] = summary.Status,
            ["error"] = summary.Error ?? "",
            ["logInfoStatus"] = summary.LogInfoStatus ?? "",
            ["cursorState"] = summary.CursorState ?? "",
            ["cursorWriteError"] = summary.CursorWriteError ?? "",
            ["firstScan"] = summary.FirstScan.ToString().ToLowerInvariant(),
            ["logCleared"] = summary.LogCleared.ToString().ToLowerInvariant(),
            ["logEntriesLostBeforeRead"] = summary.EntriesLostBeforeRead.ToString(),
            ["read"] = summary.Read.ToString(),
            ["matched"] = summary.Matched.ToString(),
            ["sent"] = summary.Sent.ToString(),
            ["refused"] = summary.Refused.ToString(),
            ["unreadable"] = summary.Unreadable.ToString(),
            ["alreadySent"] = summary.AlreadySent.ToString(),
            ["cursorAheadOfLog"] = summary.CursorAheadOfLog.ToString().ToLowerInvariant(),
            ["cursorBefore"] = summary.CursorBefore?.ToString() ?? "",
            ["cursorAfter"] = summary.CursorAfter?.ToString() ?? "",
            ["logOldestRecordId"] = summary.LogOldestRecordId?.ToString() ?? "",
            ["logNewestRecordId"] = summary.LogNewestRecordId?.ToString() ?? "",
            ["scanMs"] = summary.Milliseconds.ToString(),
            ["sentTotal"] = sentTotal.ToString(),
            // What this run matched and how it was started.
            ["matchedExecutable"] = context.ExecutableName,
            ["runMode"] = context.RunMode,
            ["agentUser"] = context.AgentUser,
            ["machineName"] = context.MachineName,
            ["hostName"] = context.HostName ?? "",
            ["agentVersion"] = context.AgentVersion
        };
        // The state is recorded only after a successful post, so a failed report is tried again on
        // the next scan.
        if (await PostEnvelopeAsync(AppCrashRecords.CreateEventEnvelope(
                "AppCrashReaderStatus", add, context.MachineName, context.AgentVersion,
                InstrumentationKey, now), cancellation) == AppCrashSendOutcome.Sent)
        {
            reportedState = state;
            reportedUtc = now;
        }
    }

    /// <summary>
    /// Returns null when the lookup throws, and the status event then carries an empty host name.
    /// </summary>
    internal static string HostName()
    {
        try { return Dns.GetHostName(); }
        catch { return null; }
    }

    /// <summary>
    /// Only 200 counts as Sent and only 400 as Refused. Any other code, including other 2xx codes,
    /// and any exception such as a timeout or cancellation, gives Retry.
    /// </summary>
    internal static async Task<AppCrashSendOutcome> PostEnvelopeAsync(
        string envelope, CancellationToken cancellation)
    {
        try
        {
            using var response = await Telemetry.PostAsync(
                TelemetryUrl, new StringContent(envelope, Encoding.UTF8, "application/json"), cancellation);
            if (response.StatusCode == HttpStatusCode.OK) return AppCrashSendOutcome.Sent;
            return response.StatusCode == HttpStatusCode.BadRequest
                ? AppCrashSendOutcome.Refused
                : AppCrashSendOutcome.Retry;
        }
        catch { return AppCrashSendOutcome.Retry; }
    }

    /// <summary>
    /// The catch order matters. FileNotFoundException and DirectoryNotFoundException derive from
    /// IOException, so they must be caught before the general IOException that maps to "locked".
    /// </summary>
    private AppCrashCursor ReadCursor(out string state)
    {
        try
        {
            // Bound the read: a cursor larger than 256KB is treated as
            // unreadable instead of being parsed.
            using var stream = new FileStream(cursorPath, FileMode.Open,
                FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // An oversized file yields a null cursor, which the next line maps to "unreadable".
            var cursor = stream.Length > 256 * 1024 ? null
                : JsonSerializer.Deserialize<AppCrashCursor>(stream, Json);
            state = cursor?.Initialized == true ? "ok" : "unreadable";
            return cursor;
        }
        catch (FileNotFoundException) { state = "missing"; return null; }
        catch (DirectoryNotFoundException) { state = "missing"; return null; }
        catch (JsonException) { state = "unreadable"; return null; }
        catch (IOException) { state = "locked"; return null; }
        catch (UnauthorizedAccessException) { state = "locked"; return null; }
        catch { state = "unreadable"; return null; }
    }

    /// <summary>
    /// The in-memory boundary is set before the file write, so later scans in this process continue
    /// from it even when the write fails. A dry run changes nothing.
    /// </summary>
    private async Task WriteCursorAsync(long lastRecordId, AppCrashLogInfo logInfo)
    {
        if (dryRun) return;
        handledFloor = lastRecordId;
        // The in-memory value keeps its previous oldest id when no log info is passed, while the
        // file then records 0.
        handledOldest = logInfo?.OldestRecordId ?? handledOldest;
        try
        {
            var cursor = new AppCrashCursor
            {
                SchemaVersion = handledSchema,
                Initialized = true,
                LastRecordId = lastRecordId,
                UpdatedUtc = DateTimeOffset.UtcNow,
                SentTotal = sentTotal,
                LogOldestRecordId = logInfo?.OldestRecordId ?? 0,
                RecentSent = recentSent.ToList()
            };
            // The data is written to a temporary file, flushed to disk, then moved over the
            // cursor, so a partly written file never sits at cursorPath.
            Directory.CreateDirectory(Path.GetDirectoryName(cursorPath));
            var temporary = $"{cursorPath}.tmp";
            var bytes = JsonSerializer.SerializeToUtf8Bytes(cursor, Json);
            using (var stream = new FileStream(
                temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await stream.WriteAsync(bytes);
                stream.Flush(true);
            }
            File.Move(temporary, cursorPath, true);
            cursorWriteError = null;
        }
        catch (Exception error)
        {
            cursorWriteError = $"{error.GetType().Name}: {error.Message}";
            // Do not throw; the failure is reported with the scan summary.
        }
    }

    /// <summary>
    /// wevtutil is started from the System folder, with arguments passed through ArgumentList so no
    /// quoting is needed. The result is "ok" with stdout, or "access-denied" / "unavailable" with
    /// stderr or null.
    /// </summary>
    internal static async Task<(string Status, string Output)> RunWevtutilAsync(
        string[] arguments, int maxChars, Encoding encoding, CancellationToken cancellation)
    {
        try
        {
            using var process = new Process();
            process.StartInfo = new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.System), "wevtutil.exe"),
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = encoding
            };
            foreach (var argument in arguments) process.StartInfo.ArgumentList.Add(argument);
            process.Start();
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            // The 15 second deadline is linked to the caller's token. The catch below can then
            // tell a timeout apart from shutdown.
            deadline.CancelAfter(TimeSpan.FromSeconds(15));
            // Both pipes are drained concurrently before waiting for exit, so a full pipe cannot
            // stall the process.
            var output = ReadBoundedAsync(process.StandardOutput, maxChars, deadline.Token);
            var error = ReadBoundedAsync(process.StandardError, 8192, deadline.Token);
            try
            {
                await process.WaitForExitAsync(deadline.Token);
                var text = await output;
                var message = await error;
                // On a non-zero exit, exit code 5 or stderr text containing "access" gives
                // "access-denied", and any other failure gives "unavailable".
                if (process.ExitCode == 0) return ("ok", text);
                // ERROR_ACCESS_DENIED is 5 and wording varies by locale.
                return (process.ExitCode == 5 ||
                    message.IndexOf("access", StringComparison.OrdinalIgnoreCase) >= 0
                        ? "access-denied" : "unavailable", message);
            }
            catch
            {
                // This is reached on timeout or when a read cap is exceeded. The whole process
                // tree is killed and the readers are awaited, then caller cancellation is rethrown
                // and anything else reports "unavailable".
                try { if (!process.HasExited) process.Kill(true); }
                catch { }
                try { await Task.WhenAll(output, error); } catch { }
                cancellation.ThrowIfCancellationRequested();
                return ("unavailable", null);
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
        catch (UnauthorizedAccessException) { return ("access-denied", null); }
        catch { return ("unavailable", null); }
    }

    /// <summary>
    /// Reads in chunks of up to 4096 characters and throws once the total would pass maximum.
    /// Example: with maximum 8192, chunks of 4096, 4096 and 808 throw on the third.
    /// </summary>
    private static async Task<string> ReadBoundedAsync(
        StreamReader reader, int maximum, CancellationToken cancellation)
    {
        var result = new StringBuilder();
        var buffer = new char[4096];
        int read;
        while ((read = await reader.ReadAsync(buffer, cancellation)) > 0)
        {
            if (result.Length + read > maximum)
                throw new IOException("Diagnostic input exceeds cap");
            result.Append(buffer, 0, read);
        }
        return result.ToString();
    }

    /// <summary>
    /// Filled step by step during one scan. In dry run, Records holds the matched records;
    /// otherwise it holds only the records that were sent.
    /// </summary>
    internal sealed class ScanSummary
    {
        public string Status { get; set; } = "ok";
        public string Error { get; set; }
        public string LogInfoStatus { get; set; }
        public string CursorState { get; set; }
        public string CursorWriteError { get; set; }
        public string ExecutableName { get; set; }
        public string RunMode { get; set; }
        public bool DryRun { get; set; }
        public string CursorPath { get; set; }
        public bool FirstScan { get; set; }
        public bool LogCleared { get; set; }
        public bool CursorAheadOfLog { get; set; }
        public long EntriesLostBeforeRead { get; set; }
        public long? LogOldestRecordId { get; set; }
        public long? LogNewestRecordId { get; set; }
        public long? CursorBefore { get; set; }
        public long? CursorAfter { get; set; }
        public int Read { get; set; }
        public int Matched { get; set; }
        public int Sent { get; set; }
        public int Refused { get; set; }
        public int Unreadable { get; set; }
        public int AlreadySent { get; set; }
        public long Milliseconds { get; set; }
        public List<long> SentRecordIds { get; set; } = new();
        public List<AppCrashRecord> Records { get; set; } = new();

        /// <summary>
        /// Optional parts are appended only when present, and a missing cursor prints "none", for
        /// example "cursor=none-&gt;412".
        /// </summary>
        public string ToLogLine() =>
            $"stage=scan outcome={Status} logInfo={LogInfoStatus} cursorFile={CursorState} " +
            $"first={FirstScan.ToString().ToLowerInvariant()} " +
            $"cleared={LogCleared.ToString().ToLowerInvariant()} " +
            $"lostBeforeRead={EntriesLostBeforeRead} read={Read} matched={Matched} " +
            $"sent={Sent} refused={Refused} unreadable={Unreadable} " +
            $"alreadySent={AlreadySent} " +
            $"ahead={CursorAheadOfLog.ToString().ToLowerInvariant()} " +
            $"cursor={CursorBefore?.ToString() ?? "none"}->{CursorAfter?.ToString() ?? "none"} " +
            $"exe={ExecutableName} mode={RunMode} ms={Milliseconds}" +
            (SentRecordIds.Count > 0
                ? $" sentRecordIds={string.Join(",", SentRecordIds)}" : "") +
            (Error is null ? "" : $" error={Error}") +
            (CursorWriteError is null ? "" : $" cursorWriteError={CursorWriteError}");
    }
}
