using System;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Heidelberg;
using Windows.Storage;
using Windows.Storage.FileProperties;

namespace AlbeRo.Classes
{
    public sealed partial class HeyexConnectorService
    {
        /// <summary>The size and write time of a series' .sdb in its folder; null when the file is not there.
        /// A store that does not answer in time throws <see cref="HeyexStoreTimeoutException"/> (through GuardAsync).</summary>
        private static async Task<HeyexFileStamp?> TryStampAsync(StorageFolder folder, string fileName, CancellationToken ct)
        {
            if (folder == null || string.IsNullOrEmpty(fileName))
                return null;
            StorageFile file = await GuardAsync(folder.TryGetItemAsync(fileName), HeyexSettlePolicy.StoreLookupTimeout, ct, "series file") as StorageFile;
            if (file == null)
                return null;
            BasicProperties properties = await GuardAsync(file.GetBasicPropertiesAsync(), HeyexSettlePolicy.StoreLookupTimeout, ct, "series file stamp");
            return new HeyexFileStamp((long)properties.Size, properties.DateModified.UtcDateTime.Ticks);
        }

        /// <summary>
        /// Writes one of the connector's state files in the app's local folder: the text goes to the temp
        /// name first and then replaces the file, so a crash mid-write never leaves half a file under the real name.
        /// </summary>
        private static async Task WriteAtomicAsync(string tempFileName, string fileName, string text)
        {
            StorageFile file = await ApplicationData.Current.LocalFolder.CreateFileAsync(tempFileName, CreationCollisionOption.ReplaceExisting);
            await FileIO.WriteTextAsync(file, text ?? string.Empty);
            await file.RenameAsync(fileName, NameCollisionOption.ReplaceExisting);
        }

        /// <summary>Writes one file of a training export bundle, replacing an older copy only once the new bytes are whole.</summary>
        private static async Task WriteExportFileAsync(StorageFolder folder, string fileName, byte[] bytes)
        {
            StorageFile file = await folder.CreateFileAsync(fileName + ".partial", CreationCollisionOption.ReplaceExisting);
            await FileIO.WriteBytesAsync(file, bytes ?? new byte[0]);
            await file.RenameAsync(fileName, NameCollisionOption.ReplaceExisting);
        }

        /// <summary>As <see cref="WriteExportFileAsync"/>, for a text file of the bundle.</summary>
        private static async Task WriteExportTextAsync(StorageFolder folder, string fileName, string text)
        {
            StorageFile file = await folder.CreateFileAsync(fileName + ".partial", CreationCollisionOption.ReplaceExisting);
            await FileIO.WriteTextAsync(file, text ?? string.Empty);
            await file.RenameAsync(fileName, NameCollisionOption.ReplaceExisting);
        }
    }
}
