using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.System.Threading;
using LORVIDEX.Core.Diagnostics;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.Transfers;
using LORVIDEX.Core.Heidelberg;

namespace AlbeRo.Classes
{
    /// <summary>
    /// HEYEX connect. Polls HEYEX's database and OCT archive while HEYEX is open and moves
    /// finished OCT exams into IA. No HEYEX source file or database is ever changed.
    /// </summary>
    public sealed partial class HeyexConnectorService
    {
        /// <summary>
        /// The HEYEX index and its companion stores are written as TSV files; each temp name is used while
        /// its file is replaced.
        /// </summary>
        private const string IndexFileName = "heyex-index.tsv", IndexTempFileName = "heyex-index.tmp";
        private const string LedgerFileName = "heyex-ledger.tsv", LedgerTempFileName = "heyex-ledger.tmp";
        private const string SavedScansFileName = "heyex-saved-scans.tsv", SavedScansTempFileName = "heyex-saved-scans.tmp";
        private const string UploadSizesFileName = "heyex-upload-sizes.tsv", UploadSizesTempFileName = "heyex-upload-sizes.tmp";
        private const string LegacyFoldersFileName = "heyex-folders.tsv";
        private const string StageOptSuffix = "-opt.dcm", StageIrSuffix = "-ir.dcm";
        static int sStagingSwept;
        /// <summary>Marker in the names of the working folders the connector writes.</summary>
        private const string WorkingNameMarker = "_-heyex-_";
        /// <summary>The recognizable station every HEYEX result wears (browse fields, ledger, receipt).</summary>
        private const string StationName = "IA HEYEX";
        /// <summary>Earlier forward-only folder cursor; read once to migrate, no longer written.</summary>
        private const string LegacyHighWaterSetting = "heyex-folder-highwater";
        /// <summary>Earlier marker of HEYEX's first completed walk.</summary>
        private const string LegacyBaselineDoneSetting = "heyex-baseline-done";
        /// <summary>When HEYEX's database pool started answering IA calls (informational, shown on the card).</summary>
        private const string BaselineUtcSetting = "heyex-baseline-utc";
        /// <summary>The HEYEX root folder last applied.</summary>
        private const string AppliedRootSetting = "heyex-applied-root";
        /// <summary>Observable shape of the database IA last cached, so the headline setup facts can be shown without copying it.</summary>
        private const string DbSizeSetting = "heyex-db-size";
        private const string DbWriteSetting = "heyex-db-mtime";
        private const string DbPatientsSetting = "heyex-db-patients";
        private const string DbReadUtcSetting = "heyex-db-read-utc";
        private const int MaxSdbBytes = 536870912;
        private const int MaxDatabaseBytes = 268435456;
        /// <summary>
        /// Upper bound on the candidates one poll queues for an DradeZa duplicate that has no free same-study
        /// case outside the current batch.
        /// </summary>
        private const int MaxHeldCandidatesPerPoll = 10;

