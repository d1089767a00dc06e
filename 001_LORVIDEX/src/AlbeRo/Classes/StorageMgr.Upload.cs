/*
 * Replays queued trial-subject work for the current tenant once the app is online and a user is
 * signed in. It reloads the pending registry, returns self-healable needs-review subjects to
 * Pending, and then walks the rest oldest first. For each subject it checks that its queued images
 * belong to this account, resolves the subject by exact EMR ID, and then completes it or sends
 * each image through the uploading or unsaved folder path, retiring intents whose files are gone.
 * A non-blocking semaphore stops replays from overlapping, and a claims dictionary stops one image
 * from being handled twice at the same time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;
using LORVIDEX.Core.Trial;
using AlbeRo.Entities;

namespace AlbeRo.Classes
{
    public partial class StorageMgr
    {
        private async Task ReplayPendingTrialWorkAsync()
        {
            // These checks return before the gate is taken, so they neither release it nor raise
            // the queue-changed event.
            if (!App.IsConnectedToInternet() || CurrentPendingTrialTenantId <= 0 || App.aAuth0User == null)
            {
                return;
            }

            // WaitAsync(0) tries the gate without waiting. If another replay holds it, this call
            // returns at once instead of queueing a second pass, and only a successful take
            // reaches the try whose finally releases it.
            if (!await pendingTrialReplayGate.WaitAsync(0))
            {
                return;
            }

            try
            {
                try
                {
                    PendingTrialWorkRegistry pendingTrialWorkRegistry;
                    lock (pendingTrialRegistryLock)
                    {
                        // The attempt time is recorded under the registry lock even when
                        // processing turns out to be blocked.
                        pendingTrialLastReplayAttemptUtc = DateTimeOffset.UtcNow;
                        pendingTrialWorkRegistry = LoadPendingTrialRegistryUnsafe();
                        if (pendingTrialRegistryProcessingBlocked)
                        {
                            TrackPendingTrialRegistryOperationBlocked("registry-read", "pending-trial-replay");
                            // This return still runs the outer finally, so the gate is released
                            // and queue-changed is raised.
                            return;
                        }
                    }

                    // ToList takes a snapshot, so the loop walks a fixed list while subject states
                    // are rewritten. Telemetry is logged only when the state write reports
                    // success.
                    foreach (PendingTrialSubjectIntent item in pendingTrialWorkRegistry.Subjects.Where((PendingTrialSubjectIntent x) => x != null && x.TenantId == CurrentPendingTrialTenantId && IsSelfHealablePendingTrialSubject(x)).ToList())
                    {
                        if (UpdatePendingTrialSubjectState(item, PendingTrialWorkState.Pending, null))
                        {
                            string telemetryMessage = "PendingTrial needs-review self-healed";
                            Dictionary<string, string> dictionary = new Dictionary<string, string>();
                            dictionary.Add("subject", item.SubjectKey ?? string.Empty);
                            dictionary.Add("imageCount", ((item.Images == null) ? 0 : item.Images.Count).ToString());
                            dictionary.Add("reason", "stale metadata-missing flag; ghosts retire via the persistence check this pass");
                            App.LogTelemetry(telemetryMessage, null, dictionary, null);
                        }
                    }

                    // NeedsReview subjects are left out. Ties on creation time fall back to an
                    // ordinal key comparison, so "A10" sorts before "A9" because '1' is below '9'.
                    List<PendingTrialSubjectIntent> source = pendingTrialWorkRegistry.Subjects.Where((PendingTrialSubjectIntent x) => x != null && x.TenantId == CurrentPendingTrialTenantId && x.State != PendingTrialWorkState.NeedsReview).OrderBy((PendingTrialSubjectIntent x) => x.CreatedUtcMillis).ThenBy((PendingTrialSubjectIntent x) => x.SubjectKey, StringComparer.Ordinal).ToList();

                    foreach (PendingTrialSubjectIntent subject in source)
                    {
                        // Connectivity is rechecked before each subject. Breaking here leaves the
                        // remaining subjects for a later pass.
                        if (!App.IsConnectedToInternet())
                        {
                            break;
                        }

                        // A null image list counts as empty. Images run by creation time, then by
                        // ID ignoring case.
                        List<PendingTrialImageIntent> images = (subject.Images ?? new List<PendingTrialImageIntent>())
                            .Where((PendingTrialImageIntent x) => x != null)
                            .OrderBy((PendingTrialImageIntent x) => x.CreatedUtcMillis)
                            .ThenBy((PendingTrialImageIntent x) => x.ImageId, StringComparer.OrdinalIgnoreCase)
                            .ToList();

                        // This pre-pass checks every image before the subject is resolved. One
                        // unparsable ID, or one found image that is not allowed for this account,
                        // moves the whole subject to NeedsReview and skips it. An image whose
                        // record is not found does not block the subject.
                        bool authorized = true;
                        foreach (PendingTrialImageIntent image in images)
                        {
                            if (!Guid.TryParse(image.ImageId, out Guid queuedImageId))
                            {
                                UpdatePendingTrialSubjectState(subject, PendingTrialWorkState.NeedsReview, "Queued image ID is invalid.");
                                authorized = false;
                                break;
                            }

                            SerializedLocalQueueAuthorization result = await AuthorizeSerializedLocalQueueImageAsync(queuedImageId, "pending-trial-replay", false);
                            if (result.Found && !result.Allowed)
                            {
                                UpdatePendingTrialSubjectState(subject, PendingTrialWorkState.NeedsReview, "A queued image is retained for another account.");
                                authorized = false;
                                break;
                            }
                        }

                        if (!authorized)
                        {
                            continue;
                        }

                        // Resolving must be written before resolution starts. If that write fails,
                        // the whole pass stops, not just this subject.
                        if (!UpdatePendingTrialSubjectState(subject, PendingTrialWorkState.Resolving, null))
                        {
                            break;
                        }

                        TrialSubjectResolutionResult resolution = await ResolveTrialSubjectByExactEmrIdAsync(subject);
                        if (!resolution.Succeeded)
                        {
                            // A failed resolution sets NeedsReview or Pending with its message. A
                            // non-deferred failure moves on to the next subject, while a deferred
                            // one stops the pass. A failed state write also stops the pass.
                            if (!UpdatePendingTrialSubjectState(subject, resolution.NeedsReview ? PendingTrialWorkState.NeedsReview : PendingTrialWorkState.Pending, resolution.Message))
                            {
                                break;
                            }

                            if (!resolution.Deferred)
                            {
                                continue;
                            }

                            break;
                        }

                        // A subject with no images is completed as soon as its patient resolves,
                        // and an activity message carries the patient ID.
                        if (images.Count == 0)
                        {
                            if (!CompletePendingTrialSubject(subject))
                            {
                                break;
                            }

                            App.PostActivityMessage(false, "Trial subject ready", subject.DisplayLabel, resolution.Patient.Id, null);
                            continue;
                        }

                        foreach (PendingTrialImageIntent image in images)
                        {
                            // Losing connectivity ends this subject's images, and the subject
                            // keeps the last state written for it.
                            if (!App.IsConnectedToInternet())
                            {
                                break;
                            }

                            if (!Guid.TryParse(image.ImageId, out Guid imageId))
                            {
                                UpdatePendingTrialSubjectState(subject, PendingTrialWorkState.NeedsReview, "Queued image ID is invalid.");
                                break;
                            }

                            // The claim is keyed by image ID. If some other operation already
                            // holds it, the image is skipped in this pass with no state change.
                            if (!pendingTrialImageClaims.TryAdd(imageId, 0))
                            {
                                continue;
                            }

                            try
                            {
                                // A record already in the uploading folder resumes through
                                // UploadThenInsertNewImgAsync. Its intent is completed only once
                                // persistence is no longer pending; while it is still pending, the
                                // loop goes on to the next image and the intent stays for a later
                                // pass.
                                StorageFile uploadingRecord = await TryGetSerializedImageAsync(aUploadingFolder, imageId);
                                if (uploadingRecord != null)
                                {
                                    Img uploadingImg = await DeserializeImgAsync(uploadingRecord);
                                    if (!ShouldProcessLocalQueueImage(uploadingImg, "pending-trial-replay", "uploading", null))
                                    {
                                        UpdatePendingTrialSubjectState(subject, PendingTrialWorkState.NeedsReview, "A queued image is retained for another account.");
                                        break;
                                    }

                                    await UploadThenInsertNewImgAsync(uploadingImg, uploadingRecord, true);
                                    if (!await IsImagePersistencePendingAsync(imageId) && !CompletePendingTrialImage(subject, imageId))
                                    {
                                        break;
                                    }

                                    continue;
                                }

                                StorageFile unsavedRecord = await TryGetSerializedImageAsync(aUnsavedFolder, imageId);
                                // If neither folder holds the record, the intent is treated as a
                                // ghost, logged, and retired by completing it.
                                if (unsavedRecord == null)
                                {
                                    string telemetryMessage = "PendingTrial ghost image intent retired";
                                    Dictionary<string, string> dictionary = new Dictionary<string, string>();
                                    dictionary.Add("subject", subject.SubjectKey ?? string.Empty);
                                    dictionary.Add("imageId", imageId.ToString("D"));
                                    dictionary.Add("originalFileName", image.OriginalFileName ?? string.Empty);
                                    App.LogTelemetry(telemetryMessage, null, dictionary, null);
                                    if (!CompletePendingTrialImage(subject, imageId))
                                    {
                                        break;
                                    }

                                    continue;
                                }

                                Img unsavedImg = await DeserializeImgAsync(unsavedRecord);
                                if (!ShouldProcessLocalQueueImage(unsavedImg, "pending-trial-replay", "unsaved", null))
                                {
                                    UpdatePendingTrialSubjectState(subject, PendingTrialWorkState.NeedsReview, "A queued image is retained for another account.");
                                    break;
                                }

                                // An unsaved record is persisted against the resolved patient.
                                // Success completes the intent. Failure puts the subject back to
                                // Pending and stops its remaining images.
                                ApplyPendingTrialPresentation(unsavedImg);
                                if (await PersistPendingTrialImageWithPatientAsync(unsavedImg, image.OriginalFileName, resolution.Patient))
                                {
                                    if (!CompletePendingTrialImage(subject, imageId))
                                    {
                                        break;
                                    }
                                }
                                else
                                {
                                    UpdatePendingTrialSubjectState(subject, PendingTrialWorkState.Pending, "Image persistence is still pending.");
                                    break;
                                }
                            }
                            catch (Exception ex)
                            {
                                // An exception on one image is logged with the subject and image
                                // ID. The loop then continues with the next image and leaves the
                                // subject's state unchanged.
                                string telemetryMessage = "Pending trial image replay failed";
                                Dictionary<string, string> properties = new Dictionary<string, string>();
                                properties.Add("subject", subject.SubjectKey ?? string.Empty);
                                properties.Add("imageId", imageId.ToString("D"));
                                properties.Add("exceptionType", ex.GetType().Name);
                                App.LogTelemetry(telemetryMessage, ex, properties, null);
                            }
                            finally
                            {
                                // The claim is released on every path out of the try, including
                                // continue and break.
                                pendingTrialImageClaims.TryRemove(imageId, out byte _);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Failures outside the per-image try, such as registry loading or subject
                    // resolution, end the pass here. Per-image exceptions are caught earlier.
                    App.LogTelemetry("Pending trial replay failed", ex, null, null);
                }
            }
            finally
            {
                // The gate is released before the event is raised, so a handler that starts
                // another replay can take the gate.
                pendingTrialReplayGate.Release();
                RaisePendingTrialQueueChanged();
            }
        }
    }
}
