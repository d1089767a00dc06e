/*
 * Holds the planned identity and custody details for handing one exam over. Callers build it
 * through either constructor; the shorter one starts with Copied set to false. Every value is
 * fixed at construction except Copied, which can be set later to record that the copy happened.
 */
using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.EyeSuite.Connector
{
    /// <summary>A planned identity and custody reservation for handing an exam over.</summary>
    public sealed class EyeSuiteHandoffReservation
    {
        public EyeSuiteHandoffReservation(string workingDisplayName, string itemKey, string originalFileName,
            int tenantId, Guid locationId, string databaseFingerprintSha256,
            IDictionary<string, string> extractedData)
            : this(workingDisplayName, itemKey, originalFileName, tenantId, locationId,
                databaseFingerprintSha256, extractedData, false)
        {
        }

        public EyeSuiteHandoffReservation(string workingDisplayName, string itemKey, string originalFileName,
            int tenantId, Guid locationId, string databaseFingerprintSha256,
            IDictionary<string, string> extractedData, bool copied)
        {
            WorkingDisplayName = workingDisplayName;
            ItemKey = itemKey;
            OriginalFileName = originalFileName;
            TenantId = tenantId;
            LocationId = locationId;
            DatabaseFingerprintSha256 = databaseFingerprintSha256;
            // Copies the caller's map into a new dictionary with case-sensitive ordinal keys, so
            // later edits to the caller's map do not show here. A null map becomes empty.
            ExtractedData = new Dictionary<string, string>(extractedData ?? new Dictionary<string, string>(),
                StringComparer.Ordinal);
            Copied = copied;
        }

        public string WorkingDisplayName { get; }
        public string ItemKey { get; }
        public string OriginalFileName { get; }
        public int TenantId { get; }
        public Guid LocationId { get; }
        public string DatabaseFingerprintSha256 { get; }
        public Dictionary<string, string> ExtractedData { get; }
        /// <summary>
        /// This is the only property with a setter, so it is the one field the reservation lets
        /// change after it is built.
        /// </summary>
        public bool Copied { get; set; }
    }
}
