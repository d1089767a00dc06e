/*
 * Lets the user pick three folders with a FolderPicker: a per-device export folder, the local data
 * root and the Keratograph data root. Each method returns null when the picker is cancelled. When
 * a choice is rejected, the method shows a dialog and calls itself again, so the user is asked
 * again until they pick an acceptable folder or cancel. An accepted folder is saved in the
 * FutureAccessList under a token, so access to it lasts across sessions.
 */
using System;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.Pickers;
using LORVIDEX.Core.Ingest;
using AlbeRo.Entities;

namespace AlbeRo.Classes
{
    public static partial class ConfigService
    {
        /// <summary>
        /// The export folder is rejected only when its path equals the Watch Folder path exactly. A
        /// subfolder of the Watch Folder, or the same path in different letter case, is accepted.
        /// The token is "Export_" plus device.Id, so each device keeps one entry and picking again
        /// replaces it.
        /// </summary>
        public static async Task<StorageFolder> SetNewDeviceExportFolder(Device device)
        {
            FolderPicker folderPicker = new FolderPicker();
            // FolderPicker needs at least one file type filter, or picking throws, so "*" is added
            // even though only a folder is wanted.
            folderPicker.FileTypeFilter.Add("*");
            StorageFolder export = await folderPicker.PickSingleFolderAsync();
            if (export is null)
                return export;

            // Export to the Watch Folder itself makes the collector re-detect its own output.
            StorageFolder watchFolder = await GetInboxRootFolder();
            if (watchFolder != null && export.Path == watchFolder.Path)
            {
                export = null;
                await Utils.ShowOKDialogAsync(
                    $"'{watchFolder.Path}' is already set as the Watch Folder. Please select a different Export Folder.",
                    "Invalid Export Folder");
                // The device is changed only by the call that finally accepts a folder. This call
                // returns that call's result, or null if the user cancels.
                return await SetNewDeviceExportFolder(device);
            }

            device.ExportFolder = export;
            StorageApplicationPermissions.FutureAccessList.AddOrReplace($"Export_{device.Id}", export);
            return export;
        }

        /// <summary>Pick the Local Data Folder. Returns the stored folder, or null if
        /// the picker was cancelled.</summary>
        public static async Task<StorageFolder> SetLocalDataRootFolderAsync()
        {
            FolderPicker folderPicker = new FolderPicker();
            folderPicker.FileTypeFilter.Add("*");
            StorageFolder chosen = await folderPicker.PickSingleFolderAsync();
            if (chosen is null)
                return null;

            string ownLocal = ApplicationData.Current.LocalFolder.Path;
            string ownDrive = LocalDataFolder.DriveLabel(ownLocal);
            string chosenDrive = LocalDataFolder.DriveLabel(chosen.Path);
            // An empty ownDrive turns off the same-drive check. For example, with the app's local
            // data on C:, picking C:\Data is refused and D:\Data goes on to the overlap checks.
            if (ownDrive.Length > 0 && string.Equals(chosenDrive, ownDrive, StringComparison.OrdinalIgnoreCase))
            {
                await Utils.ShowOKDialogAsync(LocalDataFolder.SameDriveText(ownDrive), "Pick another drive");
                return await SetLocalDataRootFolderAsync();
            }

            // Stays null when nothing conflicts. Otherwise it holds the label that names the
            // conflicting folder in the dialog.
            string blocker = null;
            // A folder inside the app's own local data is refused first, and the other folders are
            // then not loaded.
            if (LocalDataFolder.IsInside(chosen.Path, ownLocal))
            {
                blocker = "own data";
            }
            else
            {
                StorageFolder watchFolder = await GetInboxRootFolder();
                var workingFolder = App.aWorkingFolder;
                StorageFolder exportFolder = await GetExportRootFolder(false);
                var octArchive = await GetImageNet5OctArchiveFolderAsync();

                StorageFolder optosRootFolder = null;
                // Any failure while reading the Optos token leaves optosRootFolder null, so the
                // Optos overlap check is skipped.
                try
                {
                    if (StorageApplicationPermissions.FutureAccessList.ContainsItem(OptosLocalStoreToken))
                        optosRootFolder = await StorageApplicationPermissions.FutureAccessList
                            .GetFolderAsync(OptosLocalStoreToken);
                }
                catch { }

                // The checks run in this order and stop at the first overlap, so only one blocker
                // is reported even when several folders overlap.
                if (await FoldersOverlapPhysicalAsync(chosen, watchFolder))
                    blocker = "Watch";
                else if (workingFolder != null && await FoldersOverlapPhysicalAsync(chosen, workingFolder))
                    blocker = "Working";
                else if (await FoldersOverlapPhysicalAsync(chosen, exportFolder))
                    blocker = "Export";
                else if (octArchive != null && await FoldersOverlapPhysicalAsync(chosen, octArchive))
                    blocker = "IMAGEnet OCT archive";
                else if (optosRootFolder != null && await FoldersOverlapPhysicalAsync(chosen, optosRootFolder))
                    blocker = "Optos store";
                else
                    blocker = await FindLaneFolderConflictAsync(chosen);
            }

            if (blocker != null)
            {
                await Utils.ShowOKDialogAsync(LocalDataFolder.ConflictText(blocker), "Invalid local data folder");
                return await SetLocalDataRootFolderAsync();
            }

            // The path is saved as the entry's metadata next to the folder.
            StorageApplicationPermissions.FutureAccessList.AddOrReplace("LocalDataRoot", chosen, chosen.Path);
            // Runs only after the new entry is saved.
            InvalidateLocalDataRootFolder();
            return chosen;
        }

        /// <summary>
        /// Picks the root of the Keratograph software's data to read from.
        /// </summary>
        public static async Task<StorageFolder> SetKeratographRootFolder()
        {
            FolderPicker folderPicker = new FolderPicker();
            folderPicker.SuggestedStartLocation = PickerLocationId.ComputerFolder;
            folderPicker.FileTypeFilter.Add("*");
            StorageFolder toSetFolder = await folderPicker.PickSingleFolderAsync();
            if (toSetFolder is null)
                return null;

            // A non-null result is the name of the app's folder category that overlaps the choice,
            // and it is used in the message.
            var ownFolder = await GetOverlappingFolderCategoryAsync(toSetFolder);
            if (ownFolder != null)
            {
                await Utils.ShowOKDialogAsync(
                    "That folder is DradeZa's own " + ownFolder + " folder (or contains it), so it cannot also be the Keratograph folder. Pick the Keratograph folder that holds catalog.mdb (usually C:\\TOPO).",
                    "Invalid Keratograph Folder");
                return await SetKeratographRootFolder();
            }

            // Runs only after the overlap check passes. A non-null result is the message shown to
            // the user.
            var contentProblem = await DescribeKeratographLayoutProblemAsync(toSetFolder);
            if (contentProblem != null)
            {
                await Utils.ShowOKDialogAsync(contentProblem, "Not the Keratograph folder");
                return await SetKeratographRootFolder();
            }

            StorageApplicationPermissions.FutureAccessList.AddOrReplace(KeratographRootToken, toSetFolder, toSetFolder.Path);
            return toSetFolder;
        }
    }
}
