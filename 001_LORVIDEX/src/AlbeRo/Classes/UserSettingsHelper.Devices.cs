using System;
using System.Globalization;
using Windows.Foundation.Collections;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>The device settings of this desktop the settings page's Devices tab keeps: its device name, when a device's setup script was made, the watched folder paths.</summary>
    public static partial class UserSettingsHelper
    {
        private const string LocalMachineNameKey = "LocalMachineName";
        private const string WatchedFolderPathsContainer = "WatchedFolderPaths";

        /// <summary>The device name chosen for this computer.</summary>
        public static string mLocalMachineName
        {
            get
            {
                return ApplicationData.Current.LocalSettings.Values.TryGetValue(LocalMachineNameKey, out object value) ? value?.ToString() : null;
            }
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                    ApplicationData.Current.LocalSettings.Values.Remove(LocalMachineNameKey);
                else
                    ApplicationData.Current.LocalSettings.Values[LocalMachineNameKey] = value.Trim();
            }
        }

        public static string GetDeviceSetupScriptGeneratedKey(Guid deviceId)
        {
            return $"DeviceSetupScriptGenerated_{deviceId}";
        }

        /// <summary>Notes when the instrument setup script of a device was saved.</summary>
        public static void MarkDeviceSetupScriptGenerated(Guid deviceId, DateTime generatedAt)
        {
            if (deviceId == Guid.Empty)
                return;
            ApplicationData.Current.LocalSettings.Values[GetDeviceSetupScriptGeneratedKey(deviceId)] =
                new DateTimeOffset(generatedAt).ToString("o", CultureInfo.InvariantCulture);
        }

        /// <summary>When the device's setup script was last saved; null when never.</summary>
        public static DateTimeOffset? GetDeviceSetupScriptGenerated(Guid deviceId)
        {
            if (deviceId != Guid.Empty
                && ApplicationData.Current.LocalSettings.Values.TryGetValue(GetDeviceSetupScriptGeneratedKey(deviceId), out object value)
                && DateTimeOffset.TryParse(value?.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTimeOffset at))
                return at;
            return null;
        }

        /// <summary>The watched folder paths of this desktop (a settings container: what is set in it is kept).</summary>
        public static IPropertySet GetWatchedFolderPaths()
        {
            return ApplicationData.Current.LocalSettings
                .CreateContainer(WatchedFolderPathsContainer, ApplicationDataCreateDisposition.Always).Values;
        }
    }
}
