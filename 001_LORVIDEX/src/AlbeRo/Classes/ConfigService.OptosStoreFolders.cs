using AlbeRo.Classes.Devices;
using System;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.Pickers;

namespace AlbeRo.Classes
{
    public static partial class ConfigService
    {

        /// <summary>
        /// Opens the device import folder picker. Re-picks while the chosen folder is the
        /// Watch Folder itself; returns null if the user cancels.
        /// </summary>
        public static async Task<StorageFolder> SetNewDeviceImportFolder(AlbeRo.Entities.Device device)
        {
            var folderPicker = new FolderPicker();
            folderPicker.FileTypeFilter.Add("*");
            StorageFolder newFolder = await folderPicker.PickSingleFolderAsync();
            if (newFolder == null)
                return null;

            var inbox = await GetInboxRootFolder();
            if (inbox != null && newFolder.Path == inbox.Path)
            {
                await Utils.ShowOKDialogAsync(
                    "'" + newFolder.Path + "' is already set as the Watch Folder. Please select a different folder.",
                    "Invalid Import Folder");
                return await SetNewDeviceImportFolder(device);
            }

            device.ImportFolderPath = newFolder.Path;
            string token = CacheKeys.DEVICE_IMPORT_FOLDER(device.Id.ToString());
            StorageApplicationPermissions.FutureAccessList.AddOrReplace(token, newFolder);

            return newFolder;
        }

        /// <summary>
        /// Opens the Optos store root picker. Re-picks while the chosen folder overlaps the
        /// Watch, Unified or Export folder; returns null if the user cancels.
        /// </summary>
        public static async Task<StorageFolder> SetOptosLocalStoreFolder()
        {
            var folderPicker = new FolderPicker();
            folderPicker.FileTypeFilter.Add("*");
            StorageFolder newFolder = await folderPicker.PickSingleFolderAsync();
            if (newFolder == null) return null;

            StorageFolder import = await GetInboxRootFolder();
            StorageFolder backups = await GetUnifiedFolder();
            StorageFolder export = await GetExportRootFolder(false);

            string clash = null;
            if (await FoldersOverlapPhysicalAsync(newFolder, import)) clash = "Watch";
            else if (await FoldersOverlapPhysicalAsync(newFolder, backups)) clash = "Unified";
            else if (await FoldersOverlapPhysicalAsync(newFolder, export)) clash = "Export";

            if (clash != null)
            {
                await Utils.ShowOKDialogAsync(
                    "That folder is already the " + clash + " Folder. Please select the Optos store root instead.",
                    "Invalid Optos Store Folder");
                return await SetOptosLocalStoreFolder();
            }

            StorageApplicationPermissions.FutureAccessList.AddOrReplace(OptosLocalStoreToken, newFolder, newFolder.Path);
            return newFolder;
        }

        /// <summary>
        /// Sets the Optos store root from a typed path. Returns an error message for the user,
        /// or null when the folder was accepted.
        /// </summary>
        public static async Task<string> SetOptosLocalStoreFolderFromPath(string path)
        {
            StorageFolder folder = await TryGetDirectFolderAsync(path);
            if (folder == null)
                return "DradeZa cannot open " + path + ". Press Test connection to see which part failed, or Choose Optos folder....";

            StorageFolder import = await GetInboxRootFolder();
            StorageFolder backups = await GetUnifiedFolder();
            StorageFolder export = await GetExportRootFolder(false);

            if (await FoldersOverlapPhysicalAsync(folder, import) ||
                await FoldersOverlapPhysicalAsync(folder, backups) ||
                await FoldersOverlapPhysicalAsync(folder, export))
            {
                return "That folder is one of DradeZa's own folders, so it cannot also be the Optos folder. Run the share kit on the Optos PC again.";
            }

            StorageApplicationPermissions.FutureAccessList.AddOrReplace(OptosLocalStoreToken, folder, folder.Path);
            return null;
        }

        /// <summary>
        /// Creates (or opens) the device's default import subfolder under the Watch Folder and
        /// stores its path and name on the device. Returns null when no default name or Watch
        /// Folder is available, or the folder could not be created.
        /// </summary>
        public static async Task<StorageFolder> CreateDefaultDeviceImportFolder(AlbeRo.Entities.Device device)
        {
            StorageFolder newFolder = null;
            string subfolderName = null;
            try
            {
                subfolderName = DeviceNamesHelper.GetDefaultSubfolderName(device);
            }
            catch (Exception)
            {
            }

            if (string.IsNullOrEmpty(subfolderName))
                return null;

            StorageFolder inbox = await GetInboxRootFolder();
            if (inbox == null)
                return null;

            try
            {
                newFolder = await inbox.CreateFolderAsync(subfolderName, CreationCollisionOption.OpenIfExists);
            }
            catch (Exception)
            {
            }

            if (newFolder != null)
            {
                device.ImportFolderPath = newFolder.Path;
                device.SubfolderName = newFolder.Name;
            }
            device.SharedLocalPath = BuildSharedPath(subfolderName);

            return newFolder;
        }

        public static async Task<StorageFolder> SetOptosAdvanceStoreFolder()
        {
            var folderPicker = new FolderPicker();
            folderPicker.FileTypeFilter.Add("*");
            StorageFolder newFolder = await folderPicker.PickSingleFolderAsync();
            if (newFolder == null) return null;

            // Re-pick when the chosen folder conflicts with another configured folder.
            var validated = await GetOverlappingFolderCategoryAsync(newFolder);
            if (validated != null)
            {
                await Utils.ShowOKDialogAsync(
                    "That folder is already the " + validated + " Folder. Please select the OptosAdvance image folder (Monaco\\Database) instead.",
                    "Invalid OptosAdvance Folder");
                return await SetOptosAdvanceStoreFolder();
            }

            StorageApplicationPermissions.FutureAccessList.AddOrReplace(OptosAdvanceStoreToken, newFolder, newFolder.Path);
            return newFolder;
        }
	}
}
