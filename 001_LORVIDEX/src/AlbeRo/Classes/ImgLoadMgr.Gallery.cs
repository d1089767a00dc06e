using System;
using System.Threading.Tasks;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>The gallery's OCT thumbnails.</summary>
    public partial class ImgLoadMgr
    {
        /// <summary>
        /// Renders the first frame of the multi-frame OCT DICOM at <paramref name="dicomPath"/> as a PNG in the local
        /// cache ("OCTTHUMB_{name}_{width}.PNG", made once); null when it does not render.
        /// </summary>
        public async Task<StorageFile> TryRenderOctFirstFrameFromObjectsOctDicomAsync(string dicomPath, int width)
        {
            if (string.IsNullOrWhiteSpace(dicomPath))
            {
                return null;
            }
            StorageFolder cache = ApplicationData.Current.LocalCacheFolder;
            string name = "OCTTHUMB_" + System.IO.Path.GetFileNameWithoutExtension(dicomPath) + "_" + width + ".PNG";
            if (await cache.TryGetItemAsync(name) is StorageFile existing)
            {
                return existing;
            }

            StorageFile source = await StorageFile.GetFileFromPathAsync(dicomPath);
            StorageFile png = await cache.CreateFileAsync(name, CreationCollisionOption.ReplaceExisting);
            if (await CreateDicomPng(source, png))
            {
                return png;
            }
            try
            {
                await png.DeleteAsync(StorageDeleteOption.PermanentDelete);
            }
            catch (Exception)
            {
            }
            return null;
        }
    }
}
