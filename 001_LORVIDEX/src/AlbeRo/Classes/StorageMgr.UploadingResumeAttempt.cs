/*
 * Decides whether one stalled uploading record can be resumed now, picks a route for it, drives
 * it, then settles where the record ends up and logs the outcome. AttemptUploadingResumeAsync runs
 * a fixed order of gates (HD file probe, in-flight check, transfer verdict, blob state, costed
 * network, pending update, auth stop, session cap, API hold) before any work, so each early exit
 * reports a skip reason and nothing is changed. Only Review, InsertOnly and Reupload routes are
 * driven; afterwards auth signals and the record location are computed from the drive result.
 * RetryNowAfterProposalQuotaSettledAsync separately moves one NeedsReview pending-trial subject
 * back to Pending and reruns the pending-trial work.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Networking.BackgroundTransfer;
using Windows.Storage;
using LORVIDEX.Core.Queueing;
using LORVIDEX.Core.Trial;
using AlbeRo.Entities;

namespace AlbeRo.Classes {
    public partial class StorageMgr {
        /// <summary>
        /// Returns Attempted false with a skip reason when any gate refuses, and Attempted true
        /// with the classified outcome once a route has been chosen and run; backgroundUploads may
        /// be replaced locally with a filtered copy, so the caller's list is not modified.
        /// </summary>
        private async Task<UploadingResumeAttempt> AttemptUploadingResumeAsync(Img img,
                                                                              List<UploadOperation>
                                                                                  backgroundUploads,
                                                                              DateTimeOffset createdUtc,
                                                                              DateTimeOffset decidedUtc,
                                                                              bool apiAllowed,
                                                                              StorageFile record,
                                                                              DateTimeOffset quietSince,
                                                                              DateTimeOffset lastWrite) {
            var timer = Stopwatch.StartNew();
            // Shared result for the plain "busy" exits; later gates build their own result so each
            // reports a distinct skip reason.
            var result = new UploadingResumeAttempt {Attempted = false, SkipReason = "busy"};

            bool? hdFilePresent = await TryIsHdFilePresentAsync(img);
            // A null probe means presence could not be determined, and every later route choice
            // needs a definite answer, so the record is treated as busy.
            if(hdFilePresent == null) {
                return result;
            }

            // A record the upload pipeline is actively sending is not resumable.
            if(IsUploadInFlight(img.Id)) {
                return result;
            }

            var transferView = ObserveRecordTransfers(img, backgroundUploads, DateTimeOffset.UtcNow);
            // Any busy verdict other than the persisted-stalled case is treated as someone else
            // still owning the transfer.
            if(UploadingResumePolicy.IsBusy(transferView.Verdict)) {
                return result;
            }
            // Stays zero unless stalled persisted transfers are actually cancelled further down.
            var unsavedStalled = 0;
            // Stalled operations are dropped from the local list so blob classification and the
            // drive step do not count their partial blobs as live progress; they are only
            // cancelled later, after every gate has passed.
            if(transferView.Verdict == UploadingResumePolicy.BusyVerdict.PersistedStalled) {
                var stalledIds = new HashSet<Guid>(
                    transferView.StalledOperations.Select(UploadOperationGuid));
                backgroundUploads = backgroundUploads
                    .Where(op => !stalledIds.Contains(UploadOperationGuid(op))).ToList();
            }

            var blobState = ClassifyUploadingRecordBlobs(img, backgroundUploads);

            // Incomplete blobs mean a transfer result is still expected, so the record is left
            // alone.
            if(blobState == UploadingResumePolicy.BlobState.Incomplete) {
                return result;
            }

            // Too-late-to-send is checked BEFORE the missing-file route, so a record past the
            // automatic-send backlog keeps its own distinct note.
            UploadingResumePolicy.Route route;
            // First match wins: review, then cloud-unassigned, then aged, then files missing, then
            // insert-only when every expected blob completed on an assigned record, and otherwise
            // a full reupload.
            if(img.PatientReferenceRecoveryAttempted && img.PatientMatchNeedsReview) {
                route = UploadingResumePolicy.Route.Review;
            } else if(UploadingResumePolicy.IsCloudUnassignedWithPatient(
                          img.UnassignedAutoSaveCloudRecordCreated, !img.IsUnassigned())) {
                route = UploadingResumePolicy.Route.CloudUnassigned;
            } else if(UploadingResumePolicy.IsTooOldForAutomaticSend(createdUtc, decidedUtc)) {
                route = UploadingResumePolicy.Route.Aged;
            } else if(UploadingResumePolicy.IsFilesMissing(blobState, !img.IsUnassigned(), hdFilePresent.Value)) {
                route = UploadingResumePolicy.Route.FilesMissing;
            } else if(blobState == UploadingResumePolicy.BlobState.AllExpectedCompleted && !img.IsUnassigned()) {
                route = UploadingResumePolicy.Route.InsertOnly;
            } else {
                route = UploadingResumePolicy.Route.Reupload;
            }

            // Checked after routing because the deferral depends on which route would run.
            if(UploadingResumePolicy.ShouldDeferOnCostedNetwork(route, IsCostedNetworkNow())) {
                LogUploadingResumeCostedOnce(img.Id, transferView.Verdict == UploadingResumePolicy.BusyVerdict.PersistedStalled);
                return new UploadingResumeAttempt {Attempted = false, SkipReason = "costedNetwork"};
            }

            // A waiting scheduled update takes priority only over routes that call the API.
            if(UploadingResumePolicy.RouteCallsApi(route) && ScheduledUpdateService.HistoryYieldsForUpdate) {
                return new UploadingResumeAttempt {Attempted = false, SkipReason = "updateWaiting"};
            }

            if(UploadingResumePolicy.RouteCallsApi(route)) {
                // A stop reason set by an earlier attempt halts all further API routes;
                // Volatile.Read sees a value written from another thread.
                if(Volatile.Read(ref sUploadingResumeStopReason) != null) {
                    return new UploadingResumeAttempt {Attempted = false, SkipReason = "authStopped"};
                }
                if(!apiAllowed) {
                    return new UploadingResumeAttempt {Attempted = false, SkipReason = "sessionCap"};
                }
                // Combines today's capture work, worker activity and a live upload into one hold,
                // whose name becomes the skip reason.
                var apiHold = UploadingResumePolicy.ApiRouteHold(
                    CaptureMgr.TodayWorkInFlight, CaptureMgr.IsWorkerWorking, IsLiveUploadBlockingResume());
                if(apiHold != UploadingResumePolicy.ApiHold.None) {
                    return new UploadingResumeAttempt {
                        Attempted = false, SkipReason = UploadingResumePolicy.ApiHoldName(apiHold)
                    };
                }
            }

            // Logged only once every gate has passed, so the log line marks a real attempt.
            LogUploadingResumeDecision(img.Id, record,
                                       "attempt-" + UploadingResumePolicy.RouteName(route), transferView, quietSince,
                                       decidedUtc);

            if(transferView.Verdict == UploadingResumePolicy.BusyVerdict.PersistedStalled) {
                // Cancellation is deferred to here so a refused attempt never disturbs the
                // persisted transfers.
                unsavedStalled = CancelPersistedTransfers(transferView.StalledOperations);
            }

            // Every API attempt is pinned to the token it started with.
            var attemptToken = App.aApiToken;

            // Together with the token captured just above, lets the code after the drive tell
            // whether the API token changed during this attempt. The scope is published through
            // the static slot only while the drive runs.
            var scope = new UploadingResumeAttemptScope();
            var promptedBefore = img.PatientReferenceRecoveryAttempted;
            Exception driveError = null;
            var ranUploadThenInsert = false;
            var driveTrace = new UploadingDriveTrace();
            if(route == UploadingResumePolicy.Route.Review ||
               route == UploadingResumePolicy.Route.InsertOnly ||
               route == UploadingResumePolicy.Route.Reupload) {
                try {
                    sUploadingResumeAttemptScope.Value = scope;
                    var step = await DriveUploadingRecordAsync(
                        record, img, backgroundUploads,
                        UploadingResumeConsumer, driveTrace);
                    // The drive result overrides the chosen route; unknown steps fall back to
                    // reupload and are flagged as having run upload-then-insert.
                    switch(step) {
                    default:
                        route = UploadingResumePolicy.Route.Reupload;
                        ranUploadThenInsert = true;
                        break;
                    case UploadingRecordStep.SkippedInFlight:
                    case UploadingRecordStep.SkippedUploadRunning:
                        // Another path took the record during the drive, so the plain busy result
                        // is returned without any location changes.
                        return result;
                    case UploadingRecordStep.MovedToReview:
                        route = UploadingResumePolicy.Route.Review;
                        break;
                    case UploadingRecordStep.MovedCloudUnassigned:
                        route = UploadingResumePolicy.Route.CloudUnassigned;
                        break;
                    case UploadingRecordStep.InsertOnly:
                        route = UploadingResumePolicy.Route.InsertOnly;
                        break;
                    case UploadingRecordStep.UnassignedBlobsCompleted:
                        route = UploadingResumePolicy.Route.Reupload;
                        ranUploadThenInsert = true;
                        // Unassigned records whose blobs are all done still need the insert, done
                        // here as upload-then-insert.
                        await UploadThenInsertNewImgAsync(img, record, true);
                        break;
                    }
                } catch(Exception ex) {
                    driveError = ex;
                    // The route still holds its value from before the failed step, so the flag is
                    // set only when a reupload had been chosen or was set before the failing call.
                    ranUploadThenInsert = route == UploadingResumePolicy.Route.Reupload;
                } finally {
                    // Clearing in finally keeps a failed drive from leaving the scope visible to
                    // later uploads.
                    scope.Active = false;
                    sUploadingResumeAttemptScope.Value = null;
                }
            }

            String authStopSignal = null;
            var tokenChangedDuringAttempt = false;
            if(UploadingResumePolicy.RouteCallsApi(route)) {
                // A drive exception wins over an insert error recorded in the trace.
                var attemptError = driveError ?? driveTrace.InsertError;
                var driveAuthError = attemptError as ApiRequestException;
                var driveStatus = driveAuthError != null ? (int?)driveAuthError.StatusCode : null;
                var sessionRetry = ApiService.IsSessionRefreshedRetrySignal(attemptError);
                var requestAuthFailure = attemptError != null &&
                                         string.Equals(attemptError.Message, "Session expired",
                                                       StringComparison.Ordinal);
                // True only when patient reference recovery was first marked during this attempt.
                var promptRetry = !promptedBefore && img.PatientReferenceRecoveryAttempted;
                authStopSignal = UploadingResumePolicy.AuthStopSignal(
                    driveStatus, sessionRetry, requestAuthFailure, promptRetry,
                    scope.SessionTimeout);
                tokenChangedDuringAttempt = !string.Equals(attemptToken, App.aApiToken, StringComparison.Ordinal);
            }

            // Starts as Gone so a failure while locating still yields a defined outcome.
            var location = UploadingResumePolicy.RecordLocation.Gone;
            var unsavedStamp = "none";
            var unsavedReason = UploadingResumePolicy.UnsavedTileReason(route, hdFilePresent.Value);
            try {
                location = await LocateSerializedImageAsync(img.Id);
                // Still in the uploading area: the unsaved reason is stamped in place rather than
                // moved.
                if(location == UploadingResumePolicy.RecordLocation.Uploading) {
                    unsavedStamp = "save-path";
                    await TryStampUnsavedReasonAsync(img.Id, unsavedReason);
                } else {
                    var priorLocation = location;
                    if(UploadingResumePolicy.ShouldMoveToUnsavedAfterAttempt(
                           priorLocation, await IsImageBusyAsync(img))) {
                        if(await TryReturnUploadingImageToUnsavedAsync(img.Id, unsavedReason)) {
                            unsavedStamp = "resume";
                        }
                        // Located again because the move may have failed or another path may have
                        // relocated it.
                        location = await LocateSerializedImageAsync(img.Id);
                    }
                }
            } catch(Exception ex) {
                // Keeps the first error; a drive failure is more informative than a later location
                // failure.
                if(driveError == null) {
                    driveError = ex;
                }
            }

            if(ranUploadThenInsert) {
                // Posted only after an upload-then-insert ran, since only that path performed a
                // live upload.
                App.PostLiveTower(false, String.Empty, false, false);
            }
            var resumeOutcome = UploadingResumePolicy.ClassifyOutcome(route, location);
            LogUploadingResume(img, record, UploadingResumePolicy.OutcomeName(resumeOutcome),
                               UploadingResumePolicy.RouteName(route), unsavedStamp,
                               lastWrite, quietSince, decidedUtc,
                               timer.ElapsedMilliseconds, driveError ?? driveTrace.InsertError, authStopSignal,
                               tokenChangedDuringAttempt, unsavedStalled);
            // A record left in Uploading gets a support line explaining why, except on the review
            // route.
            if(location == UploadingResumePolicy.RecordLocation.Uploading &&
               route != UploadingResumePolicy.Route.Review) {
                await AppendUploadingResumeSupportLineAsync(img.Id, route, hdFilePresent.Value, unsavedStamp, record,
                                                            decidedUtc);
            }

            // CalledApi follows the final route, which may differ from the one chosen before the
            // drive.
            return new UploadingResumeAttempt {
                Attempted = true, Outcome = resumeOutcome, CalledApi = UploadingResumePolicy.RouteCallsApi(route),
                AuthStopSignal = authStopSignal
            };
        }

        /// <summary>
        /// Returns false when there is no positive tenant id, the subject is missing or not
        /// NeedsReview, or the state update fails; otherwise resets it to Pending, logs telemetry,
        /// raises the queue change and reruns the pending-trial work.
        /// </summary>
        async Task<bool> RetryNowAfterProposalQuotaSettledAsync(string subjectKey) {
            var emrTenantId = CurrentPendingTrialTenantId;
            if(emrTenantId <= 0) {
                return false;
            }

            PendingTrialSubjectIntent subject;
            string priorLastError;
            // The lock covers only the registry lookup and copying the last error; the state
            // update and retry run outside it.
            lock(pendingTrialRegistryLock) {
                subject = LoadPendingTrialRegistryUnsafe().FindByEmrId(emrTenantId, subjectKey);
                if(subject == null || subject.State != PendingTrialWorkState.NeedsReview) {
                    return false;
                }
                priorLastError = subject.LastError;
            }

            // The registry is re-checked by this update after the lock is released, so a failure
            // here means the subject changed in between.
            if(!UpdatePendingTrialSubjectState(subject, PendingTrialWorkState.Pending, null)) {
                return false;
            }

            App.LogTelemetry("PendingTrial NeedsReview retried by operator", null,
                             new Dictionary<string, string> {
                                 {"subjectKey", subject.SubjectKey ?? string.Empty},
                                 {"priorLastError", priorLastError ?? string.Empty}
                             }, null);
            RaisePendingTrialQueueChanged();
            // Awaited so a true result means the retry has run, not just been queued.
            await RetryPendingTrialWorkAsync();
            return true;
        }
    }
}
