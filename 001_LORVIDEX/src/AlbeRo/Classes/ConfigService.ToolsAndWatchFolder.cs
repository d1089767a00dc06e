/*
 * Resolves the storage folders the app works with: a tools folder under the unified output folder,
 * a local-store folder held in the future-access list, and the inbox watch folder. It also reads
 * profile properties of the signed-in local user. The watch-folder setup caches its result in
 * mWatchFolder. The local-store checks match the stored folder against an expected path, then make
 * sure it does not overlap the inbox, unified or export roots.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.System;

namespace AlbeRo.Classes
{
    public static partial class ConfigService
    {
        /// <summary>
        /// Fetches the tools subfolder of the unified output folder, creating it when
        /// GetFolderAsync throws FileNotFoundException. CreateToolsFolderScripts runs on every
        /// call, whether the folder was found or just created.
        /// </summary>
        public static async Task<StorageFolder> GetToolsFolderAsync()
        {
            string toolsFolderName = "tools";
            StorageFolder unifiedFolder = await GetUnifiedOutputFolder();
            // With no unified folder configured there is nowhere to put tools, so callers get
            // DirectoryNotFoundException rather than null.
            if (unifiedFolder == null)
            {
                throw new DirectoryNotFoundException("Unified Folder not set");
            }

            StorageFolder toolsFolder;
            try
            {
                toolsFolder = await unifiedFolder.GetFolderAsync(toolsFolderName);
            }
            catch (FileNotFoundException)
            {
                toolsFolder = await CreateToolsFolderAsync(unifiedFolder, toolsFolderName);
            }

            await CreateToolsFolderScripts(toolsFolder);
            return toolsFolder;
        }

        public async static Task<StorageFolder> GetOptosLocalStoreFolder()
        {
            // Stays null when the token is absent from the future-access list, so callers must
            // handle a missing folder.
            StorageFolder rootFolder = null;
            // Retrieve the Optos store folder.
            if (StorageApplicationPermissions.FutureAccessList.ContainsItem(OptosLocalStoreToken))
            {
                rootFolder = await StorageApplicationPermissions.FutureAccessList.GetFolderAsync(OptosLocalStoreToken);
            }

            return rootFolder;
        }

        /// <summary>
        /// Picks the first user who is both locally authenticated and a local user, then prefetches
        /// a set of properties in one batch. Because the method is async void, callers cannot await
        /// it or observe its exceptions.
        /// </summary>
        public static async void ReadCurrentUserName()
        {
            IReadOnlyList<User> users = await User.FindAllAsync();
            User currentUser = users
                .Where(p => p.AuthenticationStatus == UserAuthenticationStatus.LocallyAuthenticated && p.Type == UserType.LocalUser)
                .FirstOrDefault();
            if (currentUser == null)
            {
                return;
            }

            string[] desiredProperties = new string[]
            {
                KnownUserProperties.FirstName,
                KnownUserProperties.LastName,
                KnownUserProperties.ProviderName,
                KnownUserProperties.AccountName,
                KnownUserProperties.GuestHost,
                KnownUserProperties.PrincipalName,
                KnownUserProperties.DomainName,
                KnownUserProperties.SessionInitiationProtocolUri
            };
            await currentUser.GetPropertiesAsync(desiredProperties);

            // When the account name is empty, the first and last names are joined with a space:
            // "Ann" and "Lee" give "Ann Lee".
            if (string.IsNullOrEmpty((string)await currentUser.GetPropertyAsync(KnownUserProperties.AccountName)))
            {
                string firstName = (string)await currentUser.GetPropertyAsync(KnownUserProperties.FirstName);
                string lastName = (string)await currentUser.GetPropertyAsync(KnownUserProperties.LastName);
                string displayName = string.Format("{0} {1}", firstName, lastName);
            }
        }

        public static async Task<StorageFolder> SetupWatchFolderAsync()
        {
            // Returns the cached folder when one is set, otherwise the stored inbox root. Any
            // exception in this block is swallowed, which leaves watchFolder null and lets the
            // fallbacks below run.
            StorageFolder watchFolder = null;
            try
            {
                if (mWatchFolder != null)
                {
                    return mWatchFolder;
                }
                watchFolder = await GetInboxRootFolder();
            }
            catch
            {
            }

            // The fallbacks are skipped when NetworkWatchFolder is set, so a missing network inbox
            // yields null.
            if (watchFolder == null && !NetworkWatchFolder)
            {
                watchFolder = await TryAdoptStandardInboxFolderAsync();
                if (watchFolder != null)
                {
                    // Caching the adopted folder before loading export subfolders and starting the
                    // watch lets later calls return early above.
                    mWatchFolder = watchFolder;
                    await LoadInboxSubFoldersWithExportFolders(watchFolder);
                    await CaptureMgr.WatchFolder(true);
                    return watchFolder;
                }

                // This path does not set mWatchFolder itself.
                watchFolder = await AskForInboxOnceAsync();
            }

            return watchFolder;
        }

        public static async Task<bool> IsOptosLocalStoreIsolatedAsync(StorageFolder optosRoot)
        {
            // A null folder or one with a blank path counts as not isolated.
            if (optosRoot == null || string.IsNullOrWhiteSpace(optosRoot.Path))
            {
                return false;
            }

            StorageFolder inboxRoot = await GetFutureAccessFolderOrNullAsync("InboxRootToken");
            StorageFolder unifiedRoot = await GetFutureAccessFolderOrNullAsync("UnifiedRootToken");
            StorageFolder exportRoot = await GetFutureAccessFolderOrNullAsync("ExportRootToken");

            // Isolated only if the store overlaps none of the three stored roots, checked in
            // order: inbox, unified, export.
            return !(await FoldersOverlapPhysicalAsync(optosRoot, inboxRoot))
                && !(await FoldersOverlapPhysicalAsync(optosRoot, unifiedRoot))
                && !(await FoldersOverlapPhysicalAsync(optosRoot, exportRoot));
        }

        public static async Task<bool> IsOptosLocalStoreFolderAsync(string expectedRootPath)
        {
            StorageFolder rootFolder = await GetOptosLocalStoreFolder();
            // Both paths are normalized and compared case-insensitively. The isolation check runs
            // only after they match, so a mismatch or a missing stored folder returns false.
            bool isOptosLocalStore = rootFolder != null
                && string.Equals(NormalizedFolderPath(rootFolder.Path), NormalizedFolderPath(expectedRootPath), StringComparison.OrdinalIgnoreCase);
            if (isOptosLocalStore)
            {
                isOptosLocalStore = await IsOptosLocalStoreIsolatedAsync(rootFolder);
            }

            return isOptosLocalStore;
        }
    }
}
