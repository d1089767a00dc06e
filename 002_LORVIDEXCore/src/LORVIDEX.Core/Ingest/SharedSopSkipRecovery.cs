using System;
using System.Globalization;

namespace LORVIDEX.Core.Ingest
{
    // Recognizes a DICOM C-STORE row whose registration was dropped while an
    // app-written cache row for the same SOP instance, with a different
    // content hash and the same app image id, was saved.
    public static class SharedSopSkipRecovery
    {
        // Only a row received on or after this instant is recovered.
        public static readonly DateTimeOffset WindowStartUtc = new DateTimeOffset(2026, 9, 17, 0, 0, 0, TimeSpan.Zero);

        // The source the importer tags an app-written record with
        public const string SavedRowSourceKind = "imginbox-cache";

        // Whether the given row is the drop a saved sibling answers. Source
        // kinds, hashes and app image ids compare without case, the SOP
        // instance uid exactly; a structurally conformant uid is not recovered.
        public static bool IsDroppedSibling(
            string rowSourceKind, string rowSopInstanceUid, string rowContentSha256, string rowAppImageId, string rowReceivedUtc,
            string savedSiblingSourceKind, string savedSiblingSopInstanceUid, string savedSiblingContentSha256, string savedSiblingAppImageId)
        {
            if (!string.Equals(Trim(rowSourceKind), "dicom-c-store", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(Trim(savedSiblingSourceKind), SavedRowSourceKind, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var siblingUid = Trim(rowSopInstanceUid);
            if (siblingUid.Length == 0 || !string.Equals(siblingUid, Trim(savedSiblingSopInstanceUid), StringComparison.Ordinal) ||
                RetainedRegistration.IsStructurallyConformantSopInstanceUid(siblingUid))
            {
                return false;
            }

            var siblingHash = Trim(rowContentSha256);
            var savedHash = Trim(savedSiblingContentSha256);
            if (siblingHash.Length == 0 || savedHash.Length == 0 || string.Equals(siblingHash, savedHash, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var forgotten = Trim(rowReceivedUtc);
            DateTimeOffset stamp;
            if (!DateTimeOffset.TryParse(forgotten, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out stamp) || stamp < WindowStartUtc)
            {
                return false;
            }

            // One exact, non-empty app image id shared by both rows
            var appImageId = Trim(rowAppImageId);
            return appImageId.Length != 0 &&
                string.Equals(appImageId, Trim(savedSiblingAppImageId), StringComparison.OrdinalIgnoreCase);
        }

        private static string Trim(string value) { return (value ?? string.Empty).Trim(); }
    }
}
