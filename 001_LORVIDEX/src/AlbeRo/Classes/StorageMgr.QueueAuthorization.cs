/*
 * Sweeps serialized images in the unsaved queue folder and archives the ones whose recorded
 * auto-save outcome qualifies as sent-to-web-unassigned, reports counts to telemetry and a
 * sent-to-web log, and returns how many were archived. A separate authorization path checks the
 * unsaved and uploading folders for an image id. It denies the request on a temp-file recovery
 * failure, an unreadable copy, an id mismatch, a queue gate refusal or copies that disagree on
 * tenant and location. The authorization runs under a local queue mutation lease, which the caller
 * either already holds or has taken for it. Moving an already-in-cloud record reuses that
 * authorization before relocating the file into a handled-in-cloud subfolder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Storage;
using Newtonsoft.Json.Linq;
using LORVIDEX.Core.Queueing;
using AlbeRo.Entities;

namespace AlbeRo.Classes
{
    public partial class StorageMgr
    {
        private async Task<int> ResweepSentToWebUnassignedBacklogAsync(string trigger)
        {
            var stopwatch = Stopwatch.StartNew();
            // A null or whitespace trigger becomes "backlog-unknown", so telemetry and log lines
            // always carry a non-empty trigger.
            var sweepTrigger = "backlog-" + (string.IsNullOrWhiteSpace(trigger) ? "unknown" : trigger);
            int scanned = 0, unreadable = 0, candidates = 0, skipped = 0, archived = 0, failed = 0;
            bool capped = false;
            string failureSummary = string.Empty;
            try
            {
                var folder = aUnsavedFolder;
                if (folder != null)
                {
                    // Only files passing IsCanonicalSerializedImageFile are read; any other file
                    // in the folder is neither scanned nor counted.
                    var serFiles = (await folder.GetFilesAsync()).Where(IsCanonicalSerializedImageFile).ToList();
                    foreach (var serFile in serFiles)
                    {
                        // The cap counts archive attempts (archived plus failed), not scanned or
                        // skipped files, so unreadable or non-candidate files never use it up; the
                        // check runs before scanned++ so the file that trips the cap is not
                        // counted as scanned.
                        if (archived + failed >= SentToWebBacklogMaxItemsPerCall)
                        {
                            capped = true;
                            break;
                        }

                        scanned++;
                        Img unsavedImg;
                        try
                        {
                            // Any deserialization exception only bumps unreadable and moves on, so
                            // one corrupt file cannot stop the rest of the sweep.
                            unsavedImg = await DeserializeImgAsync(serFile);
                        }
                        catch
                        {
                            unreadable++;
                            continue;
                        }

                        // Null, ignored or non-qualifying records are passed over silently and do
                        // not count as candidates.
                        if (unsavedImg == null || unsavedImg.ignored ||
                            !UnsavedAutoSaveFailureText.ShouldArchiveAsSentToWebUnassigned(
                                unsavedImg.UnassignedAutoSaveCloudRecordCreated,
                                unsavedImg.UnassignedAutoSaveLastHttpStatus,
                                unsavedImg.UnassignedAutoSaveLastServerReason))
                            continue;

                        candidates++;
                        // Qualifying records that the queue gate rejects or that belong to a
                        // pending trial are counted as skipped and left in place.
                        if (!ShouldProcessLocalQueueImage(unsavedImg, "sent-to-web-sweep", "unsaved") || IsPendingTrialImage(unsavedImg.Id))
                        {
                            skipped++;
                            continue;
                        }

                        // Each archive attempt receives the record's stored HTTP status and server
                        // reason, an empty string and the prefixed sweep trigger; a false result
                        // counts toward failed and toward the cap.
                        if (await CompleteSentToWebUnassignedAsync(
                            unsavedImg,
                            unsavedImg.UnassignedAutoSaveLastHttpStatus,
                            unsavedImg.UnassignedAutoSaveLastServerReason,
                            string.Empty,
                            sweepTrigger))
                            archived++;
                        else
                            failed++;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception outside the per-file handling ends the sweep, but the counters keep
                // the values reached, so telemetry still reports the partial progress along with
                // this summary.
                failureSummary = ex.GetType().Name + ": " + ex.Message;
            }

            try
            {
                // Telemetry failures are swallowed so they cannot block the log line, the activity
                // refresh or the return value.
                App.LogTelemetry(
                    "UnsavedSentToWebBacklogSweep",
                    null,
                    new Dictionary<string, string>
                    {
                        ["trigger"] = sweepTrigger,
                        ["capped"] = capped.ToString(),
                        ["failure"] = failureSummary
                    },
                    new Dictionary<string, double>
                    {
                        ["scanned"] = scanned,
                        ["unreadable"] = unreadable,
                        ["candidates"] = candidates,
                        ["skipped"] = skipped,
                        ["archived"] = archived,
                        ["failed"] = failed,
                        ["durationMs"] = stopwatch.ElapsedMilliseconds
                    });
            }
            catch
            {
            }

            // One line per busy sweep (no spam on a zero-candidate idle pass).
            if (candidates > 0 || !string.IsNullOrEmpty(failureSummary))
            {
                await TryWriteSentToWebLogAsync(
                    $"trigger={sweepTrigger} scanned={scanned} candidates={candidates} archived={archived} failed={failed} skipped={skipped} capped={capped} failure={failureSummary}",
                    "Sent-to-web-Unassigned backlog sweep: records moved to Unsaved\\handled-in-cloud");
            }

            // The displayed activity is refreshed only when at least one record actually moved.
            if (archived > 0)
                await RefreshDisplayedActivity();

            // Returns the archived count, e.g. 5 candidates with 1 skipped, 3 archived and 1
            // failed returns 3.
            return archived;
        }

        private async Task<SerializedLocalQueueAuthorization> AuthorizeSerializedLocalQueueImageAsync(
            Guid imageId,
            string consumer,
            bool localQueueMutationLeaseHeld)
        {
            // A caller already holding the mutation lease passes true so the lease is not
            // requested again; otherwise it is held just for the core check and released when the
            // using block disposes it.
            if (!localQueueMutationLeaseHeld)
            {
                using (await AcquireLocalQueueMutationLeaseAsync())
                    return await AuthorizeSerializedLocalQueueImageCoreAsync(imageId, consumer);
            }

            return await AuthorizeSerializedLocalQueueImageCoreAsync(imageId, consumer);
        }

        private async Task<SerializedLocalQueueAuthorization> AuthorizeSerializedLocalQueueImageCoreAsync(Guid imageId, string consumer)
        {
            // A leftover temp copy is recovered before any queue folder is read; if recovery fails
            // the result is Found=true, Allowed=false without looking at either folder.
            var recoveredTempFile = await TryGetSerializedImageTempAsync(imageId);
            if (recoveredTempFile != null && !await TryRecoverSerializedImageTempAsync(recoveredTempFile))
            {
                App.LogTelemetry("LocalQueueSerializedTempRecoveryBlocked", null,
                    new Dictionary<string, string>
                    {
                        ["imageId"] = imageId.ToString("D"),
                        ["consumer"] = consumer ?? "unknown"
                    }, null);
                return new SerializedLocalQueueAuthorization { Found = true, Allowed = false };
            }

            // Allowed starts true and Found false, so an id present in neither folder yields
            // Found=false, Allowed=true, and callers must check Found themselves.
            var matches = new SerializedLocalQueueAuthorization { Allowed = true };
            var queueFolders = new[] { (Folder: aUnsavedFolder, Name: "unsaved"), (Folder: aUploadingFolder, Name: "uploading") };

            foreach (var queueFolder in queueFolders)
            {
                var serFile = await TryGetSerializedImageAsync(queueFolder.Folder, imageId);
                if (serFile == null)
                    continue;

                // Found and the folder flag are set before deserializing, so a result denied for
                // an unreadable copy still reports where that copy was.
                matches.Found = true;
                matches.HasUnsaved |= queueFolder.Name == "unsaved";
                matches.HasUploading |= queueFolder.Name == "uploading";

                Img img;
                try { img = await DeserializeImgAsync(serFile); }
                catch (Exception ex)
                {
                    LogUnreadableLocalQueueItem(serFile, ex, consumer, queueFolder.Name);
                    matches.Allowed = false;
                    return matches;
                }

                // Telemetry records only whether the payload carried a non-empty id, not the id
                // itself.
                if (img == null || img.Id != imageId)
                {
                    App.LogTelemetry("LocalQueueSerializedIdentityMismatch", null,
                        new Dictionary<string, string>
                        {
                            ["requestedImageId"] = imageId.ToString("D"),
                            ["payloadImageIdPresent"] = img != null && img.Id != Guid.Empty ? "true" : "false",
                            ["consumer"] = consumer ?? "unknown",
                            ["queue"] = queueFolder.Name
                        }, null);
                    matches.Allowed = false;
                    return matches;
                }

                if (!ShouldProcessLocalQueueImage(img, consumer, queueFolder.Name))
                {
                    matches.Allowed = false;
                    return matches;
                }

                // While TenantId is still 0 the current copy's tenant and location are taken;
                // after that, a copy differing in either value denies the request.
                if (matches.TenantId == 0)
                {
                    matches.TenantId = img.TenantId;
                    matches.LocationId = img.LocationId;
                }
                else if (matches.TenantId != img.TenantId || matches.LocationId != img.LocationId)
                {
                    App.LogTelemetry("LocalQueueOwnershipConflict", null,
                        new Dictionary<string, string>
                        {
                            ["imageId"] = imageId.ToString("D"),
                            ["consumer"] = consumer ?? "unknown",
                            ["reason"] = "queue-copies-disagree"
                        }, null);
                    matches.Allowed = false;
                    return matches;
                }
            }

            // Copies in both folders are logged as a conflict, but Allowed stays true; the
            // result's HasUnsaved and HasUploading flags both report it.
            if (matches.HasUnsaved && matches.HasUploading)
            {
                App.LogTelemetry("LocalQueueOwnershipConflict", null,
                    new Dictionary<string, string>
                    {
                        ["imageId"] = imageId.ToString("D"),
                        ["consumer"] = consumer ?? "unknown",
                        ["reason"] = "duplicate-queue-copies"
                    }, null);
            }

            return matches;
        }

        private async Task<bool> MoveAlreadyInCloudUnsavedRecordAsync(StorageFile serFile, Img img, string consumer)
        {
            // Passing false makes the authorization acquire the lease itself; a missing or denied
            // image leaves the file where it is and marks the image dirty.
            var authorization = await AuthorizeSerializedLocalQueueImageAsync(img.Id, consumer, false);
            if (!authorization.Found || !authorization.Allowed)
            {
                img.IsDirty = true;
                return false;
            }

            try
            {
                // OpenIfExists reuses the subfolder across calls, and ReplaceExisting lets a
                // same-named earlier record there be overwritten.
                var handledInCloudFolder = await aUnsavedFolder.CreateFolderAsync("handled-in-cloud", CreationCollisionOption.OpenIfExists);
                await serFile.MoveAsync(handledInCloudFolder, serFile.Name, NameCollisionOption.ReplaceExisting);
            }
            catch (Exception ex)
            {
                // A move failure is logged rather than thrown, and IsDirty=true with a false
                // return tells the caller the record is still in the queue.
                await Utils.WriteErrorLogAsync(Utils.ErrorCategory.FileSystem.ToString(), ex.Message,
                    $"Moving an already-in-cloud unsaved queue record aside failed for image {img.Id}");
                img.IsDirty = true;
                return false;
            }

            img.IsDirty = false;
            return true;
        }
    }
}
