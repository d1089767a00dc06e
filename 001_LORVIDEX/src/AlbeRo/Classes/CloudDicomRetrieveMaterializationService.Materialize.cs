/*
 * Turns a study-level retrieve request into local DICOM instances drawn from the cloud image
 * store. TryMaterializeAsync walks candidate patients for the study, loads each patient's cloud
 * images and keeps those whose API identity matches the criteria. For each kept image it either
 * downloads and verifies the DICOM original or falls back to a generated wrapper DICOM. One set of
 * SOP Instance UIDs, seeded from the caller's exclusions, is shared by both paths so a SOP is
 * never returned twice. Skips, failures and successes are each logged through
 * AppendRetrieveDiagnosticAsync, and TryComputeFileSha256Async hashes a stored file into hex.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using FellowOakDicom;
using FellowOakDicom.Imaging;
using FellowOakDicom.Imaging.Codec;
using Windows.ApplicationModel;
using Windows.Storage;
using AlbeRo.Classes;
using AlbeRo.Entities;
using CSJ2K;
using CSJ2K.Util;

namespace AlbeRo.Classes
{
    internal sealed partial class CloudDicomRetrieveMaterializationService
    {
        /// <summary>
        /// Returns at most maxResults instances; both loops test the count before each step, so
        /// work stops as soon as the limit is reached.
        /// </summary>
        public async Task<IReadOnlyList<LocalDicomRetrieveInstance>> TryMaterializeAsync(
            LocalDicomRetrieveCriteria criteria,
            int maxResults,
            ISet<string> excludedSopInstanceUids)
        {
            // A null criteria or a maxResults of zero or less returns an empty list without
            // writing any diagnostic.
            if (criteria == null || maxResults <= 0)
            {
                return Array.Empty<LocalDicomRetrieveInstance>();
            }

            // Without a signed-in mobile service user, no cloud lookup is attempted and the skip
            // is logged.
            if (App.aMobileServiceUser == null)
            {
                await AppendRetrieveDiagnosticAsync("skip", criteria, null, "cloud-auth-unavailable", null);
                return Array.Empty<LocalDicomRetrieveInstance>();
            }

            // The study UID is normalized before the blank check, so a whitespace-only value also
            // ends the call here.
            string normalizedStudyUid = NormalizeText(criteria.StudyInstanceUid);
            if (string.IsNullOrWhiteSpace(normalizedStudyUid))
            {
                await AppendRetrieveDiagnosticAsync("skip", criteria, null, "missing-study-instance-uid", null);
                return Array.Empty<LocalDicomRetrieveInstance>();
            }

            // The exclusions are copied into a new set, so the caller's set is not changed as SOPs
            // get resolved; blank entries are dropped and matching ignores case. For example,
            // {"1.2.3", " "} becomes {"1.2.3"}.
            var resolvedSopInstanceUids = excludedSopInstanceUids == null
                ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(excludedSopInstanceUids.Where(value => !string.IsNullOrWhiteSpace(value)), StringComparer.OrdinalIgnoreCase);
            var materialized = new List<LocalDicomRetrieveInstance>();
            IReadOnlyList<Guid> candidatePatientIds = await LoadCandidatePatientIdsAsync(normalizedStudyUid);
            // An empty list, not null, is returned when no cloud patient is found for the study.
            if (candidatePatientIds.Count == 0)
            {
                await AppendRetrieveDiagnosticAsync("unavailable", criteria, null, "no-cloud-patient-candidate", null);
                return materialized;
            }

            // Only the first MaxCandidatePatients candidates are searched, even when fewer than
            // maxResults instances have been found.
            foreach (Guid patientId in candidatePatientIds.Take(MaxCandidatePatients))
            {
                if (materialized.Count >= maxResults)
                {
                    break;
                }

                System.Collections.ObjectModel.ObservableCollection<Img> imgs;
                try
                {
                    // A failure loading one patient's images is logged, and the loop moves on to
                    // the next patient instead of ending the whole retrieve.
                    imgs = await ApiService.Instance.LoadImgsAsync(patientId).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    await AppendRetrieveDiagnosticAsync("error", criteria, null, "load-imgs-exception patientId=" + patientId, exception);
                    continue;
                }

                // A remembered context is reused when one exists; otherwise a Patient carrying
                // only the Id is hydrated, and the result is stored back for later lookups.
                Patient patient = CloudDicomQueryService.Instance.GetRememberedPatientContext(patientId) ?? new Patient
                {
                    Id = patientId
                };
                patient = await DicomPatientMetadata.TryHydratePatientAsync(patient, "DicomRetrieve", "cloud-materialize-patient-metadata-error").ConfigureAwait(false);
                CloudDicomQueryService.Instance.RememberPatientContext(patient);

                // A null image collection counts as empty, and each patient contributes at most
                // MaxCandidateImagesPerPatient images.
                foreach (Img image in ((IEnumerable<Img>)imgs ?? Array.Empty<Img>()).Take(MaxCandidateImagesPerPatient))
                {
                    if (materialized.Count >= maxResults)
                    {
                        break;
                    }

                    if (!IsCandidateCloudImage(image))
                    {
                        continue;
                    }

                    // Images with no loadable identity, or one that does not match the criteria,
                    // are skipped without a diagnostic.
                    CloudImageDicomIdentity imageIdentity = await TryLoadCloudImageIdentityAsync(patient, image, criteria);
                    if (imageIdentity == null || !MatchesRequestedIdentity(criteria, imageIdentity))
                    {
                        continue;
                    }

                    // This covers both the caller's exclusions and SOPs already materialized
                    // earlier in this call.
                    if (resolvedSopInstanceUids.Contains(imageIdentity.SopInstanceUid))
                    {
                        await AppendRetrieveDiagnosticAsync("skip", criteria, image, "duplicate-sop-already-resolved sopInstanceUid=" + imageIdentity.SopInstanceUid, null);
                        continue;
                    }

                    bool materializedThisImage = false;
                    // Stays true unless the downloaded file contradicts the API identity; in that
                    // case no generated wrapper is made for the image.
                    bool shouldTryGeneratedFallback = true;
                    string hdUrlState = LocalDicomRepositoryService.DescribeCloudHdUrlDiagnosticState(image.HdImgUrl);
                    // The download path needs both a DCM file type (any case) and a hd URL state
                    // that counts as a downloadable original.
                    if (string.Equals(image.FileType, "DCM", StringComparison.OrdinalIgnoreCase)
                        && IsDownloadableCloudOriginal(hdUrlState))
                    {
                        StorageFile localFile = await TryEnsureLocalOriginalAsync(image, criteria, hdUrlState);
                        // A null file means the download did not succeed; the generated fallback
                        // below stays allowed.
                        if (localFile != null)
                        {
                            // The downloaded file is reread so that the instance reports the
                            // identity stored in the file itself and not only what the API claims.
                            MaterializedDicomIdentity materializedIdentity = TryReadMaterializedDicomIdentity(localFile.Path);
                            if (materializedIdentity == null)
                            {
                                await AppendRetrieveDiagnosticAsync("unavailable", criteria, image, "downloaded-file-not-dicom path=" + localFile.Path, null);
                            }
                            else
                            {
                                // A file whose study, series or SOP disagrees with the API
                                // identity is logged with both values side by side and is not
                                // returned.
                                if (!MatchesVerifiedFileIdentity(criteria, imageIdentity, materializedIdentity))
                                {
                                    await AppendRetrieveDiagnosticAsync(
                                        "unavailable",
                                        criteria,
                                        image,
                                        "identity-mismatch apiStudy=" + imageIdentity.StudyInstanceUid
                                        + " apiSeries=" + (NormalizeText(imageIdentity.SeriesInstanceUid) ?? "(none)")
                                        + " apiSop=" + imageIdentity.SopInstanceUid
                                        + " fileStudy=" + materializedIdentity.StudyInstanceUid
                                        + " fileSeries=" + materializedIdentity.SeriesInstanceUid
                                        + " fileSop=" + materializedIdentity.SopInstanceUid,
                                        null);
                                    shouldTryGeneratedFallback = false;
                                }
                                else
                                {
                                    // The file's SOP UID is recorded, which is the value the
                                    // returned instance carries.
                                    resolvedSopInstanceUids.Add(materializedIdentity.SopInstanceUid);
                                    materialized.Add(new LocalDicomRetrieveInstance
                                    {
                                        SopInstanceUid = materializedIdentity.SopInstanceUid,
                                        StudyInstanceUid = materializedIdentity.StudyInstanceUid,
                                        SeriesInstanceUid = materializedIdentity.SeriesInstanceUid,
                                        SopClassUid = materializedIdentity.SopClassUid,
                                        TransferSyntaxUid = materializedIdentity.TransferSyntaxUid,
                                        FilePath = localFile.Path,
                                        InstanceNumber = materializedIdentity.InstanceNumber,
                                        ResultSource = "unified-cloud",
                                        RetrieveAvailability = "cloud-materialized",
                                        MaterializationDetail = "imageId=" + image.Id + " hdUrlState=" + hdUrlState
                                    });
                                    materializedThisImage = true;
                                    await AppendRetrieveDiagnosticAsync("materialized", criteria, image, "sopInstanceUid=" + materializedIdentity.SopInstanceUid + " path=" + localFile.Path, null);
                                }
                            }
                        }
                    }
                    else
                    {
                        // A DCM image without a downloadable original is logged here; non-DCM
                        // images go to the fallback without a log at this point.
                        if (string.Equals(image.FileType, "DCM", StringComparison.OrdinalIgnoreCase))
                        {
                            await AppendRetrieveDiagnosticAsync("unavailable", criteria, image, "no-dicom-original hdUrlState=" + hdUrlState, null);
                        }
                    }

                    // The fallback runs when no original was added and no identity mismatch was
                    // seen: on a failed download, on a file that is not DICOM, or on a non-DCM
                    // image. It is skipped if the API SOP UID is already resolved.
                    if (!materializedThisImage && shouldTryGeneratedFallback && !resolvedSopInstanceUids.Contains(imageIdentity.SopInstanceUid))
                    {
                        GeneratedDicomMaterializationResult generatedResult = await TryGenerateWrappedDicomAsync(patient, image, imageIdentity, criteria, hdUrlState);
                        // A null result, or one with no Materialization, adds nothing for this
                        // image.
                        GeneratedDicomMaterialization generated = generatedResult == null ? null : generatedResult.Materialization;
                        if (generated != null)
                        {
                            // The generated instance's own SOP UID is recorded, so a later image
                            // with that UID is treated as a duplicate.
                            resolvedSopInstanceUids.Add(generated.SopInstanceUid);
                            materialized.Add(new LocalDicomRetrieveInstance
                            {
                                SopInstanceUid = generated.SopInstanceUid,
                                StudyInstanceUid = generated.StudyInstanceUid,
                                SeriesInstanceUid = generated.SeriesInstanceUid,
                                SopClassUid = generated.SopClassUid,
                                TransferSyntaxUid = generated.TransferSyntaxUid,
                                FilePath = generated.FilePath,
                                InstanceNumber = generated.InstanceNumber,
                                ResultSource = "unified-cloud",
                                RetrieveAvailability = generated.IsVirtualEncapsulatedPdf
                                    ? "virtual-encapsulated-pdf-dicom"
                                    : generated.IsVirtualGenerated ? "virtual-generated-dicom" : "generated-dicom",
                                MaterializationDetail = generated.Detail
                            });
                            await AppendRetrieveDiagnosticAsync(
                                generated.IsVirtualEncapsulatedPdf ? "virtual-encapsulated-pdf" : generated.IsVirtualGenerated ? "virtual-generated" : "generated",
                                criteria,
                                image,
                                "sopInstanceUid=" + generated.SopInstanceUid + " path=" + generated.FilePath + " detail=" + generated.Detail,
                                null);
                        }
                    }
                }
            }

            // Logged only when the call returns nothing at all, which includes the case where
            // every match was already excluded.
            if (materialized.Count == 0)
            {
                await AppendRetrieveDiagnosticAsync("unavailable", criteria, null, "no-cloud-dicom-original-or-generated-wrapper-materialized", null);
            }

            return materialized;
        }

        /// <summary>
        /// Returns the SHA-256 of the file contents as hex, or null for a null file or for any
        /// failure while opening or reading it.
        /// </summary>
        private static async Task<string> TryComputeFileSha256Async(StorageFile sourceFile)
        {
            if (sourceFile == null)
            {
                return null;
            }

            try
            {
                // The stream and the hash object are disposed when the method leaves, whether it
                // returns or throws.
                using var stream = await sourceFile.OpenStreamForReadAsync().ConfigureAwait(false);
                using var sha256 = SHA256.Create();
                // ToHex converts the 32 hash bytes into the returned hex string.
                return ToHex(sha256.ComputeHash(stream));
            }
            catch
            {
                return null;
            }
        }
    }
}
