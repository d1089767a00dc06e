using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Networking.BackgroundTransfer;
using AlbeRo.Entities;

namespace AlbeRo.Classes
{
    public partial class StorageMgr
    {
        #region Serialized Image Files and Local Queue

        /// <summary>
        /// Determines whether an authenticated .tmp record may participate in recovery
        /// and, if so, recovers it into the unsaved queue.
        /// </summary>
        /// <param name="tempFile">Temporary serialized image file.</param>
        /// <returns>True when the temporary file was recovered as an intact authenticated image record.</returns>
        private async Task<bool> IsRecoverableTemporaryImageAsync(StorageFile tempFile)
        {
            Guid imageId = GetLocalQueueImageId(tempFile);
            if (imageId == Guid.Empty) return false;

            Img tempImg;
            try
            {
                tempImg = await DeserializeImgAsync(tempFile);
            }
            catch
            {
                return false;
            }

            if (tempImg == null || tempImg.Id != imageId || tempImg.TenantId <= 0 || tempImg.LocationId == Guid.Empty) return false;

            try
            {
                StorageFile uploadingFile = await TryGetSerializedImageAsync(aUploadingFolder, imageId);
                if (uploadingFile != null)
                {
                    await DeserializeImgAsync(uploadingFile);
                    return false;
                }

                StorageFile unsavedFile = await TryGetSerializedImageAsync(aUnsavedFolder, imageId);
                if (unsavedFile != null)
                {
                    Img unsavedImg = await DeserializeImgAsync(unsavedFile);
                    if (unsavedImg?.TenantId != tempImg.TenantId || unsavedImg.LocationId != tempImg.LocationId)
                    {
                        return false;
                    }

                    File.Replace(tempFile.Path, unsavedFile.Path, null);
                }
                else
                {
                    string destinationPath = Path.Combine(aUnsavedFolder.Path, imageId.ToString("D") + ".SER");
                    File.Move(tempFile.Path, destinationPath);
                }

                StorageFile recoveredFile = await TryGetSerializedImageAsync(aUnsavedFolder, imageId);
                Img recoveredImg = recoveredFile == null ? null : await DeserializeImgAsync(recoveredFile);
                bool recovered = recoveredImg?.Id == imageId && recoveredImg.TenantId == tempImg.TenantId && recoveredImg.LocationId == tempImg.LocationId;
                if (recovered)
                {
                    App.LogTelemetry("LocalQueueSerializedTempRecovered", null, new Dictionary<string, string>
                    {
                        { "imageId", imageId.ToString("D") }
                    });
                }

                return recovered;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Updates an image record through the API and, for an image queued as unsaved,
        /// moves its serialized file to Uploading and starts the background upload of its images.
        /// </summary>
        /// <param name="img">Domain DTO.</param>
        public async Task UpsertImgAsync(Img img)
        {
            App.LogTelemetry("Transfer image", null, new Dictionary<string, string>
            {
                { "imageId", img.Id.ToString() }
            });

            bool isRetrying = false;
            StorageFile serfile = null;

            App.PostLiveTower(true, "Retrieving...");

            string serFileName = img.Id.ToString() + ".SER";

            //check the serialized image record in the local queue
            SerializedLocalQueueAuthorization auth = await AuthorizeSerializedLocalQueueImageAsync(img.Id, "patient-transfer", false);
            if (auth.Found && !auth.Allowed) return;

            if (auth.Found)
            {
                //glean latest tenant/location IDs from the serialized image
                img.TenantId = auth.TenantId;
                img.LocationId = auth.LocationId;

                if (auth.HasUploading && !auth.HasUnsaved) return;

                if (auth.HasUnsaved)
                {
                    isRetrying = true;
                    serfile = await aUnsavedFolder.GetFileAsync(serFileName);
                }
            }

            if (!mUseCloud) return;

            Dictionary<string, string> metadata = new Dictionary<string, string>();
            metadata.Add("tenantid", App.aAuth0User.Profile["tenantid"].ToString());
            metadata.Add("username", App.aAuth0User.Profile["name"].ToString());

            App.PostLiveTower(true, "Checking...");

            if (isRetrying)
            {
                auth = await AuthorizeSerializedLocalQueueImageAsync(img.Id, "patient-transfer", false);
                if (!auth.Found || !auth.Allowed) return;
            }

            if (!isRetrying)
            {
                //post image update to API
                await ApiService.Instance.UpdateImgAsync(img);
            }
            else
            {
                auth = await AuthorizeSerializedLocalQueueImageAsync(img.Id, "patient-transfer", false);
                if (!auth.Found || !auth.Allowed) return;

                App.PostLiveTower(true, "Uploading...");

                //move the serialized image to Uploading
                await serfile.MoveAsync(aUploadingFolder);

                img.TenantId = auth.TenantId;
                img.LocationId = auth.LocationId;

                //upload the images from ImgInbox through their upload URLs, then insert the image (Image/new);
                //the serialized image file is removed from Uploading once the cloud holds it
                await UploadThenInsertNewImgAsync(img, serfile, true);
            }

            App.PostLiveTower(false, "");

            img.IsDirty = false;
        }

        /// <summary>
        /// Convenience wrapper that acquires the maintained local-queue lease before
        /// writing a retryable destination/backoff reason.
        /// </summary>
        /// <param name="imageId">Image id.</param>
        /// <param name="tileReason">Reason to stamp.</param>
        /// <returns>True if the image was found and updated.</returns>
        public async Task<bool> StampUnsavedReason(Guid imageId, string tileReason)
        {
            if (string.IsNullOrEmpty(tileReason)) return false;
            try
            {
                using (IDisposable _lease = await AcquireLocalQueueMutationLeaseAsync())
                {
                    return await TryStampUnsavedReasonAsync(imageId, tileReason);
                }
            }
            catch (Exception) { return false; }
        }

        #endregion Serialized Image Files and Local Queue

        /// <summary>Log exception asynchronously.</summary>
        public static async Task LogException(string detail, string description)
        {
            try
            {
                await Utils.WriteErrorLogAsync("AutoSave", detail, description);
            }
            catch
            {
                //do nothing
            }
        }

        /// <summary>Posts an image record update to the API.</summary>
        /// <param name="img">Domain DTO.</param>
        public static async Task UpdateImgAsync(Img img)
        {
            //create metadata dictionary
            Dictionary<string, string> metadata = new Dictionary<string, string>();

            metadata.Add("tenantid", App.aAuth0User.Profile["tenantid"].ToString());
            metadata.Add("action", "update");

            App.PostLiveTower(true, "Updating image...");

            //post image update to API
            await ApiService.Instance.UpdateImgAsync(img);
        }
    }
};
