/*
 * Checks whether a locally cached DICOM file is already in the cloud image store before a receive
 * goes on, by matching its SOP Instance UID against the images of patients who match its patient
 * identity. The patient name, ID and birth date are read from the file and used to look up
 * candidate patients, and each patient's image list is scanned until an image with the same SOP
 * Instance UID turns up. A candidate's UID comes from the image record, then from a cached-file
 * lookup, then from the cloud identity API. Results and failures are remembered in an identity
 * cache, outcomes are logged as support diagnostics, and an optional stats object counts the work
 * done.
 */
using LORVIDEX.Core.Dicom;
using LORVIDEX.Core.Ingest;

using AlbeRo.Entities;
using AlbeRo.Services;

using FellowOakDicom;

using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.Streams;

namespace AlbeRo.Classes
{
    internal sealed partial class LocalDicomRepositoryService
    {
        /// <summary>
        /// Returns the first match found across candidate patients, or null when the file's
        /// identity can't be read, no patient matches, or no image of any candidate carries the
        /// same SOP Instance UID.
        /// </summary>
        private static async Task<LocalDicomDradeZaPresenceMatch> TryFindDradeZaMatchForCachedDicomAsync(
            StorageFile cachedDicomFile,
            string sourceKind,
            string sopInstanceUid,
            LocalDicomPresenceCheckStats stats)
        {
            LocalDicomPatientIdentity patientIdentity = await TryReadDicomPatientIdentityAsync(cachedDicomFile).ConfigureAwait(false);
            // Without a name or patient ID there is nothing to match patients by, so the check
            // ends as no-match rather than as an error.
            if (patientIdentity == null)
            {
                await App.AppendSupportDiagnosticAsync(
                    "LocalDicomRepository",
                    string.Format(
                        "stage=receive-preflight-presence-check outcome=no-match sourceKind={0} sopInstanceUid={1} detail=incoming-patient-identity-unavailable",
                        NormalizeText(sourceKind) ?? "(unknown)",
                        NormalizeText(sopInstanceUid) ?? "(unknown)"),
                    null);
                return null;
            }

            IReadOnlyList<Patient> candidatePatients = await TryFindExistingPatientsForPresenceAsync(
                patientIdentity,
                sourceKind,
                sopInstanceUid).ConfigureAwait(false);
            if (candidatePatients == null || candidatePatients.Count == 0)
            {
                await App.AppendSupportDiagnosticAsync(
                    "LocalDicomRepository",
                    string.Format(
                        "stage=receive-preflight-presence-check outcome=no-match sourceKind={0} sopInstanceUid={1} detail=no-active-matching-patient",
                        NormalizeText(sourceKind) ?? "(unknown)",
                        NormalizeText(sopInstanceUid) ?? "(unknown)"),
                    null);
                return null;
            }

            // The stats argument is optional throughout; every counter update is guarded so
            // callers can pass null.
            if (stats != null)
            {
                stats.CandidatePatients = candidatePatients.Count;
            }

            // Patients are tried in list order and the first hit wins; the image lists of any
            // remaining patients are never loaded.
            foreach (Patient candidatePatient in candidatePatients)
            {
                IEnumerable<Img> candidateImages = null;
                try
                {
                    candidateImages = await ApiService.Instance.LoadImgsAsync(candidatePatient.Id, false)
                        .ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    await App.AppendSupportDiagnosticAsync(
                        "LocalDicomRepository",
                        string.Format(
                            "stage=receive-preflight-presence-check outcome=error sourceKind={0} sopInstanceUid={1} patientId={2} detail=load-patient-images-exception",
                            NormalizeText(sourceKind) ?? "(unknown)",
                            NormalizeText(sopInstanceUid) ?? "(unknown)",
                            candidatePatient.Id),
                        ex);
                    // A failure loading one patient's images only skips that patient, so one bad
                    // record doesn't abort the whole presence check.
                    continue;
                }

                // The match source records which patient list produced the hit, as
                // "patient-image-list:" followed by the patient id.
                LocalDicomDradeZaPresenceMatch patientMatch = await TryFindExistingDradeZaDicomBySopAsync(
                    candidateImages,
                    sopInstanceUid,
                    "patient-image-list:" + candidatePatient.Id,
                    stats).ConfigureAwait(false);
                if (patientMatch != null)
                {
                    return patientMatch;
                }
            }

            return null;
        }

