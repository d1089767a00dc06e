/*
 * Holds the shared static state behind the inbox watcher and the small helpers that coordinate it.
 * A folder change event starts an inbox round unless the watcher is working and a live round holds
 * the inbox lock. A round takes that lock with TryEnterInboxMove, refreshes it through
 * NoteInboxRoundProgress and releases it with ExitInboxMove, all stamped by the same monotonic
 * clock. Per-file results go to RecordInboxOutcome, which keeps the retry book and telemetry
 * current. Working-folder passes started from a round are gated by the tally's arrival watermark
 * and a spacing interval.
 */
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

        /// <summary>
        /// Each folder accessor reads App's field on every access, so a folder App replaces later
        /// is picked up without resetting anything here.
        /// </summary>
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

        /// <summary>Mutable tally of one inbox round.</summary>
        private sealed partial class InboxRoundTally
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
            /// <summary>
            /// Compared with PassStartedForArrivals in StartInboxPassIfNewArrivals, where a pass
            /// starts only when this count has moved past that watermark.
            /// </summary>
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

        private static long sSaveClaimTokens;

        private static int sWatchSelfHealRunning;
        private static long sWatchStops;
        private static int sWatchStoppedForSignOut;

        private static long sInboxRoundFailedUntilUtcTicks;
        private static long sInboxDiskFullUntilUtcTicks;
        private static int sInboxRoundScheduled;
        private static long sLastWatchStartUtcTicks;
        private static int sInboxSweeps;
        private static long sLastInboxListingUtcTicks;
        private static long sLastInboxSweepFailureTelemetryUtcTicks;

        private static long sNextStagingRecoveryUtcTicks;

        private static long sLastWatchHeartbeatUtcTicks;
        private static long sReportedWatchPassUtcTicks;
        private static WatchPassObservation sLastWatchPass;
        private static long sWorkingPassYields;
        private static long sWorkingPassTodayYields;
        private static long sWorkingRelists;
        private static long sLastWorkingOrderTelemetryUtcTicks;
        private static int sHistoryStuckReports;
        private const int MaxHistoryStuckReports = 25;
        private static int sPassOnHistory;
        private static int sLiveLaneRunning;
        private static long sLiveLaneSaved;
        private static long sLiveLaneLeftToPass;
        private static long sPassSkippedForLane;
        private static long sHistoryPauses;
        private static long sLastHistoryPauseTelemetryUtcTicks;
        private static long sTodayLatchRaisedUtcTicks;
        private static int sTodayRelistPending;
        private static int sPassParkedForUpdate;
        private static long sWorkingWatchArmedTicks;
        private static long sWorkingRetrySkips;
        private static long sWorkingRetryWakes;
        private static long sWorkingRetryWakeGeneration;
        private static long sWorkingRetryWakeDueTicks;
        private static CancellationTokenSource sWorkingRetryWakeCancel;
        private static int sWorkingRetryReports;
        private const int MaxWorkingRetryReports = 200;
        private static long sWorkingPassThrows;
        private static int sWorkingPassThrowReports;
        private static long sLastUnpacedThrowReportTicks;

        private static int sUnsupportedFileGateFullLogged;
        private static int sUnsupportedRenameFailedGateFullLogged;
        private static long sUnsupportedRepeats;
        private static long sWorkingLeftoverRescans;
        private static long sLastWorkingLeftoverTelemetryUtcTicks;

        /// <summary>
        /// True whenever a query object exists, whether or not a start is still completing;
        /// IsWatchStartInFlight covers that case.
        /// </summary>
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

        /// <summary>
        /// Differs from IsWorkerWorking in one case: a working pass parked for an update
        /// (sPassParkedForUpdate nonzero) counts as working but not as saving; a live-lane save
        /// counts as both.
        /// </summary>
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

        /// <summary>
        /// Takes the reference under sWatchHeartbeatLock and returns -1 when no pass has been
        /// observed yet, so callers can tell that apart from a pass of zero files.
        /// </summary>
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

        /// <summary>
        /// Runs StartWatch on the thread pool, off the calling thread; the same flag chooses
        /// between starting and stopping.
        /// </summary>
        public static Task WatchFolder(bool startWatching)
        {
            return Task.Run(() => StartWatch(startWatching));
        }

        /// <summary>
        /// Sets the sign-out hold back to 0; WatchStartsHeldForSignOut reports it held only while
        /// it reads 1.
        /// </summary>
        internal static void AllowWatchStarts()
        {
            Volatile.Write(ref sWatchStoppedForSignOut, 0);
        }

        internal static bool WatchStartsHeldForSignOut
        {
            get { return Volatile.Read(ref sWatchStoppedForSignOut) == 1; }
        }

        /// <summary>
        /// stopsAtBegin is the sWatchStops value read when the start began, and any later stop
        /// makes them differ. The stop check comes first, so a stop during the start is reported
        /// even if the hold has since been cleared. Null means nothing has overtaken the start.
        /// </summary>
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

        /// <summary>
        /// While the watcher is working and the round lock is still held, the event is dropped
        /// here; otherwise it starts a round.
        /// </summary>
        private static void WatchFolderContentsChanged(IStorageQueryResultBase sender, object args)
        {
            if (isWatcherWorking && InboxRoundIsHeld())
            {
                return;
            }
            StartInboxRoundFromEvent();
        }

        /// <summary>
        /// Combines the failure backoff and the disk-full backoff, and the later deadline wins.
        /// Example: failures block until now+30s and disk-full until now+2min, so rounds stay
        /// blocked until now+2min. A result of 0 means neither is set.
        /// </summary>
        private static long InboxRoundsBlockedUntilUtcTicks()
        {
            return Math.Max(Interlocked.Read(ref sInboxRoundFailedUntilUtcTicks),
                            Interlocked.Read(ref sInboxDiskFullUntilUtcTicks));
        }

        /// <summary>
        /// The lock serializes changes to the backoff object, and the Interlocked write lets
        /// readers that skip the lock see the new deadline. The block lasts at least one minute
        /// even when the backoff reports an earlier time.
        /// </summary>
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

        /// <summary>
        /// If no disk-full deadline is set, it returns without taking the lock. Otherwise it resets
        /// the backoff and clears the deadline together.
        /// </summary>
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

        /// <summary>
        /// Elapsed ticks are never negative, so adding 1 keeps every stamp at 1 or more and never
        /// 0.
        /// </summary>
        private static long InboxClockTicks()
        {
            return sInboxClock.Elapsed.Ticks + 1L;
        }

        /// <summary>
        /// Stamps the attempt with the inbox clock. The token identifies this round in later
        /// progress and exit calls. tookOver is passed through from the lock unchanged.
        /// </summary>
        private static bool TryEnterInboxMove(out long token, out bool tookOver)
        {
            return sInboxRoundLock.TryEnter(InboxClockTicks(), out token, out tookOver);
        }

        /// <summary>
        /// Only the current owner clears isWatcherWorking and exits. A round that lost the lock
        /// returns here, so it cannot clear the flag or release the lock of the round that now
        /// holds it.
        /// </summary>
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

        /// <summary>
        /// Once LostRound is set it stays set, and later calls return false without touching the
        /// lock again. The token is passed by reference so the lock can update it.
        /// </summary>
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

        /// <summary>
        /// Limits the query to the listed extensions. With auto-save on it lists subfolders too;
        /// with it off, only the top level.
        /// </summary>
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

        /// <summary>
        /// Example: arrivals 5, watermark 3, last start two seconds ago. With now false and a
        /// longer spacing it waits; with now true it starts at once. The watermark and time move
        /// only when StartWorkingFolderPass reports a start, so a refused start is tried again on
        /// the next call.
        /// </summary>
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

        /// <summary>
        /// Removing before adding keeps one subscription of this handler when the wiring runs
        /// again, instead of stacking duplicate event calls.
        /// </summary>
        private static void RewireInboxWatcher()
        {
            StorageFileQueryResult query = newFileQuery;
            if (query != null)
            {
                query.ContentsChanged -= WatchFolderContentsChanged;
                query.ContentsChanged += WatchFolderContentsChanged;
            }
        }

        /// <summary>
        /// Shows the device part of the lower-cased name in upper case, or a generic label when the
        /// name has none. Any exception is swallowed so a status update never disturbs the file's
        /// handling.
        /// </summary>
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
                // A path that differs from the listed one, ignoring case, means the file moved or
                // was renamed after listing, so the entry under the old path is cleared.
                string path = newFile.Path;
                if (!string.Equals(listedPath, path, StringComparison.OrdinalIgnoreCase))
                {
                    sInboxRetryBook.NoteDone(listedPath);
                }

                string deferredKind = InboxFileOutcome.Deferred.ToString();
                var culture = System.Globalization.CultureInfo.InvariantCulture;

                if (!InboxBatchRules.IsFailure(outcome))
                {
                    // Failures counted under a Deferred entry are not treated as owed, so a file
                    // that was only deferred reports no owed-image recovery.
                    int priorFailures = string.Equals(sInboxRetryBook.KindFor(path), deferredKind, StringComparison.Ordinal)
                        ? 0
                        : sInboxRetryBook.FailuresFor(path);
                    sInboxRetryBook.NoteDone(path);
                    // A deferral clears any earlier entry and then records a fresh Deferred entry,
                    // which the later wasDeferred check detects.
                    if (outcome == InboxFileOutcome.Deferred)
                    {
                        sInboxRetryBook.NoteFailure(path, InboxFileOutcome.Deferred, DateTimeOffset.UtcNow);
                    }
                    // Moved or Renamed means the owed image was saved. Any other non-failure
                    // except Skipped means the owed file is gone. Skipped logs nothing.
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

                // This is read before NoteFailure replaces the entry's kind, so a failure after a
                // deferral is still known to have followed one.
                bool wasDeferred = string.Equals(sInboxRetryBook.KindFor(path), deferredKind, StringComparison.Ordinal);
                InboxRetryEntry entry = sInboxRetryBook.NoteFailure(path, outcome, DateTimeOffset.UtcNow);
                if (entry == null)
                {
                    return;
                }
                // ImageOwed is logged on the first failure, or when the file was only deferred
                // before, so repeated failures don't log it again. A null entry from the book
                // skips all telemetry for this failure.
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

                // Logged for every recorded failure. The minutes until the next retry are rounded
                // to one decimal, and retryWaiting is the book's size after this entry was
                // recorded.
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
