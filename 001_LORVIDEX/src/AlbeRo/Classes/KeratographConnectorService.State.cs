using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Windows.Storage;
using Windows.System.Threading;
using LORVIDEX.Core.Oculus;
using LORVIDEX.Core.OptosLocal;
using LORVIDEX.Core.Transfers;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Watches the Keratograph's folder and database, read-only, and sends new exams.
    /// Kept on its own timer, with its own status and its own History lanes.
    /// </summary>
    public sealed partial class KeratographConnectorService
    {
        internal const string ConnectorName = "keratograph";
        internal const string LedgerHeader = "# keratograph-ledger v1";
        private const string LedgerFilePrefix = "keratograph-ledger.";
        private const string HandoffJournalHeader = "# keratograph-handoffs v1";
        private const string HandoffFilePrefix = "keratograph-handoffs.";
        private const string PictureStageSuffix = ".png";
        private const string WorkingNameMarker = "_-keratograph-native-_";

        // Set once the staging leftovers have been swept in this process.
        private static int sStagingSwept;

        /// <summary>A disk guard against a corrupt or hostile database file, not a site limit.</summary>
        private const long MaxDatabaseBytes = 256L * 1024L * 1024L;

        /// <summary>The largest EX file that is read.</summary>
        private const long MaxExamFileBytes = 96L * 1024L * 1024L;

        /// <summary>
        /// A cap on decoded exams handed to the comparer per poll. Any surplus rolls to
        /// the next poll.
        /// </summary>
        private const int MaxTodayPerTick = 3;

        /// <summary>A cap on exams actually touched (sent, attempted or noted) per pass.</summary>
        private const int MaxAttemptsPerPass = 8;

        /// <summary>Failures in a row before an exam waits the longer retry.</summary>
        private const int FailuresBeforeLongRetry = 3;

        // --- Poll machinery and lifecycle ---
        private readonly object mTimerLock = new object();
        private readonly object mStateLock = new object();
        private ThreadPoolTimer mTimer;
        private CancellationTokenSource mRunCts;

        /// <summary>0 idle: 1 a poll is running. Overlap protection.</summary>
        private int mPollInFlight;

        /// <summary>Owner of the running poll; cleared when a stalled poll is abandoned.</summary>
        private int mPollOwnerGeneration;

        /// <summary>Set by anything that failed in the current pass.</summary>
        private int mPassFailed;

        /// <summary>UTC ticks before which a pass may not report itself healthy.</summary>
        private long mFailureHoldUntilUtcTicks;

        /// <summary>The poll that owns mTransferPlan and its counters; 0 = none.</summary>
        private int mActivePollGeneration;

        /// <summary>Bumped by every start and stop; IsRunActive compares it.</summary>
        private int mRunGeneration;

        /// <summary>When the timer was last armed, UTC ticks.</summary>
        private long mWatchdogStartedUtcTicks;

        /// <summary>Poll telemetry throttle.</summary>
        private long mLastPollTelemetryUtcTicks;
        private long mLastPollUtcTicks;
        private long mLastLiveHandoffUtcTicks;
        private long mNextFolderAdoptUtcTicks;

        // --- Partition stamps ---
        private string mStateScope;
        private OptosLocalSeenLedger mLedger;
        private bool mLedgerDirty;
        private int mSkippedRows;

        // --- Exams read from the database ---
        private IReadOnlyList<KeratographExam> mExams = new KeratographExam[0];
        private string mExamsDatabasePath;
        private string mLayoutDatabasePath;
        private string mDatabaseFingerprint;
        private long mDbSizeBytes = -1;
        private long mDbLastWriteUtcTicks = -1;
        private long mDbReadUtcTicks;
        /// <summary>Earliest UTC tick of a database attempt, held back after a failure. Poll thread only.</summary>
        private long mNextDatabaseAttemptUtcTicks;

        private readonly Dictionary<string, ExamNote> mNotes = new Dictionary<string, ExamNote>(StringComparer.Ordinal);
        private readonly Dictionary<string, int> mFailuresInARow = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly HashSet<string> mMissingKeys = new HashSet<string>(StringComparer.Ordinal);
        private readonly KeratographExamFileSettle mSettle = new KeratographExamFileSettle();
        private readonly Dictionary<string, long> mLastStageUtcTicks = new Dictionary<string, long>(StringComparer.Ordinal);
        private HashSet<string> mArrivals = new HashSet<string>(StringComparer.Ordinal);
        private HashSet<string> mSentPictureShas = new HashSet<string>(StringComparer.Ordinal);
        private Dictionary<string, KeratographHeldInScopeRow> mHeldInScope;
        private OptosLocalSeenLedger mHeldInScopeLedger;
        private HashSet<string> mKnownKeys;
        private string mKnownDatabasePath;
        private bool mKnownLoaded;
        private long mKnownPersistedUtcTicks;
        private const string KnownFilePrefix = "keratograph-known.";
        private const string ExamSizesFilePrefix = "keratograph-exam-sizes.";
        private const string ExamFilePattern = "EX*.CPR";
        private KeratographExamSizes mExamSizes;
        private bool mExamSizesLoaded;
        private bool mExamSizesDirty;
        private int mExamsVersion;
        private int mStartupDatabaseIndex = -1;
        private string mDatabasePathShown;
        private DateTime? mLastExamLocal;

        private string mPrintoutRefusal;
        private string mPrintoutReadProblem;
        private volatile string mPrintoutFolderState = null;

        private readonly Dictionary<string, string> mOwedSentVia = new Dictionary<string, string>(StringComparer.Ordinal);
        private IReadOnlyList<KeratographExamEvaluation> mLastEvaluations = new KeratographExamEvaluation[0];
        private int mOtherDatabasesInUse;

        /// <summary>Not before this UTC tick: a picker invitation paces retries so a fumbled dialog can't spin one.</summary>
        private long mPrintoutFolderBackoffUntilUtcTicks;
        private long mPrintoutFolderBackoffTicks;
        private int mPrintoutFolderPicks;
        private string mLastStatTimeoutName;
        private long mLastStatTimeoutUtcTicks;
        private string mLastFailureStage;
        private string mRootPath;

        // --- Counters ---
        private long mSentExamCount;
        private long mSentPictureCount;
        private long mSamePictureCount;
        private long mErrorCount;
        private long mMissingExamCount;
        private long mNoPictureCount;
        private long mEyeNotSetCount;
        private long mPrintoutsSentCount;
        private int mPrintoutsHeldNow;

        /// <summary>The last settled state, readable before or without arming.</summary>
        private string mCurrentHealthState = "stopped";
        private KeratographPlanCounts mLastPlan = KeratographPlanCounts.Empty;

        /// <summary>
        /// Settings keys and format for the catch-up point, kept per state scope and
        /// rewritten only as it advances.
        /// </summary>
        private const string CaughtUpAtSetting = "keratographcaughtupat";
        private const string CaughtUpDatabaseSetting = "keratographcaughtupdb";
        private const string CaughtUpFormat = "yyyy-MM-ddTHH:mm:ss";
        private string mCatchUpScope;
        private DateTime? mCaughtUpAtLocal;
        private string mCaughtUpDatabasePath;
        private DateTime mCatchUpPersistedLocal = DateTime.MinValue;
        private DateTime? mPassCatchUpLocal;

        private const string OwedConnector = "keratograph";
        private const string OwedLane = "exam";

        /// <summary>Screen identities already sent, by name.</summary>
        private readonly Dictionary<string, string> mScreenIdentities = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, long> mSentScreenFiles = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private const int MaxScreensListed = 200;
        private const int MaxNearMissesListed = 20;
        private int mScreensOverCap;
        private int mScreensListed;

        // --- Printouts ---
        private const string PrintoutStageSuffix = ".pdf";
        private const int MaxHeldPrintoutChecksPerListing = 3;
        private const long MaxPrintoutBytes = 64L * 1024L * 1024L;
        private const int MaxPrintoutsListed = 500;
        private const int MaxPrintoutsPerPass = 3;
        private const int MaxPrintoutsJudgedPerPass = 50;
        private const int MaxPrintoutScopeStatsPerPass = 20;
        private const int SortedRetryAfter = 40;
        private readonly Dictionary<string, PrintoutLook> mPrintouts = new Dictionary<string, PrintoutLook>(StringComparer.OrdinalIgnoreCase);
        private int mPrintoutListExamsVersion = -1;
        private int mPrintoutsInFolder = -1;
        private int mPrintoutJudgedExamsVersion = -1;
        private int mPrintoutJudgedLateRows = -1;
        private readonly HistoryTransferTracker mPrintoutTransfer = HistoryTransferHost.NewTracker("keratograph-transfer-printout");
        private readonly FolderListing mPrintoutListing = new FolderListing();
        private string mPrintoutWindowSeen;
        private StorageFolder mPrintoutFolder;
        private string mPrintoutFolderPath;
        private string mPrintoutRefusedPath;
        private bool mPrintoutsListedOnce;
        private long mNextPrintoutListUtcTicks;
        private long mLastGoodPrintoutListUtcTicks;
        private HashSet<string> mPrintoutNamesListed;
        private string mPrintoutJudgedWindow;
        private int mPrintoutFileCalls;
        private int mPrintoutScopeStats;
        private HashSet<string> mPrintoutFirstNames;
        private DateTime? mPrintoutFirstPointLocal;

        internal const string AutosaveOffSentence = "Autosave is off, so nothing is sent. Turn it on in Options > Auto-Save patients and images.";

        private readonly HistoryTransferTracker mTransfer = HistoryTransferHost.NewTracker("keratograph-transfer-exam");
        private KeratographTransferPlan mTransferPlan;
        private long mLastNewMissingUtcTicks;
        private readonly Dictionary<string, ExportLook> mExports = new Dictionary<string, ExportLook>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, PendingMap> mMaps = new Dictionary<string, PendingMap>(StringComparer.Ordinal);
        private int mExportListExamsVersion = -1;
        private readonly FolderListing mExportListing = new FolderListing();

        /// <summary>Handoffs the save lane has reserved and not yet finished, by name.</summary>
        private readonly Dictionary<string, DurableHandoffReservation> mHandoffReservations =
            new Dictionary<string, DurableHandoffReservation>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The local folder maps are kept in until their exam turns up.</summary>
        private const string StoredMapsFolder = "keratograph-maps";

        /// <summary>Export files listed per pass.</summary>
        private const int MaxExportsListed = 200;

        /// <summary>PNGs examined for exam-number matches per pass.</summary>
        private const int MaxExportReadsPerPass = 3;

        /// <summary>Maps that may be attached per pass.</summary>
        private const int MaxMapsPerPass = 3;

        /// <summary>Named maps remembered without a match before the oldest are let go.</summary>
        private const int MaxPendingMaps = 500;

        private StorageFolder mExportFolder;
        private string mExportFolderPath;
        private string mExportRefusedPath;
        private bool mExportsListedOnce;
        private long mNextExportListUtcTicks;
        private HashSet<string> mExportNamesListed;
        private HashSet<string> mExportFirstNames;
        private DateTime? mExportFirstPointLocal;
        private long mExportFolderBackoffUntilUtcTicks;
        private long mExportFolderBackoffTicks;
        private volatile string mExportFolderState = null;
        private string mExportRefusal;
        private string mExportReadProblem;
        private long mExportsSentCount;
        private long mLastExportSentUtcTicks;
        private int mMapsOverCap;

        // ---- lifecycle ------------------------------------------------------------

        private KeratographConnectorService()
        {
        }

        /// <summary>
        /// The one Keratograph connector, created on first use, whether or not it has been
        /// switched on or authenticated. <see cref="IsWanted" /> is the desired state.
        /// </summary>
        public static KeratographConnectorService Instance
        {
            get { return sInstance.Value; }
        }

        /// <summary>Whether <see cref="Instance" /> exists and its timer is armed; never creates it.</summary>
        public static bool IsRunningIfCreated
        {
            get { return sInstance.IsValueCreated && sInstance.Value.IsRunning; }
        }

        /// <summary>Whether <see cref="Instance" /> has been created.</summary>
        public static bool IsCreated
        {
            get { return sInstance.IsValueCreated; }
        }

        /// <summary>
        /// Whether the operator wants the Keratograph connector running right now.
        /// The answer is remembered for <see cref="LastWanted" />.
        /// </summary>
        public static bool IsWanted
        {
            get
            {
                var wanted = App.aKeratographConnectorEnabled;
                Volatile.Write(ref sLastWanted, wanted ? 1 : 0);
                return wanted;
            }
        }

        /// <summary>The operator's setting as last read, or null before any read; never creates the Instance.</summary>
        public static bool? LastWanted
        {
            get
            {
                var current = Volatile.Read(ref sLastWanted);
                return current < 0 ? null : current == 1;
            }
        }

        /// <summary>Whether this instance's timer is armed.</summary>
        public bool IsRunning { get { lock (mTimerLock) return mTimer != null; } }

        /// <summary>Volatile readout of whether the timer is armed; never takes the timer's lock.</summary>
        public bool IsArmed { get { return Volatile.Read(ref mTimer) != null; } }

        /// <summary>The last settled state, readable without arming.</summary>
        public string HealthState { get { lock (mStateLock) return mCurrentHealthState; } }

        /// <summary>The Keratograph's root path, whether or not the connector is running.</summary>
        public string RootPath { get { lock (mStateLock) return mRootPath; } }

        /// <summary>The outcome counts of the pass that set <see cref="HealthState"/>; empty before any pass.</summary>
        public KeratographPlanCounts LastPlan { get { lock (mStateLock) return mLastPlan; } }

        /// <summary>Other Keratograph databases in use right now, besides the one read.</summary>
        public int OtherDatabasesInUse { get { return Volatile.Read(ref mOtherDatabasesInUse); } }

        /// <summary>The open database's local path once a pass has reached it, else null.</summary>
        public string DatabasePathShown { get { lock (mStateLock) return mDatabasePathShown; } }

        /// <summary>The newest exam time seen, local; null until a pass has read one.</summary>
        public DateTime? LastExamLocal { get { lock (mStateLock) return mLastExamLocal; } }

        /// <summary>How the last healthy pass judged each row, newest first; empty before that pass or when it saw no rows.</summary>
        public IReadOnlyList<KeratographExamEvaluation> LastEvaluations { get { lock (mStateLock) return mLastEvaluations; } }

        /// <summary>Why the printout folder can't be read (null when it can, or before the first pass).</summary>
        public string PrintoutRefusal { get { lock (mStateLock) return mPrintoutRefusal ?? mPrintoutReadProblem; } }

        /// <summary>Printouts sent since launch, the session Sent log's count source.</summary>
        public long PrintoutsSentCount { get { return Interlocked.Read(ref mPrintoutsSentCount); } }

        /// <summary>The folder was just chosen: look now.</summary>
        public void PrintoutFolderChosen()
        {
            lock (mStateLock)
                mPrintoutReadProblem = null;
            Interlocked.Exchange(ref mNextPrintoutListUtcTicks, 0);
            Interlocked.Increment(ref mPrintoutFolderPicks);
            Interlocked.Exchange(ref mPrintoutFolderBackoffUntilUtcTicks, 0);
            Interlocked.Exchange(ref mPrintoutFolderBackoffTicks, 0);
        }

        /// <summary>How many held printouts the next poll would re-check (the status note's basis).</summary>
        public int PrintoutsHeldNow { get { return Volatile.Read(ref mPrintoutsHeldNow); } }

        /// <summary>Exam records completed this session.</summary>
        public long SentExamCount { get { return Interlocked.Read(ref mSentExamCount); } }
        /// <summary>Picture bytes sent this session (each eye counted).</summary>
        public long SentPictureCount { get { return Interlocked.Read(ref mSentPictureCount); } }
        /// <summary>Send failures since launch, the session log's source.</summary>
        public long ErrorCount { get { return Interlocked.Read(ref mErrorCount); } }
        /// <summary>Exams not found in the database.</summary>
        public long MissingExamCount { get { return Interlocked.Read(ref mMissingExamCount); } }
        /// <summary>When this instance last polled; MinValue before the first poll.</summary>
        public DateTimeOffset LastPollUtc
        {
            get
            {
                var ticks = Interlocked.Read(ref mLastPollUtcTicks);
                return ticks == 0 ? DateTimeOffset.MinValue : new DateTimeOffset(ticks, TimeSpan.Zero);
            }
        }

        /// <summary>The later of when this instance armed its timer and when it last polled.</summary>
        public DateTimeOffset LastActivityUtc
        {
            get
            {
                var armed = Volatile.Read(ref mWatchdogStartedUtcTicks);
                var armedUtc = armed == 0 ? DateTimeOffset.MinValue : new DateTimeOffset(armed, TimeSpan.Zero);
                var looked = LastPollUtc;
                return looked > armedUtc ? looked : armedUtc;
            }
        }

        /// <summary>
        /// This connector's reading of its backfill setting
        /// (see <see cref="OptosLocalConnectorService.ParseBackfillWindow" />).
        /// </summary>
        internal static OptosLocalBackfillWindow ParseBackfillWindow(string value)
        {
            return OptosLocalConnectorService.ParseBackfillWindow(value);
        }

        /// <summary>
        /// Arms the poll timer when the connector is switched on and signed in. Idempotent.
        /// </summary>
        public void Start()
        {
            if (!App.aKeratographConnectorEnabled || !StorageMgr.CheckIfAuthenticated())
            {
                SetHealthState(App.aKeratographConnectorEnabled ? "stopped" : "disabled");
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
            RecordStageAsync("keratograph-watch-started",
                "Keratograph connector timer started; the Keratograph's folder and database stay read-only. backfill="
                + App.aKeratographBackfillWindow + " newestFirst=" + App.aProcessNewestFirst.ToString());
            if (Interlocked.Exchange(ref sStagingSwept, 1) == 0)
                SweepStagingLeftoversAsync();
        }

        public void Stop()
        {
            StopCore("stopped");
        }

        internal void RestartAfterStall(string reason)
        {
            StopCore("stalled");
            var unwound = false;
            for (var attempt = 0; attempt < 40; attempt++)
            {
                if (Volatile.Read(ref mPollInFlight) == 0)
                {
                    unwound = true;
                    break;
                }
                Thread.Sleep(50);
            }
            if (!unwound)
            {
                Interlocked.Exchange(ref mPollOwnerGeneration, 0);
                Interlocked.Exchange(ref mPollInFlight, 0);
            }
            RecordStageAsync("keratograph-watch-restarted", "reason=" + reason + " unwound=" + unwound.ToString());
            Start();
        }

        private void StopCore(string state)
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
                try
                {
                    cts.Cancel();
                }
                catch
                {
                }
            }
            SetHealthState(state);
        }

        private bool IsRunActive(int generation)
        {
            lock (mTimerLock)
                return mTimer != null && generation == mRunGeneration;
        }

        private int WaitingInSaveLane()
        {
            return mHandoffReservations.Keys.Count(name =>
                ConnectorHandoffRegistry.Has(name) && !ConnectorHandoffRegistry.HasScopeMismatch(name));
        }

        private void EndPassHealthy(int generation)
        {
            if (IsRunActive(generation) && Volatile.Read(ref mPassFailed) == 0)
            {
                if (DateTimeOffset.UtcNow.UtcDateTime.Ticks >= Interlocked.Read(ref mFailureHoldUntilUtcTicks))
                    SetHealthState("watching");
            }
        }

        private bool IsBackingOff(string key, long nowUtcTicks)
        {
            ExamNote note;
            return mNotes.TryGetValue(key, out note) && nowUtcTicks < note.RetryAtUtcTicks;
        }

        private void Hold(string key, KeratographExamNoteKind kind, long untilUtcTicks)
        {
            mNotes[key] = new ExamNote(kind, untilUtcTicks);
        }

        private void HoldAfterFailure(string key, KeratographExamNoteKind kind)
        {
            int failures;
            mFailuresInARow.TryGetValue(key, out failures);
            failures++;
            mFailuresInARow[key] = failures;
            var wait = failures >= FailuresBeforeLongRetry ? RepeatedFailureRetry : FailedExamRetry;
            Hold(key, kind, DateTimeOffset.UtcNow.UtcDateTime.Ticks + wait.Ticks);
        }

        private void ClearNote(string key)
        {
            mFailuresInARow.Remove(key);
            if (mMissingKeys.Remove(key))
                Interlocked.Exchange(ref mMissingExamCount, mMissingKeys.Count);
            mNotes.Remove(key);
            mSettle.Forget(key);
        }

        private DateTime? CatchUpPointFor(string databasePath, DateTime nowLocal)
        {
            var scope = mStateScope;
            if (!string.Equals(mCatchUpScope, scope, StringComparison.Ordinal))
            {
                mCatchUpScope = scope;
                mCaughtUpAtLocal = null;
                mCaughtUpDatabasePath = null;
                mCatchUpPersistedLocal = DateTime.MinValue;
                try
                {
                    var values = ApplicationData.Current.LocalSettings.Values;
                    object rawAt;
                    object rawDatabase;
                    DateTime parsed;
                    if (values.TryGetValue(CaughtUpAtSetting + "." + scope, out rawAt)
                        && rawAt is string
                        && DateTime.TryParseExact((string)rawAt, CaughtUpFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
                    {
                        mCaughtUpAtLocal = parsed;
                        mCatchUpPersistedLocal = parsed;
                    }
                    mCaughtUpDatabasePath = values.TryGetValue(CaughtUpDatabaseSetting + "." + scope, out rawDatabase) ? rawDatabase as string : null;
                }
                catch
                {
                    mCaughtUpAtLocal = null;
                    mCaughtUpDatabasePath = null;
                }
            }
            if (!mCaughtUpAtLocal.HasValue || mCaughtUpDatabasePath == null
                || !string.Equals(mCaughtUpDatabasePath, databasePath, StringComparison.OrdinalIgnoreCase))
            {
                var reason = string.IsNullOrEmpty(mCaughtUpDatabasePath) ? "first-link" : "database-changed";
                mCaughtUpAtLocal = nowLocal;
                mCaughtUpDatabasePath = databasePath;
                PersistCatchUp(nowLocal, true);
                RecordStageAsync("keratograph-catch-up-reset", "The catch-up point starts now. reason=" + reason);
            }
            if (mCaughtUpAtLocal.Value > nowLocal)
            {
                mCaughtUpAtLocal = nowLocal - CatchUpMargin;
                PersistCatchUp(mCaughtUpAtLocal.Value, true);
            }
            var floor = nowLocal - CatchUpLimit;
            return mCaughtUpAtLocal.Value < floor ? floor : mCaughtUpAtLocal.Value;
        }

        private void RememberCaughtUp(string databasePath, DateTime nowLocal)
        {
            if (!string.Equals(mCaughtUpDatabasePath, databasePath, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(mCatchUpScope, mStateScope, StringComparison.Ordinal))
                return;
            var nowUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            if (Volatile.Read(ref mPassFailed) != 0 || nowUtcTicks < Interlocked.Read(ref mFailureHoldUntilUtcTicks))
                return;
            var readUtcTicks = mDbReadUtcTicks;
            if (readUtcTicks <= 0 || nowUtcTicks - readUtcTicks > 2L * DatabaseMaxAge.Ticks)
                return;
            var readLocal = new DateTime(readUtcTicks, DateTimeKind.Utc).ToLocalTime();
            var point = (readLocal < nowLocal ? readLocal : nowLocal) - CatchUpMargin;
            point = new DateTime(point.Ticks - point.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Unspecified);
            if (mCaughtUpAtLocal.HasValue && point <= mCaughtUpAtLocal.Value)
                return;
            mCaughtUpAtLocal = point;
            PersistCatchUp(point, point - mCatchUpPersistedLocal >= CatchUpPersistEvery);
        }

        private void PersistCatchUp(DateTime pointLocal, bool write)
        {
            if (!write || mCatchUpScope == null)
                return;
            try
            {
                var values = ApplicationData.Current.LocalSettings.Values;
                values[CaughtUpAtSetting + "." + mCatchUpScope] = pointLocal.ToString(CaughtUpFormat, CultureInfo.InvariantCulture);
                values[CaughtUpDatabaseSetting + "." + mCatchUpScope] = mCaughtUpDatabasePath ?? string.Empty;
                mCatchUpPersistedLocal = pointLocal;
            }
            catch
            {
            }
        }

        private void BackOffIfOld(string key, DateTimeOffset lastWrite, long nowUtcTicks)
        {
            if (DateTimeOffset.UtcNow - lastWrite > UnsettledExamAge)
                Hold(key, KeratographExamNoteKind.NeverSettled, nowUtcTicks + UnsettledExamRetry.Ticks);
        }

        private static string LogTextOf(KeratographTransferItem item)
        {
            return "exam " + item.Exam.ExamId.ToString(CultureInfo.InvariantCulture) + " " + EyeWordsOf(item.Exam);
        }

        private static string EyeWordsOf(KeratographExam exam)
        {
            return exam.EyeNotSet ? "OU (eye not set in the Keratograph, filed as OU)" : exam.Eye;
        }
    }
}
