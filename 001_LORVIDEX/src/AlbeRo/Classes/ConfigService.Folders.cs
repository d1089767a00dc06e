using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AlbeRo.Entities;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.Oculus;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.Pickers;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The app's own folders (inbox, unified, export and the inbox's device sub folders), the inbox question asked
    /// once a launch, and the folder checks the connectors' pickers share.
    /// </summary>
    public static partial class ConfigService
    {
        public const string DefaultInboxPath = "C:\\unified_imaging\\inbox";

        /// <summary>No piece grants a Topcon fundus folder yet; the lane check skips a grant that is missing.</summary>
        public const string TopconFundusToken = "TopconFundusToken";

        private const string UnifiedRootToken = "UnifiedRootToken";
        private const string InboxRootToken = "InboxRootToken";

        private static readonly TimeSpan HeyexLayoutCheckTimeout = TimeSpan.FromSeconds(30);
        public static readonly TimeSpan OptosAdvanceUseFolderTimeout = TimeSpan.FromSeconds(10);

        private static StorageFolder mExportFolder;
        private static StorageFolder mExportSubFolder;
        private static readonly List<ImportFolder> mImportFolders = new List<ImportFolder>();

        /// <summary>The access-list entry of the export root last opened.</summary>
        public static IStorageItem iExportFolder;

        /// <summary>True when the inbox saved is on another machine (not C:); the standard inbox is then not adopted.</summary>
        public static bool NetworkWatchFolder;

        private static int sInboxQuestionOnScreen;
        private static bool sInboxQuestionSettledThisLaunch;

        /// <summary>True once the inbox question was answered in this launch (it is not asked again).</summary>
        public static bool InboxQuestionSettledThisLaunch => Volatile.Read(ref sInboxQuestionSettledThisLaunch);

        /// <summary>The answer to this launch's inbox question: "standard", "other" or "cancel".</summary>
        public static string LastInboxQuestionAnswer { get; private set; }

        /// <summary>The device sub folders of the inbox with their export folders, as last loaded.</summary>
        public static IReadOnlyList<ImportFolder> ImportFolders => mImportFolders;

        /// <summary>The label and grant token of each folder another lane reads, for the local-data conflict check.</summary>
        private static readonly KeyValuePair<string, string>[] LocalDataLaneGrants = new[]
        {
            new KeyValuePair<string, string>("EyeSuite images", EyeSuiteImagesToken),
            new KeyValuePair<string, string>("EyeSuite printouts", EyeSuitePrintoutsToken),
            new KeyValuePair<string, string>("HEYEX", HeyexRootToken),
            new KeyValuePair<string, string>("Heyex OCT volumes", HeyexExportToken),
            new KeyValuePair<string, string>("CellChek", CellChekRootToken),
            new KeyValuePair<string, string>("CIRRUS archive", CirrusArchiveToken),
            new KeyValuePair<string, string>("Keratograph", KeratographRootToken),
            new KeyValuePair<string, string>("Keratograph printouts", KeratographPrintoutsToken),
            new KeyValuePair<string, string>("Keratograph export", KeratographExportToken),
            new KeyValuePair<string, string>("IMAGEnet OCT archive", ImageNet5OctArchiveToken),
            new KeyValuePair<string, string>("Optos store", OptosLocalStoreToken),
            new KeyValuePair<string, string>("Optos Advance", OptosAdvanceStoreToken),
            new KeyValuePair<string, string>("fundus (Topcon)", TopconFundusToken),
        };

        private static readonly KeyValuePair<string, string>[] LocalDataLaneGrantPrefixes = new[]
        {
            new KeyValuePair<string, string>("IMAGEnet", ImageNet5RootTokenPrefix),
        };

        /// <summary>What became of a folder offered for OPTOS Advance: the folder when it was granted, and the outcome word.</summary>
        public sealed class OptosAdvanceFolderUse
        {
            public StorageFolder Folder { get; set; }
            public string Outcome { get; set; }
        }

        /// <summary>A granted IMAGEnet 5 root: the token it is filed under, the declared location it was granted for, and its folder.</summary>
        public sealed class ImageNet5RootGrant
        {
            public ImageNet5RootGrant(string token, string grantedLocation)
            {
                Token = token;
                GrantedLocation = grantedLocation;
            }

            public string Token { get; }
            public string GrantedLocation { get; }
            public StorageFolder Folder { get; private set; }

            /// <summary>Keeps the folder opened from the grant and hands it back as the folder serving the declared location.</summary>
            public StorageFolder ProcessFolder(StorageFolder folder, string declaredLocation)
            {
                Folder = folder;
                return folder;
            }
        }

        /// <summary>The unified folder (C:\unified_imaging as a rule), or null when none is granted or it cannot be opened.</summary>
        public static async Task<StorageFolder> GetUnifiedFolder()
        {
            return await GetFutureAccessFolderOrNullAsync(UnifiedRootToken);
        }

        /// <summary>The folder granted under the token, or null when there is none or it cannot be opened.</summary>
        private static async Task<StorageFolder> GetFutureAccessFolderOrNullAsync(string token)
        {
            try
            {
                return await GetAccessListFolderAsync(token);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>The path recorded for the inbox grant, or null when there is no inbox grant.</summary>
        private static string ReadInboxGrantPath()
        {
            try
            {
                if (!StorageApplicationPermissions.FutureAccessList.ContainsItem(InboxRootToken))
                {
                    return null;
                }

                foreach (AccessListEntry entry in StorageApplicationPermissions.FutureAccessList.Entries)
                {
                    if (string.Equals(entry.Token, InboxRootToken, StringComparison.Ordinal))
                    {
                        return string.IsNullOrWhiteSpace(entry.Metadata) ? InboxRootToken : entry.Metadata;
                    }
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>Notes (once a launch, in telemetry and the trace) that the inbox grant is there but its folder cannot be opened.</summary>
        private static void NoteInboxUnreachable(string grantPath)
        {
            LogSetupEvent("InboxUnreachable", new Dictionary<string, string> { ["path"] = grantPath ?? string.Empty });
        }

        /// <summary>Notes that the app runs with no inbox (nothing is imported from a watched folder).</summary>
        private static void NoteInboxNotSet()
        {
            LogTrace("Inbox not set");
        }

        /// <summary>Asks where the inbox goes: "standard" (C:\unified_imaging\inbox), "other" (pick a folder), "cancel", or "dialog-failed" when it could not be shown.</summary>
        private static async Task<string> ShowInboxQuestionAsync()
        {
            try
            {
                string choice = await Utils.ShowCustomChoiceDialogAsync(
                    "DradeZa imports the pictures your devices put in one folder, the inbox.\n\nUse the standard inbox " + DefaultInboxPath + ", or choose another folder?",
                    "Where is the inbox?", "Use the standard inbox", "Choose a folder", true);
                return choice == "1" ? "standard" : choice == "2" ? "other" : "cancel";
            }
            catch (Exception ex)
            {
                App.LogTelemetry("Inbox question could not be shown", ex, null, null);
                return "dialog-failed";
            }
        }

        /// <summary>The inbox question, asked at most once a launch (GetInboxRootFolder asks it when no inbox is granted).</summary>
        private static Task<StorageFolder> AskForInboxOnceAsync() => GetInboxRootFolder();

        /// <summary>Records which way the inbox was set.</summary>
        private static void LogInboxSet(string method, string source, string path)
        {
            LogSetupEvent("InboxSet", new Dictionary<string, string>
            {
                ["method"] = method ?? string.Empty,
                ["source"] = source ?? string.Empty,
                ["path"] = path ?? string.Empty,
            });
        }

        /// <summary>A setup step, in telemetry and the trace.</summary>
        private static void LogSetupEvent(string name, Dictionary<string, string> properties)
        {
            App.LogTelemetry("Setup." + name, null, properties, null);
            LogTrace("Setup." + name + " " + string.Join(" ", (properties ?? new Dictionary<string, string>()).Select(p => p.Key + "=" + p.Value)));
        }

        /// <summary>Loads the inbox's device sub folders, each with the export folder cached for it.</summary>
        public static async Task LoadInboxSubFoldersWithExportFolders(StorageFolder inbox = null)
        {
            inbox = inbox ?? await GetInboxRootFolder();
            mImportFolders.Clear();
            if (inbox == null)
            {
                return;
            }

            foreach (StorageFolder folder in await inbox.GetFoldersAsync())
            {
                ImportFolder importFolder = new ImportFolder { Path = folder.Path, Name = folder.Name, Folder = folder };
                StorageFolder exportFolder = await LoadCachedExportFolder(folder);
                if (exportFolder != null)
                {
                    importFolder.ExportFolder = exportFolder;
                    importFolder.ExportFolderPath = exportFolder.Path;
                }

                mImportFolders.Add(importFolder);
            }
        }

        /// <summary>The export folder cached for an inbox sub folder (from the last load), or null.</summary>
        public static StorageFolder GetAssociatedExportFolder(StorageFolder importFolder)
        {
            if (importFolder == null)
            {
                return null;
            }

            ImportFolder cached = mImportFolders.FirstOrDefault(x => string.Equals(x.Name, importFolder.Name, StringComparison.OrdinalIgnoreCase));
            return cached?.ExportFolder;
        }

        /// <summary>Gives the device an export folder when it has none: the one cached for its inbox sub folder, else the same-named folder under the export root.</summary>
        public static async Task SetDeviceExportFolderFromImportFolder(Device device)
        {
            if (device == null)
            {
                return;
            }

            try
            {
                StorageFolder exportFolder = await GetDeviceExportFolderAsync(device);
                if (exportFolder == null)
                {
                    StorageFolder importFolder = await LoadDeviceImportFolder(device);
                    if (importFolder == null)
                    {
                        return;
                    }

                    exportFolder = GetAssociatedExportFolder(importFolder) ?? await LoadCachedExportFolder(importFolder);
                    if (exportFolder == null)
                    {
                        StorageFolder exportRoot = await GetExportRootFolder(false);
                        if (exportRoot == null)
                        {
                            return;
                        }

                        exportFolder = await exportRoot.CreateFolderAsync(importFolder.Name, CreationCollisionOption.OpenIfExists);
                    }

                    StorageApplicationPermissions.FutureAccessList.AddOrReplace($"Export_{device.Id}", exportFolder);
                }

                device.ExportFolder = exportFolder;
            }
            catch (Exception ex)
            {
                App.LogTelemetry("Device export folder not set", ex, new Dictionary<string, string> { ["device"] = device.Name ?? string.Empty }, null);
            }
        }

        /// <summary>The network path of an inbox sub folder shared under its own name on this PC.</summary>
        public static string BuildSharedPath(string subfolderName)
        {
            return "\\\\" + GetComputerName() + "\\" + (subfolderName ?? string.Empty);
        }

        /// <summary>True when the HEYEX layout checks out (the checks made are written to <paramref name="checks"/>).</summary>
        private static async Task<bool> ValidateHeyexFolderAsync(StorageFolder picked, StringBuilder checks)
        {
            return await TryVerifyHeyexLayoutAsync(picked, checks) == null;
        }

        /// <summary>Refuses DradeZa's own folders (the inbox, working and export folders) as a device's folder.</summary>
        private static async Task ValidateFolderAsync(StorageFolder folder, params string[] imageExtensions)
        {
            string own = await GetOverlappingFolderCategoryAsync(folder);
            if (own != null)
            {
                throw new InvalidOperationException("That folder is DradeZa's own " + own + " folder (or contains it), so it cannot also be a device's folder.");
            }
        }

        /// <summary>Null when the folder holds the Keratograph's database (catalog.mdb) and its TOPO.BMP folder (or cannot be read now); else what to choose instead.</summary>
        private static async Task<string> DescribeKeratographLayoutProblemAsync(StorageFolder picked)
        {
            try
            {
                IStorageItem database = await picked.TryGetItemAsync(KeratographInstall.DatabaseFileName);
                IStorageItem bitmaps = await picked.TryGetItemAsync(KeratographInstall.DefaultBitmapFolderName);
                IStorageItem settings = await picked.TryGetItemAsync(KeratographInstall.SettingsFileName);
                if ((database is StorageFile && bitmaps is StorageFolder) || settings is StorageFile)
                {
                    return null;
                }

                return "That folder does not hold the Keratograph's database (catalog.mdb) and its TOPO.BMP folder. Choose the Keratograph folder, usually C:\\TOPO.";
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Why the folder cannot be the Keratograph export folder (DradeZa's own folder, or the Keratograph's own folders), or null.</summary>
        internal static Task<string> DescribeKeratographExportConflictAsync(StorageFolder folder) =>
            DescribeKeratographFolderConflictAsync(folder, "export", KeratographPrintoutsToken, "print");

        /// <summary>Why the folder cannot be the Keratograph print folder, or null.</summary>
        internal static Task<string> DescribeKeratographPrintoutsConflictAsync(StorageFolder folder) =>
            DescribeKeratographFolderConflictAsync(folder, "print", KeratographExportToken, "export");

        private static async Task<string> DescribeKeratographFolderConflictAsync(StorageFolder folder, string role, string otherToken, string otherRole)
        {
            string own = await GetOverlappingFolderCategoryAsync(folder);
            if (own != null)
            {
                return "That folder is DradeZa's own " + own + " folder (or contains it), so it cannot also be the Keratograph " + role + " folder.";
            }

            StorageFolder root = await GetFutureAccessFolderOrNullAsync(KeratographRootToken);
            if (root != null && SamePath(root.Path, folder.Path))
            {
                return "That folder is the Keratograph folder itself. Choose the folder the Keratograph " + (role == "print" ? "prints to" : "exports to") + ".";
            }

            StorageFolder other = await GetFutureAccessFolderOrNullAsync(otherToken);
            if (other != null && SamePath(other.Path, folder.Path))
            {
                return "That folder is already the Keratograph " + otherRole + " folder. Choose a different folder.";
            }

            return null;
        }

        /// <summary>Counts the sidecar files in the local-data lanes under the parent (the app's local folder when null), with their sizes when asked.</summary>
        private static async Task<LocalDataMeasure> MeasureSidecarsCoreAsync(StorageFolder parent, bool sizes)
        {
            LocalDataMeasure measure = new LocalDataMeasure();
            StorageFolder root = parent ?? ApplicationData.Current.LocalFolder;
            foreach (string laneName in LocalDataFolder.LaneFolderNames)
            {
                StorageFolder lane;
                try
                {
                    lane = await root.TryGetItemAsync(laneName) as StorageFolder;
                }
                catch (Exception)
                {
                    continue;
                }

                if (lane == null)
                {
                    continue;
                }

                IReadOnlyList<StorageFile> files;
                try
                {
                    files = await lane.GetFilesAsync(Windows.Storage.Search.CommonFileQuery.OrderByName);
                }
                catch (Exception)
                {
                    files = await lane.GetFilesAsync();
                }

                foreach (StorageFile file in files)
                {
                    if (!LocalDataFolder.IsSidecarFile(file.Name))
                    {
                        continue;
                    }

                    measure.Files++;
                    if (sizes)
                    {
                        try
                        {
                            measure.Bytes += (long)(await file.GetBasicPropertiesAsync()).Size;
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }

            return measure;
        }
    }

    /// <summary>The child folders (name, creation ticks) that identify a folder whatever path reaches it.</summary>
    public sealed class LocalDataFolderIdentity
    {
        public List<KeyValuePair<string, long>> Children { get; } = new List<KeyValuePair<string, long>>();

        /// <summary>True when the folder had more children than were listed (the identity then proves nothing).</summary>
        public bool Truncated { get; set; }
    }

    /// <summary>A folder another lane reads could not be checked, so the local-data folder cannot be judged safe.</summary>
    public sealed class UnverifiableLocalDataGrantException : Exception
    {
        public UnverifiableLocalDataGrantException(string lane, string message, string path)
            : base(message + (lane != null ? " (" + lane + ")" : string.Empty) + (path != null ? ": " + path : string.Empty))
        {
            Lane = lane;
            FolderPath = path;
        }

        public string Lane { get; }
        public string FolderPath { get; }
    }
}

namespace AlbeRo.Classes.Devices
{
    /// <summary>Names of a device's inbox sub folder (also its share name).</summary>
    public static class DeviceNamesHelper
    {
        /// <summary>The device's name made into a folder and share name (letters, digits, '-' and '_'), or null when nothing is left.</summary>
        public static string GetDefaultSubfolderName(Device device)
        {
            string name = device?.Name;
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            StringBuilder folderName = new StringBuilder();
            foreach (char c in name.Trim())
            {
                if (char.IsLetterOrDigit(c) || c == '-' || c == '_')
                {
                    folderName.Append(c);
                }
                else if (char.IsWhiteSpace(c) && folderName.Length > 0 && folderName[folderName.Length - 1] != '_')
                {
                    folderName.Append('_');
                }
            }

            string result = folderName.ToString().Trim('_');
            return LORVIDEX.Core.Ingest.DeviceSharing.IsShareableFolderName(result) ? result : null;
        }
    }
}
