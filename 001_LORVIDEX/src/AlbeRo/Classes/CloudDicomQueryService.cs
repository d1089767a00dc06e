/*
 * Turns cloud patient and image metadata into study-level DICOM query results. QueryStudiesAsync
 * loads candidate patients, either by a server search or from recent activity. It hydrates and
 * filters each patient, then loads their images and derives a Study Instance UID per image: from
 * stored DICOM tags for DCM files, or from a virtual export identity otherwise. Images that share
 * a UID merge into one projection, which gathers SOP UIDs and retrieve flags. Two process-wide
 * static caches get filled along the way (study UID to patient IDs, and patient ID to the richest
 * patient record), and the GetRemembered methods read them back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AlbeRo.Entities;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Query adapter that maps cloud image metadata onto DICOM study-level query results.
    /// </summary>
    internal sealed class CloudDicomQueryService
    {
        /// <summary>
        /// Only the first 12 candidate patients are examined per query, and only the first 80
        /// images of each; anything beyond these caps is silently ignored.
        /// </summary>
        private const int MaxCandidatePatients = 12;
        private const int MaxCandidateImagesPerPatient = 80;
        /// <summary>
        /// Guards sStudyPatientCache; every read and write of that dictionary happens inside this
        /// lock.
        /// </summary>
        private static readonly object sStudyPatientCacheLock = new object();
        /// <summary>
        /// Maps a trimmed Study Instance UID, compared ignoring case, to every patient ID seen with
        /// it; entries are only added in this class, never removed.
        /// </summary>
        private static readonly Dictionary<string, HashSet<Guid>> sStudyPatientCache =
            new Dictionary<string, HashSet<Guid>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards sPatientContextCache for both lookups and replacements.
        /// </summary>
        private static readonly object sPatientContextCacheLock = new object();
        /// <summary>
        /// Holds the most complete Patient record seen per ID, as ranked by PatientMetadataScore;
        /// the stored object itself is handed out to callers.
        /// </summary>
        private static readonly Dictionary<Guid, Patient> sPatientContextCache = new Dictionary<Guid, Patient>();

        /// <summary>
        /// The default Lazy mode is thread-safe, so concurrent first callers still share one
        /// instance.
        /// </summary>
        private static readonly Lazy<CloudDicomQueryService> sInstance =
            new Lazy<CloudDicomQueryService>(() => new CloudDicomQueryService());

        public static CloudDicomQueryService Instance => sInstance.Value;

        private CloudDicomQueryService()
        {
        }

        /// <summary>
        /// Returns study-level cloud results suitable for the shared DICOM query contract.
        /// </summary>
        public async Task<IReadOnlyList<LocalDicomQueryResult>> QueryStudiesAsync(
            LocalDicomQueryCriteria criteria,
            ISet<string> excludedStudyInstanceUids,
            int maxResults)
        {
            // A null criteria, a non-positive limit or no signed-in mobile service user yields an
            // empty list without any network call.
            if (criteria == null || maxResults <= 0 || App.aMobileServiceUser == null)
                return Array.Empty<LocalDicomQueryResult>();

            var patients = await LoadCandidatePatientsAsync(criteria);
            // Keyed ignoring case, so UIDs differing only in letter case collapse into one study.
            var projections = new Dictionary<string, CloudStudyProjection>(StringComparer.OrdinalIgnoreCase);
            // Copied into a new case-insensitive set, so the caller's set is never modified and
            // its comparer does not matter.
            var excludedStudies = excludedStudyInstanceUids == null
                ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(excludedStudyInstanceUids, StringComparer.OrdinalIgnoreCase);

            foreach (var candidatePatient in patients.Take(MaxCandidatePatients))
            {
                // Hydration may return null; the null check comes after RememberPatientContext,
                // which ignores null itself.
                var patient = await DicomPatientMetadata.TryHydratePatientAsync(
                    candidatePatient,
                    "DicomQuery",
                    "cloud-discovery-patient-metadata-error").ConfigureAwait(false);
                // Remembered before the criteria check, so patients that fail to match are still
                // cached for later context lookups.
                RememberPatientContext(patient);
                if (patient == null || patient.Id == Guid.Empty || !MatchesPatient(criteria, patient))
                    continue;

                ObservableCollection<Img> images;
                try
                {
                    images = await ApiService.Instance.LoadPatientImageActivityAsync(patient.Id);
                }
                catch (Exception ex)
                {
                    // A failure loading one patient's images is logged and that patient skipped;
                    // the other patients are still processed.
                    await App.AppendSupportDiagnosticAsync(
                        "DicomQuery",
                        $"stage=cloud-discovery-patient-images-error patientId={patient.Id} detail=image-metadata-exception",
                        ex);
                    continue;
                }

                // A null image collection is treated as empty.
                foreach (var image in (images ?? Enumerable.Empty<Img>()).Take(MaxCandidateImagesPerPatient))
                {
                    // Hidden, dirty or id-less images are dropped first, then the date and
                    // modality filters apply to each image.
                    if (!IsCandidateCloudImage(image) ||
                        !MatchesStudyDate(criteria.StudyDate, BuildStudyDate(image)) ||
                        !MatchesCloudModality(criteria.Modality, image.ModalityName))
                        continue;

                    // Per-image findings, all false or null by default; only the branch taken
                    // below sets them, and they are OR'd into the study projection afterwards.
                    string studyInstanceUid = null;
                    string sopInstanceUid = null;
                    bool hasOriginal = false;
                    bool hasGeneratedCandidate = false;
                    bool hasVirtualGenerated = false;
                    bool hasVirtualEncapsulatedPdf = false;
                    bool hasVirtualPdfDeferred = false;
                    // Real DICOM files take their UIDs from stored tags; a generated wrap
                    // candidate also needs a SOP UID plus a downloadable raster or DICOM source.
                    if (string.Equals(image.FileType, "DCM", StringComparison.OrdinalIgnoreCase))
                    {
                        var identity = await TryLoadDicomIdentityAsync(image.Id);
                        studyInstanceUid = NormalizeText(identity?.StudyInstanceUid);
                        sopInstanceUid = NormalizeText(identity?.SopInstanceUid);
                        hasOriginal = HasDownloadableDicomOriginal(image);
                        hasGeneratedCandidate = !string.IsNullOrWhiteSpace(sopInstanceUid) &&
                            IsPotentialGeneratedDicomWrapCandidate(image);
                    }
                    else
                    {
                        // Non-DICOM files get a synthetic identity that falls into one of four
                        // outcomes: generated bitmap, encapsulated PDF, deferred PDF or
                        // unsupported.
                        var virtualIdentity = VirtualDicomExportIdentityService.Instance.Resolve(patient, image);
                        if (virtualIdentity.IsGeneratedBitmapCandidate)
                        {
                            // A bitmap with no downloadable pixel source is dropped entirely,
                            // unlike a PDF without a source, which is kept and flagged as
                            // deferred.
                            if (!IsPotentialGeneratedDicomWrapCandidate(image))
                            {
                                await AppendVirtualIdentityDiagnosticAsync(
                                    "virtual-generated-deferred",
                                    image,
                                    virtualIdentity,
                                    "detail=no-downloadable-pixel-source");
                                continue;
                            }

                            studyInstanceUid = virtualIdentity.StudyInstanceUid;
                            sopInstanceUid = virtualIdentity.SopInstanceUid;
                            hasVirtualGenerated = true;
                            await AppendVirtualIdentityDiagnosticAsync(
                                "virtual-generated-candidate",
                                image,
                                virtualIdentity,
                                "detail=stable-native-bitmap-identity");
                        }
                        else if (virtualIdentity.IsEncapsulatedPdfCandidate)
                        {
                            studyInstanceUid = virtualIdentity.StudyInstanceUid;
                            sopInstanceUid = virtualIdentity.SopInstanceUid;
                            // The PDF still contributes its UIDs to the study; only the retrieve
                            // flag differs depending on whether an HD URL is downloadable.
                            if (!IsPotentialEncapsulatedPdfCandidate(image))
                            {
                                hasVirtualPdfDeferred = true;
                                await AppendVirtualIdentityDiagnosticAsync(
                                    "virtual-pdf-deferred",
                                    image,
                                    virtualIdentity,
                                    "detail=no-downloadable-pdf-source");
                            }
                            else
                            {
                                hasVirtualEncapsulatedPdf = true;
                                await AppendVirtualIdentityDiagnosticAsync(
                                    "virtual-encapsulated-pdf-candidate",
                                    image,
                                    virtualIdentity,
                                    "detail=stable-native-pdf-identity");
                            }
                        }
                        else if (virtualIdentity.IsPdfDeferred)
                        {
                            studyInstanceUid = virtualIdentity.StudyInstanceUid;
                            sopInstanceUid = virtualIdentity.SopInstanceUid;
                            hasVirtualPdfDeferred = true;
                            await AppendVirtualIdentityDiagnosticAsync(
                                "virtual-pdf-deferred",
                                image,
                                virtualIdentity,
                                "detail=encapsulated-pdf-storage-not-implemented");
                        }
                        else
                        {
                            // Unsupported files are logged with their reason, or "not-eligible",
                            // and contribute nothing.
                            await AppendVirtualIdentityDiagnosticAsync(
                                "virtual-native-unsupported",
                                image,
                                virtualIdentity,
                                $"detail={NormalizeText(virtualIdentity.UnsupportedReason) ?? "not-eligible"}");
                            continue;
                        }
                    }

                    // An image without a Study Instance UID (for example after a failed tag
                    // lookup) is skipped, as is an excluded study or one failing the UID pattern.
                    if (string.IsNullOrWhiteSpace(studyInstanceUid) ||
                        excludedStudies.Contains(studyInstanceUid) ||
                        !MatchesDicomPattern(studyInstanceUid, criteria.StudyInstanceUid))
                        continue;

                    // The study-to-patient link is cached even if this study is later trimmed by
                    // maxResults.
                    RememberCloudStudyPatient(studyInstanceUid, patient.Id);

                    // The first matching image of a study fixes its patient ID, name and initial
                    // study date.
                    if (!projections.TryGetValue(studyInstanceUid, out var projection))
                    {
                        projection = new CloudStudyProjection
                        {
                            StudyInstanceUid = studyInstanceUid,
                            PatientId = BuildPatientId(patient),
                            PatientName = BuildDicomPersonName(patient),
                            StudyDate = BuildStudyDate(image)
                        };
                        projections[studyInstanceUid] = projection;
                    }

                    // Flags only ever turn on, so a study carries every capability found in any of
                    // its images.
                    if (!string.IsNullOrWhiteSpace(sopInstanceUid))
                        projection.SopInstanceUids.Add(sopInstanceUid);
                    if (hasOriginal)
                        projection.HasDownloadableDicomOriginal = true;
                    if (hasGeneratedCandidate)
                        projection.HasGeneratedDicomWrapCandidate = true;
                    if (hasVirtualGenerated)
                        projection.HasVirtualGeneratedCandidate = true;
                    if (hasVirtualEncapsulatedPdf)
                        projection.HasVirtualEncapsulatedPdfCandidate = true;
                    if (hasVirtualPdfDeferred)
                        projection.HasVirtualPdfDeferred = true;
                    // Backfills the date when the first image of the study had none.
                    if (string.IsNullOrWhiteSpace(projection.StudyDate))
                        projection.StudyDate = BuildStudyDate(image);

                    // Stops early only when no Study Instance UID filter was given; later images
                    // of studies already collected are then not merged, so their instance counts
                    // can be partial.
                    if (projections.Count >= maxResults && string.IsNullOrWhiteSpace(criteria.StudyInstanceUid))
                        break;
                }

                if (projections.Count >= maxResults && string.IsNullOrWhiteSpace(criteria.StudyInstanceUid))
                    break;
            }

            // Dates are yyyyMMdd strings, so ordinal order is chronological; studies without a
            // date sort first. Take trims the excess that can build up when a UID filter disabled
            // the early stop.
            return projections
                .Values
                .OrderBy(study => study.StudyDate ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ThenBy(study => study.StudyInstanceUid ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .Take(maxResults)
                .Select(study => new LocalDicomQueryResult
                {
                    Level = LocalDicomQueryLevel.Study,
                    PatientId = study.PatientId,
                    PatientName = study.PatientName,
                    StudyInstanceUid = study.StudyInstanceUid,
                    StudyDate = study.StudyDate,
                    ResultSource = "unified-cloud",
                    RetrieveAvailability = BuildRetrieveAvailability(study),
                    MatchingInstanceCount = study.SopInstanceUids.Count > 0
                        ? study.SopInstanceUids.Count
                        : null
                })
                .ToList();
        }

        /// <summary>
        /// Returns a copied list built under the lock, so callers can enumerate it while other
        /// threads add entries.
        /// </summary>
        internal IReadOnlyList<Guid> GetRememberedPatientIdsForStudy(string studyInstanceUid)
        {
            // Trimmed to match how keys are stored by RememberCloudStudyPatient.
            var normalizedStudyInstanceUid = NormalizeText(studyInstanceUid);
            if (string.IsNullOrWhiteSpace(normalizedStudyInstanceUid))
                return Array.Empty<Guid>();

            lock (sStudyPatientCacheLock)
            {
                if (!sStudyPatientCache.TryGetValue(normalizedStudyInstanceUid, out var patientIds))
                    return Array.Empty<Guid>();

                return patientIds.Where(patientId => patientId != Guid.Empty).ToList();
            }
        }

        /// <summary>
        /// Returns null for an empty ID or an unknown patient.
        /// </summary>
        internal Patient GetRememberedPatientContext(Guid patientId)
        {
            if (patientId == Guid.Empty)
                return null;

            lock (sPatientContextCacheLock)
            {
                return sPatientContextCache.TryGetValue(patientId, out var patient) ? patient : null;
            }
        }

        /// <summary>
        /// A record replaces the cached one only when its score is strictly higher; ties keep the
        /// existing entry. Example: a cached record with first and last name scores 2; a new one
        /// that adds an EMR ID and a date of birth scores 4 and replaces it.
        /// </summary>
        internal void RememberPatientContext(Patient patient)
        {
            if (patient == null || patient.Id == Guid.Empty)
                return;

            lock (sPatientContextCacheLock)
            {
                if (!sPatientContextCache.TryGetValue(patient.Id, out var existing) ||
                    PatientMetadataScore(patient) > PatientMetadataScore(existing))
                {
                    sPatientContextCache[patient.Id] = patient;
                }
            }
        }

        /// <summary>
        /// Scores from 0 to 5, one point each for EMR ID, last name, first name, non-zero DOB and a
        /// gender value.
        /// </summary>
        private static int PatientMetadataScore(Patient patient)
        {
            if (patient == null)
                return 0;

            var score = 0;
            if (!string.IsNullOrWhiteSpace(patient.EMRId))
                score++;
            if (!string.IsNullOrWhiteSpace(patient.Lastname))
                score++;
            if (!string.IsNullOrWhiteSpace(patient.Firstname))
                score++;
            if (patient.DOB != 0)
                score++;
            if (patient.Gender.HasValue)
                score++;
            return score;
        }

        /// <summary>
        /// Empty UIDs and empty patient IDs are ignored, so the cache never holds them; the HashSet
        /// drops duplicate patient IDs.
        /// </summary>
        private static void RememberCloudStudyPatient(string studyInstanceUid, Guid patientId)
        {
            var normalizedStudyInstanceUid = NormalizeText(studyInstanceUid);
            if (string.IsNullOrWhiteSpace(normalizedStudyInstanceUid) || patientId == Guid.Empty)
                return;

            lock (sStudyPatientCacheLock)
            {
                if (!sStudyPatientCache.TryGetValue(normalizedStudyInstanceUid, out var patientIds))
                {
                    patientIds = new HashSet<Guid>();
                    sStudyPatientCache[normalizedStudyInstanceUid] = patientIds;
                }

                patientIds.Add(patientId);
            }
        }

        /// <summary>
        /// With a patient ID or name, a server search is used; otherwise recent activity serves as
        /// the candidate pool. An identifier containing wildcards is not sent to the server, and
        /// the name is sent only as wildcard-stripped parts. Precise pattern matching happens
        /// afterwards in MatchesPatient. Any failure is logged and gives an empty list.
        /// </summary>
        private static async Task<IReadOnlyList<Patient>> LoadCandidatePatientsAsync(LocalDicomQueryCriteria criteria)
        {
            var identifier = NormalizeText(criteria.PatientId);
            var patientName = NormalizeText(criteria.PatientName);

            // A name of only wildcards such as "*" still takes this path, but ParsePatientName
            // then yields no name parts.
            if (!string.IsNullOrWhiteSpace(identifier) || !string.IsNullOrWhiteSpace(patientName))
            {
                var nameParts = ParsePatientName(patientName);
                try
                {
                    var results = await ApiService.Instance.LoadPatientsFromQueryAsync(
                        nameParts.FirstName,
                        nameParts.LastName,
                        ContainsWildcard(identifier) ? null : identifier,
                        App.aLocationId);
                    return (results ?? Enumerable.Empty<Patient>()).ToList();
                }
                catch (Exception ex)
                {
                    await App.AppendSupportDiagnosticAsync(
                        "DicomQuery",
                        "stage=cloud-discovery-patient-search-error detail=patient-search-exception",
                        ex);
                    return Array.Empty<Patient>();
                }
            }

            try
            {
                // Recent activity can list a patient several times; grouping by ID keeps only the
                // first occurrence.
                var recent = await ApiService.Instance.LoadRecentActivity();
                return (recent ?? Enumerable.Empty<Patient>())
                    .GroupBy(patient => patient.Id)
                    .Select(group => group.First())
                    .ToList();
            }
            catch (Exception ex)
            {
                await App.AppendSupportDiagnosticAsync(
                    "DicomQuery",
                    "stage=cloud-discovery-recent-error detail=recent-patient-exception",
                    ex);
                return Array.Empty<Patient>();
            }
        }

        /// <summary>
        /// An empty image ID returns an empty identity without any lookup. Otherwise the local
        /// cache is consulted (negative answers not accepted), then the server. Its answer is
        /// recorded for reuse. A server failure gives an empty identity, which makes the caller
        /// skip the image.
        /// </summary>
        private static async Task<DicomImageIdentity> TryLoadDicomIdentityAsync(Guid imageId)
        {
            if (imageId == Guid.Empty)
                return new DicomImageIdentity();

            var cached = LocalDicomRepositoryService.TryGetCachedCloudIdentity(imageId, allowNegative: false);
            if (cached != null)
                return cached;

            try
            {
                var identity = await ApiService.Instance.GetDicomImageIdentityAsync(imageId);
                LocalDicomRepositoryService.RememberCloudIdentityAnswer(imageId, identity, "DicomQuery");
                return identity ?? new DicomImageIdentity();
            }
            catch (Exception ex)
            {
                await App.AppendSupportDiagnosticAsync(
                    "DicomQuery",
                    $"stage=cloud-discovery-dicomtags-error imageId={imageId} detail=dicomtags-exception",
                    ex);
                return new DicomImageIdentity();
            }
        }

        /// <summary>
        /// Writes one key=value diagnostic line; missing values print as "(none)", and the
        /// identity's file type is preferred over the image's.
        /// </summary>
        private static async Task AppendVirtualIdentityDiagnosticAsync(
            string stage,
            Img image,
            VirtualDicomExportIdentity identity,
            string detail)
        {
            await App.AppendSupportDiagnosticAsync(
                "DicomQuery",
                $"stage={NormalizeText(stage) ?? "virtual-identity"} imageId={image?.Id ?? Guid.Empty} fileType={NormalizeText(identity?.FileType) ?? NormalizeText(image?.FileType) ?? "(none)"} studyInstanceUid={NormalizeText(identity?.StudyInstanceUid) ?? "(none)"} seriesInstanceUid={NormalizeText(identity?.SeriesInstanceUid) ?? "(none)"} sopInstanceUid={NormalizeText(identity?.SopInstanceUid) ?? "(none)"} sopClassUid={NormalizeText(identity?.SopClassUid) ?? "(none)"}" +
                (string.IsNullOrWhiteSpace(detail) ? string.Empty : $" {detail}"),
                null);
        }

        private static bool IsCandidateCloudImage(Img image)
        {
            return image != null &&
                image.Id != Guid.Empty &&
                !image.IsHidden &&
                !image.IsDirty;
        }

        /// <summary>
        /// Only DCM files whose HD URL is downloadable count as retrievable originals.
        /// </summary>
        private static bool HasDownloadableDicomOriginal(Img image)
        {
            if (!string.Equals(image?.FileType, "DCM", StringComparison.OrdinalIgnoreCase))
                return false;
            return IsDownloadableCloudUrl(image.HdImgUrl);
        }

        /// <summary>
        /// PDFs never qualify; DCM and the listed raster types qualify when either the HD or the
        /// regular image URL is downloadable.
        /// </summary>
        private static bool IsPotentialGeneratedDicomWrapCandidate(Img image)
        {
            if (image == null || image.Id == Guid.Empty)
                return false;

            var fileType = NormalizeText(image.FileType)?.ToUpperInvariant();
            if (string.Equals(fileType, "PDF", StringComparison.OrdinalIgnoreCase))
                return false;
            if (!IsSupportedGeneratedDicomPixelSource(fileType) && !string.Equals(fileType, "DCM", StringComparison.OrdinalIgnoreCase))
                return false;

            return IsDownloadableCloudUrl(image.HdImgUrl) || IsDownloadableCloudUrl(image.ImgUrl);
        }

        /// <summary>
        /// PDFs qualify only through their HD URL; the regular image URL is not considered.
        /// </summary>
        private static bool IsPotentialEncapsulatedPdfCandidate(Img image)
        {
            if (image == null || image.Id == Guid.Empty || !string.Equals(image.FileType, "PDF", StringComparison.OrdinalIgnoreCase))
                return false;

            return IsDownloadableCloudUrl(image.HdImgUrl);
        }

        private static bool IsSupportedGeneratedDicomPixelSource(string fileType)
        {
            return string.Equals(fileType, "JPG", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(fileType, "JPEG", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(fileType, "PNG", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(fileType, "BMP", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(fileType, "TIF", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(fileType, "TIFF", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only the "durable-http" and "query-token-canonicalizable" diagnostic states count as
        /// downloadable.
        /// </summary>
        private static bool IsDownloadableCloudUrl(string url)
        {
            var state = LocalDicomRepositoryService.DescribeCloudHdUrlDiagnosticState(url);
            return string.Equals(state, "durable-http", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(state, "query-token-canonicalizable", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gives one label per study by fixed priority. For example, a study with both a
        /// downloadable DICOM original and a deferred PDF reports "cloud-original-candidate".
        /// </summary>
        private static string BuildRetrieveAvailability(CloudStudyProjection study)
        {
            if (study == null)
                return "metadata-only";
            if (study.HasDownloadableDicomOriginal)
                return "cloud-original-candidate";
            if (study.HasVirtualGeneratedCandidate)
                return "virtual-generated-candidate";
            if (study.HasVirtualEncapsulatedPdfCandidate)
                return "virtual-encapsulated-pdf-candidate";
            if (study.HasGeneratedDicomWrapCandidate)
                return "generated-dicom-candidate";
            if (study.HasVirtualPdfDeferred)
                return "virtual-pdf-deferred";

            return "metadata-only";
        }

        /// <summary>
        /// Blank or all-wildcard criteria match any patient, because MatchesDicomPattern treats
        /// them as no constraint.
        /// </summary>
        private static bool MatchesPatient(LocalDicomQueryCriteria criteria, Patient patient)
        {
            return MatchesDicomPattern(BuildPatientId(patient), criteria.PatientId) &&
                MatchesDicomPattern(BuildDicomPersonName(patient), criteria.PatientName);
        }

        /// <summary>
        /// An empty request matches everything; otherwise a cloud name that NormalizeCloudModality
        /// cannot map fails the match.
        /// </summary>
        private static bool MatchesCloudModality(string requestedModality, string cloudModalityName)
        {
            var normalizedRequest = NormalizeQueryValue(requestedModality);
            if (string.IsNullOrWhiteSpace(normalizedRequest))
                return true;

            var normalizedModality = NormalizeCloudModality(cloudModalityName);
            return !string.IsNullOrWhiteSpace(normalizedModality) &&
                MatchesDicomPattern(normalizedModality, normalizedRequest);
        }

        /// <summary>
        /// The order of checks matters. "oct" becomes "OPT" before the short-code rule could keep
        /// it as "OCT". Short codes such as "fundus" are kept uppercased as "FUNDUS". Longer names
        /// fall through: "Visual Field 24-2" maps to "OPV", and any name containing "OCT" or
        /// "TOMOGRAPHY" maps to "OPT" even if it also says "OPHTHALMIC". Other names containing
        /// "OPHTHALMIC" map to "OP".
        /// </summary>
        private static string NormalizeCloudModality(string modalityName)
        {
            var value = NormalizeText(modalityName);
            if (string.IsNullOrWhiteSpace(value))
                return null;

            var upper = value.ToUpperInvariant();
            if (string.Equals(upper, "OCT", StringComparison.Ordinal))
                return "OPT";
            if (upper.Length <= 8 && upper.All(character => char.IsLetterOrDigit(character) || character == '_'))
                return upper;
            if (upper.IndexOf("VISUAL FIELD", StringComparison.OrdinalIgnoreCase) >= 0)
                return "OPV";
            if (upper.IndexOf("OCT", StringComparison.OrdinalIgnoreCase) >= 0 ||
                upper.IndexOf("TOMOGRAPHY", StringComparison.OrdinalIgnoreCase) >= 0)
                return "OPT";
            if (upper.IndexOf("OPHTHALMIC", StringComparison.OrdinalIgnoreCase) >= 0)
                return "OP";
            return null;
        }

        /// <summary>
        /// A request with a hyphen is an inclusive min-max range compared as yyyyMMdd strings, and
        /// either end may be blank for an open range. A request without a hyphen goes through
        /// wildcard matching. A study with no date fails any non-empty request.
        /// </summary>
        private static bool MatchesStudyDate(string requestedStudyDate, string cloudStudyDate)
        {
            var normalizedRequest = NormalizeQueryValue(requestedStudyDate);
            if (string.IsNullOrWhiteSpace(normalizedRequest))
                return true;

            var normalizedCloudDate = NormalizeText(cloudStudyDate);
            if (string.IsNullOrWhiteSpace(normalizedCloudDate))
                return false;

            var rangeSeparator = normalizedRequest.IndexOf('-');
            if (rangeSeparator >= 0)
            {
                var minDate = NormalizeText(normalizedRequest.Substring(0, rangeSeparator));
                var maxDate = NormalizeText(normalizedRequest.Substring(rangeSeparator + 1));
                return (string.IsNullOrWhiteSpace(minDate) || string.Compare(normalizedCloudDate, minDate, StringComparison.OrdinalIgnoreCase) >= 0) &&
                    (string.IsNullOrWhiteSpace(maxDate) || string.Compare(normalizedCloudDate, maxDate, StringComparison.OrdinalIgnoreCase) <= 0);
            }

            return MatchesDicomPattern(normalizedCloudDate, normalizedRequest);
        }

        /// <summary>
        /// Capture time in milliseconds wins when positive; otherwise the UTC creation time is
        /// used. Conversion errors are swallowed, so a bad timestamp gives null rather than failing
        /// the query.
        /// </summary>
        private static string BuildStudyDate(Img image)
        {
            if (image == null)
                return null;

            try
            {
                if (image.CaptureDate > 0)
                    return DateTimeUtils.ConvertMillisToDateTime(image.CaptureDate).ToString("yyyyMMdd");
                if (image.CreatedAt != DateTimeOffset.MinValue)
                    return image.CreatedAt.UtcDateTime.ToString("yyyyMMdd");
            }
            catch
            {
            }

            return null;
        }

        private static string BuildPatientId(Patient patient)
        {
            return DicomPatientMetadata.BuildPatientId(patient, null, null);
        }

        private static string BuildDicomPersonName(Patient patient)
        {
            return DicomPatientMetadata.BuildPersonName(patient, null, false);
        }

        /// <summary>
        /// Splits a DICOM person name as family^given with wildcards stripped. Example: "AB*^C?"
        /// gives LastName "AB" and FirstName "C". A part made only of wildcards becomes an empty
        /// string, not null.
        /// </summary>
        private static PatientNameParts ParsePatientName(string patientName)
        {
            var normalized = NormalizeQueryValue(patientName);
            if (string.IsNullOrWhiteSpace(normalized))
                return new PatientNameParts();

            var parts = normalized.Split('^');
            return new PatientNameParts
            {
                LastName = parts.Length > 0 ? RemoveWildcards(parts[0]) : null,
                FirstName = parts.Length > 1 ? RemoveWildcards(parts[1]) : null
            };
        }

        /// <summary>
        /// A blank pattern matches anything, and a blank value fails any real pattern. Without
        /// wildcards, values compare exactly, ignoring case. Otherwise the escaped pattern's * and
        /// ? become .* and ., anchored at both ends. Example: "AB*" becomes ^AB.*$, which matches
        /// "abc" but not "xab".
        /// </summary>
        private static bool MatchesDicomPattern(string value, string pattern)
        {
            var normalizedPattern = NormalizeQueryValue(pattern);
            if (string.IsNullOrWhiteSpace(normalizedPattern))
                return true;

            var normalizedValue = NormalizeText(value);
            if (string.IsNullOrWhiteSpace(normalizedValue))
                return false;

            if (!ContainsWildcard(normalizedPattern))
                return string.Equals(normalizedValue, normalizedPattern, StringComparison.OrdinalIgnoreCase);

            var escaped = Regex.Escape(normalizedPattern)
                .Replace("\\*", ".*")
                .Replace("\\?", ".");
            return Regex.IsMatch(normalizedValue, "^" + escaped + "$", RegexOptions.IgnoreCase);
        }

        private static bool ContainsWildcard(string value)
        {
            return value != null && (value.IndexOf('*') >= 0 || value.IndexOf('?') >= 0);
        }

        /// <summary>
        /// Trimmed; returns null for a blank value or one made only of * and ?, so such a value
        /// means no constraint.
        /// </summary>
        private static string NormalizeQueryValue(string rawValue)
        {
            var value = NormalizeText(rawValue);
            if (string.IsNullOrWhiteSpace(value) || value.All(character => character == '*' || character == '?'))
                return null;
            return value;
        }

        private static string RemoveWildcards(string value)
        {
            var normalized = NormalizeText(value);
            return string.IsNullOrWhiteSpace(normalized)
                ? null
                : normalized.Replace("*", string.Empty).Replace("?", string.Empty);
        }

        /// <summary>
        /// Trims surrounding whitespace and turns blank strings into null, so callers test for null
        /// or whitespace only once.
        /// </summary>
        private static string NormalizeText(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Aggregates all matching images of one study; the SOP UID set ignores case, so repeated
        /// instances are counted once.
        /// </summary>
        private sealed class CloudStudyProjection
        {
            public string StudyInstanceUid { get; set; }
            public string PatientId { get; set; }
            public string PatientName { get; set; }
            public string StudyDate { get; set; }
            public bool HasDownloadableDicomOriginal { get; set; }
            public bool HasGeneratedDicomWrapCandidate { get; set; }
            public bool HasVirtualGeneratedCandidate { get; set; }
            public bool HasVirtualEncapsulatedPdfCandidate { get; set; }
            public bool HasVirtualPdfDeferred { get; set; }
            public HashSet<string> SopInstanceUids { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Holds name parts already stripped of wildcards for the server patient search; either
        /// part may be null or empty.
        /// </summary>
        private sealed class PatientNameParts
        {
            public string FirstName { get; set; }
            public string LastName { get; set; }
        }
    }
}
