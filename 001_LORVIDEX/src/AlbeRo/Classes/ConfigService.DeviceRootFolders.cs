/*
 * Lets the operator choose the CellChek root, the CIRRUS archive and the export folders, either
 * through the folder picker or, for CIRRUS, a typed path. Each choice is checked, and accepted
 * folders are stored in the app's future-access list under fixed tokens so they can be reopened
 * later. A CellChek choice is refused when it overlaps the Watch, Working or Export folder or
 * fails a layout check; an export choice is refused when it equals the Watch folder. Each refusal
 * shows a dialog and reopens the picker by calling the same method again. Export choices are also
 * kept in the shared fields mExportFolder and mExportSubFolder.
 */
using LORVIDEX.Core.Zenlelio;
using AlbeRo.Entities;
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Globalization;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.Pickers;

namespace AlbeRo.Classes
{
    public static partial class ConfigService
    {
        /// <summary>
        /// Returns the folder finally accepted, or null once the operator cancels a picker,
        /// including a picker reopened after a refusal.
        /// </summary>
        public static async Task<StorageFolder> SetCellChekRootFolder()
        {
            FolderPicker folderPicker = new Windows.Storage.Pickers.FolderPicker()
            {
                SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.ComputerFolder
            };
            // The '*' filter lets every file show while the operator browses for a folder.
            folderPicker.FileTypeFilter.Add("*");
            // Null means the picker was cancelled, and then no check runs and no token is written.
            StorageFolder storageFolder = await folderPicker.PickSingleFolderAsync();
            StorageFolder pickedFolder = storageFolder;

            if (pickedFolder != null)
            {
                StorageFolder inboxRoot = await GetInboxRootFolder();
                StorageFolder workingFolder = App.aWorkingFolder;
                StorageFolder exportFolder = await GetExportRootFolder(false);
                string logicalFolder = null;

                // Checks run in the order Watch, Working, Export, and the first overlap found
                // names the folder in the message; Working is checked only when App.aWorkingFolder
                // is set.
                if (await FoldersOverlapPhysicalAsync(pickedFolder, inboxRoot))
                {
                    logicalFolder = "Watch";
                }
                else if (workingFolder != null && await FoldersOverlapPhysicalAsync(pickedFolder, workingFolder))
                {
                    logicalFolder = "Working";
                }
                else if (await FoldersOverlapPhysicalAsync(pickedFolder, exportFolder))
                {
                    logicalFolder = "Export";
                }

                if (logicalFolder != null)
                {
                    await Utils.ShowOKDialogAsync(
                        $"That folder is DradeZa's own {logicalFolder} folder (or contains it), " +
                        "so it cannot also be the CellChek folder. Pick the CellChek folder that holds " +
                        "db1.mdb (usually C:\\CELLCHEK).",
                        "Invalid CellChek Folder");
                    // The retry is a recursive call whose result, possibly null, is returned as
                    // is, so this call never reaches the token write for the refused folder.
                    return await SetCellChekRootFolder();
                }

                // A null result means the layout is acceptable; otherwise the text is shown to the
                // operator as the reason.
                string layoutProblem = await CellChekFolderProblemAsync(pickedFolder);
                if (layoutProblem != null)
                {
                    await Utils.ShowOKDialogAsync(layoutProblem, "Not the CellChek folder");
                    return await SetCellChekRootFolder();
                }

                // Replacing the entry under CellChekRootToken keeps a single stored CellChek
                // folder, with its path saved as the entry's metadata.
                StorageApplicationPermissions.FutureAccessList.AddOrReplace(CellChekRootToken, pickedFolder, pickedFolder.Path);
            }

            return pickedFolder;
        }

        /// <summary>
        /// Follows the same pick, check and retry-by-recursion pattern, with only the archive
        /// sanity check deciding acceptance.
        /// </summary>
        public static async Task<StorageFolder> SetCirrusArchiveFolder()
        {
            FolderPicker folderPicker = new Windows.Storage.Pickers.FolderPicker()
            {
                SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.ComputerFolder
            };
            folderPicker.FileTypeFilter.Add("*");
            StorageFolder storageFolder = await folderPicker.PickSingleFolderAsync();
            StorageFolder pickedFolder = storageFolder;

            if (pickedFolder != null)
            {
                var problem = await UnifiedArchiveSanityProblemAsync(pickedFolder);
                if (problem != null)
                {
                    await Utils.ShowOKDialogAsync(problem, "Not the CIRRUS archive folder");
                    return await SetCirrusArchiveFolder();
                }

                // This is the same token the typed-path method writes, so either way of choosing
                // replaces the other's folder.
                StorageApplicationPermissions.FutureAccessList.AddOrReplace("CirrusArchiveToken", pickedFolder, pickedFolder.Path);
            }

            return pickedFolder;
        }

