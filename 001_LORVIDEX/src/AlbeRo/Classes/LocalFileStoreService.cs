using System;
using System.Threading.Tasks;
using Windows.Storage;

namespace AlbeRo.Services
{
    /// <summary>Text files in a folder of the app's LocalState (created on first write).</summary>
    public sealed class LocalFileStoreService
    {
        private static readonly Lazy<LocalFileStoreService> sInstance = new Lazy<LocalFileStoreService>(() => new LocalFileStoreService());
        public static LocalFileStoreService Instance => sInstance.Value;

        private LocalFileStoreService()
        {
        }

        private static async Task<StorageFolder> FolderAsync(string directory)
        {
            return await ApplicationData.Current.LocalFolder.CreateFolderAsync(directory, CreationCollisionOption.OpenIfExists);
        }

        public async Task<bool> IsFileExistAsync(string directory, string fileName)
        {
            return await (await FolderAsync(directory)).TryGetItemAsync(fileName) is StorageFile;
        }

        public async Task<string> ReadFileAsync(string directory, string fileName)
        {
            StorageFile file = await (await FolderAsync(directory)).GetFileAsync(fileName);
            return await FileIO.ReadTextAsync(file);
        }

        public async Task WriteFileAsync(string directory, string fileName, string contents)
        {
            StorageFile file = await (await FolderAsync(directory)).CreateFileAsync(fileName, CreationCollisionOption.ReplaceExisting);
            await FileIO.WriteTextAsync(file, contents ?? string.Empty);
        }
    }
}
