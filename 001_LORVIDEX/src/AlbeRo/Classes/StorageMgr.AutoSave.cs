using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using AlbeRo.Entities;
using LORVIDEX.Core.Queueing;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>The auto-save's diagnostics: how long each stage of saving an image took, and why an unassigned save was skipped.</summary>
    public partial class StorageMgr
    {
        /// <summary>Keeps the time since the last stage (milliseconds) under <paramref name="stage"/> for the image, and starts the next lap.</summary>
        private static void RecordAutoSaveStage(Guid imageId, string stage, Stopwatch watch)
        {
            if (imageId == Guid.Empty || watch == null || string.IsNullOrWhiteSpace(stage))
            {
                return;
            }
            Dictionary<string, double> stages = sAutoSaveStageTimings.GetOrAdd(imageId, _ => new Dictionary<string, double>());
            lock (stages)
            {
                stages[stage] = watch.Elapsed.TotalMilliseconds;
            }
            watch.Restart();
        }

        /// <summary>The image's unassigned auto-save retry state, as Core's retry policy reads it.</summary>
        private static UnsavedAutoSaveRetryPolicy.Snapshot BuildUnassignedAutoSaveRetrySnapshot(Img img)
        {
            return new UnsavedAutoSaveRetryPolicy.Snapshot
            {
                State = img.UnassignedAutoSaveRetryState,
                ClientFailuresToday = img.UnassignedAutoSaveClientFailuresToday,
                ClientFailureWindowUtc = img.UnassignedAutoSaveClientFailureWindowUtc,
                ConsecutiveTransientFailures = img.UnassignedAutoSaveConsecutiveTransientFailures,
                NextAttemptUtc = img.UnassignedAutoSaveNextAttemptUtc,
                PermanentlyFailed = img.UnassignedAutoSavePermanentFailure
            };
        }

        /// <summary>Reports a change of an image's unassigned auto-save retry state (not the response body, only its length).</summary>
        private static void TrackUnassignedAutoSaveStateTransition(Img img, UnsavedAutoSaveRetryPolicy.RetryState previousState,
            UnsavedAutoSaveRetryPolicy.RetryState newState, int httpStatus, string reason, string responseBody, string retryPath)
        {
            if (img == null || previousState == newState)
            {
                return;
            }
            App.LogTelemetry("UnassignedAutoSaveStateChanged", null, new Dictionary<string, string>
            {
                { "imageId", img.Id.ToString("D") },
                { "from", previousState.ToString() },
                { "to", newState.ToString() },
                { "httpStatus", httpStatus.ToString() },
                { "reason", reason ?? string.Empty },
                { "responseLength", (responseBody ?? string.Empty).Length.ToString() },
                { "retryPath", retryPath ?? "unknown" }
            });
        }

        /// <summary>
        /// Removes an image's serialized queue record once the cloud holds the image; only a record of the signed-in
        /// tenant's is removed. False when it is not ours or could not be deleted (it stays and is looked at again).
        /// </summary>
        private async Task<bool> ClearSerializedImage(Img img, StorageFile serializedFile, string consumer)
        {
            if (img == null || serializedFile == null || !ShouldProcessLocalQueueImage(img, consumer, "serialized"))
            {
                return false;
            }
            try
            {
                await serializedFile.DeleteAsync(StorageDeleteOption.PermanentDelete);
                return true;
            }
            catch (Exception ex)
            {
                await Utils.WriteErrorLogAsync(Utils.ErrorCategory.FileSystem.ToString(), ex.Message,
                    "ClearSerializedImage: " + serializedFile.Name + " consumer=" + (consumer ?? "unknown"));
                return false;
            }
        }

        /// <summary>
        /// Counts the local queues again and publishes the counts. Every serialized record is read, legacy unstamped
        /// ones included (they are counted apart), so <paramref name="includeSerializedLegacy"/> is always met.
        /// </summary>
        private Task<LocalQueueCountSnapshot> RefreshLocalQueueCountsAsync(bool includeSerializedLegacy)
        {
            return ComputeLocalQueueCountsAsync(true);
        }

        /// <summary>An auto-save finished: the image is no longer in progress, and the user is told it was saved to whom.</summary>
        private Task HandleAutoSaveSuccess(Img img)
        {
            if (img == null)
            {
                return Task.CompletedTask;
            }
            img.IsDirty = false;
            img.IsSaving = false;
            img.IsInProgress = false;
            App.PostLiveTower(false, "Image saved", true, false);
            App.PostActivityMessage(false, "Image saved", img.PatientFirstName + " " + img.PatientLastName, img.PatientId, img.Id);
            return Task.CompletedTask;
        }

        /// <summary>
        /// An auto-save did not complete: the status bar says why, and the support log keeps it. The image stays on this
        /// computer (<paramref name="unassigned"/>: in Unsaved) and is tried again.
        /// </summary>
        private static async Task HandleAutoSaveFail(string reason, bool unassigned)
        {
            string message = "Image not saved yet" + (string.IsNullOrWhiteSpace(reason) ? string.Empty : ": " + reason)
                + (unassigned ? " (kept in Unsaved)" : " (kept on this computer)");
            App.PostLiveTower(false, message, true, false);
            await Utils.WriteErrorLogAsync("AutoSave", reason ?? string.Empty, message);
        }

        /// <summary>True while the image's queue record (Uploading or Unsaved) is still on this computer: the cloud has not confirmed it.</summary>
        private async Task<bool> IsImagePersistencePendingAsync(Guid imageId)
        {
            return await TryGetSerializedImageAsync(aUploadingFolder, imageId) != null
                || await TryGetSerializedImageAsync(aUnsavedFolder, imageId) != null;
        }

        /// <summary>
        /// The cloud committed the image's record but its queue record is still here: removes it from Uploading and
        /// Unsaved so it is not sent again. Best effort; a record that cannot be removed now is noted and left for the next sweep.
        /// </summary>
        private async Task TryClearCommittedPersistenceArtifactAsync(Img img)
        {
            foreach (StorageFolder folder in new[] { aUploadingFolder, aUnsavedFolder })
            {
                try
                {
                    StorageFile record = folder == null ? null : await TryGetSerializedImageAsync(folder, img.Id);
                    if (record != null)
                    {
                        await record.DeleteAsync(StorageDeleteOption.PermanentDelete);
                    }
                }
                catch (Exception ex)
                {
                    TrackImagePersistFailure(img, "committed-record-not-cleared", ex.Message);
                }
            }
        }

        /// <summary>Reports an image whose save did not complete, with the times of the steps it got through.</summary>
        private static void TrackImagePersistFailure(Img img, string reason, string detail)
        {
            if (img == null)
            {
                return;
            }
            Dictionary<string, double> laps = new Dictionary<string, double>();
            if (sPersistLaps.TryGetValue(img.Id, out var recorded))
            {
                foreach (KeyValuePair<string, long> lap in recorded)
                {
                    laps[lap.Key] = lap.Value;
                }
            }
            App.LogTelemetry("ImagePersistFailed", null, new Dictionary<string, string>
            {
                { "imageId", img.Id.ToString("D") },
                { "reason", reason ?? "unknown" },
                { "detail", detail ?? string.Empty }
            }, laps);
        }

        /// <summary>Notes that the unassigned save of an image was skipped, and why (support log and telemetry).</summary>
        private static void LogUnsavedFallbackSkipped(Img img, string reason)
        {
            App.LogTelemetry("UnsavedFallbackSkipped", null, new Dictionary<string, string>
            {
                { "imageId", img == null ? "none" : img.Id.ToString("D") },
                { "reason", reason ?? "unknown" }
            });
        }
    }
}
