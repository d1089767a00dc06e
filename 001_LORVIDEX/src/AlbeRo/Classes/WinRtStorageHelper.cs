using System;
using System.Threading.Tasks;
using Windows.Storage;

namespace AlbeRo.Services
{
    /// <summary>The storage calls the dashboard's summary writers make, as tasks (so they can be awaited off the UI thread).</summary>
    internal static class WinRtStorageHelper
    {
        /// <summary>The named subfolder, made when missing.</summary>
        public static Task<StorageFolder> EnsureSubFolderAsync(StorageFolder parent, string name)
        {
            if (parent == null)
            {
                throw new ArgumentNullException(nameof(parent));
            }

            return parent.CreateFolderAsync(name, CreationCollisionOption.OpenIfExists).AsTask();
        }

        public static Task<StorageFile> CreateFileAsync(StorageFolder folder, string name, CreationCollisionOption option)
        {
            return folder.CreateFileAsync(name, option).AsTask();
        }

        public static Task WriteTextAsync(StorageFile file, string text)
        {
            return FileIO.WriteTextAsync(file, text ?? string.Empty).AsTask();
        }
    }
}
