using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using AlbeRo.Entities;
using LORVIDEX.Core.Garvilia;
using LORVIDEX.Core.ImageNet5;
using LORVIDEX.Core.OptosAdvance;
using LORVIDEX.Core.Reconciliation;

namespace AlbeRo.Classes
{
    // The cloud answers of the Optos Advance connector as its browse rows and the person checks read them.
    public sealed partial class OptosAdvanceConnectorService
    {
        /// <summary>How many pictures of one eye a visit normally holds; more nearby photos than this are not taken as held.</summary>
        private const int PicturesPerEyePerStudy = 4;

        // Answers that could not be read completely, by key: asked again rather than served from the cache.
        private readonly HashSet<string> mIncompleteKeys = new HashSet<string>(StringComparer.Ordinal);

        // Per study UID: the photo count last shown and whether the day's folder-scan answer was written.
        private readonly Dictionary<string, int> mStudyPhotoCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> mDailyFolderScan = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private sealed partial class CloudPatientFacts
        {
            private bool? mHasPhotos;
            private bool mHasPhotosSet;
            private int? mPhotoCount;
            private bool mPhotoCountSet;
            private bool? mPatientIdConflict;

            /// <summary>A placeholder answer for a row with no cloud key: nothing known.</summary>
            internal static CloudPatientFacts UnknownSnapshot
            {
                get { return new CloudPatientFacts { Status = OptosAdvanceCloudPresence.Unknown, Snapshot = true, FetchedUtc = DateTimeOffset.UtcNow }; }
            }

            /// <summary>Served from a shared snapshot rather than a fresh read.</summary>
            internal bool Snapshot { get; set; }

            internal bool HasContactInfo { get; set; }

            internal bool SharedMrn { get; set; }

            internal string ConflictingMrn { get; set; }

            internal IReadOnlyCollection<string> ProcedureCodes { get; set; }

            internal bool? ProceduresVerified { get; set; }

            internal bool? ScopeUnread { get; set; }

            internal IReadOnlyList<Guid> ConflictingPatientReferences { get; set; }

            internal string OwnershipScope { get; set; }

            internal int? UncountedOwned { get; set; }

            internal IReadOnlyList<Guid> ProcedureIds { get; set; }

            /// <summary>The cloud could not be asked, so nothing it said can be relied on.</summary>
            internal bool Incomplete
            {
                get { return Status == OptosAdvanceCloudPresence.Unknown || Status == OptosAdvanceCloudPresence.Failed; }
            }

            /// <summary>A definite answer: the patient was found, or the cloud said it has none.</summary>
            internal bool TrustedAnswer
            {
                get { return Status == OptosAdvanceCloudPresence.Present || Status == OptosAdvanceCloudPresence.PatientNotFound || Status == OptosAdvanceCloudPresence.Absent; }
            }

            /// <summary>More than one cloud patient answers to the clinic ID.</summary>
            internal bool PatientIdConflict
            {
                get { return mPatientIdConflict ?? Status == OptosAdvanceCloudPresence.PatientAmbiguous; }
                set { mPatientIdConflict = value; }
            }

            /// <summary>Whether the cloud holds photos of the patient; null while that is not known.</summary>
            internal bool? HasPhotos
            {
                get
                {
                    if (mHasPhotosSet) return mHasPhotos;
                    if (Status == OptosAdvanceCloudPresence.Present) return Facts != null && Facts.Count > 0;
                    if (Status == OptosAdvanceCloudPresence.PatientNotFound || Status == OptosAdvanceCloudPresence.Absent) return false;
                    return null;
                }
                set
                {
                    mHasPhotos = value;
                    mHasPhotosSet = true;
                }
            }

            /// <summary>The photos the cloud holds of the patient; null while not known.</summary>
            internal int? PhotoCount
            {
                get
                {
                    if (mPhotoCountSet) return mPhotoCount;
                    if (Status == OptosAdvanceCloudPresence.Present) return Facts == null ? 0 : Facts.Count;
                    if (Status == OptosAdvanceCloudPresence.PatientNotFound || Status == OptosAdvanceCloudPresence.Absent) return 0;
                    return null;
                }
            }

            /// <summary>The same answer with the photo count replaced.</summary>
            internal CloudPatientFacts WithPhotoCount(int? count)
            {
                CloudPatientFacts copy = Copy();
                copy.mPhotoCount = count;
                copy.mPhotoCountSet = true;
                return copy;
            }

            /// <summary>The same answer without the per-eye backfill facts (date-only facts cannot tell an eye's visit).</summary>
            internal CloudPatientFacts WithoutEyeBackfill()
            {
                CloudPatientFacts copy = Copy();
                copy.Facts = (Facts ?? new List<CloudImageFact>()).Where(fact => fact != null && !fact.IsDateOnly).ToList();
                return copy;
            }

            private CloudPatientFacts Copy()
            {
                var copy = (CloudPatientFacts)MemberwiseClone();
                copy.Facts = new List<CloudImageFact>(Facts ?? new List<CloudImageFact>());
                return copy;
            }
        }

