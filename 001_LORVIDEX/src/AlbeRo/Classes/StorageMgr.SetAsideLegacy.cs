/*
 * Housekeeping for the local image queue kept in the Unsaved and Uploading folders. The main pass
 * reads the canonical serialized images in both folders and asks the ownership evaluator about
 * each one. It moves legacy rows and cloud-parked rows into subfolders under Unsaved, then clears
 * and rebuilds the queue counts, all under one mutation lease. Smaller helpers rename an
 * unrecoverable serialized temp, stamp a server reason onto an Unsaved image when the resume
 * policy agrees, refresh patient search results, start the post-login resume pass, and clear a
 * serialized copy, reporting outcomes through App.LogTelemetry.
 */
using LORVIDEX.Core.Queueing;
using AlbeRo.Entities;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;

namespace AlbeRo.Classes
{
    public partial class StorageMgr
    {
        /// <summary>
        /// Moves queued Unsaved/Uploading items aside: rows without tenant or location
        /// go to "legacy-unstamped", rows already parked in the cloud go to
        /// "parked-already-in-cloud". Returns the number of moved items.
        /// </summary>
        internal async Task<int> SetAsideLegacyUnstampedQueueItemsAsync(string consumer)
        {
            int moved = 0;
            int failed = 0;
            // The lease covers the scan, every move and the count refresh, so other queue
            // mutations cannot interleave with them; telemetry is sent only after the lease is
            // released.
            using (await AcquireLocalQueueMutationLeaseAsync())
            {
                // The legacy folder is opened or created up front even if nothing moves, while the
                // parked folder is created lazily when the first parked item appears.
                StorageFolder legacyFolder = await aUnsavedFolder.CreateFolderAsync("legacy-unstamped", CreationCollisionOption.OpenIfExists);
                StorageFolder parkedFolder = null;
                var queues = new[]
                {
                    new { Folder = aUnsavedFolder, Name = "unsaved" },
                    new { Folder = aUploadingFolder, Name = "uploading" }
                };
                foreach (var queue in queues)
                {
                    // A missing folder reference skips that queue instead of failing the whole
                    // pass.
                    if (queue.Folder == null)
                    {
                        continue;
                    }

                    List<StorageFile> files;
                    try
                    {
                        IReadOnlyList<StorageFile> items = await queue.Folder.GetFilesAsync();
                        // GetFilesAsync without a query lists only the folder's top level, so
                        // files already moved into the subfolders of Unsaved are not picked up
                        // again.
                        files = items.Where(new Func<StorageFile, bool>(IsCanonicalSerializedImageFile)).ToList();
                    }
                    catch (Exception ex)
                    {
                        // A listing failure is logged and only this queue is skipped; the other
                        // queue is still processed.
                        await Utils.WriteErrorLogAsync(Utils.ErrorCategory.FileSystem.ToString(), ex.Message, string.Concat("SetAsideLegacyUnstampedQueueItems: could not list the ", queue.Name, " folder"));
                        continue;
                    }

                    foreach (StorageFile file in files)
                    {
                        Img img;
                        try
                        {
                            img = await DeserializeImgAsync(file);
                        }
                        catch
                        {
                            // Files that fail to deserialize, or deserialize to null, stay where
                            // they are and are not counted as failed.
                            continue;
                        }
                        if (img == null)
                        {
                            continue;
                        }

                        LocalQueueOwnershipDecision ownershipDecision = EvaluateLocalQueueOwnership(img);
                        StorageFolder folder = null;
                        // Only a decline with one of the two missing-stamp reasons sends an item
                        // to the legacy folder; any other decline reason leaves the file in its
                        // queue.
                        if (!ownershipDecision.ShouldProcess && (ownershipDecision.Reason == "legacy-tenant-missing" || ownershipDecision.Reason == "legacy-location-missing"))
                        {
                            folder = legacyFolder;
                        }
                        else if (ownershipDecision.ShouldProcess && IsParkedAlreadyInCloud(img))
                        {
                            if (parkedFolder == null)
                            {
                                // Created at most once per call and then reused for later parked
                                // items.
                                parkedFolder = await aUnsavedFolder.CreateFolderAsync("parked-already-in-cloud", CreationCollisionOption.OpenIfExists);
                            }
                            folder = parkedFolder;
                        }
                        if (folder == null)
                        {
                            continue;
                        }

                        try
                        {
                            // Prefixing the queue name keeps same-named files from the two queues
                            // apart in the shared destination, so file X from Uploading becomes
                            // uploading-X. ReplaceExisting overwrites an earlier set-aside copy
                            // with that exact name.
                            await file.MoveAsync(folder, string.Concat(queue.Name, "-", file.Name), NameCollisionOption.ReplaceExisting);
                            moved++;
                        }
                        catch (Exception ex)
                        {
                            // A failed move leaves the file in place, is counted and logged, and
                            // the loop continues with the next file.
                            failed++;
                            await Utils.WriteErrorLogAsync(Utils.ErrorCategory.FileSystem.ToString(), ex.Message, string.Concat("SetAsideLegacyUnstampedQueueItems: move failed for ", file.Name));
                        }
                    }
                }

                lock (mLocalQueueCountCacheLock)
                {
                    // The cache is emptied before the refresh so the counts are recomputed without
                    // the files that were just moved out.
                    mLocalQueueCountCache.Clear();
                }
                await RefreshLocalQueueCountsAsync(true);
            }

            // A null consumer is reported as "unknown".
            Dictionary<string, string> properties = new Dictionary<string, string>()
            {
                { "consumer", consumer ?? "unknown" }
            };
            Dictionary<string, double> nums = new Dictionary<string, double>()
            {
                { "moved", moved },
                { "failed", failed }
            };
            App.LogTelemetry("LocalQueueLegacyItemsSetAside", null, properties, nums);
            // Only successful moves are returned; failures appear only in the telemetry numbers.
            return moved;
        }

