/*
 * Saves an image record for a patient, builds background uploads for its files, and moves or
 * queues serialized images between local folders. SaveImgAsync copies patient fields onto the
 * image, resolves a device from its name when needed, optionally auto-exports, persists the image,
 * then queues trial work, refreshes the gallery and runs success handling. GetUploadOperationAsync
 * picks a local file and destination URL by file version, rebuilding a missing converted PNG from
 * the HD file, and returns a PUT upload that has not been started. The queue methods check
 * authorization before touching the unsaved folder or the pending-trial registry, which is loaded
 * and saved under a shared lock.
 */
using BitMiracle.LibTiff.Classic;
using FellowOakDicom;
using FellowOakDicom.Imaging;
using LORVIDEX.Core.Trial;
using AlbeRo.Entities;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Networking.BackgroundTransfer;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.System;

namespace AlbeRo.Classes
{
    public partial class StorageMgr
    {
        /// <summary>
        /// It is the central point of Auto-Save so that the only difference between
        /// Manual and Automatic saving is the behaviour immediately before this method
        /// is run and the behaviour immediately after. 
        /// </summary>
        /// <param name="img">Image metadata to be saved</param>
        /// <param name="patient">A default or real patient instance</param>
        /// <returns></returns>
        public async Task<bool> SaveImgAsync(Img img, Patient patient)
        {
            // A null image or patient, or a patient with an empty id, returns false without any
            // change.
            if (img == null || patient == null || patient.Id == Guid.Empty)
                return false;

            if (IsPendingTrialRegistryProcessingBlocked())
                return false;

            img.PatientId = patient.Id;
            img.PatientEmrId = patient.EMRId;
            img.PatientFirstName = patient.Firstname;
            img.PatientLastName = patient.Lastname;
            img.PatientDob = patient.DOB;

            // Device resolution runs only when the image has a device name but no id, and the
            // modality and device lists are loaded first if they are still null.
            if (img.DeviceId == Guid.Empty && !string.IsNullOrWhiteSpace(img.DeviceName))
            {
                if (mModalities == null)
                    await LoadModalitiesAsync(App.aLocationId);
                if (mDevices == null)
                    await LoadDevicesAsync(App.aLocationId, false);

                await ProcessDeviceAndModalityFromName(img, img.DeviceName, img.ModalityName, null, true);
            }

            // If no device id was found, the image is not saved.
            if (img.DeviceId == Guid.Empty)
                return false;

            // The block is checked again after the awaited device lookup, so a block that takes
            // effect during those awaits still stops the save.
            if (IsPendingTrialRegistryProcessingBlocked())
                return false;

            StorageFile autoExportedConverted = null;

            // Export happens before persistence, so exported files can exist for an image whose
            // persistence then fails.
            if (App.aAutoExport)
            {
                autoExportedConverted = await AutoExportImg(img, patient);

                if (App.aExportXML)
                    await ExportImgXML(img, patient);
            }

            if (!await TryPersistImageAndConfirmAsync(img))
                return false;

            // The converted file is null when auto-export is off or produced nothing, and only
            // then is trial work queued from the local copy.
            if (autoExportedConverted == null)
                await TryQueueTrialKitFromLocalAsync(img, patient, false);

            // A newly saved image is added to the gallery only after it has been persisted.
            if (CurrentPatient != null && CurrentPatient.Id == patient.Id && App.aCurrentView == typeof(GalleryGridPage))
                await AddNewImgAsync(img);

            await HandleAutoSaveSuccess(img);

            return true;
        }