        Windows.System.Threading.ThreadPoolTimer mTimer;
        readonly object mTimerLock = new object();
        int mPollInFlight;
        int mActivePollGeneration;
        int mRunGeneration;
        long mWatchdogStartedUtcTicks;
        readonly object mStateLock = new object();
        /// <summary>Serializes clinical database reads within this process.</summary>
        readonly SemaphoreSlim mDbGate = new SemaphoreSlim(1, 1);
        readonly SemaphoreSlim mPersistGate = new SemaphoreSlim(1, 1);
        readonly Dictionary<int, PendingSeries> mPending = new Dictionary<int, PendingSeries>();
        readonly ConcurrentDictionary<int, HeyexSettleState> mHeldNow = new ConcurrentDictionary<int, HeyexSettleState>();
        readonly Dictionary<string, long> mLastStageUtcTicks = new Dictionary<string, long>(StringComparer.Ordinal);
        /// <summary>Mutable store handles stay private; callers observe only through these snapshots.</summary>
        HeyexIndex mIndex;
        int mIndexVersion, mCloudKeyGroupsVersion;
        HeyexLedger mLedger;
        HeyexSavedScans mSavedScans;
        bool mStateLoaded, mLedgerDirty, mLedgerScheduleDirty, mSavedScansDirty;
        long mLedgerSchedulePersistUtcTicks;
        HeyexUploadSizes mUploadSizes;
        bool mUploadSizesDirty;
        bool mIndexDirty;
        long mBaselineUtcTicks, mLastPersistUtcTicks, mLastIndexPersistUtcTicks, mLastWalkPersistUtcTicks;
        long mNextRootAttemptUtcTicks;
        string mAppliedRootPath;
        /// <summary>Last observed size and last-write time (UTC ticks) of HEYEX's clinical database, for Change and the cheap should-we-rescan check.</summary>
        long mDbSizeBytes, mDbLastWriteUtcTicks;
        /// <summary>When IA last read the database, and how many of its unique records the index holds.</summary>
        long mDbReadUtcTicks;
        int mDbPatients;
        /// <summary>
        /// Exact number of HEYEX OCT series rows the current index saw, beside the patient total. 0 while unknown.
        /// </summary>
        int mDbOctSeries;
        /// <summary>
        /// Wall-clock milliseconds the last clinical-database poll spent waiting for its SQLite query
        /// to return. Not persisted: a value from a prior process says nothing about the
        /// current share's responsiveness.
        /// </summary>
        long mLastDbReadMs, mLastDbParseMs, mNextRecheckUtcTicks;
        CancellationTokenSource mRunCts;
        /// <summary>Last non-settle error stage. Settling is normal and remains visibly caught up.</summary>
        string mLastFailureStage;
        long mLastPollUtcTicks, mIngestedCount, mParkedCount, mErrorCount, mSkippedCount;
        /// <summary>
        /// Series that were accepted earlier but no longer had a usable IA case; they wait for a real
        /// free same-patient/same-study IA case.
        /// </summary>
        long mHeldCount;
        long mExportedCount, mExportFailedCount, mFramesCount, mBytesCount, mSidecarCount;
        /// <summary>Water-mark for the periodic poll telemetry lines.</summary>
        long mLastPollTelemetryUtcTicks;
        /// <summary>Duration of the most recent HEYEX library refresh.</summary>
        long mLastIndexMs;
        /// <summary>
        /// HEYEX series skipped because their patient resolved to a different DradeZa key than the
        /// sibling series parsed in the same read. A skipped series comes back as soon as reads agree.
        /// </summary>
        long mTwinSkippedCount, mTwinSkippedSincePoll;
        /// <summary>
        /// One byte-identical patient grouping pair per heartbeat line is enough; the suppressed count
        /// rides the next line.
        /// </summary>
        long mTwinSkippedSinceLine, mLastTwinLineUtcTicks;
        /// <summary>The latest skipped pair. Diagnostics only.</summary>
        string mLastTwinPair;
        /// <summary>
        /// Byte-identical twins whose later opponent is a cloud-settled duplicate of an earlier member,
        /// counted per poll.
        /// </summary>
        long mCloudDuplicateConsumedSincePoll, mCloudDuplicateNoFreeMatchSincePoll;
        private const string NotConfiguredSentence = "Choose the HEYEX folder first: on HEYEX 1 the one that contains both 'data' and 'patients' (usually C:\\HEYEX); on HEYEX 2 the ImagePool folder (the one with MC1, MC2 … inside, usually the ImagePool share).";
        private const string WrongFolderSentence = "That folder is not a HEYEX folder. HEYEX 1: choose the folder that contains both 'data' (with hr.mdb) and 'patients'. HEYEX 2: choose the ImagePool folder (the one with MC1, MC2 … inside).";
        /// <summary>
        /// The operator picked the 'patients' folder of a HEYEX 1 installation instead of the folder above it.
        /// </summary>
        private const string PatientsFolderSentence = "That is the 'patients' folder. Choose the HEYEX folder one level up, the one that contains both 'data' and 'patients'.";
        private const string AccessDeniedSentence = "DradeZa has no permission to read the HEYEX folder. Choose it again.";
        private const string RootMissingSentence = "The HEYEX folder could not be opened (is the drive or share connected?). Choose it again if it moved.";
        HeyexRootLayout mCurrentLayout;

