/*
 * Holds the state and the start and stop logic of a single connector service that polls on a
 * periodic thread-pool timer. Start arms the timer under mTimerLock, bumps a run generation and
 * resets the sweep and index cursors, while StopCore bumps the generation again and cancels the
 * timer. IsRunActive lets work that captured a generation tell whether its run has since been
 * stopped or replaced. Public properties hand out health, counters and index status, read under
 * mStateLock or with Interlocked and Volatile reads. Store-layout fields decide what WantStoreSize
 * registers with StoreSizeService, and ListStudyFolderDirect lists eligible files one level below
 * a study folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.OptosAdvance;
using LORVIDEX.Core.OptosLocal;
using LORVIDEX.Core.Transfers;
using Windows.Storage;
using Windows.System.Threading;

namespace AlbeRo.Classes;

public sealed partial class OptosAdvanceConnectorService
{
    private const string LedgerFileName = "optos-advance-ledger.tsv";

    private const string LedgerTempFileName = "optos-advance-ledger.tmp";

    private const string UploadSizesFileName = "optos-advance-upload-sizes.tsv";

    private const string UploadSizesTempFileName = "optos-advance-upload-sizes.tmp";

    private const string FoundSizesFileName = "optos-advance-found-sizes.tsv";

    private const string FoundSizesTempFileName = "optos-advance-found-sizes.tmp";

    private const string StageSuffix = ".dcm";

    /// <summary>
    /// Process-wide flag that Start flips from 0 to 1 with Interlocked.Exchange, so
    /// SweepStagingLeftoversAsync is launched at most once per process however many times the
    /// service is started or restarted.
    /// </summary>
    private static int sStagingSwept;

    private const string WorkingNameMarker = "_-optosadv-_";

    private const string HeadersFolderName = "Headers";

    private const int LiveTailFolderCount = 60;

    private const int SweepPageFolderCount = 60;

    private const int MaxLiveCopiesPerPoll = 4;

    private const int MaxBackfillCopiesPerPoll = 2;

    private readonly Dictionary<string, long> mHistoryInWorking =
        new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

    private long mLastLiveCopyUtcTicks;

    private long mHistoryBudgetZeroQuiet;

    private long mHistoryBudgetZeroDepth;

    private long mHistoryBudgetZeroCap;

    private long mLastFolderPassUtcTicks;

    /// <summary>
    /// Guards mTimer and mRunGeneration together, so a generation check and a timer check always
    /// see a matching pair.
    /// </summary>
    private readonly object mTimerLock = new object();

    /// <summary>
    /// Guards the values that the public status properties below read, such as health state, last
    /// poll time, index lane and catch-up status.
    /// </summary>
    private readonly object mStateLock = new object();

    /// <summary>
    /// Count of one with a maximum of one, so at most one holder at a time, and it can be awaited,
    /// unlike the plain object locks.
    /// </summary>
    private readonly SemaphoreSlim mLedgerLoadGate = new SemaphoreSlim(1, 1);

    private readonly object mLedgerLock = new object();

    /// <summary>
    /// Non-null exactly while a run is armed: Start sets it and StopCore cancels and clears it,
    /// both under mTimerLock.
    /// </summary>
    private ThreadPoolTimer? mTimer;

    /// <summary>
    /// RestartAfterStall forces this back to 0 with Interlocked.Exchange before starting a new run.
    /// </summary>
    private int mPollInFlight;

    /// <summary>
    /// Incremented by every Start that arms a timer and by every StopCore, so a generation captured
    /// in one run never equals the current value after a stop or restart.
    /// </summary>
    private int mRunGeneration;

    /// <summary>
    /// Local wall-clock ticks, unlike the UTC ticks kept for the watchdog.
    /// </summary>
    private long mStartedAtLocalTicks;

    private string? mCurrentStorePath;

    private string mCurrentHealthState = "stopped";

    private DateTimeOffset mLastPollUtc = DateTimeOffset.MinValue;

    private OptosLocalSeenLedger? mLedger;

    private volatile bool mLedgerLoaded;

    private string? mLastFailureStage;

    private long mCopiedCount;

    private long mErrorCount;

    private long mLastCopiedSupportDiagnosticUtcTicks;

    private string? mLastListingMode;

    private string? mLastReportedListingMode;

    private const string IndexCursorSetting = "optosadvance-index-cursor";

    private const string IndexBackfillKeyLatestSetting = "optosadvance-index-backfill-key-latest";

    private const string IndexBackfillKeyGroupSetting = "optosadvance-index-backfill-key-group";

    private const string IndexBackfillKeyTicksSetting = "optosadvance-index-backfill-key-ticks";

    private const string IndexBackfillKeyIdSetting = "optosadvance-index-backfill-key-id";

    private const string IndexBackfillOrderSetting = "optosadvance-index-backfill-order";

    private const string IndexBackfillWalkCeilingSetting = "optosadvance-index-backfill-walk-ceiling";

    private const string IndexBackfillWindowSetting = "optosadvance-index-backfill-window";

    private const string IndexBackfillTotalSetting = "optosadvance-index-backfill-total";

    private const string IndexBackfillCheckedSetting = "optosadvance-index-backfill-checked";

    private const string IndexBackfillCopiedSetting = "optosadvance-index-backfill-copied";

    private const string IndexBackfillAlreadyInSetting = "optosadvance-index-backfill-alreadyin";

    private const string IndexBackfillMissingSetting = "optosadvance-index-backfill-missing";

    private const string IndexBackfillStartedSetting = "optosadvance-index-backfill-started";

    private const string IndexBackfillDoneSetting = "optosadvance-index-backfill-done";

    private const string CloudSkipRuleSetting = "optosadvance-cloud-skip-rule";

    private OptosAdvanceCatchUpProgress? mCatchUp;

    /// <summary>
    /// -1 is the value Start restores on every run.
    /// </summary>
    private long mIndexCursor = -1;

    private string mIndexLane = "folder";

    private const int IndexLivePage = 50;

    private const int IndexBackfillPage = 20;

    private const int IndexMaxCopyAttempts = 5;

    private HistoryWalk? mIndexBackfillWalk;

    private long mIndexBackfillCeiling;

    private string? mIndexBackfillWalkKey;

    private bool mIndexBackfillDone;

    private int mIndexBackfillInWindow;

    private int mIndexBackfillAlreadyIn;

    private long mIndexUnavailableUntilUtcTicks;

    private string? mIndexStatusLine;

    private OptosAdvanceIndexIssue? mIndexIssue;

    private DateTime? mIndexNewest;

    private string? mIndexHints;

    private string? mIndexTarget;

    private long mIndexInstances;

    private const string OwedFileName = "optos-advance-owed.tsv";

    private const string OwedTempFileName = "optos-advance-owed.tmp";

    private const string OwedTargetSetting = "optosadvance-owed-index-target";

    private const int OwedRetryRowsPerTick = 10;

    private const int OwedRetryCopiesPerTick = 2;

    private OptosAdvanceOwedGuard mOwedGuard;

    private OwedItemList mOwed = new OwedItemList();

    private readonly OwedEventLimiter mOwedEventLimiter = new OwedEventLimiter(200);

    private bool mOwedDirty;

    private int mOwedCount;

    private long mOwedClearedCount;

    private long mLastIndexLagMs = -1;

    private long mIndexLiveOutsideWindowCount;

    private bool mIndexUnreachableRecorded;

    private string? mIndexLastCopyFailure;

    private long mIndexMissingCount;

    private long mLastMissingStageUtcTicks;

    private int mLastListingFolders;

    private int mLastListingFiles;

    private long mLastPollTelemetryUtcTicks;

    private bool mLedgerDirty;

    private readonly Dictionary<string, MonacoFileObservation> mObservationCache =
        new Dictionary<string, MonacoFileObservation>(StringComparer.OrdinalIgnoreCase);

    private readonly Queue<string> mObservationCacheOrder = new Queue<string>();

    private readonly Dictionary<string, bool> mCompanionSniffCache =
        new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

    private readonly Queue<string> mCompanionSniffOrder = new Queue<string>();

    /// <summary>
    /// Each SizesFile gets its own store with a distinct header line, its own file and temp-file
    /// names, and two labels plus a sentence given to the constructor; the upload and found sets
    /// are kept apart this way.
    /// </summary>
    private readonly SizesFile mUploadSizesFile = new SizesFile(
        new OptosUploadSizes("# optos-advance-upload-sizes v1"),
        UploadSizesFileName, UploadSizesTempFileName,
        "optos-advance-upload-sizes", "upload sizes",
        "earlier copies count as not sized.");

    private readonly SizesFile mFoundSizesFile = new SizesFile(
        new OptosUploadSizes("# optos-advance-found-sizes v1"),
        FoundSizesFileName, FoundSizesTempFileName,
        "optos-advance-found-sizes", "found sizes",
        "photos already in Unified are sized again from the store count.");

    private object? mFoundSizesMapLooked;

    private long mNextFoundSizesLookUtcTicks;

    private long mNextSweepStartUtcTicks;

    private int mSweepOffsetFromNewest;

    private int mSweepInWindowTotal;

    private int mSweepAlreadyIngested;

    private MonacoScanResult? mPublishedSweepStatus;

    private readonly Dictionary<string, int> mOwedIndexMisses =
        new Dictionary<string, int>(StringComparer.Ordinal);

    private long mCloudSkipsForgotten = -1;

    private readonly Dictionary<string, CloudPatientFacts?> mCloudCache =
        new Dictionary<string, CloudPatientFacts?>(StringComparer.Ordinal);

    private long mIndexCloudSkipCount;

    private readonly OptosAdvanceCatchUpCloudBatch<CloudPatientFacts> mCatchUpCloudBatch = new();

    private readonly object mOwnCopiesLoadLock = new();

    private const string IndexBackfillOwnCopiesSetting = "optosadvance-index-backfill-owncopies";

    private OptosAdvanceOwnCopies? mCatchUpOwnCopies;

    private long mCloudFetchCount;

    private long mIndexCloudBatchReuseCount;

    private long mIndexOwnCopyGuardCount;

    private const int SamePersonRecordCap = 8;

    /// <summary>
    /// Keys compare ordinally, so keys differing only in case are separate entries, unlike the
    /// case-insensitive dictionaries above.
    /// </summary>
    private readonly Dictionary<string, long> mLastStageUtcTicks =
        new Dictionary<string, long>(StringComparer.Ordinal);

    private readonly HistoryTransferTracker mTransfer = HistoryTransferHost.NewTracker("optos-advance-transfer-photo");

    private readonly object mTransferLock = new object();

    private readonly HistoryTransferCensusGate mTransferCensusGate = new HistoryTransferCensusGate();

    private volatile bool mTransferCensusSawWalkEnd;

    private bool mOwedScheduleDirty;

    private long mOwedLastPersistUtcTicks;

    /// <summary>
    /// UIDs under this DICOM prefix name the presentation state storage SOP classes; the trailing
    /// dot means a StartsWith test matches only UIDs below that branch.
    /// </summary>
    private const string PresentationStateSopClassPrefix = "1.2.840.10008.5.1.4.1.1.11.";

    /// <summary>
    /// Private, so outside code reaches the service only through Instance.
    /// </summary>
    private OptosAdvanceConnectorService()
    {
    }

    public static OptosAdvanceConnectorService Instance => sInstance.Value;

    /// <summary>
    /// Takes mTimerLock, so the answer cannot interleave with Start or StopCore; IsArmed below
    /// reads the same field without the lock.
    /// </summary>
    public bool IsRunning
    {
        get
        {
            lock (mTimerLock)
            {
                return mTimer != null;
            }
        }
    }

    /// <summary>
    /// Lock-free read of the timer reference, for callers that must not block on mTimerLock.
    /// </summary>
    public bool IsArmed => Volatile.Read(ref mTimer) != null;

    public string CurrentHealthState
    {
        get
        {
            lock (mStateLock)
            {
                return mCurrentHealthState;
            }
        }
    }

    public DateTimeOffset LastPollUtc
    {
        get
        {
            lock (mStateLock)
            {
                return mLastPollUtc;
            }
        }
    }

    /// <summary>
    /// Interlocked.Read keeps 64-bit counters from being read half-written on 32-bit processes.
    /// </summary>
    public long CopiedCount => Interlocked.Read(ref mCopiedCount);

    public long IndexLiveOutsideWindowCount => Interlocked.Read(ref mIndexLiveOutsideWindowCount);

    public long ErrorCount => Interlocked.Read(ref mErrorCount);

    public string IndexLane
    {
        get
        {
            lock (mStateLock)
            {
                return mIndexLane;
            }
        }
    }

    public string? IndexStatusLine
    {
        get
        {
            lock (mStateLock)
            {
                return mIndexStatusLine;
            }
        }
    }

    public OptosAdvanceIndexIssue? IndexIssue
    {
        get
        {
            lock (mStateLock)
            {
                return mIndexIssue;
            }
        }
    }

    public long IndexPhotos
    {
        get
        {
            lock (mStateLock)
            {
                return mIndexInstances;
            }
        }
    }

    public DateTime? IndexNewestLocal
    {
        get
        {
            lock (mStateLock)
            {
                return mIndexNewest;
            }
        }
    }

    public string? IndexHints
    {
        get
        {
            lock (mStateLock)
            {
                return mIndexHints;
            }
        }
    }

    private bool mIndexIsRemote;

    private bool mIndexMapsOntoGrant;

    /// <summary>
    /// Reports the mShareUnreachableShown flag, not a fresh reachability check.
    /// </summary>
    public bool IndexShareUnreachable
    {
        get
        {
            lock (mStateLock)
            {
                return mShareUnreachableShown;
            }
        }
    }

    public string? StorePath => Volatile.Read(ref mCurrentStorePath);

    public bool IndexIsRemote => Volatile.Read(ref mIndexIsRemote);

    /// <summary>
    /// Chooses the user-facing phrase for photos that cannot be found, depending on whether the
    /// index is remote.
    /// </summary>
    public string MissingWords => IndexIsRemote
        ? "not in the OptosAdvance folder"
        : "not on this PC";
    private static bool MapsOntoGrant(OptosAdvanceIndexConnectionSettings settings, string grantPath)
    {
        return settings.IsRemote;
    }

    private string? mIndexStoreDatabasePath;

    private string? mStoreLayoutCheckedFor;

    private bool mGrantAboveStore;

    /// <summary>
    /// True only when the layout was recorded for this exact grant path, compared
    /// case-insensitively; after ForgetStoreLayout the null field makes it false for every path.
    /// </summary>
    private bool StoreLayoutKnownFor(string grantPath)
    {
        return mStoreLayoutCheckedFor != null
            && string.Equals(mStoreLayoutCheckedFor, grantPath, StringComparison.OrdinalIgnoreCase);
    }

    private StorageFolder? mStoreDatabaseFolder;

    private long mWatchdogStartedUtcTicks;

    private static string? sLastLookRecorded;

    private bool mOwedRetryInProgress;

    private long mStoreRootReachableUtcTicks;

    private long mIndexUnmappedCount;

    private string? mIndexNormalStatusLine;

    private bool mShareUnreachableShown;

    /// <summary>
    /// Registers a recursive count of *.dcm files with StoreSizeService only once the layout is
    /// known for this root; if the database folder is unset or AdvanceFolderToCount gives null, any
    /// earlier registration is dropped.
    /// </summary>
    private void WantStoreSize(StorageFolder? root)
    {
        if (root == null || !StoreLayoutKnownFor(root.Path))
        {
            return;
        }

        // Read once into a local, so the null check, the counted folder and the lambda below all
        // use the same folder even if the field changes meanwhile.
        var database = mStoreDatabaseFolder;
        var folder = database == null
            ? null
            : OptosStoreSizeScope.AdvanceFolderToCount(database.Path);
        if (folder == null)
        {
            StoreSizeService.Forget("OptosAdvance", "photo");
            return;
        }

        // The lambda hands back the database folder captured above; on this path it is non-null,
        // because folder was only computed from a non-null database.
        StoreSizeService.Want(
            "OptosAdvance",
            "photo",
            new[] { folder },
            "*.dcm",
            true,
            () => Task.FromResult<IReadOnlyList<StorageFolder>>(new StorageFolder[] { database! }),
            true);
    }

    /// <summary>
    /// Same computation WantStoreSize uses, but with no side effects; null when no database folder
    /// is known or AdvanceFolderToCount yields none.
    /// </summary>
    private string? CountedStoreFolderPath()
    {
        var database = mStoreDatabaseFolder;
        return database == null
            ? null
            : OptosStoreSizeScope.AdvanceFolderToCount(database.Path);
    }

    /// <summary>
    /// Clears all four layout fields together, so StoreLayoutKnownFor, WantStoreSize and
    /// FolderAboveStoreHint all act as if no layout was ever found.
    /// </summary>
    private void ForgetStoreLayout()
    {
        mStoreLayoutCheckedFor = null;
        mIndexStoreDatabasePath = null;
        mGrantAboveStore = false;
        mStoreDatabaseFolder = null;
    }

    /// <summary>
    /// Returns text only when the index is remote and the grant is a local path; a grant starting
    /// with \\ is already a share, and an empty grant gives nothing to explain. Example: grant
    /// D:\OptosAdvance with host H produces advice to pick \\H\OptosAdvance.
    /// </summary>
    private string LocalGrantWithRemoteIndexHint(OptosAdvanceIndexConnectionSettings? settings)
    {
        var grantPath = Volatile.Read(ref mCurrentStorePath);
        if (settings == null
            || !settings.IsRemote
            || string.IsNullOrWhiteSpace(grantPath)
            || grantPath.StartsWith(@"\\", StringComparison.Ordinal))
        {
            // Empty rather than null, so callers can append the result to a message without
            // checks.
            return string.Empty;
        }

        return " The OptosAdvance folder (" + grantPath
            + ") is on this PC but the database is on " + settings.Host
            + ": press Choose OptosAdvance folder and pick that PC's shared folder (\\\\" + settings.Host + @"\OptosAdvance"
            + ", after the kit's cmdkey lines).";
    }

    /// <summary>
    /// Empty unless the grant was judged to sit above the photos; like the hint above, it starts
    /// with a space so it can be appended to a sentence.
    /// </summary>
    private string FolderAboveStoreHint()
    {
        if (!mGrantAboveStore)
        {
            return string.Empty;
        }

        return " The chosen OptosAdvance folder is above the photos: press Choose OptosAdvance folder and pick the Database folder itself ("
            + (mIndexStoreDatabasePath ?? @"usually C:\OptosAdv\Monaco\Database")
            + @"), or share that folder as \\HOST\OptosAdvance"
            + " as Enable-OptosAdvanceAccess.ps1 does.";
    }

    /// <summary>
    /// Returns a field-by-field copy made under mStateLock, so callers get a consistent snapshot
    /// that later updates to mCatchUp do not change.
    /// </summary>
    public OptosAdvanceCatchUpProgress? CurrentCatchUpProgress
    {
        get
        {
            lock (mStateLock)
            {
                return mCatchUp == null ? null : new OptosAdvanceCatchUpProgress
                {
                    WindowKey = mCatchUp.WindowKey,
                    Total = mCatchUp.Total,
                    Checked = mCatchUp.Checked,
                    Copied = mCatchUp.Copied,
                    AlreadyIn = mCatchUp.AlreadyIn,
                    NotOnThisPc = mCatchUp.NotOnThisPc,
                    Done = mCatchUp.Done,
                    StartedUtcTicks = mCatchUp.StartedUtcTicks,
                    LastProgressUtcTicks = mCatchUp.LastProgressUtcTicks,
                    CheckedAtStart = mCatchUp.CheckedAtStart
                };
            }
        }
    }

    public MonacoScanResult? CurrentCatchUpStatus
    {
        get
        {
            lock (mStateLock)
            {
                return mPublishedSweepStatus;
            }
        }
    }

    /// <summary>
    /// If the connector is disabled, the state becomes "disabled"; if enabled but not
    /// authenticated, it becomes "stopped"; in both cases no timer is created.
    /// </summary>
    public void Start()
    {
        if (!App.aOptosAdvanceConnectorEnabled || !StorageMgr.CheckIfAuthenticated())
        {
            SetHealthState(App.aOptosAdvanceConnectorEnabled
                ? "stopped"
                : "disabled");
            return;
        }

        lock (mTimerLock)
        {
            // A second Start while armed does nothing, so repeated calls never stack timers or
            // reset a live run's cursors.
            if (mTimer != null)
            {
                return;
            }

            // Bumping the generation before arming makes IsRunActive false for anything still
            // holding the previous run's generation.
            mRunGeneration++;
            mStartedAtLocalTicks = DateTime.Now.Ticks;
            // UTC ticks for LastActivityUtc, so the watchdog counts a fresh start as activity even
            // before the first poll.
            Volatile.Write(ref mWatchdogStartedUtcTicks, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
            mSweepOffsetFromNewest = 0;
            mSweepInWindowTotal = 0;
            mSweepAlreadyIngested = 0;
            Volatile.Write(ref mNextSweepStartUtcTicks, 0L);
            mIndexCursor = -1;
            mIndexBackfillDone = false;
            mIndexUnreachableRecorded = false;
            Volatile.Write(ref mIndexUnavailableUntilUtcTicks, 0L);
            SetHealthState("starting");
            // Created last, after every reset, and still inside the lock, so the first tick sees
            // the new run's state.
            mTimer = ThreadPoolTimer.CreatePeriodicTimer(OnTimerElapsed, PollInterval);
        }

        // Both tasks are fire-and-forget and run outside mTimerLock, so Start does not wait on
        // them.
        _ = RecordStageAsync(
            "optos-advance-watch-started",
            "OptosAdvance store watcher timer started; vendor storage remains read-only.");

        // Exchange returns the old value, so only the first Start in the process sees 0 and
        // launches the sweep.
        if (Interlocked.Exchange(ref sStagingSwept, 1) == 0)
        {
            _ = SweepStagingLeftoversAsync();
        }
    }

    /// <summary>
    /// The later of the last poll and the last start, for the app's own
    /// sign-of-life watchdog.
    /// </summary>
    public DateTimeOffset LastActivityUtc
    {
        // Example: started at 10:00 UTC and last polled at 09:50 in an earlier run gives 10:00; if
        // never started, the field is 0, startedAt is MinValue and the poll time alone wins.
        get
        {
            var started = Volatile.Read(ref mWatchdogStartedUtcTicks);
            var startedAt = started == 0 ? DateTimeOffset.MinValue
                : new DateTimeOffset(started, TimeSpan.Zero);
            var polled = LastPollUtc;
            return polled > startedAt ? polled : startedAt;
        }
    }

    /// <summary>
    /// Tears the timer down and brings a fresh one up.
    /// </summary>
    internal void RestartAfterStall(string reason)
    {
        // Stops with state "stalled", then zeroes the in-flight flag so the new run starts with it
        // clear before Start arms a fresh timer.
        StopCore("stalled");
        Interlocked.Exchange(ref mPollInFlight, 0);
        _ = RecordStageAsync(
            "optos-advance-watch-restarted",
            "reason=" + reason);
        // Start rechecks the enabled and authenticated conditions, so a restart can end with no
        // timer and a "stopped" or "disabled" state.
        Start();
    }

    /// <summary>
    /// Unlike RestartAfterStall, a full stop also drops the store-size registration.
    /// </summary>
    public void Stop()
    {
        StopCore("stopped");

        StoreSizeService.Forget("OptosAdvance", "photo");
    }

    /// <summary>
    /// The generation is bumped even when no timer exists, so captured generations go stale on
    /// every stop.
    /// </summary>
    private void StopCore(string state)
    {
        lock (mTimerLock)
        {
            mRunGeneration++;
            if (mTimer != null)
            {
                mTimer.Cancel();
                mTimer = null;
            }
        }

        SetHealthState(state);
    }

    /// <summary>
    /// True only if a timer is armed and the given generation is still current, so work from a
    /// stopped or replaced run sees false.
    /// </summary>
    private bool IsRunActive(int generation)
    {
        lock (mTimerLock)
        {
            return mTimer != null && generation == mRunGeneration;
        }
    }

    /// <summary>
    /// Reads the disk directly through System.IO at the StorageFolder's path, going one level into
    /// each subfolder except Headers; files lying directly in the study folder are not listed.
    /// </summary>
    private static void ListStudyFolderDirect(StorageFolder studyFolder, List<ListedFile> listed)
    {
        foreach (var headersFolder in new DirectoryInfo(studyFolder.Path).EnumerateDirectories())
        {
            if (string.Equals(headersFolder.Name, HeadersFolderName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            foreach (var file in headersFolder.EnumerateFiles())
            {
                // Builds paths like Study\Series\file with backslashes, the form
                // IsEligibleDicomPath is given to filter on.
                var relativePath = studyFolder.Name + '\\' + headersFolder.Name + '\\' + file.Name;
                if (MonacoStoreScanner.IsEligibleDicomPath(relativePath))
                {
                    // Appends to the caller's list rather than returning a new one, so several
                    // study folders can be gathered into one listing.
                    listed.Add(new ListedFile
                    {
                        RelativePath = relativePath,
                        SizeBytes = file.Length,
                        LastWriteUtcTicks = file.LastWriteTimeUtc.Ticks,
                        FilePath = file.FullName,
                        FileName = file.Name,
                        SeriesFolderPath = headersFolder.FullName
                    });
                }
            }
        }
    }
}
