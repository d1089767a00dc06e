using System;
using System.Threading;
using System.Threading.Tasks;

using Windows.Storage.Search;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Storage.Streams;
using Windows.Storage;
using Windows.Graphics.Imaging;
using Windows.UI.Xaml.Media.Imaging;
using Windows.Storage.Pickers;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Diagnostics;
using System.Collections.Generic;
using LORVIDEX.Core.Ingest;

namespace AlbeRo.Classes
{
    public static partial class CaptureMgr
    {
        private static Windows.UI.Xaml.Controls.ProgressRing aLiveTowerProgressRing = null;
        private static Windows.UI.Xaml.Controls.TextBlock aLiveTowerProgressText = null;

        private static Windows.Storage.StorageFolder aUnsavedFolder
        {
            get { return App.aUnsavedFolder; }
        }
        private static Windows.Storage.StorageFolder aUploadingFolder
        {
            get { return App.aUploadingFolder; }
        }
        private static Windows.Storage.StorageFolder aImgInboxFolder
        {
            get { return App.aImgInboxFolder; }
        }
        private static Windows.Storage.StorageFolder aWorkingFolder
        {
            get { return App.aWorkingFolder; }
        }
        public static Windows.Storage.StorageFolder mWatchFolder;
        private static Windows.Storage.StorageFolder aAppFolder
        {
            get { return App.aAppFolder; }
        }
        private static string mTempFileNameRoot;
        private static Windows.Storage.ApplicationDataContainer mAppSettings = Windows.Storage.ApplicationData.Current.LocalSettings;

        public static double presetEye;
        private static StorageFileQueryResult newFileQuery;
        private static StorageFileQueryResult workingFileQuery;
        private static bool isWatcherWorking;

        /// <summary>Mutable tally of one inbox round.</summary>
        private sealed class InboxRoundTally
        {
            public long FileCount;
            public long UnsupportedCount;
            public long DroppedCount;
            public long SkippedCount;
            public long FailedCount;
            public long DeferredCount;
            public long SettleExtendedCount;
            public long SettleTimedOutCount;
            public long RenamedCount;
            public long MovedCount;
            public long ImageOwedCount;
            public long OwedReleasedCount;
            public int FilesOverGrace;
            public int WorkingArrivals;
            /// <summary>Working-folder arrival watermark the round's passes have been started through:
            /// a pass starts only when the count exceeds this.</summary>
            public int PassStartedForArrivals;
            /// <summary>When the last working-folder pass was started from here.</summary>
            public long LastPassStartUtcTicks;
            public bool Capped;
            public bool StartPassAtCap;
            public bool WorkingFolderTripped;
            public bool GraceExpired;
            public bool DrainRound;
            public bool TailBatch;
            public long DrainedCount;
            public long DrainCopiedCount;
            public long DrainedImageCount;
            /// <summary>This round's identity in the inbox lock.</summary>
            public long RoundToken;
            /// <summary>The round lost the inbox lock; it stops noting progress.</summary>
            public bool LostRound;
        }

        private static Dictionary<string, string> workingFilesOrigins = new Dictionary<string, string>();
        private static Dictionary<string, string> workingFilesOriginalNames = new Dictionary<string, string>();
        private static readonly object sWorkingFileOriginLock = new object();
        private static Dictionary<string, DateTimeOffset> workingFilesFirstSeenAtUtc = new Dictionary<string, DateTimeOffset>();
        private static readonly LORVIDEX.Core.Diagnostics.InboxArrivalMarks sInboxArrivalMarks = new LORVIDEX.Core.Diagnostics.InboxArrivalMarks();
        private static readonly object sCStoreReceivedWorkingDicomLock = new object();
        private static readonly HashSet<string> sCStoreReceivedWorkingDicomKeys = new HashSet<string>();
        private static readonly Dictionary<string, string> sCStoreSourceKeys = new Dictionary<string, string>();
        private static readonly object sSaveClaimsLock = new object();
        private static readonly Dictionary<Guid, SaveClaim> sSaveClaims = new Dictionary<Guid, SaveClaim>();
        private static long sSaveClaimTokens;
        private static readonly TimeSpan SaveClaimExpiry = TimeSpan.FromMinutes(10);

        private static readonly object sSerPublicationFailedLock = new object();
        private static readonly Dictionary<string, DateTimeOffset> sSerPublicationFailedLastReport = new Dictionary<string, DateTimeOffset>();

