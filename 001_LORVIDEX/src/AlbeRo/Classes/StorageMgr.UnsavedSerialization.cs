/*
 * Saves a locally queued image to the cloud as unassigned, and writes images to the unsaved folder
 * as serialized .SER files. SaveUnassignedImgAsync checks authorization and whether the save is
 * enabled, fills in a default device when the image has none, and checks eligibility. It then
 * requires an existing .SER file in aUnsavedFolder and passes that file to
 * UploadThenInsertNewImgAsync; success is judged by IsDirty being cleared.
 * SerializeUnsavedImgCoreAsync checks queue ownership, serializes the image in memory and commits
 * it through a temporary path. While it runs it clears the shared mLocalQueueDurabilityCleanFlag
 * and restores it only on success.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Queueing;
using Windows.Storage;
using AlbeRo.Entities;

namespace AlbeRo.Classes
{
    public partial class StorageMgr
    {
        /// <summary>
        /// Returns true only when the upload and insert cleared IsDirty. Every rejection or
        /// exception returns false, and every path that set IsInProgress and IsSaving resets them
        /// and clears the live tower, so the image is not left marked busy.
        /// </summary>
        public async Task<bool> SaveUnassignedImgAsync(Img img, bool forceSave = false)
        {
            const string category = nameof(Utils.ErrorCategory.AutoSave);
            if (!await ReauthorizeLocalQueueOperationAsync(img, "generic-auto-save"))
                return false;

            // forceSave skips this enablement check, and it is also passed on to device resolution
            // and to the eligibility check.
            if (!forceSave && !IsUnassignedWebPushEnabledFor(img))
                return false;

            App.LogTelemetry("Saving image as unassigned", null, new Dictionary<string, string>
            {
                ["imageId"] = img.Id.ToString(),
                ["patientId"] = img.PatientId.ToString()
            }, null);

            try
            {
                // A default device is chosen only when none is set, so an image that already has a
                // device keeps it. Modalities and devices for App.aLocationId are loaded only if
                // they are still null.
                if (img.DeviceId == Guid.Empty)
                {
                    if (Instance.Modalities == null)
                        await LoadModalitiesAsync(App.aLocationId);

                    if (Instance.Devices == null)
                        await LoadDevicesAsync(App.aLocationId, true);

                    if (Instance.Devices == null || Instance.Devices.Count == 0)
                    {
                        await Utils.WriteErrorLogAsync(category, "No devices loaded while attempting unassigned save", $"SaveUnassignedImgAsync rejected image {img.Id}: no devices available");
                        return false;
                    }

                    var defaultDevice = ResolveUnassignedDefaultDevice(forceSave);
                    if (defaultDevice == null)
                    {
                        await Utils.WriteErrorLogAsync(category, "No default non-photography device available while attempting unassigned save", $"SaveUnassignedImgAsync rejected image {img.Id}: no eligible default device");
                        return false;
                    }

                    // DeviceId and ModalityId are set together, so the eligibility check below
                    // sees a modality that matches the chosen device.
                    img.DeviceId = defaultDevice.Id;
                    img.ModalityId = defaultDevice.ModalityId;
                }

                // A non-blank string means the image is rejected, and that string is logged as the
                // error message.
                var saveFailure = GetUnassignedSaveEligibilityFailure(img, forceSave);
                if (!string.IsNullOrWhiteSpace(saveFailure))
                {
                    await Utils.WriteErrorLogAsync(category, saveFailure, $"SaveUnassignedImgAsync rejected image {img.Id}");
                    // Photography images wait for staff. The reason is stored on the image once;
                    // the equality check keeps repeated attempts from rewriting it.
                    const string photographyModalityPauseReason = "Waiting for staff: photography images are not saved as Unassigned automatically. Select this image and assign it to a patient to save it, turn on \"Include photography images\" under Options > Save unassigned images, or enable it for just this device under Config > Devices.";
                    // An ordinal prefix match decides the photography case; any other failure
                    // reason returns false without writing anything to disk.
                    if (saveFailure.StartsWith("photography-modality-blocked", StringComparison.Ordinal)
                        && !string.Equals(img.UnassignedAutoSaveLastServerReason, photographyModalityPauseReason, StringComparison.Ordinal))
                    {
                        img.UnassignedAutoSaveLastServerReason = photographyModalityPauseReason;
                        await SerializeUnsavedImgAsync(img, false);
                    }

                    return false;
                }

                // The busy flags are set here, before any file or upload work; every exit path
                // below clears them again.
                img.IsInProgress = true;
                img.IsSaving = true;

                StorageFile storageFile = null;
                var filename = $"{img.Id}.SER";

                App.PostLiveTower(true, "Retrieving...", false, false);

                // The upload reads the .SER file already on disk, not only the in-memory image. If
                // the file is missing, the throw below ends up in the general catch, which logs
                // "Unsaved image not found" and returns false.
                var alreadyUnsaved = await aUnsavedFolder.TryGetItemAsync(filename) != null;
                if (alreadyUnsaved)
                {
                    storageFile = await aUnsavedFolder.GetFileAsync(filename);
                    await UploadThenInsertNewImgAsync(img, storageFile, false);

                    // IsDirty still being set after the call is treated as a failed cloud save,
                    // even though no exception was thrown.
                    if (img.IsDirty)
                    {
                        await Utils.WriteErrorLogAsync(category, $"Unassigned upload/insert did not clear dirty state for image {img.Id}", "SaveUnassignedImgAsync did not complete cloud persistence");
                        img.IsInProgress = false;
                        img.IsSaving = false;
                        App.PostLiveTower(false, "", false, false);
                        return false;
                    }
                }
                else
                {
                    throw new Exception("Unsaved image not found");
                }

                // The assign-to-patient message is posted only for images that ShouldApiAutoSave
                // reports false for.
                if (!img.ShouldApiAutoSave())
                {
                    var msg = "Image saved";
                    var desc = "Please assign to patient";
                    App.PostActivityMessage(false, msg, desc, Guid.Empty, null);
                }

                img.IsInProgress = false;
                img.IsSaving = false;
                App.PostLiveTower(false, "", false, false);
                return true;
            }
            catch (UnsavedImageAlreadyInCloudException stillPresentEx)
            {
                // The cloud already holds this image, so the failure is recorded instead of sending it again.
                await RecordUnassignedAutoSaveFailureAsync(img, UnsavedAutoSaveRetryPolicy.FailureKind.Permanent,
                    DateTimeOffset.UtcNow, stillPresentEx.HttpStatus,
                    "DradeZa already has a record of this image, so it was not sent again. Check the patient's gallery; use Try again now only if it is really missing there, or delete it here.",
                    stillPresentEx.ResponseContent, "reinsert");
                img.IsInProgress = false;
                img.IsSaving = false;
                App.PostLiveTower(false, "", false, false);
                return false;
            }
            catch (Exception ex)
            {
                // The image id is logged if there is one, or Guid.Empty if img is null.
                await Utils.WriteErrorLogAsync(category, ex.Message, $"SaveUnassignedImgAsync failed for image {img?.Id ?? Guid.Empty}");
                if (img != null)
                {
                    img.IsInProgress = false;
                    img.IsSaving = false;
                }
                App.PostLiveTower(false, "", false, false);

                return false;
            }
        }

        /// <summary>
        /// Returns true only when the file was committed and TryGetSerializedImageAsync can find it
        /// again afterwards; every guard and every exception returns false.
        /// </summary>
        async Task<bool> SerializeUnsavedImgCoreAsync(Img img)
        {

            var category = Utils.ErrorCategory.FileSystem.ToString();

            if (img == null || img.Id == Guid.Empty)
                return false;
            // Images held by the unsaved patient retry are not rewritten here.
            if (IsHeldByUnsavedPatientRetry(img.Id))
                return false;
            // When a serialized record is found, it decides the outcome: if it is not allowed or
            // has no unsaved copy, the method returns false. TenantId is always taken from the
            // record, while LocationId is filled in only when it is blank.
            var reverification = await AuthorizeSerializedLocalQueueImageAsync(img.Id, "serialize", true);
            if (reverification.Found)
            {
                if (!reverification.Allowed)
                    return false;
                if (!reverification.HasUnsaved)
                    return false;
                img.TenantId = reverification.TenantId;
                if (img.LocationId == Guid.Empty)
                    img.LocationId = reverification.LocationId;
            }
            else if (img.TenantId <= 0 || img.LocationId == Guid.Empty)
            {
                // Without a record, an image that lacks a tenant or a location is not written. The
                // call's result is ignored and false is returned.
                ShouldProcessLocalQueueImage(img, "serialize", "unsaved", null);
                return false;
            }
            else
            {
                // A failed ownership check is only tracked for quarantine; serialization still
                // goes ahead.
                var ownership = EvaluateLocalQueueOwnership(img);
                if (ownership.ShouldProcess == false)
                    TrackLocalQueueQuarantine(ownership, img.Id, "serialize", "unsaved", null);
            }

            try
            {
                byte[] serializedBytes;
                // The whole image is serialized into a byte array before any file work starts, so
                // the commit writes one finished buffer.
                using (App.EnterUiSection("StorageMgr.SerializeUnsavedImg.serialize"))
                {
                    var serializer = new DataContractSerializer(typeof(Img));
                    using (var memoryStream = new MemoryStream())
                    {
                        serializer.WriteObject(memoryStream, img);
                        serializedBytes = memoryStream.ToArray();
                    }
                }
                // The "D" format gives the hyphenated GUID form, the same one Guid.ToString()
                // produces, so this name matches the $"{img.Id}.SER" looked up by
                // SaveUnassignedImgAsync.
                var filename = img.Id.ToString("D") + ".SER";
                var destinationPath = Path.Combine(aUnsavedFolder.Path, filename);
                var temporaryPath = destinationPath + ".tmp";
                // The flag is read and cleared before the commit. It is set back to 1 only if it
                // was 1 before and the file is then found, so a failed commit or lookup leaves it
                // at 0.
                var durabilityPendingTransition = Volatile.Read(ref mLocalQueueDurabilityCleanFlag) == 1;
                Volatile.Write(ref mLocalQueueDurabilityCleanFlag, 0);
                using (App.EnterUiSection("StorageMgr.SerializeUnsavedImg.commit"))
                {
                    // Commit receives the destination, a .tmp path beside it, a writer that copies
                    // the serialized bytes, and
                    // SerializedLocalQueueImageStore.ValidateReadableImage as its validator.
                    ValidatedAtomicFile.Commit(
                        destinationPath,
                        temporaryPath,
                        null,
                        stream =>
                        {
                            stream.Write(serializedBytes, 0, serializedBytes.Length);
                        },
                        SerializedLocalQueueImageStore.ValidateReadableImage);
                }
                // The file is looked up again to confirm the commit produced a visible file; if it
                // cannot be found, false is returned and the flag stays at 0.
                var storageFile = await TryGetSerializedImageAsync(aUnsavedFolder, img.Id);
                if (storageFile == null)
                    return false;
                if (durabilityPendingTransition)
                    Volatile.Write(ref mLocalQueueDurabilityCleanFlag, 1);
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from serialization or commit is logged under the FileSystem
                // category with the image id.
                await Utils.WriteErrorLogAsync(category, ex.Message, $"SerializeUnsavedImgAsync: {img.Id}");
                return false;
            }
        }
    }
}
