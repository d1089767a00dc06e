/*
 * Wraps a storage confirmation request with its kind and host text, and derives from the kind
 * which actions the row permits.
 */
using LORVIDEX.Core.Dicom;

namespace AlbeRo.Classes {
    internal sealed class StorageConfirmationRow {
        public StorageConfirmationRequest Request { get; set; }
        public StorageConfirmationRowKind Kind { get; set; }
        public string RegisteredHost { get; set; }
        public string AllHosts { get; set; }
        public bool CanAllow => Kind == StorageConfirmationRowKind.NewRouting || Kind == StorageConfirmationRowKind.AddCallback;
        /// <summary>
        /// Requires both the RegisteredElsewhere kind and a request host that normalizes to a
        /// non-null value.
        /// </summary>
        public bool CanUseNewAddress => Kind == StorageConfirmationRowKind.RegisteredElsewhere &&
            StorageConfirmationRequestBook.NormalizeHost(Request?.Host) != null;
    }
}