        /// <summary>
        /// Validates a CIRRUS archive folder TYPED by the operator. The open is capped so an
        /// unreachable path cannot hang; on failure the operator is told what is wrong and
        /// nothing already configured is changed.
        /// </summary>
        /// <returns>null when the folder is usable; otherwise a message for the operator.</returns>
        public static async Task<string> ValidateTypedCirrusFolderAsync(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return "Type the CIRRUS archive folder (for example Z:\\Database\\DATAFILES), or press 'Choose CIRRUS folder'.";
            }

            // Surrounding whitespace is dropped, so " Z:\Data " is opened as "Z:\Data".
            string trimmed = path.Trim();

            StorageFolder folder;
            // Any exception while opening, including one raised when the time cap runs out, is
            // turned into the same operator message.
            try
            {
                folder = await CirrusGuard.RunAsync(
                    _ => StorageFolder.GetFolderFromPathAsync(trimmed).AsTask(),
                    CirrusArchiveLayout.LookupTimeout,
                    "typed path",
                    System.Threading.CancellationToken.None);
            }
            catch (Exception)
            {
                // Unreachable, or not a folder that can be opened. Say so rather than hang.
                return "DradeZa cannot open that path. Press 'Choose CIRRUS folder' and pick the folder instead.";
            }

            if (folder == null)
            {
                return "DradeZa cannot open that path. Press 'Choose CIRRUS folder' and pick the folder instead.";
            }

            // The typed folder must pass the same sanity check as a picked one before it is
            // stored.
            var problem = await UnifiedArchiveSanityProblemAsync(folder);
            if (problem != null)
            {
                return problem;
            }

            // The token is written only after every check passes, so a failed attempt leaves the
            // earlier stored folder in place.
            StorageApplicationPermissions.FutureAccessList.AddOrReplace("CirrusArchiveToken", folder, folder.Path);
            return null;
        }

        /// <summary>
        /// When no import folder can be loaded, device.ExportFolder is left unchanged.
        /// </summary>
        public static async Task LoadDeviceExportFolder(Device device)
        {
            StorageFolder importFolder = await LoadDeviceImportFolder(device);
            if (importFolder != null)
            {
                StorageFolder exportFolder = GetAssociatedExportFolder(importFolder);
                device.ExportFolder = exportFolder;
            }
        }

        /// <summary>
        /// The isSubFolder flag selects both the token name and the field the choice goes to:
        /// ExportRootToken and mExportFolder, or ExportSubToken and mExportSubFolder.
        /// </summary>
        public static async Task<StorageFolder> SetExportRootFolder(bool isSubFolder = false)
        {
            FolderPicker folderPicker = new Windows.Storage.Pickers.FolderPicker();
            folderPicker.FileTypeFilter.Add("*");
            StorageFolder storageFolder = await folderPicker.PickSingleFolderAsync();
            StorageFolder pickedFolder = storageFolder;

            if (pickedFolder != null)
            {
                StorageFolder folder = await GetInboxRootFolder();

                // Paths are compared as exact strings, so only an identical path string to the
                // Watch folder is refused.
                if (folder != null && pickedFolder.Path == folder.Path)
                {
                    pickedFolder = null;
                    await Utils.ShowOKDialogAsync("'" + folder.Path + "' is already set as the Watch Folder. Please select a different Export Folder.", "Invalid Export Folder");
                    // The nested call stores its own choice in the field, and its result is then
                    // written again below.
                    pickedFolder = await SetExportRootFolder(isSubFolder);
                }
                else
                {
                    if (!isSubFolder)
                    {
                        StorageApplicationPermissions.FutureAccessList.AddOrReplace("ExportRootToken", pickedFolder);
                    }
                    else
                    {
                        StorageApplicationPermissions.FutureAccessList.AddOrReplace("ExportSubToken", pickedFolder);
                    }
                }
            }
            else
            {
                // Cancelling the picker leaves the selected field null.
                if (!isSubFolder)
                {
                    mExportFolder = null;
                }
                else
                {
                    mExportSubFolder = null;
                }
            }

            // The field always ends up holding the same folder this method returns.
            if (!isSubFolder)
            {
                mExportFolder = pickedFolder;
            }
            else
            {
                mExportSubFolder = pickedFolder;
            }

            return pickedFolder;
        }
    }
}
