using System;
using System.IO;
using Windows.Storage;

namespace AlbeRo.Classes
{
    public partial class StorageMgr
    {
        /// <summary>Whether the image has a .SER record in the unsaved or uploading folder; null while the folders are not known.</summary>
        public bool? TryFindQueueRecordForImage(Guid imageId)
        {
            StorageFolder unsaved = aUnsavedFolder, uploading = aUploadingFolder;
            if (unsaved == null || uploading == null || imageId == Guid.Empty)
            {
                return null;
            }
            string name = imageId.ToString("D") + NewImg.NewImgExt;
            try
            {
                return File.Exists(Path.Combine(unsaved.Path, name)) || File.Exists(Path.Combine(uploading.Path, name));
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
