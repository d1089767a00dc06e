/*
 * Holds the state and lifecycle of a singleton connector that reads an exams database and its
 * picture files on a timer, without writing to either. Start creates a cancellation source and a
 * periodic thread-pool timer under mTimerLock and bumps mRunGeneration. StopCore bumps the
 * generation again and cancels both, so a pass that captured an older generation fails IsRunActive
 * and cannot change the health state. Per-picture notes, failure counts and missing keys drive
 * retry back-off. A per-scope catch-up point kept in local app settings is loaded by
 * CatchUpPointFor and moved forward by RememberCaughtUp after healthy passes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using LORVIDEX.Core.Garvilia;
using LORVIDEX.Core.Garvilia.Report;
using LORVIDEX.Core;
using LORVIDEX.Core.OptosLocal;
using LORVIDEX.Core.Transfers;

namespace AlbeRo.Classes
{
    // Copies only: CellChek's database and picture files are never written.
    public sealed partial class CellChekConnectorService
    {
        internal const String ConnectorName = "cellchek";

        // First line of the local seen-ledger.
        internal const String LedgerHeader = "# cellchek-ledger v1";

        private const String LedgerFilePrefix = "cellchek-ledger.";
        private const String LegacyLedgerFileName = "cellchek-ledger.tsv";

        // First line of the durable hand-off spool.
        private const String HandoffJournalHeader = "# cellchek-handoffs v1";

        private const String HandoffFilePrefix = "cellchek-handoffs.";
        private const String LegacyHandoffFileName = "cellchek-handoffs.tsv";

        private const String SizesFilePrefix = "cellchek-sizes.";

        private const String PictureStageSuffix = ".jpg";
        private const string WorkingNameMarker = "_-cellchek-native-_";
        /// <summary>
        /// Process-wide flag: Start swaps it from 0 to 1 with Interlocked.Exchange, so only the
        /// first start in the process sweeps staging leftovers, and later restarts skip the sweep.
        /// </summary>
        private static int sStagingSwept;
        /// <summary>
        /// 256 MiB, which is 268,435,456 bytes.
        /// </summary>
        private const long MaxDatabaseBytes = 256L * 1024 * 1024;
        private const long MaxPictureBytes = 32L * 1024 * 1024;
        private const int MaxTodayPerTick = 6;
        private const int MaxAttemptsPerPass = 12;
        /// <summary>
        /// Used by HoldAfterFailure: the first two failures in a row for a key wait
        /// FailedPictureRetry, and the third and later ones wait RepeatedFailureRetry.
        /// </summary>
        private const int FailuresBeforeLongRetry = 3;

        /// <summary>
        /// Non-null means running. It is written only under mTimerLock, but IsArmed reads it
        /// without the lock.
        /// </summary>
        private Windows.System.Threading.ThreadPoolTimer mTimer;
        /// <summary>
        /// A new source is made on each Start; StopCore detaches it under the lock and cancels it
        /// outside the lock.
        /// </summary>
        private CancellationTokenSource mRunCts;
        // 1 while a pass holds the lane.
        private int mPollInFlight;
        /// <summary>
        /// RestartAfterStall zeroes this together with mPollInFlight when a stuck pass does not let
        /// go in time.
        /// </summary>
        private int mPollOwnerGeneration;
        /// <summary>
        /// Non-zero stops both EndPassHealthy and RememberCaughtUp, so a failed pass neither shows
        /// "watching" nor advances the catch-up point.
        /// </summary>
        private int mPassFailed;
        // Until this instant a healthy pass ending does not set the state back to watching.
        private long mFailureHoldUntilUtcTicks;
        private int mActivePollGeneration;
        /// <summary>
        /// Bumped by both Start and StopCore under mTimerLock; a pass compares its captured value
        /// through IsRunActive.
        /// </summary>
        private int mRunGeneration;
        private long mWatchdogStartedUtcTicks;
        private long mLastPollTelemetryUtcTicks;
        /// <summary>
        /// Zero means no pass has finished yet, and LastPollUtc then reports
        /// DateTimeOffset.MinValue.
        /// </summary>
        private long mLastPollUtcTicks;
        private long mLastLiveHandoffUtcTicks;
        private String mStateScope;
        private OptosLocalSeenLedger mLedger;
        private bool mLedgerDirty;
        private bool mSizeNotesDirty;
        private string mExamsDatabasePath;
        private string mLayoutDatabasePath;
        private string mDatabaseFingerprint;
        /// <summary>
        /// RememberCaughtUp ignores a read time of zero or less, and one more than twice
        /// DatabaseMaxAge old.
        /// </summary>
        private long mDbReadUtcTicks;
        private long mNextDatabaseAttemptUtcTicks;
        private Dictionary<string, LORVIDEX.Core.Garvilia.CellChekHeldInScopeRow> mHeldInScope;
        private OptosLocalSeenLedger mHeldInScopeLedger;
        private string mLastFailureStage;
        private string mRootPath;
        private long mSentCount;
        private long mCloudSkippedCount;
        private long mCloudSlowCount;
        private long mErrorCount;
        private long mMissingPictureCount;
        private string mLastDeviceName;

        private const string CaughtUpAtSetting = "cellchekcaughtupat";
        private const string CaughtUpDatabaseSetting = "cellchekcaughtupdb";
        private const string CaughtUpFormat = "yyyy-MM-ddTHH:mm:ss";
        /// <summary>
        /// The scope whose stored catch-up values are loaded into the two fields below;
        /// CatchUpPointFor reloads them when mStateScope differs.
        /// </summary>
        private string mCatchUpScope;
        private DateTime? mCaughtUpAtLocal;
        private string mCaughtUpDatabasePath;

        private const string OwedConnector = "cellchek";
        private const string OwedLane = "cell";
        internal const string AutosaveOffSentence =
            "Autosave is off, so nothing is sent. Turn it on in Options > Auto-Save patients and images.";
        private CellChekTransferPlan mTransferPlan;
        private long mLastNewMissingUtcTicks;
        private const int MaxFileLooks = 60;
        private const int MaxManualPerPass = 3;
        private const int MaxManualOutstanding = 20;
        private const int MaxManualStates = 200;
        private CellChekBrowseSnapshot mSnapshot;
        private StorageFolder mTableImageFolder;
        private int mStateVersion;
        private long mTableCatchUpTicks;
        private int mManualVersion;
        private string mSnapshotDropSentence;

        private const string ReportKeyPrefix = "cellchek-report|";

        private const string StoppedFirstSentence =
            "Not sent: CellChek watching stopped first. Press the button again once watching is on.";

        internal const string DeviceMeasurementsAnnotationType = "DEVICE_MEASUREMENTS";

        private const int MaxMeasurementPostsPerPass = 3;
        private const int MaxMeasurementLooksPerPass = 6;
        private const long MaxHistogramBytes = 64L * 1024;
        private long mMeasurementsLaneWaitUntilUtcTicks;
        private long mMeasurementsSentCount;
        private int mMeasurementsServerNotReady;
        private static string sAppVersion;
        private long mIdenticalSkippedCount;

        internal const bool ResendReportAfterReanalysis = true;

        internal const string ReportWorkingNamePrefix = "cellchek-report_";
        private const string ReportStageSuffix = ".pdf";
        private const int MaxReportRechecksPerPass = 2;
        private const long MaxReportBytes = 4L * 1024 * 1024;
        private long mReportsWaitingCount;
        private long mReportsSentCount;

        /// <summary>
        /// Indexes exams with results by their report key, using ordinal comparison. A null list is
        /// treated as empty, and null exams or exams without results are skipped. The first exam
        /// with a key wins: for A and B both keyed k1 plus C without results, the index is {k1: A}.
        /// </summary>
        private static IReadOnlyDictionary<string, CellChekExam> ReportIndexOf(
            IReadOnlyList<CellChekExam> exams) {
            var index = new Dictionary<string, CellChekExam>(StringComparer.Ordinal);
            foreach (var exam in exams ?? new CellChekExam[0]) {
                if (exam == null || !LORVIDEX.Core.Garvilia.Report.CellChekReport.HasResults(exam))
                    continue;
                var key = LORVIDEX.Core.Garvilia.Report.CellChekReport.KeyOf(exam);
                if (!index.ContainsKey(key))
                    index.Add(key, exam);
            }
            return index;
        }

        private readonly object mTimerLock = new object();
        private readonly object mStateLock = new object();
        /// <summary>
        /// Names match case-insensitively; WaitingInSaveLane counts the ones the registry still has
        /// without a scope mismatch.
        /// </summary>
        private readonly Dictionary<string, DurableHandoffReservation> mHandoffReservations =
            new Dictionary<string, DurableHandoffReservation>(StringComparer.OrdinalIgnoreCase);
        private IReadOnlyList<CellChekExam> mExams = new CellChekExam[0];
        private IReadOnlyDictionary<int, CellChekReportRowFacts> mRowFacts = EmptyRowFacts;
        private CellChekSizeNotes mSizeNotes = new CellChekSizeNotes();
        private IReadOnlyDictionary<string, CellChekExamEye> mExamIndex = CellChekExamEye.EmptyIndex;
        private IReadOnlyDictionary<string, CellChekExam> mReportIndex = EmptyReportIndex;
        private long mDbSizeBytes = -1;
        private long mDbLastWriteUtcTicks = -1;

        // The per-picture pass state, keyed by path.
        private readonly Dictionary<string, CellChekPictureNote> mNotes =
            new Dictionary<string, CellChekPictureNote>(StringComparer.Ordinal);

        /// <summary>
        /// Counts consecutive failures per key for HoldAfterFailure; ClearNote resets the count.
        /// </summary>
        private readonly Dictionary<string, int> mFailuresInARow =
            new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// ClearNote republishes the size of this set into mMissingPictureCount whenever a key
        /// leaves it.
        /// </summary>
        private readonly HashSet<string> mMissingKeys = new HashSet<string>(StringComparer.Ordinal);

        private readonly Dictionary<string, long> mLastStageUtcTicks =
            new Dictionary<string, long>(StringComparer.Ordinal);

        private readonly Dictionary<string, String> mOwedSentVia = new Dictionary<string, String>(StringComparer
            .Ordinal);

        private string mCurrentHealthState = "stopped";

        private LORVIDEX.Core.Garvilia.CellChekPlanCounts mLastPlan = LORVIDEX.Core.Garvilia.CellChekPlanCounts.Empty;

        /// <summary>
        /// The last catch-up point actually written to settings; RememberCaughtUp writes again only
        /// once the point has moved CatchUpPersistEvery past it.
        /// </summary>
        private DateTime mCatchUpPersistedLocal = DateTime.MinValue;
        private readonly HistoryTransferTracker mTransfer =
            HistoryTransferHost.NewTracker("cellchek-transfer-photo");
        private int mPublishedVersion = -1;

        private readonly Dictionary<string, FileLook> mFileLooks =
            new Dictionary<string, FileLook>(StringComparer.OrdinalIgnoreCase);
        private readonly object mManualLock = new object();
        private readonly Dictionary<string, ManualRequest> mManualRequests =
            new Dictionary<string, ManualRequest>(StringComparer.Ordinal);
        private readonly Dictionary<string, MeasurementsRetry> mMeasurementsRetry =
            new Dictionary<string, MeasurementsRetry>(StringComparer.Ordinal);
        private readonly Dictionary<String, long> mMeasurementsHistogramRecheckAt =
            new Dictionary<String, long>(StringComparer.Ordinal);
        private readonly HashSet<String> mMeasurementsCopyGone = new HashSet<String>(StringComparer.Ordinal);

        private readonly object mPictureShaLock = new object();
        private readonly Dictionary<string, PictureSha> mPictureShas =
            new Dictionary<string, PictureSha>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, CopyWait> mCopyWaits =
            new Dictionary<string, CopyWait>(StringComparer.Ordinal);
        private readonly Dictionary<string, long> mReportFilesRecheckAtUtcTicks =
            new Dictionary<string, long>(StringComparer.Ordinal);

        /// <summary>
        /// Private, so the only instance is the one reached through Instance.
        /// </summary>
        private CellChekConnectorService() {
        }

        public static CellChekConnectorService Instance => sInstance.Value;

        /// <summary>
        /// Checks IsValueCreated first, so asking whether the connector runs never creates it.
        /// </summary>
        public static bool IsRunningIfCreated => sInstance.IsValueCreated && sInstance.Value.IsRunning;

        public static bool IsCreated => sInstance.IsValueCreated;

        /// <summary>
        /// Both the enable toggle and a folder grant are required. Each read stores 1 or 0 into
        /// sLastWanted for LastWanted.
        /// </summary>
        public static bool IsWanted {
            get {
                bool wanted = App.aCellChekConnectorEnabled &&
                              ConfigService.HasCellChekRootGrant();
                Volatile.Write(ref sLastWanted, wanted ? 1 : 0);
                return wanted;
            }
        }

        // The last wanted mode: null while unknown.
        public static bool? LastWanted {
            get {
                int wanted = Volatile.Read(ref sLastWanted);
                // Any negative stored value reads as null. IsWanted only ever stores 0 or 1.
                return wanted >= 0 ? wanted == 1 : null;
            }
        }

        public bool IsRunning {
            get {
                lock (mTimerLock)
                    return mTimer != null;
            }
        }

        /// <summary>
        /// Reads the timer without mTimerLock, for callers that must not wait on the lock, at the
        /// cost of a possibly stale answer.
        /// </summary>
        public bool IsArmed => Volatile.Read(ref mTimer) != null;

        public string HealthState {
            get {
                lock (mStateLock)
                    return mCurrentHealthState;
            }
        }

        public string RootPath {
            get {
                lock (mStateLock)
                    return mRootPath;
            }
        }

        public CellChekPlanCounts LastPlan {
            get {
                lock (mStateLock)
                    return mLastPlan;
            }
        }

        public long SentCount => Interlocked.Read(ref mSentCount);

        public long CloudSkippedCount => Interlocked.Read(ref mCloudSkippedCount);

        public long CloudSlowCount => Interlocked.Read(ref mCloudSlowCount);

        public long ErrorCount => Interlocked.Read(ref mErrorCount);

        public long MissingPictureCount => Interlocked.Read(ref mMissingPictureCount);

        public DateTimeOffset LastPollUtc {
            get {
                var ticks = Interlocked.Read(ref mLastPollUtcTicks);
                return ticks == 0
                    ? DateTimeOffset.MinValue
                    : new DateTimeOffset(ticks, TimeSpan.Zero);
            }
        }

        // The later of the last pass and the last start of this connector.
        public DateTimeOffset LastActivityUtc {
            get {
                var restart = Volatile.Read(ref mWatchdogStartedUtcTicks);
                var sinceRestart = restart == 0
                    ? DateTimeOffset.MinValue
                    : new DateTimeOffset(restart, TimeSpan.Zero);
                var passed = LastPollUtc;
                return passed > sinceRestart ? passed : sinceRestart;
            }
        }

        internal static OptosLocalBackfillWindow ParseBackfillWindow(string value) {
            return OptosLocalConnectorService.ParseBackfillWindow(value);
        }

        /// <summary>
        /// Checks run in order: disabled or unauthenticated gives "disabled" or "stopped", and no
        /// folder grant gives "folder not chosen". A call made while the timer already exists
        /// changes nothing. Each timer tick calls OnTimerElapsed every PollInterval.
        /// </summary>
        public void Start() {
            if (!App.aCellChekConnectorEnabled || !StorageMgr.CheckIfAuthenticated()) {
                SetHealthState(App.aCellChekConnectorEnabled ? "stopped" : "disabled");
                return;
            }
            if (!ConfigService.HasCellChekRootGrant()) {
                SetHealthState("folder not chosen");
                return;
            }
            lock (mTimerLock) {
                if (mTimer != null)
                    return;
                mRunGeneration++;
                mRunCts = new CancellationTokenSource();
                Volatile.Write(ref mWatchdogStartedUtcTicks, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                SetHealthState("starting");
                mTimer = Windows.System.Threading.ThreadPoolTimer.CreatePeriodicTimer(OnTimerElapsed, PollInterval);
            }
            // Logged outside mTimerLock so the lock is held only for the timer and generation
            // changes.
            RecordStageAsync("cellchek-watch-started",
                "CellChek connector timer started; CellChek's database and pictures stay read-only. backfill=" +
                App.aCellChekBackfillWindow + " newestFirst=" + App.aProcessNewestFirst.ToString());
            if (Interlocked.Exchange(ref sStagingSwept, 1) == 0)
                SweepStagingLeftoversAsync();
        }

        public void Stop() {
            StopCore("stopped");
        }

        /// <summary>
        /// Blocks the caller for up to 40 × 50 ms = 2 s waiting for the running pass to leave the
        /// lane. If it does not, the lane and owner generation are cleared by force, so the next
        /// run can take the lane even though the old pass may still be running.
        /// </summary>
        internal void RestartAfterStall(string reason) {
            StopCore("stalled");
            bool unwound = false;
            for (int attempt = 0; attempt < 40; attempt++) {
                if (Volatile.Read(ref mPollInFlight) == 0) {
                    unwound = true;
                    break;
                }
                Thread.Sleep(50);
            }
            if (!unwound) {
                Interlocked.Exchange(ref mPollOwnerGeneration, 0);
                Interlocked.Exchange(ref mPollInFlight, 0);
            }
            RecordStageAsync("cellchek-watch-restarted", "reason=" + reason + " unwound=" + unwound.ToString());
            Start();
        }

        /// <summary>
        /// The generation is bumped even when no timer exists, so any pass still in flight is stale
        /// from here on. Afterwards queued manual requests fail with StoppedFirstSentence, and the
        /// picture size count is dropped.
        /// </summary>
        private void StopCore(string state) {
            CancellationTokenSource cts;
            lock (mTimerLock) {
                mRunGeneration++;
                if (mTimer != null) {
                    mTimer.Cancel();
                    mTimer = null;
                }
                cts = mRunCts;
                mRunCts = null;
            }
            // Cancel runs registered callbacks synchronously, so it is called outside mTimerLock.
            // Any exception it throws is swallowed so that stopping always finishes.
            if (cts != null) {
                try {
                    cts.Cancel();
                } catch {
                }
            }
            SetHealthState(state);
            FailQueuedManualRequests(StoppedFirstSentence);
            StoreSizeService.Forget("CellChek", "photo");
        }

        /// <summary>
        /// A pass is current only while a timer exists and its captured generation still matches;
        /// both stopping and restarting make an earlier pass stale.
        /// </summary>
        private bool IsRunActive(int generation) {
            lock (mTimerLock)
                return mTimer != null && generation == mRunGeneration;
        }

        /// <summary>
        /// ToList forces the whole ordering here, so exceptions from lazy enumeration are caught
        /// inside this method. On failure the pass falls back to the plan's pending pictures whose
        /// IsToday matches, each wrapped as picture-only work, and reports wait for a later pass.
        /// </summary>
        private IEnumerable<CellChekWork> SafeLaneWork(Func<IEnumerable<CellChekWork>> order,
            CellChekTransferPlan plan, bool today) {
            try {
                return order().ToList();
            } catch (Exception ex) {
                RecordStageThrottledAsync("cellchek-report-plan-failed",
                    "The exam reports could not be put in line this pass; pictures go on. exceptionType=" +
                    ex.GetType().Name);
                return plan.Pending
                    .Where(item => item.IsToday == today)
                    .Select(item => new CellChekWork { Picture = item })
                    .ToList();
            }
        }

        private int WaitingInSaveLane() {
            return mHandoffReservations.Keys.Count(name =>
                ConnectorHandoffRegistry.Has(name) && !ConnectorHandoffRegistry.HasScopeMismatch(name));
        }

        /// <summary>
        /// Leaves the state alone for a stale run or a failed pass. While mFailureHoldUntilUtcTicks
        /// is still ahead, a failure state stays visible.
        /// </summary>
        private void EndPassHealthy(int generation) {
            if (!IsRunActive(generation) || Volatile.Read(ref mPassFailed) != 0)
                return;
            if (DateTimeOffset.UtcNow.UtcDateTime.Ticks >= Interlocked.Read(ref mFailureHoldUntilUtcTicks))
                SetHealthState("watching");
        }

        /// <summary>
        /// Backing off means the key's note has a RetryAtUtc still in the future, or the key is
        /// waiting for a keeper.
        /// </summary>
        private bool IsBackingOff(string key, long nowUtcTicks) {
            CellChekPictureNote note;
            if (mNotes.TryGetValue(key, out note) && nowUtcTicks < note.RetryAtUtc.Ticks)
                return true;
            return IsWaitingForKeeper(key, nowUtcTicks);
        }

        /// <summary>
        /// The note is always replaced, but the snapshot is touched only for a new key or a changed
        /// kind; extending the wait of the same kind does not touch it.
        /// </summary>
        private void Hold(string key, CellChekPictureNoteKind kind, long untilUtcTicks) {
            CellChekPictureNote previous;
            bool changed = !mNotes.TryGetValue(key, out previous) || previous.Kind != kind;
            mNotes[key] = new CellChekPictureNote(kind, untilUtcTicks);
            if (changed)
                TouchSnapshot();
        }

        private void HoldAfterFailure(string key, CellChekPictureNoteKind kind) {
            int failures;
            mFailuresInARow.TryGetValue(key, out failures);
            failures++;
            mFailuresInARow[key] = failures;
            // With FailuresBeforeLongRetry at 3, failures 1 and 2 wait FailedPictureRetry, and
            // failure 3 onward waits RepeatedFailureRetry until ClearNote resets the count.
            TimeSpan wait = failures >= FailuresBeforeLongRetry ? RepeatedFailureRetry : FailedPictureRetry;
            Hold(key, kind, DateTimeOffset.UtcNow.UtcDateTime.Ticks + wait.Ticks);
        }

        private void ClearNote(string key) {
            mFailuresInARow.Remove(key);
            if (mMissingKeys.Remove(key))
                Interlocked.Exchange(ref mMissingPictureCount, mMissingKeys.Count);
            if (mNotes.Remove(key))
                TouchSnapshot();
        }

        /// <summary>
        /// For scope "abc" this gives "cellchekcaughtupat.abc".
        /// </summary>
        private static string CatchUpAtSettingOf(string scopeKey) {
            return CaughtUpAtSetting + "." + scopeKey;
        }

        private static string CatchUpDatabaseSettingOf(string scopeKey) {
            return CaughtUpDatabaseSetting + "." + scopeKey;
        }

        /// <summary>
        /// Returns the local time from which work counts as new. Stored values are reloaded on a
        /// scope change. The point resets to now on first link or a database change, and a future
        /// point is clamped back by CatchUpMargin. The result is never older than nowLocal minus
        /// CatchUpLimit.
        /// </summary>
        private DateTime? CatchUpPointFor(string databasePath, DateTime nowLocal) {
            string scope = mStateScope;
            if (!string.Equals(mCatchUpScope, scope, StringComparison.Ordinal)) {
                mCatchUpScope = scope;
                mCaughtUpAtLocal = null;
                mCaughtUpDatabasePath = null;
                mCatchUpPersistedLocal = DateTime.MinValue;
                try {
                    var values = ApplicationData.Current.LocalSettings.Values;
                    string atKey = CatchUpAtSettingOf(scope);
                    string databaseKey = CatchUpDatabaseSettingOf(scope);
                    object stored;
                    object storedDatabase;
                    // Moves an unscoped catch-up point over to this scope.
                    if (!values.ContainsKey(atKey) && values.TryGetValue(CaughtUpAtSetting, out stored)) {
                        values[atKey] = stored;
                        if (values.TryGetValue(CaughtUpDatabaseSetting, out storedDatabase))
                            values[databaseKey] = storedDatabase;
                        // Removing the unscoped keys means only the first scope to load takes them
                        // over.
                        values.Remove(CaughtUpAtSetting);
                        values.Remove(CaughtUpDatabaseSetting);
                    }
                    DateTime parsed;
                    // A stored value that does not parse in CaughtUpFormat leaves the point null,
                    // and the reset below treats that like a first link.
                    if (values.TryGetValue(atKey, out stored) && stored is string text &&
                        DateTime.TryParseExact(text, CaughtUpFormat, CultureInfo.InvariantCulture,
                            DateTimeStyles.None, out parsed)) {
                        mCaughtUpAtLocal = parsed;
                        mCatchUpPersistedLocal = parsed;
                    }
                    mCaughtUpDatabasePath = values.TryGetValue(databaseKey, out storedDatabase)
                        ? storedDatabase as string
                        : null;
                } catch {
                    mCaughtUpAtLocal = null;
                    mCaughtUpDatabasePath = null;
                }
            }
            if (!mCaughtUpAtLocal.HasValue || mCaughtUpDatabasePath == null ||
                !string.Equals(mCaughtUpDatabasePath, databasePath, StringComparison.OrdinalIgnoreCase)) {
                // PersistCatchUp stores an empty string for a null path, so a stored empty path is
                // also reported as "first-link".
                string reason = string.IsNullOrEmpty(mCaughtUpDatabasePath) ? "first-link" : "database-changed";
                mCaughtUpAtLocal = nowLocal;
                mCaughtUpDatabasePath = databasePath;
                PersistCatchUp(nowLocal, true);
                RecordStageAsync("cellchek-catch-up-reset", "The catch-up point starts now. reason=" + reason);
            }
            if (mCaughtUpAtLocal.Value > nowLocal) {
                mCaughtUpAtLocal = nowLocal - CatchUpMargin;
                PersistCatchUp(mCaughtUpAtLocal.Value, true);
                RecordStageAsync("cellchek-catch-up-clamped",
                    "The stored catch-up point was in the future; it now starts 2 hours ago.");
            }
            // Only the returned value is floored; the remembered point itself stays as it was.
            DateTime oldest = nowLocal - CatchUpLimit;
            return mCaughtUpAtLocal.Value < oldest ? oldest : mCaughtUpAtLocal.Value;
        }

        /// <summary>
        /// Only advances the point for the same database and the scope already loaded, after a pass
        /// with no failure and no hold, and from a database read no older than twice
        /// DatabaseMaxAge. It uses the earlier of the read time and now, less CatchUpMargin.
        /// Example: read at 10:15 with now at 10:16 uses 10:15, so nothing read later is skipped.
        /// </summary>
        private void RememberCaughtUp(string databasePath, DateTime nowLocal) {
            if (!string.Equals(mCaughtUpDatabasePath, databasePath, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(mCatchUpScope, mStateScope, StringComparison.Ordinal))
                return;
            long nowUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            if (Volatile.Read(ref mPassFailed) != 0 ||
                nowUtcTicks < Interlocked.Read(ref mFailureHoldUntilUtcTicks))
                return;
            long readUtcTicks = mDbReadUtcTicks;
            if (readUtcTicks <= 0 || nowUtcTicks - readUtcTicks > 2 * DatabaseMaxAge.Ticks)
                return;
            DateTime readLocal = new DateTime(readUtcTicks, DateTimeKind.Utc).ToLocalTime();
            DateTime point = (readLocal < nowLocal ? readLocal : nowLocal) - CatchUpMargin;
            // Dropping sub-second ticks and using Unspecified kind makes the value equal what
            // TryParseExact returns for the stored text.
            point = new DateTime(point.Ticks - point.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Unspecified);
            // The point only moves forward; an equal or earlier value is ignored.
            if (mCaughtUpAtLocal.HasValue && point <= mCaughtUpAtLocal.Value)
                return;
            mCaughtUpAtLocal = point;
            // Memory always takes the new point, but settings are written only when it has moved
            // at least CatchUpPersistEvery since the last write.
            PersistCatchUp(point, point - mCatchUpPersistedLocal >= CatchUpPersistEvery);
        }

        /// <summary>
        /// Does nothing unless a write is asked for and a scope is loaded. mCatchUpPersistedLocal
        /// changes only after both values are stored, and a failed write keeps the point in memory
        /// only.
        /// </summary>
        private void PersistCatchUp(DateTime pointLocal, bool write) {
            if (!write || mCatchUpScope == null)
                return;
            try {
                var values = ApplicationData.Current.LocalSettings.Values;
                values[CatchUpAtSettingOf(mCatchUpScope)] =
                    pointLocal.ToString(CaughtUpFormat, CultureInfo.InvariantCulture);
                values[CatchUpDatabaseSettingOf(mCatchUpScope)] = mCaughtUpDatabasePath ?? string.Empty;
                mCatchUpPersistedLocal = pointLocal;
            } catch {
            }
        }

        /// <summary>
        /// A missing folder or an empty path drops any earlier size registration instead of
        /// registering nothing.
        /// </summary>
        private static void WantPictureSizeCount(StorageFolder imageFolder) {
            if (imageFolder == null || string.IsNullOrEmpty(imageFolder.Path)) {
                StoreSizeService.Forget("CellChek", "photo");
                return;
            }
            IReadOnlyList<StorageFolder> roots = new StorageFolder[] { imageFolder };
            StoreSizeService.Want("CellChek", "photo", new string[] { imageFolder.Path }, "N*.jpg", false,
                () => Task.FromResult(roots), false);
        }

        /// <summary>
        /// A reservation in the current scope always counts as handled, even in Again mode; the
        /// ledger is consulted only when the mode is not Again.
        /// </summary>
        private bool IsAlreadyHandled(string key, CellChekSendMode mode) {
            if (IsReservedInCurrentScope(key))
                return true;
            return mode != CellChekSendMode.Again && IsLedgered(key);
        }
    }
}
