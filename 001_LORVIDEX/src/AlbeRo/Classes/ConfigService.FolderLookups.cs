/*
 * Resolves the storage folders the app reads from and writes to, mostly by looking up tokens in
 * the FutureAccessList, where folders the user granted earlier are kept. The Keratograph export
 * and printouts lookups fall back to a folder path taken from settings. The ImageNet5 declared
 * location is reached by walking down from a granted root folder. Data lanes fall back to the
 * app's local folder and record that fallback in state shared under a lock. Most lookups return
 * null when no grant exists, instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using Windows.ApplicationModel;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.FileProperties;
using Newtonsoft.Json;
using System.Threading.Tasks;
using Windows.UI.Core;
using LORVIDEX.Core.ImageNet5;
using System.Collections.Concurrent;
using System.Linq;


namespace AlbeRo.Classes
{
    public static partial class ConfigService
    {
        public static async Task<StorageFolder> GetImageNet5OctArchiveFolderAsync()
        {
            try
            {
                // GetFolderAsync throws for an unknown token, so its presence is checked first;
                // any other failure is caught below and also becomes null.
                if (!StorageApplicationPermissions.FutureAccessList.ContainsItem(ImageNet5OctArchiveToken))
                    return null;
                var folder = await StorageApplicationPermissions.FutureAccessList.GetFolderAsync(ImageNet5OctArchiveToken);
                // A folder with a blank Path is treated the same as no grant.
                return folder != null && !string.IsNullOrWhiteSpace(folder.Path) ? folder : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Walks from the granted root that covers the declared location down to the
        /// declared folder, one segment at a time.
        /// </summary>
        private static async Task<StorageFolder> ResolveImageNet5DeclaredLocationAsync(string declaredLocation)
        {
            var grant = await FindImageNet5RootGrantAsync(declaredLocation);
            if (grant == null) return null;

            var rewritten = ImageNet5PathResolver.RewriteLocation(declaredLocation, null);
            // If the rewritten location is no longer than the granted root's location, the root
            // itself is the target.
            if (rewritten.Length <= grant.GrantedLocation.Length) return grant.Folder;

            // The first GrantedLocation.Length characters are taken to be the root's own path. For
            // example, a root at "D:\Scans" and a location of "D:\Scans\Oct\2" leave "Oct\2",
            // which is walked as "Oct" and then "2".
            var remainder = rewritten.Substring(grant.GrantedLocation.Length).Trim('\\');
            var current = grant.Folder;
            foreach (var segment in remainder.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // TryGetItemAsync yields null for a missing name, and the cast yields null for a
                // file, so either case ends the walk with null.
                var next = await current.TryGetItemAsync(segment) as StorageFolder;
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        public static async Task<StorageFolder> GetInboxRootFolderAsync()
        {
            // Stays null when no inbox grant exists, so callers must handle a null folder.
            StorageFolder inboxFolder = null;
            if (StorageApplicationPermissions.FutureAccessList.ContainsItem("InboxRootToken"))
            {
                inboxFolder = await StorageApplicationPermissions.FutureAccessList.GetFolderAsync("InboxRootToken");
                var inboxPath = inboxFolder.Path;
                if (inboxPath != null)
                {
                    try
                    {
                        // Any root other than C:\ (compared without regard to case), including a
                        // UNC share root, marks the watch folder as being on the network. If
                        // GetPathRoot throws, the empty catch leaves the flag unchanged.
                        if (Path.GetPathRoot(inboxPath).ToUpper() != "C:\\")
                        {
                            NetworkWatchFolder = true;
                            await Utils.WriteErrorLogAsync(Utils.ErrorCategory.FileSystem.ToString(),
                                "Mapped network drive set as Watch Folder", inboxPath + " set as Watch Folder");
                        }
                    }
                    catch { }
                }
            }
            return inboxFolder;
        }

        public static async Task<StorageFolder> GetKeratographExportFolderAsync(string settingPath)
        {
            // A stored grant takes precedence over the settings path, which is used only when no
            // token is held.
            if (StorageApplicationPermissions.FutureAccessList.ContainsItem(KeratographExportToken))
                return await StorageApplicationPermissions.FutureAccessList.GetFolderAsync(KeratographExportToken);
            if (string.IsNullOrWhiteSpace(settingPath)) return null;
            return await StorageFolder.GetFolderFromPathAsync(settingPath.Trim());
        }

        public static async Task<StorageFolder> GetKeratographPrintoutsFolderAsync(string settingPath)
        {
            if (StorageApplicationPermissions.FutureAccessList.ContainsItem(KeratographPrintoutsToken))
                return await StorageApplicationPermissions.FutureAccessList.GetFolderAsync(KeratographPrintoutsToken);
            if (string.IsNullOrWhiteSpace(settingPath)) return null;
            return await StorageFolder.GetFolderFromPathAsync(settingPath.Trim());
        }

        public static async Task<StorageFolder> GetKeratographRootFolderAsync()
        {
            // Same pattern as the Optos lookups below: null without a grant, otherwise the granted
            // folder.
            if (!StorageApplicationPermissions.FutureAccessList.ContainsItem(KeratographRootToken)) return null;
            return await StorageApplicationPermissions.FutureAccessList.GetFolderAsync(KeratographRootToken);
        }

        public static async Task<StorageFolder> GetOptosAdvanceStoreFolderAsync()
        {
            if (!StorageApplicationPermissions.FutureAccessList.ContainsItem(OptosAdvanceStoreToken)) return null;
            return await StorageApplicationPermissions.FutureAccessList.GetFolderAsync(OptosAdvanceStoreToken);
        }

        public static async Task<StorageFolder> GetOptosLocalStoreFolderAsync()
        {
            if (!StorageApplicationPermissions.FutureAccessList.ContainsItem(OptosLocalStoreToken)) return null;
            return await StorageApplicationPermissions.FutureAccessList.GetFolderAsync(OptosLocalStoreToken);
        }

        /// <summary>
        /// Opens a lane folder under the data root; when the root cannot be reached it is
        /// marked as fallen back and the lane is opened in the app's local folder instead.
        /// </summary>
        private static async Task<StorageFolder> GetLocalDataLaneFolderAsync(string laneFolderName)
        {
            var localDataRoot = await GetLocalDataRootFolderAsync();
            if (localDataRoot != null)
            {
                try
                {
                    return await localDataRoot.CreateFolderAsync(laneFolderName, CreationCollisionOption.OpenIfExists);
                }
                catch (Exception ex)
                {
                    // Clears the cached root and stamps the check time, so the shared state
                    // records that the root could not be reached.
                    lock (sLocalDataLock)
                    {
                        sLocalDataRoot = null;
                        sLocalDataCheckedMs = sLocalDataClock.ElapsedMilliseconds;
                        sLocalDataState = "fallback";
                    }
                    // Logging happens after the lock is released, because C# does not allow await
                    // inside a lock.
                    await LogLocalDataFallbackAsync(ex, localDataRoot.Path, "unreachable");
                }
            }
            // Reached both when no data root exists and after the root failed. OpenIfExists reuses
            // a lane folder left by earlier runs.
            return await ApplicationData.Current.LocalFolder.CreateFolderAsync(laneFolderName, CreationCollisionOption.OpenIfExists);
        }
    }
}