        private sealed partial class CloudPatientSample
        {
            internal DateTime? CapturedLocal;
            internal string Eye;
            internal string DeviceName;

            /// <summary>A CellChek-style photo check by the patient's name, birth date and Optos code.</summary>
            internal static CloudPatientSample Cellchek(string familyName, string givenName, string optosCode, DateTime? dateOfBirth, DateTime capturedLocal, string eye)
            {
                return new CloudPatientSample { FamilyName = familyName, GivenName = givenName, PatientId = optosCode, DateOfBirth = dateOfBirth, CapturedLocal = capturedLocal, Eye = eye };
            }

            /// <summary>A check for a picture of a named device.</summary>
            internal static CloudPatientSample Device(string familyName, string givenName, DateTime? dateOfBirth, DateTime capturedLocal, string eye, string deviceName)
            {
                return new CloudPatientSample { FamilyName = familyName, GivenName = givenName, DateOfBirth = dateOfBirth, CapturedLocal = capturedLocal, Eye = eye, DeviceName = deviceName };
            }

            /// <summary>A check for the person alone.</summary>
            internal static CloudPatientSample Person(string familyName, string givenName, DateTime? dateOfBirth)
            {
                return new CloudPatientSample { FamilyName = familyName, GivenName = givenName, DateOfBirth = dateOfBirth };
            }
        }

        /// <summary>The cloud answers already read, shared between the browse rows of one person.</summary>
        private static class SharedPresenceSnapshot
        {
            /// <summary>Whether the cached answer for the key is a patient conflict; the cached answer comes out in <paramref name="facts"/>.</summary>
            internal static bool SnapshotStatus(string key, bool patientIdIsClinicMrn, out CloudPatientFacts facts)
            {
                facts = null;
                string cacheKey = CloudCacheKey(key, patientIdIsClinicMrn);
                if (cacheKey == null)
                    return false;
                OptosAdvanceConnectorService service = Instance;
                lock (service.mCloudCache)
                {
                    if (service.mCloudCache.TryGetValue(cacheKey, out CloudPatientFacts cached) && cached != null
                        && DateTimeOffset.UtcNow - cached.FetchedUtc < CloudCacheTtl)
                        facts = cached;
                }
                return facts != null && facts.PatientIdConflict;
            }

            /// <summary>A short, stable name of the key for logs and the incomplete list (the key itself carries a name).</summary>
            internal static string Fingerprint(string key, bool patientIdIsClinicMrn)
            {
                string cacheKey = CloudCacheKey(key, patientIdIsClinicMrn) ?? string.Empty;
                return "fp:" + OptosAdvanceCloudSkips.PseudoHashFor(cacheKey).Substring(0, 16);
            }

            /// <summary>The decision a cached conflict was parked with, when there is one.</summary>
            internal static bool TryDecisionFingerprint(string key, bool patientIdIsClinicMrn, out string decision)
            {
                decision = null;
                CloudPatientFacts facts;
                if (!SnapshotStatus(key, patientIdIsClinicMrn, out facts) || facts == null)
                    return false;
                decision = "conflict:" + Fingerprint(key, patientIdIsClinicMrn) + ":records=" + facts.RecordCount.ToString(CultureInfo.InvariantCulture);
                return true;
            }
        }

