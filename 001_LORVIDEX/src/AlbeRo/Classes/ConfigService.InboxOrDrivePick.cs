/*
 * Lets the user pick folders for this configuration and saves them in the app's persistent access
 * list. The inbox picker may create standard subfolders, warns before using a whole drive, and
 * rejects a folder already used as the export or unified folder. When accepted, it stores the
 * folder in the shared mWatchFolder field and then starts watching. Two export-folder pickers
 * re-open the picker after a conflict, and device loading prepares an import folder for each
 * device in turn.
 */
using AlbeRo.Entities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.Pickers;
using Windows.Storage.Search;
using Windows.System;
using Windows.UI.Xaml.Controls;

namespace AlbeRo.Classes
{
    public static partial class ConfigService
    {
        /// <summary>
        /// Standard home-computer layout: create C:\unified_imaging\inbox and point the watch folder there.
        /// Returns the inbox folder, or null when nothing was picked, the folder could not be created
        /// or the user declines to use a whole drive.
        /// </summary>
        /// <param name="source">why it ran; travels in telemetry</param>
        public static async Task<StorageFolder> PickStandardInboxOrDriveAsync(string source)
        {
            StorageFolder picked = null;
            var picker = new FolderPicker();
            // The folder picker needs at least one file-type filter, and "*" lets every folder be
            // chosen.
            picker.FileTypeFilter.Add("*");
            picked = await picker.PickSingleFolderAsync();
            if (picked == null)
                return null;

            // Telemetry tag, and the drive-root check below runs only while it still reads
            // "picker", meaning the plan created no folder.
            string chosenPath = "picker";
            // The plan decides whether both levels, only inbox, or nothing is created under the
            // picked folder; any other plan keeps the folder as picked.
            var plan = LORVIDEX.Core.Setup.StandardInbox.PlanForPickedFolder(picked.Path);
            try
            {
                if (plan == LORVIDEX.Core.Setup.StandardInboxPickPlan.CreateRootAndInbox)
                {
                    picked = await picked.CreateFolderAsync("unified_imaging",
                        CreationCollisionOption.OpenIfExists);
                    picked = await picked.CreateFolderAsync("inbox",
                        CreationCollisionOption.OpenIfExists);
                    chosenPath = "standard-picked";
                }
                else if (plan == LORVIDEX.Core.Setup.StandardInboxPickPlan.CreateInbox)
                {
                    picked = await picked.CreateFolderAsync("inbox",
                        CreationCollisionOption.OpenIfExists);
                    chosenPath = "standard-picked";
                }
            }
            catch (Exception ex)
            {
                // The dictionary gets an empty string when source is null.
                App.LogTelemetry("Standard inbox create failed", ex,
                    new Dictionary<string, string> { { "source", source ?? string.Empty } });
                await Utils.ShowSimpleDialogAsync(
                    "DradeZa could not create C:\\unified_imaging\\inbox (" + ex.Message +
                    ").\n\nCreate that folder in File Explorer, then click Set inbox again and choose it.",
                    "Inbox not set");
                return null;
            }

            string path = picked.Path ?? string.Empty;
            // Catches a bare drive root such as "D:\": three characters, a colon second and a
            // backslash third. A folder like "D:\scans" is longer and passes.
            if (chosenPath == "picker" && path.Length == 3 && path[1] == ':' && path[2] == '\\')
            {
                bool proceed = await Utils.ShowContinueDialogAsync(
                    "Use the whole drive " + path + " as the inbox? DradeZa imports every new "
                    + "image file anywhere on it.\n\nUsually the inbox is one folder, such as "
                    + "C:\\unified_imaging\\inbox.",
                    "Use a whole drive as the inbox?");
                if (!proceed)
                    return null;
            }

            var exportRoot = await GetExportRootFolder(false);
            var unifiedFolder = await GetUnifiedFolder();
            // Paths are compared as exact, case-sensitive strings, so the same folder written with
            // different casing is not caught.
            if (exportRoot != null && picked.Path == exportRoot.Path)
            {
                await Utils.ShowOKDialogAsync(
                    "'" + exportRoot.Path + "' is already set as the Export Folder. Please select a different Watch Folder.",
                    "Invalid Watch Folder");
                // Hands the choice to SetInboxRootFolder and returns its result, so nothing below
                // runs for the rejected folder.
                return await SetInboxRootFolder(source);
            }
            if (unifiedFolder != null && picked.Path == unifiedFolder.Path)
            {
                await Utils.ShowOKDialogAsync(
                    "'" + unifiedFolder.Path + "' is already set as the Unified Folder. Please select a different Watch Folder.",
                    "Invalid Watch Folder");
                return await SetInboxRootFolder(source);
            }

            // Saves the folder under a fixed token so access survives restarts; AddOrReplace
            // overwrites the previous inbox entry.
            StorageApplicationPermissions.FutureAccessList.AddOrReplace("InboxRootToken", picked, picked.Path);
            mWatchFolder = picked;
            LogInboxSet(chosenPath, source, picked.Path);
            // Runs only after the field and the access-list entry hold the new folder.
            await CaptureMgr.WatchFolder(true);
            return picked;
        }

        /// <summary>
        /// Loads the device list, then awaits each device's import-folder setup one at a time, in
        /// list order.
        /// </summary>
        public static async Task LoadDevices()
        {
            var result = await GetDevicesAsync();
            var hostname = GetHostName();

            foreach (var device in result)
            {
                await LoadDeviceImportFolder(device);
            }
        }

        /// <summary>
        /// Returns the chosen export folder, or null if the user cancels.
        /// </summary>
        public static async Task<StorageFolder> SetKeratographExportFolder()
        {
            StorageFolder result = null;

            var picker = new FolderPicker();
            picker.SuggestedStartLocation = PickerLocationId.ComputerFolder;
            picker.FileTypeFilter.Add("*");
            var folder = await picker.PickSingleFolderAsync();
            if (folder != null)
            {
                // A non-null result is the message explaining why the folder cannot be used.
                var conflict = await DescribeKeratographExportConflictAsync(folder);
                if (conflict != null)
                {
                    await Utils.ShowOKDialogAsync(conflict, "Pick another export folder");
                    // Picks again recursively until the user chooses a folder with no conflict or
                    // cancels, and the token is saved only for that final folder.
                    return await SetKeratographExportFolder();
                }

                // Replaces any previous export folder saved under this token.
                StorageApplicationPermissions.FutureAccessList.AddOrReplace(KeratographExportToken, folder, folder.Path);
                result = folder;
            }

            return result;
        }

        /// <summary>
        /// Works like the export-folder picker, but checks for print-folder conflicts and saves
        /// under its own token.
        /// </summary>
        public static async Task<StorageFolder> SetKeratographPrintoutsFolder()
        {
            StorageFolder result = null;

            var picker = new FolderPicker();
            picker.SuggestedStartLocation = PickerLocationId.ComputerFolder;
            picker.FileTypeFilter.Add("*");
            var folder = await picker.PickSingleFolderAsync();
            if (folder != null)
            {
                var conflict = await DescribeKeratographPrintoutsConflictAsync(folder);
                if (conflict != null)
                {
                    await Utils.ShowOKDialogAsync(conflict, "Pick another print folder");
                    // Re-opens the picker until the user makes a valid choice or cancels.
                    return await SetKeratographPrintoutsFolder();
                }

                StorageApplicationPermissions.FutureAccessList.AddOrReplace(KeratographPrintoutsToken, folder, folder.Path);
                result = folder;
            }

            return result;
        }
    }
}
