using System;
using System.IO;
using System.Threading.Tasks;
using AlbeRo.Entities;
using LORVIDEX.Core.Ingest;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Settings and folders the connectors, the capture manager and the settings page read through ConfigService.
    /// </summary>
    public static partial class ConfigService
    {
        private const string SwappedNameMatchingKey = "patientmatch.swappednames";
        private const string ReviewQueueMatchingKey = "patientmatch.reviewqueue";
        private const string DeviceInterpretationProfilesKey = "deviceinterpretationprofiles";
        private const string DeviceProfileLearningStateKey = "deviceprofilelearningstate";
        private const string DevicePatientIssuersFileName = "device-patient-issuers.json";

        /// <summary>The lock every reader and writer of the remote DICOM AE registry takes.</summary>
        public static object RemoteAeRegistryGate => sDicomRegistryLock;

        /// <summary>The export root; when none is granted and <paramref name="chooseIfMissing"/> is set, the user picks one.</summary>
        public static async Task<StorageFolder> GetExportRootFolder(bool chooseIfMissing)
        {
            StorageFolder folder = null;
            try
            {
                folder = mExportFolder ?? await GetExportFolderAsync(false);
            }
            catch (Exception)
            {
                folder = null;
            }

            if (folder == null && chooseIfMissing)
            {
                folder = await SetExportRootFolder(false);
            }

            mExportFolder = folder;
            return folder;
        }

        /// <summary>The export root (no picker: null when none is granted).</summary>
        public static Task<StorageFolder> GetExportFolder() => GetExportRootFolder(false);

        /// <summary>The inbox's path: the inbox opened this run, else the path its grant was made for, else the standard inbox.</summary>
        public static string GetImportFolder()
        {
            if (mWatchFolder != null)
            {
                return mWatchFolder.Path;
            }

            string granted = GetGrantPath(InboxRootToken);
            return string.IsNullOrWhiteSpace(granted) ? DefaultInboxPath : granted;
        }

        /// <summary>Runs a sidecar cleanup unless other sidecar work is under way; true when it ran.</summary>
        public static Task<bool> TryRunSidecarCleanupAsync(Func<Task> cleanup) => RunSidecarCleanupAsync(cleanup);

        /// <summary>Moves sidecars left on the system drive to the local-data folder.</summary>
        public static Task MoveLeftoversAsync() => MoveLeftoverSidecarsAsync();

        /// <summary>The tools folder under the unified folder (made when missing).</summary>
        public static Task<StorageFolder> GetToolsFolder() => GetToolsFolderAsync();

        /// <summary>Whether a patient whose first and last names came swapped may still be matched.</summary>
        public static bool IsPatientSwappedNameMatchingEnabled() =>
            ReadFlag(SwappedNameMatchingKey, DeviceInterpretationFeatureDefaults.SwappedNameMatchingEnabled);

        /// <summary>Whether uncertain patient matches go to the review queue rather than being decided.</summary>
        public static bool IsPatientReviewQueueMatchingEnabled() =>
            ReadFlag(ReviewQueueMatchingKey, DeviceInterpretationFeatureDefaults.ReviewQueueMatchingEnabled);

        public static string GetDeviceInterpretationProfilesJson() => App.ReadSettingText(DeviceInterpretationProfilesKey) ?? string.Empty;

        public static void SetDeviceInterpretationProfilesJson(string json) => App.WriteSettingText(DeviceInterpretationProfilesKey, json ?? string.Empty);

        public static string GetDeviceProfileLearningStateJson() => App.ReadSettingText(DeviceProfileLearningStateKey) ?? string.Empty;

        public static void SetDeviceProfileLearningStateJson(string json) => App.WriteSettingText(DeviceProfileLearningStateKey, json ?? string.Empty);

        /// <summary>The device patient-issuer book, kept as a file in the app's local folder.</summary>
        public static string LoadDevicePatientIssuersJson()
        {
            string path = DevicePatientIssuersPath();
            return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        }

        public static bool DevicePatientIssuersFileExists() => File.Exists(DevicePatientIssuersPath());

        public static void SaveDevicePatientIssuersJson(string json)
        {
            string path = DevicePatientIssuersPath();
            string temp = path + ".tmp";
            File.WriteAllText(temp, json ?? string.Empty);
            if (File.Exists(path))
            {
                File.Replace(temp, path, null);
            }
            else
            {
                File.Move(temp, path);
            }
        }

        private static string DevicePatientIssuersPath() => Path.Combine(ApplicationData.Current.LocalFolder.Path, DevicePatientIssuersFileName);

        /// <summary>The folder a connector keeps its sidecars in: under the local-data folder when one is set, else under the app's local folder.</summary>
        public static async Task<StorageFolder> GetSidecarFolderAsync(string name)
        {
            StorageFolder root = null;
            try
            {
                root = await GetLocalDataRootFolderAsync();
            }
            catch (Exception)
            {
                root = null;
            }

            root = root ?? ApplicationData.Current.LocalFolder;
            return await root.CreateFolderAsync(name, CreationCollisionOption.OpenIfExists);
        }

        /// <summary>The sidecar files still on the system drive (the app's local folder) while a local-data folder is set.</summary>
        public static async Task<long> CountSidecarsOnSystemDriveAsync()
        {
            LocalDataMeasure measure = await MeasureSidecarsCoreAsync(ApplicationData.Current.LocalFolder, false);
            return measure.Files;
        }

        /// <summary>Creates the default inbox sub folder of each device that has none yet, then reloads the sub folders.</summary>
        public static async Task SetInboxSubFolders()
        {
            StorageFolder inbox = await GetInboxRootFolder();
            if (inbox == null)
            {
                return;
            }

            foreach (Device device in await GetDevicesAsync())
            {
                if (string.IsNullOrWhiteSpace(device.ImportFolderPath))
                {
                    await CreateDefaultDeviceImportFolder(device);
                }
            }

            await LoadInboxSubFoldersWithExportFolders(inbox);
        }

        /// <summary>Opens a device folder typed as a path below the inbox; throws when it is not inside the inbox or cannot be opened.</summary>
        public static async Task<StorageFolder> ValidateSubFolderPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("Type the device folder's path.");
            }

            StorageFolder inbox = await GetInboxRootFolder();
            if (inbox != null && !LocalDataFolder.IsInside(path.Trim(), inbox.Path))
            {
                throw new ArgumentException("'" + path + "' is not inside the inbox " + inbox.Path + ".");
            }

            return await StorageFolder.GetFolderFromPathAsync(path.Trim());
        }

        /// <summary>Writes the script that lets programs on this PC send DICOM to the app (Enable-DicomInbound.ps1, for this
        /// package) and its double-click launcher into the folder; the launcher is returned.</summary>
        public static async Task<StorageFile> CreateDicomListenerScript(StorageFolder outputDir)
        {
            return await DicomReceiver.WriteDicomInboundSetupScriptsAsync(outputDir);
        }

        private static bool ReadFlag(string key, bool fallback)
        {
            string text = App.ReadSettingText(key);
            return bool.TryParse(text, out bool value) ? value : fallback;
        }
    }
}