        /// <summary>The name key of a person, as the cloud cache keeps it.</summary>
        private static class MatcherCache
        {
            internal static string NameKey(string familyName, string firstName, DateTime? dateOfBirth)
            {
                if (string.IsNullOrWhiteSpace(familyName) || string.IsNullOrWhiteSpace(firstName))
                    return null;
                return ("name:" + familyName.Trim() + "|" + firstName.Trim() + "|"
                    + (dateOfBirth.HasValue ? dateOfBirth.Value.ToString("yyyyMMdd", CultureInfo.InvariantCulture) : string.Empty)).ToUpperInvariant();
            }
        }

        /// <summary>Whether a row's study count changed since it was last shown.</summary>
        private enum StageADecision
        {
            Kept,
            RefreshedResult
        }

        private static class StageA
        {
            internal static StageADecision For(bool studyCountChanged)
            {
                return studyCountChanged ? StageADecision.RefreshedResult : StageADecision.Kept;
            }
        }

        /// <summary>The debug trail of the browse rows' cloud batches.</summary>
        private static class PhotoBatchAudit
        {
            internal static void ClearFinalizeRetryState(OptosAdvanceVisitBrowseRow row)
            {
                if (row != null)
                    row.PostFireGraceUntil = null;
                Write("finalize-cleared", row);
            }

            internal static void ClearStudySamples(OptosAdvanceVisitBrowseRow row)
            {
                if (row != null)
                    row.CloudMatchedPhotos = 0;
                Write("study-samples-cleared", row);
            }

            internal static void PublishLog(OptosAdvanceVisitBrowseRow row)
            {
                Write("published presence=" + (row == null ? string.Empty : row.CloudPresence.ToString()), row);
            }

            internal static void RecordShortfall(OptosAdvanceIndexRow row)
            {
                Debug.WriteLine("OptosAdvancePhotoBatch shortfall id=" + (row == null ? "-" : row.Id.ToString(CultureInfo.InvariantCulture))
                    + " study=" + (row == null ? string.Empty : row.StudyInstanceUid));
            }

            private static void Write(string what, OptosAdvanceVisitBrowseRow row)
            {
                Debug.WriteLine("OptosAdvancePhotoBatch " + what + " study=" + (row == null ? string.Empty : row.Visit.StudyInstanceUid));
            }
        }

        /// <summary>Whether the clinic ID given and the cloud patient's ID are the same after normalising.</summary>
        private static bool ShareMrn(string mrn, Patient patient)
        {
            string wanted = PatientIdentityRules.NormalizeEmrId(mrn, false);
            return patient != null && wanted != null && string.Equals(wanted, PatientIdentityRules.NormalizeEmrId(patient.EMRId, false), StringComparison.Ordinal);
        }

        /// <summary>The first word of a given name (middle names are not matched on).</summary>
        private static string FirstNameOf(string givenName)
        {
            string trimmed = (givenName ?? string.Empty).Trim();
            int space = trimmed.IndexOf(' ');
            return space < 0 ? trimmed : trimmed.Substring(0, space);
        }

        private static void PublishBrowsePresence(OptosAdvanceVisitBrowseRow row, IProgress<OptosAdvanceVisitBrowseRow> progress)
        {
            if (row != null && progress != null)
                progress.Report(row);
        }

        /// <summary>Notes a row's folder-scan answer for today, so a page shown again the same day reads the same.</summary>
        private void UpdateDailyFolderScanCache(OptosAdvanceVisitBrowseRow row)
        {
            if (row == null || string.IsNullOrEmpty(row.Visit.StudyInstanceUid))
                return;
            string answer = DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "|" + row.CloudPresence + "|"
                + row.LedgeredPhotos.ToString(CultureInfo.InvariantCulture);
            lock (mDailyFolderScan)
                mDailyFolderScan[row.Visit.StudyInstanceUid] = answer;
        }

