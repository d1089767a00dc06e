using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AlbeRo.Entities;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>The folders the inbox watches for each device: a device's import folder, and the default folder of a machine under the watch folder.</summary>
    internal static class WatchedFolderRegistrar
    {
        /// <summary>A device's folder on this PC.</summary>
        internal sealed class DeviceFolder
        {
            public string Path { get; set; }
        }

        /// <summary>The import folder of a device (made when it is missing); throws when the device has none yet (the watch folder is not set).</summary>
        public static DeviceFolder GetOrCreateDeviceFolder(Guid deviceId, string deviceName)
        {
            Device device = StorageMgr.Instance.Devices?.FirstOrDefault(d => d != null && d.Id == deviceId);
            string path = device?.ImportFolderPath;
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new InvalidOperationException((deviceName ?? "This device") + " has no folder yet. Set the Watch Folder first.");
            }

            Directory.CreateDirectory(path);
            return new DeviceFolder { Path = path };
        }

        /// <summary>The folder of a machine under the watch folder (made when missing).</summary>
        public static async Task<StorageFolder> GetDefaultMachineFolder(string machineName)
        {
            StorageFolder inbox = await ConfigService.GetInboxRootFolder();
            if (inbox == null)
            {
                throw new InvalidOperationException("No Watch Folder is set on this PC.");
            }

            return await inbox.CreateFolderAsync(string.IsNullOrWhiteSpace(machineName) ? "device" : machineName.Trim(), CreationCollisionOption.OpenIfExists);
        }
    }

    /// <summary>
    /// What a picker needs before it is shown. A UWP picker takes the app's core window by itself, so there is nothing to
    /// bind; the call stays so the same page code serves where a window handle must be given.
    /// </summary>
    internal static class WinRtRuntimeShim
    {
        public static void BindWindow(object picker)
        {
            if (picker == null)
            {
                throw new ArgumentNullException(nameof(picker));
            }
        }
    }
}
