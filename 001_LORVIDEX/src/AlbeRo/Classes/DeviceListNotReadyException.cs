using System;

namespace AlbeRo.Classes
{
    /// <summary>
    /// A device name matched no device while the location's device list was not loaded yet, so no device was created:
    /// the image's save stops here and is tried again once the list is loaded.
    /// </summary>
    public sealed class DeviceListNotReadyException : Exception
    {
        public DeviceListNotReadyException(string deviceName)
            : base("The device list of this location is not loaded yet, so device \"" + (deviceName ?? string.Empty) + "\" could not be matched.")
        {
            DeviceName = deviceName;
        }

        public string DeviceName { get; }
    }
}
