/*
 * Frees disk space in the local DICOM store by evicting old instances whose copies the cloud
 * confirms, and reports what each run did. NudgeIfDue is called from outside and, when a run is
 * due, claims a single-run flag and starts RunAsync in the background. RunAsync decides whether a
 * capture pass allows running, then RunCoreAsync works through these steps in order: reclaim
 * leftover pending deletes, measure the store, choose a trigger, scan candidate rows, confirm each
 * with the cloud and hash it, mark the batch in the index, re-check the commitment journal, and
 * delete the files. Every step writes into one RunReport, which ReportAsync turns into
 * rate-limited telemetry and a support line. State shared between runs and with callers lives in
 * static fields guarded by sLock or updated through Interlocked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Dicom;
namespace AlbeRo.Classes;
internal static class DicomStoreEvictionService
{
/// <summary>
/// Name of a diagnostics file whose contents override the cap in GiB. It is only honoured while its
/// last write is within OverrideMaxAge.
/// </summary>
private const String CapOverrideFileName = "dicom-store-cap-gb.txt";
/// <summary>
/// Diagnostics file whose fresh presence alone turns a run into a dry run. Its contents are not
/// read.
/// </summary>
private const String DryRunFileName = "dicom-store-evict-dry-run.txt";
/// <summary>
/// Diagnostics file holding a cloud-call budget that replaces the per-trigger default while the
/// file is fresh.
/// </summary>
private const String CloudCheckLimitFileName = "dicom-store-cloud-checks.txt";
/// <summary>
/// Marker in the index folder holding the last time a query/retrieve was answered from local
/// copies, as a round-trip "O" timestamp. It lets the value outlive the process.
/// </summary>
private const String QueryRetrieveServedFileName = "query-retrieve-sent-copies-utc.txt";
/// <summary>
/// Caps each id list in one support line at 200 entries, so a large batch cannot produce an
/// unbounded log line.
/// </summary>
private const Int32 MaxIdsInSupportLine = 200;
/// <summary>
/// Upper bound on the pending-delete rows fetched per orphan pass. It is also passed to the scan
/// and used as the length limit for two report texts.
/// </summary>
private const Int32 MaxOrphanQuery = 500;
/// <summary>
/// When the digest cache reaches this count it is cleared entirely rather than trimmed.
/// </summary>
private const Int32 MaxDatasetHashCache = 2000;

/// <summary>
/// Minimum spacing between writes of the served marker file. The in-memory stamp is still updated
/// on every call.
/// </summary>
private static readonly TimeSpan QueryRetrieveMarkerSpacing = TimeSpan.FromHours(1);
private static readonly TimeSpan OverrideMaxAge = TimeSpan.FromHours(24);
/// <summary>
/// The first run may start only once sClock has run this long. sClock starts when the type is
/// initialised.
/// </summary>
private static readonly TimeSpan FirstRunAfter = TimeSpan.FromMinutes(5);
/// <summary>
/// Cached retention stats younger than this are reused for presence properties and for the over-cap
/// guess.
/// </summary>
private static readonly TimeSpan StatsFreshFor = TimeSpan.FromMinutes(30);
private static readonly TimeSpan PresenceStatsTimeout = TimeSpan.FromSeconds(10);
/// <summary>
/// Monotonic clock for every "Ticks" field here. Wall-clock changes cannot make a run look due or
/// overdue.
/// </summary>
private static readonly Stopwatch sClock = Stopwatch.StartNew();
private static readonly Object sLock = new Object();
private static readonly DicomStoreEvictionEventGate sEventGate = new DicomStoreEvictionEventGate();
/// <summary>
/// Internal ids that must not be selected again this session. The scan gets a copy, and entries are
/// never removed, so the set only grows until the process ends.
/// </summary>
private static readonly HashSet<String> sSkippedIds = new HashSet<String>(StringComparer.OrdinalIgnoreCase);
/// <summary>
/// Orphan rows whose deletion threw, most likely because the file was locked. They stay pending in
/// the index but are left out of later orphan passes this session.
/// </summary>
private static readonly HashSet<String> sOrphanSkippedIds = new HashSet<String>(StringComparer.OrdinalIgnoreCase);
/// <summary>
/// Cache from trimmed internal id to dataset SHA-256. Repeat candidates are not re-hashed from
/// disk.
/// </summary>
private static readonly Dictionary<String, String> sDatasetHashCache = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);

/// <summary>
/// 1 while a run is in flight, 0 otherwise. It is claimed by CompareExchange in NudgeIfDue and
/// cleared in RunAsync's finally block.
/// </summary>
private static Int32 sRunning;
private static Boolean sRunRequested;
/// <summary>
/// Monotonic ticks when the last run started, or -1 if none has started. RunAsync sets it before
/// working and may restore the earlier value.
/// </summary>
private static Int64 sLastRunTicks = -1;
private static DiskSpaceLevel sLastSeenDiskLevel = DiskSpaceLevel.Unknown;
private static DicomStoreEvictionTrigger sLastTrigger = DicomStoreEvictionTrigger.None;
/// <summary>
/// True when the last over-cap run freed files but left the store above the over-cap target. The
/// next ChooseTrigger is told to keep going.
/// </summary>
private static Boolean sContinuingOverCap;
private static Int64 sLastAgedRunTicks = -1;
private static Int32 sLastAgedFilesFreed;
private static LocalDicomRetentionStats? sLastStats;
private static Int64 sLastStatsTicks = -1;
private static Int64 sLastCapBytes = -1;
private static Int64 sSessionEvictedFiles;
private static Int64 sSessionFreedBytes;
private static Int64 sQueryRetrieveServedUtcTicks;
private static Int64 sQueryRetrieveMarkerWrittenUtcTicks;
/// <summary>
/// Keyset position where the next scan resumes. It only advances after a run finishes its whole
/// batch, so unfinished rows are seen again.
/// </summary>
private static DicomStoreEvictionCursor? sScanCursor;
/// <summary>
/// Totals gathered from runs whose telemetry event the gate held back. They are sent together and
/// reset in the next event that goes out.
/// </summary>
private static Int32 sPendingRuns;
private static Int32 sPendingEvicted;
private static Int64 sPendingFreedBytes;
private static Int32 sPendingFailures;
/// <summary>
/// Working-pass skips since the last telemetry event. It is reset to 0 when an event is sent; the
/// session counter below is never reset.
/// </summary>
private static Int32 sSkippedForWorkingPass;
private static Int32 sSessionSkippedForWorkingPass;
private static Int64 sLastRunEndTicks = -1;
private static String? sLastStopReason;
private static Boolean sIndexesEnsured;

private static Int64 NowTicks { get { return sClock.Elapsed.Ticks; } }

/// <summary>
/// Cheap check meant to be called often. It decides under sLock whether a run is due and starts at
/// most one run. Any exception is swallowed.
/// </summary>
public static void NudgeIfDue()
{
bool started = false;
try
{
string? reason;
Int64 now;
bool due;
lock (sLock)
{
// A change of level into Low requests a run immediately, whatever the interval. Staying Low does
// not request again.
DiskSpaceLevel level = DiskSpaceGuard.Level;
if (level == DiskSpaceLevel.Low &&
sLastSeenDiskLevel != DiskSpaceLevel.Low)
sRunRequested = true;
sLastSeenDiskLevel = level;
now = NowTicks;
// Before any run the threshold is FirstRunAfter on the monotonic clock. After a run it is
// RunInterval since the last start. For example, with no run yet and 3 minutes elapsed, due is
// false unless a disk-low request is pending.
due = sLastRunTicks < 0
? now.CompareTo(FirstRunAfter.Ticks) >= 0
: now - sLastRunTicks >= DicomStoreEviction.RunInterval.Ticks;
due = due || sRunRequested;
// "disk-low" wins over the other reasons whenever a request is pending, even if the interval has
// also passed.
reason = sRunRequested ? "disk-low" :
sLastRunTicks < 0 ? "first" : "interval";
}
// The CompareExchange lets only one caller move sRunning from 0 to 1. Every other caller returns,
// so runs never overlap.
if (!due || Interlocked.CompareExchange(ref sRunning, 1, 0) != 0)
return;
started = true;
_ = Task.Run(() => RunAsync(reason));
}
catch
{
// If starting the task threw after the flag was claimed, the flag is released here. Otherwise no
// later nudge could ever start a run.
if (started) Interlocked.Exchange(ref sRunning, 0);
}
}

/// <summary>
/// Records that a query/retrieve request was answered from local results. The eviction policy reads
/// this through ReadLastQueryRetrieveServedUtc.
/// </summary>
public static void NoteLocalQueryRetrieveServed(Int32 localResults)
{
try
{
if (!DicomStoreEvictionRunRules.CountsAsServed(localResults)) return;
Int64 now = DateTime.UtcNow.Ticks;
Interlocked.Exchange(ref sQueryRetrieveServedUtcTicks, now);
Int64 previous = Interlocked.Read(ref sQueryRetrieveMarkerWrittenUtcTicks);
// The file is rewritten at most once per QueryRetrieveMarkerSpacing. A previous value of 0 means
// it has never been written this session.
if (previous != 0 &&
now - previous < QueryRetrieveMarkerSpacing.Ticks) return;
// Only the caller whose CompareExchange succeeds writes the file. A concurrent caller with the
// same previous value returns here.
if (Interlocked.CompareExchange(
ref sQueryRetrieveMarkerWrittenUtcTicks, now, previous) != previous)
return;
string? indexFolder = App.aDicomStoreIndexFolder?.Path;
if (String.IsNullOrWhiteSpace(indexFolder)) return;
_ = Task.Run(() =>
{
try
{
String finalPath = Path.Combine(indexFolder, QueryRetrieveServedFileName);
// The timestamp is written to a temporary file and then swapped in with Replace or Move. A reader
// never sees a half-written marker.
String tempPath = finalPath + ".tmp";
File.WriteAllText(tempPath, new DateTimeOffset(now, TimeSpan.Zero)
.ToString("O", CultureInfo.InvariantCulture));
if (File.Exists(finalPath))
File.Replace(tempPath, finalPath, null);
else
File.Move(tempPath, finalPath);
}
catch { }
});
}
catch { }
}

/// <summary>
/// Returns the later of the in-memory stamp and the marker file, or null when neither exists. A
/// stamp from an earlier session is still found through the file.
/// </summary>
private static DateTimeOffset? ReadLastQueryRetrieveServedUtc()
{
DateTimeOffset? ticksRead = Interlocked.Read(ref sQueryRetrieveServedUtcTicks) > 0
? new DateTimeOffset(
Interlocked.Read(ref sQueryRetrieveServedUtcTicks), TimeSpan.Zero)
: null;
String? folder = App.aDicomStoreIndexFolder?.Path;
if (String.IsNullOrWhiteSpace(folder)) return ticksRead;
String path = Path.Combine(folder, QueryRetrieveServedFileName);
DateTimeOffset? fromFile;
try
{
if (!File.Exists(path)) return ticksRead ?? null;
DateTimeOffset? writtenUtc = null;
// The file's last-write time is handed to ParseServedMarker together with the text. Both reads
// fail quietly to null.
try { writtenUtc = new DateTimeOffset(File.GetLastWriteTimeUtc(path), TimeSpan.Zero); }
catch { }
String? text = null;
try { text = File.ReadAllText(path); } catch { }
fromFile = DicomStoreEvictionRunRules.ParseServedMarker(
text, writtenUtc);
}
catch { fromFile = DateTimeOffset.UtcNow; }
if (fromFile is null) return ticksRead;
// Whichever of the two timestamps is newer is returned. When only one of them exists, that one is
// returned.
return ticksRead is null || fromFile > ticksRead ? fromFile : ticksRead;
}

/// <summary>
/// Adds store size, cap, session totals and last-run details to a caller's property bag. It never
/// throws, and it waits at most PresenceStatsTimeout for fresh stats.
/// </summary>
public static async Task AppendPresencePropertiesAsync(
IDictionary<String, String> properties)
{
if (properties == null) return;
try
{
LocalDicomRetentionStats? stats;
Int64 statsTicks;
lock (sLock)
{
stats = sLastStats;
statsTicks = sLastStatsTicks;
}
// Stats are fetched again when none are cached or the cache is older than StatsFreshFor.
if (stats == null ||
NowTicks - statsTicks > StatsFreshFor.Ticks)
{
Task<LocalDicomRetentionStats> statsTask = LocalDicomIndexStore.Instance.GetRetentionStatsAsync();
Task any = await Task.WhenAny(statsTask, Task.Delay(PresenceStatsTimeout)).ConfigureAwait(false);
// Stats are only used if the query finished successfully before the delay did.
if (ReferenceEquals(any, statsTask) && statsTask.Status == TaskStatus.RanToCompletion)
{
stats = statsTask.Result;
RememberStats(stats);
}
else
{
// A query that lost the race keeps running. This continuation observes its exception if it later
// faults, so no unobserved task exception is left behind.
statsTask.ContinueWith(t => { _ = t.Exception; },
TaskContinuationOptions.OnlyOnFaulted);
}
}
if (stats != null)
{
properties["dicomStoreGb"] = Gb(stats.RetainedBytes);
properties["dicomStoreFiles"] =
stats.RetainedCount.ToString(CultureInfo.InvariantCulture);
properties["dicomStoreEvictedFiles"] =
stats.EvictedCount.ToString(CultureInfo.InvariantCulture);
}
Int64 capBytes;
// Uses the cap from the last run. Before any run has measured it, the cap is computed from the
// disk capacity.
lock (sLock) capBytes = sLastCapBytes;
if (capBytes <= 0)
capBytes = DicomStoreEviction.CapBytes(DiskSpaceGuard.CapacityBytes);
properties["dicomStoreCapGb"] = Gb(capBytes);
properties["dicomStoreEvictedThisSession"] =
Interlocked.Read(ref sSessionEvictedFiles)
.ToString(CultureInfo.InvariantCulture);
properties["dicomStoreFreedGbThisSession"] =
Gb(Interlocked.Read(ref sSessionFreedBytes));
Int64 lastEnd;
String? lastStop;
lock (sLock)
{
lastEnd = sLastRunEndTicks;
lastStop = sLastStopReason;
}
// Minutes since the last measured run ended, truncated to a whole number, or "(never)".
properties["dicomStoreLastRunAgeMin"] = lastEnd < 0
? "(never)"
: ((Int64)TimeSpan.FromTicks(NowTicks - lastEnd).TotalMinutes)
.ToString(CultureInfo.InvariantCulture);
properties["dicomStoreLastStopReason"] = lastStop ?? "(none)";
properties["dicomStoreSkippedForWorkingPass"] =
Interlocked.CompareExchange(ref sSessionSkippedForWorkingPass, 0, 0)
.ToString(CultureInfo.InvariantCulture);
}
catch { }
}

/// <summary>
/// Runs one pass from start to finish. It always clears sRunning at the end, because NudgeIfDue
/// claimed it before calling here.
/// </summary>
private static async Task RunAsync(String? reason)
{
var report = new RunReport
{
Reason = reason
};
var pass = Stopwatch.StartNew();
Int64 savedRunTicks = -1;
bool stamped = false;
try
{
try
{
bool working = CaptureMgr.IsWorkerWorking;
// A run is skipped when a capture pass is working and the rules forbid running, for example on
// disk level and the over-cap guess. It is also skipped while shared SOP recovery runs. Neither
// case stamps the run, so it stays due.
if ((working &&
!DicomStoreEvictionRunRules.MayRunDuringWorkingPass(DiskSpaceGuard.Level, MayBeOverCap())) ||
LocalDicomRepositoryService.IsSharedSopRecoveryRunning)
{
if (working)
{
Interlocked.Increment(ref sSkippedForWorkingPass);
Interlocked.Increment(ref sSessionSkippedForWorkingPass);
}
return;
}
// The start time is stamped before the pass begins, so nudges during the pass see it as recent.
// The old value is kept in case the stamp has to be undone.
lock (sLock)
{
savedRunTicks = sLastRunTicks;
sLastRunTicks = NowTicks;
sRunRequested = false;
stamped = true;
}
await RunCoreAsync(report).ConfigureAwait(false);
}
catch (Exception ex)
{
report.Failed++;
report.StopReason = "exception";
report.FailureDetail = Describe(ex);
try
{
await App.AppendSupportDiagnosticAsync("DicomStoreEviction",
"stage=run outcome=error reason=" + reason, ex).ConfigureAwait(false);
}
catch { }
}
}
finally
{
// If the rules say this pass should not count, for example it stopped for a working pass and freed
// nothing, the old stamp is restored so the next nudge retries. The pass is counted as a
// working-pass skip.
if (stamped &&
!DicomStoreEvictionRunRules.KeepsRunStamp(report.StoppedForWorkingPass,
report.FilesFreed))
{
lock (sLock) sLastRunTicks = savedRunTicks;
Interlocked.Increment(ref sSkippedForWorkingPass);
Interlocked.Increment(ref sSessionSkippedForWorkingPass);
}
report.ElapsedMs = pass.ElapsedMilliseconds;
// Last-run time and stop reason are updated only when the store was actually measured. Early exits
// before measurement leave them unchanged.
if (report.Measured)
{
lock (sLock)
{
sLastRunEndTicks = NowTicks;
sLastStopReason = report.StopReason ??
(report.Trigger == DicomStoreEvictionTrigger.None
? "no-trigger" : "(none)");
}
}
// Runs that never measured and never failed produce no report at all.
if (report.Measured || report.Failed > 0)
await ReportAsync(report).ConfigureAwait(false);
Interlocked.Exchange(ref sRunning, 0);
}
}

/// <summary>
/// The real pass: measure, decide, select, confirm, mark, re-check, delete, then update shared
/// state. It returns early when there is no instances folder, no trigger, a working-pass stop, a
/// dry run, or a failed commitment recheck.
/// </summary>
private static async Task RunCoreAsync(RunReport report)
{
String? instancesRoot = App.aDicomStoreInstancesFolder?.Path;
if (String.IsNullOrWhiteSpace(instancesRoot)) return;
await EnsureIndexesOnceAsync(report).ConfigureAwait(false);
LocalDicomRetentionStats before =
await LocalDicomIndexStore.Instance.GetRetentionStatsAsync().ConfigureAwait(false);
RememberStats(before);
report.Measured = true;
report.RetainedBytesBefore = before.RetainedBytes;
report.RetainedFilesBefore = before.RetainedCount;
report.EvictedFilesBefore = before.EvictedCount;
// Pending deletes left by earlier runs are reclaimed before new candidates are chosen, when the
// rules allow it for the current capture and disk state.
if (DicomStoreEvictionRunRules.MayReclaimOrphans(
CaptureMgr.IsWorkerWorking, DiskSpaceGuard.Level))
await ReclaimOrphansAsync(report, instancesRoot)
.ConfigureAwait(false);
String localRoot = Windows.Storage.ApplicationData.Current.LocalFolder.Path;
Int64? capOverride = ReadCapOverride(localRoot);
report.CapOverridden = capOverride.HasValue;
report.DryRun = IsFreshDiagnosticsFile(localRoot, DryRunFileName);
report.DiskLevel = DiskSpaceGuard.Level;
report.ListenerListening = DicomReceiver.LastStatus?.IsListening ?? false;
report.CloudDiscovery = ConfigService.IsCloudQueryRetrieveDiscoveryEnabled();
report.CloudMaterialization = ConfigService.IsCloudQueryRetrieveMaterializationEnabled();
report.LastQueryRetrieveServedUtc = ReadLastQueryRetrieveServedUtc();
// Whether query/retrieve relies on local copies is decided from the last served time and the cloud
// settings. That decision feeds the cap and the minimum age below.
report.QueryRetrieveServesLocalCopies =
DicomStoreEviction.QueryRetrieveServesLocalCopies(report.LastQueryRetrieveServedUtc,
DateTimeOffset.UtcNow, report.CloudDiscovery, report.CloudMaterialization);
report.CapBytes = DicomStoreEviction.EffectiveCapBytes(
DiskSpaceGuard.CapacityBytes, capOverride, report.QueryRetrieveServesLocalCopies);
lock (sLock) sLastCapBytes = report.CapBytes;
bool continuingOverCap;
DicomStoreEvictionTrigger lastTrigger;
lock (sLock)
{
continuingOverCap = sContinuingOverCap;
lastTrigger = sLastTrigger;
}
// ChooseTrigger gets the measured size, the effective cap, the disk level and the
// continuing-over-cap flag from the previous run.
report.Trigger = DicomStoreEviction.ChooseTrigger(before.RetainedBytes,
report.CapBytes, report.DiskLevel, continuingOverCap);
bool agedRunDue;
lock (sLock)
{
agedRunDue = DicomStoreEviction.AgedRunDue(sLastAgedRunTicks,
sLastAgedFilesFreed, NowTicks);
}
// When an aged run is due, WithAgeLimit may change the trigger chosen above.
if (agedRunDue)
report.Trigger = DicomStoreEviction.WithAgeLimit(report.Trigger,
before.RetainedBytes, report.QueryRetrieveServesLocalCopies);
report.CloudCallLimit = DicomStoreEviction.CloudCheckBudget(report.Trigger);
// This is true only on the first DiskLow run after a run with any other trigger. The telemetry
// gate uses it.
report.FirstRunOfLowEpisode =
report.Trigger == DicomStoreEvictionTrigger.DiskLow &&
lastTrigger != DicomStoreEvictionTrigger.DiskLow;
lock (sLock) sLastTrigger = report.Trigger;
if (report.Trigger == DicomStoreEvictionTrigger.None)
{
// With no trigger the over-cap continuation ends, so the next run starts from a fresh decision.
lock (sLock) sContinuingOverCap = false;
return;
}
Int64 bytesToFree = DicomStoreEviction.BytesToFree(report.Trigger,
before.RetainedBytes, report.CapBytes);
DateTimeOffset now = DateTimeOffset.UtcNow;
TimeSpan minAge = DicomStoreEviction.MinAgeFor(report.Trigger,
report.QueryRetrieveServesLocalCopies);
report.MinAgeHours = (Int32)minAge.TotalHours;
// Only rows received before this cutoff are fetched. For example, a 48-hour minimum age gives a
// cutoff 48 hours before now, in "O" format so that it compares as text with stored timestamps.
String receivedBefore = (now - minAge).ToString("O", CultureInfo.InvariantCulture);
HashSet<String> recoveryJournal = await LocalDicomRepositoryService
.ReadSharedSopRecoveryJournalIdsAsync().ConfigureAwait(false);
HashSet<String> skipSnapshot;
DicomStoreEvictionCursor? startCursor;
lock (sLock)
{
// The skip set is copied under the lock so the long scan does not hold sLock. Ids skipped during
// this run take effect from the next run.
skipSnapshot = new HashSet<String>(sSkippedIds,
StringComparer.OrdinalIgnoreCase);
startCursor = sScanCursor;
}
report.SkipSetSize = skipSnapshot.Count;
DicomStoreEvictionScanResult scan = await DicomStoreEvictionScan.ScanAsync(
startCursor,
(cursor, limit) => FetchPageAsync(receivedBefore, cursor, limit),
ProtectedSopsForPageAsync,
new DicomStoreEvictionSelection
{
NowUtc = now,
MinAge = minAge,
RecoveryJournalInternalIds = recoveryJournal,
SkippedInternalIds = skipSnapshot,
InstancesRoot = instancesRoot,
BytesToFree = bytesToFree,
MaxFiles = DicomStoreEviction.FileBudget(report.Trigger)
},
MaxOrphanQuery,
10).ConfigureAwait(false);
DicomStoreEvictionBatch batch = scan.Batch;
report.Pages = scan.Pages;
report.ScannedRows = scan.ScannedRows;
report.Selected = batch.Selected.Count;
report.SelectedBytes = batch.SelectedBytes;
report.DeferredEvictable = batch.DeferredEvictable;
report.Kept = batch.KeptCounts.ToDictionary(pair => pair.Key, pair => pair.Value);
// Each selected candidate is paired with its dataset digest. Candidates that the cloud did not
// confirm or that failed hashing are left out and skipped for the session.
List<KeyValuePair<DicomStoreEvictionCandidate, String>> marks =
await PrepareAsync(batch.Selected, report).ConfigureAwait(false);
// A working-pass stop during preparation ends the run before anything is marked. The cursor is
// left unchanged because PrepareStop is set.
if (report.StoppedForWorkingPass)
{
report.StopReason = "working-pass";
return;
}
// A dry run changes nothing: no marks, no file touch. The report shows what one
// real run would do.
if (report.DryRun)
{
report.StopReason = "dry-run";
foreach (KeyValuePair<DicomStoreEvictionCandidate, String> pair in marks)
report.NoteEvicted(pair.Key);
return;
}
// Marks are durable; the commitment journal is read again after marking.
HashSet<String> markedIds = await LocalDicomIndexStore.Instance
.TryMarkEvictedBatchAsync(marks.Select(pair => new LocalDicomEvictionMark
{
InternalInstanceId = pair.Key.InternalInstanceId,
FilePath = pair.Key.FilePath,
NormalizedDatasetSha256 = pair.Value
}).ToList())
.ConfigureAwait(false);
// Ids are compared trimmed, because the marked set is looked up that way.
List<DicomStoreEvictionCandidate> stillMarked = marks.Where(pair => markedIds.Contains((
pair.Key.InternalInstanceId ?? String.Empty).Trim())).Select(pair => pair.Key).ToList();
report.Raced += marks.Count - stillMarked.Count;
if (stillMarked.Count > 0)
{
HashSet<String> protectedAfterMark;
try
{
// The commitment journal is read again after marking. A commitment recorded between scan and mark
// still keeps its file.
protectedAfterMark =
await LocalDicomStorageCommitmentStore.Instance
.GetEvictionProtectedSopsAsync(stillMarked.Select(candidate => candidate.SopInstanceUid))
.ConfigureAwait(false);
}
catch (Exception ex)
{
report.FailureDetail = "commitment-recheck " + Describe(ex);
report.Failed++;
// If the recheck fails, every marked row is reverted and nothing is deleted. Without the journal
// no deletion is allowed.
report.RevertedUnfinished += await RevertKeepingFilesAsync(stillMarked, report).ConfigureAwait(false);
report.StopReason = "commitment-recheck-failed";
return;
}
List<DicomStoreEvictionCandidate> ok = new List<DicomStoreEvictionCandidate>(stillMarked.Count);
List<DicomStoreEvictionCandidate> protectedNow = new List<DicomStoreEvictionCandidate>();
foreach (DicomStoreEvictionCandidate candidate in stillMarked)
{
if (protectedAfterMark.Contains((candidate.SopInstanceUid ?? String.Empty).Trim()))
protectedNow.Add(candidate);
else ok.Add(candidate);
}
if (protectedNow.Count > 0)
{
report.ProtectedAfterMark += protectedNow.Count;
await RevertKeepingFilesAsync(protectedNow, report).ConfigureAwait(false);
}
stillMarked = ok;
}
var freeFailures = new DicomStoreEvictionFailureTracker();
var deleteTimer = Stopwatch.StartNew();
Int32 index = 0;
for (; index < stillMarked.Count; index++)
{
// The time budget depends on the trigger and is checked before each delete. Undeleted rows are
// reverted below.
if (deleteTimer.Elapsed >= DicomStoreEviction.DeleteTimeBudget(report.Trigger))
{
report.StopReason = "time-budget";
break;
}
if (CaptureMgr.IsWorkerWorking &&
!DicomStoreEvictionRunRules.MayDeleteDuringWorkingPass(report.Trigger))
{
report.StopReason = "working-pass";
report.StoppedForWorkingPass = true;
break;
}
// DeleteOneAsync returns false only when the file could not be deleted. In that case it has
// already reverted the mark and skipped the id for the session.
bool deleted = await DeleteOneAsync(stillMarked[index], report).ConfigureAwait(false);
if (deleted) freeFailures.OnSuccess();
else if (freeFailures.OnFailure())
{
report.StopReason = "delete-failed-3-in-a-row";
// The failed item is stepped past before breaking, because DeleteOneAsync already reverted it.
// RevertAllAsync below only takes the items that were never tried.
index++;
break;
}
}
// For example, with 10 marked rows and a time-budget stop at index 6, rows 6 to 9 are reverted and
// the cursor does not move.
bool wholeBatchDone = index >= stillMarked.Count;
if (!wholeBatchDone)
{
report.RevertedUnfinished += await RevertAllAsync(
stillMarked.Skip(index).ToList()).ConfigureAwait(false);
}
// The cursor advances only when preparation ran to the end and every marked row was handled.
// Otherwise the next scan covers the same range again.
if (report.PrepareStop == null && wholeBatchDone)
{
lock (sLock) sScanCursor = scan.NextCursor;
}
if (report.StopReason == null)
report.StopReason = batch.Selected.Count == 0 ? "nothing-evictable" : "done";
// Retained bytes are estimated by subtracting what the index moved, without querying again.
Int64 retainedAfter = before.RetainedBytes - report.IndexBytesMoved;
lock (sLock)
{
// Over-cap continues only if this run freed something and is still above target. A run that freed
// nothing ends the episode, so a store that cannot shrink does not loop forever.
sContinuingOverCap = report.Trigger == DicomStoreEvictionTrigger.OverCap &&
report.FilesFreed > 0 &&
retainedAfter > DicomStoreEviction.OverCapTargetBytes(report.CapBytes);
if (report.Trigger == DicomStoreEvictionTrigger.Aged)
{
sLastAgedRunTicks = NowTicks;
sLastAgedFilesFreed = report.FilesFreed;
}
}
UpdateStatsAfter(before, report);
}

/// <summary>
/// Makes sure the eviction indexes exist, once per process. A failure is not remembered, so the
/// next run tries again. During a working pass the step is deferred without being attempted.
/// </summary>
private static async Task EnsureIndexesOnceAsync(RunReport report)
{
lock (sLock)
{
if (sIndexesEnsured) return;
}
if (CaptureMgr.IsWorkerWorking)
{
report.IndexDetail = "deferred-working-pass";
return;
}
var work = Stopwatch.StartNew();
string outcome;
try
{
await LocalDicomIndexStore.Instance.EnsureEvictionIndexesAsync()
.ConfigureAwait(false);
lock (sLock) sIndexesEnsured = true;
outcome = "ok";
}
catch (Exception ex)
{
outcome = "failed " + Describe(ex);
report.IndexDetail = outcome;
}
try
{
await App.AppendSupportDiagnosticAsync("DicomStoreEviction",
"stage=ensure-indexes outcome=" + outcome +
" elapsedMs=" + work.ElapsedMilliseconds
.ToString(CultureInfo.InvariantCulture))
.ConfigureAwait(false);
}
catch { }
}

/// <summary>
/// Fetches one page of rows received before the cutoff, continuing after the cursor's (ReceivedUtc,
/// InternalInstanceId). Each row becomes a candidate, and the row's commitment-restore time is
/// copied onto it.
/// </summary>
private static async Task<IReadOnlyList<DicomStoreEvictionCandidate>> FetchPageAsync(
String receivedBefore, DicomStoreEvictionCursor? cursor, Int32 limit)
{
IReadOnlyList<LocalDicomEvictionRow> rows = await LocalDicomIndexStore.Instance
.QueryEvictionCandidatesAsync(receivedBefore, cursor?.ReceivedUtc,
cursor?.InternalInstanceId, limit).ConfigureAwait(false);
return rows.Select(row =>
{
DicomStoreEvictionCandidate candidate = ToCandidate(row.Record);
candidate.RestoredForCommitmentUtc = row.RestoredForCommitmentUtc;
return candidate;
}).ToList();
}
/// <summary>
/// Gives the scan the SOP UIDs on this page that the commitment store protects from eviction.
/// </summary>
private static async Task<IEnumerable<String>> ProtectedSopsForPageAsync(
IReadOnlyList<DicomStoreEvictionCandidate> page)
{
return await LocalDicomStorageCommitmentStore.Instance
.GetEvictionProtectedSopsAsync(page.Select(row => row.SopInstanceUid))
.ConfigureAwait(false);
}

private enum CloudCheck
{
Confirmed, // cloud identity equals the local SOPInstanceUID
NotConfirmed, // cloud answered, but its SOPInstanceUID is different or missing
ImageError, // cloud answered with a status that is remembered for the image
Stop // no network, call budget spent, or an unexpected failure
}

/// <summary>
/// Walks the selected candidates in order. Each one must pass the cloud identity check and get a
/// dataset digest before it becomes a mark. The loop stops on the time budget, on a working pass,
/// on a Stop answer, or on a run of image errors.
/// </summary>
private static async Task<List<KeyValuePair<DicomStoreEvictionCandidate, String>>> PrepareAsync(
IReadOnlyList<DicomStoreEvictionCandidate> selected, RunReport report)
{
var marks = new List<KeyValuePair<DicomStoreEvictionCandidate, String>>();
var checkFailures = new DicomStoreEvictionFailureTracker();
// A fresh diagnostics file can replace the cloud-call budget that RunCoreAsync set from the
// trigger.
report.CloudCallLimit = ReadCloudCheckLimit(report.Trigger);
var timer = Stopwatch.StartNew();
foreach (DicomStoreEvictionCandidate candidate in selected)
{
if (timer.Elapsed >= DicomStoreEviction.PrepareTimeBudget(report.Trigger))
{
report.PrepareStop = "time-budget";
break;
}
if (CaptureMgr.IsWorkerWorking &&
!DicomStoreEvictionRunRules.MayDeleteDuringWorkingPass(report.Trigger))
{
report.PrepareStop = "working-pass";
report.StoppedForWorkingPass = true;
break;
}
CloudCheck cloudCheck = await CheckCloudAsync(candidate, report).ConfigureAwait(false);
if (cloudCheck == CloudCheck.Stop)
break;
// Image errors count toward the failure tracker, and any other answer resets it. When the tracker
// signals a run of failures, the current candidate is skipped and preparation ends.
if (cloudCheck == CloudCheck.ImageError)
{
if (checkFailures.OnFailure())
{
SkipForSession(candidate.InternalInstanceId);
report.PrepareStop = "cloud-5xx-3-in-a-row";
break;
}
}
else checkFailures.OnSuccess();
// Unconfirmed candidates and image errors are both skipped for the session, but only NotConfirmed
// ids are listed in the report.
if (cloudCheck != CloudCheck.Confirmed)
{
SkipForSession(candidate.InternalInstanceId);
if (cloudCheck == CloudCheck.NotConfirmed)
report.CloudNotConfirmedIds.Add(candidate.InternalInstanceId);
continue;
}
report.CloudConfirmed++;
String? digest = null;
// A candidate whose file is already gone skips hashing and is marked with no digest.
// DeleteOneAsync then records it as a missing file.
if (File.Exists(candidate.FilePath))
{
String cacheKey = (candidate.InternalInstanceId ?? String.Empty).Trim();
lock (sLock) sDatasetHashCache.TryGetValue(cacheKey, out digest);
if (digest ==null)
{
String capturedPath = candidate.FilePath;
// Hashing runs on the thread pool. The path is captured in a local first so the lambda does not
// close over the loop variable.
digest = await Task.Run(
() => DicomDatasetHash.TryComputeSha256(capturedPath))
.ConfigureAwait(false);
if (digest != null)
{
lock (sLock)
{
// When the cache is full it is emptied completely. For example, the 2000th new entry clears the
// other 1999 first and then stores itself.
if (sDatasetHashCache.Count >= MaxDatasetHashCache)
sDatasetHashCache.Clear();
sDatasetHashCache[cacheKey] = digest;
}
}
}
if (digest == null)
{
report.HashFailed++;
SkipForSession(candidate.InternalInstanceId);
continue;
}
}
marks.Add(new KeyValuePair<DicomStoreEvictionCandidate, String>(candidate, digest));
}
report.PrepareMs = timer.ElapsedMilliseconds;
return marks;
}
/// <summary>
/// Asks the cloud for the image's identity and compares its SOP UID with the local one.
/// </summary>
private static async Task<CloudCheck> CheckCloudAsync(
DicomStoreEvictionCandidate candidate, RunReport report)
{
// A missing, unparsable or empty app image id answers NotConfirmed without using a cloud call.
if (!Guid.TryParse((candidate.AppImageId ?? String.Empty).Trim(), out Guid appImageId) ||
appImageId == Guid.Empty)
return CloudCheck.NotConfirmed;
// The budget is checked and counted before the call, so a call that fails still counts. For
// example, with a limit of 50, the 51st candidate stops preparation.
if (report.CloudApiCalls >= report.CloudCallLimit)
{
report.PrepareStop = "cloud-call-budget";
return CloudCheck.Stop;
}
if (!App.IsConnectedToInternet())
{
report.PrepareStop = "offline";
return CloudCheck.Stop;
}
report.CloudApiCalls++;
try
{
DicomImageIdentity? identity = await ApiService.Instance
.GetDicomImageIdentityAsync(appImageId, false).ConfigureAwait(false);
if (!String.IsNullOrWhiteSpace(identity?.SopInstanceUid))
LocalDicomRepositoryService.RememberCloudIdentityAnswer(
appImageId, identity, "DicomStoreEviction");
return DicomStoreEviction.CloudIdentityConfirms(candidate.SopInstanceUid,
identity?.SopInstanceUid)
? CloudCheck.Confirmed : CloudCheck.NotConfirmed;
}
catch (ApiRequestException ex) when (DicomIdentityCache.ShouldRememberStatus((Int32)ex.StatusCode))
{
report.CloudErrors++;
report.LastCloudError = "http-" + ((Int32)ex.StatusCode).ToString(CultureInfo.InvariantCulture);
return CloudCheck.ImageError;
}
catch (Exception ex)
{
report.CloudErrors++;
report.LastCloudError = Describe(ex);
report.PrepareStop = "cloud-unavailable";
return CloudCheck.Stop;
}
}
/// <summary>
/// Deletes one marked file after confirming the index row is still evicted at the same path. It
/// returns true when the row changed, when the file was already gone, or when it was deleted, and
/// false only when the delete threw.
/// </summary>
private static async Task<Boolean> DeleteOneAsync(DicomStoreEvictionCandidate candidate, RunReport report)
{
String path = candidate.FilePath;
// A negative size is counted as 0 so the byte totals never go down.
Int64 bytes = candidate.FileSizeBytes > 0 ? candidate.FileSizeBytes : 0;
// If the row was restored or moved since marking, its pending delete is dropped and the file is
// kept. Returning true keeps this from counting toward the delete-failure run.
if (!await IsStillEvictedAtAsync(candidate.InternalInstanceId, path).ConfigureAwait(false))
{
await ForgetPendingQuietlyAsync(candidate.InternalInstanceId).ConfigureAwait(false);
report.ChangedBeforeDelete++;
return true;
}
// Already gone on disk: still counts as removed from the store.
if (!File.Exists(path))
{
await RecordDeletedQuietlyAsync(candidate.InternalInstanceId).ConfigureAwait(false);
report.MissingFile++;
report.IndexBytesMoved += bytes;
report.NoteEvicted(candidate);
return true;
}
Exception? failure = null;
try { DeleteFileClearingReadOnly(path); }
catch (Exception ex) { failure = ex; }
if (failure != null)
{
// A file that is still on disk is still a retained file: revert its mark.
report.Failed++;
report.FailureDetail = Describe(failure) + " internalInstanceId=" + candidate.InternalInstanceId;
bool reverted = false;
try
{
reverted = await LocalDicomIndexStore.Instance.TryRevertEvictionAsync(
candidate.InternalInstanceId, path).ConfigureAwait(false);
}
catch (Exception ex) { report.FailureDetail += " revert=" + Describe(ex); }
report.FailureDetail += " reverted=" + (reverted ? "true" : "false");
// The file stays, so it would be a candidate again on the next pass.
// Leave it alone for the rest of this session.
SkipForSession(candidate.InternalInstanceId);
report.FailedIds.Add(candidate.InternalInstanceId);
try
{
await App.AppendSupportDiagnosticAsync("DicomStoreEviction",
"stage=delete outcome=failed internalInstanceId=" + candidate.InternalInstanceId +
" sopInstanceUid=" + (candidate.SopInstanceUid ?? "(none)") +
" file=" + path + " reverted=" + (reverted ? "true" : "false") +
" detail=file-kept-skipped-for-session", failure)
.ConfigureAwait(false);
}
catch { }
return false;
}
await RecordDeletedQuietlyAsync(candidate.InternalInstanceId).ConfigureAwait(false);
report.Evicted++;
report.BytesFreed += bytes;
report.IndexBytesMoved += bytes;
Interlocked.Increment(ref sSessionEvictedFiles);
Interlocked.Add(ref sSessionFreedBytes, bytes);
report.NoteEvicted(candidate);
return true;
}
/// <summary>
/// Retries deletes that earlier runs left pending, taking up to 50 rows that are not on the session
/// skip list. Each row gets an action from its retention state, its path and whether the file
/// exists.
/// </summary>
private static async Task ReclaimOrphansAsync(RunReport report, String? instancesRoot)
{
Int32 skippedCount;
lock (sLock) skippedCount = sOrphanSkippedIds.Count;
// The query asks for 50 rows plus the number of skipped ids, capped at MaxOrphanQuery, so that
// filtering can still leave 50 rows. For example, 30 skipped ids give a query of 80.
IReadOnlyList<LocalDicomPendingEvictedFile> pending = await LocalDicomIndexStore.Instance
.QueryPendingEvictedFileDeletesAsync(Math.Min(MaxOrphanQuery,
50 + skippedCount))
.ConfigureAwait(false);
var safe = new List<LocalDicomPendingEvictedFile>();
foreach (LocalDicomPendingEvictedFile file in pending)
{
if (safe.Count >= 50) break;
bool skipped;
lock (sLock) skipped = sOrphanSkippedIds.Contains(file.InternalInstanceId);
if (!skipped) safe.Add(file);
}
if (safe.Count == 0) return;
HashSet<String> protectedSops;
try
{
protectedSops = await LocalDicomStorageCommitmentStore.Instance
.GetEvictionProtectedSopsAsync(safe.Select(file => file.RowSopInstanceUid))
.ConfigureAwait(false);
}
catch (Exception ex)
{
// Without the commitment journal no orphan may be deleted.
report.OrphanPassSkipped = "commitment-journal " + Describe(ex);
return;
}
foreach (LocalDicomPendingEvictedFile file in safe)
{
// A file is only touched when the store owns its path and the pending entry's path matches the
// index row's path, ignoring case and surrounding spaces.
bool underRoot = DicomStoreEviction.IsStoreOwnedFile(file.FilePath,
instancesRoot, file.InternalInstanceId) &&
String.Equals((file.RowFilePath ?? String.Empty).Trim(),
(file.FilePath ?? String.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
bool hasFile = underRoot && File.Exists(file.FilePath);
DicomStoreOrphanAction action = DicomStoreEvictionRunRules.OrphanAction(
file.RowRetentionState, hasFile, underRoot);
// A file that is protected by a storage commitment is not deleted. Its mark is reverted so it
// counts as retained again.
if (action == DicomStoreOrphanAction.DeleteFile &&
protectedSops.Contains((file.RowSopInstanceUid ?? String.Empty).Trim()))
{
report.OrphansHeldByCommitment++;
await RevertKeepingFilesAsync(
[new DicomStoreEvictionCandidate
{
InternalInstanceId = file.InternalInstanceId,
FilePath = file.FilePath
}], report).ConfigureAwait(false);
continue;
}
switch (action)
{
case DicomStoreOrphanAction.DeleteFile:
break;
case DicomStoreOrphanAction.RecordDeleted:
// Nothing is left to delete: only record the deletion.
await RecordDeletedQuietlyAsync(file.InternalInstanceId).ConfigureAwait(false);
continue;
// Any other action drops the pending entry without touching the disk.
default:
await LocalDicomIndexStore.Instance.ForgetPendingEvictedFileAsync(
file.InternalInstanceId).ConfigureAwait(false);
report.OrphansForgotten++;
continue;
}
try
{
// The row is checked again just before deleting, because the pass between query and delete can
// take a while.
bool rowIsEvicting = await IsStillEvictedAtAsync(file.InternalInstanceId, file.FilePath).ConfigureAwait(false);
if (!rowIsEvicting) { await ForgetPendingQuietlyAsync(file.InternalInstanceId).ConfigureAwait(false); report.OrphansForgotten++; continue; }
Int64 bytes = new FileInfo(file.FilePath).Length;
DeleteFileClearingReadOnly(file.FilePath);
await RecordDeletedQuietlyAsync(file.InternalInstanceId).ConfigureAwait(false);
report.OrphansReclaimed++;
report.BytesFreed += bytes;
Interlocked.Add(ref sSessionFreedBytes, bytes);
}
catch (Exception ex)
{
report.OrphanFailures++;
report.FailureDetail = "orphan " + Describe(ex) + " internalInstanceId=" + file.InternalInstanceId;
// Locked file: leave it pending, but do not re-try it on every pass this session.
lock (sLock) sOrphanSkippedIds.Add(file.InternalInstanceId);
}
}
}
/// <summary>
/// Clears the read-only attribute first, because File.Delete throws UnauthorizedAccessException on
/// read-only files.
/// </summary>
private static void DeleteFileClearingReadOnly(String path)
{
System.IO.FileAttributes attributes = File.GetAttributes(path);
if ((attributes & System.IO.FileAttributes.ReadOnly) != 0)
File.SetAttributes(path, attributes & ~System.IO.FileAttributes.ReadOnly);
File.Delete(path);
}

/// <summary>
/// Reverts marks for rows that were never tried. Any failure returns 0 and is not recorded in the
/// report.
/// </summary>
private static async Task<Int32> RevertAllAsync(IReadOnlyList<DicomStoreEvictionCandidate> candidates)
{
if (candidates == null || candidates.Count == 0) return 0;
try
{
return await LocalDicomIndexStore.Instance.TryRevertEvictionsAsync(
candidates.Select(candidate => new KeyValuePair<String, String>(
candidate.InternalInstanceId, candidate.FilePath)))
.ConfigureAwait(false);
}
catch { return 0; }
}

/// <summary>
/// Reverts marks so the files stay. If the revert throws, the failure is noted, each candidate's
/// pending delete is forgotten, and each is counted as kept.
/// </summary>
private static async Task<Int32> RevertKeepingFilesAsync(
IReadOnlyList<DicomStoreEvictionCandidate> candidates, RunReport report)
{
if (candidates == null || candidates.Count == 0) return 0;
try
{
return await LocalDicomIndexStore.Instance.TryRevertEvictionsAsync(
candidates.Select(candidate => new KeyValuePair<String, String>(
candidate.InternalInstanceId, candidate.FilePath)))
.ConfigureAwait(false);
}
catch (Exception ex)
{
report.FailureDetail = "revert-for-commitment " + Describe(ex);
foreach (var candidate in candidates)
{
await ForgetPendingQuietlyAsync(candidate.InternalInstanceId).ConfigureAwait(false);
report.KeptAfterRevertFailure++;
}
return 0;
}
}

/// <summary>
/// Returns true only if the row exists, is in an evicted state, and still points at the same path.
/// Any lookup failure returns false, which leaves the file on disk.
/// </summary>
private static async Task<Boolean> IsStillEvictedAtAsync(String? internalInstanceId, String path)
{
try
{
LocalDicomIndexRecord? row = await LocalDicomIndexStore.Instance
.TryGetByInternalInstanceIdAsync(internalInstanceId).ConfigureAwait(false);
return row != null && DicomStoreEviction.IsEvictedState(row.RetentionState) &&
String.Equals((row.FilePath ?? String.Empty).Trim(),
(path ?? String.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
}
catch { return false; }
}

private static async Task ForgetPendingQuietlyAsync(String? internalInstanceId)
{
try
{
await LocalDicomIndexStore.Instance.ForgetPendingEvictedFileAsync(
internalInstanceId).ConfigureAwait(false);
}
catch { }
}

/// <summary>
/// Guesses from cached state whether the store may be over cap, so RunAsync can decide about a
/// working pass without querying the index. The stats age is null when no stats have been cached.
/// </summary>
private static Boolean MayBeOverCap()
{
lock (sLock)
{
TimeSpan? statsAge = sLastStats != null && sLastStatsTicks >= 0
? TimeSpan.FromTicks(NowTicks - sLastStatsTicks) : null;
// Uses the last run's cap, or computes one from disk capacity when no run has set it.
Int64 capBytes = sLastCapBytes > 0 ? sLastCapBytes :
DicomStoreEviction.CapBytes(DiskSpaceGuard.CapacityBytes);
return DicomStoreEvictionRunRules.MayBeOverCap(
sContinuingOverCap, sLastTrigger == DicomStoreEvictionTrigger.OverCap,
sLastStats == null ? -1 : sLastStats.RetainedBytes, statsAge,
StatsFreshFor, capBytes);
}
}

/// <summary>
/// Uses the number from the cloud-check diagnostics file only if the file is fresh and parses.
/// Otherwise the trigger's default budget is used.
/// </summary>
private static Int32 ReadCloudCheckLimit(DicomStoreEvictionTrigger trigger)
{
try
{
String path = DiagnosticsFilePath(Windows.Storage.ApplicationData.Current.LocalFolder.Path,
CloudCheckLimitFileName);
if (IsFresh(path))
{
Int32? parsed = DicomStoreEviction.ParseCloudCheckLimit(File.ReadAllText(path));
if (parsed.HasValue) return parsed.Value;
}
}
catch { }
return DicomStoreEviction.CloudCheckBudget(trigger);
}

private static async Task RecordDeletedQuietlyAsync(String? internalInstanceId)
{
try
{
await LocalDicomIndexStore.Instance.RecordEvictedFileDeletedAsync(
internalInstanceId).ConfigureAwait(false);
}
catch { }
}

/// <summary>
/// Blank ids are ignored. Ids are trimmed before storing, and the set ignores case.
/// </summary>
private static void SkipForSession(String? internalInstanceId)
{
if (String.IsNullOrWhiteSpace(internalInstanceId)) return;
lock (sLock) sSkippedIds.Add(internalInstanceId.Trim());
}

/// <summary>
/// Estimates the stats after the run from the "before" figures and this run's results, then caches
/// them. For example, 1000 files of 10 GB with 100 files freed and 1 GB moved gives 900 retained
/// files and 9 GB, with counts clamped at 0.
/// </summary>
private static void UpdateStatsAfter(LocalDicomRetentionStats before, RunReport report)
{
Int32 wentAway = report.FilesFreed;
if (wentAway == 0) return;
var after = new LocalDicomRetentionStats
{
RetainedCount = Math.Max(0, before.RetainedCount - wentAway),
RetainedBytes = Math.Max(0, before.RetainedBytes - report.IndexBytesMoved),
EvictedCount = before.EvictedCount + wentAway,
EvictedBytes = before.EvictedBytes + report.IndexBytesMoved,
OtherCount = before.OtherCount
};
RememberStats(after);
report.RetainedBytesAfter = after.RetainedBytes;
report.EvictedFilesAfter = after.EvictedCount;
}

/// <summary>
/// Sends a telemetry event when the gate allows it and writes a support line. The totals of runs
/// held back by the gate are folded into the next event that is sent.
/// </summary>
private static async Task ReportAsync(RunReport report)
{
try
{
bool realWork = report.Trigger != DicomStoreEvictionTrigger.None;
Int32 evicted = report.FilesFreed + report.OrphansReclaimed;
Int32 failures = report.Failed + report.OrphanFailures;
DicomStoreEvictionEventKind kind =
DicomStoreEvictionEventGate.Classify(realWork, evicted, failures, report.DryRun);
// Runs the gate classifies as None leave no trace and do not add to the pending totals.
if (kind == DicomStoreEvictionEventKind.None) return;
Dictionary<String, String>? collapsed = null;
bool sendEvent;
lock (sLock)
{
sPendingRuns++;
sPendingEvicted += evicted;
sPendingFreedBytes += report.BytesFreed;
sPendingFailures += failures;
// The pending totals include this run before the gate decides, so a sent event also covers every
// run it held back.
sendEvent = sEventGate.ShouldSend(kind, report.FirstRunOfLowEpisode, NowTicks);
if (sendEvent)
{
collapsed = new Dictionary<String, String>
{
["runsSinceLastEvent"] =
sPendingRuns.ToString(CultureInfo.InvariantCulture),
["evictedSinceLastEvent"] =
sPendingEvicted.ToString(CultureInfo.InvariantCulture),
["freedGbSinceLastEvent"] = Gb(sPendingFreedBytes),
["failuresSinceLastEvent"] =
sPendingFailures.ToString(CultureInfo.InvariantCulture),
["skippedForWorkingPass"] =
Interlocked.Exchange(ref sSkippedForWorkingPass, 0)
.ToString(CultureInfo.InvariantCulture)
};
sPendingRuns = 0;
sPendingEvicted = 0;
sPendingFreedBytes = 0;
sPendingFailures = 0;
}
}
var properties = report.ToProperties();
if (sendEvent)
{
foreach (KeyValuePair<String, String> extra in collapsed!)
properties[extra.Key] = extra.Value;
App.LogTelemetry("DicomStoreEvicted", null, properties, null);
}
// Quiet runs that the gate held back write no support line. Other kinds always log one, whether or
// not the event was sent.
if (kind == DicomStoreEvictionEventKind.Quiet && !sendEvent) return;
var detail = new System.Text.StringBuilder("stage=run eventSent=")
.Append(sendEvent ? "true" : "false");
foreach (KeyValuePair<String, String> pair in properties)
detail.Append(' ').Append(pair.Key).Append('=').Append(pair.Value);
if (report.EvictedIds.Count > 0)
detail.Append(report.DryRun ? " wouldEvictIds=" : " evictedIds=")
.Append(String.Join(",", report.EvictedIds.Take(MaxIdsInSupportLine)));
if (report.CloudNotConfirmedIds.Count > 0)
detail.Append(" cloudNotConfirmedIds=")
.Append(String.Join(",", report.CloudNotConfirmedIds.Take(MaxIdsInSupportLine)));
if (report.FailedIds.Count > 0)
detail.Append(" deleteFailedIds=")
.Append(String.Join(",", report.FailedIds.Take(MaxIdsInSupportLine)));
await App.AppendSupportDiagnosticAsync("DicomStoreEviction", detail.ToString())
.ConfigureAwait(false);
}
catch { }
}

private static DicomStoreEvictionCandidate ToCandidate(LocalDicomIndexRecord record)
{
return new DicomStoreEvictionCandidate
{
InternalInstanceId = record.InternalInstanceId,
SopInstanceUid = record.SopInstanceUid,
SourceKind = record.SourceKind,
AppImageId = record.AppImageId,
CloudOriginalState = record.CloudOriginalState,
CloudHdImgUrl = record.CloudHdImgUrl,
CloudMappingLastSeenUtc = record.CloudMappingLastSeenUtc,
ReceivedUtc = record.ReceivedUtc,
RetentionState = record.RetentionState,
FilePath = record.FilePath,
FileSizeBytes = record.FileSizeBytes
};
}

/// <summary>
/// A null stats value leaves the cache unchanged.
/// </summary>
private static void RememberStats(LocalDicomRetentionStats? stats)
{
if (stats == null) return;
lock (sLock)
{
sLastStats = stats;
sLastStatsTicks = NowTicks;
}
}

/// <summary>
/// Returns the cap override in GiB as parsed from a fresh diagnostics file, or null when the file
/// is missing, stale, unreadable or unparsable.
/// </summary>
private static Int64? ReadCapOverride(String localRoot)
{
try
{
String path = DiagnosticsFilePath(localRoot, CapOverrideFileName);
if (!IsFresh(path)) return null;
return DicomStoreEviction.ParseCapOverrideGiB(File.ReadAllText(path));
}
catch { return null; }
}

private static Boolean IsFreshDiagnosticsFile(String localRoot, String fileName)
{
try
{
return IsFresh(DiagnosticsFilePath(localRoot, fileName));
}
catch { return false; }
}

/// <summary>
/// A file counts as fresh when it exists and was last written no more than OverrideMaxAge ago in
/// UTC. For example, a file written 25 hours ago is ignored.
/// </summary>
private static Boolean IsFresh(String path)
{
return File.Exists(path) &&
DateTime.UtcNow - File.GetLastWriteTimeUtc(path) <= OverrideMaxAge;
}

private static String DiagnosticsFilePath(String localRoot, String fileName)
{
return Path.Combine(localRoot, App.aAppDataRootPath, "diagnostics", fileName);
}

/// <summary>
/// Builds one line with the exception type, its HResult as eight hex digits, and its message with
/// line breaks replaced by spaces, so the result fits in one log line.
/// </summary>
private static String Describe(Exception? ex)
{
if (ex == null) return "(none)";
return ex.GetType().Name + " hresult=0x" +
ex.HResult.ToString("X8", CultureInfo.InvariantCulture) +
" message=" + (ex.Message ?? String.Empty).Replace('\r', ' ').Replace('\n', ' ');
}

/// <summary>
/// Negative byte counts become 0.0. The value is formatted in GiB with one decimal place.
/// </summary>
private static String Gb(Int64 bytes)
{
return DiskSpaceFloor.ToGiB(bytes < 0 ? 0 : bytes)
.ToString("0.0", CultureInfo.InvariantCulture);
}

/// <summary>
/// Collects everything one pass found and did, for telemetry and the support line. A single task
/// owns it and updates it without locks.
/// </summary>
private sealed class RunReport
{
public String? Reason;
/// <summary>
/// Set once the store was measured. Only measured runs update the last-run state and get reported
/// without a failure.
/// </summary>
public Boolean Measured;
public DicomStoreEvictionTrigger Trigger = DicomStoreEvictionTrigger.None;
public Boolean FirstRunOfLowEpisode;
public Boolean DryRun;
public Boolean CapOverridden;
public Int64 CapBytes;
public Int32 MinAgeHours;
public DiskSpaceLevel DiskLevel = DiskSpaceLevel.Unknown;
public Boolean ListenerListening;
public Boolean CloudDiscovery;
public Boolean CloudMaterialization;
public DateTimeOffset? LastQueryRetrieveServedUtc;
public Boolean QueryRetrieveServesLocalCopies;
public Int64 RetainedBytesBefore;
public Int64 RetainedFilesBefore;
public Int64 EvictedFilesBefore;
/// <summary>
/// -1 means UpdateStatsAfter did not run because nothing was freed. ToProperties then leaves out
/// the "after" keys.
/// </summary>
public Int64 RetainedBytesAfter = -1;
public Int64 EvictedFilesAfter = -1;
public Int32 Pages;
public Int32 ScannedRows;
public Int32 Selected;
public Int64 SelectedBytes;
public Int32 DeferredEvictable;
public Int32 SkipSetSize;
public Dictionary<DicomStoreEvictionVerdict, Int32> Kept = new Dictionary<DicomStoreEvictionVerdict, Int32>();
public Int32 CloudApiCalls;
/// <summary>
/// This default is replaced before use, first by the trigger's budget and then by
/// ReadCloudCheckLimit.
/// </summary>
public Int32 CloudCallLimit = 50;
public Int32 CloudConfirmed;
public Int32 CloudErrors;
public String? LastCloudError;
public Int32 HashFailed;
public Int32 Raced;
/// <summary>
/// Why preparation ended early. Any non-null value keeps the scan cursor where it was.
/// </summary>
public String? PrepareStop;
public Int64 PrepareMs;
public readonly List<String> EvictedIds = new List<String>();
public readonly List<String> CloudNotConfirmedIds = new List<String>();
public readonly List<String> FailedIds = new List<String>();
public Int32 ProtectedAfterMark;
public Int32 RevertedUnfinished;
public Int32 Evicted;
public Int32 MissingFile;
public Int32 Failed;
public Int64 BytesFreed;
/// <summary>
/// Bytes that left the retained figures in the index, including missing files. BytesFreed only
/// counts bytes actually deleted from disk.
/// </summary>
public Int64 IndexBytesMoved;
public Int32 OrphansReclaimed;
public Int32 OrphansForgotten;
public Int32 OrphanFailures;
public Int32 OrphansHeldByCommitment;
public String? OrphanPassSkipped;
public Int32 ChangedBeforeDelete;
public Int32 KeptAfterRevertFailure;
public Boolean StoppedForWorkingPass;
public String? StopReason;
public String? FailureDetail;
public String? IndexDetail;
public Int64 ElapsedMs;
public String? OldestReceivedUtc;
public String? NewestReceivedUtc;
/// <summary>
/// Files that left the retained set: files deleted plus files already missing.
/// </summary>
public Int32 FilesFreed { get { return Evicted + MissingFile; } }
/// <summary>
/// Keeps the first and the most recent ReceivedUtc in the order candidates are noted. A dry run
/// notes candidates here without deleting them.
/// </summary>
public void NoteEvicted(DicomStoreEvictionCandidate candidate)
{
EvictedIds.Add(candidate.InternalInstanceId);
if (OldestReceivedUtc == null) OldestReceivedUtc = candidate.ReceivedUtc;
NewestReceivedUtc = candidate.ReceivedUtc;
}
/// <summary>
/// Builds the telemetry properties. Add is used for the fixed keys, which are all distinct, and the
/// indexer is used for optional or per-verdict keys. Long texts are cut to a fixed length.
/// </summary>
public Dictionary<String, String> ToProperties()
{
var properties = new Dictionary<String, String>();
properties.Add("reason", Reason ?? "(none)");
properties.Add("trigger", DicomStoreEviction.TriggerText(Trigger));
properties.Add("firstRunOfLowEpisode", FirstRunOfLowEpisode ? "true" : "false");
properties.Add("dryRun", DryRun ? "true" : "false");
properties.Add("capGb", DicomStoreEvictionService.Gb(CapBytes));
properties.Add("capOverride", CapOverridden ? "true" : "false");
properties.Add("minAgeHours", MinAgeHours.ToString(CultureInfo.InvariantCulture));
properties.Add("diskLevel", DiskLevel == DiskSpaceLevel.Low ? "low"
: DiskLevel == DiskSpaceLevel.Ok ? "ok" : "unknown");
properties.Add("dicomListening", ListenerListening ? "true" : "false");
properties.Add("cloudQrDiscovery", CloudDiscovery ? "true" : "false");
properties.Add("cloudQrMaterialization", CloudMaterialization ? "true" : "false");
properties.Add("qrServesLocalCopies", QueryRetrieveServesLocalCopies ? "true" : "false");
properties.Add("lastQrServedUtc", LastQueryRetrieveServedUtc?
.ToString("O", CultureInfo.InvariantCulture) ?? "(never)");
properties.Add("retainedGbBefore", DicomStoreEvictionService.Gb(RetainedBytesBefore));
properties.Add("retainedFilesBefore", RetainedFilesBefore.ToString(CultureInfo.InvariantCulture));
properties.Add("evictedFilesBefore", EvictedFilesBefore.ToString(CultureInfo.InvariantCulture));
properties.Add("pages", Pages.ToString(CultureInfo.InvariantCulture));
properties.Add("scannedRows", ScannedRows.ToString(CultureInfo.InvariantCulture));
properties.Add("selected", Selected.ToString(CultureInfo.InvariantCulture));
properties.Add("selectedGb", DicomStoreEvictionService.Gb(SelectedBytes));
properties.Add("deferredEvictable", DeferredEvictable.ToString(CultureInfo.InvariantCulture));
properties.Add("skipSetSize", SkipSetSize.ToString(CultureInfo.InvariantCulture));
properties.Add("cloudApiCalls", CloudApiCalls.ToString(CultureInfo.InvariantCulture));
properties.Add("cloudCallLimit", CloudCallLimit.ToString(CultureInfo.InvariantCulture));
properties.Add("cloudConfirmed", CloudConfirmed.ToString(CultureInfo.InvariantCulture));
properties.Add("cloudNotConfirmed", CloudNotConfirmedIds.Count.ToString(CultureInfo.InvariantCulture));
properties.Add("cloudErrors", CloudErrors.ToString(CultureInfo.InvariantCulture));
properties.Add("hashFailed", HashFailed.ToString(CultureInfo.InvariantCulture));
properties.Add("prepareStop", PrepareStop ?? "(none)");
properties.Add("prepareMs", PrepareMs.ToString(CultureInfo.InvariantCulture));
properties.Add("raced", Raced.ToString(CultureInfo.InvariantCulture));
properties.Add("protectedAfterMark", ProtectedAfterMark.ToString(CultureInfo.InvariantCulture));
properties.Add("revertedUnfinished", RevertedUnfinished.ToString(CultureInfo.InvariantCulture));
properties.Add("evicted", Evicted.ToString(CultureInfo.InvariantCulture));
properties.Add("missingFile", MissingFile.ToString(CultureInfo.InvariantCulture));
properties.Add("failed", Failed.ToString(CultureInfo.InvariantCulture));
properties.Add("orphansReclaimed", OrphansReclaimed.ToString(CultureInfo.InvariantCulture));
properties.Add("orphansForgotten", OrphansForgotten.ToString(CultureInfo.InvariantCulture));
properties.Add("orphanFailures", OrphanFailures.ToString(CultureInfo.InvariantCulture));
properties.Add("orphansHeldByCommitment", OrphansHeldByCommitment.ToString(CultureInfo.InvariantCulture));
properties.Add("orphanPassSkipped", OrphanPassSkipped ?? "(no)");
properties.Add("changedBeforeDelete", ChangedBeforeDelete.ToString(CultureInfo.InvariantCulture));
properties.Add("keptAfterRevertFailure", KeptAfterRevertFailure.ToString(CultureInfo.InvariantCulture));
properties.Add("bytesFreed", BytesFreed.ToString(CultureInfo.InvariantCulture));
properties.Add("freedGb", DicomStoreEvictionService.Gb(BytesFreed));
properties.Add("stoppedForWorkingPass", StoppedForWorkingPass ? "true" : "false");
properties.Add("stopReason", StopReason ?? "(none)");
properties.Add("elapsedMs", ElapsedMs.ToString(CultureInfo.InvariantCulture));
properties.Add("sessionEvictedFiles",
Interlocked.Read(ref DicomStoreEvictionService.sSessionEvictedFiles).ToString(CultureInfo.InvariantCulture));
properties.Add("sessionFreedGb",
DicomStoreEvictionService.Gb(Interlocked.Read(ref sSessionFreedBytes)));
if (RetainedBytesAfter >= 0) properties["retainedGbAfter"] = DicomStoreEvictionService.Gb(RetainedBytesAfter);
if (EvictedFilesAfter >= 0)
properties["evictedFilesAfter"] = EvictedFilesAfter.ToString(CultureInfo.InvariantCulture);
foreach (KeyValuePair<DicomStoreEvictionVerdict, Int32> pair in Kept)
properties["kept_" + DicomStoreEviction.VerdictText(pair.Key)] =
pair.Value.ToString(CultureInfo.InvariantCulture);
if (OldestReceivedUtc != null)
{
properties["oldestReceivedUtc"] = OldestReceivedUtc;
properties["newestReceivedUtc"] = NewestReceivedUtc;
}
if (LastCloudError != null)
properties["lastCloudError"] = LastCloudError.Length > MaxOrphanQuery
? LastCloudError.Substring(0, MaxOrphanQuery) : LastCloudError;
if (FailureDetail != null)
properties["failureDetail"] = FailureDetail.Length > 1000
? FailureDetail.Substring(0, 1000) : FailureDetail;
if (IndexDetail != null)
properties["indexDetail"] = IndexDetail.Length > MaxOrphanQuery
? IndexDetail.Substring(0, MaxOrphanQuery) : IndexDetail;
return properties;
}
}
}