        /// <summary>Keeps the row's study photo count; true when it differs from the count kept before.</summary>
        private bool UpdateStudyPhotoCountCache(OptosAdvanceVisitBrowseRow row)
        {
            if (row == null || string.IsNullOrEmpty(row.Visit.StudyInstanceUid))
                return false;
            lock (mStudyPhotoCounts)
            {
                bool changed = mStudyPhotoCounts.TryGetValue(row.Visit.StudyInstanceUid, out int kept) && kept != row.Visit.PhotoCount;
                mStudyPhotoCounts[row.Visit.StudyInstanceUid] = row.Visit.PhotoCount;
                return changed;
            }
        }

        /// <summary>Answers a row from this PC's own copies: every photo of the visit copied means it is in DradeZa.</summary>
        private bool TryFindActiveExportConfidence(OptosAdvanceVisitBrowseRow row)
        {
            if (row == null || !row.AllLedgered)
                return false;
            row.IsCopiedToCloud = true;
            row.CloudPresence = OptosAdvanceCloudPresence.Present;
            return true;
        }

        /// <summary>As <see cref="TryFindActiveExportConfidence"/>, once the ledger is loaded.</summary>
        private async Task<bool> TryFindExportConfidenceAsync(OptosAdvanceVisitBrowseRow row)
        {
            try
            {
                await EnsureLedgerLoadedAsync().ConfigureAwait(false);
            }
            catch
            {
                return false;
            }
            return TryFindActiveExportConfidence(row);
        }

        /// <summary>Remembers that the row's answer was incomplete, so it is asked again.</summary>
        private void RememberIncomplete(string fingerprint, OptosAdvanceVisitBrowseRow row)
        {
            if (string.IsNullOrEmpty(fingerprint))
                return;
            lock (mIncompleteKeys)
                mIncompleteKeys.Add(fingerprint);
            if (row != null)
                row.CloudPresenceChecked = false;
        }

        /// <summary>Remembers an incomplete answer and drops it from the cache.</summary>
        private void RememberIncomplete(string key, OptosAdvanceVisitBrowseRow row, CloudPatientFacts facts)
        {
            RememberIncomplete(key, row);
            lock (mCloudCache)
            {
                mCloudCache.Remove(CloudCacheKey(key, false));
                mCloudCache.Remove(CloudCacheKey(key, true));
            }
        }

        /// <summary>Records on the row how its automatic match was decided.</summary>
        private Task ResolveFolderDecisionFingerprintAsync(OptosAdvanceVisitBrowseRow row, string decision)
        {
            if (row != null)
                row.AuditAutoMatch = decision ?? "conflict:undecided";
            return Task.CompletedTask;
        }

        /// <summary>For rows not yet answered, whether this PC copied the visit (its ledger), from the index's files.</summary>
        private async Task FillIndexOnlyFileCopiesAsync(IReadOnlyList<OptosAdvanceVisitBrowseRow> rows)
        {
            await EnsureLedgerLoadedAsync().ConfigureAwait(false);
            foreach (OptosAdvanceVisitBrowseRow row in rows ?? new List<OptosAdvanceVisitBrowseRow>())
            {
                if (row == null || row.IsCopiedToCloud.HasValue)
                    continue;
                row.IsCopiedToCloud = row.AllLedgered ? true : row.LedgeredPhotos > 0 ? null : false;
            }
        }

        /// <summary>Marks rows whose photos this PC skipped because the cloud held them, once the uploads settled.</summary>
        private Task ApplyCopySkipsAsync(IReadOnlyList<OptosAdvanceVisitBrowseRow> rows, bool isBlindUploadSettled, System.Threading.CancellationToken cancel)
        {
            foreach (OptosAdvanceVisitBrowseRow row in rows ?? new List<OptosAdvanceVisitBrowseRow>())
            {
                if (cancel.IsCancellationRequested)
                    break;
                if (row == null || row.CloudSkippedPhotos <= 0)
                    continue;
                row.IsSkippedAsKnownCopy = isBlindUploadSettled;
                row.SkipReason = isBlindUploadSettled ? "already in DradeZa when copied" : "waiting for the cloud check";
            }
            return Task.CompletedTask;
        }
    }
}
