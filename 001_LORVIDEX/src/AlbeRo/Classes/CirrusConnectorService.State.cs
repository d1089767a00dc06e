using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Transfers;
using LORVIDEX.Core.Zenlelio;
using LORVIDEX.Dicom.Zenlelio;
using Windows.Storage;
using Windows.System.Threading;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The CIRRUS connector's state and lifecycle: one instance, created on first use, armed
    /// on a poll timer while the operator wants it and the user is signed in.
    /// </summary>
    public sealed partial class CirrusConnectorService
    {
        internal const string ConnectorName = "cirrus";

        // Health states, as the status panel and the watchdog read them.
        private const string StateStarting = "starting";
        private const string StateStopped = "stopped";
        private const string StateDisabled = "disabled";
        private const string StateWatching = "watching";
        private const string StateReadingArchive = "reading archive";
        private const string StateBringingHistory = "bringing history";
        private const string StateHistoryPaused = "history paused";
        private const string StateAutoSaveOff = "autosave disabled";
        private const string StateNotConfigured = "not configured";
        private const string StateWrongFolder = "wrong folder";
        private const string StateFolderUnreachable = "folder unreachable";
        private const string StateShareNotAnswering = "share not answering";
        private const string StateAccessDenied = "access denied";
        private const string StateWorkingMissing = "working folder missing";
        private const string StateCannotSave = "cannot save";
        private const string StateTickFailed = "tick failed";

        /// <summary>The states that count as a failure for the panel, the heartbeat and recovery.</summary>
        private static readonly string[] FailureStates =
        {
            StateNotConfigured, StateWrongFolder, StateFolderUnreachable, StateShareNotAnswering,
            StateAccessDenied, StateWorkingMissing, StateCannotSave, StateTickFailed
        };

        private const string SidecarFolderName = "cirrus-sidecars";
        private const string WorkFolderName = "cirrus-work";
        private const string WorkingNameMarker = "_-cirrus-_";
        private const int MaxTrackedStagedNames = 2000;
        private const int NumbersLaneCapPerPass = 5;

        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan LookupTimeout = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan WorkingCheckTimeout = TimeSpan.FromSeconds(15);
        private static readonly TimeSpan MinCopyTimeout = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan KeepAliveInterval = TimeSpan.FromSeconds(20);
        private static readonly TimeSpan ProbeListingTimeout = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan ProbeStaleAfter = TimeSpan.FromDays(14);
        private static readonly TimeSpan RootRefreshInterval = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan StageThrottle = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan ProblemTelemetryThrottle = TimeSpan.FromMinutes(30);
        private static readonly TimeSpan StagedNameLifetime = TimeSpan.FromHours(24);
        private static readonly TimeSpan TransferSettleHold = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan NumbersCallTimeout = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan NumbersHeaderTimeout = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan NumbersLaneSpacing = TimeSpan.FromMinutes(1);

        private static readonly Lazy<CirrusConnectorService> sInstance =
            new Lazy<CirrusConnectorService>(() => new CirrusConnectorService(), LazyThreadSafetyMode.ExecutionAndPublication);

        // -1 before the operator's setting was first read, else 0/1.
        private static int sLastWanted = -1;

        // --- Poll machinery ---
        private readonly object mTimerLock = new object();
        private readonly object mStateLock = new object();
        private ThreadPoolTimer mTimer;
        private CancellationTokenSource mRunCts;
        private int mRunGeneration;
        private int mTickInFlight;
        private int mTickEngineWork;
        private long mWatchdogStartedUtcTicks;
        private long mLastTickUtcTicks;
        private readonly CirrusPollCadence mPollCadence = new CirrusPollCadence();
        private readonly StepTimings mSteps = new StepTimings();

        // --- Archive root ---
        private readonly CirrusFileSystemAdapter mFs = new CirrusFileSystemAdapter();
        private StorageFolder mDataFiles;
        private string mArchiveShape;
        private string mLastAppliedRootPath;
        private long mRootResolvedUtcTicks;
        private long mNextRootAttemptUtcTicks;
        private bool mRootSwitchPending;
        private bool mAgentListingEnabled;
        private bool mTempCleaned;

        // --- Health and status ---
        private string mHealthState = StateStopped;
        private string mLastFailureStage;
        private string mHostSentence = string.Empty;
        private string mHostReason = string.Empty;
        private CirrusProgress mLastProgress;
        private volatile CirrusConnectorStatus mStatus = new CirrusConnectorStatus { HealthState = StateStopped, Sentence = string.Empty, Reason = string.Empty };
        private HashSet<string> mParkedKeysSeen;
        private readonly Dictionary<string, long> mLastStageUtcTicks = new Dictionary<string, long>(StringComparer.Ordinal);
        private readonly Dictionary<string, long> mLastProblemTelemetryUtcTicks = new Dictionary<string, long>(StringComparer.Ordinal);
        private long mLastClockSuspectTelemetryUtcTicks;
        private long mLastTransferSnapshotUtcTicks;
        private long mTransferSettledSinceUtcTicks;
        private readonly HistoryTransferTracker mTransfer = HistoryTransferHost.NewTracker("cirrus-transfer");

        // --- Hand-over ---
        private readonly Dictionary<string, long> mStagedNames = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private long mLastLiveHandoffUtcTicks;
        private int mLastWaitingInSaveLane;
        private int mOwedCount;
        private long mWorkSequence;

        // --- Pachymetry numbers lane ---
        private readonly object mNumbersLock = new object();
        private readonly Dictionary<string, CirrusPatientIdentity> mNumbersIdentity = new Dictionary<string, CirrusPatientIdentity>(StringComparer.Ordinal);
        private int mNumbersLaneInFlight;
        private long mNumbersLaneWaitUntilUtcTicks;
        private long mNumbersNextLaneUtcTicks;
        private int mNumbersServerNotReady;
        private long mNumbersQueued;
        private long mNumbersNotLanded;

        // --- Counters (this session) ---
        private long mAcquisitionsHanded;
        private long mAcquisitionsHandedLive;
        private long mAcquisitionsHandedHistory;
        private long mAcquisitionsFailed;
        private long mAcquisitionsGone;
        private long mAcquisitionsHeld;
        private long mAcquisitionsInterrupted;
        private long mFollowUpsHanded;
        private long mFollowUpsDeferred;
        private long mFilesStaged;
        private long mFilesAlreadyInWorking;
        private long mFilesNotConverted;
        private long mBytesStaged;
        private long mSidecarsKept;

        // --- Heartbeat window ---
        private long mWindowTicks;
        private long mWindowBucketsRelisted;
        private long mWindowHeaderReads;
        private long mWindowCloudSkipped;
        private long mWindowCloudChecks;
        private long mWindowCloudLookupsSkipped;
        private long mWindowEmittedLive;
        private long mWindowEmittedHistory;
        private long mWindowEmittedFollowUp;
        private long mWindowHistoryHanded;
        private long mWindowMaxTickMs;
        private string mWindowLastProblem;

        private CirrusConnectorService()
        {
        }

        /// <summary>The one CIRRUS connector, created on first use whether or not it is switched on.</summary>
        public static CirrusConnectorService Instance
        {
            get { return sInstance.Value; }
        }

        /// <summary>Whether <see cref="Instance"/> has been created.</summary>
        public static bool IsCreated
        {
            get { return sInstance.IsValueCreated; }
        }

        /// <summary>Whether <see cref="Instance"/> exists and its timer is armed; never creates it.</summary>
        public static bool IsRunningIfCreated
        {
            get { return sInstance.IsValueCreated && sInstance.Value.IsArmed; }
        }

        /// <summary>The instance's <see cref="LastActivityUtc"/>, or MinValue when it was never created.</summary>
        public static DateTimeOffset LastActivityIfCreated
        {
            get { return sInstance.IsValueCreated ? sInstance.Value.LastActivityUtc : DateTimeOffset.MinValue; }
        }

        /// <summary>Whether the operator wants the CIRRUS connector running; remembered for <see cref="LastWanted"/>.</summary>
        public static bool IsWanted
        {
            get
            {
                var wanted = App.aCirrusConnectorEnabled;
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
        public bool IsArmed
        {
            get { lock (mTimerLock) return mTimer != null; }
        }

        /// <summary>The last settled health state.</summary>
        public string CurrentHealthState
        {
            get { lock (mStateLock) return mHealthState; }
        }

        /// <summary>The status panel's snapshot.</summary>
        public CirrusConnectorStatus Status
        {
            get { return mStatus; }
        }

        /// <summary>The later of when the timer was armed and when work was last seen.</summary>
        public DateTimeOffset LastActivityUtc
        {
            get
            {
                var armed = Volatile.Read(ref mWatchdogStartedUtcTicks);
                var last = Interlocked.Read(ref mLastTickUtcTicks);
                var newest = Math.Max(armed, last);
                return newest == 0 ? DateTimeOffset.MinValue : new DateTimeOffset(newest, TimeSpan.Zero);
            }
        }

        /// <summary>A pass is still alive: the watchdog measures stalls from here.</summary>
        private void TouchActivity()
        {
            Interlocked.Exchange(ref mLastTickUtcTicks, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
        }

        /// <summary>Arms the poll timer when the connector is switched on and signed in. Idempotent.</summary>
        public void Start()
        {
            if (!App.aCirrusConnectorEnabled || !StorageMgr.CheckIfAuthenticated())
            {
                SetHealthState(App.aCirrusConnectorEnabled ? StateStopped : StateDisabled, null);
                return;
            }
            lock (mTimerLock)
            {
                if (mTimer != null)
                    return;
                mRunGeneration++;
                mRunCts = new CancellationTokenSource();
                mPollCadence.Reset();
                Volatile.Write(ref mWatchdogStartedUtcTicks, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                mTimer = ThreadPoolTimer.CreatePeriodicTimer(OnTimerElapsed, PollInterval);
            }
            SetHealthState(StateStarting, null);
            _ = RecordStageAsync("cirrus-watch-started",
                "CIRRUS connector timer started; the CIRRUS archive stays read-only. backfill=" + App.aCirrusBackfillWindow
                + " newestFirst=" + App.aProcessNewestFirst.ToString());
        }

        /// <summary>The settings page's start, off the UI thread.</summary>
        public Task StartAsync()
        {
            return Task.Run(() => Start());
        }

        public void Stop()
        {
            StopCore(App.aCirrusConnectorEnabled ? StateStopped : StateDisabled);
        }

        /// <summary>The settings page's stop: stops and flushes the one connector, if it was ever created.</summary>
        public static Task StopAsync(string source)
        {
            if (!sInstance.IsValueCreated)
                return Task.CompletedTask;
            _ = RecordStageAsync("cirrus-watch-stop", "source=" + (source ?? "(none)"));
            return sInstance.Value.StopCoreAsync();
        }

        /// <summary>The watchdog's cure for a stalled tick: stop, outlast the tick briefly, start again.</summary>
        internal void RestartAfterStall(string reason)
        {
            StopCore("stalled");
            var unwound = false;
            for (var attempt = 0; attempt < 40; attempt++)
            {
                if (Volatile.Read(ref mTickInFlight) == 0)
                {
                    unwound = true;
                    break;
                }
                Thread.Sleep(50);
            }
            if (!unwound)
                Interlocked.Exchange(ref mTickInFlight, 0);
            _ = RecordStageAsync("cirrus-watch-restarted", "reason=" + reason + " unwound=" + unwound.ToString());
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
            SetHealthState(state, null);
        }

        private bool IsRunActive(int generation)
        {
            lock (mTimerLock)
                return mTimer != null && generation == mRunGeneration;
        }

        /// <summary>The poll timer's callback: one tick runs the connector's pass.</summary>
        private void OnTimerElapsed(ThreadPoolTimer timer)
        {
            OnTimer(timer);
        }

        /// <summary>Writes one acquisition's DICOM files into <paramref name="folder"/> (the CIRRUS DICOM writer).</summary>
        private static CirrusConversionResult ConvertAcquisition(CirrusAcquisition acquisition, string folder,
            CirrusExportOptions options, CancellationToken ct)
        {
            return CirrusDicomConverter.Convert(acquisition, folder, options, ct);
        }

        /// <summary>One DICOM file a conversion wrote, on its way to the Working folder.</summary>
        private sealed partial class WrittenOutput
        {
            public string LocalPath;
            public string WorkingName;
            public string SourceKey;
            public string Kind;
            public string SopInstanceUid;
            public long Bytes;
            public StorageFile GrantedFile;
        }

        /// <summary>How long each step of the work took since the last heartbeat: total, count and longest.</summary>
        private sealed class StepTimings
        {
            private readonly object mLock = new object();
            private readonly Dictionary<string, long[]> mSteps = new Dictionary<string, long[]>(StringComparer.Ordinal);

            public void Record(string step, long elapsedMs)
            {
                if (step == null || elapsedMs < 0) return;
                lock (mLock)
                {
                    long[] totals;
                    if (!mSteps.TryGetValue(step, out totals))
                    {
                        totals = new long[3];
                        mSteps[step] = totals;
                    }
                    totals[0] += elapsedMs;
                    totals[1]++;
                    if (elapsedMs > totals[2]) totals[2] = elapsedMs;
                }
            }

            /// <summary>Adds the window's figures to the heartbeat's metrics and starts a new window.</summary>
            public void AppendAndReset(IDictionary<string, double> metrics)
            {
                lock (mLock)
                {
                    foreach (KeyValuePair<string, long[]> step in mSteps)
                    {
                        metrics["step_" + step.Key + "_ms"] = step.Value[0];
                        metrics["step_" + step.Key + "_count"] = step.Value[1];
                        metrics["step_" + step.Key + "_maxMs"] = step.Value[2];
                    }
                    mSteps.Clear();
                }
            }
        }

        /// <summary>What one work item's hand-over did, step by step, for its history row and telemetry.</summary>
        private sealed class ItemRun
        {
            public string Phase = string.Empty;
            public CirrusHandoffStatus Status = CirrusHandoffStatus.NotStarted;
            public string Reason = string.Empty;
            public bool Deferred;
            public readonly List<string> Flags = new List<string>();
            public readonly List<string> NotConverted = new List<string>();

            public int FilesCopied;
            public long BytesCopied;
            public long CopyMs;
            public long BundleMs;
            public long ConvertMs;
            public long StageMs;
            public int Written;
            public int Staged;
            public int AlreadyInWorking;
            public int Sidecars;
            public long UploadedBytes;

            public bool PachyOff;
            public bool PachyTried;
            public string PachyProblem;
            public readonly HashSet<string> PachyFailedKeys = new HashSet<string>(StringComparer.Ordinal);
            public int PachyMaps;
            public int PachyAnalyses;
            public long PachyBytes;
            public long PachyMs;
            public readonly List<string> PachySops = new List<string>();
            /// <summary>The numbers blocks of the eyes whose maps were written, queued for the numbers lane.</summary>
            public readonly List<PendingNumbers> PachyNumbers = new List<PendingNumbers>();
            public int PachyNumbersQueued;
            public string PachyNumbersProblem;
            public string PachyNumbersNote;

            public bool DiscOff;
            public bool DiscTried;
            public string DiscProblem;
            public string DiscViewsProblem;
            public string DiscReason;
            public string DiscEnFace;
            public readonly HashSet<string> DiscFailedKeys = new HashSet<string>(StringComparer.Ordinal);
            public int DiscPages;
            public int DiscAnalyses;
            public int DiscTomograms;
            public long DiscBytes;
            public long DiscMs;
            public readonly List<string> DiscSops = new List<string>();
        }

        /// <summary>What copying one archive file to the working folder came to, with the detail of a problem.</summary>
        private struct CopyResult
        {
            public CopyResult(CopyOutcome outcome, string problem)
            {
                Outcome = outcome;
                Problem = problem;
            }

            public CopyOutcome Outcome { get; }
            public string Problem { get; }
        }

        /// <summary>A copy's progress: each reported byte count marks the pass alive.</summary>
        private sealed class ActivityProgress : IProgress<long>
        {
            private readonly CirrusConnectorService mOwner;
            private int mReported;

            public ActivityProgress(CirrusConnectorService owner)
            {
                mOwner = owner;
            }

            /// <summary>True once the copy has reported progress (then the keepalive need not mark activity).</summary>
            public bool Reported
            {
                get { return Volatile.Read(ref mReported) != 0; }
            }

            public void Report(long value)
            {
                Volatile.Write(ref mReported, 1);
                mOwner.TouchActivity();
            }
        }
    }
}
