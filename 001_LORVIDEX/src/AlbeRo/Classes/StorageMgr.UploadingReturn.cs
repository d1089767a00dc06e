/*
 * These StorageMgr helpers find serialized image records by Guid in storage folders, check whether
 * a patient image's HD file is in the inbox, list active background uploads, move a record from
 * Uploading back to Unsaved, and run one confirmed persist attempt. Moving a record happens under
 * a local queue lease and only after authorization. Persisting reauthorizes, upserts, then
 * confirms through the pending status or the committed flag. Most failures are caught and returned
 * as false or null rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using AlbeRo.Entities;
using Windows.Networking.BackgroundTransfer;
using Windows.Storage;

namespace AlbeRo.Classes
{
    public partial class StorageMgr
    {
        private static async Task DeleteStorageFileIfExistsAsync(IStorageFile file)
        {
            // Any delete failure, including a file that is already gone, is swallowed, so callers
            // never see an exception.
            try
            {
                await file.DeleteAsync(StorageDeleteOption.PermanentDelete);
            }
            catch (Exception)
            {
            }
        }

        private static async Task<StorageFile> TryGetSerializedImageAsync(
            StorageFolder folder,
            Guid imageId)
        {
            // A null folder or an empty Guid returns null without touching storage.
            if (folder == null || imageId == Guid.Empty)
                return null;

            // The "D" format gives the hyphenated 36-character Guid text, so a record is named
            // like xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx.SER.
            string fileName = imageId.ToString("D") + ".SER";
            // TryGetItemAsync gives null when nothing has the name, and the as cast also gives
            // null if the item is a folder.
            return await folder.TryGetItemAsync(fileName) as StorageFile;
        }

        private async Task<StorageFile> TryGetUnsavedImageAsync(Guid imageId)
        {
            if (aUnsavedFolder == null || imageId == Guid.Empty)
                return null;

            // Unsaved copies are looked up with a .SER.tmp suffix, not the plain .SER name used by
            // the other lookup.
            string fileName = imageId.ToString("D") + ".SER.tmp";
            return await aUnsavedFolder.TryGetItemAsync(fileName) as StorageFile;
        }

        /// <summary>
        /// Tri-state result: null when the inbox folder is unset or an error occurs, false when
        /// there is no usable file name, otherwise whether a file with that name exists.
        /// </summary>
        private async Task<bool?> InboxMatchesPatientImageAsync(AlbeRo.Entities.Img img)
        {
            try
            {
                StorageFolder inboxFolder = aImgInboxFolder;
                if (inboxFolder == null)
                    return null;

                // Only the last path segment of HdImgUrl is used, so "a/b/x.jpg" is looked up as
                // "x.jpg".
                string fileName = string.IsNullOrWhiteSpace(img.HdImgUrl)
                    ? null
                    : System.IO.Path.GetFileName(img.HdImgUrl);
                if (string.IsNullOrWhiteSpace(fileName))
                    return false;

                IStorageItem inboxItem = await inboxFolder.TryGetItemAsync(fileName);
                return inboxItem is StorageFile;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static async Task<List<UploadOperation>> TryGetActiveBackgroundUploadsAsync()
        {
            try
            {
                // A failure returns null, which callers can tell apart from an empty list meaning
                // no uploads.
                return (await BackgroundUploader.GetCurrentUploadsAsync()).ToList();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Moves an image held in Uploading back to Unsaved under the local queue lease
        /// and stamps the given reason on it.
        /// </summary>
        private async Task<bool> TryReturnUploadingImageToUnsavedAsync(
            Guid imageId,
            string tileReason)
        {
            try
            {
                // The lease serializes queue mutations, and the finally block releases it on every
                // return path.
                IDisposable leaseScope = await AcquireLocalQueueMutationLeaseAsync();
                try
                {
                    SerializedLocalQueueAuthorization authorization =
                        await AuthorizeSerializedLocalQueueImageAsync(
                            imageId,
                            UploadingResumeConsumer,
                            true);
                    // A move happens only when the image is found, allowed, present in Uploading
                    // and not already in Unsaved, so a record is not placed in both folders.
                    if (!authorization.Found || !authorization.Allowed ||
                        !authorization.HasUploading || authorization.HasUnsaved)
                    {
                        return false;
                    }

                    StorageFile uploadingFile =
                        await TryGetSerializedImageAsync(aUploadingFolder, imageId);
                    if (uploadingFile == null)
                        return false;

                    // FailIfExists throws if Unsaved already holds the name, and the catch then
                    // logs and returns false, leaving the record in Uploading.
                    await uploadingFile.MoveAsync(aUnsavedFolder,
                                                  uploadingFile.Name,
                                                  NameCollisionOption.FailIfExists);
                    // The reason is stamped only after the move has succeeded.
                    await TryStampUnsavedReasonAsync(imageId, tileReason);
                    return true;
                }
                finally
                {
                    leaseScope?.Dispose();
                }
            }
            catch (Exception ex)
            {
                // A logging failure is swallowed so the method still returns false.
                try
                {
                    await Utils.WriteErrorLogAsync(
                        Utils.ErrorCategory.FileSystem.ToString(),
                        ex.Message,
                        "IA-178 Uploading resume could not move the record to Unsaved; it stays in Uploading: " +
                        imageId.ToString());
                }
                catch
                {
                }
                return false;
            }
        }

        /// <summary>
        /// Runs one Upsert attempt for a reauthorized queue operation and reports
        /// whether the image is no longer pending persistence.
        /// </summary>
        private async Task<bool> TryPersistImageAndConfirmAsync(AlbeRo.Entities.Img img)
        {
            // A null image, an empty id or no connection returns false before any timing or
            // reauthorization.
            if (img == null || img.Id == Guid.Empty || !App.IsConnectedToInternet())
                return false;

            Stopwatch upWatch = Stopwatch.StartNew();

            if (!await ReauthorizeLocalQueueOperationAsync(img, "pending-trial-replay"))
                return false;

            // Reset so the later committed check reflects only this attempt's upsert.
            img.CloudInsertCommitted = false;
            RecordPersistLap(img.Id, "upPreflightMs", upWatch);
            // This call's result is discarded, unlike the call after the upsert, which decides
            // whether this attempt was refused.
            TakeUpsertRefusedForUnsavedRetry(img.Id);
            if (IsHeldByUnsavedPatientRetry(img.Id))
            {
                TrackImagePersistFailure(img, "background-retry", null);
                return false;
            }

            try
            {
                await UpsertImgAsync(img).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                NoteUnsavedPatientRetryError(UnsavedPatientRetryErrorStep.Persist, ex);
                await Utils.WriteErrorLogAsync(
                    Utils.ErrorCategory.Save.ToString(),
                    ex.Message,
                    "TryPersistImageAndConfirmAsync failed");
                TrackImagePersistFailure(img, "upsert-exception", ex.Message);
                return false;
            }

            if (TakeUpsertRefusedForUnsavedRetry(img.Id))
            {
                TrackImagePersistFailure(img, "background-retry", null);
                return false;
            }

            upWatch.Restart();
            // No longer pending counts as success. Otherwise a committed cloud insert still counts
            // as success once its leftover artifact is cleared.
            if (!await IsImagePersistencePendingAsync(img.Id).ConfigureAwait(false))
            {
                RecordPersistLap(img.Id, "persistConfirmMs", upWatch);
                return true;
            }

            if (img.CloudInsertCommitted)
            {
                await TryClearCommittedPersistenceArtifactAsync(img);
                RecordPersistLap(img.Id, "persistConfirmMs", upWatch);
                return true;
            }

            // Still pending with no commit is recorded as a failure.
            TrackImagePersistFailure(img, "ser-still-pending", null);
            return false;
        }
    }
}
