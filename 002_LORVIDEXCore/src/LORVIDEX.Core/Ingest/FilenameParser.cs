/*
 * Carries a device name and a device type identifier, both null until set.
 */
namespace LORVIDEX.Core.Ingest
{
    public sealed class FilenameParserDeviceMatch
    {
        public string DeviceName { get; set; }

        public string DeviceTypeId { get; set; }
    }
}