        /// <summary>Backfill-cap raise after fresh history is held behind a full upload backlog.</summary>
        long mRepickGapPrevious, mRepickGapNew;
        long mHistoryBacklogCapReadUtcTicks;
        /// <summary>When a held history pass was last requested again.</summary>
        long mHistoryHeldPassRequestUtcTicks;
        const string HistoryBacklogCapOverrideFileName = "history-backlog-cap.txt";
        int mHistoryBacklogCapCache = 200;
        /// <summary>
        /// Owed host scans the history pass declined while upload work exists. Diagnostics only: this is
        /// NOT the upload-held count (that one lives on the gate), and the two must never be summed.
        /// </summary>
        int mOwedCount;
        static string sAppBuild;
        readonly LORVIDEX.Core.Ingest.HistoryBacklogGate mHistoryBacklogGate = new();
        readonly HistoryTransferTracker mTransfer = HistoryTransferHost.NewTracker("heyex-transfer-oct");
        readonly LORVIDEX.Core.Ingest.OwedEventLimiter mOwedEventLimiter
            = new LORVIDEX.Core.Ingest.OwedEventLimiter(200);
        int mOwedBecameSinceLine, mOwedClearedSinceLine;
        long mOwedLineUtcTicks;

        internal const string ShareNotAnsweringState = "share not answering";
        private const string ShareNotAnsweringSentence = "HEYEX's folder is not answering (the share or its disk is slow). DradeZa keeps trying; nothing is lost.";
        private const int ManualGeneration = int.MinValue;

        Task<HeyexBrowseRefreshOutcome> mBrowseRefresh;
        bool mBrowseRefreshForced;
        string mBrowseRefreshNote;
        readonly object mBrowseRefreshLock = new object();
        HeyexCardCounts mCardCounts;
        long mCardCountsWantedUtcTicks;
        internal const string StillWritingSentence = "HEYEX is still writing this scan; it comes in by itself when HEYEX finishes (or try again in a minute)";
        HeyexIndex mCloudKeyGroupsFor;
        Dictionary<string, List<HeyexSeriesIndexEntry>> mCloudKeyGroups;
        readonly Dictionary<string, CloudPatientFacts> mCloudCache = new Dictionary<string, CloudPatientFacts>(StringComparer.Ordinal);

        private const string PoolWalkDoneSetting = "heyex-pool-walk-done";
        private const int PoolListingsPerRefresh = 40;
        private const int PoolListingsPerForcedRefresh = 300;
        private const int PoolHeadReadsPerRefresh = 60;
        private const int PoolHeadReadsPerForcedRefresh = 240;
        private const int PoolSweepPerRefresh = 3;
        private const int PoolListAttemptsMax = 3;
        private const string LedgerStoreKindSetting = "heyex-ledger-store-kind";
        private const int PoolHeadReadFirstBytes = 16384;
        private const int PoolHeadReadCapBytes = 4194304;
        private const int PoolHeadAttemptsMax = 4;
        private const string ImagePoolStem = "heyex2-";
        private const string StageReportSuffix = "-report.dcm";
        long mPoolNextRefreshUtcTicks;
        int mPoolSweepCursor;
        bool mPoolSweepCursorRestored;
        bool mPoolHistoryQueued;
        bool mPoolWalkDone;
        long mPoolFoldersListed;
        long mPoolHeadsRead;
        string mPoolActiveName;
        long mPoolNextActiveRestatUtcTicks;
        HeyexPoolWalkState mPoolWalk;
        private const string PoolWalkFileName = "heyex-pool-walk.tsv";
        string mPoolWalkDoneUnsavedRoot;
        private const string PoolWalkTempFileName = "heyex-pool-walk.tmp";
        readonly Dictionary<string, long> mPoolFolderStamps = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, long> mPoolRecentStudies = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        readonly List<string> mPoolListQueueLive = new List<string>();
        readonly List<string> mPoolListQueueHistory = new List<string>();
        readonly HashSet<string> mPoolQueuedFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        readonly List<PoolImageRef> mPoolHeadQueue = new List<PoolImageRef>();
        readonly HashSet<int> mPoolHeadQueued = new HashSet<int>();
        readonly Dictionary<int, int> mPoolHeadAttempts = new Dictionary<int, int>();
        readonly HashSet<int> mPoolHeadsGivenUp = new HashSet<int>();
        readonly HashSet<string> mPoolFoldersGivenUp = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, int> mPoolListAttempts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        readonly List<string> mPoolsPendingHistory = new List<string>();
        readonly List<string> mPoolSweepOrder = new List<string>();
        readonly HashSet<string> mPoolSweepAwaiting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Task<PoolDirectSweep> mPoolDirectSweepInFlight;
        PoolDirectSweep mPoolDirectSweepRunning;
        CancellationTokenSource mPoolDirectSweepStop;
        long mPoolDirectSweepStartedUtcTicks;
        int mPoolDirectSweepProgressMark;
        long mPoolDirectSweepProgressAtUtcTicks;
        int mPoolDirectOlderCursor;
        int mPoolDirectActiveCursor;
        bool mPoolDirectRefused;
        long mPoolDirectRetryUtcTicks;
        bool mPoolDirectReported;
        long mPoolDirectRefusalReportedUtcTicks;
        long mPoolDirectLastReportedActiveStamp;
        long mPoolDirectListRetryUtcTicks;
        int mPoolDirectListState;
        Task<int> mPoolDirectListAbandoned;
        long mPoolDirectNextSweepUtcTicks;
        int mPoolDirectAbortsInARow;
        long mPoolDirectLastSweepMs = -1L;
        long mPoolDirectLastPoolsMs = -1L;
        readonly HashSet<string> mPoolLiveFirst = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long mPoolLastRestatUtcTicks;
        private const int PoolStatParallelism = 16;
        private const long PoolStampUnreadable = -1L;
        long mLastPoolRestatReportUtcTicks;
        private const long PoolRestatSlowMs = 5000L;
        string mPoolWatchRequestedRoot;
        long mPoolWatchNextRequestUtcTicks;
        bool? mPoolWatchLive;
        string mPoolWatchStateSignature;
        readonly HeyexPoolWatchCursor mPoolWatchCursor = new HeyexPoolWatchCursor();

