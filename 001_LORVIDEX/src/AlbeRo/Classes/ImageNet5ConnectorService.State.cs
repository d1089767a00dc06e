/*
 * Holds the state of a singleton connector that polls a vendor SQL database locally, with a photo
 * lane and an OCT lane, and it starts and stops that polling. Constants name the ledger and
 * journal files, the persisted setting keys and the per-poll work limits. Counters and states are
 * written elsewhere and read here through Interlocked, Volatile or mStateLock. Start arms a
 * periodic ThreadPoolTimer under mTimerLock and bumps mRunGeneration, and StopCore bumps the
 * generation again and cancels the timer. IsRunActive and ReportPollTelemetry compare a captured
 * generation with the current one, so work from an earlier run can tell that it is stale.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using Windows.ApplicationModel.Core;
using Windows.Storage;
using Windows.System.Threading;
using Windows.UI.Core;
using LORVIDEX.Core.Connectors;
using LORVIDEX.Core.Diagnostics;
using LORVIDEX.Core.ImageNet5;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.OptosLocal;
using LORVIDEX.Core.Transfers;

namespace AlbeRo.Classes
{
    /// <summary>Passive local mode: poll the vendor SQL database.</summary>
    public sealed partial class ImageNet5ConnectorService
    {
        /// <summary>
        /// Each tab-separated ledger or journal file has a companion name ending in .tmp, declared
        /// next to it.
        /// </summary>
        private const string PhotoLedgerFileName = "imagenet5-photo-ledger.tsv";
        private const string PhotoLedgerTempFileName = "imagenet5-photo-ledger.tmp";
        private const string OctLedgerFileName = "imagenet5-oct-ledger.tsv";
        private const string OctLedgerTempFileName = "imagenet5-oct-ledger.tmp";
        private const string HandoffFileName = "imagenet5-handoffs.tsv";
        private const string HandoffTempFileName = "imagenet5-handoffs.tmp";
        /// <summary>
        /// Header line of the handoff journal: the journal name and the field value 1, separated by
        /// a tab.
        /// </summary>
        private const string HandoffJournalHeader = "IMAGENET5_HANDOFFS\t1";
        private const string OwedFileName = "imagenet5-owed.tsv";
        private const string OwedTempFileName = "imagenet5-owed.tmp";
        /// <summary>
        /// Lane tags for entries in the owed list; OwedConnector is also passed as the connector
        /// name in poll telemetry.
        /// </summary>
        private const string OwedPhotoLane = "photo";
        private const string OwedOctLane = "oct";
        private const string OwedConnector = "imagenet5";
        private const string SegmentationFolderName = "imagenet5-oct-seg";
        private const string OctStageOptSuffix = "-oct-opt.dcm";
        private const string OctStageOpSuffix = "-oct-op.dcm";
        /// <summary>Per-process latch for the staging-leftover sweep.</summary>
        private static int sStagingSwept;
        private const string WorkingNameMarker = "_-imagenet5-_";
        private const string StationName = "IA IMAGEnet";
        /// <summary>
        /// Keys for persisted settings, one parallel set per lane: live cursor, backfill cursor,
        /// end and top, walk, walk key and walk place.
        /// </summary>
        private const string PhotoCursorSetting = "imagenet5-photo-cursor";
        private const string PhotoBackfillCursorSetting = "imagenet5-photo-backfill-cursor";
        private const string PhotoBackfillEndSetting = "imagenet5-photo-backfill-end";
        private const string PhotoBackfillTopSetting = "imagenet5-photo-backfill-top";
        private const string OctCursorSetting = "imagenet5-oct-cursor";
        private const string OctBackfillCursorSetting = "imagenet5-oct-backfill-cursor";
        private const string OctBackfillEndSetting = "imagenet5-oct-backfill-end";
        private const string OctBackfillTopSetting = "imagenet5-oct-backfill-top";
        private const string PhotoWalkSetting = "imagenet5-photo-walk";
        private const string PhotoWalkKeySetting = "imagenet5-photo-walk-key";
        private const string OctWalkSetting = "imagenet5-oct-walk";
        private const string OctWalkKeySetting = "imagenet5-oct-walk-key";
        private const string PhotoWalkPlaceSetting = "imagenet5-photo-walk-place";
        private const string OctWalkPlaceSetting = "imagenet5-oct-walk-place";
        private const string FingerprintSetting = "imagenet5-db-fingerprint";
        private const string BackfillWindowSetting = "imagenet5-backfill-window-applied";
        private const string OctArchiveAppliedSetting = "imagenet5-oct-archive-applied";
        private const string PhotoTypesAppliedSetting = "imagenet5-photo-types-applied";
        private const string OctWalkStartedSetting = "imagenet5-oct-walk-started-utc";
        private const string PhotoWalkStartedSetting = "imagenet5-photo-walk-started-utc";
        private const string WatchingSinceSetting = "imagenet5-watching-since-utc";
        /// <summary>
        /// Rows per database page: 200 for photos and 50 for OCT, which is the smaller page.
        /// </summary>
        private const int PhotoPageSize = 200;
        private const int OctPageSize = 50;
        /// <summary>
        /// Caps on copies and conversions in one poll, kept separate for live work and backfill
        /// work in each lane.
        /// </summary>
        private const int MaxLivePhotoCopiesPerPoll = 4;
        private const int MaxBackfillPhotoCopiesPerPoll = 2;
        private const int MaxLiveOctConversionsPerPoll = 1;
        private const int MaxBackfillOctConversionsPerPoll = 3;
        private const int MaxBackfillPagesPerTick = 10;
        private const int TodayRowsPageSize = 20;
        private const int MaxTodayRowFailedLooks = 3;
        private const int MaxOwedPhotoRetriesPerPoll = 4;
        private const int MaxOwedOctRetriesPerPoll = 1;
        /// <summary>
        /// 512 * 1024 * 1024 = 536,870,912 bytes, which still fits in an int.
        /// </summary>
        private const int MaxOctFileBytes = 512 * 1024 * 1024;

        /// <summary>
        /// Start, StopCore, IsRunning, IsRunActive and ReportPollTelemetry read or write this under
        /// mTimerLock; IsArmed reads it with Volatile.Read and no lock.
        /// </summary>
        private ThreadPoolTimer mTimer;
        private readonly object mTimerLock = new object();
        /// <summary>
        /// Guards the health and OCT lane state strings, the last poll time and the diagnostics
        /// snapshot, as the properties below read them.
        /// </summary>
        private readonly object mStateLock = new object();
        /// <summary>
        /// Integer flag; RestartAfterStall resets it to 0 after the stalled run is stopped.
        /// </summary>
        private int mPollInFlight;
        private int mActivePollGeneration;
        /// <summary>
        /// Incremented by every Start that arms the timer and by every StopCore. For example, Start
        /// gives 1, Stop gives 2 and Start gives 3, so a pass that captured 1 fails IsRunActive and
        /// sends no telemetry.
        /// </summary>
        private int mRunGeneration;
        /// <summary>
        /// Passed by ref to IntakeHeartbeat.TryBegin as the throttle stamp for poll telemetry.
        /// </summary>
        private long mLastPollTelemetryUtcTicks;

        private bool mOwedDirty;
        private ConnectorOwedList mOwed;
        private bool mOwedLoaded;
        private long mWatchingSinceUtcTicks;
        /// <summary>
        /// Backed by the int mOctArchiveColumns; any non-zero value reads as true.
        /// </summary>
        public bool OctArchiveColumns
        {
            get { return Volatile.Read(ref mOctArchiveColumns) != 0; }
        }

        private long mNextDatabaseAttemptUtcTicks;
        private long mLastDiagnosticsRefreshUtcTicks;
        private ImageNet5DatabaseDiagnostics mDiagnostics;
        private string mFingerprint;
        private ImageNet5Cursor mHealthMaxCursor;
        private string mAppliedTargetLabel;
        private OptosLocalScanPolicy mPhotoScanPolicy = new OptosLocalScanPolicy();
        private OptosLocalScanPolicy mOctScanPolicy = new OptosLocalScanPolicy();
        /// <summary>
        /// Keys are compared case-insensitively, as are the keys of the handoff reservations, root
        /// handles and unknown-procedure set below.
        /// </summary>
        private readonly Dictionary<string, OptosLocalScanPolicy> mOwedSettlePolicies =
            new Dictionary<string, OptosLocalScanPolicy>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Starts at 1, and every Start sets it back to 1.
        /// </summary>
        private int mOwedRetryAllRequested = 1;
        private OptosLocalDbRefreshPolicy mDbRefreshPolicy = new OptosLocalDbRefreshPolicy();
        private readonly Dictionary<string, DurableHandoffReservation> mHandoffReservations =
            new Dictionary<string, DurableHandoffReservation>(StringComparer.OrdinalIgnoreCase);

        private string mCurrentHealthState = "stopped";
        private string mOctLaneState = "stopped";
        private DateTimeOffset mLastPollUtc = DateTimeOffset.MinValue;
        /// <summary>
        /// Keyed by Guid, recording the first UTC time each OCT file was seen missing.
        /// </summary>
        private readonly Dictionary<Guid, DateTime> mOctFileMissingFirstSeenUtc = new Dictionary<Guid, DateTime>();

        private readonly Dictionary<string, RootHandle> mRootHandles =
            new Dictionary<string, RootHandle>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> mReportedUnknownProcedures =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private OptosLocalSeenLedger mPhotoLedger;
        private bool mPhotoLedgerLoaded;
        private OptosLocalSeenLedger mOctLedger;
        private bool mOctLedgerLoaded;
        private bool mHandoffReservationsLoaded;

        private LaneCursors mPhotoCursors;
        private LaneCursors mOctCursors;
        private LaneWalk mPhotoWalk;
        private LaneWalk mOctWalk;
        /// <summary>
        /// Both walk places are parsed from saved settings when the single instance is constructed,
        /// before any Start.
        /// </summary>
        private HistoryWalkPlace mPhotoPlace = HistoryWalkPlace.Parse(ReadSetting(PhotoWalkPlaceSetting));
        private HistoryWalkPlace mOctPlace = HistoryWalkPlace.Parse(ReadSetting(OctWalkPlaceSetting));
        private TodayRows mPhotoTodayRows;
        private TodayRows mOctTodayRows;
        private long mPhotoTodayFirstCount;
        private long mOctTodayFirstCount;
        private long mPhotoTodayRetryUtcTicks;
        private long mOctTodayRetryUtcTicks;
        private long mNextPhotoScreenListUtcTicks;
        private long mNextOctScreenListUtcTicks;
        private string mLastFailureStage;

        private long mIngestedCount;
        private long mParkedCount;
        private long mErrorCount;
        private long mSkippedCount;
        private long mSkippedOctFundusCount;
        private long mPhotoSkippedTypeCount;
        private long mPhotoSkippedSavedCount;
        private long mPhotoDecodeFailedCount;
        private long mPhotoFileMissingCount;
        private long mOctConvertedCount;
        private long mOctFramesCount;
        private long mOctBytesCount;
        private long mOctSkippedMissingFile;
        private long mOctSkippedNoRoot;
        private long mOctArchivedNoFolder;
        private long mOctArchiveFileMissing;
        private long mOctArchivedConverted;
        private long mOctSkippedWindow;
        private long mPhotoSkippedWindow;
        private int mOctArchiveColumns;
        private int mOctCatchUpRestartRequested;
        private RootHandle mOctArchiveRoot;
        private long mHistoryBacklogCapReadUtcTicks;
        private int mHistoryBacklogCapOverridden;
        private long mHistoryHeldPassRequestUtcTicks;
        private readonly HistoryBacklogGate mHistoryBacklogGate = new HistoryBacklogGate();
        /// <summary>
        /// Starts at 200 before any cap is read.
        /// </summary>
        private int mHistoryBacklogCapCache = 200;
        private const string HistoryBacklogCapOverrideFileName = "history-backlog-cap.txt";
        private int mOctArchiveLastReadable;
        private long mOctDecodeFailed;
        private long mOctIdentityMismatchCount;
        private long mSegmentationExtractedCount;
        private long mLastLiveIngestUtcTicks;
        private long mLastBackfillItemUtcTicks;
        private long mLastOctBackfillItemUtcTicks;
        private int mOwedPhotoCount;
        private int mOwedOctCount;
        private long mWatchdogStartedUtcTicks;

        private const string OutcomesFileName = "imagenet5-outcomes.tsv";
        private const string OutcomesTempFileName = "imagenet5-outcomes.tmp";
        private const string OutcomesHeader = "# imagenet5-outcomes v1";
        private bool mOutcomesLoaded;
        private bool mOutcomesDirty;
        private long mLastOutcomesPersistUtcTicks;
        private int mOutcomesPersistInFlight;
        private TransferOutcomeLedger mOutcomesLoadedFromFile;
        private const string UploadSizesFileName = "imagenet5-upload-sizes.tsv";
        private const string UploadSizesTempFileName = "imagenet5-upload-sizes.tmp";
        private bool mUploadSizesLoaded;
        private bool mUploadSizesDirty;
        private long mLastUploadSizesPersistUtcTicks;
        private int mUploadSizesIoInFlight;

        /// <summary>
        /// Sentinel generation value, set apart from the run counter, which starts at zero and
        /// counts up.
        /// </summary>
        private const int ManualGeneration = int.MinValue;

        private readonly object mUploadSizesLock = new object();
        private ImageNet5UploadSizes mUploadSizes = new ImageNet5UploadSizes();

        private TransferOutcomeLedger mOutcomes = new TransferOutcomeLedger(OutcomesHeader);

        /// <summary>
        /// Keys are compared ordinally, so stage names that differ only in case stay separate.
        /// </summary>
        private readonly Dictionary<string, long> mLastStageUtcTicks = new Dictionary<string, long>(StringComparer.Ordinal);

        /// <summary>
        /// One transfer tracker per lane; only the oct flag tells them apart.
        /// </summary>
        private readonly LaneTransfer mPhotoTransfer = new LaneTransfer(oct: false);
        private readonly LaneTransfer mOctTransfer = new LaneTransfer(oct: true);
        private readonly List<ImageNet5ActivityEntry> mActivity = new List<ImageNet5ActivityEntry>();
        private readonly Dictionary<string, CloudPatientFacts> mCloudCache =
            new Dictionary<string, CloudPatientFacts>(StringComparer.Ordinal);

        /// <summary>
        /// Private, so callers reach the one instance through Instance.
        /// </summary>
        private ImageNet5ConnectorService() { }

        public static ImageNet5ConnectorService Instance { get { return sInstance.Value; } }
        /// <summary>
        /// IsRunning and IsArmed both mean that a timer is set; IsRunning takes mTimerLock and
        /// IsArmed does not.
        /// </summary>
        public bool IsRunning { get { lock (mTimerLock) { return mTimer != null; } } }
        public bool IsArmed { get { return Volatile.Read(ref mTimer) != null; } }
        public string CurrentHealthState { get { lock (mStateLock) { return mCurrentHealthState; } } }
        public string OctLaneState { get { lock (mStateLock) { return mOctLaneState; } } }
        public DateTimeOffset LastPollUtc { get { lock (mStateLock) { return mLastPollUtc; } } }
        public ImageNet5DatabaseDiagnostics CurrentDatabaseDiagnostics { get { lock (mStateLock) { return mDiagnostics; } } }
        /// <summary>
        /// 64-bit counters are read with Interlocked.Read so that a 32-bit process never sees a
        /// half-written value.
        /// </summary>
        public long IngestedCount { get { return Interlocked.Read(ref mIngestedCount); } }
        public long ParkedCount { get { return Interlocked.Read(ref mParkedCount); } }
        public long ErrorCount { get { return Interlocked.Read(ref mErrorCount); } }
        public long SkippedCount { get { return Interlocked.Read(ref mSkippedCount); } }
        public long SkippedOctFundusCount { get { return Interlocked.Read(ref mSkippedOctFundusCount); } }
        public long PhotoSkippedTypeCount { get { return Interlocked.Read(ref mPhotoSkippedTypeCount); } }
        public long PhotoSkippedSavedCount { get { return Interlocked.Read(ref mPhotoSkippedSavedCount); } }
        public long PhotoDecodeFailedCount { get { return Interlocked.Read(ref mPhotoDecodeFailedCount); } }
        public long PhotoFileMissingCount { get { return Interlocked.Read(ref mPhotoFileMissingCount); } }
        public long OctConvertedCount { get { return Interlocked.Read(ref mOctConvertedCount); } }
        public long OctFramesCount { get { return Interlocked.Read(ref mOctFramesCount); } }
        public long OctBytesCount { get { return Interlocked.Read(ref mOctBytesCount); } }
        public long OctSkippedMissingFile { get { return Interlocked.Read(ref mOctSkippedMissingFile); } }
        public long OctSkippedNoRoot { get { return Interlocked.Read(ref mOctSkippedNoRoot); } }
        public long OctArchivedNoFolderCount { get { return Interlocked.Read(ref mOctArchivedNoFolder); } }
        public long OctArchiveFileMissingCount { get { return Interlocked.Read(ref mOctArchiveFileMissing); } }
        public long OctArchivedConvertedCount { get { return Interlocked.Read(ref mOctArchivedConverted); } }
        public long OctSkippedWindowCount { get { return Interlocked.Read(ref mOctSkippedWindow); } }
        public long PhotoSkippedWindowCount { get { return Interlocked.Read(ref mPhotoSkippedWindow); } }
        /// <summary>
        /// The owed counts are ints, so Volatile.Read is enough.
        /// </summary>
        public int OwedPhotoCount { get { return Volatile.Read(ref mOwedPhotoCount); } }
        public int OwedOctCount { get { return Volatile.Read(ref mOwedOctCount); } }

        /// <summary>Null while no archive folder is configured or it has not been checked yet.</summary>
        public bool? OctArchiveFolderReadable
        {
            // Returns true when the root handle exists and has a Folder, and false when the handle
            // exists without one. It returns null when the folder setting is blank or no handle is
            // set yet.
            get
            {
                if (string.IsNullOrWhiteSpace(App.aImageNet5OctArchiveFolder))
                    return null;
                var root = Volatile.Read(ref mOctArchiveRoot);
                if (root != null)
                    return root.Folder != null;
                return null;
            }
        }

        public string OctArchiveFolderState
        {
            // Turns OctArchiveFolderReadable into text: "none" for a blank setting, "unchecked"
            // for null, and "readable" or "unreadable" otherwise.
            get
            {
                if (string.IsNullOrWhiteSpace(App.aImageNet5OctArchiveFolder))
                    return "none";
                var readable = OctArchiveFolderReadable;
                if (!readable.HasValue)
                    return "unchecked";
                return readable.Value ? "readable" : "unreadable";
            }
        }

        /// <summary>
        /// Reports false while the cursors are still null, and reports true only after they load
        /// and show BackfillDone.
        /// </summary>
        public bool PhotoHistoryDone { get { var c = Volatile.Read(ref mPhotoCursors); return c != null && c.BackfillDone; } }
        public bool OctHistoryDone { get { var c = Volatile.Read(ref mOctCursors); return c != null && c.BackfillDone; } }
        public HistoryWalkPlace PhotoWalkPlace { get { return Volatile.Read(ref mPhotoPlace); } }
        public HistoryWalkPlace OctWalkPlace { get { return Volatile.Read(ref mOctPlace); } }
        /// <summary>
        /// Totals and positions come from the current walk place of each lane.
        /// </summary>
        public int OctWalkTotal { get { return OctWalkPlace.Total; } }
        public int OctWalkPosition { get { return OctWalkPlace.Checked; } }
        public int PhotoWalkTotal { get { return PhotoWalkPlace.Total; } }
        public int PhotoWalkPosition { get { return PhotoWalkPlace.Checked; } }
        public long OctDecodeFailed { get { return Interlocked.Read(ref mOctDecodeFailed); } }
        public long OctIdentityMismatchCount { get { return Interlocked.Read(ref mOctIdentityMismatchCount); } }
        public long SegmentationExtractedCount { get { return Interlocked.Read(ref mSegmentationExtractedCount); } }
        /// <summary>
        /// Uses the machine's local zone id as the clinic zone.
        /// </summary>
        public string ClinicTimeZoneId { get { return TimeZoneInfo.Local.Id; } }

        /// <summary>The machine's current UTC offset.</summary>
        public TimeSpan ClinicTimeZoneOffset { get { return DateTimeOffset.Now.Offset; } }

        /// <summary>True when either lane should poll. The two switches are independent.
        /// </summary>
        private static bool AnyLaneEnabled { get { return App.aImageNet5ConnectorEnabled || App.aImageNet5OctEnabled; } }

        /// <summary>Maps the settings vocabulary onto the window value-object. Anything unrecognized
        /// degrades to Today.</summary>
        internal static OptosLocalBackfillWindow ParseBackfillWindow(string value)
        {
            // Null becomes empty, and the value is trimmed and lower-cased before matching. For
            // example, "  7D " becomes "7d" and maps to TrailingDays(7), while "today" and null
            // both fall to the default.
            switch ((value ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "off": return OptosLocalBackfillWindow.Off;
                case "7d": return OptosLocalBackfillWindow.TrailingDays(7);
                case "30d": return OptosLocalBackfillWindow.TrailingDays(30);
                case "all": return OptosLocalBackfillWindow.AllHistory;
                default: return OptosLocalBackfillWindow.Today;
            }
        }

        /// <summary>
        /// Uses the same vocabulary as ParseBackfillWindow but returns the label as text. For
        /// example, "ALL" gives "all" and "weekly" gives "today".
        /// </summary>
        private static string NormalizeWindowLabel(string value)
        {
            var key = (value ?? string.Empty).Trim().ToLowerInvariant();
            return key == "off" || key == "7d" || key == "30d" || key == "all" ? key : "today";
        }
        public void Start()
        {
            // Neither lane enabled gives "disabled"; an enabled lane without authentication gives
            // "stopped". In both cases no timer is armed.
            if (!AnyLaneEnabled || !StorageMgr.CheckIfAuthenticated())
            {
                SetHealthState(AnyLaneEnabled ? "stopped" : "disabled");
                return;
            }
            lock (mTimerLock)
            {
                // An armed timer makes a repeated Start return here, with no generation bump, no
                // stage record and no sweep.
                if (mTimer != null)
                    return;
                // The generation is bumped before the timer is armed, so the new run's passes see
                // the new value.
                mRunGeneration++;
                // LastActivityUtc reads this stamp as the start of the run.
                Volatile.Write(ref mWatchdogStartedUtcTicks, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                Interlocked.Exchange(ref mOwedRetryAllRequested, 1);
                SetHealthState("starting");
                mTimer = ThreadPoolTimer.CreatePeriodicTimer(
                    OnTimerElapsed, PollInterval);
            }
            // The stage is recorded after mTimerLock is released.
            RecordStageAsync(
                "imagenet5-watch-started",
                "IMAGEnet 5 connector timer started; the vendor database and storage remain read-only." +
                    " photoLane=" + App.aImageNet5ConnectorEnabled +
                    " octLane=" + App.aImageNet5OctEnabled);
            // Interlocked.Exchange lets only the first Start in the process see 0 and run the
            // sweep; later starts, including restarts after a stall, skip it.
            if (Interlocked.Exchange(ref sStagingSwept, 1) == 0) { SweepStagingLeftoversAsync(); }
        }

        /// <summary>The later of the watchdog start and the last poll.</summary>
        public DateTimeOffset LastActivityUtc
        {
            get
            {
                // Zero ticks means no start was stamped, so it becomes MinValue. For example, a
                // start at 10:00 with no poll yet returns 10:00.
                long startedTicks = Volatile.Read(ref mWatchdogStartedUtcTicks);
                var started = startedTicks == 0 ? DateTimeOffset.MinValue : new DateTimeOffset(startedTicks, TimeSpan.Zero);
                var lastPoll = LastPollUtc;
                return lastPoll > started ? lastPoll : started;
            }
        }

        internal void RestartAfterStall(string reason)
        {
            // Cancels the timer and bumps the generation, so the stalled pass now fails
            // IsRunActive.
            StopCore("stalled");
            // Clears the in-flight flag after the stop, so the flag left by the stalled pass does
            // not carry into the run that Start arms.
            Interlocked.Exchange(ref mPollInFlight, 0);
            RecordStageAsync("imagenet5-watch-restarted", "reason=" + reason);
            // Start can return early if no lane is enabled or authentication fails; its "stopped"
            // or "disabled" then replaces "stalled".
            Start();
        }

        public void Stop()
        {
            StopCore("stopped");
        }

        private void StopCore(string state)
        {
            lock (mTimerLock)
            {
                // The generation is bumped even when no timer was set, so any captured generation
                // is stale after every stop.
                mRunGeneration++;
                if (mTimer != null)
                {
                    mTimer.Cancel();
                    mTimer = null;
                }
            }
            // Both states are set after mTimerLock is released, to the same text.
            SetHealthState(state);
            SetOctLaneState(state);
        }

        private bool IsRunActive(int generation)
        {
            lock (mTimerLock)
            {
                // True only while a timer is set and the caller's generation matches the current
                // run.
                return mTimer != null && generation == mRunGeneration;
            }
        }

        private void ReportPollTelemetry(int generation, long passMs, bool failed, PollTelemetrySample sample)
        {
            // Every exception is caught and dropped, so a failure in telemetry never reaches the
            // caller of this method.
            try
            {
                lock (mTimerLock)
                {
                    // Returns when the service is stopped, when the generation belongs to an
                    // earlier run, or when the heartbeat throttle refuses this sample.
                    if (mTimer == null || generation != mRunGeneration ||
                        !IntakeHeartbeat.TryBegin(ref mLastPollTelemetryUtcTicks, DateTimeOffset.UtcNow.UtcDateTime.Ticks, false))
                        return;

                    string healthState;
                    string octState;
                    // mStateLock is taken inside mTimerLock here, and both states are copied
                    // together so they come from one moment.
                    lock (mStateLock)
                    {
                        healthState = mCurrentHealthState;
                        octState = mOctLaneState;
                    }
                    // Marks the sample unhealthy when the pass failed or when either lane's state
                    // is listed in FailureStates.
                    bool unhealthy = failed ||
                        Array.IndexOf(FailureStates, healthState) >= 0 ||
                        Array.IndexOf(FailureStates, octState) >= 0;
                    var properties = IntakeHeartbeat.CreateProperties(OwedConnector, healthState, "sql-cursor", unhealthy);
                    properties["octState"] = octState ?? string.Empty;
                    properties["photoLane"] = App.aImageNet5ConnectorEnabled ? "on" : "off";
                    properties["octLane"] = App.aImageNet5OctEnabled ? "on" : "off";
                    properties["photoTypes"] = ReadSetting(PhotoTypesAppliedSetting) ?? string.Empty;
                    properties["dbReadScope"] = "cursor-pages";
                    properties["backfillOrder"] = BackfillNewestFirst ? "patient-newest" : "patient-oldest";
                    // Reports the trimmed, lower-cased setting with null shown as "today". It does
                    // not use NormalizeWindowLabel, so an unrecognised value appears as it was
                    // typed.
                    properties["backfillWindow"] = (App.aImageNet5BackfillWindow ?? "today").Trim().ToLowerInvariant();
                    properties["historyHeld"] = HistoryHeldForUploadsState ? "uploads" : "no";
                    properties["historyBacklogCapOverride"] = Volatile.Read(ref mHistoryBacklogCapOverridden) != 0 ? "true" : "false";

                    long photoIngested = IngestedCount;
                    long octConverted = OctConvertedCount;
                    // Items counts photo ingests plus OCT conversions, so 10 and 3 give 13.0. The
                    // arguments passed as -1d mark metrics with no value.
                    var metrics = IntakeHeartbeat.CreateMetrics(passMs, -1d, (double)photoIngested + octConverted, ParkedCount, -1d);
                    metrics["photoIngested"] = photoIngested;
                    metrics["octConverted"] = octConverted;
                    // A negative read time means no database read was timed in this pass, so the
                    // metric is left out.
                    if (sample.DbReadMs >= 0)
                        metrics["dbReadMs"] = sample.DbReadMs;
                    metrics["rows"] = sample.Rows;
                    AddTransferMetrics(metrics);

                    properties["archiveFolder"] = OctArchiveFolderState;
                    properties["archiveColumns"] = OctArchiveColumns ? "present" : "absent";
                    // Memory metrics are added last and overwrite any entry with the same key.
                    foreach (var metric in App.ReadMemoryMetrics(null))
                        metrics[metric.Key] = metric.Value;

                    App.LogTelemetry("ImageNetPoll", null, properties, metrics);
                }
            }
            catch
            {
            }
        }
    }
}