        private static readonly LORVIDEX.Core.Ingest.UnsentImageRetryPolicy sUnsentImageRetry = new LORVIDEX.Core.Ingest.UnsentImageRetryPolicy();

        private static readonly TimeSpan CapturePipelineDiagnosticThrottle = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan CapturePipelineSlackThrottle = TimeSpan.FromMinutes(15);
        private static readonly object sCapturePipelineSlackLock = new object();
        private static Dictionary<string, DateTimeOffset> sLastCapturePipelineSlackAlertAt =
            new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
        private static readonly HashSet<string> CapturePipelineSlackAlertStages = new HashSet<string>(StringComparer.Ordinal)
        {
            "publication_failed",
            "transfer_failed",
            "inbox_move_failed",
            "ledger_write_failed",
            "persistent_receipt_failed",
            "persistent_receipt_slot_queue_full",
            "transfer_marker_duplicate",
            "transfer_marker_crosscase",
            "transfer_queue_full",
            "start_gate_timeout",
            "start_gate_stuck",
            diag_LiveLaneDestinationMissing,
            diag_LiveLaneNotStarted,
            diag_LiveLaneSaveException,
            diag_PublicationDestinationMissing,
            diag_PipelineMoveFailed,
            "write_failed"
        };
        private static DateTimeOffset sLastBackgroundUploadGateDiagnosticAt;
        private static DateTimeOffset sLastWorkerBusyDiagnosticAt;

        private static readonly LORVIDEX.Core.Ingest.WorkingPassGate sWorkingPassGate = new LORVIDEX.Core.Ingest.WorkingPassGate();

        private static DateTimeOffset sLastWatchSelfHealAttemptUtc;
        private static int sWatchSelfHealRunning;
        private static readonly TimeSpan WatchSelfHealMinInterval = TimeSpan.FromSeconds(45);
        private static readonly TimeSpan WatchSelfHealAgedWorkingFileAge = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan WorkingPassGateStuckCeiling = TimeSpan.FromMinutes(2);
        private static long sWatchStops;
        private static int sWatchStoppedForSignOut;

        private static readonly InboxCopyLedger sInboxCopyLedger = new InboxCopyLedger();
        private static readonly InboxRetryBook sInboxRetryBook = new InboxRetryBook();
        private static readonly InboxRoundLock sInboxRoundLock = new InboxRoundLock();
        private static readonly InboxRoundLock sInboxSweepLock = new InboxRoundLock();
        private static long sInboxRoundFailedUntilUtcTicks;
        private static long sInboxDiskFullUntilUtcTicks;
        private static readonly DiskFullBackoff sInboxDiskFullBackoff = new DiskFullBackoff();
        private static readonly object sInboxDiskFullLock = new object();
        private static int sInboxRoundScheduled;
        private static long sLastWatchStartUtcTicks;
        private static int sInboxSweeps;
        private static long sLastInboxListingUtcTicks;
        private static long sLastInboxSweepFailureTelemetryUtcTicks;
        private static readonly TimeSpan InboxSettleRelistInterval = TimeSpan.FromSeconds(28);
        private static readonly TimeSpan InboxRoundRelistWindow = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan InboxEventCoalesce = TimeSpan.FromMilliseconds(750);
        private static readonly TimeSpan InboxPassStartSpacing = TimeSpan.FromMilliseconds(500);

        private static readonly Stopwatch sInboxClock = Stopwatch.StartNew();
        private static long sNextStagingRecoveryUtcTicks;

