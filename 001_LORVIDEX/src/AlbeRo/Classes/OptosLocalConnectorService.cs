/*
 * Part of the connector that watches a local Optos image folder as a read-only source. It starts
 * and stops a periodic thread-pool timer, and keeps per-file outcome bookkeeping for missing rows
 * and already-there files under mLedgerLock. Removals made before the outcome set is loaded are
 * queued and replayed onto the loaded set when it is adopted. It also previews and lists Optos
 * database visits on background threads, and passes working-name identity handoffs through to
 * ConnectorHandoffRegistry. Counters are read with Interlocked, health and diagnostics sit behind
 * mStateLock, and the database adapter is published and read with Volatile.
 */
using Auth0.OidcClient;
using CSJ2K;
using CSJ2K.j2k.image;
using CSJ2K.j2k.image.input;
using LORVIDEX.Core.Connectors;
using LORVIDEX.Core.ImageNet5;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.OptosAdvance;
using LORVIDEX.Core.OptosLocal;
using LORVIDEX.Core.Queueing;
using Microsoft.WindowsAzure.MobileServices;
using Newtonsoft.Json;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Bmp;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Formats.Tiff;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing.Processors.Transforms;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Threading;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Resources;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Graphics.Display;
using Windows.Graphics.Imaging;
using Windows.Media.Core;
using Windows.Networking.Connectivity;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.ViewManagement;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Markup;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Animation;
using Windows.UI.Xaml.Media.Imaging;
using Windows.Web.Http;
using Windows.Web.Http.Filters;
using Windows.Web.Http.Headers;
using LORVIDEX.Core;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Observes the Optos iExaminer Ultra image folder that DradeZa already
    /// delivers, reads the vendor files read-only, and hands validated photos to
    /// the existing photo–remote-order pipeline. Vendor storage is never written,
    /// renamed, or deleted.
    /// </summary>
    public sealed partial class OptosLocalConnectorService
    {
        /// <summary>
        /// Each persisted .tsv name is paired with a .tmp name of the same stem, for the ledger,
        /// baseline, handoff, outcome and upload-size files.
        /// </summary>
        private const string LedgerFileName = "optos-local-ledger.tsv";
        private const string LedgerTempFileName = "optos-local-ledger.tmp";
        private const string LedgerStorePathSetting = "optos-local-ledger-store-path";
        private const string BaselineFileName = "optos-local-baseline.tsv";
        private const string BaselineTempFileName = "optos-local-baseline.tmp";
        private const string HandoffFileName = "optos-local-handoffs.tsv";
        private const string HandoffTempFileName = "optos-local-handoffs.tmp";
        private const string OutcomesFileName = "optos-local-outcomes.tsv";
        private const string OutcomesTempFileName = "optos-local-outcomes.tmp";
        // First line of the outcomes file; the store-path hash follows it (see OutcomesHeader).
        private const string OutcomesHeaderPrefix = "# optos-local-outcomes v1";
        /// <summary>
        /// Setting keys for the store-size transfer scope of the photo lane.
        /// </summary>
        private const string TransferScopeSetting = "optos-local-transfer-scope";
        private const string TransferStartedSetting = "optos-local-transfer-started";
        private const string TransferCompletedSetting = "optos-local-transfer-completed";
        private const string TransferCameAtStartSetting = "optos-local-transfer-came-at-start";
        private const string TransferAdoptedSetting = "optos-local-transfer-adopted";
        private const string UploadSizesFileName = "optos-local-upload-sizes.tsv";
        private const string UploadSizesTempFileName = "optos-local-upload-sizes.tmp";
        // The lane the store-size scope covers.
        private const string TransferLane = "photo";
        private const int MaximumCoverageSampleCount = 25;
        private const int BackfillMissingLooksPerTick = 25;
        private const int BackfillMissingRelooksPerTick = 5;
        /// <summary>
        /// Setting keys that record when watching began and for which store.
        /// </summary>
        private const string WatchBeganSetting = "optos-local-watch-began-utc";
        private const string WatchBeganStoreSetting = "optos-local-watch-began-store";

        /// <summary>
        /// Non-null exactly while the connector is running. Start and IsRunning touch it under
        /// mTimerLock, and IsArmed reads it lock-free with Volatile.Read.
        /// </summary>
        private Windows.System.Threading.ThreadPoolTimer mTimer;
        private int mBackfillPlanComputedOnce;
        /// <summary>
        /// Bumped once per successful Start, inside mTimerLock, so each run of the timer has its
        /// own generation number.
        /// </summary>
        private int mRunGeneration;
        private long mStartedAtUtcTicks;
        private string mCurrentStorePath;
        /// <summary>
        /// The ledger that BrowseVisitsCore reads under mLedgerLock when it counts ledgered photos
        /// per visit.
        /// </summary>
        private LORVIDEX.Core.OptosLocal.OptosLocalSeenLedger mLedger;
        private bool mLedgerLoaded;
        private bool mLedgerDirty;
        /// <summary>
        /// While false, RemoveOutcome also queues each removal, so that AdoptOutcomes can replay it
        /// onto the set that is loaded later.
        /// </summary>
        private bool mOutcomesLoaded;
        private bool mOutcomesDirty;
        private long mLastOutcomesPersistUtcTicks;
        private long mNextOutcomesPersistAttemptUtcTicks;
        private bool mUploadSizesLoaded;
        private bool mUploadSizesReadFailureLogged;
        private long mUploadSizesSavedVersion;
        private long mNextUploadSizesPersistUtcTicks;
        private int mBackfillNotListable;
        private long mBackfillPlanUtcTicks;
        private string mBackfillPlanWindow;
        /// <summary>
        /// Published and read with Volatile; null means no Optos database is held. HasDatabase,
        /// BrowseVisitsCore and PhotosOfThisEyeNearby each take a single snapshot of it.
        /// </summary>
        private LORVIDEX.Core.OptosLocal.VantageDatabaseAdapter mDatabaseAdapter;
        private LORVIDEX.Core.OptosLocal.VantageDatabaseDiagnostics mDatabaseDiagnostics;
        private string mDatabaseSelectionDetail;
        private string mDatabaseCandidateFingerprint;
        private IReadOnlyList<LORVIDEX.Core.OptosLocal.OptosLocalDbCandidateStamp> mDatabaseCandidateStamps;
        private bool mDatabasePickProvisional;
        private string mCurrentDatabaseAttemptFingerprintSha256;
        /// <summary>
        /// Read without a lock by SelectedDatabaseFileName and BrowseVisitsCore.
        /// </summary>
        private string mSelectedDatabaseFileName;
        private long mSelectedDatabaseSizeBytes;
        private long mSelectedDatabaseLastWriteUtcTicks;
        private long mLastDatabaseRefreshUtcTicks;
        private long mNextDatabaseRefreshAttemptUtcTicks;
        /// <summary>
        /// Counters that the public properties read with Interlocked.Read, so a 64-bit value is
        /// never seen half-written.
        /// </summary>
        private long mIngestedCount;
        private long mParkedCount;
        private long mErrorCount;
        private long mEyeMismatchCount;
        private long mNoImageRowCount;
        private long mCloudSkipCount;
        private long mLastCloudSkipLogUtcTicks;
        private long mCaseBlindMatchCount;
        private long mProbeErrorCount;
        private string mLastFailureStage;
        private string mLastDatabaseFailureDiagnosticSignature;
        private bool mInitialBaselineCaptured;
        private bool mBaselineLoaded;
        private long mLastIngestedSupportDiagnosticUtcTicks;
        private bool mHandoffReservationsLoaded;
        private int mLedgeredRefreshCursor;
        private int mBaselineRefreshCursor;
        private long mLastLiveIngestUtcTicks;
        private long mLastBackfillItemUtcTicks;
        private LORVIDEX.Core.OptosLocal.OptosLocalReconcileStatus mBackfillStatus;
        private LORVIDEX.Core.OptosLocal.OptosLocalTransferSizes mBackfillSizes;
        private int mBackfillMissingOnDiskCount;
        private long mBaselineCutoffUtcTicks;
        private bool mBaselineDirty;
        private long mLastBaselinePersistUtcTicks;
        private long mWatchdogStartedUtcTicks;
        private long mLastProgressUtcTicks;
        private string mLastListingMode;
        private int mLastListingFiles;
        private long mLastListingTelemetryUtcTicks;
        /// <summary>
        /// Volatile, so a reader on another thread sees the latest decision reference without
        /// taking a lock.
        /// </summary>
        private volatile LORVIDEX.Core.OptosLocal.OptosLocalDiscoveryDecision mLastDiscoveryDecision;
        /// <summary>
        /// Mirror of mMissingRows.Count, written with Volatile.Write each time that dictionary
        /// changes.
        /// </summary>
        private int mMissingRowCount;
        private long mLastMidPassHeartbeatUtcTicks;
        private LORVIDEX.Core.OptosLocal.OptosLocalSeenLedger mLedgerBeforeRepick;
        private long mWatchBeganBeforeRepick;
        private string mCurrentStorePathBefore;

        /// <summary>
        /// mTimerLock guards mTimer; mStateLock guards health, last poll and database diagnostics;
        /// mLedgerLock guards the ledger, the outcome set and the two deferred-removal sets.
        /// </summary>
        private readonly object mTimerLock = new object();
        private readonly object mStateLock = new object();
        private LORVIDEX.Core.OptosLocal.OptosLocalScanPolicy mScanPolicy = new LORVIDEX.Core.OptosLocal.OptosLocalScanPolicy();
        private LORVIDEX.Core.OptosLocal.OptosLocalDbRefreshPolicy mDbRefreshPolicy = new LORVIDEX.Core.OptosLocal.OptosLocalDbRefreshPolicy();
        private readonly LORVIDEX.Core.Connectors.ConnectorPollClaim mPollClaim = new LORVIDEX.Core.Connectors.ConnectorPollClaim();
        private readonly object mLedgerLock = new object();
        /// <summary>
        /// Replaced as a whole by AdoptOutcomes once the persisted outcomes are loaded; until then
        /// it collects rows recorded in memory.
        /// </summary>
        private LORVIDEX.Core.Transfers.TransferOutcomeLedger mOutcomes = new LORVIDEX.Core.Transfers.TransferOutcomeLedger(OutcomesHeaderPrefix);
        private readonly LORVIDEX.Core.OptosLocal.OptosUploadSizes mUploadSizes = new LORVIDEX.Core.OptosLocal.OptosUploadSizes("# optos-local-upload-sizes v1");
        private int mBackfillSourceRows = -1;
        // Missing outcomes removed while the outcome set was not yet loaded;
        // they are removed again from the loaded set when it is adopted. Guarded by mLedgerLock.
        private readonly HashSet<string> mMissingRemovedWhileUnloaded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Same guard for the already-there outcome.
        private readonly HashSet<string> mAlreadyThereRemovedWhileUnloaded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly LORVIDEX.Core.OptosLocal.OptosLocalCompletedCopyQueue mCompletedCopies = new LORVIDEX.Core.OptosLocal.OptosLocalCompletedCopyQueue();
        private IReadOnlyList<OptosLocalDatabaseCandidateDiagnostic> mDatabaseCandidateDiagnostics = new List<OptosLocalDatabaseCandidateDiagnostic>().AsReadOnly();
        /// <summary>
        /// Starts as "stopped"; Start moves it to "starting", or reports "disabled" when the
        /// connector is switched off.
        /// </summary>
        private string mCurrentHealthState = "stopped";
        /// <summary>
        /// MinValue stands for never polled; LastActivityUtc turns it into 0 ticks before combining
        /// it.
        /// </summary>
        private DateTimeOffset mLastPollUtc = DateTimeOffset.MinValue;
        /// <summary>
        /// These name-keyed maps use OrdinalIgnoreCase, so two file names that differ only in case
        /// share one entry.
        /// </summary>
        private readonly Dictionary<string, BaselineFileStamp> mInitialUnledgeredBaseline = new Dictionary<string, BaselineFileStamp>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DurableHandoffReservation> mHandoffReservations = new Dictionary<string, DurableHandoffReservation>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, LORVIDEX.Core.OptosLocal.OptosLocalFileObservation> mLiveObservationCache =
            new Dictionary<string, LORVIDEX.Core.OptosLocal.OptosLocalFileObservation>(StringComparer.OrdinalIgnoreCase);
        // Guards the backfill status for the Connector status drill-down.
        private readonly object mBackfillStatusLock = new object();
        // Missing-file rows. The count is published for health/log readers.
        private readonly Dictionary<string, MissingRowMark> mMissingRows = new Dictionary<string, MissingRowMark>(StringComparer.OrdinalIgnoreCase);
        private PollTelemetryWindow mPollTelemetryWindow = new PollTelemetryWindow();
        private readonly LORVIDEX.Core.OptosLocal.OptosLocalHandoffMetrics mHandoffMetrics = new LORVIDEX.Core.OptosLocal.OptosLocalHandoffMetrics();
        private readonly List<string> mCoverageSample = new List<string>();
        private readonly Dictionary<string, FileRetryClock> mFileRetryClocks = new Dictionary<string, FileRetryClock>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, OwedItem> mOwedTrack = new Dictionary<string, OwedItem>(StringComparer.OrdinalIgnoreCase);
        private readonly OwedEventLimiter mOwedEventLimiter = new OwedEventLimiter(200);

        /// <summary>
        /// Private, so instances come only through Instance.
        /// </summary>
        private OptosLocalConnectorService()
        {
        }

        /// <summary>
        /// A name with no mark has never been seen missing, so it is always probed. For a marked
        /// name the decision goes to OptosLocalMissingRowPolicy, using when it first went missing
        /// and when it was last probed.
        /// </summary>
        private bool ShouldProbeMissingRow(string name, long nowUtcTicks)
        {
            MissingRowMark mark;
            if (!mMissingRows.TryGetValue(name, out mark))
            {
                return true;
            }
            return LORVIDEX.Core.OptosLocal.OptosLocalMissingRowPolicy.ShouldProbe(mark.FirstMissingUtcTicks, mark.LastProbeUtcTicks, nowUtcTicks);
        }

        /// <summary>
        /// The first call for a name records its first-missing time and notes it as owed "missing".
        /// Every call refreshes the last-probe time and stores the mark back, so a later
        /// ShouldProbeMissingRow sees the new tick.
        /// </summary>
        private void MarkMissingRow(string name, long nowUtcTicks)
        {
            MissingRowMark mark;
            if (!mMissingRows.TryGetValue(name, out mark))
            {
                mark.FirstMissingUtcTicks = nowUtcTicks;
                NoteOwed(name, "missing");
            }
            mark.LastProbeUtcTicks = nowUtcTicks;
            mMissingRows[name] = mark;
            Volatile.Write(ref mMissingRowCount, mMissingRows.Count);
            // Records NotInUnified with reason "fileMissing". It also drops the name from the
            // deferred missing-removal set; otherwise a later AdoptOutcomes would wipe out this
            // fresh mark.
            lock (mLedgerLock)
            {
                mOutcomesDirty |= mOutcomes.Set(name, LORVIDEX.Core.Transfers.TransferOutcomeKind.NotInUnified, "fileMissing", nowUtcTicks);
                mMissingRemovedWhileUnloaded.Remove(name);
            }
        }

        /// <summary>
        /// Clears the NotInUnified outcome when the name was tracked as missing, or when outcomes
        /// are not loaded yet. In the second case RemoveOutcome queues the removal for the loaded
        /// set. A name never marked, with outcomes already loaded, leaves the outcome set
        /// untouched.
        /// </summary>
        private void ClearMissingRow(string name)
        {
            bool removed = mMissingRows.Remove(name);
            Volatile.Write(ref mMissingRowCount, mMissingRows.Count);
            lock (mLedgerLock)
            {
                if (removed || !mOutcomesLoaded)
                {
                    RemoveOutcome(name, LORVIDEX.Core.Transfers.TransferOutcomeKind.NotInUnified);
                }
            }
        }

        /// <summary>
        /// Prefix, a space, then a hash of the store path. Because the path is upper-cased first,
        /// "C:\Optos" and "c:\optos" give the same header, while a different store gives a
        /// different one.
        /// </summary>
        private string OutcomesHeader
        {
            get { return OutcomesHeaderPrefix + " " + StorePathHash(); }
        }

        private string StorePathHash()
        {
            // A null store path hashes as the empty string rather than failing.
            return HashDiagnosticText((mCurrentStorePath ?? string.Empty).ToUpperInvariant());
        }

        /// <summary>
        /// Merges state from before the load into the loaded set. Each row recorded in memory is
        /// copied onto it and marks the outcomes dirty. Then queued removals are replayed, but only
        /// where the loaded row still has the same kind. Example: if X was cleared as missing while
        /// unloaded and the file loads X as NotInUnified, X is removed; if it loads X as
        /// AlreadyThere, X stays.
        /// </summary>
        private void AdoptOutcomes(LORVIDEX.Core.Transfers.TransferOutcomeLedger loaded)
        {
            lock (mLedgerLock)
            {
                foreach (LORVIDEX.Core.Transfers.TransferOutcomeRow row in mOutcomes.Rows)
                {
                    loaded.Set(row.Key, row.Kind, row.Reason, row.FirstUtcTicks, row.LastUtcTicks);
                    mOutcomesDirty = true;
                }
                foreach (string name in mMissingRemovedWhileUnloaded)
                {
                    if (loaded.Is(name, LORVIDEX.Core.Transfers.TransferOutcomeKind.NotInUnified))
                    {
                        mOutcomesDirty |= loaded.Remove(name);
                    }
                }
                foreach (string name in mAlreadyThereRemovedWhileUnloaded)
                {
                    if (loaded.Is(name, LORVIDEX.Core.Transfers.TransferOutcomeKind.AlreadyThere))
                    {
                        mOutcomesDirty |= loaded.Remove(name);
                    }
                }
                // Both queues are emptied before the swap, so each deferred removal is applied to
                // at most one loaded set.
                mMissingRemovedWhileUnloaded.Clear();
                mAlreadyThereRemovedWhileUnloaded.Clear();
                mOutcomes = loaded;
            }
        }

        /// <summary>
        /// Callers hold mLedgerLock. The row is removed only if it currently has the given kind, so
        /// clearing a missing mark never drops an AlreadyThere row. While outcomes are unloaded,
        /// the name is queued: AlreadyThere goes to its own set and any other kind goes to the
        /// missing set.
        /// </summary>
        private void RemoveOutcome(string name, LORVIDEX.Core.Transfers.TransferOutcomeKind kind)
        {
            if (mOutcomes.Is(name, kind))
            {
                mOutcomesDirty |= mOutcomes.Remove(name);
            }
            if (!mOutcomesLoaded)
            {
                (kind == LORVIDEX.Core.Transfers.TransferOutcomeKind.AlreadyThere ? mAlreadyThereRemovedWhileUnloaded : mMissingRemovedWhileUnloaded).Add(name);
            }
        }

        /// <summary>
        /// Marks the file as already present with the current UTC ticks and no reason, and cancels
        /// any queued removal of that mark.
        /// </summary>
        private void RecordAlreadyThere(string name)
        {
            lock (mLedgerLock)
            {
                mOutcomesDirty |= mOutcomes.Set(name, LORVIDEX.Core.Transfers.TransferOutcomeKind.AlreadyThere, null, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                mAlreadyThereRemovedWhileUnloaded.Remove(name);
            }
        }

        /// <summary>
        /// A file that arrived loses its AlreadyThere mark; before the load, this is queued through
        /// RemoveOutcome.
        /// </summary>
        private void RecordCame(string name)
        {
            lock (mLedgerLock)
            {
                RemoveOutcome(name, LORVIDEX.Core.Transfers.TransferOutcomeKind.AlreadyThere);
            }
        }

        private bool IsAlreadyThere(string name)
        {
            lock (mLedgerLock)
            {
                return mOutcomes.Is(name, LORVIDEX.Core.Transfers.TransferOutcomeKind.AlreadyThere);
            }
        }

        /// <summary>
        /// Counts a probe error only for a missing entry. It then nulls ProbeError, so the same
        /// entry is never counted twice.
        /// </summary>
        private void CountProbeError(SecondaryEntry entry)
        {
            if (entry.Missing && entry.ProbeError != null)
            {
                Interlocked.Increment(ref mProbeErrorCount);
                entry.ProbeError = null;
            }
        }

        public static OptosLocalConnectorService Instance
        {
            get { return sInstance.Value; }
        }

        /// <summary>
        /// Locked read of the timer, unlike IsArmed, which reads it without a lock.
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

        public bool IsArmed
        {
            get { return Volatile.Read(ref mTimer) != null; }
        }

        public string CurrentHealthState
        {
            get { lock (mStateLock) { return mCurrentHealthState; } }
        }

        public DateTimeOffset LastPollUtc
        {
            get { lock (mStateLock) { return mLastPollUtc; } }
        }

        public long IngestedCount
        {
            get { return Interlocked.Read(ref mIngestedCount); }
        }

        public long ParkedCount
        {
            get { return Interlocked.Read(ref mParkedCount); }
        }

        public long ErrorCount
        {
            get { return Interlocked.Read(ref mErrorCount); }
        }

        public long EyeMismatchCount
        {
            get { return Interlocked.Read(ref mEyeMismatchCount); }
        }

        /// <summary>Live backfill progress for the Connector dialog; null until the first reconcile pass completes.</summary>
        public OptosLocalReconcileStatus CurrentBackfillStatus
        {
            get { lock (mBackfillStatusLock) { return mBackfillStatus; } }
        }

        /// <summary>Missing-on-disk count only, without constructing rows for dialog bindings.</summary>
        public int BackfillMissingOnDiskCount
        {
            get { lock (mBackfillStatusLock) { return mBackfillMissingOnDiskCount; } }
        }

        // The hop enumerates the vendor folder; each file is then probed with no
        // wait to tell an in-flight copy (isBusy / sharing violation) from a real read.
        public static async Task<StorePreview> TryBuildPhotoPreviewAsync()
        {
            return await Task.Run(() =>
            {
                string storePath = Instance.StorePath;
                if (string.IsNullOrEmpty(storePath)) throw new IOException("The Optos image folder is not connected.");

                StorageFolder folder = StorageFolder.GetFolderFromPathAsync(storePath).AsTask().GetAwaiter().GetResult();
                if (folder == null) throw new IOException("The Optos image folder is not reachable.");

                // The secondary folder path is derived from the store path, and both folders are
                // enumerated and probed before the database is opened.
                string secondaryPath = OptosLocalDatabase.SecondaryFolderPath(storePath);
                StorageFolder secondaryFolder = StorageFolder.GetFolderFromPathAsync(secondaryPath).AsTask().GetAwaiter().GetResult();
                if (secondaryFolder == null) throw new IOException("The Optos image folder is not reachable.");

                foreach (StorageFile file in folder.GetFilesAsync().AsTask().GetAwaiter().GetResult())
                {
                    ClassifyPhotoPreviewProbe(OptosLocalStoreScanService.ProbeReadAccess(file));
                }
                foreach (StorageFile file in secondaryFolder.GetFilesAsync().AsTask().GetAwaiter().GetResult())
                {
                    ClassifyPhotoPreviewProbe(OptosLocalStoreScanService.ProbeReadAccess(file));
                }
                // With no adapter, the preview reports HasDatabase false and leaves the visit
                // counts and identity at their defaults.
                var database = OptosLocalDatabase.CreateAdapter(storePath);

                if (database == null)
                {
                    return new StorePreview { HasDatabase = false };
                }

                var preview = database.BuildPreview();

                return new StorePreview
                {
                    HasDatabase = true,
                    CandidateVisits = preview.CandidateVisits,
                    MatchedVisits = preview.MatchedVisits,
                    Identity = preview.Identity
                };
            });
        }

        public bool HasDatabase
        {
            get { return Volatile.Read(ref mDatabaseAdapter) != null; }
        }

        /// <summary>The name of the Optos database the on-demand listing reads, or the empty string while no database is held.</summary>
        public string SelectedDatabaseFileName
        {
            get { return mSelectedDatabaseFileName; }
        }

        /// <summary>
        /// The Advance dialog's on-demand listing against the held adapter.
        /// A failure becomes a sentence, never a raw exception.
        /// </summary>
        public Task<OptosAdvanceBrowseResult> BrowseVisitsAsync(OptosAdvanceBrowseQuery query)
        {
            // Moves the listing off the calling thread; BrowseVisitsCore never throws, so the task
            // always completes with a result.
            return Task.Run<OptosAdvanceBrowseResult>(() =>
            {
                return BrowseVisitsCore(query);
            });
        }

        private OptosAdvanceBrowseResult BrowseVisitsCore(OptosAdvanceBrowseQuery query)
        {
            OptosAdvanceBrowseResult result = new OptosAdvanceBrowseResult();

            // Falls back to the generic name "the Optos database" while no file name is held.
            string targetName = mSelectedDatabaseFileName;
            result.IndexTarget = string.IsNullOrEmpty(targetName) ? "the Optos database" : targetName;
            try
            {
                // One Volatile snapshot, so a concurrent repick cannot swap the adapter partway
                // through this listing.
                VantageDatabaseAdapter adapter = Volatile.Read(ref mDatabaseAdapter);
                if (adapter == null)
                {
                    // Which hint appears depends on whether the timer is running: waiting for the
                    // first database read, or turning the watch on.
                    result.FailureSentence = IsRunning
                        ? "The table fills once DradeZa has read the Optos database (a minute on a large archive)."
                        : "Turn on \"Watch the Optos image folder\" above; the table lists the visits in the Optos database.";
                    return result;
                }

                IReadOnlyList<VantageVisit> visits = adapter.ListVisits();
                // Pages by local time, DateTime.Now. The callback takes mLedgerLock once per visit
                // it counts, not once for the whole page.
                result.Page = VantageVisitBrowse.Page(visits, query, DateTime.Now, (VantageVisit visit) => {
                    lock (mLedgerLock)
                    {
                        return VantageVisitBrowse.CountLedgered(visit, mLedger);
                    }
                });
                result.Ok = true;
            }
            catch (Exception ex)
            {
                // Only the exception type name is shown, and Ok keeps its initial value.
                result.FailureSentence = "Listing the Optos visits failed (" + ex.GetType().Name + "). Send support log if it repeats.";
            }
            return result;
        }

        /// <summary>
        /// The handoff's photo count: Optos photos of this eye near the visit's
        /// capture time. Falls back to 1 when the visit cannot be resolved.
        /// </summary>
        private int PhotosOfThisEyeNearby(LORVIDEX.Core.OptosLocal.VantageResolvedIdentity resolved)
        {
            try
            {
                VantageDatabaseAdapter adapter = Volatile.Read(ref mDatabaseAdapter);
                VantageVisit visit;
                // Any missing piece gives 1: no adapter, no session guid, no capture time, or no
                // visit under the session's key.
                if (adapter == null || !resolved.SessionGuid.HasValue || !resolved.CapturedUtcish.HasValue
                    || !adapter.TryGetVisit(VantageVisit.KeyForSession(resolved.SessionGuid.Value), out visit))
                {
                    return 1;
                }
                // Counts photos of the resolved database eye within
                // ImageNet5CloudMatch.PhotoTolerance of the capture time.
                return VantageVisitBrowse.PhotosOfEyeNear(
                    visit, resolved.CapturedUtcish.Value, resolved.DatabaseEye, ImageNet5CloudMatch.PhotoTolerance);
            }
            catch
            {
                return 1;
            }
        }

        internal static LORVIDEX.Core.OptosLocal.OptosLocalBackfillWindow ParseBackfillWindow(string value)
        {
            // Trimmed and lower-cased first, so " 7D " gives seven trailing days. Null, empty or
            // any unknown text falls back to Today.
            switch ((value ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "off":
                    return LORVIDEX.Core.OptosLocal.OptosLocalBackfillWindow.Off;
                case "7d":
                    return LORVIDEX.Core.OptosLocal.OptosLocalBackfillWindow.TrailingDays(7);
                case "30d":
                    return LORVIDEX.Core.OptosLocal.OptosLocalBackfillWindow.TrailingDays(30);
                case "all":
                    return LORVIDEX.Core.OptosLocal.OptosLocalBackfillWindow.AllHistory;
                default:
                    return LORVIDEX.Core.OptosLocal.OptosLocalBackfillWindow.Today;
            }
        }

        public LORVIDEX.Core.OptosLocal.VantageDatabaseDiagnostics CurrentDatabaseDiagnostics
        {
            get { lock (mStateLock) { return mDatabaseDiagnostics; } }
        }

        public string CurrentDatabaseSelectionDetail
        {
            get { lock (mStateLock) { return mDatabaseSelectionDetail; } }
        }

        public IReadOnlyList<OptosLocalDatabaseCandidateDiagnostic> CurrentDatabaseCandidateDiagnostics
        {
            get { lock (mStateLock) { return mDatabaseCandidateDiagnostics; } }
        }

        /// <summary>
        /// The local machine's zone stands in for the clinic's zone.
        /// </summary>
        public string ClinicTimeZoneId
        {
            get { return TimeZoneInfo.Local.Id; }
        }

        /// <summary>
        /// Current offset only, so it moves when daylight saving changes.
        /// </summary>
        public TimeSpan ClinicTimeZoneOffset
        {
            get { return DateTimeOffset.Now.Offset; }
        }

        public void Start()
        {
            // Needs both the enabled flag and an authenticated session. A disabled connector
            // reports "disabled"; an unauthenticated one reports "stopped".
            if (!App.aOptosLocalConnectorEnabled || !StorageMgr.CheckIfAuthenticated())
            {
                SetHealthState(App.aOptosLocalConnectorEnabled ? "stopped" : "disabled");
                return;
            }
            lock (mTimerLock)
            {
                // Calling Start twice keeps the first timer: an existing timer makes this call a
                // no-op.
                if (mTimer != null)
                {
                    return;
                }
                // Fresh generation, telemetry window and start ticks are set before the timer
                // exists, so the first tick sees this run's values.
                mRunGeneration++;
                mPollTelemetryWindow = new PollTelemetryWindow();
                mStartedAtUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                Volatile.Write(ref mWatchdogStartedUtcTicks, mStartedAtUtcTicks);
                SetHealthState("starting");
                mTimer = Windows.System.Threading.ThreadPoolTimer.CreatePeriodicTimer(OnTimerElapsed, PollInterval);
            }
            // Runs only when this call created the timer, after mTimerLock is released.
            RecordStageAsync("optos-local-watch-started", "Optos local connector timer started; vendor storage remains read-only.");
            SweepLeftoverStagingFilesAsync();
        }

        public DateTimeOffset LastActivityUtc
        {
            get
            {
                DateTimeOffset lastPoll = LastPollUtc;
                // Combines watchdog start, last poll (0 when never polled) and last progress
                // ticks; a result of 0 means no activity, which is reported as MinValue.
                long activityTicks = LORVIDEX.Core.Connectors.ConnectorPollClaim.ActivityUtcTicks(
                    Volatile.Read(ref mWatchdogStartedUtcTicks),
                    lastPoll == DateTimeOffset.MinValue ? 0L : lastPoll.UtcDateTime.Ticks,
                    Volatile.Read(ref mLastProgressUtcTicks));
                if (activityTicks != 0L)
                {
                    return new DateTimeOffset(activityTicks, TimeSpan.Zero);
                }
                return DateTimeOffset.MinValue;
            }
        }

        internal void RestartAfterStall(string reason)
        {
            // Stops with health "stalled", then evicts any pass still holding the poll claim, logs
            // whether one was evicted, and starts again. The restart can still end as "stopped" or
            // "disabled" under Start's checks.
            StopCore("stalled");
            bool evicted = mPollClaim.Evict() != LORVIDEX.Core.Connectors.ConnectorPollClaim.NoClaim;
            RecordStageAsync("optos-local-watch-restarted", "reason=" + reason + " evictedStalledPass=" + (evicted ? "True" : "False"));
            Start();
        }

        public void Stop()
        {
            // Unlike RestartAfterStall, a full stop also forgets the store size recorded for the
            // OptosLocal photo lane.
            StopCore("stopped");
            StoreSizeService.Forget("OptosLocal", TransferLane);
        }

        public static void RegisterPreResolvedIdentity(string workingDisplayName, Dictionary<string, string> extractedData, LORVIDEX.Core.Queueing.LocalQueueOwnershipStamp ownership)
        {
            // The extracted identity goes through PrepareHandoffData before it is registered under
            // the working display name with its ownership stamp.
            ConnectorHandoffRegistry.Register(workingDisplayName, LORVIDEX.Core.OptosLocal.VantageIdentityResult.PrepareHandoffData(extractedData), ownership);
        }

        public static Dictionary<string, string> TryTakePreResolvedIdentity(string workingDisplayName)
        {
            return ConnectorHandoffRegistry.TryTake(workingDisplayName);
        }

        public static bool HasPreResolvedIdentityScopeMismatch(string workingDisplayName)
        {
            return ConnectorHandoffRegistry.HasScopeMismatch(workingDisplayName);
        }

        public static bool HasPreResolvedIdentity(string workingDisplayName)
        {
            return ConnectorHandoffRegistry.Has(workingDisplayName);
        }

        public static bool IsOptosWorkingDisplayName(string workingDisplayName)
        {
            // A working name counts as Optos when it carries the "_-optoslocal-_" marker.
            return ConnectorHandoffRegistry.HasMarker(workingDisplayName, "_-optoslocal-_");
        }

        private static void DiscardPreResolvedIdentity(string workingDisplayName)
        {
            ConnectorHandoffRegistry.Discard(workingDisplayName);
        }
    }
}
