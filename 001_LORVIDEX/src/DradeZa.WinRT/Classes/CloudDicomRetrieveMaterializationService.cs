/*
 * Turns cloud images and PDFs into local DICOM files, so that a DICOM retrieve or a directory
 * export can return file paths. ResolveAsync queries the candidate patients for a study UID and
 * resolves a study, series and SOP identity for each image. It keeps the images that pass the
 * exclusion and criteria checks. MaterializeImageForDirectoryExportAsync handles one given image
 * with no criteria. PDF identities get an encapsulated-document dataset, and every other identity
 * gets an interleaved 8-bit RGB pixel dataset. Either path first reuses a cached file whose
 * provenance and patient metadata still match; otherwise it clears stale output, builds a fo-dicom
 * dataset and saves it.
 */
using FellowOakDicom;
using FellowOakDicom.Imaging;
using FellowOakDicom.IO.Buffer;
using AlbeRo.Clients;
using AlbeRo.Components;
using AlbeRo.Entities;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace AlbeRo.Classes
{
    internal sealed partial class CloudDicomRetrieveMaterializationService
    {
        /// <summary>
        /// Caps how many distinct patients are examined for one study UID. The cap is applied while
        /// reading SQL rows and again in ResolveAsync. Together with the per-patient cap of 80
        /// below, one ResolveAsync call inspects at most 12 × 80 = 960 images.
        /// </summary>
        private const int MaxCandidatePatients = 12;
        /// <summary>
        /// Counted after IsCandidateCloudImage has filtered the list, so hidden or dirty images
        /// never use up this allowance. Eligible images past the 80th one for a patient are never
        /// resolved or generated.
        /// </summary>
        private const int MaxCandidateImagesPerPatient = 80;
        /// <summary>
        /// Upper bound for the raw PDF fallback in TryLoadEncapsulatedPdfSourceAsync: 80 × 1024 ×
        /// 1024 = 83,886,080 bytes. A supported payload that is even one byte longer is refused as
        /// virtual-pdf-too-large.
        /// </summary>
        private const int MaxEncapsulatedPdfBytes = 80 * 1024 * 1024;

        /// <summary>
        /// The constructor below is private, so callers reach the service only through this
        /// property. Most helpers in the class are static, and this instance mainly exposes the two
        /// public entry points.
        /// </summary>
        public static CloudDicomRetrieveMaterializationService Instance => sInstance.Value;

        private CloudDicomRetrieveMaterializationService()
        {
        }

        /// <summary>
        /// Returns up to maxResults materialized instances for the criteria's study, skipping SOP
        /// instance UIDs listed in excludedSopInstanceUids. Null criteria, a non-positive limit, an
        /// invalid normalized criteria or no candidate patients all yield an empty array rather
        /// than null. An image that cannot be wrapped is logged and skipped, so the list can be
        /// shorter than maxResults even when more images exist. The method itself catches no
        /// exceptions.
        /// </summary>
        public async Task<IReadOnlyList<LocalDicomRetrieveInstance>> ResolveAsync(
            LocalDicomRetrieveCriteria criteria,
            ISet<string> excludedSopInstanceUids,
            int maxResults)
        {
            var emptyResult = Array.Empty<LocalDicomRetrieveInstance>();
            // A maxResults of 0 or below means nothing is wanted, so no database or file work is
            // started.
            if (criteria == null || maxResults <= 0)
            {
                return emptyResult;
            }

            // All later steps use the normalized copy; the caller's criteria object is not
            // consulted again.
            var normalizedCriteria = criteria.Normalize();
            if (normalizedCriteria == null || !normalizedCriteria.IsValid)
            {
                return emptyResult;
            }

            // Only the study UID drives the SQL lookup. Series and SOP filtering happen per image,
            // through Matches further down.
            var patients = await LoadCandidatePatientIdsAsync(normalizedCriteria.StudyInstanceUid)
                .ConfigureAwait(false);
            if (patients == null || patients.Count == 0)
            {
                return emptyResult;
            }

            var results = new List<LocalDicomRetrieveInstance>();
            // The check below stops before another patient is loaded once enough results exist,
            // because the inner break only leaves the image loop. Example: with maxResults 3, if
            // the first patient yields 3 images, the inner loop breaks and this check then stops
            // before patient two is read.
            foreach (var patientId in patients.Take(MaxCandidatePatients))
            {
                if (results.Count >= maxResults)
                {
                    break;
                }

                // Loads the full patient together with its image list. A missing patient or an
                // empty list moves on to the next candidate without producing anything.
                var patient = await Patient_RW.GetByIdAsync(patientId).ConfigureAwait(false);
                if (patient?.Images == null || patient.Images.Count == 0)
                {
                    continue;
                }

                // The images are not filtered by study here. Only identity resolution and the
                // Matches call below narrow them to the requested study.
                foreach (var image in patient.Images.Where(IsCandidateCloudImage).Take(MaxCandidateImagesPerPatient))
                {
                    // Identity resolution can create or regenerate virtual UIDs. It therefore runs
                    // before the exclusion check, which needs the resolved SOP instance UID.
                    var identity = await TryLoadCloudImageIdentityAsync(patient, image, normalizedCriteria)
                        .ConfigureAwait(false);
                    if (identity == null)
                    {
                        continue;
                    }

                    // A null exclusion set excludes nothing. The check runs before any file is
                    // generated, so an excluded instance costs no disk work.
                    if (excludedSopInstanceUids != null &&
                        excludedSopInstanceUids.Contains(identity.SopInstanceUid))
                    {
                        continue;
                    }

                    // Matching runs on the resolved identity, so a virtual identity is filtered
                    // out only after it has been created or loaded.
                    if (!normalizedCriteria.Matches(identity.StudyInstanceUid, identity.SeriesInstanceUid, identity.SopInstanceUid))
                    {
                        continue;
                    }

                    StorageFile materializedFile;
                    // Evaluated for each image rather than once per call. The value is passed down
                    // to choose among rendered sources and is echoed into the ready log line.
                    var hdUrlState = DetermineHdUrlState();
                    // The PDF flag comes from identity resolution, not directly from the file
                    // type. Only virtual PDF identities take the encapsulated-document path. Every
                    // other identity, including one read from native DICOM metadata, is wrapped
                    // from pixels.
                    if (identity.IsVirtualEncapsulatedPdf)
                    {
                        var wrapped = await TryGenerateEncapsulatedPdfDicomAsync(
                                patient,
                                image,
                                identity,
                                normalizedCriteria,
                                hdUrlState)
                            .ConfigureAwait(false);
                        if (!wrapped.ReadSucceeded)
                        {
                            // A failure only logs and skips this image; the loop goes on with the
                            // next candidate.
                            Debug.WriteLine(
                                "[CloudDicomRetrieveMaterializationService.ResolveAsync]: "
                                    + $"virtual-pdf-dicom-unavailable image={image.Id}, error={wrapped.FailureCode ?? "missing-pdf"}, payloadLayout={wrapped.LayoutKind ?? "none"}, generatedBuildId={LocalDicomHubDebugInfo.BuildId}, detail={wrapped.FailureDetail ?? "none"}");
                            continue;
                        }

                        materializedFile = wrapped.Materialization.File;
                        Debug.WriteLine(
                            "[CloudDicomRetrieveMaterializationService.ResolveAsync]: "
                                + $"virtual-pdf-dicom-ready image={image.Id}, sopInstanceUid={identity.SopInstanceUid}, fileType=PDF, layout={wrapped.Materialization.SourceLayoutKind ?? wrapped.LayoutKind ?? "none"}, wrapped=true, encapsulatedPdf=true, acquiredCache={wrapped.Materialization.FromExistingApplicationFile}, generatedBuildId={LocalDicomHubDebugInfo.BuildId}, priorityKind=virtual-dicom-export, urlState={hdUrlState}, includeAnnotations=false, wlQuid={normalizedCriteria.Wlquid ?? "none"}, request={normalizedCriteria.RequestKey}, criteria={normalizedCriteria.TraceKey}, file={materializedFile.Path}, fileSizeBytes={wrapped.Materialization.FileSizeBytes}, sourceLength={wrapped.SourceFileLength}, sourceReadBytes={wrapped.SourceBytesRead}.");
                    }
                    else
                    {
                        var wrapped = await TryGenerateWrappedDicomAsync(
                                patient,
                                image,
                                identity,
                                normalizedCriteria,
                                hdUrlState)
                            .ConfigureAwait(false);
                        if (!wrapped.ReadSucceeded)
                        {
                            // A non-null value means the stored file type is neither DICOM, PDF
                            // nor a supported pixel source. In that case the unsupported-format
                            // reason replaces whatever code the wrapper reported.
                            var unsupportedNativeFileType = GetUnsupportedNativeFileType(image);
                            var fallbackFailureCode = unsupportedNativeFileType == null
                                ? (wrapped.FailureCode ?? "generated-wrapper-source-unavailable")
                                : "unsupported-original-format";
                            Debug.WriteLine(
                                "[CloudDicomRetrieveMaterializationService.ResolveAsync]: "
                                    + $"wrapper-generation-unavailable image={image.Id}, error={fallbackFailureCode}, unsupportedNativeFileType={unsupportedNativeFileType ?? "none"}, class=unsupported-native-format, provider=DradeZa, action=request-generation, recommendedAction=request-compatible-safe-view, reportable=false, dirtyImages=false, fatalForSession=false, promptUserToDiscard=false, canRequestCompatibleView=true, archiveUploadable=false, payloadLayout={wrapped.LayoutKind ?? "none"}, requiredQuality={normalizedCriteria.RequiredQuality ?? LocalDicomHubService.LegacyDefaultRequiredQuality}, requiredSourceVariant={ResolveRequiredSourceVariant(normalizedCriteria)}, generatedBuildId={LocalDicomHubDebugInfo.BuildId}, detail={wrapped.FailureDetail ?? "none"}");
                            continue;
                        }

                        materializedFile = wrapped.Materialization.File;
                        Debug.WriteLine(
                            "[CloudDicomRetrieveMaterializationService.ResolveAsync]: "
                                + $"virtual-dicom-ready image={image.Id}, sopInstanceUid={identity.SopInstanceUid}, fileType={NormalizeText(image.FileType) ?? "missing"}, layout={wrapped.Materialization.SourceLayoutKind ?? wrapped.LayoutKind ?? "none"}, wrapped=true, encapsulatedPdf=false, acquiredCache={wrapped.Materialization.FromExistingApplicationFile}, generatedBuildId={LocalDicomHubDebugInfo.BuildId}, priorityKind=virtual-dicom-export, urlState={hdUrlState}, includeAnnotations=false, wlQuid={normalizedCriteria.Wlquid ?? "none"}, request={normalizedCriteria.RequestKey}, criteria={normalizedCriteria.TraceKey}, file={materializedFile.Path}, fileSizeBytes={wrapped.Materialization.FileSizeBytes}, sourceLength={wrapped.SourceFileLength}, sourceReadBytes={wrapped.SourceBytesRead}.");
                    }

                    // FilePath is the generated or reused local file. The UIDs are those of the
                    // resolved identity; the file was either built from it or found under the file
                    // name derived from it.
                    results.Add(
                        new LocalDicomRetrieveInstance
                        {
                            StudyInstanceUid = identity.StudyInstanceUid,
                            SeriesInstanceUid = identity.SeriesInstanceUid,
                            SopInstanceUid = identity.SopInstanceUid,
                            FilePath = materializedFile.Path
                        });

                    // Checked after every add, so the list never grows past maxResults.
                    if (results.Count >= maxResults)
                    {
                        break;
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Materializes one image for a directory export without retrieve criteria. Identity is
        /// resolved with null criteria, no exclusion or Matches filter applies, and the URL state
        /// is fixed to safe. Failures come back as a result object carrying a code and a detail,
        /// never as null.
        /// </summary>
        public async Task<LocalDicomDirectoryExportMaterializationResult> MaterializeImageForDirectoryExportAsync(
            Patient patient,
            Img image)
        {
            // Guid.Empty is treated as a missing image, because the image id keys the metadata
            // lookups, the cache paths and the provenance checks.
            if (patient == null ||
                image == null ||
                Guid.Empty == image.Id)
            {
                return CreateDirectoryMaterializationFailure("input-missing", "patient-and-image-are-required");
            }

            // With null criteria, the identity comes from stored native metadata, from the stored
            // materialization state or from the image pixels.
            var identity = await TryLoadCloudImageIdentityAsync(patient, image, null)
                .ConfigureAwait(false);
            if (identity == null)
            {
                return CreateDirectoryMaterializationFailure("study-identity-missing", null);
            }

            // Same branch rule as in ResolveAsync: the resolved identity, not the file type,
            // decides whether the PDF path is taken.
            if (identity.IsVirtualEncapsulatedPdf)
            {
                var wrapped = await TryGenerateEncapsulatedPdfDicomAsync(
                        patient,
                        image,
                        identity,
                        null,
                        "safe")
                    .ConfigureAwait(false);
                if (!wrapped.ReadSucceeded)
                {
                    Debug.WriteLine(
                        "[CloudDicomRetrieveMaterializationService.MaterializeImageForDirectoryExportAsync]: "
                            + $"virtual-pdf-dicom-unavailable image={image.Id}, patientId={patient.Id}, error={wrapped.FailureCode ?? "missing-pdf"}, payloadLayout={wrapped.LayoutKind ?? "none"}, generatedBuildId={LocalDicomHubDebugInfo.BuildId}, detail={wrapped.FailureDetail ?? "none"}");
                    return CreateDirectoryMaterializationFailure(
                        wrapped.FailureCode ?? "materialization-failed",
                        wrapped.FailureDetail);
                }

                var byPdfSource = CreateDirectoryMaterializationSuccess(
                    new LocalDicomRetrieveInstance
                    {
                        StudyInstanceUid = identity.StudyInstanceUid,
                        SeriesInstanceUid = identity.SeriesInstanceUid,
                        SopInstanceUid = identity.SopInstanceUid,
                        FilePath = wrapped.Materialization.File.Path
                    });
                Debug.WriteLine(
                    "[CloudDicomRetrieveMaterializationService.MaterializeImageForDirectoryExportAsync]: "
                        + $"virtual-pdf-dicom-ready image={image.Id}, patientId={patient.Id}, sopInstanceUid={identity.SopInstanceUid}, fileType=PDF, layout={wrapped.Materialization.SourceLayoutKind ?? wrapped.LayoutKind ?? "none"}, wrapped=true, encapsulatedPdf=true, acquiredCache={wrapped.Materialization.FromExistingApplicationFile}, generatedBuildId={LocalDicomHubDebugInfo.BuildId}, priorityKind=directory-export, urlState=safe, includeAnnotations=false, file={wrapped.Materialization.File.Path}, fileSizeBytes={wrapped.Materialization.FileSizeBytes}, sourceLength={wrapped.SourceFileLength}, sourceReadBytes={wrapped.SourceBytesRead}.");
                return byPdfSource;
            }

            var byImageSource = await TryGenerateWrappedDicomAsync(
                    patient,
                    image,
                    identity,
                    null,
                    "safe")
                .ConfigureAwait(false);
            if (!byImageSource.ReadSucceeded)
            {
                // Failure-code precedence: an unsupported original format first, then the
                // wrapper's own code, then the generic generated-wrapper-source-unavailable.
                var unsupportedNativeFileType = GetUnsupportedNativeFileType(image);
                var failureCode = unsupportedNativeFileType == null
                    ? (byImageSource.FailureCode ?? "generated-wrapper-source-unavailable")
                    : "unsupported-original-format";
                Debug.WriteLine(
                    "[CloudDicomRetrieveMaterializationService.MaterializeImageForDirectoryExportAsync]: "
                        + $"image-source-unavailable image={image.Id}, patientId={patient.Id}, unsupportedNativeFileType={unsupportedNativeFileType ?? "none"}, class=unsupported-native-format, provider=DradeZa, action=request-generation, recommendedAction=request-safe-dicom, reportable=false, dirtyImages=false, fatalForSession=false, promptUserToDiscard=false, canRequestCompatibleView=true, archiveUploadable=false, payloadLayout={byImageSource.LayoutKind ?? "none"}, error={failureCode}, generatedBuildId={LocalDicomHubDebugInfo.BuildId}, detail={byImageSource.FailureDetail ?? "none"}");
                return CreateDirectoryMaterializationFailure(
                    failureCode,
                    byImageSource.FailureDetail);
            }

            Debug.WriteLine(
                "[CloudDicomRetrieveMaterializationService.MaterializeImageForDirectoryExportAsync]: "
                    + $"virtual-dicom-ready image={image.Id}, patientId={patient.Id}, sopInstanceUid={identity.SopInstanceUid}, fileType={NormalizeText(image.FileType) ?? "missing"}, layout={byImageSource.Materialization.SourceLayoutKind ?? byImageSource.LayoutKind ?? "none"}, wrapped=true, acquiredCache={byImageSource.Materialization.FromExistingApplicationFile}, generatedBuildId={LocalDicomHubDebugInfo.BuildId}, priorityKind=directory-export, includeAnnotations=false, file={byImageSource.Materialization.File.Path}, fileSizeBytes={byImageSource.Materialization.FileSizeBytes}, sourceLength={byImageSource.SourceFileLength}, sourceReadBytes={byImageSource.SourceBytesRead}.");
            return CreateDirectoryMaterializationSuccess(
                new LocalDicomRetrieveInstance
                {
                    StudyInstanceUid = identity.StudyInstanceUid,
                    SeriesInstanceUid = identity.SeriesInstanceUid,
                    SopInstanceUid = identity.SopInstanceUid,
                    FilePath = byImageSource.Materialization.File.Path
                });
        }

        /// <summary>
        /// Success results carry only the instance and leave FailureCode unset.
        /// </summary>
        private static LocalDicomDirectoryExportMaterializationResult CreateDirectoryMaterializationSuccess(
            LocalDicomRetrieveInstance instance)
        {
            return new LocalDicomDirectoryExportMaterializationResult
            {
                Instance = instance
            };
        }

        /// <summary>
        /// The failure code is never empty: a code that normalizes to null becomes
        /// materialization-failed. The detail may be null.
        /// </summary>
        private static LocalDicomDirectoryExportMaterializationResult CreateDirectoryMaterializationFailure(
            string failureCode,
            string failureDetail)
        {
            return new LocalDicomDirectoryExportMaterializationResult
            {
                FailureCode = NormalizeText(failureCode) ?? "materialization-failed",
                FailureDetail = NormalizeText(failureDetail)
            };
        }

        /// <summary>
        /// Returns the distinct ids of patients that own active, non-cache images with this study
        /// UID, most recently opened patient first, capped at MaxCandidatePatients. A blank study
        /// UID returns an empty list, although the read connection is still opened first.
        /// </summary>
        private async Task<IReadOnlyList<Guid>> LoadCandidatePatientIdsAsync(string studyInstanceUid)
        {
            var result = new List<Guid>();
            var seen = new HashSet<Guid>();
            var studyUid = NormalizeText(studyInstanceUid);

            using (var connection = await CloudClient_RW.Instance.OpenReadAsync().ConfigureAwait(false))
            using (var command = connection.CreateCommand())
            {
                if (string.IsNullOrWhiteSpace(studyUid))
                {
                    // The empty list leads ResolveAsync to return its empty array.
                    return result;
                }

                // The query returns one row per matching image, so a patient with several images
                // appears several times. Ordering by the patient's last-opened time and then by
                // image time decides which patient comes first, and the HashSet below keeps only
                // each patient's first row.
                command.CommandText = @"
SELECT p.Id
FROM Image i
INNER JOIN Patient p ON p.Id = i.PatientId
WHERE i.IsActive = 1
  AND i.IsLocalCache = 0
  AND i.StudyInstanceUid = @StudyInstanceUid
ORDER BY p.LastOpened DESC, i.DateTime DESC;";
                // The UID is bound as a parameter, so its text never becomes part of the SQL
                // string.
                command.Parameters.AddWithValue("@StudyInstanceUid", studyUid);

                using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (reader.Read())
                    {
                        // Rows whose id text is not a GUID, is the empty GUID or was already seen
                        // are skipped. Example: rows A, A, B, junk, C give the list [A, B, C].
                        if (!Guid.TryParse(reader.GetString(0), out var patientId) ||
                            patientId == Guid.Empty ||
                            !seen.Add(patientId))
                        {
                            continue;
                        }

                        result.Add(patientId);
                        // Reading stops once 12 patients are collected; the remaining rows are
                        // left unread when the reader is disposed.
                        if (result.Count >= MaxCandidatePatients)
                        {
                            break;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// An eligible image is non-null, has a real id and is neither hidden nor dirty.
        /// </summary>
        private static bool IsCandidateCloudImage(Img image)
        {
            return image != null &&
                   image.Id != Guid.Empty &&
                   !image.IsHidden &&
                   !image.IsDirty;
        }

        /// <summary>
        /// Resolves the UIDs used to address an image. Pixel-source and PDF file types always get a
        /// virtual identity. Other types use stored DICOM metadata only when the image counts as
        /// DICOM, by its metadata flag or a DCM file type, and all three UIDs are present;
        /// otherwise they also fall back to a virtual identity. Returns null for missing input or
        /// when no identity can be made.
        /// </summary>
        private static async Task<CloudImageDicomIdentity> TryLoadCloudImageIdentityAsync(
            Patient patient,
            Img image,
            LocalDicomRetrieveCriteria criteria)
        {
            if (patient == null || image == null || image.Id == Guid.Empty)
            {
                return null;
            }

            if (IsSupportedGeneratedDicomPixelSource(image.FileType))
            {
                return await TryResolveVirtualCloudImageIdentityAsync(patient, image, criteria)
                    .ConfigureAwait(false);
            }

            if (IsEncapsulatedPdfSource(image.FileType))
            {
                return await TryResolveVirtualCloudImageIdentityAsync(patient, image, criteria)
                    .ConfigureAwait(false);
            }

            // On the native metadata path the identity carries no source hash or length, and the
            // PDF flag is never set.
            var metadata = await DicomPatientMetadata.TryLoadMetadataAsync(image.Id)
                .ConfigureAwait(false);
            var studyInstanceUid = NormalizeText(metadata?.StudyInstanceUid);
            var seriesInstanceUid = NormalizeText(metadata?.SeriesInstanceUid);
            var sopInstanceUid = NormalizeText(metadata?.SopInstanceUid);
            var hasDicomUids = studyInstanceUid != null && seriesInstanceUid != null && sopInstanceUid != null;
            // The file type comparison ignores case, so both dcm and DCM count as DICOM.
            var isDicomImage = metadata?.IsDicomImage == true ||
                               string.Equals(NormalizeText(image.FileType), "DCM", StringComparison.OrdinalIgnoreCase);
            if (isDicomImage && hasDicomUids)
            {
                return new CloudImageDicomIdentity
                {
                    StudyInstanceUid = studyInstanceUid,
                    SeriesInstanceUid = seriesInstanceUid,
                    SopInstanceUid = sopInstanceUid
                };
            }

            return await TryResolveVirtualCloudImageIdentityAsync(patient, image, criteria)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// First tries an identity derived from the criteria. If the stored materialization state
        /// is complete for this image, that identity is returned with the source type, hash and
        /// length recorded in the state. A stale or missing state falls through to
        /// EnsureFromCriteriaAndImagePixels, whose identity carries no source hash or length. Null
        /// criteria are passed through unchanged, as happens in a directory export.
        /// </summary>
        private static async Task<CloudImageDicomIdentity> TryResolveVirtualCloudImageIdentityAsync(
            Patient patient,
            Img image,
            LocalDicomRetrieveCriteria criteria)
        {
            var virtualIdentity = CloudVirtualDicomIdentityService.CreateFromCriteria(
                patient,
                image,
                criteria);
            if (virtualIdentity != null)
            {
                var materializationState = await CloudVirtualDicomMaterializationStateService
                    .TryLoadAsync(image.Id)
                    .ConfigureAwait(false);
                if (CloudVirtualDicomMaterializationStateService.IsCompleteForImage(
                        materializationState,
                        image))
                {
                    // The PDF flag follows the image's file type, not the state's recorded type;
                    // the recorded type only feeds SourceFileType.
                    if (IsEncapsulatedPdfSource(image.FileType))
                    {
                        return new CloudImageDicomIdentity
                        {
                            StudyInstanceUid = virtualIdentity.StudyInstanceUid,
                            SeriesInstanceUid = virtualIdentity.SeriesInstanceUid,
                            SopInstanceUid = virtualIdentity.SopInstanceUid,
                            SourceFileType = NormalizeText(materializationState?.FileType) ?? NormalizeText(image.FileType),
                            SourceContentSha256 = NormalizeText(materializationState?.ContentSha256),
                            SourceFileLength = materializationState?.FileLength,
                            IsVirtualEncapsulatedPdf = true
                        };
                    }

                    return new CloudImageDicomIdentity
                    {
                        StudyInstanceUid = virtualIdentity.StudyInstanceUid,
                        SeriesInstanceUid = virtualIdentity.SeriesInstanceUid,
                        SopInstanceUid = virtualIdentity.SopInstanceUid,
                        SourceFileType = NormalizeText(materializationState?.FileType) ?? NormalizeText(image.FileType),
                        SourceContentSha256 = NormalizeText(materializationState?.ContentSha256),
                        SourceFileLength = materializationState?.FileLength
                    };
                }

                // An incomplete state is logged as stale before regeneration. A null state is not
                // logged.
                if (materializationState != null)
                {
                    Debug.WriteLine(
                        "[CloudDicomRetrieveMaterializationService.TryResolveVirtualCloudImageIdentityAsync]: "
                            + $"virtual-state-stale image={image.Id}, sopInstanceUid={virtualIdentity.SopInstanceUid}, fileType={NormalizeText(image.FileType) ?? "missing"}, stateSource={materializationState.SourcePath ?? "none"}; regenerating from source.");
                }
            }

            // Reached whenever the criteria-based identity was null or its state was incomplete.
            var resolvedIdentity = CloudVirtualDicomIdentityService.EnsureFromCriteriaAndImagePixels(
                patient,
                image,
                criteria);
            if (resolvedIdentity == null)
            {
                return null;
            }

            return new CloudImageDicomIdentity
            {
                StudyInstanceUid = resolvedIdentity.StudyInstanceUid,
                SeriesInstanceUid = resolvedIdentity.SeriesInstanceUid,
                SopInstanceUid = resolvedIdentity.SopInstanceUid,
                SourceFileType = NormalizeText(image.FileType),
                IsVirtualEncapsulatedPdf = IsEncapsulatedPdfSource(image.FileType)
            };
        }

        /// <summary>
        /// Produces a wrapped pixel DICOM for an identity. It first reuses a matching cached file;
        /// otherwise it loads a pixel source, builds the dataset and saves it. When the image has a
        /// rendered source hint for this URL state, the save label and reported kind use the
        /// rendered HD kind; otherwise they use the pixel-media selected kind. No SourceLayoutKind
        /// is set on this path, so ResolveAsync's log falls back to wrapped.LayoutKind.
        /// </summary>
        private static async Task<GeneratedDicomMaterializationResult> TryGenerateWrappedDicomAsync(
            Patient patient,
            Img image,
            CloudImageDicomIdentity identity,
            LocalDicomRetrieveCriteria criteria,
            string hdUrlState)
        {
            if (patient == null || image == null || identity == null)
            {
                return CreateGeneratedMaterializationFailure("input-missing", "patient-image-and-identity-are-required");
            }

            // The cache lookup runs first. On a miss it also clears previously generated data for
            // the image, so the write below starts without stale output.
            var existingGenerated = await TryGetExistingGeneratedDicomAsync(patient, image, identity, criteria)
                .ConfigureAwait(false);
            // A reused file reports 0 source bytes and the kind existing-cache, because no source
            // was read.
            if (existingGenerated != null)
            {
                return CreateGeneratedMaterializationSuccess(
                    new GeneratedDicomMaterialization
                    {
                        File = existingGenerated,
                        FileSizeBytes = await ApplicationFilesHelper.ReadSizeBytesOrNegativeOneAsync(existingGenerated).ConfigureAwait(false),
                        FromExistingApplicationFile = true
                    },
                    0,
                    0,
                    "existing-cache"
                );
            }

            // Both branches call the same pixel loader. This branch differs only in its failure
            // detail, which adds the URL state and rendered layout, and in the labels passed to
            // the save and the result.
            if (DicomRenderedImageSourceService.HasSourceHint(image, hdUrlState))
            {
                var renderedSourceLayout = DicomRenderedImageSourceService.DescribeLayout(hdUrlState);
                var renderedSource = await TryLoadGeneratedDicomPixelSourceAsync(image, criteria, hdUrlState)
                    .ConfigureAwait(false);
                if (!renderedSource.ReadSucceeded)
                {
                    return CreateGeneratedMaterializationFailure(
                        renderedSource.FailureCode ?? "generated-wrapper-source-unavailable",
                        $"rendered-source-read-failed: {renderedSource.FailureDetail ?? "unknown"}; hdUrlState={hdUrlState}; renderedLayout={renderedSourceLayout.LayoutKind}");
                }

                var renderedDataset = BuildGeneratedDicomDataset(patient, image, identity, renderedSource.Source);
                var renderedMaterialization = await SaveGeneratedDicomAsync(
                        renderedDataset,
                        patient,
                        image,
                        identity,
                        criteria,
                        $"ready-image-rendered-{renderedSource.Source.SelectedHdKind}")
                    .ConfigureAwait(false);
                if (!renderedMaterialization.ReadSucceeded)
                {
                    return CreateGeneratedMaterializationFailure(
                        renderedMaterialization.FailureCode ?? "generated-wrapper-write-failed",
                        renderedMaterialization.FailureDetail);
                }

                return CreateGeneratedMaterializationSuccess(
                    new GeneratedDicomMaterialization
                    {
                        File = renderedMaterialization.File,
                        FileSizeBytes = renderedMaterialization.FileSizeBytes,
                        FromExistingApplicationFile = false
                    },
                    renderedSource.Source.SourceFileLength,
                    renderedSource.Source.SourceBytesRead,
                    $"ready-image-rendered-{renderedSource.Source.SelectedHdKind}");
            }

            // Here the reported source kind is the loader's SourceKind, while the save label uses
            // its SelectedKind.
            var source = await TryLoadGeneratedDicomPixelSourceAsync(image, criteria, hdUrlState)
                .ConfigureAwait(false);
            if (!source.ReadSucceeded)
            {
                return CreateGeneratedMaterializationFailure(
                    source.FailureCode ?? "generated-wrapper-source-unavailable",
                    source.FailureDetail);
            }

            var dataset = BuildGeneratedDicomDataset(patient, image, identity, source.Source);
            var materialization = await SaveGeneratedDicomAsync(
                    dataset,
                    patient,
                    image,
                    identity,
                    criteria,
                    $"pixel-media-{source.Source.SelectedKind}")
                .ConfigureAwait(false);
            if (!materialization.ReadSucceeded)
            {
                return CreateGeneratedMaterializationFailure(
                    materialization.FailureCode ?? "generated-wrapper-write-failed",
                    materialization.FailureDetail);
            }

            return CreateGeneratedMaterializationSuccess(
                new GeneratedDicomMaterialization
                {
                    File = materialization.File,
                    FileSizeBytes = materialization.FileSizeBytes,
                    FromExistingApplicationFile = false
                },
                source.Source.SourceFileLength,
                source.Source.SourceBytesRead,
                source.Source.SourceKind);
        }

        /// <summary>
        /// Produces an encapsulated-PDF DICOM. The file type is checked again here, so a non-PDF
        /// image fails with unsupported-format even if its identity carries the PDF flag. Cache
        /// reuse reports the layout generated-dicom-cache; a fresh build reports the source kind as
        /// its layout.
        /// </summary>
        private static async Task<GeneratedDicomMaterializationResult> TryGenerateEncapsulatedPdfDicomAsync(
            Patient patient,
            Img image,
            CloudImageDicomIdentity identity,
            LocalDicomRetrieveCriteria criteria,
            string hdUrlState)
        {
            if (patient == null || image == null || identity == null)
            {
                return CreateGeneratedMaterializationFailure("input-missing", "patient-image-and-identity-are-required");
            }

            if (!IsEncapsulatedPdfSource(image.FileType))
            {
                return CreateGeneratedMaterializationFailure("unsupported-format", NormalizeText(image.FileType));
            }

            var existingGenerated = await TryGetExistingGeneratedDicomAsync(patient, image, identity, criteria)
                .ConfigureAwait(false);
            if (existingGenerated != null)
            {
                return CreateGeneratedMaterializationSuccess(
                    new GeneratedDicomMaterialization
                    {
                        File = existingGenerated,
                        FileSizeBytes = await ApplicationFilesHelper.ReadSizeBytesOrNegativeOneAsync(existingGenerated).ConfigureAwait(false),
                        SourceLayoutKind = "generated-dicom-cache",
                        FromExistingApplicationFile = true
                    },
                    0,
                    0,
                    "existing-cache"
                );
            }

            var source = await TryLoadEncapsulatedPdfSourceAsync(image, criteria, hdUrlState)
                .ConfigureAwait(false);
            if (!source.ReadSucceeded)
            {
                return CreateGeneratedMaterializationFailure(
                    source.FailureCode ?? "virtual-pdf-source-unavailable",
                    source.FailureDetail);
            }

            var dataset = BuildEncapsulatedPdfDicomDataset(patient, image, identity, source.Source);
            var materialization = await SaveGeneratedDicomAsync(
                    dataset,
                    patient,
                    image,
                    identity,
                    criteria,
                    "pdf-encapsulated-pdf")
                .ConfigureAwait(false);
            if (!materialization.ReadSucceeded)
            {
                return CreateGeneratedMaterializationFailure(
                    materialization.FailureCode ?? "virtual-pdf-write-failed",
                    materialization.FailureDetail);
            }

            return CreateGeneratedMaterializationSuccess(
                new GeneratedDicomMaterialization
                {
                    File = materialization.File,
                    FileSizeBytes = materialization.FileSizeBytes,
                    SourceLayoutKind = source.Source.SourceKind,
                    FromExistingApplicationFile = false
                },
                source.Source.SourceFileLength,
                source.Source.SourceBytesRead,
                source.Source.SourceKind);
        }

        /// <summary>
        /// Success results leave FailureCode unset. The two byte counts are stored as given, and
        /// the kind is normalized.
        /// </summary>
        private static GeneratedDicomMaterializationResult CreateGeneratedMaterializationSuccess(
            GeneratedDicomMaterialization materialization,
            ulong sourceFileLength,
            ulong sourceBytesRead,
            string sourceUrlKind)
        {
            return new GeneratedDicomMaterializationResult
            {
                Materialization = materialization,
                SourceFileLength = sourceFileLength,
                SourceBytesRead = sourceBytesRead,
                SourceUrlKind = NormalizeText(sourceUrlKind)
            };
        }

        /// <summary>
        /// The fallback code materialization-failed keeps every failure result coded, even when the
        /// caller passes a blank code.
        /// </summary>
        private static GeneratedDicomMaterializationResult CreateGeneratedMaterializationFailure(
            string failureCode,
            string failureDetail)
        {
            return new GeneratedDicomMaterializationResult
            {
                FailureCode = NormalizeText(failureCode) ?? "materialization-failed",
                FailureDetail = NormalizeText(failureDetail)
            };
        }

        /// <summary>
        /// Looks for a previously generated file under the name built from the identity. The first
        /// existing candidate that passes both the provenance check and the metadata check is
        /// returned. Otherwise the image's generated data is cleared and null is returned. A
        /// failure while clearing is only logged, so callers still go on to generate.
        /// </summary>
        private static async Task<StorageFile> TryGetExistingGeneratedDicomAsync(
            Patient patient,
            Img image,
            CloudImageDicomIdentity identity,
            LocalDicomRetrieveCriteria criteria)
        {
            // The expected name is derived from the identity, and the candidate paths from the
            // patient, the image and that name.
            var expectedName = BuildGeneratedFileName(identity);
            foreach (var filePath in EnumerateGeneratedDicomCandidatePaths(patient, image, expectedName))
            {
                // Blank or non-existent candidates are skipped; they do not end the search.
                if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                {
                    continue;
                }

                // Provenance is checked first. Both checks open and parse the file, so a file that
                // fails provenance is read only once.
                if (ExistingGeneratedProvenanceMatches(filePath, image, identity) &&
                    ExistingGeneratedMetadataMatches(filePath, patient, image))
                {
                    Debug.WriteLine(
                        $"[CloudDicomRetrieveMaterializationService.TryGetExistingGeneratedDicomAsync]: " +
                        $"existing-generated-dicom-reused file={filePath}, image={image.Id}, sopInstanceUid={identity.SopInstanceUid}.");
                    return await StorageFile.GetFileFromPathAsync(filePath);
                }
            }

            try
            {
                // A null patient is cleared under Guid.Empty as the patient id. image.Id is read
                // directly, because both callers have already rejected a null image.
                await LocalDicomRetrieveStoreScpService.ClearGeneratedDataAsync(
                    patient?.Id ?? Guid.Empty,
                    image.Id)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(
                    $"[CloudDicomRetrieveMaterializationService.TryGetExistingGeneratedDicomAsync]: clear-stale-generated-failed image={image.Id}, error={ex.Message}");
            }

            _ = criteria;
            return null;
        }

        /// <summary>
        /// Reads the file's private provenance elements and requires fixed labels, the image id as
        /// text and an output kind that fits the identity, so a pixel wrapper is never reused for a
        /// PDF identity or the reverse. Element 0x1008 must name one of two hash methods, and
        /// 0x1009 must hold a 64-digit hex digest; 0x1006 is not checked. Any read or parse
        /// exception counts as no match.
        /// </summary>
        private static bool ExistingGeneratedProvenanceMatches(
            string filePath,
            Img image,
            CloudImageDicomIdentity identity)
        {
            if (string.IsNullOrWhiteSpace(filePath) ||
                !File.Exists(filePath) ||
                image == null ||
                image.Id == Guid.Empty ||
                identity == null)
            {
                return false;
            }

            try
            {
                // UTF-8 is passed as the fallback character set for decoding text values.
                var dicomFile = DicomFile.Open(filePath, Encoding.UTF8);
                var dataset = dicomFile.Dataset;
                // Guid.ToString() gives the lowercase, hyphenated form, so the stored id must
                // match exactly that text under ordinal comparison.
                var expectedImageId = image.Id.ToString();
                var outputKind = identity.IsVirtualEncapsulatedPdf
                    ? "virtual-encapsulated-pdf-dicom"
                    : "virtual-generated-dicom";
                // This element holds the method label compared below, not a digest; the digest
                // itself is read from element 0x1009.
                var sourceContentSha256 = GetDicomString(
                    dataset,
                    BuildDradeZaProvenanceTag(0x1008));
                var hasStableProvenance =
                    DicomStringTagMatches(
                        dataset,
                        BuildDradeZaProvenanceTag(0x0010),
                        "DRADEZA_PROVENANCE") &&
                    DicomStringTagMatches(
                        dataset,
                        BuildDradeZaProvenanceTag(0x1001),
                        "lorvidex-provenance-v1") &&
                    DicomStringTagMatches(
                        dataset,
                        BuildDradeZaProvenanceTag(0x1002),
                        "DradeZa") &&
                    DicomStringTagMatches(
                        dataset,
                        BuildDradeZaProvenanceTag(0x1003),
                        expectedImageId) &&
                    DicomStringTagMatches(
                        dataset,
                        BuildDradeZaProvenanceTag(0x1004),
                        outputKind) &&
                    DicomStringTagMatches(
                        dataset,
                        BuildDradeZaProvenanceTag(0x1005),
                        "lorvidex-virtual-dicom-export-v1") &&
                    DicomStringTagMatches(
                        dataset,
                        BuildDradeZaProvenanceTag(0x1007),
                        "sha256") &&
                    (string.Equals(
                         sourceContentSha256,
                         "source-content-sha256",
                         StringComparison.Ordinal) ||
                     string.Equals(
                         sourceContentSha256,
                         "source-url-length-sha256",
                         StringComparison.Ordinal)) &&
                    IsSha256Hex(GetDicomString(
                        dataset,
                        BuildDradeZaProvenanceTag(0x1009)));
                if (hasStableProvenance)
                {
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                Debug.WriteLine(
                    $"[CloudDicomRetrieveMaterializationService.ExistingGeneratedProvenanceMatches]: file={filePath}, image={image?.Id}, match=false, error={ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Rebuilds the patient and date values that both dataset builders write and compares them
        /// with the file. A change to the patient's id, name, birth date, sex or age, or to the
        /// image time, therefore makes a cached file stale. Acquisition date and time are written
        /// but not compared. Any exception counts as no match.
        /// </summary>
        private static bool ExistingGeneratedMetadataMatches(
            string filePath,
            Patient patient,
            Img image)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                return false;
            }

            try
            {
                var dicomFile = DicomFile.Open(filePath, Encoding.UTF8);
                var dataset = dicomFile.Dataset;
                // A null image time yields empty date and time strings. Those match only when the
                // stored tags are blank or absent.
                var imageTime = GetImageDateTime(image);
                var imageDate = imageTime?.ToString("yyyyMMdd") ?? string.Empty;
                var imageTimeText = imageTime?.ToString("HHmmss") ?? string.Empty;
                // Identifiers are trimmed to 64 characters exactly as in the builders; otherwise a
                // long name would never match what was written.
                return DicomStringTagMatches(
                           dataset,
                           DicomTag.PatientID,
                           TrimDicomText(BuildPatientId(patient, image), 64)) &&
                       DicomStringTagMatches(
                           dataset,
                           DicomTag.PatientName,
                           TrimDicomText(BuildPatientName(patient, image), 64)) &&
                       DicomOptionalStringTagMatches(
                           dataset,
                           DicomTag.PatientBirthDate,
                           BuildPatientBirthDate(patient, image)) &&
                       DicomOptionalStringTagMatches(
                           dataset,
                           DicomTag.PatientSex,
                           BuildPatientSex(patient, image)) &&
                       DicomOptionalStringTagMatches(
                           dataset,
                           DicomTag.PatientAge,
                           imageTime == null ? null : DicomPatientMetadata.BuildPatientAge(patient, image, imageTime.Value)) &&
                       DicomStringTagMatches(dataset, DicomTag.StudyDate, imageDate) &&
                       DicomStringTagMatches(dataset, DicomTag.SeriesDate, imageDate) &&
                       DicomStringTagMatches(dataset, DicomTag.ContentDate, imageDate) &&
                       DicomStringTagMatches(dataset, DicomTag.StudyTime, imageTimeText) &&
                       DicomStringTagMatches(dataset, DicomTag.SeriesTime, imageTimeText) &&
                       DicomStringTagMatches(dataset, DicomTag.ContentTime, imageTimeText);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(
                    $"[CloudDicomRetrieveMaterializationService.ExistingGeneratedMetadataMatches]: file={filePath}, image={image?.Id}, match=false, error={ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Returns the normalized file type only when it is unsupported. It returns null for a
        /// blank type, for DCM or PDF in any case, and for a supported pixel-source type. The
        /// result only selects the unsupported-original-format failure code.
        /// </summary>
        private static string GetUnsupportedNativeFileType(Img image)
        {
            var fileType = NormalizeText(image?.FileType);
            if (string.IsNullOrWhiteSpace(fileType) ||
                string.Equals(fileType, "DCM", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(fileType, "PDF", StringComparison.OrdinalIgnoreCase) ||
                IsSupportedGeneratedDicomPixelSource(fileType))
            {
                return null;
            }

            return fileType;
        }

        /// <summary>
        /// Missing tags and null expected values both become empty text, so an absent tag matches
        /// an empty expectation. Otherwise the comparison is exact and case-sensitive. Example:
        /// expected L and stored l gives false.
        /// </summary>
        private static bool DicomStringTagMatches(DicomDataset dataset, DicomTag tag, string expectedValue)
        {
            var actual = GetDicomString(dataset, tag) ?? string.Empty;
            var expected = NormalizeText(expectedValue) ?? string.Empty;
            return string.Equals(actual, expected, StringComparison.Ordinal);
        }

        /// <summary>
        /// When the expected value is blank, the tag must be missing or blank; this mirrors the
        /// builders, which add optional tags only when they are non-blank. A non-blank expectation
        /// needs an exact ordinal match.
        /// </summary>
        private static bool DicomOptionalStringTagMatches(DicomDataset dataset, DicomTag tag, string expectedValue)
        {
            var expected = NormalizeText(expectedValue);
            var actual = GetDicomString(dataset, tag);
            if (string.IsNullOrWhiteSpace(expected))
            {
                return string.IsNullOrWhiteSpace(actual);
            }

            return string.Equals(actual, expected, StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns null when the dataset or tag is missing, or when reading a single string value
        /// throws. Values pass through NormalizeText, so every comparison in this class sees
        /// normalized text.
        /// </summary>
        private static string GetDicomString(DicomDataset dataset, DicomTag tag)
        {
            if (dataset == null || !dataset.Contains(tag))
            {
                return null;
            }

            try
            {
                return NormalizeText(dataset.GetSingleValueOrDefault<string>(tag, null));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// SHA-256 yields 32 bytes, written as 64 hex digits. Uri.IsHexDigit accepts both upper and
        /// lower case, so either case passes.
        /// </summary>
        private static bool IsSha256Hex(string value)
        {
            return !string.IsNullOrWhiteSpace(value) &&
                   value.Length == 64 &&
                   value.All(Uri.IsHexDigit);
        }

        /// <summary>
        /// Produces 8-bit RGB pixels for the wrapper. It first tries the rendered source hint for
        /// this URL state, decoding it directly or, when the bytes are a PDF, through a first-page
        /// image. Any exception there is logged, and the document payload is tried instead. The
        /// payload bytes are decoded by TryDecodeImageDocumentSourceAsync. Failures come back as
        /// coded results, except exceptions from the payload read other than the filtered IO and
        /// access errors.
        /// </summary>
        private static async Task<GeneratedDicomSourceImageResult> TryLoadGeneratedDicomPixelSourceAsync(
            Img image,
            LocalDicomRetrieveCriteria criteria,
            string hdUrlState)
        {
            if (image == null || image.Id == Guid.Empty)
            {
                return CreateGeneratedSourceImageFailure("input-missing", "image-is-required");
            }

            // The image's rotation is resolved once here and reused by every branch below when the
            // requested rotation is applied.
            var rotationSteps = DicomRenderedImageSourceService.ResolveRotationSteps(image);
            var renderedSourceHint = DicomRenderedImageSourceService.TryResolveSourceHint(image, hdUrlState);
            if (renderedSourceHint != null)
            {
                try
                {
                    // A hint without a signed rendered rotation is resolved again from the
                    // rendered pixel source, so that the chosen hint carries rotation information.
                    // The log line below records when this changed the hint.
                    var renderedSourceWithRenderedRotation = DicomRenderedImageSourceService.HasSignedRenderedRotation(renderedSourceHint)
                        ? renderedSourceHint
                        : DicomRenderedImageSourceService.ResolveSourceHint(
                            image,
                            DicomRenderedImageSourceService.ResolveRenderedPixelSource(image, hdUrlState),
                            hdUrlState);
                    if (!renderedSourceWithRenderedRotation.Equals(renderedSourceHint))
                    {
                        Debug.WriteLine(
                            "[CloudDicomRetrieveMaterializationService.TryLoadGeneratedDicomPixelSourceAsync]: "
                                + $"rendered-source-add-rotation selectedKind={renderedSourceWithRenderedRotation.Kind}, renderedRotationSource={renderedSourceWithRenderedRotation.RotationSteps?.Source ?? "none"}, previousSelectedKind={renderedSourceHint.Kind}.");
                    }

                    using (var renderedStream = DicomRenderedImageSourceService.OpenSourceHintStream(renderedSourceWithRenderedRotation))
                    {
                        // The fallback label names the source in read diagnostics when the image
                        // has no file type.
                        var renderedBytes = await ReadAllBytesAsync(renderedStream, NormalizeText(image.FileType) ?? "rendered")
                            .ConfigureAwait(false);
                        var decoded = await TryDecodeRgbPixelSourceAsync(renderedBytes, NormalizeText(image.FileType) ?? "rendered")
                            .ConfigureAwait(false);
                        // Direct decoding wins: a decodable rendered image returns here, and the
                        // PDF branches are not tried. Source length, bytes read and hash all
                        // describe the rendered bytes.
                        if (decoded != null)
                        {
                            // The requested rotation is applied to the decoded RGB buffer, so Rows
                            // and Columns take the rotated size.
                            var rotatedDecoded = ApplyRequestedRotationIfNeeded(decoded, criteria, rotationSteps);
                            return CreateGeneratedSourceImageSuccess(
                                new GeneratedDicomSourceImage
                                {
                                    Rows = (ushort)rotatedDecoded.Height,
                                    Columns = (ushort)rotatedDecoded.Width,
                                    RgbPixels = rotatedDecoded.Rgb,
                                    SourceFileType = NormalizeText(image.FileType) ?? "rendered",
                                    SourceKind = renderedSourceWithRenderedRotation.Kind,
                                    SourceFileLength = (ulong)renderedBytes.Length,
                                    SourceBytesRead = (ulong)renderedBytes.Length,
                                    SourceContentSha256 = ComputeSha256Hex(renderedBytes)
                                });
                        }

                        // Taken only by rendered bytes that are not labelled PDF but contain PDF
                        // content. It produces a first-page image of the PDF, rotated as far as
                        // the PDF source allows.
                        if (!string.Equals(renderedSourceWithRenderedRotation.Kind, DicomRenderedImageSourceService.KindPdf, StringComparison.Ordinal) &&
                            CloudPdfFirstPagePointGenerator.LooksLikePdf(renderedBytes))
                        {
                            byte[] pdfFirstPageWithRenderedRotation;
                            var pdfRenderRotationSteps = ResolvePdfRenderRotationSteps(rotationSteps);
                            var pdfRotatedSource = await TryLoadVirtualPdfSourceAsync(
                                    image,
                                    renderedSourceWithRenderedRotation,
                                    renderedBytes,
                                    NormalizeText(image.FileType) ?? "rendered",
                                    pdfRenderRotationSteps,
                                    criteria)
                                .ConfigureAwait(false);
                            if (pdfRotatedSource.ReadSucceeded)
                            {
                                byte[] pdfFirstPageBytes;
                                // A first-page preview already has its rotation applied, so its
                                // bytes are used as they are. Any other selection renders the
                                // first page through the sidecar cache, keyed by the image and the
                                // document bytes.
                                var pdfFirstPageIsRotated = string.Equals(
                                    pdfRotatedSource.Source.SelectedKind,
                                    VirtualPdfSourceSelectedKindFirstPagePreview,
                                    StringComparison.Ordinal);
                                if (string.Equals(
                                        pdfRotatedSource.Source.SelectedKind,
                                        VirtualPdfSourceSelectedKindFirstPagePreview,
                                        StringComparison.Ordinal))
                                {
                                    pdfFirstPageBytes = pdfRotatedSource.Source.DocumentBytes;
                                }
                                else
                                {
                                    var pdfFirstPageResult = await CloudPdfFirstPagePointGenerator.GenerateIfNeededAsync(
                                            pdfRotatedSource.Source.DocumentBytes,
                                            CloudPdfFirstPagePointGenerator.ResolveSidecarCacheKey(image, pdfRotatedSource.Source.DocumentBytes),
                                            CloudPdfFirstPagePointGenerator.ResolveFileNamePrefix(image))
                                        .ConfigureAwait(false);
                                    pdfFirstPageBytes = pdfFirstPageResult.ReadSucceeded
                                        ? pdfFirstPageResult.FirstPageBytes
                                        : null;
                                }
                                if (pdfFirstPageBytes != null && pdfFirstPageBytes.Length > 0)
                                {
                                    // A non-preview page still needs the rendered rotation and
                                    // overlay applied, once, before decoding.
                                    pdfFirstPageWithRenderedRotation = pdfFirstPageIsRotated
                                        ? pdfFirstPageBytes
                                        : ApplyRenderedRotationAndOverlayToFirstPage(
                                            pdfFirstPageBytes,
                                            pdfRotatedSource.Source.AppliedRotationSteps,
                                            image);
                                    // When the PDF source applied a non-zero rotation taken from
                                    // metadata, the requested rotation is not applied again;
                                    // otherwise it would be added on top of the rotation already
                                    // applied.
                                    var skipRotatedPdfRenderedFallback =
                                        HasNonZeroRotation(pdfRotatedSource.Source.AppliedRotationSteps) &&
                                        pdfRotatedSource.Source.AppliedRotationSteps != null &&
                                        pdfRotatedSource.Source.AppliedRotationSteps.HasMetadataSource;
                                    using (var pdfFirstPageStream = new MemoryStream(pdfFirstPageWithRenderedRotation, writable: false))
                                    {
                                        var pdfFirstPageDecoded = TryDecodeStreamDecoderRgbPixelSource(
                                            pdfFirstPageStream,
                                            NormalizeText(image.FileType) ?? "PDF");
                                        if (pdfFirstPageDecoded != null)
                                        {
                                            var rotatedPdfDecoded = skipRotatedPdfRenderedFallback
                                                ? pdfFirstPageDecoded
                                                : ApplyRequestedRotationIfNeeded(pdfFirstPageDecoded, criteria, rotationSteps);
                                            // Length, bytes read and hash come from the PDF source
                                            // rather than from the rendered bytes, so the hash
                                            // recorded in the wrapper's provenance describes the
                                            // PDF content.
                                            return CreateGeneratedSourceImageSuccess(
                                                new GeneratedDicomSourceImage
                                                {
                                                    Rows = (ushort)rotatedPdfDecoded.Height,
                                                    Columns = (ushort)rotatedPdfDecoded.Width,
                                                    RgbPixels = rotatedPdfDecoded.Rgb,
                                                    SourceFileType = NormalizeText(image.FileType) ?? "PDF",
                                                    SourceKind = DicomRenderedImageSourceService.KindPdfFirstPage,
                                                    SourceFileLength = pdfRotatedSource.Source.SourceFileLength,
                                                    SourceBytesRead = pdfRotatedSource.Source.SourceBytesRead,
                                                    SourceContentSha256 = pdfRotatedSource.Source.SourceContentSha256
                                                });
                                        }
                                    }
                                }
                            }
                        }

                        // Second PDF attempt, reached when the first did not return, including
                        // when the hint kind is KindPdf. The raw rendered bytes are rendered
                        // straight to a first page. A hint already labelled as a first page is
                        // skipped, because its bytes were already handed to the direct decoder
                        // above.
                        if (!string.Equals(
                                renderedSourceWithRenderedRotation.Kind,
                                DicomRenderedImageSourceService.KindPdfFirstPage,
                                StringComparison.Ordinal) &&
                            CloudPdfFirstPagePointGenerator.LooksLikePdf(renderedBytes))
                        {
                            var pdfFirstPage = await CloudPdfFirstPagePointGenerator.GenerateIfNeededAsync(
                                    renderedBytes,
                                    CloudPdfFirstPagePointGenerator.ResolveSidecarCacheKey(image, renderedBytes),
                                    CloudPdfFirstPagePointGenerator.ResolveFileNamePrefix(image))
                                .ConfigureAwait(false);
                            if (pdfFirstPage.ReadSucceeded)
                            {
                                using (var pdfFirstPageStream = new MemoryStream(pdfFirstPage.FirstPageBytes, writable: false))
                                {
                                    var pdfFirstPageDecoded = TryDecodeStreamDecoderRgbPixelSource(pdfFirstPageStream, "PDF");
                                    if (pdfFirstPageDecoded != null)
                                    {
                                        // The requested rotation is always applied on this route,
                                        // because no rotation argument was given when this page
                                        // was rendered.
                                        var rotatedPdfDecoded = ApplyRequestedRotationIfNeeded(pdfFirstPageDecoded, criteria, rotationSteps);
                                        return CreateGeneratedSourceImageSuccess(
                                            new GeneratedDicomSourceImage
                                            {
                                                Rows = (ushort)rotatedPdfDecoded.Height,
                                                Columns = (ushort)rotatedPdfDecoded.Width,
                                                RgbPixels = rotatedPdfDecoded.Rgb,
                                                SourceFileType = NormalizeText(image.FileType) ?? "PDF",
                                                SourceKind = DicomRenderedImageSourceService.KindPdfFirstPage,
                                                SourceFileLength = (ulong)renderedBytes.Length,
                                                SourceBytesRead = (ulong)renderedBytes.Length,
                                                SourceContentSha256 = ComputeSha256Hex(renderedBytes)
                                            });
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure on the rendered path is logged and the method continues to the
                    // document payload. The payload is also used when no rendered branch returned.
                    Debug.WriteLine(
                        "[CloudDicomRetrieveMaterializationService.TryLoadGeneratedDicomPixelSourceAsync]: "
                            + $"rendered-source-failed kind={NormalizeText(renderedSourceHint.Kind) ?? "missing"}, error={ex.Message}");
                }
            }

            byte[] documentBytes;
            // Payload route, reached when there is no rendered hint or when the rendered path
            // produced nothing.
            if (DicomDocumentPayloadService.TryResolveDocumentPayload(image, out var documentPayload) && documentPayload != null)
            {
                try
                {
                    using (var payloadStream = documentPayload.OpenStream())
                    {
                        documentBytes = await ReadAllBytesAsync(payloadStream, NormalizeText(image.FileType) ?? "PDF")
                            .ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                    when (DicomRenderedImageSourceService.HasSourceHint(image, hdUrlState) &&
                          (ex is FileNotFoundException || ex is DirectoryNotFoundException || ex is IOException))
                {
                    // File, directory and other IO errors that occur while a rendered hint exists
                    // are reported as the rendered source being unavailable, with the URL state,
                    // layout and cache root in the detail. These exceptions are all IOExceptions,
                    // so without a hint they fall through to the next clause.
                    return CreateGeneratedSourceImageFailure(
                        "generated-wrapper-source-unavailable",
                        $"rendered-source-unavailable-no-document-payload: {ex.Message}; hdUrlState={hdUrlState}; renderedLayout={DicomRenderedImageSourceService.DescribeLayout(hdUrlState).LayoutKind}; cacheRoot={documentPayload.SourceCacheRootPath ?? "none"}");
                }
                catch (Exception ex)
                    when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // Without a hint, IO and access errors become content-source-unavailable.
                    // Other exception types are not caught here.
                    return CreateGeneratedSourceImageFailure(
                        "content-source-unavailable",
                        $"{ex.GetType().Name}: {ex.Message}");
                }
            }
            else
            {
                // The payload's own failure code is kept when it has one.
                var payloadFailureCode = documentPayload?.FailureCode ?? "missing-content-source";
                if (DicomRenderedImageSourceService.HasSourceHint(image, hdUrlState))
                {
                    var renderedPayloadLayout = DicomRenderedImageSourceService.DescribeLayout(hdUrlState);
                    var renderedPayloadFailureCode = NormalizeText(payloadFailureCode) ?? "generated-wrapper-source-unavailable";
                    var renderedPayloadFailureDetail = NormalizeText(documentPayload?.FailureDetail);
                    // Both detail forms carry the URL state and the rendered layout; the first
                    // also keeps the payload's own detail.
                    if (!string.IsNullOrWhiteSpace(renderedPayloadFailureDetail))
                    {
                        renderedPayloadFailureDetail =
                            $"rendered-source-unavailable-no-document-payload: {renderedPayloadFailureDetail}; hdUrlState={NormalizeText(hdUrlState) ?? "unknown"}; renderedLayout={renderedPayloadLayout.LayoutKind}";
                    }
                    else
                    {
                        renderedPayloadFailureDetail =
                            $"rendered-source-unavailable-no-document-payload; hdUrlState={NormalizeText(hdUrlState) ?? "unknown"}; renderedLayout={renderedPayloadLayout.LayoutKind}";
                    }

                    return CreateGeneratedSourceImageFailure(
                        renderedPayloadFailureCode,
                        renderedPayloadFailureDetail);
                }

                return CreateGeneratedSourceImageFailure(
                    payloadFailureCode,
                    documentPayload?.FailureDetail);
            }

            // Decodes the payload bytes as an image and passes the payload's source label on as
            // the reported kind.
            return await TryDecodeImageDocumentSourceAsync(
                    image,
                    criteria,
                    documentBytes,
                    NormalizeText(image.FileType) ?? "ready-payload",
                    rotationSteps,
                    documentPayload?.SourceLabel)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Loads PDF bytes for encapsulation. A rendered hint whose bytes look like a PDF is tried
        /// first through TryCreateGeneratedSourceDocumentFromBytesAsync; otherwise, or on failure,
        /// the document payload is used. If that helper rejects the payload, the raw bytes are
        /// still accepted when their PDF layout is supported and they fit within
        /// MaxEncapsulatedPdfBytes.
        /// </summary>
        private static async Task<GeneratedDicomSourceDocumentResult> TryLoadEncapsulatedPdfSourceAsync(
            Img image,
            LocalDicomRetrieveCriteria criteria,
            string hdUrlState)
        {
            if (image == null || image.Id == Guid.Empty)
            {
                return CreateGeneratedSourceDocumentFailure("input-missing", "image-is-required");
            }

            var rotationSteps = DicomRenderedImageSourceService.ResolveRotationSteps(image);
            var renderedSourceHint = DicomRenderedImageSourceService.TryResolveSourceHint(image, hdUrlState);
            if (renderedSourceHint != null)
            {
                try
                {
                    // Same hint adjustment as in the pixel loader, so both paths read the hint
                    // with rendered rotation attached.
                    var renderedSourceWithRenderedRotation = DicomRenderedImageSourceService.HasSignedRenderedRotation(renderedSourceHint)
                        ? renderedSourceHint
                        : DicomRenderedImageSourceService.ResolveSourceHint(
                            image,
                            DicomRenderedImageSourceService.ResolveRenderedPixelSource(image, hdUrlState),
                            hdUrlState);
                    if (!renderedSourceWithRenderedRotation.Equals(renderedSourceHint))
                    {
                        Debug.WriteLine(
                            "[CloudDicomRetrieveMaterializationService.TryLoadEncapsulatedPdfSourceAsync]: "
                                + $"rendered-source-add-rotation selectedKind={renderedSourceWithRenderedRotation.Kind}, renderedRotationSource={renderedSourceWithRenderedRotation.RotationSteps?.Source ?? "none"}, previousSelectedKind={renderedSourceHint.Kind}.");
                    }

                    using (var renderedStream = DicomRenderedImageSourceService.OpenSourceHintStream(renderedSourceWithRenderedRotation))
                    {
                        var renderedBytes = await ReadAllBytesAsync(renderedStream, NormalizeText(image.FileType) ?? "rendered")
                            .ConfigureAwait(false);
                        // Rendered bytes that do not look like a PDF are ignored here, and the
                        // document payload is used instead.
                        if (CloudPdfFirstPagePointGenerator.LooksLikePdf(renderedBytes))
                        {
                            // The hint's kind is passed as the source label, so the reported
                            // layout names the rendered source rather than the payload.
                            var wrappedDocument = await TryCreateGeneratedSourceDocumentFromBytesAsync(
                                    image,
                                    criteria,
                                    renderedBytes,
                                    NormalizeText(image.FileType) ?? "PDF",
                                    renderedSourceWithRenderedRotation.Kind,
                                    rotationSteps)
                                .ConfigureAwait(false);
                            if (wrappedDocument.ReadSucceeded)
                            {
                                return wrappedDocument;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(
                        "[CloudDicomRetrieveMaterializationService.TryLoadEncapsulatedPdfSourceAsync]: "
                            + $"rendered-source-failed kind={NormalizeText(renderedSourceHint.Kind) ?? "missing"}, error={ex.Message}");
                }
            }

            // A payload that cannot be resolved ends the attempt with its own code, or with
            // missing-content-source.
            if (!DicomDocumentPayloadService.TryResolveDocumentPayload(image, out var documentPayload) || documentPayload == null)
            {
                return CreateGeneratedSourceDocumentFailure(
                    documentPayload?.FailureCode ?? "missing-content-source",
                    documentPayload?.FailureDetail);
            }

            try
            {
                using (var payloadStream = documentPayload.OpenStream())
                {
                    var documentBytes = await ReadAllBytesAsync(payloadStream, NormalizeText(image.FileType) ?? "PDF")
                        .ConfigureAwait(false);
                    // Here the payload's source label becomes the reported source kind.
                    var source = await TryCreateGeneratedSourceDocumentFromBytesAsync(
                            image,
                            criteria,
                            documentBytes,
                            NormalizeText(image.FileType) ?? "PDF",
                            documentPayload.SourceLabel,
                            rotationSteps)
                        .ConfigureAwait(false);
                    if (source.ReadSucceeded)
                    {
                        return source;
                    }

                    // Layout is checked before size, so an oversized payload with an unsupported
                    // layout reports invalid rather than too-large.
                    if (!HasSupportedPdfPayloadLayout(documentBytes))
                    {
                        return CreateGeneratedSourceDocumentFailure(
                            "virtual-pdf-payload-invalid",
                            $"pdf-payload-invalid; payloadLayout={ClassifyPdfPayloadLayout(documentBytes).LayoutKind}; bytesRead={documentBytes.Length}");
                    }

                    // Example: a supported 90 MiB payload, 94,371,840 bytes, exceeds 83,886,080
                    // and is refused.
                    if (documentBytes.LongLength > MaxEncapsulatedPdfBytes)
                    {
                        return CreateGeneratedSourceDocumentFailure(
                            "virtual-pdf-too-large",
                            $"pdf-payload-too-large; payloadLayout={ClassifyPdfPayloadLayout(documentBytes).LayoutKind}; bytesRead={documentBytes.Length}; maxBytes={MaxEncapsulatedPdfBytes}");
                    }

                    // Raw fallback: the bytes are encapsulated unchanged. The payload's declared
                    // length is preferred over the number of bytes read, so the two values can
                    // differ in the logs.
                    return new GeneratedDicomSourceDocumentResult
                    {
                        Source = new GeneratedDicomSourceDocument
                        {
                            DocumentBytes = documentBytes,
                            SourceFileType = NormalizeText(image.FileType) ?? "PDF",
                            SourceKind = documentPayload.SourceLabel,
                            SourceFileLength = documentPayload.FileLength ?? (ulong)documentBytes.LongLength,
                            SourceBytesRead = (ulong)documentBytes.LongLength,
                            SourceContentSha256 = ComputeSha256Hex(documentBytes)
                        }
                    };
                }
            }
            catch (FileNotFoundException fileNotFoundException)
            {
                // The not-found types must come before IOException, their base class, for the
                // compiler to accept them. All three report content-source-missing.
                return CreateGeneratedSourceDocumentFailure(
                    "content-source-missing",
                    $"{fileNotFoundException.GetType().Name}: {fileNotFoundException.Message}");
            }
            catch (DirectoryNotFoundException directoryNotFoundException)
            {
                return CreateGeneratedSourceDocumentFailure(
                    "content-source-missing",
                    $"{directoryNotFoundException.GetType().Name}: {directoryNotFoundException.Message}");
            }
            catch (IOException ioException)
            {
                return CreateGeneratedSourceDocumentFailure(
                    "content-source-missing",
                    $"{ioException.GetType().Name}: {ioException.Message}");
            }
            catch (UnauthorizedAccessException unauthorizedAccessException)
            {
                return CreateGeneratedSourceDocumentFailure(
                    "content-source-unavailable",
                    $"{unauthorizedAccessException.GetType().Name}: {unauthorizedAccessException.Message}");
            }
            catch (WebException webException)
            {
                return CreateGeneratedSourceDocumentFailure(
                    "content-source-unavailable",
                    $"{webException.GetType().Name}: {webException.Message}");
            }
            catch (Exception exception)
            {
                // Any other exception is reported as virtual-pdf-source-unavailable, with the
                // exception type and message as detail.
                return CreateGeneratedSourceDocumentFailure(
                    "virtual-pdf-source-unavailable",
                    $"{exception.GetType().Name}: {exception.Message}");
            }
        }

        private static GeneratedDicomSourceImageResult CreateGeneratedSourceImageSuccess(
            GeneratedDicomSourceImage source)
        {
            return new GeneratedDicomSourceImageResult
            {
                Source = source
            };
        }

        /// <summary>
        /// The code defaults to generated-wrapper-source-unavailable when blank.
        /// </summary>
        private static GeneratedDicomSourceImageResult CreateGeneratedSourceImageFailure(
            string failureCode,
            string failureDetail)
        {
            return new GeneratedDicomSourceImageResult
            {
                FailureCode = NormalizeText(failureCode) ?? "generated-wrapper-source-unavailable",
                FailureDetail = NormalizeText(failureDetail)
            };
        }

        private static GeneratedDicomSourceDocumentResult CreateGeneratedSourceDocumentSuccess(
            GeneratedDicomSourceDocument source)
        {
            return new GeneratedDicomSourceDocumentResult
            {
                Source = source
            };
        }

        /// <summary>
        /// The code defaults to virtual-pdf-source-unavailable when blank.
        /// </summary>
        private static GeneratedDicomSourceDocumentResult CreateGeneratedSourceDocumentFailure(
            string failureCode,
            string failureDetail)
        {
            return new GeneratedDicomSourceDocumentResult
            {
                FailureCode = NormalizeText(failureCode) ?? "virtual-pdf-source-unavailable",
                FailureDetail = NormalizeText(failureDetail)
            };
        }

        /// <summary>
        /// Builds an uncompressed, explicit-VR little-endian dataset for interleaved 8-bit RGB
        /// pixels. Identity UIDs, patient values and the image time fill the header. Optional
        /// patient and laterality tags are added only when non-blank, which the cache metadata
        /// check relies on. Provenance records the output kind virtual-generated-dicom, which the
        /// provenance check expects for non-PDF identities.
        /// </summary>
        private static DicomDataset BuildGeneratedDicomDataset(
            Patient patient,
            Img image,
            CloudImageDicomIdentity identity,
            GeneratedDicomSourceImage source)
        {
            // Study, series, acquisition and content dates and times all come from the single
            // image time, in yyyyMMdd and HHmmss form. Without a time they are written empty.
            var imageTime = GetImageDateTime(image);
            var imageDate = imageTime?.ToString("yyyyMMdd") ?? string.Empty;
            var imageTimeText = imageTime?.ToString("HHmmss") ?? string.Empty;
            var dataset = new DicomDataset(DicomTransferSyntax.ExplicitVRLittleEndian);
            dataset.Add(DicomTag.SOPClassUID, ResolveGeneratedSopClassUid(identity));
            dataset.Add(DicomTag.SOPInstanceUID, identity.SopInstanceUid);
            dataset.Add(DicomTag.StudyInstanceUID, identity.StudyInstanceUid);
            dataset.Add(DicomTag.SeriesInstanceUID, identity.SeriesInstanceUid);
            // 64 characters is the DICOM length limit for these value types; the cache check trims
            // in the same way.
            dataset.Add(DicomTag.PatientID, TrimDicomText(BuildPatientId(patient, image), 64));
            dataset.Add(DicomTag.PatientName, TrimDicomText(BuildPatientName(patient, image), 64));
            dataset.Add(DicomTag.StudyDate, imageDate);
            dataset.Add(DicomTag.StudyTime, imageTimeText);
            dataset.Add(DicomTag.SeriesDate, imageDate);
            dataset.Add(DicomTag.SeriesTime, imageTimeText);
            dataset.Add(DicomTag.AcquisitionDate, imageDate);
            dataset.Add(DicomTag.AcquisitionTime, imageTimeText);
            dataset.Add(DicomTag.ContentDate, imageDate);
            dataset.Add(DicomTag.ContentTime, imageTimeText);
            dataset.Add(DicomTag.Modality, NormalizeGeneratedDicomModality(image?.ModalityName));
            dataset.Add(DicomTag.ConversionType, "WSD");
            // Two values, stored together as a multi-valued ImageType.
            dataset.Add(DicomTag.ImageType, "DERIVED", "SECONDARY");
            dataset.Add(DicomTag.SeriesNumber, 1);
            dataset.Add(DicomTag.InstanceNumber, 1);
            // Pixel description: 3 samples, RGB, planar configuration 0 (values interleaved per
            // pixel), 8 bits allocated and stored, high bit 7, unsigned. RgbPixels must therefore
            // hold Rows × Columns × 3 bytes; for 640 × 480 that is 921,600 bytes.
            dataset.Add(DicomTag.Rows, source.Rows);
            dataset.Add(DicomTag.Columns, source.Columns);
            dataset.Add(DicomTag.SamplesPerPixel, (ushort)3);
            dataset.Add(DicomTag.PhotometricInterpretation, PhotometricInterpretation.Rgb.Value);
            dataset.Add(DicomTag.PlanarConfiguration, (ushort)0);
            dataset.Add(DicomTag.BitsAllocated, (ushort)8);
            dataset.Add(DicomTag.BitsStored, (ushort)8);
            dataset.Add(DicomTag.HighBit, (ushort)7);
            dataset.Add(DicomTag.PixelRepresentation, (ushort)0);
            dataset.Add(DicomTag.Manufacturer, "DradeZa");
            dataset.Add(DicomTag.ManufacturerModelName, "Local DICOM Hub Generated Wrapper");
            dataset.Add(DicomTag.SoftwareVersions, "LORVIDEX local-dicom-hub");
            dataset.Add(DicomTag.DerivationDescription, "Generated by DradeZa local DICOM hub from cloud image pixels; not an original acquisition DICOM object.");
            dataset.Add(DicomTag.ImageComments, "Source=DradeZa cloud image; generated wrapper for DICOM Query/Retrieve interoperability.");

            var patientBirthDate = BuildPatientBirthDate(patient, image);
            if (!string.IsNullOrWhiteSpace(patientBirthDate))
            {
                dataset.Add(DicomTag.PatientBirthDate, patientBirthDate);
            }

            var patientSex = BuildPatientSex(patient, image);
            if (!string.IsNullOrWhiteSpace(patientSex))
            {
                dataset.Add(DicomTag.PatientSex, patientSex);
            }

            var patientAge = imageTime == null ? null : DicomPatientMetadata.BuildPatientAge(patient, image, imageTime.Value);
            if (!string.IsNullOrWhiteSpace(patientAge))
            {
                dataset.Add(DicomTag.PatientAge, patientAge);
            }

            // Laterality and ImageLaterality receive the same value here, whereas the PDF builder
            // sets only Laterality.
            var laterality = NormalizeLaterality(image?.Eye);
            if (!string.IsNullOrWhiteSpace(laterality))
            {
                dataset.Add(DicomTag.Laterality, laterality);
                dataset.Add(DicomTag.ImageLaterality, laterality);
            }

            var modality = TrimDicomText(image?.ModalityName, 64);
            if (!string.IsNullOrWhiteSpace(modality))
            {
                dataset.Add(DicomTag.SeriesDescription, modality);
            }

            // The recorded file type prefers the image's own type over the source's.
            AddGeneratedDicomProvenance(
                dataset,
                image,
                identity,
                "virtual-generated-dicom",
                NormalizeText(image?.FileType) ?? source.SourceFileType,
                source.SourceContentSha256,
                source.SourceFileLength);

            // Pixel data is created after Rows, Columns and the bit tags are set, because fo-dicom
            // reads them from the dataset when creating pixel data. A single frame holds the whole
            // buffer.
            var pixelData = DicomPixelData.Create(dataset, true);
            pixelData.AddFrame(new MemoryByteBuffer(source.RgbPixels));

            return dataset;
        }

        /// <summary>
        /// Builds an encapsulated-PDF dataset: modality DOC, the PDF MIME type, a title derived
        /// from the image, and the document bytes unchanged. It has no pixel module. Its provenance
        /// uses the output kind virtual-encapsulated-pdf-dicom, which the provenance check requires
        /// for PDF identities.
        /// </summary>
        private static DicomDataset BuildEncapsulatedPdfDicomDataset(
            Patient patient,
            Img image,
            CloudImageDicomIdentity identity,
            GeneratedDicomSourceDocument source)
        {
            var imageTime = GetImageDateTime(image);
            var imageDate = imageTime?.ToString("yyyyMMdd") ?? string.Empty;
            var imageTimeText = imageTime?.ToString("HHmmss") ?? string.Empty;
            var dataset = new DicomDataset(DicomTransferSyntax.ExplicitVRLittleEndian);
            dataset.Add(DicomTag.SOPClassUID, ResolveGeneratedSopClassUid(identity));
            dataset.Add(DicomTag.SOPInstanceUID, identity.SopInstanceUid);
            dataset.Add(DicomTag.StudyInstanceUID, identity.StudyInstanceUid);
            dataset.Add(DicomTag.SeriesInstanceUID, identity.SeriesInstanceUid);
            dataset.Add(DicomTag.PatientID, TrimDicomText(BuildPatientId(patient, image), 64));
            dataset.Add(DicomTag.PatientName, TrimDicomText(BuildPatientName(patient, image), 64));
            dataset.Add(DicomTag.StudyDate, imageDate);
            dataset.Add(DicomTag.StudyTime, imageTimeText);
            dataset.Add(DicomTag.SeriesDate, imageDate);
            dataset.Add(DicomTag.SeriesTime, imageTimeText);
            dataset.Add(DicomTag.AcquisitionDate, imageDate);
            dataset.Add(DicomTag.AcquisitionTime, imageTimeText);
            dataset.Add(DicomTag.ContentDate, imageDate);
            dataset.Add(DicomTag.ContentTime, imageTimeText);
            dataset.Add(DicomTag.Modality, "DOC");
            dataset.Add(DicomTag.ConversionType, "WSD");
            dataset.Add(DicomTag.SeriesNumber, 1);
            dataset.Add(DicomTag.InstanceNumber, 1);
            dataset.Add(DicomTag.Manufacturer, "DradeZa");
            dataset.Add(DicomTag.ManufacturerModelName, "Local DICOM Hub Generated Wrapper");
            dataset.Add(DicomTag.SoftwareVersions, "LORVIDEX local-dicom-hub");
            dataset.Add(DicomTag.DocumentTitle, BuildPdfDocumentTitle(image));
            dataset.Add(DicomTag.MIMETypeOfEncapsulatedDocument, "application/pdf");
            // Burned-in annotation YES and verification UNVERIFIED are the same for every
            // generated document.
            dataset.Add(DicomTag.BurnedInAnnotation, "YES");
            dataset.Add(DicomTag.VerificationFlag, "UNVERIFIED");
            dataset.Add(DicomTag.DerivationDescription, "Generated by DradeZa local DICOM hub from cloud PDF payload; not an original acquisition DICOM object.");

            var patientBirthDate = BuildPatientBirthDate(patient, image);
            if (!string.IsNullOrWhiteSpace(patientBirthDate))
            {
                dataset.Add(DicomTag.PatientBirthDate, patientBirthDate);
            }

            var patientSex = BuildPatientSex(patient, image);
            if (!string.IsNullOrWhiteSpace(patientSex))
            {
                dataset.Add(DicomTag.PatientSex, patientSex);
            }

            var patientAge = imageTime == null ? null : DicomPatientMetadata.BuildPatientAge(patient, image, imageTime.Value);
            if (!string.IsNullOrWhiteSpace(patientAge))
            {
                dataset.Add(DicomTag.PatientAge, patientAge);
            }

            var laterality = NormalizeLaterality(image?.Eye);
            if (!string.IsNullOrWhiteSpace(laterality))
            {
                dataset.Add(DicomTag.Laterality, laterality);
            }

            var modality = TrimDicomText(image?.ModalityName, 64);
            if (!string.IsNullOrWhiteSpace(modality))
            {
                dataset.Add(DicomTag.SeriesDescription, modality);
            }

            AddGeneratedDicomProvenance(
                dataset,
                image,
                identity,
                "virtual-encapsulated-pdf-dicom",
                NormalizeText(image?.FileType) ?? source.SourceFileType,
                source.SourceContentSha256,
                source.SourceFileLength);

            // Records the document's own byte count; example: a 1,048,576-byte PDF is recorded as
            // 1048576.
            dataset.Add(
                DicomTag.EncapsulatedDocumentLength,
                (uint)source.DocumentBytes.Length);
            // Added last, as an OB element holding the bytes as given.
            dataset.Add(
                new DicomOtherByte(
                    DicomTag.EncapsulatedDocument,
                    source.DocumentBytes));

            return dataset;
        }
    }
}
