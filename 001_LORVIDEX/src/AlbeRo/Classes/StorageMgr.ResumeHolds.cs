/*
 * Decides whether background upload resumes and unsaved patient retries may run now, and writes
 * their once-only logs and telemetry. Each gate method runs ordered checks and returns the first
 * matching short reason string, or null when nothing holds. The session stop reason is set once by
 * StopUploadingResume, and UnsavedPatientRetryBlockReason copies it into the retry book the first
 * time it sees it. ObserveRecordTransfers tallies an image's background upload operations and
 * tracks byte progress to find stalled ones, and CancelPersistedTransfers can cancel those. The
 * logging helpers drop repeats through per-image or per-reason trackers and swallow their own
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using Windows.Foundation;
using Windows.Networking.BackgroundTransfer;
using Windows.Networking.Connectivity;
using Windows.Storage;
using LORVIDEX.Core.Updates;
using LORVIDEX.Core.Queueing;
using AlbeRo.Entities;

namespace AlbeRo.Classes
{
    public partial class StorageMgr
    {
        /// <summary>
        /// Returns why an unsaved patient retry attempt should hold, or null when it may run now.
        /// </summary>
        private static string UnsavedPatientRetryBlockReason(bool evidenceNudge = false)
        {
            // A stopped uploading resume stops the unsaved retry too
            if (Volatile.Read(ref sUploadingResumeStopReason) != null && !sUploadingResumeStopMirrored)
            {
                // Mirror the stop into the retry book once
                sUploadingResumeStopMirrored = true;
                // Guid.Empty is passed because the stop belongs to the whole session, not to one
                // image; the stop is logged only when the book's Stop call returns true.
                if (sUnsavedPatientRetryBook.Stop("resume-auth", DateTimeOffset.UtcNow))
                {
                    LogUnsavedPatientRetryStopped("resume-auth", sUploadingResumeStopReason, Guid.Empty);
                }
            }
            // The checks run in a fixed order and the first match wins, so a stop outranks
            // everything else; with autosave off and no connection the result is "autosave-off",
            // not "offline".
            if (IsUnsavedPatientRetryStoppedNow()) { return "stopped-" + sUnsavedPatientRetryBook.StopReason; }
            if (!App.aAutoSave) { return "autosave-off"; }
            if (!CheckIfAuthenticated()) { return "signed-out"; }
            if (!App.IsConnectedToInternet()) { return "offline"; }
            if (App.aCurrentView == typeof(ManageImgsPage)) { return "unsaved-page"; }
            if (App.aCurrentView == typeof(SaveImgsPage)) { return "save-page"; }
            if (Volatile.Read(ref sUnsavedAutoSaveDrainActive) != 0) { return "unsaved-drain-running"; }
            // An evidence nudge skips only the live-ingest check; every other hold still applies.
            if (!evidenceNudge && CaptureMgr.IsWorkerWorking) { return "live-ingest"; }
            if (ScheduledUpdateService.HistoryYieldsForUpdate) { return "update-waiting"; }
            if (IsLiveUploadBlockingResume()) { return "live-upload"; }
            if (IsCostedNetworkNow()) { return "costed-network"; }
            if (DiskSpaceGuard.WaitingAfterDiskFull) { return "disk-full-wait"; }
            return null;
        }

        /// <summary>
        /// Is the image held in the gallery page's selected, filthy or dirty lists?
        /// </summary>
        private bool IsHeldByAppScreens(Guid imageId)
        {
            // Only the gallery page holds images in these lists
            if (App.aCurrentView != typeof(GalleryGridPage)) { return false; }
            // Any exception while reading the lists returns true, so the image is treated as held
            // rather than risk releasing a file that is still in use.
            try
            {
                // All three gallery lists are checked; a null list is skipped rather than counted
                // as holding.
                ObservableCollection<Img>[] collections = { mSelectedImgs, mChangedImgs, mDirtyImgs };
                foreach (ObservableCollection<Img> collection in collections)
                {
                    if (collection == null) { continue; }
                    // Iterating a copy keeps the loop body off the live collection while it is
                    // being read.
                    foreach (Img held in collection.ToArray())
                    {
                        if (held != null && held.Id == imageId) { return true; }
                    }
                }
                return false;
            }
            catch (Exception) { return true; } // unknown ownership means hold the file
        }

        /// <summary>
        /// Releases the retry's hold on the record when it is the one held.
        /// </summary>
        internal static void ReleaseUnsavedPatientRetryHold(Guid imageId)
        {
            // Fast exit when no unsaved retry is running, so the lock is not taken.
            if (!IsInUnsavedPatientRetry) { return; }
            lock (sUnsavedPatientRetryRecordLock)
            {
                // Only the record the retry currently holds is cleared; any other id leaves the
                // hold in place.
                if (sUnsavedPatientRetryRecordId == imageId) { sUnsavedPatientRetryRecordId = Guid.Empty; }
            }
        }

        /// <summary>
        /// Marks that an upsert was refused for this image during the unsaved retry; noting the
        /// same image again keeps a single entry.
        /// </summary>
        internal static void NoteUpsertRefusedForUnsavedRetry(Guid imageId)
        {
            sUpsertRefusedForUnsavedRetry[imageId] = 1;
        }

        /// <summary>
        /// Reads and clears the flag.
        /// </summary>
        internal static bool TakeUpsertRefusedForUnsavedRetry(Guid imageId)
        {
            byte ignored;
            // TryRemove returns true only when a note existed and removes it at the same time, so
            // a second take returns false until the image is noted again.
            return sUpsertRefusedForUnsavedRetry.TryRemove(imageId, out ignored);
        }

        // The stage label parsed out of a diagnostic detail ("stage=..."), up to the next space.
        private static string StageOf(string diagnosticDetail)
        {
            // Null or blank detail gives "none", which keeps it apart from detail that has no
            // stage marker.
            if (string.IsNullOrWhiteSpace(diagnosticDetail)) { return "none"; }
            // The match is ordinal and case-sensitive, so "Stage=" is not found and gives
            // "unlabelled".
            int markerIndex = diagnosticDetail.IndexOf("stage=", StringComparison.Ordinal);
            if (markerIndex < 0) { return "unlabelled"; }
            markerIndex += "stage=".Length;
            int end = diagnosticDetail.IndexOf(' ', markerIndex);
            // Example: "step stage=upload id=5" finds the marker at 5, starts at 11, finds the
            // next space at 17 and returns "upload"; "stage=commit" has no space after it and
            // returns "commit".
            return end < 0 ? diagnosticDetail.Substring(markerIndex) : diagnosticDetail.Substring(markerIndex, end - markerIndex);
        }

        /// <summary>
        /// Logs that unsaved patient retries stopped for this session.
        /// </summary>
        private static void LogUnsavedPatientRetryStopped(string reason, string signal, Guid imageId)
        {
            try
            {
                // A null signal shows as "(none)" in the error log but as an empty string in
                // telemetry.
                Utils.WriteErrorLogAsync(Utils.ErrorCategory.Save.ToString(),
                    string.Format("reason={0} signal={1} imageId={2}", reason, signal ?? "(none)", imageId),
                    "IA-195 unsaved patient retry stopped for this session");
                // Guid.Empty, used for a session-wide stop, is sent as an empty imageId; the
                // attempt count is read from the retry book when this runs.
                App.LogTelemetry("UnsavedPatientRetryStopped", null,
                    new Dictionary<string, string>
                    {
                        { "stopped", reason },
                        { "authSignal", signal ?? string.Empty },
                        { "imageId", imageId == Guid.Empty ? string.Empty : imageId.ToString("D") }
                    },
                    new Dictionary<string, double>
                    {
                        { "sessionAttempts", sUnsavedPatientRetryBook.Attempts }
                    });
            }
            catch { }
        }

        // Returns why an uploading resume should hold, or null when it may start.
        private static string UploadingResumeHeldBy()
        {
            // A smaller set of checks than the unsaved retry gate, again in order with the first
            // match winning.
            if (!CheckIfAuthenticated()) { return "signed-out"; }
            if (!App.IsConnectedToInternet()) { return "offline"; }
            if (App.aCurrentView == typeof(ManageImgsPage)) { return "unsaved-page"; }
            if (ScheduledUpdateService.HistoryYieldsForUpdate) { return "update-waiting"; }
            return null;
        }

        /// <summary>
        /// Logs a held resume while records are waiting, once per change of reason.
        /// </summary>
        private static void NoteUploadingResumeHeld(string heldBy, DateTimeOffset nowUtc)
        {
            try
            {
                // Nothing is logged while no waiting records have been found.
                int founded = Volatile.Read(ref sUploadingResumeRecordsFound);
                if (founded <= 0) { return; }
                // The tracker is keyed by Guid.Empty and the reason, so all records share one
                // stream and a log appears only when ShouldLog allows that reason.
                if (!sUploadingResumeHeldNotes.ShouldLog(Guid.Empty, heldBy, nowUtc)) { return; }
                var metrics = new Dictionary<string, double>
                {
                    { "records", founded },
                    { "sinceLastRunMinutes", UploadingResumePolicy.WholeMinutes(sLastUploadingResumeAttemptUtc, nowUtc) }
                };
                // Only a drain-busy hold adds how long the drain has been running.
                if (string.Equals(heldBy, "drain-busy", StringComparison.Ordinal))
                {
                    // How long the drain that owns the hold has been running
                    metrics["drainRunningMinutes"] = UploadingResumePolicy.WholeMinutes(
                        new DateTimeOffset(Interlocked.Read(ref sLocalQueueDrainStartedUtcTicks), TimeSpan.Zero), nowUtc);
                }
                App.LogTelemetry("UploadingResumeHeld", null,
                    new Dictionary<string, string> { { "heldBy", heldBy } }, metrics);
            }
            catch { }
        }

        /// <summary>
        /// Is an upload transmitting right now, with recent progress? The decision lives in
        /// <see cref="ScheduledUpdatePolicy.IsUploadInFlightBlocking"/>.
        /// </summary>
        private static bool IsLiveUploadBlockingResume()
        {
            // Passes the current time and the newest upload start and progress times, so the
            // policy can judge whether an in-flight upload is still making progress.
            return ScheduledUpdatePolicy.IsUploadInFlightBlocking(
                DateTimeOffset.UtcNow,
                UploadsInFlight,
                NewestUploadProgressUtc,
                NewestUploadStartedUtc);
        }

        /// <summary>
        /// Records the first stop reason for this session and logs it once.
        /// </summary>
        private static void StopUploadingResume(string reason, string signal, Guid imageId)
        {
            // CompareExchange stores the reason only while none is set, so the first caller wins;
            // a later call, even with a different reason, returns here and logs nothing.
            if (Interlocked.CompareExchange(ref sUploadingResumeStopReason, reason, null) != null) { return; }
            try
            {
                // Also an error-log line
                Utils.WriteErrorLogAsync(Utils.ErrorCategory.Save.ToString(),
                    string.Format("reason={0} signal={1} imageId={2}", reason, signal ?? "(none)", imageId),
                    "IA-178 Uploading resume stopped for this session");
                // Unlike the unsaved retry log, the image id is always written in full, including
                // an empty id.
                App.LogTelemetry("UploadingResumeStopped", null,
                    new Dictionary<string, string>
                    {
                        { "uploadingResumeStopped", reason },
                        { "authSignal", signal ?? string.Empty },
                        { "imageId", imageId.ToString("D") }
                    },
                    new Dictionary<string, double> { { "sessionApiAttempts", sUploadingResumeApiAttempts } });
            }
            catch { }
        }

        /// <summary>
        /// Logs that the attempt cap was reached, once per session.
        /// </summary>
        private static void StopUploadingResumeApiOnce()
        {
            // The flag is set before logging, so a failed telemetry call is not retried.
            if (sUploadingResumeApiCapReported) { return; }
            sUploadingResumeApiCapReported = true;
            try
            {
                // The cap is reported under the same event name as a stop but does not set
                // sUploadingResumeStopReason.
                App.LogTelemetry("UploadingResumeStopped", null,
                    new Dictionary<string, string> { { "uploadingResumeStopped", "cap" } },
                    new Dictionary<string, double> { { "sessionApiAttempts", sUploadingResumeApiAttempts } });
            }
            catch { }
        }

        // Classifies the record's expected source blobs against this image's own upload operations.
        private UploadingResumePolicy.BlobState ClassifyUploadingRecordBlobs(Img img, List<UploadOperation> backgroundUploads)
        {
            // The expected file names depend on the local thumbnail setting, the file type and the
            // image's three URLs.
            var expected = UploadingResumePolicy.ExpectedSourceFileNames(App.aCreateLocalThumbnails, img.FileType, img.HdImgUrl, img.ThumbnailUrl, img.ImgUrl);
            // Only this image's operations are classified, taken as a snapshot so the
            // classification works on a fixed set.
            var imgOperations = SnapshotUploadOperations(GetImgUploadOperations(backgroundUploads, img));
            return UploadingResumePolicy.ClassifyBlobs(expected, imgOperations);
        }

        /// <summary>
        /// Is a transfer of this image busy right now?
        /// </summary>
        private bool IsUploadingRecordBusy(Img img, List<UploadOperation> backgroundUploads)
        {
            // Uses the same per-operation observation as resume decisions, timed at the current
            // moment.
            var observed = ObserveRecordTransfers(img, backgroundUploads, DateTimeOffset.UtcNow);
            return UploadingResumePolicy.IsBusy(observed.Verdict);
        }

        /// <summary>
        /// Is a costed network profile active right now? No connection profile returns false.
        /// </summary>
        private static bool IsCostedNetworkNow()
        {
            try
            {
                ConnectionProfile profile = NetworkInformation.GetInternetConnectionProfile();
                // No internet profile means no cost evidence, so this does not hold the resume.
                if (profile == null) { return false; }
                ConnectionCost cost = profile.GetConnectionCost();
                // A null cost gives false; otherwise the policy weighs roaming, data limits and
                // background restriction.
                return cost != null && UploadingResumePolicy.IsCostedNetwork(
                    cost.Roaming, cost.OverDataLimit, cost.ApproachingDataLimit, cost.BackgroundDataUsageRestricted);
            }
            catch (Exception) { return false; } // no cost evidence
        }

        /// <summary>
        /// Logs a costed-network hold once per image per session.
        /// </summary>
        private static void LogUploadingResumeCostedOnce(Guid imageId, bool stalledTransfers)
        {
            // First returns true only the first time for an image, so each image gets at most one
            // costed-network log.
            if (!sUploadingResumeCostedLogged.First(imageId)) { return; }
            AppendUploadingResumeCostedAsync(imageId, stalledTransfers);
        }

        /// <summary>
        /// The per-record background transfer view, built from this image's own operations
        /// with byte-progress liveness.
        /// </summary>
        private UploadingTransferView ObserveRecordTransfers(Img img, List<UploadOperation> backgroundUploads, DateTimeOffset nowUtc)
        {
            // Ownership is checked once up front, whether or not any operations are found.
            var view = new UploadingTransferView { OwnedByThisProcess = IsUploadInFlight(img.Id) };
            int active = 0; int stalled = 0;
            var statuses = new List<string>();
            foreach (UploadOperation operation in GetImgUploadOperations(backgroundUploads, img))
            {
                try
                {
                    // Progress is read once per operation so every total and the status come from
                    // the same reading.
                    BackgroundUploadProgress progress = operation.Progress;
                    var status = ToCoreTransferStatus(progress.Status);
                    // Counts and byte totals include every readable operation, busy or not.
                    view.Operations++;
                    view.BytesSent += progress.BytesSent;
                    view.TotalBytes += progress.TotalBytesToSend;
                    statuses.Add(DescribeTransferStatus(status));
                    // Only operations the policy classifies as busy get stall tracking; idle,
                    // completed or failed ones stop here.
                    if (UploadingResumePolicy.ClassifyTransfer(status, null) !=
                        UploadingResumePolicy.TransferState.Busy) { continue; }
                    active++;
                    // The tracker is fed the bytes sent for this operation and returns the time
                    // the policy then checks for a stall against now.
                    DateTimeOffset observedStalled = sUploadingTransferProgress.Observe(operation.Guid, progress.BytesSent, nowUtc);
                    if (UploadingResumePolicy.IsPersistedTransferStalled(observedStalled, nowUtc))
                    {
                        stalled++;
                        view.StalledOperations.Add(operation);
                        // The earliest stall time is kept; operations stalled since minute 3 and
                        // minute 7 give minute 3.
                        if (observedStalled < view.StalledSinceUtc) { view.StalledSinceUtc = observedStalled; }
                    }
                }
                catch (Exception) { } // an unreadable operation is skipped
            }
            // The verdict combines this process's ownership with the counts of active and stalled
            // operations.
            view.Verdict = UploadingResumePolicy.ClassifyBusy(view.OwnedByThisProcess, active, stalled);
            // Statuses are joined in operation order, such as "running,paused"; no readable
            // operations gives "none".
            view.Statuses = statuses.Count == 0 ? "none" : string.Join(",", statuses);
            return view;
        }

        private static string DescribeTransferStatus(UploadingResumePolicy.TransferStatus status)
        {
            // Maps each status to a short lower-case label for telemetry; any unlisted value
            // becomes "unknown".
            switch (status)
            {
                case UploadingResumePolicy.TransferStatus.Idle: return "idle";
                case UploadingResumePolicy.TransferStatus.Running: return "running";
                case UploadingResumePolicy.TransferStatus.Paused: return "paused";
                case UploadingResumePolicy.TransferStatus.Completed: return "completed";
                case UploadingResumePolicy.TransferStatus.Canceled: return "canceled";
                case UploadingResumePolicy.TransferStatus.Error: return "error";
                default: return "unknown";
            }
        }

        private static Guid UploadOperationGuid(UploadOperation operation)
        {
            try
            {
                // A null operation, or one whose Guid throws, gives Guid.Empty instead of an
                // exception.
                return operation == null ? Guid.Empty : operation.Guid;
            }
            catch (Exception) { return Guid.Empty; }
        }

        /// <summary>
        /// Cancels each operation by attaching to it, then cancelling and closing the attach.
        /// Returns how many were cancelled; an operation that throws is skipped.
        /// </summary>
        private static int CancelPersistedTransfers(IEnumerable<UploadOperation> operations)
        {
            int cancelled = 0;
            foreach (UploadOperation operation in operations)
            {
                try
                {
                    // Cancelling the attach operation is what cancels the persisted transfer;
                    // Close then releases the attach handle.
                    IAsyncOperationWithProgress<UploadOperation, UploadOperation> attach = operation.AttachAsync();
                    attach.Cancel();
                    attach.Close();
                    // The count rises only after attach, cancel and close all succeed, so a
                    // throwing operation is neither counted nor allowed to stop the loop.
                    cancelled++;
                }
                catch (Exception) { }
            }
            return cancelled;
        }

        /// <summary>
        /// Logs a busy record once per image per session.
        /// </summary>
        private static void LogUploadingRecordBusyOnce(Guid imageId, StorageFile record, UploadingTransferView transfers, DateTimeOffset nowUtc)
        {
            // The first busy sighting of an image is logged; later ones for the same image are
            // dropped.
            if (!sUploadingResumeBusyLogged.First(imageId)) { return; }
            AppendUploadingRecordBusyAsync(imageId, record, transfers, nowUtc);
        }

        /// <summary>
        /// Notes that an image's uploads finished before its status insert.
        /// </summary>
        internal static void NoteUploadsFinishedBeforeInsert(Img img, bool isRetrying, ulong bytesSent)
        {
            try
            {
                // A null image is ignored, and exceptions are swallowed so the upload path calling
                // this never fails on logging.
                if (img == null) { return; }
                AppendUploadsFinishedBeforeInsertAsync(img.Id, img.IsUnassigned(), isRetrying, bytesSent);
            }
            catch { }
        }

        /// <summary>
        /// Logs a resume decision once per image and decision.
        /// </summary>
        private static void LogUploadingResumeDecision(Guid imageId, StorageFile record, string decision, UploadingTransferView transfers, DateTimeOffset quietSince, DateTimeOffset nowUtc)
        {
            // Repeats are filtered by image and decision together, so a changed decision for the
            // same image can still be logged when ShouldLog allows it.
            if (!sUploadingResumeDecisions.ShouldLog(imageId, decision, nowUtc)) { return; }
            AppendUploadingResumeDecisionAsync(imageId, record, decision, transfers, quietSince, nowUtc);
        }

        /// <summary>
        /// Resume telemetry from the record's own dates and the facts of the route it took.
        /// Never throws.
        /// </summary>
        private static void LogUploadingResume(Img img, StorageFile record, string outcome, string route, string movedBy, DateTimeOffset lastWrite, DateTimeOffset quietSince, DateTimeOffset nowUtc, long durationMs, Exception error = null, string authSignal = null, bool tokenRefreshed = false, int cancelledStalledTransfers = 0)
        {
            try
            {
                // A null image throws here and is swallowed by the catch, so no telemetry is sent.
                var properties = new Dictionary<string, string>
                {
                    { "imageId", img.Id.ToString("D") },
                    { "outcome", outcome ?? string.Empty },
                    { "fileType", img.FileType ?? string.Empty },
                    { "patientAssigned", img.IsUnassigned() ? "false" : "true" },
                    { "retryUploads", App.aRetryUploads ? "true" : "false" }
                };
                // Optional facts are added only when present, so absent ones are left out of the
                // properties rather than sent empty.
                if (route != null) { properties["route"] = route; }
                if (movedBy != null) { properties["movedBy"] = movedBy; }
                if (error != null) { properties["errorType"] = error.GetType().Name; properties["error"] = error.Message ?? string.Empty; }
                if (cancelledStalledTransfers > 0) { properties["cancelledStalledTransfers"] = cancelledStalledTransfers.ToString(); }
                if (tokenRefreshed) { properties["tokenRefreshed"] = "true"; }
                if (authSignal != null)
                {
                    // Any auth signal also marks the resume as stopped for auth in the same event.
                    properties["authSignal"] = authSignal;
                    properties["uploadingResumeStopped"] = "auth";
                }
                // Ages are whole minutes measured back from now to the record's creation, its last
                // write and the start of its quiet period.
                var metrics = new Dictionary<string, double>
                {
                    { "ageMinutes", UploadingResumePolicy.WholeMinutes(record.DateCreated, nowUtc) },
                    { "lastWriteMinutes", UploadingResumePolicy.WholeMinutes(lastWrite, nowUtc) },
                    { "quietMinutes", UploadingResumePolicy.WholeMinutes(quietSince, nowUtc) }
                };
                // A zero or negative duration is left out rather than logged.
                if (durationMs > 0) { metrics["durationMs"] = durationMs; }
                App.LogTelemetry("UploadingResume", null, properties, metrics);
            }
            catch { }
        }
    }
}
