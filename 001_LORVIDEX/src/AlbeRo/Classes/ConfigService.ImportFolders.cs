/*
 * Works out where the app's folders stand. It checks a picked folder against the inbox, working
 * and export roots, and lists subfolders without the search indexer. It restores saved import,
 * export and device folders from the FutureAccessList, and loads DICOM settings once from app
 * settings. RefreshImportFolders rebuilds the static mImportFolders list: it clears the list, then
 * calls AddImportFolder for each inbox subfolder, and AddImportFolder calls LoadCachedExportFolder
 * to attach any saved export folder. State shared across calls lives in mImportFolders, the cached
 * dicomSettings and mAppSettings.
 */
using Windows.UI.Xaml.Controls;
using Windows.Storage;
using System.Threading.Tasks;
using Windows.Storage.AccessCache;
using System.Collections.Generic;
using System.Linq;
using AlbeRo.Entities;
using Windows.ApplicationModel;
using System.ServiceModel;
using Newtonsoft.Json;
using Windows.Storage.Search;
using System;
using Microsoft.Data.Sqlite;
using Windows.Storage.Streams;
using System.Diagnostics;
using LORVIDEX.Core.Ingest;
using System.Collections.Concurrent;
using BitMiracle.LibTiff.Classic;
using Windows.Graphics.Imaging;


namespace AlbeRo.Classes
{
    public static partial class ConfigService
    {
        /// <summary>
        /// Determines which of the watch, working or export folders overlaps the picked folder.
        /// </summary>
        /// <param name="picked"></param>
        /// <returns>"Watch", "Working" or "Export", or null if there is no overlap</returns>
        public static async Task<string> GetOverlappingFolderCategoryAsync(StorageFolder picked)
        {
            StorageFolder inboxFolder = await GetInboxRootFolder();
            StorageFolder workingFolder = App.aWorkingFolder;
            StorageFolder exportFolder = await GetExportRootFolder(false);

            // The checks run in a fixed order and the first overlap wins, so a folder that
            // overlaps both the inbox and the export root is reported as "Watch".
            if (await FoldersOverlapPhysicalAsync(picked, inboxFolder))
            {
                return "Watch";
            }

            // Only the working folder is checked for null first; when App.aWorkingFolder is null
            // this category is skipped and the export check still runs.
            if (workingFolder != null && await FoldersOverlapPhysicalAsync(picked, workingFolder))
            {
                return "Working";
            }

            if (await FoldersOverlapPhysicalAsync(picked, exportFolder))
            {
                return "Export";
            }

            return null;
        }


        /// <summary>
        /// Get the subfolders in the root folder without using the indexer
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="max"></param>
        /// <param name="deadline"></param>
        /// <returns>List of subfolders in topmost folder</returns> 
        public static async Task<IReadOnlyList<StorageFolder>> QueryPhysicalFolderSubfolders(StorageFolder folder, uint max, Stopwatch deadline)
        {
            // Shallow depth limits results to direct children of the folder. DoNotUseIndexer reads
            // the file system itself, so the list does not depend on what the search index holds.
            var options = new QueryOptions(CommonFolderQuery.DefaultQuery)
            {
                FolderDepth = FolderDepth.Shallow,
                IndexerOption = IndexerOption.DoNotUseIndexer
            };

            // GetFoldersAsync(0, max) returns at most max folders from the start of the list. The
            // task is passed to WithLocalDataTimeoutAsync together with the caller's stopwatch.
            return await WithLocalDataTimeoutAsync(folder.CreateFolderQueryWithOptions(options).GetFoldersAsync(0u, max).AsTask(), deadline);
        }

        public static async Task<StorageFolder> LoadCachedExportFolder(StorageFolder importStorageFolder)
        {
            StorageFolder exportFolder = null;
            // The lookup key is built from the import folder's Name only, not its Path.
            string token = CacheKeys.IMPORT_FOLDER_EXPORT_PATH(importStorageFolder.Name);

            // When no entry exists under the key, the method returns null without logging
            // anything.
            if (StorageApplicationPermissions.FutureAccessList.ContainsItem(token))
            {
                string error = null;

                try
                {
                    await StorageApplicationPermissions.FutureAccessList.GetItemAsync(token);
                    exportFolder = await StorageApplicationPermissions.FutureAccessList.GetFolderAsync(token);
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }

                // Any failure is logged and swallowed, and the caller receives null exactly as if
                // nothing had been saved.
                if (!string.IsNullOrWhiteSpace(error))
                {
                    Utils.WriteErrorLogAsync(Utils.ErrorCategory.Config.ToString(), error, "Failed to retrieve associated export folder for import folder " + importStorageFolder.Name);
                }
            }

            return exportFolder;
        }