        HeyexConnectorService()
        {
        }

        public static HeyexConnectorService Instance { get { return sInstance.Value; } }

        public bool IsRunning { get { lock (mTimerLock) return mTimer != null; } }

        /// <summary>True while the timer is armed.</summary>
        public bool IsArmed { get { return Volatile.Read(ref mTimer) != null; } }

        public string CurrentHealthState { get { return Volatile.Read(ref mCurrentHealthState); } }
        string mCurrentHealthState = "stopped";
        public DateTimeOffset LastPollUtc { get { long ticks = Volatile.Read(ref mLastPollUtcTicks); return ticks == 0 ? DateTimeOffset.MinValue : new DateTimeOffset(ticks, TimeSpan.Zero); } }
        DateTimeOffset mLastPollUtc = DateTimeOffset.MinValue;
        public long IngestedCount { get { return Interlocked.Read(ref mIngestedCount); } }
        public long ParkedCount { get { return Interlocked.Read(ref mParkedCount); } }
        public long ErrorCount { get { return Interlocked.Read(ref mErrorCount); } }
        /// <summary>
        /// Scans the connector accepted earlier, but which have no real IA same-patient/same-study case
        /// to add to this pass.
        /// </summary>
        public long SkippedCount { get { return Interlocked.Read(ref mSkippedCount); } }
        public long TwinSkippedCount { get { return Interlocked.Read(ref mTwinSkippedCount); } }
        public long HeldCount { get { return Interlocked.Read(ref mHeldCount); } }
        /// <summary>
        /// Series still held back by bin settling this pass, most recent poll wins. Observability
        /// only; the state is NOT persisted across restarts — a new pass recomputes it.
        /// </summary>
        public int HeldNowCount { get { return mHeldNow.Count; } }

