using System;
using System.Linq;
using System.Threading.Tasks;
using AlbeRo.Classes;
using Windows.Storage;
using Windows.Storage.AccessCache;

namespace AlbeRo.Entities
{
    /// <summary>The settings page's folder moves: re-import a device's pictures from a folder, and set an import folder's export folder.</summary>
    public partial class ImportFolder
    {
        /// <summary>
        /// Re-import: copies the files of the picked folder into the device's import folder (the inbox then takes them in);
        /// a name already there gets a new one. Returns how many files were copied.
        /// </summary>
        public static async Task<int> TransferLocatesAsync(Guid deviceId, string sourcePath, StorageFolder source)
        {
            Device device = StorageMgr.Instance.Devices?.FirstOrDefault(d => d != null && d.Id == deviceId);
            if (device == null || string.IsNullOrWhiteSpace(device.ImportFolderPath))
            {
                throw new InvalidOperationException("The device has no import folder yet. Set the Watch Folder first.");
            }

            StorageFolder from = source ?? await StorageFolder.GetFolderFromPathAsync(sourcePath);
            StorageFolder target = await StorageFolder.GetFolderFromPathAsync(device.ImportFolderPath);
            int copied = 0;
            foreach (StorageFile file in await from.GetFilesAsync())
            {
                await file.CopyAsync(target, file.Name, NameCollisionOption.GenerateUniqueName);
                copied++;
            }

            App.LogTelemetry("DeviceReimportCopied", null, new System.Collections.Generic.Dictionary<string, string>
            {
                ["device"] = device.Name ?? string.Empty,
                ["files"] = copied.ToString(System.Globalization.CultureInfo.InvariantCulture)
            }, null);
            return copied;
        }

        /// <summary>Sets the export folder of an import folder (kept in the FutureAccessList under its export key).</summary>
        public static Task TransferSettingsAsync(Guid importFolderId, string exportPath, StorageFolder exportFolder)
        {
            ImportFolder importFolder = ConfigService.ImportFolders?.FirstOrDefault(f => f != null && f.Id == importFolderId);
            if (importFolder == null || exportFolder == null)
            {
                return Task.CompletedTask;
            }

            StorageApplicationPermissions.FutureAccessList.AddOrReplace(CacheKeys.IMPORT_FOLDER_EXPORT_PATH(importFolder.Name), exportFolder);
            importFolder.ExportFolder = exportFolder;
            importFolder.ExportFolderPath = exportPath ?? exportFolder.Path;
            return Task.CompletedTask;
        }
    }
}