        private static readonly object sWatchHeartbeatLock = new object();
        private static long sLastWatchHeartbeatUtcTicks;
        private static long sReportedWatchPassUtcTicks;
        private static WatchPassObservation sLastWatchPass;
        private static readonly Dictionary<string, DateTime?> sWorkingExamDayCache = new Dictionary<string, DateTime?>();
        private static long sWorkingPassYields;
        private static readonly HistoryBacklogEstimate sWorkingHistoryBacklog = new HistoryBacklogEstimate();
        private static long sWorkingPassTodayYields;
        private static long sWorkingRelists;
        private static long sLastWorkingOrderTelemetryUtcTicks;
        private static readonly WorkingFileClaims sWorkingFileClaims = new WorkingFileClaims();
        private static readonly LiveLaneQueue sLiveLaneQueue = new LiveLaneQueue();
        private static readonly HistoryLaneStatus sHistoryLaneStatus = new HistoryLaneStatus();
        private static readonly HistoryFileTracker sHistoryFiles = new HistoryFileTracker();
        private static int sHistoryStuckReports;
        private const int MaxHistoryStuckReports = 25;
        private static readonly WatchPassObservation sLiveLaneObservation = new WatchPassObservation();
        private static int sPassOnHistory;
        private static int sLiveLaneRunning;
        private static long sLiveLaneSaved;
        private static long sLiveLaneLeftToPass;
        private static long sPassSkippedForLane;
        private static long sHistoryPauses;
        private static long sLastHistoryPauseTelemetryUtcTicks;
        private static readonly AsyncLocal<QuietHistoryScope> sQuietHistoryScope = new AsyncLocal<QuietHistoryScope>();
        private static long sTodayLatchRaisedUtcTicks;
        private static int sTodayRelistPending;
        private static int sPassParkedForUpdate;
        private static readonly WorkingRetryBook sWorkingRetry = new WorkingRetryBook();
        private static long sWorkingWatchArmedTicks;
        private static readonly TimeSpan WorkingWatchRenewAfter = TimeSpan.FromMinutes(20);
        private static long sWorkingRetrySkips;
        private static long sWorkingRetryWakes;
        private static long sWorkingRetryWakeGeneration;
        private static long sWorkingRetryWakeDueTicks;
        private static CancellationTokenSource sWorkingRetryWakeCancel;
        private static readonly object sWorkingRetryWakeLock = new object();
        private static int sWorkingRetryReports;
        private const int MaxWorkingRetryReports = 200;
        private static long sWorkingPassThrows;
        private static int sWorkingPassThrowReports;
        private static long sLastUnpacedThrowReportTicks;

        private static readonly DateTimeOffset sWorkingRetryClockStart = DateTimeOffset.UtcNow;
        private static readonly Stopwatch sWorkingRetryClock = Stopwatch.StartNew();
        private static readonly LORVIDEX.Core.Diagnostics.OncePerKeyGate sUnsupportedFileLogged = new LORVIDEX.Core.Diagnostics.OncePerKeyGate();
        private static readonly LORVIDEX.Core.Diagnostics.OncePerKeyGate sUnsupportedRenameFailedLogged = new LORVIDEX.Core.Diagnostics.OncePerKeyGate();
        private static int sUnsupportedFileGateFullLogged;
        private static int sUnsupportedRenameFailedGateFullLogged;
        private static long sUnsupportedRepeats;
        private static DateTimeOffset sLastWorkingLeftoverRescanUtc;
        private static long sWorkingLeftoverRescans;
        private static long sLastWorkingLeftoverTelemetryUtcTicks;
        private static readonly HashSet<string> sSolosFolderTags = new HashSet<string>(
            new[] { "FDT", "IDT", "MET", "DRT" }, StringComparer.Ordinal);

        private static readonly TimeSpan SolosPdfWaitForXml = TimeSpan.FromSeconds(20);

        private static readonly TimeSpan SolosXmlWithoutPdfGrace = TimeSpan.FromMinutes(16);
        private static readonly Dictionary<string, OwedEventLimiter> sHandoffUnassignedEvents =
            new Dictionary<string, OwedEventLimiter>(StringComparer.Ordinal);

        public static bool IsWatchingFolder
        {
            get { return newFileQuery != null; }
        }

        public static bool IsWatchStartInFlight
        {
            get { return sWorkingPassGate.IsWatchStartInFlight; }
        }

        public static bool IsWorkerWorking
        {
            get { return sWorkingPassGate.IsWorkerWorking || sLiveLaneQueue.IsSaving; }
        }

        internal static bool IsSavingNow
        {
            get
            {
                return (sWorkingPassGate.IsWorkerWorking && Volatile.Read(ref sPassParkedForUpdate) == 0)
                    || sLiveLaneQueue.IsSaving;
            }
        }

        public static bool HistoryLanesPaused
        {
            get { return DiskSpaceGuard.HistoryPaused || ScheduledUpdateService.HistoryYieldsForUpdate; }
        }

        public static DateTimeOffset LastWorkingPassCompletedUtc
        {
            get { return sWorkingPassGate.LastPassCompletedUtc; }
        }

        public static DateTimeOffset LastProductiveIngestUtc
        {
            get { return sWorkingPassGate.LastProductiveWorkUtc; }
        }

        internal static void NoteProductiveIngest()
        {
            sWorkingPassGate.NoteProductiveWork(DateTimeOffset.UtcNow);
        }

