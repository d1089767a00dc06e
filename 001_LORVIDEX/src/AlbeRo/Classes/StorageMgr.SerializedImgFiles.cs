/*
 * Moves image-related files in and out of app storage: copies a marker asset into the inbox,
 * deletes serialized unsaved-image (.SER) files, reads one back with an identity check, and
 * exports the HD images of dirty images. Deletions pass an authorization step before any file is
 * removed. The bulk delete also holds the local-queue mutation lease and checks several guards
 * first. File-system errors are caught and written to the error log, except in export, where they
 * are shown in a dialog.
 */
using System;
using System.IO;
using Windows.Storage;
using Windows.Storage.Search;
using Windows.Storage.Pickers;
using System.Threading.Tasks;
using System.Collections.Generic;
using Windows.Storage.Streams;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using AlbeRo.Entities;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Storage.FileProperties;

namespace AlbeRo.Classes
{
    public partial class StorageMgr
    {
        public async Task DropFAMarkerAsync()
        {
            string lMsg = string.Empty;
            try
            {
                StorageFile lFile = await aAppFolder.GetFileAsync("Assets\\FAMarker.png");
                var lInbox = await ConfigService.GetInboxRootFolder();
                // ReplaceExisting makes repeated calls overwrite the inbox copy instead of failing
                // or adding numbered duplicates.
                await lFile.CopyAsync(lInbox, lFile.Name, NameCollisionOption.ReplaceExisting);
            }
            catch (Exception lEx)
            {
                lMsg = lEx.Message;
            }

            // In debug mode this logs even on success, with an empty message, so every attempt
            // leaves a trace.
            if (!string.IsNullOrWhiteSpace(lMsg) || App.aDebug)
                _ = Utils.WriteErrorLogAsync(Utils.ErrorCategory.FileSystem.ToString(), lMsg, "DropFAMarkerAsync: copying FAMarker to inbox");
        }

        private async Task<List<Img>> DeleteSelectedUnsavedImgsAsync(IReadOnlyList<Img> imgs)
        {
            var lDeleted = new List<Img>();
            if (imgs == null || imgs.Count == 0)
                return lDeleted;

            // The lease is held across the guards, the count refresh and the whole delete loop, so
            // they all see one consistent queue.
            using (await AcquireLocalQueueMutationLeaseAsync())
            {
                if (IsPendingTrialRegistryProcessingBlocked())
                    return lDeleted;
                if (await HasLocalQueueDurabilityFailureAsync(true))
                    return lDeleted;
                // The returned count is discarded; the call is made before the quarantined and
                // unreadable counters are read below.
                await GetUnsavedQueueCountAsync(true);

                if (LocalQueueQuarantinedCount > 0 || LocalQueueUnreadableCount > 0)
                {
                    // When both counters are non-zero, the reason reports quarantined items, since
                    // that test comes first.
                    App.LogTelemetry("LocalQueueDestructiveClearBlocked", null, new Dictionary<string, string>
                    {
                        { "reason", LocalQueueQuarantinedCount > 0 ? "quarantined-items-present" : "unreadable-items-present" },
                        { "consumer", "delete-selected-unsaved" }
                    });
                    return lDeleted;
                }

                foreach (var lImg in imgs)
                {
                    if (lImg == null)
                        continue;

                    // TryGetItemAsync yields null for a missing file, so the pattern test below
                    // skips missing files and folders without throwing.
                    var lItem = await App.aUnsavedFolder.TryGetItemAsync(lImg.Id.ToString() + ".SER");
                    // The image is counted as deleted only when the authorized delete reports
                    // success, so refused or failed deletes are left out of the result.
                    if (lItem is StorageFile lFile &&
                        await DeleteAuthorizedUnsavedImageAsync(lImg, lFile, "delete-selected-unsaved", true))
                    {
                        lDeleted.Add(lImg);
                        App.LogTelemetry("Deleting unsaved image", null, new Dictionary<string, string>
                        {
                            { "file", lFile.Name },
                            { "consumer", "delete-selected-unsaved" }
                        });
                    }
                }
            }

            if (lDeleted.Count > 0)
            {
                // "requested" includes null entries and missing files; for example, 3 requested
                // with one null and one missing file gives deleted = 1.
                App.LogTelemetry("Unsaved images deleted by operator", null, new Dictionary<string, string>
                {
                    { "requested", imgs.Count.ToString() },
                    { "deleted", lDeleted.Count.ToString() }
                });
            }
            return lDeleted;
        }
        
