/*
 * Finds Windows Error Reporting dump files named for LORVIDEX.exe. For each new dump it computes a
 * SHA-256 hash, looks up a matching Application log crash record through wevtutil, and posts one
 * envelope per dump. It records reported dumps in a JSON state file. RunLoopAsync waits
 * StartDelay, then calls ScanOnceAsync every ScanInterval; ScanOnceAsync wraps ScanAsync, logs
 * notable scans and sends a throttled status event. State is loaded on the first scan and then
 * kept in memory, and each change is saved with WriteStateAsync. Dumps that are still being
 * written or have no crash record yet are left for later scans.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Diagnostics;
using Microsoft.Win32;

namespace LORVIDEX.Agent;

/// <summary>
/// Finds WerFault dump files of the application and reports each new one, together with
/// the matching Application log crash record when one can be found.
/// </summary>
internal sealed class AppCrashDumpFinder
{
    /// <summary>
    /// Counts sent plus refused dumps together; when this limit is reached, the remaining new dumps
    /// wait for the next scan.
    /// </summary>
    private const int MaxSendsPerScan = 5;
    /// <summary>
    /// 4 GiB; HashAsync returns "unreadable" for a larger dump without opening it, and the dump is
    /// then sent without a hash.
    /// </summary>
    private const long MaxHashBytes = 4L << 30;
    private readonly string statePath;
    private readonly FileDiagnosticsLog? log;
    private readonly bool dryRun;
    private readonly AppCrashSendContext context;
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    public static readonly TimeSpan StartDelay = TimeSpan.FromSeconds(40);
    public static readonly TimeSpan ScanInterval = TimeSpan.FromMinutes(1);
    /// <summary>
    /// An unchanged status key is sent again only after this much time has passed since the last
    /// successful status send.
    /// </summary>
    private static readonly TimeSpan StatusRefresh = TimeSpan.FromHours(24);
    /// <summary>
    /// Stays null until the first scan that loads or gives up on the state file; after that the
    /// file is never read again.
    /// </summary>
    private AppCrashDumpState? state;
    /// <summary>
    /// Holds the last write failure and is cleared by the next successful write; ScanOnceAsync
    /// turns an "ok" scan into "state-write-failed" while it is set.
    /// </summary>
    private string? stateWriteError;
    /// <summary>
    /// Never reset: with MaxLockedScans 10, scans 1 to 9 that find the file locked stop early, and
    /// the 10th goes on with an empty state.
    /// </summary>
    private int lockedScans;
    private const int MaxLockedScans = 10;
    /// <summary>
    /// Status key and time of the last status event the server accepted; ReportStatusAsync uses
    /// them to skip repeats.
    /// </summary>
    private string? reportedStatus;
    private DateTimeOffset reportedUtc;
    private readonly CrashReportsFact? fact;

    public AppCrashDumpFinder(
        string stateFolder, FileDiagnosticsLog? log, bool dryRun = false,
        string runMode = "agent", CrashReportsFact? fact = null)
    {
        this.fact = fact;
        statePath = Path.Combine(stateFolder, "app-crash-dumps-state.json");
        this.log = log;
        this.dryRun = dryRun;
        // Built once and shared by every dump envelope and status event sent by this instance.
        context = new AppCrashSendContext
        {
            MachineName = Environment.MachineName,
            HostName = AppCrashRecorder.HostName(),
            AgentVersion = AgentSelfUpdater.CurrentAgentVersion.ToString(),
            AgentUser = Environment.UserDomainName + "\\" + Environment.UserName,
            RunMode = runMode,
            ExecutableName = "LORVIDEX.exe",
            InstrumentationKey = AgentTelemetryChannel.InstrumentationKey,
        };
    }

    /// <summary>
    /// Errors from a scan are logged and the loop keeps going. Cancellation during ScanOnceAsync or
    /// either delay ends the loop quietly.
    /// </summary>
    public async Task RunLoopAsync(CancellationToken cancellation)
    {
        try
        {
            await Task.Delay(StartDelay, cancellation);
            while (!cancellation.IsCancellationRequested)
            {
                try { await ScanOnceAsync(cancellation); }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { return; }
                catch (Exception exception)
                {
                    if (log is not null) await log.AppendAsync("AppCrashDumps", "stage=loop outcome=error", exception);
                }
                await Task.Delay(ScanInterval, cancellation);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Always returns a summary unless cancellation is requested; other failures are caught, so
    /// counts gathered before an error are still logged and reported.
    /// </summary>
    public async Task<ScanSummary> ScanOnceAsync(CancellationToken cancellation)
    {
        var stopwatch = Stopwatch.StartNew();
        var summary = new ScanSummary { DryRun = dryRun, StatePath = statePath };
        try
        {
            await ScanAsync(summary, cancellation);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
        catch (Exception exception)
        {
            // Keep any discovered dump facts, but do not report a possibly partial scan as ok.
            summary.Status = "error";
            summary.Error = exception.GetType().Name + ": " + exception.Message;
            if (log is not null) await log.AppendAsync("AppCrashDumps", "stage=scan outcome=error", exception);
        }
        // Only replaces "ok", so an error, send-limit or send-retry status from the scan wins over
        // a state write failure.
        if (stateWriteError is not null && summary.Status == "ok") summary.Status = "state-write-failed";
        summary.StateWriteError = stateWriteError;
        summary.Milliseconds = stopwatch.ElapsedMilliseconds;
        // Quiet scans produce no log line; the first scan, any send, refusal, wait, unreadable
        // dump or non-ok status does.
        if (log is not null && (summary.FirstScan || summary.Sent > 0 || summary.Refused > 0 || summary.Waiting > 0 || summary.Unreadable > 0 || summary.Status != "ok"))
            await log.AppendAsync("AppCrashDumps", summary.ToLogLine());
        // The daily status throttle only advances after a successful send.
        if (!dryRun && !cancellation.IsCancellationRequested) await ReportStatusAsync(summary, cancellation);
        return summary;
    }

    /// <summary>
    /// Per-scan result: Found counts dumps that passed the name check, and the other counters split
    /// them by what happened in SelectNew or the send loop.
    /// </summary>
    internal sealed class ScanSummary
    {
        public string? Error { get; set; }
        public string Status { get; set; } = "ok";
        public bool DryRun { get; set; }
        public string? StatePath { get; set; }
        public string? StateFile { get; set; }
        public string? StateWriteError { get; set; }
        public bool FirstScan { get; set; }
        public AppCrashDumpKeyState? Keys { get; set; }
        public string? Folder { get; set; }
        public string? FolderSource { get; set; }
        public bool FolderExists { get; set; }
        public int Found { get; set; }
        public int Sent { get; set; }
        public int Refused { get; set; }
        public int Settling { get; set; }
        public int Waiting { get; set; }
        public int AlreadyReported { get; set; }
        public int TooOld { get; set; }
        public int Unreadable { get; set; }
        public long Milliseconds { get; set; }
        public List<DumpLine> Dumps { get; set; } = [];
        /// <summary>
        /// Dumps appear as FileName:CrashLink, with "#RecordId" added when a crash record was
        /// matched.
        /// </summary>
        public string ToLogLine() => "stage=scan outcome=" + Status + " stateFile=" + StateFile +
            " first=" + FirstScan.ToString().ToLowerInvariant() + " localDumps=" + AppCrashDumps.DescribeKeys(Keys) +
            " folder=" + Folder + " (" + FolderSource + (FolderExists ? "" : ", missing") + ") found=" + Found + " sent=" + Sent +
            " refused=" + Refused + " settling=" + Settling + " waiting=" + Waiting + " alreadyReported=" + AlreadyReported +
            " tooOld=" + TooOld + " unreadable=" + Unreadable + " ms=" + Milliseconds +
            (Dumps.Count > 0 ? " dumps=" + string.Join(",", Dumps.Select(x => x.FileName + ":" + x.CrashLink + (x.CrashRecordId.HasValue ? "#" + x.CrashRecordId : ""))) : "") +
            (Error is null ? "" : " error=" + Error) + (StateWriteError is null ? "" : " stateWriteError=" + StateWriteError);
    }

    internal sealed class DumpLine
    {
        public string? FileName { get; set; }
        public long SizeBytes { get; set; }
        public string? Sha256 { get; set; }
        public string? CrashLink { get; set; }
        public long? CrashRecordId { get; set; }
    }

    /// <summary>
    /// State must be loaded before selection, because SelectNew and Remember both read and change
    /// it.
    /// </summary>
    private async Task ScanAsync(ScanSummary summary, CancellationToken cancellation)
    {
        var keys = ReadKeys();
        summary.Keys = keys;
        fact?.Update(keys);
        if (state is null)
        {
            var loaded = ReadState(out var stateFile);
            summary.StateFile = stateFile;
            // Another process may briefly hold the state file; retry on later scans, but only a
            // bounded number of times before going on with an empty state.
            if (stateFile == "locked" && ++lockedScans < MaxLockedScans)
            {
                summary.Status = "state-locked";
                return;
            }
            if (stateFile == "locked") summary.StateFile = "locked-gave-up";
            state = loaded;
        }
        else summary.StateFile = "memory";
        // Stays true on every scan until a scan finishes with nothing deferred and sets
        // Initialized.
        summary.FirstScan = !state.Initialized;
        // The registry keys, the LocalApplicationData path and an environment-expansion delegate
        // are passed in; folderSource says where the chosen folder came from.
        var folder = AppCrashDumps.ResolveDumpFolder(keys, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            Environment.ExpandEnvironmentVariables, out var folderSource);
        summary.Folder = folder; summary.FolderSource = folderSource; summary.FolderExists = Directory.Exists(folder);

        // Only dumps named for this executable are considered.
        var candidates = new List<AppCrashDumpFile>();
        if (summary.FolderExists)
        {
            // The search pattern narrows the listing, and TryParseFileName then keeps only names
            // it can parse and extracts the process id.
            foreach (var path in Directory.EnumerateFiles(folder, AppCrashDumps.SearchPattern(context.ExecutableName)))
                if (AppCrashDumps.TryParseFileName(Path.GetFileName(path), context.ExecutableName, out var pid))
                {
                    try
                    {
                        var info = new FileInfo(path);
                        candidates.Add(new AppCrashDumpFile
                        {
                            Path = info.FullName, FileName = info.Name, ProcessId = pid, SizeBytes = info.Length,
                            WrittenUtc = new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero),
                            CreatedUtc = new DateTimeOffset(info.CreationTimeUtc, TimeSpan.Zero)
                        });
                    }
                    // Dump files are volatile; count the ones that cannot be read instead of aborting the scan.
                    catch (IOException) { summary.Unreadable++; }
                    catch (UnauthorizedAccessException) { summary.Unreadable++; }
                }
        }
        summary.Found = candidates.Count;

        var now = DateTimeOffset.UtcNow;
        // SelectNew returns dumps that are new, still settling, already reported or too old; only
        // the new ones reach the send loop.
        var selection = AppCrashDumps.SelectNew(candidates, state, now);
        summary.Settling = selection.Settling;
        summary.AlreadyReported = selection.AlreadyReported;
        summary.TooOld = selection.TooOld.Count;
        // Too-old dumps are saved once as not reported, so they are counted under TooOld at most
        // once.
        if (!dryRun && selection.TooOld.Count > 0)
        {
            // Too-old dumps are remembered without being reported.
            foreach (var old in selection.TooOld) AppCrashDumps.Remember(state, old, false);
            await WriteStateAsync();
        }
        // Becomes false when any dump is deferred or the loop stops early, which keeps Initialized
        // unset.
        var commit = true;
        foreach (var dump in selection.New)
        {
            if (cancellation.IsCancellationRequested) { commit = false; break; }
            if (summary.Sent + summary.Refused >= MaxSendsPerScan)
            {
                // Remaining dumps are left for the next scan.
                summary.Status = "send-limit";
                commit = false;
                break;
            }
            // A write time in the future gives a negative age, and the busy and record waits are
            // skipped so such a dump is not held forever.
            var age = now - dump.WrittenUtc; var notSkewed = age >= TimeSpan.Zero;
            var hash = await HashAsync(dump, cancellation);
            // A busy file younger than BusyGiveUp is retried next scan; once older, it goes on
            // without a hash.
            if (hash == "busy" && notSkewed && age < AppCrashDumps.BusyGiveUp) { summary.Settling++; commit = false; continue; }
            // Covers both "unreadable" and a busy dump past the give-up age.
            if (hash != "ok") summary.Unreadable++;
            var (crashStatus, crash) = await FindCrashRecordAsync(dump, cancellation);
            // With no record, the dump waits until it is CrashRecordWait old and is then sent as
            // "no-record" or "log-unreadable".
            if (crash is null && notSkewed && age < AppCrashDumps.CrashRecordWait) { summary.Waiting++; commit = false; continue; }
            summary.Dumps.Add(new DumpLine { FileName = dump.FileName, SizeBytes = dump.SizeBytes, Sha256 = dump.Sha256, CrashLink = crashStatus, CrashRecordId = crash?.RecordId });
            // A dry run lists the dump in the summary but neither sends it nor remembers it.
            if (dryRun) continue;
            var envelope = AppCrashDumps.CreateFoundEnvelope(dump, crash, crashStatus,
                folder, folderSource, summary.FirstScan, context, DateTimeOffset.UtcNow);
            var outcome = await AppCrashRecorder.PostEnvelopeAsync(envelope, cancellation);
            // On Retry the dump is not remembered, so the next scan selects and sends it again.
            if (outcome == AppCrashSendOutcome.Retry) { summary.Status = "send-retry"; commit = false; break; }
            if (outcome == AppCrashSendOutcome.Sent) summary.Sent++;
            else { summary.Refused++; if (log is not null) await log.AppendAsync("AppCrashDumps", "stage=send outcome=refused file=" + dump.FileName); }
            // Refused dumps are remembered too, so they are not sent again. Saving after each dump
            // means a stop partway through does not resend earlier dumps.
            AppCrashDumps.Remember(state, dump, true);
            await WriteStateAsync();
        }
        if (!dryRun && commit && !state.Initialized)
        {
            state.Initialized = true;
            await WriteStateAsync();
        }
    }

    /// <summary>
    /// Returns "ok" with dump.Sha256 set, or "busy" or "unreadable" with Sha256 left null.
    /// </summary>
    private static async Task<string> HashAsync(AppCrashDumpFile dump, CancellationToken cancellation)
    {
        if (dump.SizeBytes > MaxHashBytes) return "unreadable";
        try
        {
            // Sharing only Read and Delete makes the open fail with a sharing violation while a
            // writer still holds the file, which is then reported as "busy".
            using (var stream = new FileStream(dump.Path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 64 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous))
            using (var sha = SHA256.Create())
            {
                var bytes = await sha.ComputeHashAsync(stream, cancellation);
                // A length different from the listing means the file grew or shrank while being
                // hashed.
                if (stream.Length != dump.SizeBytes) return "busy";
                dump.Sha256 = Convert.ToHexString(bytes).ToLowerInvariant();
            }
            var current = new FileInfo(dump.Path);
            // Checked again after the stream is closed; a changed size or write time clears the
            // hash because it may not match the final file.
            if (current.Length != dump.SizeBytes || current.LastWriteTimeUtc != dump.WrittenUtc.UtcDateTime) { dump.Sha256 = null; return "busy"; }
            return "ok";
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
        catch (IOException exception) when ((exception.HResult & 0xffff) == 32) { return "busy"; }
        catch (IOException) { return "unreadable"; }
        catch (UnauthorizedAccessException) { return "unreadable"; }
    }

    /// <summary>
    /// Queries the Application log with an XPath filter built for this dump, rendered as Unicode
    /// XML and limited to 200 events.
    /// </summary>
    private static async Task<(string Status, AppCrashRecord? Record)> FindCrashRecordAsync(AppCrashDumpFile dump, CancellationToken cancellation)
    {
        var (status, xml) = await AppCrashRecorder.RunWevtutilAsync(
            new[] { "qe", "Application", "/q:" + AppCrashDumps.BuildCrashRecordQuery(dump), "/f:RenderedXml", "/uni:true", "/c:200" },
            16 * 1024 * 1024, Encoding.Unicode, cancellation);
        // Any failure to run or read wevtutil gives "log-unreadable" with no record.
        if (status != "ok") return ("log-unreadable", null);
        // Only parsed events that carry a record are offered to MatchCrashRecord, which picks at
        // most one for this dump.
        var record = AppCrashDumps.MatchCrashRecord(AppCrashRecords.ParseEvents(xml, "LORVIDEX.exe", out _, out _)
            .Where(x => x.Record is not null).Select(x => x.Record!), dump);
        return (record is null ? "no-record" : "matched", record);
    }

    /// <summary>
    /// Missing keys leave the Exists flags false, and any exception is stored in Error instead of
    /// being thrown.
    /// </summary>
    internal static AppCrashDumpKeyState ReadKeys()
    {
        const string Path = @"SOFTWARE\Microsoft\Windows\Windows Error Reporting\LocalDumps";
        var result = new AppCrashDumpKeyState();
        try
        {
            // The 64-bit registry view is opened explicitly so the process reads the 64-bit
            // LocalDumps key whatever its own bitness.
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var parent = hive.OpenSubKey(Path, false);
            if (parent is null) return result;
            result.ParentExists = true; result.ParentValueCount = parent.ValueCount;
            // The raw string is kept, and expansion happens later through the delegate passed to
            // ResolveDumpFolder.
            result.ParentDumpFolder = parent.GetValue("DumpFolder", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
            // Values that are not DWORDs become null through the int? cast.
            result.ParentDumpCount = parent.GetValue("DumpCount") as int?; result.ParentDumpType = parent.GetValue("DumpType") as int?;
            using var app = parent.OpenSubKey("LORVIDEX.exe", false);
            if (app is null) return result;
            result.AppKeyExists = true;
            result.AppDumpFolder = app.GetValue("DumpFolder", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
            result.AppDumpCount = app.GetValue("DumpCount") as int?; result.AppDumpType = app.GetValue("DumpType") as int?;
        }
        catch (Exception exception) { result.Error = exception.GetType().Name + ": " + exception.Message; }
        return result;
    }

    /// <summary>
    /// The key combines status, key description, folder, folder existence and state-file outcome,
    /// plus a flag for unreadable dumps. A key equal to the last one sent is skipped for 24 hours.
    /// </summary>
    private async Task ReportStatusAsync(ScanSummary summary, CancellationToken cancellation)
    {
        var status = summary.Status + "|" + AppCrashDumps.DescribeKeys(summary.Keys) + "|" + summary.Folder + "|" + summary.FolderExists + "|" + summary.StateFile + (summary.Unreadable > 0 ? "|unreadable" : "");
        var now = DateTimeOffset.UtcNow;
        if (status == reportedStatus && now - reportedUtc < StatusRefresh) return;
        var properties = new Dictionary<string, string>
        {
            ["status"] = summary.Status, ["error"] = summary.Error ?? "", ["stateFile"] = summary.StateFile ?? "",
            ["stateWriteError"] = summary.StateWriteError ?? "", ["firstScan"] = summary.FirstScan.ToString().ToLowerInvariant(),
            ["dumpFolder"] = summary.Folder ?? "", ["dumpFolderSource"] = summary.FolderSource ?? "", ["dumpFolderExists"] = summary.FolderExists.ToString().ToLowerInvariant(),
            ["found"] = summary.Found.ToString(), ["sent"] = summary.Sent.ToString(), ["refused"] = summary.Refused.ToString(),
            ["settling"] = summary.Settling.ToString(), ["waitingForRecord"] = summary.Waiting.ToString(), ["alreadyReported"] = summary.AlreadyReported.ToString(),
            ["tooOld"] = summary.TooOld.ToString(), ["unreadable"] = summary.Unreadable.ToString(), ["reportedTotal"] = (state?.ReportedTotal ?? 0).ToString(),
            ["scanMs"] = summary.Milliseconds.ToString(), ["matchedExecutable"] = context.ExecutableName, ["runMode"] = context.RunMode,
            ["agentUser"] = context.AgentUser, ["machineName"] = context.MachineName, ["hostName"] = context.HostName ?? "", ["agentVersion"] = context.AgentVersion
        };
        AppCrashDumps.AddKeyProperties(properties, summary.Keys);
        var outcome = await AppCrashRecorder.PostEnvelopeAsync(AppCrashRecords.CreateEventEnvelope(
            "AppCrashDumpReaderStatus", properties, context.MachineName, context.AgentVersion,
            context.InstrumentationKey, now), cancellation);
        // Only an accepted send moves the throttle, so refused or retried status events are tried
        // again on the next scan.
        if (outcome == AppCrashSendOutcome.Sent) { reportedStatus = status; reportedUtc = now; }
    }

    /// <summary>
    /// Every failure returns a fresh empty state, and stateFile names the outcome: ok, missing,
    /// unreadable or locked.
    /// </summary>
    private AppCrashDumpState ReadState(out string stateFile)
    {
        try
        {
            // Opened with write and delete sharing so this read does not block another process
            // that is writing or replacing the file.
            using var stream = new FileStream(statePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            // Files over 256 KiB are not parsed and count as unreadable.
            var loaded = stream.Length > 256 * 1024 ? null : JsonSerializer.Deserialize<AppCrashDumpState>(stream, Json);
            stateFile = loaded is null ? "unreadable" : "ok"; return loaded ?? new AppCrashDumpState();
        }
        catch (FileNotFoundException) { stateFile = "missing"; return new AppCrashDumpState(); }
        catch (DirectoryNotFoundException) { stateFile = "missing"; return new AppCrashDumpState(); }
        catch (JsonException) { stateFile = "unreadable"; return new AppCrashDumpState(); }
        catch (IOException) { stateFile = "locked"; return new AppCrashDumpState(); }
        catch (UnauthorizedAccessException) { stateFile = "locked"; return new AppCrashDumpState(); }
        catch { stateFile = "unreadable"; return new AppCrashDumpState(); }
    }

    /// <summary>
    /// Writes the JSON to a ".tmp" file, flushes it to disk, then moves it over the state path. A
    /// reader sees either the old file or the complete new one. Failures are stored, not thrown.
    /// </summary>
    private async Task WriteStateAsync()
    {
        if (dryRun) return;
        try
        {
            // Only called after ScanAsync has assigned state, so the null-forgiving operator
            // holds.
            state!.SchemaVersion = 1; state.UpdatedUtc = DateTimeOffset.UtcNow;
            Directory.CreateDirectory(Path.GetDirectoryName(statePath)!);
            var temporary = statePath + ".tmp"; var bytes = JsonSerializer.SerializeToUtf8Bytes(state, Json);
            using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None)) { await stream.WriteAsync(bytes); stream.Flush(true); }
            File.Move(temporary, statePath, true); stateWriteError = null;
        }
        catch (Exception exception) { stateWriteError = exception.GetType().Name + ": " + exception.Message; }
    }
}
