/*
 * Holds one export item as settable properties: EmrId, image Guid, target StorageFolder, file
 * name, resend flag, device name and capture time.
 */
using System;
using Windows.Storage;

namespace AlbeRo.Classes {
    public partial class ExportService {
    }

    public sealed class TrialKitExportEntry {
        public string EmrId { get; set; }
        public Guid ImageId { get; set; }
        public StorageFolder Folder { get; set; }
        public string FileName { get; set; }
        public bool ExplicitResend { get; set; }
        public string DeviceName { get; set; }
        /// <summary>
        /// Nullable, so an entry may carry no capture time at all.
        /// </summary>
        public DateTime? CaptureDateUtc { get; set; }
    }
}
