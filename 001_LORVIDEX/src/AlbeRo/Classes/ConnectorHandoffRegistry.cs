using System;
using System.Collections.Generic;
using System.Linq;
using LORVIDEX.Core.Ingest;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Hands a connector's exam identity to the adapters in memory, keyed by working display name, and
    /// recognises connector working files by the ownership markers they carry.
    /// </summary>
    public static class ConnectorHandoffRegistry
    {
        public const string OptosLocalMarker = "_-optoslocal-_";
        public const string ImageNet5Marker = "_-imagenet5-_";
        public const string CellChekMarker = "_-cellchek-native-_";
        public const string EyeSuiteMarker = "_-eyesuite-native-_";
        public const string KeratographMarker = "_-keratograph-native-_";

        public const string OptosLocalStagePrefix = "optos-local-";
        public const string ImageNet5StagePrefix = "imagenet5-";
        public const string CellChekStagePrefix = "cellchek-";
        public const string EyeSuiteStagePrefix = "eyesuite-";
        public const string KeratographStagePrefix = "keratograph-";

        private sealed class PreResolvedIdentityEntry
        {
            internal PreResolvedIdentityEntry(Dictionary<string, string> extractedData, DateTimeOffset registeredAtUtc, int tenantId, Guid locationId)
            {
                ExtractedData = extractedData;
                RegisteredAtUtc = registeredAtUtc;
                TenantId = tenantId;
                LocationId = locationId;
            }

            internal Dictionary<string, string> ExtractedData { get; private set; }
            internal DateTimeOffset RegisteredAtUtc { get; private set; }
            internal int TenantId { get; private set; }
            internal Guid LocationId { get; private set; }
        }

        private static readonly TimeSpan PreResolvedIdentityLifetime = TimeSpan.FromHours(1);
        private static readonly object sPreResolvedIdentityLock = new object();
        private static readonly Dictionary<string, PreResolvedIdentityEntry> sPreResolvedIdentities =
            new Dictionary<string, PreResolvedIdentityEntry>(StringComparer.OrdinalIgnoreCase);

        public static readonly string[] Markers = new string[]
        {
            OptosLocalMarker,
            ImageNet5Marker,
            CellChekMarker,
            EyeSuiteMarker,
            KeratographMarker
        };

        /// <summary>
        /// Remembers a connector exam's extracted data together with the tenant and location it was
        /// started for. Keyed by working display name.
        /// </summary>
        public static void Register(string workingDisplayName, Dictionary<string, string> extractedData, LORVIDEX.Core.Queueing.LocalQueueOwnershipStamp ownership)
        {
            if (string.IsNullOrWhiteSpace(workingDisplayName) || extractedData == null || ownership == null)
            {
                return;
            }

            lock (sPreResolvedIdentityLock)
            {
                EvictExpiredPreResolvedIdentities(DateTimeOffset.UtcNow);
                sPreResolvedIdentities[workingDisplayName] = new PreResolvedIdentityEntry(
                    new Dictionary<string, string>(extractedData, StringComparer.Ordinal),
                    DateTimeOffset.UtcNow,
                    ownership.TenantId,
                    ownership.LocationId);
            }
        }

        /// <summary>
        /// Returns and consumes the pre-resolved extracted data for a connector working file, or null when
        /// the exam was not handed off or when the receiving tenant or location does not match what the
        /// connector started for. Callers fall back to their own parsing of the delivered file.
        /// </summary>
        public static Dictionary<string, string> TryTake(string workingDisplayName)
        {
            if (string.IsNullOrWhiteSpace(workingDisplayName))
            {
                return null;
            }

            lock (sPreResolvedIdentityLock)
            {
                PreResolvedIdentityEntry entry;
                if (!TryFindPreResolvedIdentity(workingDisplayName, out entry))
                {
                    return null;
                }

                if (!EntryMatchesCurrentScope(entry))
                {
                    return null;
                }

                RemovePreResolvedIdentityEntry(entry);
                return entry.ExtractedData;
            }
        }

        /// <summary>
        /// The capture calendar day of a handed-off connector exam. Returns false when nothing valid was
        /// handed off. Peeks without consuming the handoff.
        /// </summary>
        public static bool TryPeekCaptureDay(string workingDisplayName, out DateTime localDay)
        {
            localDay = DateTime.MinValue;
            if (string.IsNullOrWhiteSpace(workingDisplayName))
            {
                return false;
            }

            string captureDate;
            lock (sPreResolvedIdentityLock)
            {
                EvictExpiredPreResolvedIdentities(DateTimeOffset.UtcNow);
                PreResolvedIdentityEntry entry;
                if (!TryFindPreResolvedIdentity(workingDisplayName, out entry)
                    || entry.ExtractedData == null
                    || !entry.ExtractedData.TryGetValue("capturedate", out captureDate))
                {
                    return false;
                }
            }

            DateTime? capturedDay = WorkingFilePriority.ExamDayFromCaptureMillis(captureDate);
            if (!capturedDay.HasValue)
            {
                return false;
            }

            localDay = capturedDay.Value;
            return true;
        }

        /// <summary>
        /// Whether a handed-off connector exam belongs to a tenant or location other than the one
        /// active. Peeks without consuming the handoff.
        /// </summary>
        public static bool HasScopeMismatch(string workingDisplayName)
        {
            if (string.IsNullOrWhiteSpace(workingDisplayName))
            {
                return false;
            }

            lock (sPreResolvedIdentityLock)
            {
                PreResolvedIdentityEntry entry;
                return TryFindPreResolvedIdentity(workingDisplayName, out entry)
                    && !EntryMatchesCurrentScope(entry);
            }
        }

        /// <summary>True when a pre-resolved identity is currently on file for a working file.</summary>
        public static bool Has(string workingDisplayName)
        {
            lock (sPreResolvedIdentityLock)
            {
                EvictExpiredPreResolvedIdentities(DateTimeOffset.UtcNow);
                PreResolvedIdentityEntry entry;
                return TryFindPreResolvedIdentity(workingDisplayName, out entry);
            }
        }

        /// <summary>Drops a pre-resolved identity whose working file was deleted without being ingested.</summary>
        public static void Discard(string workingDisplayName)
        {
            lock (sPreResolvedIdentityLock)
            {
                PreResolvedIdentityEntry entry;
                if (TryFindPreResolvedIdentity(workingDisplayName, out entry))
                {
                    RemovePreResolvedIdentityEntry(entry);
                }
            }
        }

        /// <summary>
        /// Whether a working display name came from a connector, i.e. carries an ownership marker.
        /// </summary>
        public static bool IsConnectorHandoffDisplayName(string workingDisplayName)
        {
            return TryGetMarker(workingDisplayName) != null;
        }

        /// <summary>
        /// The ownership marker carried by a working file name, or null when the file did not come from a
        /// connector.
        /// </summary>
        public static string TryGetMarker(string workingDisplayName)
        {
            for (int i = 0; i < Markers.Length; i++)
            {
                if (HasMarker(workingDisplayName, Markers[i]))
                {
                    return Markers[i];
                }
            }

            return null;
        }

        /// <summary>
        /// The staging-subfolder prefix paired with a connector working file's marker, or null when the
        /// name carries no marker.
        /// </summary>
        public static string StagePrefixFor(string workingDisplayName)
        {
            string marker = TryGetMarker(workingDisplayName);
            if (marker == null)
            {
                return null;
            }

            if (string.Equals(marker, ImageNet5Marker, StringComparison.OrdinalIgnoreCase))
            {
                return ImageNet5StagePrefix;
            }

            if (string.Equals(marker, EyeSuiteMarker, StringComparison.OrdinalIgnoreCase))
            {
                return EyeSuiteStagePrefix;
            }

            if (string.Equals(marker, KeratographMarker, StringComparison.OrdinalIgnoreCase))
            {
                return KeratographStagePrefix;
            }

            if (string.Equals(marker, CellChekMarker, StringComparison.OrdinalIgnoreCase))
            {
                return CellChekStagePrefix;
            }

            return OptosLocalStagePrefix;
        }

        /// <summary>
        /// True when <paramref name="marker"/> appears as the last ownership segment in
        /// <paramref name="workingDisplayName"/>, allowing a trailing " (n)" uniquifier.
        /// Matching is case-insensitive, while a marker that merely occurs mid-name does not qualify.
        /// </summary>
        public static bool HasMarker(string workingDisplayName, string marker)
        {
            if (string.IsNullOrWhiteSpace(workingDisplayName) || string.IsNullOrEmpty(marker))
            {
                return false;
            }

            int markerIndex = workingDisplayName.LastIndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (markerIndex <= 0)
            {
                return false;
            }

            string suffix = workingDisplayName.Substring(markerIndex + marker.Length);
            if (suffix.Length == 0)
            {
                return true;
            }

            if (suffix.Length < 4
                || !suffix.StartsWith(" (", StringComparison.Ordinal)
                || suffix[suffix.Length - 1] != ')')
            {
                return false;
            }

            for (int i = 2; i < suffix.Length - 1; i++)
            {
                if (suffix[i] < '0' || suffix[i] > '9')
                {
                    return false;
                }
            }

            return true;
        }

        private static bool TryFindPreResolvedIdentity(string workingDisplayName, out PreResolvedIdentityEntry entry)
        {
            return sPreResolvedIdentities.TryGetValue(workingDisplayName, out entry);
        }

        private static bool EntryMatchesCurrentScope(PreResolvedIdentityEntry entry)
        {
            LORVIDEX.Core.Queueing.LocalQueueOwnershipStamp current;
            return StorageMgr.Instance.TrySnapshotCurrentLocalQueueOwnership(out current)
                && current.TenantId == entry.TenantId
                && current.LocationId == entry.LocationId;
        }

        private static void EvictExpiredPreResolvedIdentities(DateTimeOffset nowUtc)
        {
            DateTimeOffset cutoff = nowUtc - PreResolvedIdentityLifetime;
            foreach (string key in sPreResolvedIdentities
                .Where(pair => pair.Value.RegisteredAtUtc < cutoff)
                .Select(pair => pair.Key)
                .ToList())
            {
                sPreResolvedIdentities.Remove(key);
            }
        }

        private static void RemovePreResolvedIdentityEntry(PreResolvedIdentityEntry entry)
        {
            foreach (string key in sPreResolvedIdentities
                .Where(pair => object.ReferenceEquals(pair.Value, entry))
                .Select(pair => pair.Key)
                .ToList())
            {
                sPreResolvedIdentities.Remove(key);
            }
        }
    }
}
