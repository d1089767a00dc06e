/*
 * Works out which configured role a folder plays, picks and stores the unified folder, and reads a
 * local data folder's drive sizes and child-folder identity under a shared Stopwatch deadline. The
 * unified folder is looked up first and, failing that, adopted from a standard location before its
 * "tools" subfolder and scripts are refreshed. Device export folders are then set from their
 * import folders for every device at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LORVIDEX.Core.Ingest;
using AlbeRo.Entities;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.Pickers;

namespace AlbeRo.Classes
{
    public static partial class ConfigService
    {
        /// <summary>
        /// Checks Watch, then Unified, then Export, and returns the first role that physically
        /// overlaps the folder, or null when none does.
        /// </summary>
        public static async Task<string> DetectUnifiedFolderRoleAsync(StorageFolder folder)
        {
            StorageFolder watchFolder = await GetInboxRootFolder();
            StorageFolder unifiedFolder = await GetUnifiedFolder();
            StorageFolder exportFolder = await GetExportRootFolder(false);

            if (await FoldersOverlapPhysicalAsync(folder, watchFolder))
            {
                return "Watch";
            }
            if (await FoldersOverlapPhysicalAsync(folder, unifiedFolder))
            {
                return "Unified";
            }
            if (await FoldersOverlapPhysicalAsync(folder, exportFolder))
            {
                return "Export";
            }
            return null;
        }

        /// <summary>
        /// Picks the unified folder.
        /// When the chosen path is the same root already assigned as the Watch Folder, the user is told so and asked to pick again.
        /// </summary>
        public static async Task<StorageFolder> PickNonOverlappingUnifiedFolderAsync()
        {
            FolderPicker folderPicker = new FolderPicker();
            folderPicker.FileTypeFilter.Add("*");
            folderPicker.SuggestedStartLocation = PickerLocationId.ComputerFolder;
            StorageFolder folder = await folderPicker.PickSingleFolderAsync();

            if (folder != null)
            {
                StorageFolder watchFolder = await GetInboxRootFolder();

                // This is an exact path-string comparison, so a folder nested inside the Watch
                // Folder is accepted here.
                if (watchFolder != null && folder.Path == watchFolder.Path)
                {
                    await Utils.ShowOKDialogAsync($"'{watchFolder.Path}' is already set as the Watch Folder. Please select a different Unified Folder.", "Invalid Unified Folder");
                    // Retries recursively until the user picks a different folder or cancels; that
                    // call stores the token itself, and a cancel returns null.
                    folder = await PickNonOverlappingUnifiedFolderAsync();
                }
                else
                {
                    // AddOrReplace under a fixed key overwrites any earlier unified folder grant,
                    // so only the latest pick keeps access.
                    StorageApplicationPermissions.FutureAccessList.AddOrReplace("UnifiedRootToken", folder, folder.Path);
                }
            }

            return folder;
        }

        public static async Task<LocalDataDriveSizes> GetLocalDataDriveSizesAsync(StorageFolder folder, Stopwatch deadline)
        {
            LocalDataDriveSizes sizes = new LocalDataDriveSizes();
            if (folder == null)
            {
                return sizes;
            }

            try
            {
                IDictionary<string, object> properties = await WithLocalDataTimeoutAsync(
                    folder.Properties.RetrievePropertiesAsync(new string[] { "System.FreeSpace", "System.Capacity" }).AsTask(),
                    deadline);
                // Values that are missing or not ulong are skipped and leave the default in place.
                if (properties != null && properties.TryGetValue("System.FreeSpace", out object value) && value is ulong freeBytes)
                {
                    sizes.FreeBytes = (long)freeBytes;
                }
                if (properties != null && properties.TryGetValue("System.Capacity", out value) && value is ulong capacityBytes)
                {
                    sizes.CapacityBytes = (long)capacityBytes;
                }
            }
            catch
            {
            }

            // Errors from the shell property query are swallowed above, so this DriveInfo fallback
            // runs only when FreeBytes is still negative.
            if (sizes.FreeBytes < 0)
            {
                try
                {
                    // The path is read into a local before Task.Run so the background lambda uses
                    // only the string.
                    string path = folder.Path;
                    // Replaces sizes as a whole; if this times out or throws, the earlier values
                    // are returned unchanged.
                    sizes = await WithLocalDataTimeoutAsync(Task.Run(() =>
                    {
                        DriveInfo drive = new DriveInfo(path);
                        return new LocalDataDriveSizes { FreeBytes = drive.AvailableFreeSpace, CapacityBytes = drive.TotalSize };
                    }), deadline);
                }
                catch
                {
                }
            }

            return sizes;
        }

        public static async Task<LocalDataFolderIdentity> GetLocalDataFolderIdentityAsync(StorageFolder folder, Stopwatch deadline)
        {
            // The identity is derived only from the child folders listed within the deadline.
            IReadOnlyList<StorageFolder> children = await ListChildFoldersAsync(folder, 513u, deadline);
            return LocalDataIdentityOf(children, LocalDataIdentityMaxChildren);
        }

        /// <summary>
        /// Any failure is sent to telemetry instead of being thrown, so callers never see an
        /// exception from this refresh.
        /// </summary>
        public static async Task RefreshToolsFolderQuietlyAsync()
        {
            try
            {
                StorageFolder unifiedFolder = await GetUnifiedFolder();
                if (unifiedFolder == null)
                {
                    unifiedFolder = await TryAdoptStandardUnifiedFolderAsync();
                }
                if (unifiedFolder == null)
                {
                    return;
                }

                // OpenIfExists reuses an existing tools folder, and the scripts are written again
                // on every call.
                StorageFolder toolsFolder = await unifiedFolder.CreateFolderAsync("tools", CreationCollisionOption.OpenIfExists);
                await CreateToolsFolderScripts(toolsFolder);
            }
            catch (Exception ex)
            {
                App.LogTelemetry("Tools folder quiet refresh failed", ex, null, null);
            }
        }

        public static async Task EnsureLocalExportFoldersAreSetAsync()
        {
            var devices = await GetDevicesAsync();
            // Devices are handled concurrently, and WhenAll waits for all of them before surfacing
            // any exception.
            await Task.WhenAll(devices.Select(x => SetDeviceExportFolderFromImportFolder(x)));
        }
    }
}
