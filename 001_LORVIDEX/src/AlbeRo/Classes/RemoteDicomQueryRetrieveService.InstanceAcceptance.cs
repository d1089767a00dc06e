/*
 * Takes instances retrieved from a remote DICOM peer and accepts them into DradeZa through
 * CaptureMgr. Each instance records its outcome in AcceptanceAttempted, AcceptedIntoDradeZa and
 * AcceptanceDetail. AcceptRetainedInstancesIntoDradeZaAsync runs AcceptRetrievedInstanceAsync over
 * a whole retrieve result and then recomputes the result's accepted count. Query details are
 * filled in from the local retained index, and series counts are derived from those filled-in
 * instances. Move responses get destination settlement, which waits on local observation only for
 * local destinations, and an audit capture whose failure is logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.UI.Xaml;
using FellowOakDicom;
using FellowOakDicom.Imaging;
using FellowOakDicom.Imaging.Codec;
using FellowOakDicom.Network;
using AlbeRo.Entities;

namespace AlbeRo.Classes
{
    internal sealed partial class RemoteDicomQueryRetrieveService
    {
        /// <summary>
        /// Returns true only when this call itself completes acceptance. Every early exit and every
        /// failure returns false and writes the reason to AcceptanceDetail, so callers can tell
        /// "already accepted" apart from "failed".
        /// </summary>
        private static async Task<bool> AcceptRetrievedInstanceAsync(
            RemoteDicomRetrievedInstance instance,
            string sourceAETitle,
            string acceptanceReason)
        {
            if (instance == null)
                return false;

            // An instance already on disk counts as saved even when this retrieve did not register
            // it.
            bool completedLocalSave = instance.AlreadySavedLocally || instance.SkippedBecauseAlreadySaved;
            // When the instance is neither registered nor saved, AcceptanceAttempted is cleared,
            // which records that no attempt was made at all.
            if (!instance.Registered && !completedLocalSave)
            {
                instance.AcceptanceAttempted = false;
                instance.AcceptedIntoDradeZa = false;
                instance.AcceptanceDetail = "not-registered";
                return false;
            }

            // Keeps any existing detail text and returns false, so a repeated call never counts
            // the same instance twice.
            if (instance.AcceptedIntoDradeZa)
            {
                instance.AcceptanceDetail = NormalizeText(instance.AcceptanceDetail) ?? "already-accepted-into-dradeza";
                return false;
            }

            // Without a retained path there is no file to load. An instance skipped as already
            // saved may still be found already present in DradeZa, and in that case the helper
            // records the outcome and false is returned.
            if (string.IsNullOrWhiteSpace(instance.RetainedFilePath))
            {
                if (instance.SkippedBecauseAlreadySaved && await TryMarkAlreadyPresentInDradeZaAsync(
                        instance,
                        sourceAETitle,
                        acceptanceReason).ConfigureAwait(false))
                {
                    return false;
                }

                instance.AcceptanceAttempted = true;
                instance.AcceptedIntoDradeZa = false;
                instance.AcceptanceDetail = "missing-retained-file-path";
                return false;
            }

            // Refreshing from the retained index first lets the presence check below see current
            // index data before a new acceptance is tried.
            await RefreshRetrievedInstanceFromRetainedIndexAsync(instance).ConfigureAwait(false);
            if (await TryMarkAlreadyPresentInDradeZaAsync(instance, sourceAETitle, acceptanceReason).ConfigureAwait(false))
                return false;

            // From here on the attempt is recorded as made, even if the file lookup below throws.
            instance.AcceptanceAttempted = true;

            try
            {
                StorageFile file = await StorageFile.GetFileFromPathAsync(instance.RetainedFilePath);
                string normalizedReason = NormalizeText(acceptanceReason) ?? "accept";
                string sourceLabel = NormalizeText(sourceAETitle) ?? "remote-get";
                // The fallbacks "accept" and "remote-get" mean both parts passed to
                // JoinDisplayParts are non-null, even when the caller supplies blank text.
                string sha256Hint = JoinDisplayParts("-",
                    normalizedReason,
                    sourceLabel);

                // A false result is not an exception. The instance stays unaccepted and a
                // stage=accept-not-completed diagnostic is logged.
                if (!await CaptureMgr.AcceptRetainedDicomIntoDradeZaAsync(file, sha256Hint).ConfigureAwait(false))
                {
                    instance.AcceptedIntoDradeZa = false;
                    instance.AcceptanceDetail = "accept-blocked-or-failed";
                    await App.AppendSupportDiagnosticAsync(
                        "RemoteDicomScu",
                        string.Format(
                            "stage=accept-not-completed sourceAeTitle={0} sopInstanceUid={1} reason={2} detail=accept-blocked-or-failed",
                            NormalizeText(sourceAETitle) ?? "(none)",
                            NormalizeText(instance.SopInstanceUid) ?? "(none)",
                            NormalizeText(acceptanceReason) ?? "(none)"),
                        null);
                    return false;
                }

                instance.AcceptedIntoDradeZa = true;
                instance.AcceptanceDetail = "accepted-into-dradeza";
                // Re-reads the index after success so the instance reflects whatever the
                // acceptance wrote there.
                await RefreshRetrievedInstanceFromRetainedIndexAsync(instance).ConfigureAwait(false);
                await App.AppendSupportDiagnosticAsync(
                    "RemoteDicomScu",
                    string.Format(
                        "stage=accept-complete sourceAeTitle={0} sopInstanceUid={1} reason={2} detail=accepted-into-dradeza",
                        NormalizeText(sourceAETitle) ?? "(none)",
                        NormalizeText(instance.SopInstanceUid) ?? "(none)",
                        NormalizeText(acceptanceReason) ?? "(none)"),
                    null);
                return true;
            }
            catch (Exception ex)
            {
                // Catches failures from the file lookup as well as from acceptance and logging,
                // logs them as stage=accept-error with the exception attached, and returns false.
                instance.AcceptedIntoDradeZa = false;
                instance.AcceptanceDetail = "accept-exception";
                await App.AppendSupportDiagnosticAsync(
                    "RemoteDicomScu",
                    string.Format(
                        "stage=accept-error sourceAeTitle={0} sopInstanceUid={1} reason={2} detail=accept-exception",
                        NormalizeText(sourceAETitle) ?? "(none)",
                        NormalizeText(instance.SopInstanceUid) ?? "(none)",
                        NormalizeText(acceptanceReason) ?? "(none)"),
                    ex);
                return false;
            }
        }

        /// <summary>
        /// The return value counts only instances accepted in this pass. AcceptedInstanceCount is
        /// instead recomputed from the whole Instances list by CountAcceptedInstances, so the two
        /// numbers need not match. For example, with three instances of which one was accepted
        /// earlier and one is accepted now, this method returns 1.
        /// </summary>
        private static async Task<int> AcceptRetainedInstancesIntoDradeZaAsync(
            RemoteDicomRetrieveResult retrieveResult,
            string sourceAETitle,
            string acceptanceReason)
        {
            if (retrieveResult == null)
                return 0;

            var acceptedCount = 0;
            // A null Instances list is treated as empty, and null entries are skipped.
            foreach (RemoteDicomRetrievedInstance instance in retrieveResult.Instances ?? Array.Empty<RemoteDicomRetrievedInstance>())
            {
                if (instance == null)
                    continue;

                if (await AcceptRetrievedInstanceAsync(instance, sourceAETitle, acceptanceReason).ConfigureAwait(false))
                    acceptedCount++;
            }

            retrieveResult.AcceptedInstanceCount = CountAcceptedInstances(retrieveResult.Instances);
            return acceptedCount;
        }

        private static async Task DecorateQueryDetailsWithLocalInstanceStateAsync(
            IEnumerable<RemoteDicomInstanceDetail> instances,
            IEnumerable<RemoteDicomSeriesDetail> series)
        {
            // Materialized once because the series loop below filters this list again for each
            // series.
            List<RemoteDicomInstanceDetail> instanceList = (instances ?? Enumerable.Empty<RemoteDicomInstanceDetail>())
                .Where(instance => instance != null)
                .ToList();

            foreach (RemoteDicomInstanceDetail instance in instanceList)
            {
                // Instances with no local record keep whatever values they already had.
                LocalDicomIndexRecord localRecord = await TryGetLocalRetainedRecordAsync(instance.SopInstanceUid, null);
                if (localRecord == null)
                    continue;

                string localPath = LocalDicomRepositoryService.LocalCopyPathOrNull(localRecord);

                // A record for which LocalCopyPathOrNull gives null marks the instance as not
                // saved locally, while its hash, source kind and image id are still copied.
                instance.IsSavedLocally = localPath != null;
                instance.LocalRetainedFilePath = localPath;
                instance.LocalContentSha256 = NormalizeText(localRecord.ContentSha256);
                instance.LocalSourceKind = NormalizeText(localRecord.SourceKind);
                instance.LocalAppImageId = NormalizeText(localRecord.AppImageId);
            }

            foreach (RemoteDicomSeriesDetail seriesDetail in series ?? Enumerable.Empty<RemoteDicomSeriesDetail>())
            {
                if (seriesDetail == null)
                    continue;

                // Series UIDs are matched case-insensitively. Instances whose UID matches no
                // series are counted nowhere. For example, four matching instances with one saved
                // locally give RemoteInstanceCount 4 and LocalSavedInstanceCount 1.
                IReadOnlyList<RemoteDicomInstanceDetail> seriesInstances = instanceList
                    .Where(instance => string.Equals(
                        instance.SeriesInstanceUid,
                        seriesDetail.SeriesInstanceUid,
                        StringComparison.OrdinalIgnoreCase))
                    .ToList();

                seriesDetail.RemoteInstanceCount = seriesInstances.Count;
                seriesDetail.LocalSavedInstanceCount = seriesInstances.Count(instance => instance.IsSavedLocally);
            }
        }

        /// <summary>
        /// A null or non-local resolution takes the synchronous settlement path. Only a local
        /// destination waits for an observation made after observeAfterUtc against
        /// expectedCompletedSubOperations, then logs a settlement diagnostic.
        /// </summary>
        private static async Task ApplyMoveDestinationSettlementAsync(
            RemoteDicomMoveResult response,
            MoveDestinationResolution moveDestinationResolution,
            RemoteDicomMoveCriteria criteria,
            DicomRemoteApplicationEntity source,
            DateTimeOffset observeAfterUtc,
            int expectedCompletedSubOperations)
        {
            if (response == null)
                return;

            if (moveDestinationResolution?.IsLocalDestination != true)
            {
                ApplyMoveDestinationSettlement(response, moveDestinationResolution);
                return;
            }

            LocalMoveSettlementObservation observation = await WaitForLocalMoveSettlementAsync(
                criteria,
                source,
                moveDestinationResolution,
                observeAfterUtc,
                expectedCompletedSubOperations).ConfigureAwait(false);

            ApplyLocalMoveSettlement(response, observation);
            await App.AppendSupportDiagnosticAsync(
                "RemoteDicomScu",
                BuildMoveLocalSettlementDiagnosticMessage(criteria, source, response),
                null);
        }

        /// <summary>
        /// Audit failures are caught and logged, so the move response is still returned. If the
        /// capture throws, DiagnosticMessage may already be set while AuditCapture keeps its
        /// previous value.
        /// </summary>
        private async Task<RemoteDicomMoveResult> AttachMoveAuditCaptureAsync(
            RemoteDicomMoveResult response,
            RemoteDicomMoveCriteria criteria,
            DicomRemoteApplicationEntity source)
        {
            if (response == null)
                return null;

            try
            {
                response.DiagnosticMessage = BuildMoveAuditDiagnosticMessage(criteria, source, response);
                response.AuditCapture = await CaptureMoveAuditAsync(criteria, source, response);
                // Runs only after the capture call succeeds, applying the freshly captured audit
                // to the response.
                ApplyAuditCapture(response, response.AuditCapture);
            }
            catch (Exception auditEx)
            {
                await App.AppendSupportDiagnosticAsync(
                    "RemoteDicomScu",
                    string.Format(
                        "stage=move-audit-capture-failed sourceAeTitle={0} moveDestinationAeTitle={1} detail={2}",
                        NormalizeText(criteria?.SourceAETitle) ?? "(none)",
                        NormalizeText(criteria?.MoveDestinationAETitle) ?? "(none)",
                        NormalizeText(auditEx.Message) ?? "(none)"),
                    auditEx);
            }

            return response;
        }
    }
}
