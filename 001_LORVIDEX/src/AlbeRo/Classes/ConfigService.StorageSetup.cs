using AlbeRo.Entities;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Windows.ApplicationModel;
using Windows.Storage;
using Windows.Storage.AccessCache;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Handle setting up lists of devices and storage paths
    /// </summary>
    public static partial class ConfigService
    {
        #region Public interface

        /// <summary>
        /// Get main collection of configured devices
        /// </summary>
        /// <returns>Collection of configured Device entities</returns>
        public static async Task<ObservableCollection<Device>> GetDevicesAsync()
        {
            if (StorageMgr.Instance.Devices == null ||
                StorageMgr.Instance.Devices.Count == 0)
            {
                await StorageMgr.Instance.CallDataStoreAsync(StorageMgr.DataStoreMethod.LoadDevicesAsync, new DataStoreMethodArgs { LocationId = App.aLocationId });
            }

            return StorageMgr.Instance.Devices;
        }

        /// <summary>
        /// Get export folder for device
        /// </summary>
        /// <param name="device">Device to find export folder for</param>
        /// <returns>StorageFolder for device</returns>
        public static async Task<StorageFolder> GetDeviceExportFolderAsync(Device device)
        {
            // folder
            StorageFolder   folder= null;

            string potentialErrorMessage = "";
            try
            {
                // get device folder token name
                var exportFolderToken = $"Export_{device.Id}";

                // does token exist
                if (!StorageApplicationPermissions.FutureAccessList.ContainsItem(exportFolderToken))
                    return null;

                // get folder
                var item    = await StorageApplicationPermissions.FutureAccessList.GetItemAsync(exportFolderToken);
                folder      = await StorageApplicationPermissions.FutureAccessList.GetFolderAsync(exportFolderToken);
            }
            catch (Exception e)
            {
                potentialErrorMessage = e.Message;
            }

            if (!String.IsNullOrWhiteSpace(potentialErrorMessage))
            {
                _ = Utils.WriteErrorLogAsync(Utils.ErrorCategory.Config.ToString(),
                                             potentialErrorMessage,
                                             $"Failed to retrieve device {device.Name} export folder");
            }
            potentialErrorMessage = null;

            // save new/updated folder path in device
            if (folder != null)
                device.ExportFolder = folder;

            // return device export folder
            return folder;
        }
        #endregion Public interface

        #region Private methods

        #region Save/Load

        #region Storage setup

        /// <summary>
        /// Check whether two folders are the same or one of them lies inside the other
        /// </summary>
        /// <param name="left">First folder</param>
        /// <param name="right">Second folder</param>
        /// <returns>True if the folders overlap</returns>
        private static async Task<bool> FoldersOverlapAsync(StorageFolder left, StorageFolder right)
        {
            if (left == null || right == null)
                return false;

            if (PathsOverlap(left, right) || left.IsEqual(right))
                return true;

            // walk up from left looking for right
            StorageFolder current = left;
            for (int depth = 0; current != null && depth < 128; depth++)
            {
                if (current.IsEqual(right))
                    return true;

                current = await current.GetParentAsync();
            }

            // walk up from right looking for left
            current = right;
            for (int depth = 0; current != null && depth < 128; depth++)
            {
                if (current.IsEqual(left))
                    return true;

                current = await current.GetParentAsync();
            }

            return false;
        }

        /// <summary>
        /// Get root folder in storage
        /// </summary>
        /// <returns></returns>
        private static async Task<StorageFolder> GetStorageRootFolder()
        {
            // does token exist
            if (!StorageApplicationPermissions.FutureAccessList.ContainsItem(CellChekRootToken))
                return null;

            // get folder
            return await StorageApplicationPermissions.FutureAccessList.GetFolderAsync(CellChekRootToken);
        }

        /// <summary>
        /// Get folder for cirrus archives location
        /// </summary>
        /// <returns></returns>
        private static async Task<StorageFolder> GetCirrusArchives()
        {
            string token = "CirrusArchiveToken";

            // does token exist
            if (!StorageApplicationPermissions.FutureAccessList.ContainsItem(token))
                return null;

            // get folder
            return await StorageApplicationPermissions.FutureAccessList.GetFolderAsync(token);
        }

        /// <summary>
        /// Get folder for EyeSuite images location
        /// </summary>
        /// <returns></returns>
        private static async Task<StorageFolder> GetEyeSuiteImages()
        {
            // does token exist
            if (!StorageApplicationPermissions.FutureAccessList.ContainsItem(EyeSuiteImagesToken))
                return null;

            // get folder
            return await StorageApplicationPermissions.FutureAccessList.GetFolderAsync(EyeSuiteImagesToken);
        }

        /// <summary>
        /// Get folder for EyeSuite printouts location
        /// </summary>
        /// <returns></returns>
        private static async Task<StorageFolder> GetEyesuitePrintouts()
        {
            // does token exist
            if (!StorageApplicationPermissions.FutureAccessList.ContainsItem(EyeSuitePrintoutsToken))
                return null;

            // get folder
            return await StorageApplicationPermissions.FutureAccessList.GetFolderAsync(EyeSuitePrintoutsToken);
        }

        /// <summary>
        /// Get a granted folder that must have a usable file-system path
        /// </summary>
        /// <param name="token">FutureAccessList token of the folder</param>
        /// <returns>Folder, or null if the token does not exist</returns>
        private static async Task<StorageFolder> GetAccessListFolderAsync(string token)
        {
            // does token exist
            if (!StorageApplicationPermissions.FutureAccessList.ContainsItem(token))
                return null;

            // get folder
            var folder = await StorageApplicationPermissions.FutureAccessList.GetFolderAsync(token);

            if (folder == null || string.IsNullOrWhiteSpace(folder.Path))
                throw new InvalidDataException("A configured folder grant has no usable file-system path.");

            return folder;
        }

        /// <summary>
        /// Get folder for Heyex root location
        /// </summary>
        /// <returns></returns>
        private static async Task<StorageFolder> GetHeyexRoot()
        {
            // does token exist
            if (!StorageApplicationPermissions.FutureAccessList.ContainsItem(HeyexRootToken))
                return null;

            // get folder
            return await StorageApplicationPermissions.FutureAccessList.GetFolderAsync(HeyexRootToken);
        }

        /// <summary>
        /// Get folder for Heyex export location
        /// </summary>
        /// <returns></returns>
        private static async Task<StorageFolder> GetHeyexExport()
        {
            // does token exist
            if (!StorageApplicationPermissions.FutureAccessList.ContainsItem(HeyexExportToken))
                return null;

            // get folder
            return await StorageApplicationPermissions.FutureAccessList.GetFolderAsync(HeyexExportToken);
        }

        /// <summary>
        /// Get export folder stored in FutureAccessList
        /// </summary>
        /// <param name="isSubFolder"></param>
        /// <returns></returns>
        private static async Task<StorageFolder> GetExportFolderAsync(bool isSubFolder)
        {
            // storage folder
            StorageFolder   exportfolder= null;

            string token = string.Empty;
            try
            {
                // levels
                if (!isSubFolder)
                    token = "ExportRootToken";
                else
                    token = "ExportSubToken";


                // does it exist
                if (!StorageApplicationPermissions.FutureAccessList.ContainsItem(token))
                    return null;

                // get it
                var item                    = await StorageApplicationPermissions.FutureAccessList.GetItemAsync(token);
                ConfigService.iExportFolder = item;
                exportfolder                = await StorageApplicationPermissions.FutureAccessList.GetFolderAsync(token);
            }
            catch (Exception e)
            {
                var message = e.Message;
                App.LogTelemetry($"Failed to get export root folder",e);
                return null;
            }

            // done
            return exportfolder;
        }

        #endregion Storage setup

        #endregion Save/Load

        #endregion Private methods
    }
}
