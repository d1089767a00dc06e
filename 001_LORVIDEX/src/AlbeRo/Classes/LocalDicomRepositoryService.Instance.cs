using System;
using System.Threading.Tasks;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The local DICOM repository: the one instance, and the two entry points the receiver calls for each C-STORE
    /// (preflight of the incoming copy, then its registration in the local index).
    /// </summary>
    internal sealed partial class LocalDicomRepositoryService
    {
        private static readonly LORVIDEX.Core.Ingest.DicomIdentityCache sCloudImageIdentityCache = new LORVIDEX.Core.Ingest.DicomIdentityCache();
        /// <summary>The index-folder journal of internal instance ids whose shared-SOP siblings still await recovery.</summary>
        private const string SharedSopRecoveryJournalName = "shared-sop-recovery.journal";
        private static readonly System.Threading.SemaphoreSlim sSharedSopRecoveryGate = new System.Threading.SemaphoreSlim(1, 1);
        private static readonly Lazy<LocalDicomRepositoryService> sInstance = new Lazy<LocalDicomRepositoryService>(() => new LocalDicomRepositoryService());

        public static LocalDicomRepositoryService Instance => sInstance.Value;

        private LocalDicomRepositoryService()
        {
        }

        private static string NormalizeText(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>True while the shared-SOP sibling recovery runs (eviction waits for it).</summary>
        internal static bool IsSharedSopRecoveryRunning => sSharedSopRecoveryGate.CurrentCount == 0;

        /// <summary>The internal instance ids the shared-SOP recovery journal still holds (eviction keeps their files).</summary>
        internal static Task<System.Collections.Generic.HashSet<string>> ReadSharedSopRecoveryJournalIdsAsync()
        {
            return LoadSharedSopRecoveryLookupAsync();
        }

        /// <summary>What the cloud answered about app images' DICOM identity (SOP UIDs, and images it cannot read).</summary>
        internal static LORVIDEX.Core.Ingest.DicomIdentityCache CloudImageIdentityCache => sCloudImageIdentityCache;

        internal static void RememberCloudIdentity(Guid imageId, LORVIDEX.Core.Ingest.CachedDicomIdentity identity, string source)
        {
            if (imageId != Guid.Empty && identity != null)
            {
                sCloudImageIdentityCache.RememberIdentity(imageId, identity);
            }
        }

        /// <summary>Keeps a full cloud identity answer (study, series, SOP, class) for the image.</summary>
        internal static void RememberCloudIdentityAnswer(Guid imageId, DicomImageIdentity identity, string source)
        {
            if (identity == null || string.IsNullOrWhiteSpace(identity.SopInstanceUid))
            {
                return;
            }

            RememberCloudIdentity(imageId, new LORVIDEX.Core.Ingest.CachedDicomIdentity(
                identity.StudyInstanceUid, identity.SeriesInstanceUid, identity.SopInstanceUid, identity.SopClassUid, identity.Rows, identity.Columns, true), source);
        }

        /// <summary>The cached full identity of an image; with <paramref name="allowNegative"/>, an empty one for an image known to be unreadable.</summary>
        internal static DicomImageIdentity TryGetCachedCloudIdentity(Guid imageId, bool allowNegative)
        {
            if (sCloudImageIdentityCache.TryGetIdentity(imageId, out var cached) && cached != null && cached.IsFullAnswer)
            {
                return new DicomImageIdentity
                {
                    StudyInstanceUid = cached.StudyInstanceUid,
                    SeriesInstanceUid = cached.SeriesInstanceUid,
                    SopInstanceUid = cached.SopInstanceUid,
                    SopClassUid = cached.SopClassUid,
                    Rows = cached.Rows,
                    Columns = cached.Columns
                };
            }

            return allowNegative && sCloudImageIdentityCache.IsKnownUnavailable(imageId, out _) ? new DicomImageIdentity() : null;
        }

        /// <summary>Remembers that the cloud could not give an image's identity, so the next checks skip it for a while.</summary>
        internal static void RememberCloudIdentityUnavailable(Guid imageId, int httpStatus, string reason, string source, string consequence)
        {
            if (imageId == Guid.Empty)
            {
                return;
            }

            sCloudImageIdentityCache.RememberUnavailable(imageId, httpStatus, out TimeSpan retryAfter);
            _ = App.AppendSupportDiagnosticAsync(
                "LocalDicomRepository",
                "stage=cloud-identity-unavailable imageId=" + imageId.ToString("D") + " httpStatus=" + httpStatus.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " reason=" + (reason ?? "(none)") + " source=" + (source ?? "(none)") + " consequence=" + (consequence ?? "(none)")
                + " retryAfterMinutes=" + ((int)retryAfter.TotalMinutes).ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// What kind of cloud HD URL an image carries: "missing", "local-path", "non-http", "query-token-canonicalizable"
        /// (an http URL with a signed query token, whose durable form is the URL without it) or "durable-http".
        /// </summary>
        internal static string DescribeCloudHdUrlDiagnosticState(string url)
        {
            string text = NormalizeText(url);
            if (text == null) return "missing";
            if (!Uri.TryCreate(text, UriKind.Absolute, out Uri uri)) return "non-http";
            if (uri.IsFile || uri.IsUnc) return "local-path";
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return "non-http";
            string query = uri.Query ?? string.Empty;
            return query.IndexOf("sig=", StringComparison.OrdinalIgnoreCase) >= 0 || query.IndexOf("token=", StringComparison.OrdinalIgnoreCase) >= 0
                ? "query-token-canonicalizable"
                : "durable-http";
        }

        /// <summary>The record's retained file when it is still on disk, else null.</summary>
        internal static string LocalCopyPathOrNull(LocalDicomIndexRecord record)
        {
            string path = NormalizeText(record?.FilePath);
            return path != null && System.IO.File.Exists(path) ? path : null;
        }

        /// <summary>Preflight outcomes that mean the object is already saved, so the incoming copy is not imported again.</summary>
        internal static bool IsAlreadySavedPreflightOutcome(string outcome)
        {
            switch (outcome)
            {
                case "retained-duplicate-skipped":
                case "dradeza-duplicate-skipped":
                case "dradeza-duplicate-retained-link-failed":
                case "retained-saved-without-local-copy":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Preflight of an incoming cached DICOM file. The exam-handling assignment is settled first (the working drain
        /// relies on it); when the caller allows the incoming file to be moved, an evicted saved instance gets its local
        /// copy back from it (so a storage commitment of it can be answered).
        /// </summary>
        public Task<LocalDicomRepositoryReceivePreflightResult> TryEvaluateIncomingCachedDicomAsync(
            StorageFile cachedDicomFile,
            string sourceWorkingName,
            string sourceKind,
            bool allowFileMoveDuringRegistration = false,
            Action ensureExamHandlingAssignment = null)
        {
            ensureExamHandlingAssignment?.Invoke();
            return PreflightReceivedCachedDicomFileAsync(
                cachedDicomFile,
                sourceWorkingName,
                sourceKind,
                () => allowFileMoveDuringRegistration);
        }

        /// <summary>Registers a cached DICOM file in the local repository (moved into the store, indexed).</summary>
        internal Task<LocalDicomRepositoryRegistrationResult> TryRegisterCachedDicomDetailedAsync(
            StorageFile cachedDicomFile,
            string sourceWorkingName,
            Guid fallbackRecordId,
            string importRoute,
            LocalDicomIndexRecord precomputedIncomingRecord = null)
        {
            return MoveCachedDicomIntoRepositoryAsync(cachedDicomFile, sourceWorkingName, fallbackRecordId, importRoute, precomputedIncomingRecord);
        }
    }
}
