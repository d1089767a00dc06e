/*
 * Lets the user pick folders with the system folder picker and keep access to them across runs by
 * storing each choice in the app's FutureAccessList. The export-folder method rejects the watch
 * root by exact path match. It then writes the choice into both the passed ImportFolder and its
 * cached copy in mImportFolders, and reloads devices. The two IMAGEnet methods reject a pick that
 * overlaps the watch, working or export folder. On a rejected pick, each method shows a dialog and
 * calls itself again until the user picks a valid folder or cancels, and a cancel returns null.
 */
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.Pickers;
using Windows.Storage.Search;

using AlbeRo.Entities;
using FileAccess = System.IO.FileAccess;
using FileShare = System.IO.FileShare;

namespace AlbeRo.Classes
{
    public static partial class ConfigService
    {
        // *
        // * Set NEW import folder info to file system
        // *
        public static async Task<StorageFolder> SetImportFolderExportFolder(ImportFolder importFolder)
        {
            var folderPicker = new FolderPicker();
            // PickSingleFolderAsync throws when FileTypeFilter is empty, so a wildcard filter is
            // added even though only folders are picked.
            folderPicker.FileTypeFilter.Add("*");

            StorageFolder exportFolder = await folderPicker.PickSingleFolderAsync();
            if (exportFolder != null)
            {
                StorageFolder winRTFolder = await GetInboxRootFolder();
                // This is an exact path string comparison against the watch root only, so a
                // subfolder of it passes. When no watch root is set, the check is skipped.
                if (winRTFolder != null && exportFolder.Path == winRTFolder.Path)
                {
                    exportFolder = null;
                    await Utils.ShowOKDialogAsync($"'{winRTFolder.Path}' is already set as the Watch Folder. Please select a different Export Folder.", "Invalid Export Folder");
                    // The nested call runs the whole flow again and stores its own pick. This
                    // level then carries the returned folder, or null on cancel, through the steps
                    // below.
                    exportFolder = await SetImportFolderExportFolder(importFolder);
                }
                else
                {
                    importFolder.ExportFolder = exportFolder;                    
                    importFolder.ExportFolderPath = exportFolder.Path;                    
                    // The key is derived from the import folder's Name, so picking again for the
                    // same name replaces the earlier entry.
                    string key = CacheKeys.IMPORT_FOLDER_EXPORT_PATH(importFolder.Name);
                    StorageApplicationPermissions.FutureAccessList.AddOrReplace(key, exportFolder);
                }
            }

            // Cancel, or a cancel inside the retry, leaves here before the cache update and device
            // reload.
            if (exportFolder == null)
            {
                return null;
            }

            //update the static cache folder value again just in case
            var aCache = mImportFolders.FirstOrDefault(x => x.Name == importFolder.Name);
            // The cached entry is matched by Name. If none matches, only the passed object is
            // updated.
            if (aCache != null)
            {
                aCache.ExportFolder = exportFolder;
                aCache.ExportFolderPath = exportFolder.Path;
            }

            importFolder.ExportFolder = exportFolder;
            importFolder.ExportFolderPath = exportFolder.Path;

            await StorageMgr.Instance.LoadDevicesAsync(App.aLocationId, true);

            return exportFolder;
        }

        public static async Task<StorageFolder> SetImageNet5RootFolderAsync(string? declaredLocation = null)
        {
            // declaredLocation is the IMAGEnet root the operator already typed in the folder-row prompt.
            // Without a declared root nothing is picked.
            if (string.IsNullOrWhiteSpace(declaredLocation))
            {
                return null;
            }

            var folderPicker = new FolderPicker();
            folderPicker.FileTypeFilter.Add("*");

            StorageFolder imageNet5Folder = await folderPicker.PickSingleFolderAsync();
            if (imageNet5Folder == null)
            {
                return null;
            }

            StorageFolder winRTFolder = await GetInboxRootFolder();
            // The working folder may be unset, which is why only it gets a null check before the
            // overlap test.
            StorageFolder workingFolder = App.aWorkingFolder;
            StorageFolder exportFolder = await GetExportRootFolder(false);

            string invalidFolder = null;
            // The tests run in the order Watch, Working, Export, and only the first overlap found
            // is named in the dialog.
            if (await FoldersOverlapPhysicalAsync(imageNet5Folder, winRTFolder))
            {
                invalidFolder = "Watch";
            }
            else if (workingFolder != null && await FoldersOverlapPhysicalAsync(imageNet5Folder, workingFolder))
            {
                invalidFolder = "Working";
            }
            else if (await FoldersOverlapPhysicalAsync(imageNet5Folder, exportFolder))
            {
                invalidFolder = "Export";
            }

            if (invalidFolder != null)
            {
                await Utils.ShowOKDialogAsync($"That folder is DradeZa's own {invalidFolder} folder (or contains it), so it cannot also be an IMAGEnet source. Pick the IMAGEnet folder itself, or a share that stands in for it.", "Invalid IMAGEnet Storage Folder");
                // declaredLocation is passed on so that the retried pick is stored under the same
                // token.
                return await SetImageNet5RootFolderAsync(declaredLocation);
            }

            // The token is built from declaredLocation, so each declared root keeps its own entry.
            // The folder path is stored as the entry's metadata.
            StorageApplicationPermissions.FutureAccessList.AddOrReplace(GetImageNet5RootToken(declaredLocation), imageNet5Folder, imageNet5Folder.Path);
            return imageNet5Folder;
        }

        public static async Task<StorageFolder> SetImageNet5OctArchiveFolderAsync()
        {
            var folderPicker = new FolderPicker();
            folderPicker.FileTypeFilter.Add("*");

            StorageFolder octFolder = await folderPicker.PickSingleFolderAsync();
            if (octFolder == null)
            {
                return null;
            }

            StorageFolder winRTFolder = await GetInboxRootFolder();
            StorageFolder workingFolder = App.aWorkingFolder;
            StorageFolder exportFolder = await GetExportRootFolder(false);

            string invalidFolder = null;
            if (await FoldersOverlapPhysicalAsync(octFolder, winRTFolder))
            {
                invalidFolder = "Watch";
            }
            else if (workingFolder != null && await FoldersOverlapPhysicalAsync(octFolder, workingFolder))
            {
                invalidFolder = "Working";
            }
            else if (await FoldersOverlapPhysicalAsync(octFolder, exportFolder))
            {
                invalidFolder = "Export";
            }

            if (invalidFolder != null)
            {
                await Utils.ShowOKDialogAsync($"That folder is DradeZa's own {invalidFolder} folder (or contains it), so it cannot also be the OCT archive. Pick the Maestro's archive folder (it holds Folder_0001, Folder_0002 ...).", "Invalid OCT Archive Folder");
                // The retry repeats the picker and all three overlap checks from the start.
                return await SetImageNet5OctArchiveFolderAsync();
            }

            // The token is fixed, so a new archive pick replaces the previous one.
            StorageApplicationPermissions.FutureAccessList.AddOrReplace(ImageNet5OctArchiveToken, octFolder, octFolder.Path);
            return octFolder;
        }
    }
}
