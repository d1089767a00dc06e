using System;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.Pickers;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The folder grants each connector reads through: one FutureAccessList token per folder the user chose
    /// (the connector's store, archive or export folder), and the path each grant was made for, kept in the
    /// app's settings under "grantpath.&lt;token&gt;" so the settings page and the dashboard can show it
    /// without opening the folder.
    /// </summary>
    public static partial class ConfigService
    {
        public const string EyeSuiteImagesToken = "EyeSuiteImagesToken";
        public const string EyeSuitePrintoutsToken = "EyeSuitePrintoutsToken";
        public const string HeyexRootToken = "HeyexRootToken";
        public const string HeyexExportToken = "HeyexExportToken";
        public const string CellChekRootToken = "CellChekRootToken";
        public const string CirrusArchiveToken = "CirrusArchiveToken";
        public const string KeratographRootToken = "KeratographRootToken";
        public const string KeratographPrintoutsToken = "KeratographPrintoutsToken";
        public const string KeratographExportToken = "KeratographExportToken";
        public const string ImageNet5OctArchiveToken = "ImageNet5OctArchiveToken";
        public const string ImageNet5RootTokenPrefix = "ImageNet5RootToken.";
        public const string OptosLocalStoreToken = "OptosLocalStoreToken";
        public const string OptosAdvanceStoreToken = "OptosAdvanceStoreToken";
        private const string GrantPathKeyPrefix = "grantpath.";

        public static string OptosLocalStoreGrantToken => OptosLocalStoreToken;

        public static bool HasCellChekRootGrant() => HasGrant(CellChekRootToken);
        public static bool HasCirrusArchiveGrant() => HasGrant(CirrusArchiveToken);
        public static bool HasEyeSuitePrintoutsGrant() => HasGrant(EyeSuitePrintoutsToken);
        public static bool HasHeyexRootGrant() => HasGrant(HeyexRootToken);
        public static bool HasKeratographRootGrant() => HasGrant(KeratographRootToken);
        public static bool HasKeratographPrintoutsGrant() => HasGrant(KeratographPrintoutsToken);
        public static bool HasOptosLocalStoreGrant() => HasGrant(OptosLocalStoreToken);
        public static bool HasOptosAdvanceStoreGrant() => HasGrant(OptosAdvanceStoreToken);

        public static string GetCellChekRootGrantPath() => GetGrantPath(CellChekRootToken);
        public static string GetCirrusArchiveGrantPath() => GetGrantPath(CirrusArchiveToken);
        public static string GetHeyexRootGrantPath() => GetGrantPath(HeyexRootToken);
        public static string GetKeratographRootGrantPath() => GetGrantPath(KeratographRootToken);
        public static string GetKeratographPrintoutsGrantPath() => GetGrantPath(KeratographPrintoutsToken);
        public static string GetKeratographExportGrantPath() => GetGrantPath(KeratographExportToken);
        public static string GetOptosLocalStoreGrantPath() => GetGrantPath(OptosLocalStoreToken);
        public static string GetOptosAdvanceStoreGrantPath() => GetGrantPath(OptosAdvanceStoreToken);

        public static Task<StorageFolder> GetCellChekRootFolder() => GetUserFolder(CellChekRootToken);
        public static Task<StorageFolder> GetCirrusArchiveFolder() => GetUserFolder(CirrusArchiveToken);
        public static Task<StorageFolder> GetHeyexRootFolder() => GetUserFolder(HeyexRootToken);
        public static Task<StorageFolder> GetKeratographRootFolder() => GetUserFolder(KeratographRootToken);
        public static Task<StorageFolder> GetOptosAdvanceStoreFolder() => GetUserFolder(OptosAdvanceStoreToken);

        /// <summary>Records where the Optos store grant points (the connector compares it with its own path).</summary>
        public static void SetOptosLocalStoreGrantPath(string path) => App.WriteSettingText(GrantPathKeyPrefix + OptosLocalStoreToken, path);

        /// <summary>True when the Optos store grant is there and was made for the store path the connector is using.</summary>
        public static async Task<bool> IsCurrentOptosStoreGrantAsync(string currentStorePath)
        {
            if (string.IsNullOrWhiteSpace(currentStorePath) || !HasOptosLocalStoreGrant())
            {
                return false;
            }

            StorageFolder folder = await GetUserFolder(OptosLocalStoreToken);
            return folder != null && SamePath(folder.Path, currentStorePath);
        }

        /// <summary>True when a folder grant is filed under the token (or was added with the token as its note).</summary>
        public static bool HasGrant(string token) => FindGrantToken(token) != null;

        /// <summary>The path the grant was made for, as recorded when the folder was chosen or last opened; null when there is no grant.</summary>
        public static string GetGrantPath(string token)
        {
            if (FindGrantToken(token) == null)
            {
                return null;
            }

            string path = App.ReadSettingText(GrantPathKeyPrefix + token);
            if (string.IsNullOrWhiteSpace(path))
            {
                // Grants made from a typed path keep that path as the entry's note.
                path = GrantNote(token);
            }

            return string.IsNullOrWhiteSpace(path) ? null : path;
        }

        /// <summary>The note of the grant filed under the token when it is a folder path (the path the grant was made for).</summary>
        private static string GrantNote(string token)
        {
            try
            {
                foreach (AccessListEntry entry in StorageApplicationPermissions.FutureAccessList.Entries)
                {
                    if (string.Equals(entry.Token, token, StringComparison.Ordinal)
                        && entry.Metadata != null && (entry.Metadata.Contains("\\") || entry.Metadata.Contains("/")))
                    {
                        return entry.Metadata;
                    }
                }
            }
            catch (Exception)
            {
                // No package identity (or the list cannot be read): no note.
            }

            return null;
        }

        /// <summary>Grants the CIRRUS archive folder typed as a path (checked like a chosen one); the problem found, or null when it was accepted.</summary>
        public static async Task<string> SetCirrusArchiveFolderFromPathAsync(string path)
        {
            string problem = await ValidateTypedCirrusFolderAsync(path);
            if (problem == null)
            {
                App.WriteSettingText(GrantPathKeyPrefix + CirrusArchiveToken, path.Trim());
            }

            return problem;
        }

        /// <summary>Grants the Optos store folder given as a (share) path; the problem found, or null when it was accepted.</summary>
        public static async Task<string> SetOptosLocalStoreFolderFromPathAsync(string path)
        {
            string problem = await SetOptosLocalStoreFolderFromPath(path);
            if (problem == null)
            {
                SetOptosLocalStoreGrantPath(path.Trim());
            }

            return problem;
        }

        /// <summary>The granted folder, or null when there is no grant or it can no longer be opened; records its path.</summary>
        private static async Task<StorageFolder> GetUserFolder(string token)
        {
            string found = FindGrantToken(token);
            if (found == null)
            {
                return null;
            }

            try
            {
                StorageFolder folder = await StorageApplicationPermissions.FutureAccessList.GetFolderAsync(found);
                if (folder != null && !string.IsNullOrWhiteSpace(folder.Path))
                {
                    App.WriteSettingText(GrantPathKeyPrefix + token, folder.Path);
                }

                return folder;
            }
            catch (Exception ex) when (ex is System.IO.FileNotFoundException || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                return null;
            }
        }

        /// <summary>Lets the user choose the folder for the token and keeps the grant (filed under the token) and its path.</summary>
        private static async Task<StorageFolder> SetUserFolderAsync(string token, string[] fileTypes)
        {
            var picker = new FolderPicker { SuggestedStartLocation = PickerLocationId.ComputerFolder };
            picker.FileTypeFilter.Add("*");
            StorageFolder folder = await picker.PickSingleFolderAsync();
            if (folder == null)
            {
                return null;
            }

            StorageApplicationPermissions.FutureAccessList.AddOrReplace(token, folder, token);
            App.WriteSettingText(GrantPathKeyPrefix + token, folder.Path);
            return folder;
        }

        /// <summary>Files a grant that was added with the token as its note under the token itself, and hands back its recorded path.</summary>
        private static string IndexGrant(string token)
        {
            string found = FindGrantToken(token);
            if (found == null)
            {
                return null;
            }

            return App.ReadSettingText(GrantPathKeyPrefix + token) ?? found;
        }

        /// <summary>The keys the device settings file stores each Keratograph folder grant under: the grant's token.</summary>
        public static class DataModel
        {
            public const string KeratographRootGrantKey = KeratographRootToken;
            public const string KeratographPrintoutsGrantKey = KeratographPrintoutsToken;
            public const string KeratographExportGrantKey = KeratographExportToken;
        }

        /// <summary>Lets the user choose the inbox (the folder the import watcher reads) and makes it the watch folder.</summary>
        public static async Task<StorageFolder> SetInboxRootFolder(string source)
        {
            StorageFolder folder = await SetUserFolderAsync("InboxRootToken", null);
            if (folder != null)
            {
                mWatchFolder = folder;
                LogTrace("Inbox set from " + (source ?? "unknown") + ": " + folder.Path);
            }

            return folder;
        }

        private static StorageFolder mWatchFolder;

        /// <summary>The inbox folder the import watcher reads (null until it is known).</summary>
        public static StorageFolder WatchFolder => mWatchFolder;

        /// <summary>The inbox folder the import watcher reads: the one already known, else the granted inbox root.</summary>
        public static async Task<StorageFolder> GetWatchFolder()
        {
            if (mWatchFolder == null)
            {
                mWatchFolder = await GetInboxRootFolder();
            }

            return mWatchFolder;
        }

        /// <summary>The folder at the path when the app may open it directly (no grant needed), else null.</summary>
        public static async Task<StorageFolder> TryGetDirectFolderAsync(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            try
            {
                return await StorageFolder.GetFolderFromPathAsync(path.Trim());
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is System.IO.FileNotFoundException || ex is ArgumentException || ex is System.IO.IOException)
            {
                return null;
            }
        }

        /// <summary>The AE title this node calls remote DICOM peers with: its own AE title.</summary>
        public static string GetCallingAE()
        {
            string aeTitle = GetLocalAETitle();
            return string.IsNullOrWhiteSpace(aeTitle) ? null : aeTitle.Trim();
        }

        private static string FindGrantToken(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                return null;
            }

            try
            {
                var list = StorageApplicationPermissions.FutureAccessList;
                if (list.ContainsItem(token))
                {
                    return token;
                }

                foreach (AccessListEntry entry in list.Entries)
                {
                    if (string.Equals(entry.Metadata, token, StringComparison.Ordinal))
                    {
                        return entry.Token;
                    }
                }
            }
            catch (Exception)
            {
                // No package identity (or the list cannot be read): no grant.
            }

            return null;
        }

        private static bool SamePath(string a, string b)
        {
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
            {
                return false;
            }

            return string.Equals(a.Trim().TrimEnd('\\', '/'), b.Trim().TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }
    }
}