        public bool TryGetHold(int sid, out HeyexSettleState state)
        {
            return mHeldNow.TryGetValue(sid, out state);
        }
        /// <summary>
        /// Newest exam seen in the index. Null before the first scan library load.
        /// </summary>
        public DateTime? NewestExamUtc { get { lock (mStateLock) return mIndex == null ? null : mIndex.NewestExamUtc; } }
        public long ExportedCount { get { return Interlocked.Read(ref mExportedCount); } }
        public long ExportFailedCount { get { return Interlocked.Read(ref mExportFailedCount); } }
        public long FramesCount { get { return Interlocked.Read(ref mFramesCount); } }
        public long BytesCount { get { return Interlocked.Read(ref mBytesCount); } }
        public long SidecarCount { get { return Interlocked.Read(ref mSidecarCount); } }
        /// <summary>Wall-clock duration of the most recent library refresh.</summary>
        public long LastIndexMilliseconds { get { return Interlocked.Read(ref mLastIndexMs); } }
        /// <summary>UTC ticks of the one-time baseline, 0 before it exists on this installation.</summary>
        public long BaselineUtcTicks { get { return Volatile.Read(ref mBaselineUtcTicks); } }
        /// <summary>When the database was last read; 0 before the first read succeeded.</summary>
        public long IndexUtcTicks { get { return Volatile.Read(ref mDbReadUtcTicks); } }
        public int IndexedSeries { get { lock (mStateLock) return mIndex == null ? 0 : mIndex.Count; } }
        /// <summary>
        /// How many different patients HEYEX's database counts, for the dashboard's "N patients" fact.
        /// Before the first successful read the index's patient count stands in.
        /// </summary>
        public int IndexedPatients { get { lock (mStateLock) return mDbPatients > 0 ? mDbPatients : (mIndex == null ? 0 : mIndex.DistinctPatients); } }
        /// <summary>Exact number of HEYEX OCT series in the archive (0 = unknown; see IndexedPatients).</summary>
        public int IndexedOctSeries { get { lock (mStateLock) return mDbOctSeries; } }

        internal static HeyexBackfillMode ParseBackfillMode(string value)
        {
            return (value ?? string.Empty).Trim().ToLowerInvariant() == "all" ? HeyexBackfillMode.All : HeyexBackfillMode.NewOnly;
        }

        static DateTime LocalToUtc(DateTime local)
        {
            return HeyexDatabase.LocalToUtc(local, TimeZoneInfo.Local).Value;
        }

