using System;
using System.Security.Cryptography;
using System.Text;
using LORVIDEX.Core.Identity;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>
    /// Rules for the rows the local DICOM store keeps registered.
    /// </summary>
    public static class RetainedRegistration
    {
        /// <summary>
        /// True when the SOP Instance UID is a well-formed UI value (<see cref="SopUid.IsConformant"/>) whose
        /// components also carry no leading zero, as DICOM PS3.5 section 9.1 requires.
        /// </summary>
        public static bool IsStructurallyConformantSopInstanceUid(string sopInstanceUid)
        {
            if (!SopUid.IsConformant(sopInstanceUid)) return false;
            foreach (string component in SopUid.Normalize(sopInstanceUid).Split('.'))
                if (component.Length > 1 && component[0] == '0') return false;
            return true;
        }


        /// <summary>cloud_original_state of a row whose cloud original is likely (not yet confirmed) present.</summary>
        public const string OriginalStateLikely = "likely";

        /// <summary>Lowercase hex SHA-256 of the whole stream (read from its start when it can seek).</summary>
        public static string ComputeContentSha256(System.IO.Stream stream)
        {
            if (stream.CanSeek) stream.Position = 0;
            using (SHA256 sha = SHA256.Create())
            {
                return Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
            }
        }

        /// <summary>The app_image_id column value of an app image id ("D" form), or null for none.</summary>
        public static string ResolveAppImageId(Guid appImageId)
        {
            return appImageId == Guid.Empty ? null : appImageId.ToString("D");
        }

        /// <summary>A record built before (at preflight) is reused when it carries the SOP UID and a full content hash.</summary>
        public static bool CanReusePrebuiltRecord(string sopInstanceUid, string contentSha256)
        {
            string hash = (contentSha256 ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(sopInstanceUid) || hash.Length != 64) return false;
            foreach (char c in hash)
                if (!Uri.IsHexDigit(c)) return false;
            return true;
        }

        /// <summary>
        /// Another object already kept under the same SOP Instance UID is a conflict, unless the UID is not structurally
        /// conformant: devices that write such UIDs reuse them for different objects, so both are kept side by side.
        /// </summary>
        public static bool ShouldRetainNonConformantSopSibling(string sourceKind, string sopInstanceUid, string siblingContentSha256, string incomingContentSha256)
        {
            return !IsStructurallyConformantSopInstanceUid(sopInstanceUid)
                && !string.Equals((siblingContentSha256 ?? string.Empty).Trim(), (incomingContentSha256 ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The store's id of one retained instance: lowercase hex SHA-256 of "SOP Instance UID|content SHA-256", so the
        /// same object (same UID, same bytes) always gets the same id and a changed object a new one.
        /// </summary>
        public static string ComputeInternalInstanceId(string sopInstanceUid, string contentSha256)
        {
            string key = SopUid.Normalize(sopInstanceUid) + "|" + (contentSha256 ?? string.Empty).Trim().ToLowerInvariant();
            using (SHA256 sha = SHA256.Create())
            {
                return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(key))).ToLowerInvariant();
            }
        }

        /// <summary>
        /// The cloud_original_state a row keeps when it is registered again: a confirmed state stays while the row still
        /// maps to the same app image; otherwise the incoming state wins, and without one the row is "absent" when it
        /// maps to an app image and "local-non-cloud" when it does not.
        /// </summary>
        public static string MergeCloudOriginalState(string storedAppImageId, string storedState, string incomingAppImageId, string incomingState)
        {
            string stored = (storedState ?? string.Empty).Trim();
            string incoming = (incomingState ?? string.Empty).Trim();
            string appImageId = string.IsNullOrWhiteSpace(incomingAppImageId) ? storedAppImageId : incomingAppImageId;
            bool sameImage = !string.IsNullOrWhiteSpace(storedAppImageId)
                && string.Equals(storedAppImageId.Trim(), (appImageId ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
            if (sameImage && string.Equals(stored, "confirmed", StringComparison.OrdinalIgnoreCase))
                return stored;
            if (incoming.Length > 0)
                return incoming;
            if (sameImage && stored.Length > 0)
                return stored;
            return string.IsNullOrWhiteSpace(appImageId) ? "local-non-cloud" : "absent";
        }
    }
}
