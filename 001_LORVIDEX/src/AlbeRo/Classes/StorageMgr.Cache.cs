using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlbeRo.Entities;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>What the caches (patients, image records, inbox copies) need from the local queue and the patient lists.</summary>
    public partial class StorageMgr
    {
        /// <summary>The inbox file names the images waiting on this computer (unsaved and uploading .SER records) use.</summary>
        internal async Task<HashSet<string>> GetLocalQueueFileNamesAsync()
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (StorageFolder folder in new[] { aUnsavedFolder, aUploadingFolder })
            {
                if (folder == null)
                {
                    continue;
                }
                foreach (StorageFile file in (await folder.GetFilesAsync()).Where(f => IsCanonicalSerializedImageFile(f) || IsSerializedImageStagingFile(f)))
                {
                    Img img;
                    try
                    {
                        img = await DeserializeImgAsync(file);
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    foreach (string url in new[] { img?.HdImgUrl, img?.ThumbnailUrl, img?.ImgUrl })
                    {
                        if (!string.IsNullOrWhiteSpace(url))
                        {
                            names.Add(Utils.GetQuerylessBlobFilename(url));
                        }
                    }
                }
            }
            return names;
        }

        /// <summary>Forgets a patient everywhere it is held (lists, cached record, cached image records) and tells the listeners.</summary>
        private void InvalidatePatientCaches(Guid patientId)
        {
            foreach (var list in new[] { mPatients, mActivityFeed })
            {
                Patient held = list?.FirstOrDefault(p => p != null && p.Id == patientId);
                if (held != null)
                {
                    list.Remove(held);
                }
            }
            CachedImgRepository.Invalidate(patientId);
            _ = DeleteCachedPatientRecordAsync(patientId);
            PatientCacheChanged?.Invoke(this, new PatientCacheChangedEventArgs(patientId, null));
        }

        private static async Task DeleteCachedPatientRecordAsync(Guid patientId)
        {
            try
            {
                StorageFolder cacheFolder = await App.mLocalCacheFolder.CreateFolderAsync("patients", CreationCollisionOption.OpenIfExists);
                IStorageItem cached = await cacheFolder.TryGetItemAsync(patientId.ToString() + ".json");
                if (cached != null)
                {
                    await cached.DeleteAsync(StorageDeleteOption.PermanentDelete);
                }
            }
            catch (Exception ex)
            {
                App.LogTelemetry("StorageMgr cached patient record delete failed", ex);
            }
        }
    }
}