        public void Start()
        {
            if (!App.aHeyexConnectorEnabled || !StorageMgr.CheckIfAuthenticated())
            {
                SetHealthState(App.aHeyexConnectorEnabled ? "stopped" : "disabled");
                return;
            }
            lock (mTimerLock)
            {
                if (mTimer != null)
                    return;
                mRunGeneration++;
                mRunCts = new CancellationTokenSource();
                Volatile.Write(ref mWatchdogStartedUtcTicks, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                SetHealthState("starting");
                mTimer = ThreadPoolTimer.CreatePeriodicTimer(OnTimerElapsed, PollInterval);
            }
            RecordStageAsync("heyex-watch-started", "HEYEX connector timer started; HEYEX's database and patient folders stay read-only. backfill=" + App.aHeyexBackfillMode);
            if (Interlocked.Exchange(ref sStagingSwept, 1) == 0)
                SweepStagingLeftoversAsync();
        }

        /// <summary>
        /// When this process last did something — a completed pass or one merely starting. The watchdog
        /// compares the two clocks and takes the larger, so a wedge inside the very first pass (the
        /// poll stamp is recorded only after the pass returns) is still measured from when the timer
        /// was armed rather than from nothing.
        /// </summary>
        public DateTimeOffset LastActivityUtc
        {
            get
            {
                long armed = Volatile.Read(ref mWatchdogStartedUtcTicks);
                var second = armed == 0
                    ? DateTimeOffset.MinValue
                    : new DateTimeOffset(armed, TimeSpan.Zero);
                var last = LastPollUtc;
                return last > second ? last : second;
            }
        }

        /// <summary>
        /// Stop, outlast any in-flight pass for a bounded wait, then start again — the watchdog's
        /// reaction to a pass that has stopped answering. The event log records the cause.
        /// </summary>
        internal void RestartAfterStall(string reason)
        {
            StopCore("stalled");
            // Wait briefly, without ever blocking forever: a stalled pass must not be able to wedge the cure too.
            var unwound = false;
            for (var waitStep = 0; waitStep < 40; waitStep++)
                if (Volatile.Read(ref mPollInFlight) == 0) { unwound = true; break; } else Thread.Sleep(50);
            // A wedged pass never clears the flag, and a restart at the cost of that one pass is
            // still the right cure.
            if (!unwound)
                Interlocked.Exchange(ref mPollInFlight, 0);
            RecordStageAsync("heyex-watch-restarted", "reason=" + reason + " unwound=" + unwound);
            Start();
        }

        public void Stop()
        {
            StopCore("stopped");
        }

        void StopCore(string state)
        {
            CancellationTokenSource cts;
            lock (mTimerLock)
            {
                mRunGeneration++;
                if (mTimer != null)
                {
                    mTimer.Cancel();
                    mTimer = null;
                }
                cts = mRunCts;
                mRunCts = null;
            }
            if (cts != null)
            {
                try { cts.Cancel(); }
                catch { }
            }
            SetHealthState(state);
        }

        bool IsRunActive(int generation)
        {
            lock (mTimerLock)
                return mTimer != null && generation == mRunGeneration;
        }

        static string ReadStoredLedgerStoreKind()
        {
            try
            {
                object v; return App.mAppSettings.Values.TryGetValue(LedgerStoreKindSetting, out v) && v != null ? v.ToString() : null;
            }
            catch { return null; }
        }

        void ReportPollTelemetry(int generation, long passMs, bool failed, PollTelemetrySample sample, HeyexCardCounts countedThisPoll)
        {
            try
            {
                lock (mTimerLock)
                {
                    if (mTimer == null || generation != mRunGeneration) return;
                    long now = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                    if (!IntakeHeartbeat.TryBegin(ref mLastPollTelemetryUtcTicks, now, false)) return;
                    string state;
                    lock (mStateLock) state = mCurrentHealthState;
                    var properties = IntakeHeartbeat.CreateProperties("heyex", state, "database-index", failed || System.Array.IndexOf(FailureStates, state) >= 0);
                    properties["dbReadScope"] = mCurrentLayout != null && mCurrentLayout.Kind == HeyexStoreKind.ImagePool
                        ? "imagepool" : "hr.mdb";
                    properties["historyHeldForUploads"] = mHistoryBacklogGate.IsHeld ? "true" : "false";
                    var metrics = IntakeHeartbeat.CreateMetrics(passMs, -1, IngestedCount, ParkedCount, -1);
                    if (sample.DbReadMs >= 0L)
                        metrics["dbReadMs"] = sample.DbReadMs;
                    metrics["rows"] = sample.Rows;
                    metrics["twinSkipped"] = Interlocked.Exchange(ref mTwinSkippedSincePoll, 0L);
                    metrics["twinSkippedTotal"] = TwinSkippedCount;
                    metrics["workingHistoryBacklog"] = CaptureMgr.WorkingHistoryBacklog;
                    metrics["owed"] = OwedCount;
                    metrics["owedEventsSuppressed"] = mOwedEventLimiter.Suppressed;
                    metrics["cloudDuplicateConsumed"] = Interlocked.Exchange(ref mCloudDuplicateConsumedSincePoll, 0L);
                    metrics["cloudDuplicateNoFreeMatch"] = Interlocked.Exchange(ref mCloudDuplicateNoFreeMatchSincePoll, 0L);
                    var card = countedThisPoll ?? RefreshCardCounts();
                    HeyexWalkProgress w = card == null ? null : card.Walk;
                    metrics["scansTotal"] = w == null ? -1 : w.Total;
                    metrics["scansDecided"] = w == null ? -1 : w.Decided;
                    metrics["scansConverted"] = w == null ? -1 : w.Converted;
                    metrics["scansSkipped"] = w == null ? -1 : w.Skipped;
                    metrics["scansOwed"] = w == null ? -1 : w.Owed;
                    metrics["scansHistoryLeft"] = w == null ? -1 : w.HistoryLeft;
                    metrics["scansIrPhotosLeft"] = w == null ? -1 : w.IrPhotosLeft;
                    metrics["scansIrPhotosHistoryLeft"] = w == null ? -1 : w.IrPhotosHistoryLeft;
                    metrics["patientsTotal"] = w == null ? -1 : w.Patients;
                    metrics["patientsIn"] = w == null ? -1 : w.PatientsIn;
                    string activeStore = CurrentStoreKind();
                    properties["historyListed"] = w == null ? "Unknown"
                        : activeStore == "heyex1" ? "True"
                            : activeStore == "imagepool" ? (ImagePoolHistoryListed ? "True" : "False")
                            : "Unknown";
                    properties["historyMode"] = ParseBackfillMode(App.aHeyexBackfillMode) == HeyexBackfillMode.NewOnly ? "new-only"
                        : DiskSpaceGuard.HistoryPaused ? "paused-low-disk"
                        : ScheduledUpdateService.HistoryYieldsForUpdate ? "paused-for-update"
                        : "all";
                    foreach (var mm in App.ReadMemoryMetrics(null))
                        metrics[mm.Key] = mm.Value;
                    App.LogTelemetry("HeyexPoll", null, properties, metrics);
                    EmitTransferSnapshotIfRunning(card);
                }
            }
            catch { }
        }

        /// <summary>
        /// What the operator actually chose, independent of what the store list visibly did that session.
        /// </summary>
        static bool WholeHistoryChosen
        {
            get { return ParseBackfillMode(App.aHeyexBackfillMode) == HeyexBackfillMode.All; }
        }

        void TrackTransfer(HeyexCardCounts counts)
        {
            try
            {
                HeyexRootLayout layout = mCurrentLayout;
                long now = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                // Switching TO new-only mid-transfer must stop the flow before any early exit below.
                if (!WholeHistoryChosen) { mTransfer.NoteOff(now); return; }
                if (counts == null || counts.Walk == null || layout == null || layout.Granted == null) return;
                string scopeRoot = layout.Granted.Path;
                string scopeStore = counts.IsImagePool ? "imagepool" : "heyex1";
                string scope = HistoryTransferTracker.ScopeOf("all", scopeRoot, scopeStore);
                if (!mTransfer.WouldStart(scope) && !mTransfer.IsRunning)
                {
                    // A completed transfer still gets its shelf record refreshed when that is due.
                    if (mTransfer.CompletedUtcTicks > 0 && HistoryTransferHost.ShelfRefreshDue("Heyex", now))
                        EmitTransfer("complete", counts, mTransfer.CompletedUtcTicks, now, shelfOnly: true);
                    return;
                }
                int imports = counts.Walk.Converted;
                var step = mTransfer.Observe(scope, imports, 0, LORVIDEX.Core.Heidelberg.HeyexTransferRecord.IsSettled(counts.Walk, counts.HistoryListed && (counts.PoolFoldersGivenUp == 0)), now);
                if (step == HistoryTransferTracker.Step.Started) EmitTransfer("started", counts, 0, now);
                else if (step == HistoryTransferTracker.Step.Completed) EmitTransfer("complete", counts, now, now);
            }
            catch (Exception ex) { RecordStageAsync("heyex-transfer-record-failed", ex.GetType().Name); }
        }

        /// <summary>Share the tracker's current pass result while a whole-history transfer is running.</summary>
        void EmitTransferSnapshotIfRunning(HeyexCardCounts counts)
        {
            try
            {
                if (counts != null && counts.Walk != null && mTransfer.IsRunning && WholeHistoryChosen)
                    EmitTransfer("snapshot", counts, 0, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
            }
            catch (Exception ex) { RecordStageAsync("heyex-transfer-record-failed", ex.GetType().Name); }
        }

        /// <param name="shelfOnly">Shelve the record only; write no telemetry and no stage line.</param>
        void EmitTransfer(string state, HeyexCardCounts counts, long endedUtcTicks, long nowUtcTicks, bool shelfOnly = false)
        {
            var record = LORVIDEX.Core.Heidelberg.HeyexTransferRecord.Build(counts.Walk, counts.IndexedSeries, counts.PoolObjectsGivenUp, counts.Sizes);
            if (record.Listed == 0 && string.Equals(state, "snapshot", StringComparison.Ordinal)) return; // no scan library pass yet this process
            record.State = state;
            record.Window = "all";
            record.Order = HistoryTransferHost.OrderWord;
            record.Source = counts.IsImagePool ? "ImagePool" : "hr.mdb";
            record.Adopted = mTransfer.Adopted;
            record.StartedUtcTicks = mTransfer.StartedUtcTicks;
            record.EndedUtcTicks = endedUtcTicks;
            record.NowUtcTicks = nowUtcTicks;
            record.CameAtStart = mTransfer.CameAtStart;
            HistoryTransferHost.Shelve(record);
            if (shelfOnly) return;
            App.LogTelemetry(record.EventName, null, record.ToProperties(), record.ToMetrics());
            if (record.IsSentOnce) App.SendTelemetrySoon();
            RecordStageAsync("heyex-transfer", record.ToStageDetail());
        }
    }
}