        public async Task<UploadOperation> GetUploadOperationAsync(Img img, ImgFileVersion type)
        {
            string fileName = null;
            string uploadUrl = null;

            // Any other version value leaves both the file name and the URL null.
            switch (type)
            {
                case ImgFileVersion.HD:
                    fileName = img.HdImgUrl;
                    uploadUrl = img.HdImgUploadUrl.Trim();
                    break;
                case ImgFileVersion.Thumbnail:
                    fileName = img.ThumbnailUrl;
                    uploadUrl = img.ThumbnailUploadUrl.Trim();
                    break;
                case ImgFileVersion.Converted:
                    fileName = img.ImgUrl;
                    uploadUrl = img.ImgUploadUrl.Trim();
                    break;
            }

            StorageFile file = null;
            var missing = false;

            // Only the file-name part of the stored path is looked up in the inbox folder, and any
            // failure counts as missing.
            try { file = await aImgInboxFolder.GetFileAsync(Path.GetFileName(fileName)); }
            catch (Exception) { missing = true; }

            if (missing)
            {
                // For a missing converted file with local thumbnails enabled, the miss is logged
                // and a PNG is rebuilt from the HD file, and a missing HD file throws
                // FileNotFoundException with the HD path.
                if (type == ImgFileVersion.Converted && App.aCreateLocalThumbnails)
                {
                    await Utils.WriteErrorLogAsync(Utils.ErrorCategory.FileSystem.ToString(), fileName.ToString(),
                        "Failed to find converted image immediately prior to upload");

                    StorageFile hdFile = null;

                    try { hdFile = await aImgInboxFolder.GetFileAsync(Path.GetFileName(img.HdImgUrl)); }
                    catch { throw new FileNotFoundException(img.HdImgUrl); }

                    await new ImgLoadMgr().CreatePngVersion(hdFile, img.Id);
                }

                // The second lookup throws FileNotFoundException if the file is still absent.
                try { file = await aImgInboxFolder.GetFileAsync(Path.GetFileName(fileName)); }
                catch { throw new FileNotFoundException(fileName); }
            }

            var uriAPIpath = new Uri(uploadUrl);

            var uploader = new BackgroundUploader();

            // The request is a PUT with Azure Blob Storage block-blob headers and a fixed service
            // version.
            uploader.Method = "PUT";
            uploader.SetRequestHeader("Filename", file.Name);
            uploader.SetRequestHeader("x-ms-version", "2020-10-02");
            uploader.SetRequestHeader("x-ms-blob-type", "BlockBlob");
            uploader.SetRequestHeader("sv", "2020-10-02");

            // A content type is set only for the converted version and is derived from the file.
            if (type == ImgFileVersion.Converted)
                uploader.SetRequestHeader("Content-Type", await ConvertedContentTypeAsync(file));

            // The operation is returned unstarted, so the caller must start it.
            var uploadOperation = uploader.CreateUpload(uriAPIpath, file);

            return uploadOperation;
        }

        public async Task MoveUnsavedToUploadingAsync(Img img)
        {
            // A null image is passed as Guid.Empty, not dereferenced.
            var authorization = await AuthorizeSerializedLocalQueueImageAsync(img == null ? Guid.Empty : img.Id, "queue-for-upload", false);
            // The move goes ahead only if the image is found, allowed and still has an unsaved
            // copy.
            if (!authorization.Found || !authorization.Allowed || !authorization.HasUnsaved)
                return;

            var serFileName = $"{img.Id.ToString()}.SER";

            // The serialized file is named after the image id, for example "<id>.SER", and is
            // moved only when present.
            if (await aUnsavedFolder.TryGetItemAsync(serFileName) != null)
                await (await aUnsavedFolder.GetFileAsync(serFileName)).MoveAsync(aUploadingFolder);
        }

        private async Task<bool> TryQueuePendingTrialImageAsync(Img img, TrialSubjectDraft draft, string originalFileName)
        {
            if (draft == null || img == null || img.Id == Guid.Empty)
                return false;

            // Reauthorization also overwrites the image's tenant and location ids.
            if (!await ReauthorizeLocalQueueOperationAsync(img, "pending-trial-queue"))
                return false;

            if (await TryGetSerializedImageAsync(aUnsavedFolder, img.Id) == null)
                return false;

            // Authorization is checked again after the folder lookup, under a separate consumer
            // name.
            var authorization = await AuthorizeSerializedLocalQueueImageAsync(img.Id, "pending-trial-queue-confirm", false);
            if (!authorization.Found || !authorization.Allowed || !authorization.HasUnsaved)
                return false;

            // The lock makes the load, write-block check, register and save one step against other
            // registry users.
            lock (pendingTrialRegistryLock)
            {
                PendingTrialWorkRegistry registry = LoadPendingTrialRegistryUnsafe();

                if (pendingTrialRegistryWritesBlocked)
                {
                    TrackPendingTrialRegistryOperationBlocked("registry-write", "queue-image");
                    return false;
                }

                // The id is stored in "D" form, with hyphens and no braces, with a Unix
                // millisecond timestamp.
                registry.RegisterImage(draft, CurrentPendingTrialTenantId, App.aLocationId, img.Id.ToString("D"), originalFileName, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

                if (!SavePendingTrialRegistryUnsafe(registry))
                    return false;
            }

            // Presentation and the change event run only after a successful save, outside the
            // lock.
            ApplyPendingTrialPresentation(img);
            RaisePendingTrialQueueChanged();

            return true;
        }

        private async Task<bool> ReauthorizeLocalQueueOperationAsync(Img img, string consumer)
        {
            if (img == null || img.Id == Guid.Empty)
                return false;

            var authorization = await AuthorizeSerializedLocalQueueImageAsync(img.Id, consumer, false);
            if (!authorization.Found || !authorization.Allowed)
                return false;

            img.TenantId = authorization.TenantId;
            img.LocationId = authorization.LocationId;

            return true;
        }
    }
}
