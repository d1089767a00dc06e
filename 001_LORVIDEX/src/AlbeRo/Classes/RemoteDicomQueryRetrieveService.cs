/*
 * Holds helpers for talking to remote DICOM peers and for deciding whether a retrieved instance is
 * already known. SendRequestAsync sends one C-FIND request to a remote application entity,
 * collects every response into a caller-owned list and passes pending datasets to a callback. The
 * presence check reads the patient identity from the retained file and matches an existing patient
 * through ApiService. It then scans that patient's images for the same SOP Instance UID, filling
 * in missing UIDs from the identity cache or the cloud and caching what it learns. The local
 * duplicate check accepts only index records marked retained whose file still exists, and lookup
 * failures become null rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FellowOakDicom;
using FellowOakDicom.Network;
using FellowOakDicom.Network.Client;
using AlbeRo;
using LORVIDEX.Core.Ingest;
using AlbeRo.Entities;
using Windows.Storage;

namespace AlbeRo.Classes
{
    internal sealed partial class RemoteDicomQueryRetrieveService
    {
        /// <summary>
        /// Fills the caller's responses list and forwards matching datasets while the client sends,
        /// so the list can be read once this method's task completes.
        /// </summary>
        private static async Task SendRequestAsync(DicomRemoteApplicationEntity source, DicomCFindRequest request, IList<DicomCFindResponse> responses, Action<DicomDataset> onPendingDataset)
        {
            // The handler is attached before the request is queued, so responses that arrive
            // during SendAsync are captured.
            request.OnResponseReceived = delegate(DicomCFindRequest originalRequest, DicomCFindResponse response)
            {
                // Every response is recorded before the status filter, including the final one, so
                // the caller can see the terminal status.
                responses.Add(response);
                // Only Pending and PendingWarning responses carry match datasets, so any other
                // status ends handling here.
                if (response.Status != DicomStatus.Pending && response.Status != DicomStatus.PendingWarning) return;
                if (response.Dataset != null)
                {
                    // An exception from the callback is discarded so that one failing dataset does
                    // not stop handling of the remaining responses.
                    try
                    {
                        onPendingDataset?.Invoke(response.Dataset);
                    }
                    catch
                    {
                    }
                }
            };

            string host = source.Host;
            int port = source.Port;
            bool useTls = source.UseTls;
            // The local AE title is looked up again on each call, not cached in this method.
            string localAeTitle = await GetLocalAETitleAsync();
            IDicomClient client = DicomClientFactory.Create(host, port, useTls, localAeTitle, source.AETitle);
            await client.AddRequestAsync(request);
            // With CancellationToken.None this call cannot be cancelled here and runs until the
            // client finishes sending.
            await client.SendAsync(CancellationToken.None);
        }

        /// <summary>
        /// Best-effort permanent delete: a null file does nothing and any failure is ignored, so
        /// cleanup never fails the caller.
        /// </summary>
        private static async Task TryDeleteStorageFileAsync(StorageFile file)
        {
            if (file == null)
            {
                return;
            }

            try
            {
                await file.DeleteAsync(StorageDeleteOption.PermanentDelete);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns null whenever the instance cannot be tied to a visible image of an existing
        /// patient. An empty SOP UID returns silently, and every other failure stage logs a
        /// diagnostic with its own detail tag before returning null.
        /// </summary>
        private static async Task<DradeZaPresenceMatch> TryFindActivePatientDradeZaPresenceAsync(
            RemoteDicomRetrievedInstance instance,
            string sourceAETitle,
            string acceptanceReason)
        {
            string sopInstanceUid = NormalizeText(instance?.SopInstanceUid);
            if (string.IsNullOrWhiteSpace(sopInstanceUid))
            {
                return null;
            }

            // The identity comes from the retained file on disk, not from the query results.
            RetainedDicomPatientIdentity retainedPatientIdentity = TryReadRetainedDicomPatientIdentity(instance.RetainedFilePath);
            if (retainedPatientIdentity == null)
            {
                await App.AppendSupportDiagnosticAsync(
                    "RemoteDicomScu",
                    string.Format(
                        "stage=accept-presence-check sourceAeTitle={0} sopInstanceUid={1} reason={2} detail=retained-patient-identity-unavailable",
                        NormalizeText(sourceAETitle) ?? "(none)",
                        sopInstanceUid,
                        NormalizeText(acceptanceReason) ?? "(none)"),
                    null);
                return null;
            }

            Patient matchedPatient;
            try
            {
                // Missing name or ID parts are sent as empty strings, while the date of birth is
                // passed through as read.
                matchedPatient = await ApiService.Instance.MatchExistingPatient(
                    retainedPatientIdentity.LastName ?? string.Empty,
                    retainedPatientIdentity.FirstName ?? string.Empty,
                    retainedPatientIdentity.PatientId ?? string.Empty,
                    retainedPatientIdentity.DateOfBirthMillis).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                await App.AppendSupportDiagnosticAsync(
                    "RemoteDicomScu",
                    string.Format(
                        "stage=accept-presence-check sourceAeTitle={0} sopInstanceUid={1} reason={2} detail=patient-match-exception",
                        NormalizeText(sourceAETitle) ?? "(none)",
                        sopInstanceUid,
                        NormalizeText(acceptanceReason) ?? "(none)"),
                    ex);
                return null;
            }

            // A patient with an empty Guid is treated the same as no match.
            if (matchedPatient == null || matchedPatient.Id == Guid.Empty)
            {
                await App.AppendSupportDiagnosticAsync(
                    "RemoteDicomScu",
                    string.Format(
                        "stage=accept-presence-check sourceAeTitle={0} sopInstanceUid={1} reason={2} detail=no-active-matching-patient",
                        NormalizeText(sourceAETitle) ?? "(none)",
                        sopInstanceUid,
                        NormalizeText(acceptanceReason) ?? "(none)"),
                    null);
                return null;
            }

            IEnumerable<Img> candidateImages;
            try
            {
                candidateImages = await ApiService.Instance.LoadImgsAsync(matchedPatient.Id).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                await App.AppendSupportDiagnosticAsync(
                    "RemoteDicomScu",
                    string.Format(
                        "stage=accept-presence-check sourceAeTitle={0} sopInstanceUid={1} patientId={2} reason={3} detail=load-patient-images-exception",
                        NormalizeText(sourceAETitle) ?? "(none)",
                        sopInstanceUid,
                        matchedPatient.Id,
                        NormalizeText(acceptanceReason) ?? "(none)"),
                    ex);
                return null;
            }

            // Only images belonging to the matched patient are searched, and a match is labelled
            // with the source "active-patient-image-list".
            return await TryFindPresentDradeZaInstanceBySopAsync(
                candidateImages,
                sopInstanceUid,
                "active-patient-image-list").ConfigureAwait(false);
        }

        /// <summary>
        /// Walks candidates in order and returns the first whose SOP UID equals the target. Null,
        /// empty-Id, hidden, dirty and non-"DCM" images are skipped, with the file type compared
        /// case-insensitively. Images whose identity is already loaded with a nonblank UID go
        /// straight to the comparison without any lookup.
        /// </summary>
        private static async Task<DradeZaPresenceMatch> TryFindPresentDradeZaInstanceBySopAsync(
            IEnumerable<Img> candidateImages,
            string sopInstanceUid,
            string matchSource)
        {
            foreach (Img candidateImage in candidateImages ?? Enumerable.Empty<Img>())
            {
                if (candidateImage == null ||
                    candidateImage.Id == Guid.Empty ||
                    candidateImage.IsHidden ||
                    candidateImage.IsDirty ||
                    !string.Equals(candidateImage.FileType, "DCM", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // This in-memory UID is used only if it is nonblank and IsDicomIdentityLoaded is
                // set; otherwise it is resolved below.
                string candidateSopInstanceUid = NormalizeText(candidateImage.DicomSopInstanceUid);

                // Skip the cloud round-trip for images whose SOP UID is already resolved in-memory.
                if (string.IsNullOrWhiteSpace(candidateSopInstanceUid) || !candidateImage.IsDicomIdentityLoaded)
                {
                    // Check the identity cache before hitting the cloud.
                    string cachedSop;
                    int knownUnavailableStatus;
                    DicomIdentityCache idCache = LocalDicomRepositoryService.CloudImageIdentityCache;
                    // A cache hit with a blank UID falls through to the known-unavailable check,
                    // and if that also fails, to a cloud request.
                    if (idCache.TryGet(candidateImage.Id, out cachedSop) && !string.IsNullOrWhiteSpace(cachedSop))
                    {
                        candidateSopInstanceUid = cachedSop;
                    }
                    else if (idCache.IsKnownUnavailable(candidateImage.Id, out knownUnavailableStatus))
                    {
                        // Image already known to be unresolvable — skip the round-trip.
                        continue;
                    }
                    else
                    {
                        try
                        {
                            // The tuple items are read as study UID, SOP UID, rows and columns.
                            // The candidate image object is updated in place, so later scans over
                            // the same object skip this request.
                            Tuple<string, string, int?, int?> cloudIdentity = await ApiService.Instance.GetDicomIdentityAsync(candidateImage.Id).ConfigureAwait(false);
                            candidateSopInstanceUid = NormalizeText(cloudIdentity?.Item2);
                            candidateImage.DicomStudyInstanceUid = NormalizeText(cloudIdentity?.Item1) ?? string.Empty;
                            candidateImage.DicomSopInstanceUid = candidateSopInstanceUid ?? string.Empty;
                            candidateImage.DicomRows = cloudIdentity?.Item3 ?? 0;
                            candidateImage.DicomColumns = cloudIdentity?.Item4 ?? 0;
                            // The identity counts as loaded only when a SOP UID came back; a blank
                            // result leaves the image eligible for another lookup.
                            candidateImage.IsDicomIdentityLoaded = !string.IsNullOrWhiteSpace(candidateSopInstanceUid);
                        }
                        catch (ApiRequestException apiIdEx) when (DicomIdentityCache.ShouldRememberStatus((int)apiIdEx.StatusCode))
                        {
                            // Status codes accepted by ShouldRememberStatus are recorded as
                            // unavailable, so later scans skip this image through
                            // IsKnownUnavailable instead of calling the cloud again.
                            LocalDicomRepositoryService.RememberCloudIdentityUnavailable(
                                candidateImage.Id, (int)apiIdEx.StatusCode, "server-could-not-read-image",
                                "RemoteDicomScu", "cmove-accept-check-skips-candidate");
                            continue;
                        }
                        catch
                        {
                            // Any other failure skips the candidate without recording it, so the
                            // next scan retries the cloud request.
                            continue;
                        }

                        // A successful reply with no SOP UID is remembered as unavailable with
                        // status 0.
                        if (string.IsNullOrWhiteSpace(candidateSopInstanceUid))
                        {
                            LocalDicomRepositoryService.RememberCloudIdentityUnavailable(
                                candidateImage.Id, 0, "no-identity",
                                "RemoteDicomScu", "cmove-accept-check-skips-candidate");
                            continue;
                        }

                        // A dimension of 0 comes from the "?? 0" defaults above and is stored as
                        // null, not as a size.
                        LocalDicomRepositoryService.RememberCloudIdentity(
                            candidateImage.Id,
                            new CachedDicomIdentity(
                                candidateImage.DicomStudyInstanceUid,
                                null,
                                candidateSopInstanceUid,
                                null,
                                candidateImage.DicomRows > 0 ? candidateImage.DicomRows : null,
                                candidateImage.DicomColumns > 0 ? candidateImage.DicomColumns : null,
                                false),
                            "RemoteDicomScu");
                    }
                }

                // Matching ignores case, so "1.2.AB" and "1.2.ab" are treated as the same
                // instance.
                if (string.Equals(candidateSopInstanceUid, sopInstanceUid, StringComparison.OrdinalIgnoreCase))
                {
                    return new DradeZaPresenceMatch
                    {
                        AppImageId = candidateImage.Id,
                        SopInstanceUid = candidateSopInstanceUid,
                        CloudHdImgUrl = NormalizeText(candidateImage.HdImgUrl),
                        MatchSource = matchSource
                    };
                }
            }

            // Also reached for a null or empty candidate list.
            return null;
        }

        /// <summary>
        /// Uses the hash-aware index lookup only when a nonblank content hash is supplied;
        /// otherwise the match is by SOP UID alone.
        /// </summary>
        private static async Task<LocalDicomIndexRecord> TryFindValidatedLocalDuplicateAsync(string sopInstanceUid, string contentSha256 = null)
        {
            if (string.IsNullOrWhiteSpace(sopInstanceUid))
            {
                return null;
            }

            try
            {
                LocalDicomIndexRecord record = string.IsNullOrWhiteSpace(contentSha256)
                    ? await LocalDicomIndexStore.Instance.TryGetInstanceAsync(sopInstanceUid)
                    : await LocalDicomIndexStore.Instance.TryGetInstanceAsync(sopInstanceUid, contentSha256);
                // A record counts as a duplicate only if it is marked "retained"
                // (case-insensitive) and its file still exists now, so index entries pointing at
                // missing files are ignored.
                if (record == null ||
                    !string.Equals(record.RetentionState, "retained", StringComparison.OrdinalIgnoreCase) ||
                    string.IsNullOrWhiteSpace(record.FilePath) ||
                    !File.Exists(record.FilePath))
                {
                    return null;
                }

                return record;
            }
            catch (Exception ex)
            {
                // Index errors are logged and reported as no duplicate, so the caller carries on
                // as if the instance were new.
                await App.AppendSupportDiagnosticAsync(
                    "RemoteDicomScu",
                    "stage=local-duplicate-check-error sopInstanceUid=" + (NormalizeText(sopInstanceUid) ?? "(none)") +
                    " detail=local-index-lookup-failed",
                    ex);
                return null;
            }
        }
    }
}