        public static int LastWorkingPassFileCount
        {
            get
            {
                WatchPassObservation lastPass;
                lock (sWatchHeartbeatLock)
                {
                    lastPass = sLastWatchPass;
                }
                return lastPass != null ? lastPass.Files : -1;
            }
        }

        public static Task WatchFolder(bool startWatching)
        {
            return Task.Run(() => WatchFolderCoreAsync(startWatching));
        }

        internal static void AllowWatchStarts()
        {
            Volatile.Write(ref sWatchStoppedForSignOut, 0);
        }

        internal static bool WatchStartsHeldForSignOut
        {
            get { return Volatile.Read(ref sWatchStoppedForSignOut) == 1; }
        }

        private static string WatchStartOvertaken(long stopsAtBegin)
        {
            if (Interlocked.Read(ref sWatchStops) != stopsAtBegin)
            {
                return "the watch was stopped (sign-out) after it began";
            }
            if (Volatile.Read(ref sWatchStoppedForSignOut) == 1)
            {
                return "signed out: no start pass since the sign-out";
            }
            return null;
        }

        private static void WatchFolderContentsChanged(IStorageQueryResultBase sender, object args)
        {
            if (isWatcherWorking && InboxRoundIsHeld())
            {
                return;
            }
            StartInboxRoundFromEvent();
        }

        private static void PreProcessWatchFolder()
        {
            PreProcessWatchFolderAndLogAsync();
        }

        private static long InboxRoundsBlockedUntilUtcTicks()
        {
            return Math.Max(Interlocked.Read(ref sInboxRoundFailedUntilUtcTicks),
                            Interlocked.Read(ref sInboxDiskFullUntilUtcTicks));
        }

        private static void NoteInboxDiskFull()
        {
            lock (sInboxDiskFullLock)
            {
                long nowTicks = DateTimeOffset.UtcNow.UtcTicks;
                sInboxDiskFullBackoff.OnDiskFull(nowTicks);
                long until = Math.Max(sInboxDiskFullBackoff.UntilUtcTicks, nowTicks + TimeSpan.FromMinutes(1).Ticks);
                Interlocked.Exchange(ref sInboxDiskFullUntilUtcTicks, until);
            }
        }

        private static void NoteInboxCopySucceeded()
        {
            if (Interlocked.Read(ref sInboxDiskFullUntilUtcTicks) == 0L)
            {
                return;
            }
            lock (sInboxDiskFullLock)
            {
                sInboxDiskFullBackoff.OnSpaceRecovered();
                Interlocked.Exchange(ref sInboxDiskFullUntilUtcTicks, 0L);
            }
        }

        private static long InboxClockTicks()
        {
            return sInboxClock.Elapsed.Ticks + 1L;
        }

        private static bool TryEnterInboxMove(out long token, out bool tookOver)
        {
            return sInboxRoundLock.TryEnter(InboxClockTicks(), out token, out tookOver);
        }

        private static void ExitInboxMove(long token)
        {
            if (!sInboxRoundLock.IsOwner(token))
            {
                return;
            }
            isWatcherWorking = false;
            sInboxRoundLock.Exit(token);
        }

        private static bool InboxRoundIsHeld()
        {
            return sInboxRoundLock.IsHeld(InboxClockTicks());
        }

        private static bool NoteInboxRoundProgress(InboxRoundTally tally)
        {
            if (tally.LostRound || !sInboxRoundLock.NoteProgress(ref tally.RoundToken, InboxClockTicks()))
            {
                tally.LostRound = true;
                return false;
            }
            return true;
        }

        private static void NoteInboxListed()
        {
            Interlocked.Exchange(ref sLastInboxListingUtcTicks, DateTimeOffset.UtcNow.UtcTicks);
        }

        private static DateTimeOffset LastInboxListingUtc
        {
            get { return new DateTimeOffset(Interlocked.Read(ref sLastInboxListingUtcTicks), TimeSpan.Zero); }
        }

        private static QueryOptions BuildInboxQueryOptions()
        {
            QueryOptions options = new QueryOptions();
            string[] extensions =
            {
                ".prn", ".jpg", ".jpeg", ".png", ".bmp", ".pdf", ".tif", ".tiff", ".nikon", ".canon",
                ".xml", ".imageinfo", ".dcm", ".pre", ".jps", ".avi", ".mp4"
            };
            foreach (string extension in extensions)
            {
                options.FileTypeFilter.Add(extension);
            }
            options.FolderDepth = App.aAutoSave ? FolderDepth.Deep : FolderDepth.Shallow;
            return options;
        }