        /// <summary>
        /// Scans the images for one whose SOP Instance UID equals the given value, ignoring case,
        /// and returns the first such image as a match, or null if there is none. The cap on checks
        /// is local to each call, so each patient in the caller gets its own budget.
        /// </summary>
        private static async Task<LocalDicomDradeZaPresenceMatch> TryFindExistingDradeZaDicomBySopAsync(
            IEnumerable<Img> candidateImages,
            string normalizedSopInstanceUid,
            string matchSource,
            LocalDicomPresenceCheckStats stats)
        {
            int boundedChecksInvoked = 0;
            foreach (Img candidateImage in candidateImages ?? Enumerable.Empty<Img>())
            {
                // Null, id-less, hidden, dirty and non-DCM entries are filtered out before the cap
                // is counted, so they never use up the check budget.
                if (candidateImage == null ||
                    candidateImage.Id == Guid.Empty ||
                    candidateImage.IsHidden ||
                    candidateImage.IsDirty ||
                    !String.Equals(candidateImage.FileType, "DCM", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Bounded confirmation: stop after a small number of candidate image checks.
                if (boundedChecksInvoked >= MaxDradeZaPresenceCandidateImages)
                {
                    // The break ends the scan of this list only. With a cap of 3, for example, the
                    // fourth eligible image stops the loop and null is returned, even if a later
                    // image would have matched.
                    break;
                }
                boundedChecksInvoked++;
                if (stats != null)
                {
                    stats.ImagesInspected++;
                }

                string candidateSopInstanceUid = NormalizeText(candidateImage.DicomSopInstanceUid);
                // The stored UID is used only when the identity is marked loaded. Otherwise the
                // cached-file lookup is tried first, because it needs no API call.
                if (String.IsNullOrWhiteSpace(candidateSopInstanceUid) || !candidateImage.IsDicomIdentityLoaded)
                {
                    candidateSopInstanceUid = await Instance.ResolveCachedDicomSopInstanceUidInnerAsync(
                        candidateImage.Id,
                        stats).ConfigureAwait(false);
                }

                if (String.IsNullOrWhiteSpace(candidateSopInstanceUid))
                {
                    int knownUnavailableStatusCode = 0;
                    // A negative-cache hit means an earlier lookup for this image already failed,
                    // so the image is skipped without another API call. The status code is read
                    // but not used here.
                    if (sCloudImageIdentityCache.IsKnownUnavailable(candidateImage.Id, out knownUnavailableStatusCode))
                    {
                        if (stats != null)
                        {
                            stats.IdentityNegativeCacheHits++;
                        }
                        continue;
                    }

                    try
                    {
                        if (stats != null)
                        {
                            stats.IdentityApiCalls++;
                        }
                        // Item1 to Item4 hold the study UID, SOP UID, rows and columns, as the
                        // assignments below show.
                        Tuple<string, string, int?, int?> cloudIdentity =
                            await ApiService.Instance.GetDicomIdentityAsync(candidateImage.Id)
                                .ConfigureAwait(false);
                        candidateSopInstanceUid = NormalizeText(cloudIdentity?.Item2);
                        // The result is cached for later checks, and the image record itself is
                        // updated too, so this in-memory list needn't be queried again.
                        RememberCloudIdentity(
                            candidateImage.Id,
                            new CachedDicomIdentity(
                                cloudIdentity?.Item1,
                                null,
                                candidateSopInstanceUid,
                                null,
                                cloudIdentity?.Item3,
                                cloudIdentity?.Item4,
                                false),
                            "DicomReceive");
                        candidateImage.DicomStudyInstanceUid = NormalizeText(cloudIdentity?.Item1) ?? String.Empty;
                        candidateImage.DicomSopInstanceUid = candidateSopInstanceUid ?? String.Empty;
                        candidateImage.DicomRows = cloudIdentity?.Item3 ?? 0;
                        candidateImage.DicomColumns = cloudIdentity?.Item4 ?? 0;
                        // The identity is marked loaded only when a SOP UID came back, so a blank
                        // result is retried through the lookups above next time.
                        candidateImage.IsDicomIdentityLoaded = !String.IsNullOrWhiteSpace(candidateSopInstanceUid);
                    }
                    catch (ApiRequestException apiException) when (DicomIdentityCache.ShouldRememberStatus((int)apiException.StatusCode))
                    {
                        // Only statuses the identity cache accepts reach here. The image is marked
                        // unavailable so that later duplicate checks skip it through the negative
                        // cache.
                        RememberCloudIdentityUnavailable(
                            candidateImage.Id,
                            (int)apiException.StatusCode,
                            "server-could-not-read-image",
                            "DicomReceive",
                            "duplicate-check-skips-candidate");
                        continue;
                    }
                    catch
                    {
                        // Any other failure skips the candidate without caching anything, so it is
                        // looked up again on a later check.
                        continue;
                    }

                    if (String.IsNullOrWhiteSpace(candidateSopInstanceUid))
                    {
                        // The call succeeded but gave no SOP UID, so the image is negatively
                        // cached with status 0.
                        RememberCloudIdentityUnavailable(
                            candidateImage.Id,
                            0,
                            "no-identity",
                            "DicomReceive",
                            "duplicate-check-skips-candidate");
                        continue;
                    }
                }

                if (!String.Equals(candidateSopInstanceUid, normalizedSopInstanceUid, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // HdImgUrl is passed on normalized so the caller can reach the existing cloud
                // copy.
                return new LocalDicomDradeZaPresenceMatch
                {
                    AppImageId = candidateImage.Id,
                    SopInstanceUid = candidateSopInstanceUid,
                    CloudHdImgUrl = NormalizeText(candidateImage.HdImgUrl),
                    MatchSource = matchSource
                };
            }

            return null;
        }

        /// <summary>
        /// Asks the API for an existing patient that matches the name, ID and birth date, sending
        /// any blank part as an empty string. Any exception is logged under the presence-check
        /// stage and yields null, so callers see a failure and a no-match the same way.
        /// </summary>
        private static async Task<Patient> TryFindExportTargetPatientByIdentityAsync(
            LocalDicomPatientIdentity patientIdentity,
            string sourceKind,
            string sopInstanceUid)
        {
            try
            {
                return await ApiService.Instance.MatchExistingPatient(
                    patientIdentity.LastName ?? String.Empty,
                    patientIdentity.FirstName ?? String.Empty,
                    patientIdentity.PatientId ?? String.Empty,
                    patientIdentity.DateOfBirthMillis).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                await App.AppendSupportDiagnosticAsync(
                    "LocalDicomRepository",
                    string.Format(
                        "stage=receive-preflight-presence-check outcome=error sourceKind={0} sopInstanceUid={1} detail=patient-match-exception",
                        NormalizeText(sourceKind) ?? "(unknown)",
                        NormalizeText(sopInstanceUid) ?? "(unknown)"),
                    ex);
                return null;
            }
        }

        /// <summary>
        /// Reads the patient identity from the file's DICOM header. Returns null for a null file,
        /// an unreadable file, or one with no last name, first name or patient ID.
        /// </summary>
        private static async Task<LocalDicomPatientIdentity> TryReadDicomPatientIdentityAsync(StorageFile cachedDicomFile)
        {
            if (cachedDicomFile == null)
            {
                return null;
            }

            try
            {
                using (var inputStream = await cachedDicomFile.OpenStreamForReadAsync().ConfigureAwait(false))
                {
                    // ReadLargeOnDemand leaves large elements such as pixel data unread, since
                    // only a few header tags are needed.
                    DicomDataset dataset = DicomFile.Open(inputStream, FileReadOption.ReadLargeOnDemand).Dataset;

                    DicomPersonName patientName = null;
                    // The name is read in its own try, so a malformed PatientName leaves the ID
                    // and birth date usable instead of failing the whole read.
                    try
                    {
                        patientName = dataset.GetDicomItem<DicomPersonName>(DicomTag.PatientName);
                    }
                    catch
                    {
                        // ignore
                    }

                    string lastName = NormalizeText(patientName != null ? patientName.Last : null);
                    string firstName = NormalizeText(patientName != null ? patientName.First : null);
                    string patientId = NormalizeText(dataset.GetSingleValueOrDefault<string>(DicomTag.PatientID, null));
                    string dateOfBirthText = NormalizeText(dataset.GetSingleValueOrDefault<string>(DicomTag.PatientBirthDate, null));
                    // The birth date is a DICOM DA value (YYYYMMDD) and is turned into
                    // milliseconds for the patient-match call.
                    long dateOfBirthMillis = ParseDicomDateToMillis(dateOfBirthText);

                    // A birth date alone doesn't count as an identity; for example, a file with
                    // only PatientBirthDate set gives null.
                    if (string.IsNullOrWhiteSpace(lastName) && string.IsNullOrWhiteSpace(firstName) && string.IsNullOrWhiteSpace(patientId))
                    {
                        return null;
                    }

                    return new LocalDicomPatientIdentity
                    {
                        LastName = lastName,
                        FirstName = firstName,
                        PatientId = patientId,
                        DateOfBirthMillis = dateOfBirthMillis
                    };
                }
            }
            catch
            {
                // Any open, read or parse failure yields null, which the caller logs as the
                // incoming identity being unavailable.
                return null;
            }
        }
    }
}