        public async Task DeleteSerializedImgFileAsync(Img? img)
        {
            var lAuthorization = await AuthorizeSerializedLocalQueueImageAsync(
                img == null ? System.Guid.Empty : img.Id,
                "delete-serialized",
                false);
            // The file is touched only when authorization both found the image and allowed the
            // delete; otherwise the method returns silently.
            if (lAuthorization.Found && lAuthorization.Allowed)
            {
                var lFileName = img.Id.ToString() + ".SER";
                string lMsg = string.Empty;
                try
                {
                    var lFile = await aUnsavedFolder.GetFileAsync(lFileName);
                    // PermanentDelete removes the file outright rather than moving it to the
                    // Recycle Bin.
                    await lFile.DeleteAsync(StorageDeleteOption.PermanentDelete);
                }
                catch (Exception lEx)
                {
                    lMsg = lEx.Message;
                }

                if (!string.IsNullOrWhiteSpace(lMsg) || App.aDebug)
                    _ = Utils.WriteErrorLogAsync(Utils.ErrorCategory.FileSystem.ToString(), lMsg, "DeleteSerializedImgFileAsync: " + lFileName);
            }
        }

        private async static Task<Img?> DeserializeImgAsync(StorageFile imgFile)
        {
            Img? lImg = null;

            if (imgFile != null)
            {
                // Read the stream within the scope so the stream is disposed upon function exit
                using (IInputStream stream = await imgFile.OpenSequentialReadAsync())
                {
                    // ReadObject runs inside the section that the using block disposes.
                    using (App.EnterUiSection("StorageMgr.DeserializeImg.readObject"))
                    {
                        DataContractSerializer lDataSerializer = new DataContractSerializer(typeof(Img));
                        lImg = (Img?)lDataSerializer.ReadObject(stream.AsStreamForRead());
                    }
                }

                // For canonical queue files, the payload must match its filename: a name that is
                // not a GUID, a null payload, or an Id different from the name throws
                // InvalidDataException. Other files return whatever deserialized.
                if (IsCanonicalSerializedImageFile(imgFile))
                {
                    if (!Guid.TryParse(imgFile.DisplayName, out var expectedId) ||
                        lImg == null ||
                        lImg.Id != expectedId)
                    {
                        throw new InvalidDataException("The serialized image payload identity does not match its queue filename.");
                    }
                }
            }

            return lImg;
        }

        public async Task ExportAllImgs()
        {
            if (App.aAutoExport)
            {
                StorageFolder? lExportFolder = await ConfigService.GetExportRootFolder(false);

                if (lExportFolder != null)
                {
                    // Each dirty image is exported on its own: a copy error shows a dialog and the
                    // loop goes on to the XML export and the next image.
                    foreach (var lImg in mDirtyImgs)
                    {
                        var lImagePath = await GetLocalHDImgPathAsync(lImg, false);
                        StorageFile lFile = await Windows.Storage.StorageFile.GetFileFromPathAsync(lImagePath);
                        string lFileName = BuildExportFileName(lImg, null, null);

                        string lMsg = string.Empty;
                        try
                        {
                            // GenerateUniqueName keeps earlier exports with the same name, so
                            // re-exporting adds a new file rather than overwriting.
                            await lFile.CopyAsync(lExportFolder, lFileName, NameCollisionOption.GenerateUniqueName);
                        }
                        catch (Exception lEx)
                        {
                            lMsg = lEx.Message;
                        }

                        if (!(lMsg == string.Empty))
                        {
                            await Utils.ShowOKDialogAsync(lMsg, "Export Error");
                        }

                        if (App.aExportXML)
                        {
                            // XML goes out even when the image copy above failed, because the flag
                            // is checked regardless of the copy result.
                            await ExportImgXML(lImg, Instance.CurrentPatient);
                        }
                    }
                }
            }
        }
    }
}