        private static void StartInboxPassIfNewArrivals(InboxRoundTally tally, bool now)
        {
            if (tally.WorkingArrivals <= tally.PassStartedForArrivals)
            {
                return;
            }
            long nowTicks = DateTimeOffset.UtcNow.UtcTicks;
            if (!now && nowTicks - tally.LastPassStartUtcTicks < InboxPassStartSpacing.Ticks)
            {
                return;
            }
            if (StartWorkingFolderPass())
            {
                tally.PassStartedForArrivals = tally.WorkingArrivals;
                tally.LastPassStartUtcTicks = nowTicks;
            }
        }

        private static void RewireInboxWatcher()
        {
            StorageFileQueryResult query = newFileQuery;
            if (query != null)
            {
                query.ContentsChanged -= WatchFolderContentsChanged;
                query.ContentsChanged += WatchFolderContentsChanged;
            }
        }

        private static void PostIncomingFileTower(StorageFile newFile)
        {
            try
            {
                string device = Utils.GetFileNamePart(System.IO.Path.GetFileNameWithoutExtension(newFile.Name).ToLower(), "device");
                if (!string.IsNullOrEmpty(device))
                {
                    App.PostLiveTower(true, device.ToUpper() + " Sending", false, false);
                }
                else
                {
                    App.PostLiveTower(true, "Processing", false, false);
                }
            }
            catch
            {
            }
        }

        private static void RecordInboxOutcome(StorageFile newFile, string listedPath, InboxFileOutcome outcome)
        {
            try
            {
                string path = newFile.Path;
                if (!string.Equals(listedPath, path, StringComparison.OrdinalIgnoreCase))
                {
                    sInboxRetryBook.NoteDone(listedPath);
                }

                string deferredKind = InboxFileOutcome.Deferred.ToString();
                var culture = System.Globalization.CultureInfo.InvariantCulture;

                if (!InboxBatchRules.IsFailure(outcome))
                {
                    int priorFailures = string.Equals(sInboxRetryBook.KindFor(path), deferredKind, StringComparison.Ordinal)
                        ? 0
                        : sInboxRetryBook.FailuresFor(path);
                    sInboxRetryBook.NoteDone(path);
                    if (outcome == InboxFileOutcome.Deferred)
                    {
                        sInboxRetryBook.NoteFailure(path, InboxFileOutcome.Deferred, DateTimeOffset.UtcNow);
                    }
                    if (priorFailures > 0 && outcome != InboxFileOutcome.Skipped)
                    {
                        bool saved = outcome == InboxFileOutcome.Moved || outcome == InboxFileOutcome.Renamed;
                        var owedProps = new Dictionary<string, string>
                        {
                            { "connector", "inbox" },
                            { "key", path },
                            { "reason", outcome.ToString() },
                            { "failures", priorFailures.ToString(culture) }
                        };
                        App.LogTelemetry(saved ? "ImageOwedSaved" : "InboxOwedFileGone", null, owedProps, null);
                    }
                    return;
                }

                bool wasDeferred = string.Equals(sInboxRetryBook.KindFor(path), deferredKind, StringComparison.Ordinal);
                InboxRetryEntry entry = sInboxRetryBook.NoteFailure(path, outcome, DateTimeOffset.UtcNow);
                if (entry == null)
                {
                    return;
                }
                if (entry.Failures == 1 || wasDeferred)
                {
                    var owedProps = new Dictionary<string, string>
                    {
                        { "connector", "inbox" },
                        { "key", path },
                        { "reason", outcome.ToString() }
                    };
                    App.LogTelemetry("ImageOwed", null, owedProps, null);
                }

                var retryProps = new Dictionary<string, string>
                {
                    { "fileName", newFile.Name ?? string.Empty },
                    { "subfolder", System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(path) ?? string.Empty) },
                    { "kind", outcome.ToString() },
                    { "failures", entry.Failures.ToString(culture) },
                    { "nextRetryMinutes", (entry.NextRetryUtc - DateTimeOffset.UtcNow).TotalMinutes.ToString("0.#", culture) },
                    { "firstFailureUtc", entry.FirstFailureUtc.ToString("o", culture) },
                    { "retryWaiting", sInboxRetryBook.Count.ToString(culture) }
                };
                App.LogTelemetry("InboxFileRetry", null, retryProps, null);
            }
            catch
            {
            }
        }
    }
}