        public static async Task<StorageFolder> LoadDeviceImportFolder(Device device)
        {
            StorageFolder importFolder = null;
            string token = CacheKeys.DEVICE_IMPORT_FOLDER(device.Id.ToString());

            if (StorageApplicationPermissions.FutureAccessList.ContainsItem(token))
            {
                string error = null;

                try
                {
                    await StorageApplicationPermissions.FutureAccessList.GetItemAsync(token);
                    importFolder = await StorageApplicationPermissions.FutureAccessList.GetFolderAsync(token);
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }

                if (!string.IsNullOrWhiteSpace(error))
                {
                    Utils.WriteErrorLogAsync(Utils.ErrorCategory.Config.ToString(), error, "Failed to retrieve device " + device.Name + " folder");
                }
            }

            if (importFolder != null)
            {
                // A folder restored from the saved entry also refreshes the device's
                // ImportFolderPath, so the device record matches the folder actually granted.
                device.ImportFolderPath = importFolder.Path;
            }
            else
            {
                // No usable saved folder, so fall back to the standard location for the device
                importFolder = await CreateDefaultDeviceImportFolder(device);
            }

            return importFolder;
        }

        public static async Task<DicomSettings> GetDicomSettings()
        {
            // The settings are read only on the first call and kept in the static field. Later
            // calls return that same instance without reading app settings again.
            if (dicomSettings == null)
            {
                dicomSettings = new DicomSettings();

                // A single try covers every read. If one step throws, the later fields keep their
                // defaults, the error is logged and a dialog is shown. For example, a stored port
                // of "70000" is outside the short range, so short.Parse overflows. The partly
                // filled object stays cached because it was assigned before the try.
                try
                {
                    if (mAppSettings.Values.ContainsKey(DICOM_AETITLE_TOKEN))
                    {
                        dicomSettings.AETitle = mAppSettings.Values[DICOM_AETITLE_TOKEN].ToString();
                    }

                    if (mAppSettings.Values.ContainsKey(DICOM_PORT_TOKEN))
                    {
                        dicomSettings.Port = short.Parse(mAppSettings.Values[DICOM_PORT_TOKEN].ToString());
                    }

                    if (mAppSettings.Values.ContainsKey(DICOM_USE_IPV6))
                    {
                        // The stored text is lowercased before it is compared, so "True" becomes
                        // "true" and gives true. Any other text, such as "1", gives false.
                        dicomSettings.UseIpv6 = mAppSettings.Values[DICOM_USE_IPV6].ToString().ToLower() == "true";
                    }

                    dicomSettings.RemoteApplicationEntities = LoadPersistedDicomRemoteApplicationEntities(false);
                    dicomSettings.DicomWebEndpoints = LoadPersistedDicomWebEndpoints(false);
                    dicomSettings.AutomationRules = LoadPersistedDicomAutomationRules(false);
                    dicomSettings.AutomationProfiles = LoadPersistedDicomAutomationProfiles(false);
                    dicomSettings.MwlPresets = LoadPersistedDicomMwlPresets(false);
                    dicomSettings.ActiveMwlPresetId = LoadPersistedActiveDicomMwlPresetId(false);

                    if (mAppSettings.Values.ContainsKey(DICOM_CLOUD_QUERY_RETRIEVE_DISCOVERY_TOKEN))
                    {
                        dicomSettings.EnableCloudQueryRetrieveDiscovery = mAppSettings.Values[DICOM_CLOUD_QUERY_RETRIEVE_DISCOVERY_TOKEN].ToString().ToLowerInvariant() == "true";
                    }

                    if (mAppSettings.Values.ContainsKey(DICOM_CLOUD_QUERY_RETRIEVE_MATERIALIZATION_TOKEN))
                    {
                        dicomSettings.EnableCloudQueryRetrieveMaterialization = mAppSettings.Values[DICOM_CLOUD_QUERY_RETRIEVE_MATERIALIZATION_TOKEN].ToString().ToLowerInvariant() == "true";
                    }
                }
                catch (Exception ex)
                {
                    string message = "Failed to load saved DICOM settings";
                    Utils.WriteErrorLogAsync(Utils.ErrorCategory.Config.ToString(), ex.Message, message);
                    await Utils.ShowOKDialogAsync(message, message);
                }
            }

            return dicomSettings;
        }

        private static async Task AddImportFolder(StorageFolder importStorageFolder)
        {
            // Path and Name come from the storage folder. The export fields stay unset unless a
            // saved export folder is found below.
            ImportFolder importFolder = new ImportFolder
            {
                Path = importStorageFolder.Path,
                Name = importStorageFolder.Name
            };

            StorageFolder exportFolder = await LoadCachedExportFolder(importStorageFolder);

            if (exportFolder != null)
            {
                importFolder.ExportFolder = exportFolder;
                importFolder.ExportFolderPath = exportFolder.Path;
            }

            // The folder is appended without a duplicate check. The list is only reset when
            // RefreshImportFolders clears it first.
            mImportFolders.Add(importFolder);
        }

        public static async Task<IReadOnlyList<StorageFolder>> RefreshImportFolders(StorageFolder inbox = null)
        {
            // The list is cleared before the inbox is resolved, so a null inbox leaves it empty
            // rather than stale.
            mImportFolders.Clear();

            if (inbox == null)
            {
                inbox = await GetInboxRootFolder();
            }

            if (inbox != null)
            {
                // Only the inbox's direct subfolders become import folders. Each one is awaited in
                // turn, so the saved export lookups run one after another.
                foreach (StorageFolder folder in await inbox.GetFoldersAsync())
                {
                    await AddImportFolder(folder);
                }
            }

            // The return value is always null; the rebuilt list is held in mImportFolders.
            return null;
        }

    }
}
