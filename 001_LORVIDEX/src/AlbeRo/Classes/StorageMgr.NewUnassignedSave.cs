/*
 * Decides whether an unsaved, unassigned image may go through the secondary API autosave, and then
 * makes that attempt and records its outcome on the image. A chain of gates runs first, and each
 * one logs a skip reason and returns false. A server answer already recorded on the image
 * short-circuits to local completion. If no cloud unassigned record exists yet, the image is first
 * saved as unassigned and its queue state is persisted, and then the retry policy decides whether
 * the attempt may run now. Success and a 404 both reset the image's retry fields, clear or archive
 * its serialized file and remove it from mUnsavedImgs, while other failures are classified and
 * recorded for later retries.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Windows.Storage;
using LORVIDEX.Core.Queueing;
using LORVIDEX.Core.Upload;
using AlbeRo.Controls;
using AlbeRo.Entities;
using Newtonsoft.Json;

#endregion

namespace AlbeRo.Classes
{
    public partial class StorageMgr
    {
        /// <summary>
        /// forceSave lifts the open-patient, push-enabled and gallery-view gates and is passed on
        /// to SaveUnassignedImgAsync. manualRetry lifts the demo-case, needs-review,
        /// waiting-for-evidence and permanent-failure stops, and it turns off the restart drain.
        /// reinsertPass skips the retry-policy timing check and the session stamp. The result is
        /// true when the image was saved or completed, and false when it was skipped or the attempt
        /// failed.
        /// </summary>
        private async Task<bool> SaveNewUnassignedImgAsync(Img img, bool forceSave = false, bool manualRetry = false, bool reinsertPass = false)
        {
            // Authorization is checked before every other gate, so an image that fails it is
            // skipped even when forceSave or manualRetry is set.
            if (!await ReauthorizeLocalQueueOperationAsync(img, "generic-auto-save"))
            {
                LogUnsavedFallbackSkipped(img, "not-authorized");
                return false;
            }

            // This gate ignores forceSave and manualRetry, so an image held by the patient retry
            // is never pushed from here.
            if (img != null && IsHeldByUnsavedPatientRetry(img.Id))
            {
                LogUnsavedFallbackSkipped(img, "background-retry");
                return false;
            }

            // Only a manual retry can push a demo case that has not been sent.
            if (!manualRetry && img != null && img.IsUnsentOptosDemoCase)
            {
                LogUnsavedFallbackSkipped(img, "optos-demo-case");
                return false;
            }

            if (img != null && IsPendingTrialImage(img.Id))
            {
                LogUnsavedFallbackSkipped(img, "pending-trial");
                return false;
            }

            // A server answer already gave this local object a terminal Web/unassigned
            // meaning. Complete it locally instead of recreating a cloud unassigned record.
            if (img != null && UnsavedAutoSaveFailureText.ShouldArchiveAsSentToWebUnassigned(
                img.UnassignedAutoSaveCloudRecordCreated,
                img.UnassignedAutoSaveLastHttpStatus,
                img.UnassignedAutoSaveLastServerReason))
            {
                // Replays the status and reason stored from an earlier answer with an empty
                // response body. A manual retry gets its own trigger name and the
                // already-in-web-unassigned text. The last argument is false here, while the live
                // server-answer path further down passes true.
                return await CompleteSentToWebUnassignedAsync(
                    img,
                    img.UnassignedAutoSaveLastHttpStatus,
                    img.UnassignedAutoSaveLastServerReason,
                    string.Empty,
                    manualRetry ? "recorded-answer-manual" : "recorded-answer",
                    manualRetry ? AlreadyInWebUnassignedTowerText : null,
                    false);
            }

            // Needs Review is a parked verdict until reviewed. It is not held for a
            // patient being open, so the open-patient gate below does not stop it.
            if (!manualRetry && img != null && img.PatientMatchNeedsReview && img.IsUnassigned())
            {
                LogUnsavedFallbackSkipped(img, "needs-review");
                return false;
            }

            // Identity evidence capture can take a moment; wait for it.
            if (!manualRetry && img != null && img.PatientIdentityNeedsEvidence && img.IsUnassigned())
            {
                LogUnsavedFallbackSkipped(img, "waiting-for-evidence");
                return false;
            }

            // forceSave overrides the hold, so a forced save still proceeds while the patient is
            // open.
            if (!forceSave && img != null && img.IsHeldForOpenPatient())
            {
                LogUnsavedFallbackSkipped(img, "held-for-patient");
                return false;
            }

            if (!forceSave && !IsUnassignedWebPushEnabledFor(img))
            {
                LogUnsavedFallbackSkipped(img, "save-unassigned-off");
                return false;
            }

            // Unassigned images must not leave the queue while the user is still working
            // through their capture batch inside the gallery.
            if (!forceSave && App.aCurrentView == typeof(GalleryGridPage))
            {
                LogUnsavedFallbackSkipped(img, "gallery-view");
                return false;
            }

            // The record-creation phase runs only while the flag is false. Once the flag is set
            // and persisted, later calls go straight to the retry-policy step without saving the
            // unassigned image again.
            if (!img.UnassignedAutoSaveCloudRecordCreated)
            {
                // A permanent failure stops automatic passes, but a manual retry still gets to try
                // the unassigned save again.
                if (img.UnassignedAutoSavePermanentFailure && !manualRetry)
                {
                    return false;
                }

                if (!await SaveUnassignedImgAsync(img, forceSave))
                {
                    await Utils.WriteErrorLogAsync("AutoSave", string.Format("Unassigned fallback did not complete for image {0}", img == null ? Guid.Empty : (Guid?)img.Id), "SaveNewUnassignedImgAsync skipped API autosave because the unassigned save failed");
                    return false;
                }

                // When the image does not qualify for API autosave, the unassigned save alone
                // counts as success, and no secondary queue state is written.
                if (!img.ShouldApiAutoSave())
                {
                    return true;
                }

                // The current session id is stamped here, so startupDrain below is false for this
                // same call and the fresh record waits on the policy with the Ready state. The
                // state is serialized before the API call so the created-record flag is on disk
                // first.
                img.UnassignedAutoSaveCloudRecordCreated = true;
                img.UnassignedAutoSaveRetryState = UnsavedAutoSaveRetryPolicy.RetryState.Ready;
                img.UnassignedAutoSaveLastAttemptSessionId = sUnassignedAutoSaveSessionId;
                img.IsDirty = true;
                if (!await SerializeUnsavedImgAsync(img))
                {
                    await Utils.WriteErrorLogAsync("AutoSave", "The cloud unassigned record exists, but its secondary autosave queue state could not be persisted.", string.Concat("Unsaved autosave durability failed for image ", img.Id.ToString()));
                    return false;
                }
            }

            // This timestamp is taken once and used both for ShouldAttempt and for every failure
            // record below, so the policy and the recorded failure see the same time.
            var attemptNowUtc = DateTimeOffset.UtcNow;

            // A newly restarted session earns one attempt even if the persisted timer has
            // not elapsed.
            var startupDrain = !manualRetry &&
                !string.Equals(img.UnassignedAutoSaveLastAttemptSessionId, sUnassignedAutoSaveSessionId, StringComparison.Ordinal);
            // startupDrain is true when the image was last attempted under another session id. For
            // example, an image stamped in an earlier run gets one attempt now even if its
            // persisted timer has not elapsed. A reinsert pass bypasses the policy entirely.
            if (!reinsertPass && !UnsavedAutoSaveRetryPolicy.ShouldAttempt(
                BuildUnassignedAutoSaveRetrySnapshot(img),
                attemptNowUtc,
                manualRetry,
                startupDrain))
            {
                return false;
            }

            // The session is stamped only after the policy allows the attempt. Later calls in the
            // same session then compare equal and follow the timer, which limits the restart drain
            // to one attempt per session. If the stamp cannot be persisted, the attempt is
            // abandoned.
            if (!reinsertPass && !string.Equals(img.UnassignedAutoSaveLastAttemptSessionId, sUnassignedAutoSaveSessionId, StringComparison.Ordinal))
            {
                img.UnassignedAutoSaveLastAttemptSessionId = sUnassignedAutoSaveSessionId;
                if (!await SerializeUnsavedImgAsync(img))
                {
                    return false;
                }
            }

            var retryPath = reinsertPass ? "reinsert" : "save";
            // The trigger label is chosen by priority: reinsert first, then manual, then
            // restart-drain, and otherwise queue-drain.
            await Utils.WriteErrorLogAsync(
                "AutoSave",
                string.Format(
                    "imageId={0} trigger={1} state={2} clientFailuresToday={3} transientFailures={4} retryPath={5}",
                    img.Id,
                    reinsertPass ? "reinsert-after-not-found" : (manualRetry ? "manual" : (startupDrain ? "restart-drain" : "queue-drain")),
                    img.UnassignedAutoSaveRetryState,
                    img.UnassignedAutoSaveClientFailuresToday,
                    img.UnassignedAutoSaveConsecutiveTransientFailures,
                    retryPath),
                "Unsaved autosave assignment attempt");

            try
            {
                // Any exception from this call skips all the success bookkeeping below and lands
                // in one of the catch blocks.
                await ApiService.Instance.AutoSaveUnassignedImgAsync(img);

                // The previous state is captured before the reset so the transition can be
                // tracked. The reset puts every retry field back to neutral: the state becomes
                // Completed, the record flag false, reinsert attempts 0, the next attempt
                // MinValue, the status 0 and the reason null.
                var previousRetryState = img.UnassignedAutoSaveRetryState;
                img.UnassignedAutoSaveRetryState = UnsavedAutoSaveRetryPolicy.RetryState.Completed;
                img.UnassignedAutoSaveCloudRecordCreated = false;
                img.UnassignedAutoSaveReinsertAttempts = 0;
                img.UnassignedAutoSaveNextAttemptUtc = DateTimeOffset.MinValue;
                img.UnassignedAutoSaveLastHttpStatus = 0;
                img.UnassignedAutoSaveLastServerReason = null;
                TrackUnassignedAutoSaveStateTransition(
                    img,
                    previousRetryState,
                    UnsavedAutoSaveRetryPolicy.RetryState.Completed,
                    0,
                    "saved",
                    string.Empty,
                    retryPath);
                // The entry is removed from mUnsavedImgs only after its file was found and
                // cleared. Otherwise the failure is logged, the in-memory item stays with the
                // Completed state, and the method still returns true.
                var serializedFile = await TryGetSerializedImageAsync(aUnsavedFolder, img.Id);
                if (serializedFile != null &&
                    await ClearSerializedImage(img, serializedFile, "unassigned-autosave-complete"))
                {
                    var savedItem = mUnsavedImgs.FirstOrDefault(u => u.Id == img.Id);
                    if (savedItem != null)
                    {
                        mUnsavedImgs.Remove(savedItem);
                    }
                }
                else
                {
                    await Utils.WriteErrorLogAsync(
                        "AutoSave",
                        "The secondary autosave succeeded, but the completed local queue record could not be cleared.",
                        string.Concat("Unsaved autosave completion cleanup failed for image ", img.Id.ToString()));
                }

                await HandleAutoSaveSuccess(img);
                return true;
            }
            catch (UnassignedAutoSaveApiException ex)
            {
                // A 404 takes the success route with the same field reset, except that the
                // serialized file is archived as handled-in-cloud instead of cleared.
                if (ex.HttpStatusCode == 404)
                {
                    // NOT_FOUND from UnsavedImage/save means the case is already assigned or
                    // removed in Cloud, so this local unsaved record has served its purpose.
                    // Archive its file as handled-in-cloud and clear the queue entry.
                    var alreadyAssignedPreviousRetryState = img.UnassignedAutoSaveRetryState;
                    img.UnassignedAutoSaveRetryState = UnsavedAutoSaveRetryPolicy.RetryState.Completed;
                    img.UnassignedAutoSaveCloudRecordCreated = false;
                    img.UnassignedAutoSaveReinsertAttempts = 0;
                    img.UnassignedAutoSaveNextAttemptUtc = DateTimeOffset.MinValue;
                    img.UnassignedAutoSaveLastHttpStatus = 0;
                    img.UnassignedAutoSaveLastServerReason = null;
                    TrackUnassignedAutoSaveStateTransition(
                        img,
                        alreadyAssignedPreviousRetryState,
                        UnsavedAutoSaveRetryPolicy.RetryState.Completed,
                        0,
                        "already-in-cloud",
                        string.Empty,
                        retryPath);
                    App.LogTelemetry(
                        "UnsavedImageAlreadyHandledInCloud",
                        null,
                        new Dictionary<string, string>
                        {
                            { "imageId", img.Id.ToString() },
                            { "httpStatus", ex.HttpStatusCode.ToString() },
                            { "serverReason", ex.ServerReason ?? string.Empty },
                            { "retryPath", retryPath ?? string.Empty }
                        },
                        null);

                    await Utils.WriteErrorLogAsync(
                        "AutoSave",
                        string.Format("imageId={0} status={1} reason={2}", img.Id, ex.HttpStatusCode, ex.ServerReason),
                        "UnsavedImage/save says this image is no longer unsaved in the cloud (assigned or removed there); local queue item completed and its record moved to handled-in-cloud");

                    // The same rule applies as on success: the list entry goes only when the
                    // archive move succeeds, and the method returns true either way.
                    var serializedFile = await TryGetSerializedImageAsync(aUnsavedFolder, img.Id);
                    if (serializedFile != null &&
                        await ArchiveSerializedImageHandledInCloudAsync(img, serializedFile, "unassigned-already-in-cloud"))
                    {
                        var savedItem = mUnsavedImgs.FirstOrDefault(u => u.Id == img.Id);
                        if (savedItem != null)
                        {
                            mUnsavedImgs.Remove(savedItem);
                        }
                    }
                    else
                    {
                        await Utils.WriteErrorLogAsync(
                            "AutoSave",
                            "The cloud already holds this image, but the local queue record could not be moved aside.",
                            string.Concat("Unsaved queue already-in-cloud cleanup failed for image ", img.Id.ToString()));
                    }

                    await HandleAutoSaveSuccess(img);
                    return true;
                }

                // A sent-to-web-unassigned answer is first recorded as a Permanent failure with
                // the live response body, and then completed locally. The method returns the
                // completion result.
                if (UnsavedAutoSaveFailureText.IsSentToWebUnassigned(ex.HttpStatusCode, ex.ServerReason))
                {
                    await RecordUnassignedAutoSaveFailureAsync(
                        img,
                        UnsavedAutoSaveRetryPolicy.FailureKind.Permanent,
                        attemptNowUtc,
                        ex.HttpStatusCode,
                        ex.ServerReason,
                        ex.ResponseBody,
                        retryPath);
                    return await CompleteSentToWebUnassignedAsync(
                        img,
                        ex.HttpStatusCode,
                        ex.ServerReason,
                        ex.ResponseBody,
                        "server-answer",
                        "Sent to web Unassigned",
                        true);
                }
                else
                {
                    // Classification example: an answer that IsPermanentClientFailure accepts
                    // becomes Permanent. Any other status from 400 to 499, such as 409, becomes
                    // Client. Anything else, such as 500 or 0, becomes Transient. A 404 never
                    // reaches this point.
                    var failureKindForLogic = UnsavedAutoSaveFailureText.IsPermanentClientFailure(ex.HttpStatusCode, ex.ServerReason)
                        ? UnsavedAutoSaveRetryPolicy.FailureKind.Permanent
                        : (ex.HttpStatusCode >= 400 && ex.HttpStatusCode <= 499
                            ? UnsavedAutoSaveRetryPolicy.FailureKind.Client
                            : UnsavedAutoSaveRetryPolicy.FailureKind.Transient);

                    await RecordUnassignedAutoSaveFailureAsync(
                        img,
                        failureKindForLogic,
                        attemptNowUtc,
                        ex.HttpStatusCode,
                        ex.ServerReason,
                        ex.ResponseBody,
                        retryPath);
                    // After recording the failure, the method falls through to return false, so
                    // the caller sees the attempt as not completed.
                    await HandleAutoSaveFail(ex.ServerReason, true);
                }

                return false;
            }
            catch (Exception ex)
            {
                // Any other exception is recorded as Transient with status 0 and the exception
                // message as the reason, so the retry policy schedules another attempt.
                await RecordUnassignedAutoSaveFailureAsync(img, UnsavedAutoSaveRetryPolicy.FailureKind.Transient, attemptNowUtc, 0, ex.Message, string.Empty, retryPath);
                await HandleAutoSaveFail(ex.Message, true);
            }

            // This line is reached only from the general catch block, because every other path has
            // already returned.
            return false;
        }
    }
}
