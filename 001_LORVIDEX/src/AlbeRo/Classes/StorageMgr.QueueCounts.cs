/*
 * Decides whether a serialized image may leave the local queue, sniffs a file's content type,
 * counts and sorts queued image files, and completes items the server put in the web Unassigned
 * list. The counting pass keeps a per-file record cache in mLocalQueueCountCache, guarded by
 * mLocalQueueCountCacheLock, so unchanged files are not deserialized again. It fills
 * caller-supplied sets and totals rather than returning them. Completion archives the record from
 * aUnsavedFolder, then updates the image's retry state, mUnsavedImgs and the displayed activity.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.FileProperties;
using IAEntity = AlbeRo.Entities;

namespace AlbeRo.Classes
{
    public partial class StorageMgr
    {
        /// <summary>
        /// Checks that the image may leave the serialized local queue, then deletes its serialized file.
        /// Returns false and leaves the image dirty when the queue authorization is missing or denied.
        /// </summary>
        public async Task<bool> UpsertImgAsync(IAEntity.Img img, string consumer, StorageFile serFile)
        {
            // A missing authorization and a denied one take the same path: the image is marked
            // dirty and false is returned before the serialized file is touched.
            var authorization = await AuthorizeSerializedLocalQueueImageAsync(img.Id, consumer, false);
            if (!authorization.Found || !authorization.Allowed)
            {
                img.IsDirty = true;
                return false;
            }
            // Delete failures are caught and kept as a message instead of being thrown, so the
            // message only decides what gets logged below.
            var exceptionMessage = string.Empty;
            try
            {
                await serFile.DeleteAsync(StorageDeleteOption.PermanentDelete);
            }
            catch (Exception ex)
            {
                exceptionMessage = ex.Message;
            }
            // Logs when the delete failed, and on every call while App.aDebug is set; in the
            // debug-only case the logged message is empty.
            if (!string.IsNullOrWhiteSpace(exceptionMessage) || App.aDebug)
            {
                Utils.WriteErrorLogAsync(Utils.ErrorCategory.FileSystem.ToString(), exceptionMessage,
                    $"UpsertImgAsync: upsert complete, deleting serialized image file {serFile.Name}");
            }
            // Reached even when the delete failed, so the image is cleared as dirty and true is
            // returned either way.
            img.IsDirty = false;
            return true;
        }

        /// <summary>
        /// Reads the first bytes of the file to determine its content type; falls back to image/png on any error.
        /// </summary>
        /// <param name="convertedFile"></param>
        /// <returns></returns>
        public async Task<string> ExtractDocContentTypeAsync(StorageFile convertedFile)
        {
            try
            {
                using (var stream = await convertedFile.OpenStreamForReadAsync())
                {
                    // Create a byte array to store the first few bytes of the stream
                    var firstFewBytes = new byte[4];
                    // Read the first few bytes from the stream
                    var bytesRead = await stream.ReadAsync(firstFewBytes, 0, firstFewBytes.Length);
                    // A file shorter than four bytes gets a trimmed array; for example, two bytes
                    // read gives a length-2 array, so the content-type check never sees zero
                    // padding as file data.
                    if (bytesRead < firstFewBytes.Length)
                        Array.Resize(ref firstFewBytes, Math.Max(bytesRead, 0));
                    return LORVIDEX.Core.Imaging.DisplayCopyPolicy.ContentTypeOf(firstFewBytes);
                }
            }
            catch
            {
                // Any failure, whether opening, reading or the content-type lookup, falls back to
                // image/png.
                return "image/png";
            }
        }

        /// <summary>
        /// Counts the canonical serialized image files in one queue folder that the ownership
        /// policy says to process. Staging files and unreadable records go into unreadableIds,
        /// records owned elsewhere go into quarantinedIds, and processed ones add to the
        /// captured-today and parked counters in totals. A null folder returns 0 and leaves every
        /// set untouched.
        /// </summary>
        private async Task<int> QueueCountForAllPatientsAsync(StorageFolder folder, ISet<string> unreadableIds,
            string queue = null, StorageMgr.LocalQueueCountTotals totals = null,
            LORVIDEX.Core.Queueing.LocalQueueQuarantinePass quarantinePass = null, ISet<string> quarantinedIds = null)
        {
            var count = 0;
            if (folder == null)
                return count;

            var files = await folder.GetFilesAsync();
            foreach (var file in files)
            {
                if (IsSerializedImageStagingFile(file))
                {
                    // Staging files are recorded by full Name, while unreadable canonical files
                    // below use DisplayName; neither kind is counted.
                    unreadableIds.Add(file.Name);
                    continue;
                }
                if (!IsCanonicalSerializedImageFile(file))
                    continue;

                // Prefixing the queue name keeps cache entries for same-named files in different
                // queues apart; with a null queue the key is just "|" followed by the name.
                var queueIdentity = $"{queue}|{file.Name}";
                BasicProperties properties;
                try
                {
                    properties = await file.GetBasicPropertiesAsync();
                }
                catch (FileNotFoundException)
                {
                    // A file removed between listing and reading its properties is skipped
                    // silently, neither counted nor flagged.
                    continue;
                }

                LocalQueueCountRecord cached;
                lock (mLocalQueueCountCacheLock)
                {
                    mLocalQueueCountCache.TryGetValue(queueIdentity, out cached);
                    // A cached record is reused only while both the size and the UTC modified
                    // ticks still match; any change forces a fresh deserialize.
                    if (cached != null && (cached.Size != properties.Size || cached.ModifiedTicks != properties.DateModified.UtcTicks))
                        cached = null;
                }

                if (cached == null)
                {
                    // The record is stamped with the size and time read before deserializing, so a
                    // write that lands during deserialization will not match on the next pass and
                    // gets re-read.
                    cached = new LocalQueueCountRecord
                    {
                        Size = properties.Size,
                        ModifiedTicks = properties.DateModified.UtcTicks
                    };
                    try
                    {
                        var img = await DeserializeImgAsync(file);
                        if (img != null)
                        {
                            cached.ImgId = img.Id;
                            cached.TenantId = img.TenantId;
                            cached.LocationId = img.LocationId;
                            cached.CaptureDate = img.CaptureDate;
                            cached.ParkedAlreadyInCloud = IsParkedAlreadyInCloud(img);
                        }
                        else
                        {
                            // Unreadable results are cached as well, so a broken file is not
                            // deserialized or logged again until its size or timestamp changes.
                            cached.Unreadable = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        cached.Unreadable = true;
                        LogUnreadableLocalQueueItem(file, ex, "queue-count", queue);
                    }
                    lock (mLocalQueueCountCacheLock)
                        mLocalQueueCountCache[queueIdentity] = cached;
                }

                if (cached.Unreadable)
                {
                    unreadableIds.Add(file.DisplayName);
                    continue;
                }

                // Ownership is decided by comparing the caller's signed-in tenant and location
                // against those stamped on the record.
                var decision = LORVIDEX.Core.Queueing.LocalQueueOwnershipPolicy.Evaluate(
                    totals.Authenticated, totals.TenantId, totals.LocationId,
                    cached.TenantId, cached.LocationId);
                if (decision.ShouldProcess)
                {
                    count++;
                    // CaptureDate is treated as milliseconds, and zero or less means no capture
                    // time, so the item still counts but not toward today. Otherwise it is shifted
                    // to local time and compared by calendar day with totals.LocalDate.
                    if (cached.CaptureDate > 0)
                    {
                        var captured = DateTimeUtils.ConvertMillisToDateTime(cached.CaptureDate);
                        captured = captured.ToLocalTime();
                        if (captured.Date == totals.LocalDate)
                            totals.CapturedToday++;
                    }
                    if (cached.ParkedAlreadyInCloud)
                        totals.ParkedAlreadyInCloud++;
                }
                else
                {
                    TrackLocalQueueQuarantine(decision, cached.ImgId, "queue-count", queue, quarantinePass);
                    // Quarantined items are identified by their image id in hyphenated D format,
                    // or by the file's display name when the record carried an empty id.
                    quarantinedIds.Add(cached.ImgId != Guid.Empty
                        ? cached.ImgId.ToString("D")
                        : file.DisplayName);
                    // Only these two reasons count as legacy unstamped records; any other
                    // rejection is quarantined without adding to that total.
                    if (decision.Reason == "legacy-tenant-missing" || decision.Reason == "legacy-location-missing")
                        totals.LegacyUnstamped++;
                }
            }

            return count;
        }

        /// <summary>
        /// Completes a local-queue item that the server holds in the web Unassigned list: moves its serialized record
        /// aside to the handled-in-cloud archive, logs telemetry, removes the Unsaved tile and posts the tower and
        /// activity notices.
        /// </summary>
        private async Task<bool> ReportUnassignedAutoSaveCompleteAsync(IAEntity.Img img, int httpStatus, string serverReason,
            string responseBody, string trigger, bool liveQueueItem, string towerText, bool postActivityNotice)
        {
            // Archiving and telemetry run on every call; the retry-state update needs a successful
            // move, and the tile removal and notices also need a live queue item.
            var archived = false;
            var failure = string.Empty;
            try
            {
                // failure ends up holding a short code or the exception type and message, and it
                // stays empty only when archiving succeeded.
                var unsavedFile = await TryGetSerializedImageAsync(aUnsavedFolder, img.Id);
                if (unsavedFile == null)
                {
                    failure = "no-unsaved-record";
                }
                else
                {
                    archived = await ArchiveSerializedImageHandledInCloudAsync(img, unsavedFile, "unassigned-sent-to-web-unreadable");
                    if (!archived)
                        failure = "move-aside-failed";
                }
            }
            catch (Exception ex)
            {
                failure = $"{ex.GetType().Name}: {ex.Message}";
            }

            try
            {
                // Telemetry is sent whether or not archiving succeeded, with null strings replaced
                // by empty ones; a telemetry exception is swallowed.
                App.LogTelemetry("UnsavedImageSentToWebUnassigned", null, new Dictionary<string, string>
                {
                    { "imageId", img.Id.ToString() },
                    { "httpStatus", httpStatus.ToString() },
                    { "reason", serverReason ?? string.Empty },
                    { "response", responseBody ?? string.Empty },
                    { "trigger", trigger ?? string.Empty },
                    { "archived", archived.ToString() },
                    { "failure", failure },
                    { "fileType", img.FileType ?? string.Empty },
                    { "deviceId", img.DeviceId.ToString() }
                });
            }
            catch
            {
                // telemetry is advisory only
            }

            // Without a successful move the retry state is left unchanged and false is returned;
            // only live queue items also get a sent-to-web log line.
            if (!archived)
            {
                // The local queue record could not be moved aside; it stays on the Unsaved page for the next pass.
                if (liveQueueItem)
                {
                    await TryWriteSentToWebLogAsync(
                        $"imageId={img.Id} trigger={trigger} failure={failure}",
                        "The image is in the web Unassigned list, but its local queue record could not be moved aside; it stays on the Unsaved page and the next pass tries again");
                    return false;
                }
                return false;
            }

            // The previous retry state is captured before it is overwritten so the transition is
            // recorded from the real prior state to Completed; the next-attempt time is cleared to
            // MinValue.
            var expectedUnassignedRetryState = img.UnassignedAutoSaveRetryState;
            img.UnassignedAutoSaveRetryState = LORVIDEX.Core.Queueing.UnsavedAutoSaveRetryPolicy.RetryState.Completed;
            img.UnassignedAutoSaveNextAttemptUtc = DateTimeOffset.MinValue;
            TrackUnassignedAutoSaveStateTransition(img, expectedUnassignedRetryState,
                LORVIDEX.Core.Queueing.UnsavedAutoSaveRetryPolicy.RetryState.Completed,
                httpStatus, "sent-to-web-unassigned", string.Empty, trigger);

            // Items that are not live stop here with true: their state is completed, but no log
            // line, tile removal or notice is posted.
            if (!liveQueueItem)
                return true;

            await TryWriteSentToWebLogAsync(
                $"imageId={img.Id} status={httpStatus} trigger={trigger} reason={serverReason}",
                "The server could not read this file but holds it in the web Unassigned list; local queue item completed and its record moved to handled-in-cloud");

            try
            {
                // The tile is matched by image id; a missing tile is not an error, and an
                // exception while removing it is only reported to telemetry.
                var unsavedImg = mUnsavedImgs.FirstOrDefault(p => p.Id == img.Id);
                if (unsavedImg != null)
                    mUnsavedImgs.Remove(unsavedImg);
            }
            catch (Exception ex)
            {
                App.LogTelemetry("UnsavedImageSentToWebUnassignedTileRemoveFailed", ex,
                    new Dictionary<string, string> { { "imageId", img.Id.ToString() } });
            }

            // The tower notice is posted only when text was supplied; the activity notice depends
            // solely on postActivityNotice.
            if (!string.IsNullOrEmpty(towerText))
                App.PostLiveTower(false, towerText, true, false);

            if (postActivityNotice)
            {
                App.PostActivityMessage(false, "Sent to web Unassigned", "Please assign to patient in the web app");
            }

            // Counts and the displayed activity must see the removal.
            await RefreshDisplayedActivity();
            return true;
        }
    }
}