        /// <summary>
        /// Renames a serialized temp of the image to ".bad" when it cannot be recovered.
        /// </summary>
        private async Task SetAsideSerializedImageTempAsync(Guid imageId)
        {
            try
            {
                StorageFile tempFile = await TryGetSerializedImageTempAsync(imageId);
                // Returns quietly when no temp exists or recovery succeeds, so only an
                // unrecoverable temp is renamed.
                if (tempFile == null || await TryRecoverSerializedImageTempAsync(tempFile))
                {
                    return;
                }
                // GenerateUniqueName prevents an earlier ".bad" file with the same name from being
                // overwritten.
                await tempFile.RenameAsync(string.Concat(tempFile.Name, ".bad"), NameCollisionOption.GenerateUniqueName);
                Dictionary<string, string> properties = new Dictionary<string, string>()
                {
                    { "imageId", imageId.ToString("D") },
                    { "consumer", "unsent-image-resume" }
                };
                App.LogTelemetry("LocalQueueSerializedTempSetAside", null, properties, null);
            }
            catch (Exception exception)
            {
                // Any exception from lookup, recovery or rename is swallowed and sent as a
                // separate event that carries the exception.
                Dictionary<string, string> properties = new Dictionary<string, string>()
                {
                    { "imageId", imageId.ToString("D") }
                };
                App.LogTelemetry("LocalQueueSerializedTempSetAsideFailed", exception, properties, null);
            }
        }

        /// <summary>
        /// Stamps the given reason on the serialized Unsaved image when the resume policy allows it.
        /// </summary>
        private async Task<bool> TryStampUnsavedReasonAsync(Guid imageId, string tileReason)
        {
            try
            {
                // An empty reason returns false without touching the disk.
                if (string.IsNullOrEmpty(tileReason))
                {
                    return false;
                }
                StorageFile result = await TryGetSerializedImageAsync(aUnsavedFolder, imageId);
                if (result == null)
                {
                    return false;
                }
                Img img = await DeserializeImgAsync(result);
                // A file whose stored Id differs from the requested one is rejected. The policy
                // receives whether a reason is already stored, the review flag and the
                // cloud-record flag.
                if (img == null || img.Id != imageId || !UploadingResumePolicy.ShouldStampUnsavedReason(tileReason, !string.IsNullOrWhiteSpace(img.UnassignedAutoSaveLastServerReason), img.PatientMatchNeedsReview, img.UnassignedAutoSaveCloudRecordCreated))
                {
                    return false;
                }
                img.UnassignedAutoSaveLastServerReason = tileReason;
                // The save result becomes the return value; any exception along the way yields
                // false.
                return await SerializeUnsavedImgCoreAsync(img);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Refresh the visible patient result set from the cloud fuzzy search.
        /// </summary>
        public async Task SearchPatientsAsync(string input)
        {
            // Old results are cleared first, so with the cloud off the caller sees an empty list
            // rather than stale hits; mPatients is cleared only when the cloud is used.
            if (mPatientSearchResults != null)
            {
                mPatientSearchResults.Clear();
            }
            if (!mUseCloud)
            {
                return;
            }
            if (mPatients != null)
            {
                mPatients.Clear();
            }
            // The location id comes from the signed-in user's profile. The filtered collection
            // replaces the result reference instead of refilling the existing collection.
            ObservableCollection<Patient> observableCollection = await ApiService.Instance.LoadPatientsFromFuzzyQueryAsync(input, App.aAuth0User.Profile["locationid"].ToString());
            mPatientSearchResults = VisiblePatients(observableCollection);
        }

        /// <summary>
        /// Post-login upload-resume pass for Unsaved/Uploading images.
        /// </summary>
        public async Task ResumeUploadsAfterLoginAsync()
        {
            // A thin public entry point that runs the same resume pass used elsewhere.
            await RunUploadingResumePassAsync();
        }

        /// <summary>
        /// Clears the serialized temp of an image (Uploading first, then Unsaved) and logs the result.
        /// </summary>
        private async Task RepairAutoSaveConfirmAsync(Img img)
        {
            // The Uploading copy is preferred; Unsaved is searched only when Uploading has none.
            StorageFile result = await TryGetSerializedImageAsync(aUploadingFolder, img.Id)
                ?? await TryGetSerializedImageAsync(aUnsavedFolder, img.Id);
            // When neither folder holds a copy, ClearSerializedImage is not called and serCleared
            // is false; the telemetry event is logged in both cases.
            bool serCleared = result != null && await ClearSerializedImage(img, result, "generic-auto-save");
            Dictionary<string, string> properties = new Dictionary<string, string>()
            {
                { "imageId", img.Id.ToString() },
                { "patientId", img.PatientId.ToString() },
                { "serCleared", serCleared.ToString() }
            };
            App.LogTelemetry("AutoSaveConfirmRepaired", null, properties, null);
        }
    }
}
