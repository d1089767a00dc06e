/*
 * Answers storage commitment N-ACTION requests and holds helpers the C-STORE and C-GET paths use.
 * An N-ACTION request is validated and built into a commitment request, then prepared and
 * journaled through the local commitment service. The reply is sent while delivery of the event
 * report starts in the background. Each outcome writes a support diagnostic and a telemetry record
 * tagged with a stage name ("invalid-request", "error", "rejected", "journaled"). The other
 * helpers report a receive that cannot be promoted, send one C-GET sub-operation and wait a
 * bounded time for its answer, and delete a working file while logging any failure instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using FellowOakDicom.Network;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>
    /// DicomReceiver - the SCP side of DICOM networking: accepts C-STORE traffic and
    /// storage commitment (N-ACTION) requests from remote DICOM peers.
    /// </summary>
    public partial class DicomReceiver
    {
        private partial class CStoreSCP : DicomService, IDicomServiceProvider, IDicomCStoreProvider, IDicomCEchoProvider, IDicomNServiceProvider, IDicomCFindProvider, IDicomCGetProvider, IDicomCMoveProvider
        {
            /// <summary>
            /// Maps each outcome to a status. Invalid or rejected requests get the status from
            /// GetStorageCommitmentFailureStatus, an exception while journaling gets
            /// ProcessingFailure, and Success is returned only after the transaction is journaled.
            /// </summary>
            public async Task<DicomNActionResponse> OnNActionRequestAsync(DicomNActionRequest request)
            {
                if (request == null)
                {
                    throw new ArgumentNullException(nameof(request));
                }

                // CallingAE is null when there is no association, and every later log and helper
                // call receives that null unchanged.
                string requestorAETitle = Association?.CallingAE;
                // The same failureDetail feeds the diagnostic, the telemetry and the status
                // mapping, so the logged reason and the returned status stay consistent.
                if (!DicomReceiver.TryBuildStorageCommitmentRequest(request, requestorAETitle, out LocalDicomStorageCommitmentRequest commitmentRequest, out string failureDetail))
                {
                    // No transaction UID exists yet at this stage, so the UID, counts and callback
                    // destination are passed as null.
                    await App.AppendSupportDiagnosticAsync(
                        "DicomStorageCommitment",
                        DicomReceiver.BuildStorageCommitmentDiagnosticMessage("invalid-request", requestorAETitle, null, request.ActionTypeID, null, null, null, null, failureDetail),
                        null);
                    DicomReceiver.LogStorageCommitmentTelemetry("invalid-request", requestorAETitle, null, null, null, null, null, null, failureDetail);
                    return new DicomNActionResponse(request, DicomReceiver.GetStorageCommitmentFailureStatus(failureDetail));
                }

                // A null instance list counts as zero, so every later log line gets a number.
                int referencedInstanceCount = commitmentRequest.ReferencedInstances?.Count ?? 0;
                await App.AppendSupportDiagnosticAsync(
                    "DicomStorageCommitment",
                    DicomReceiver.BuildStorageCommitmentDiagnosticMessage("request", requestorAETitle, commitmentRequest.TransactionUid, request.ActionTypeID, referencedInstanceCount, null, null, null, null),
                    null);

                LocalDicomStorageCommitmentPrepareResult prepareResult;
                // Exceptions from PrepareAndJournalAsync are caught here and turned into a
                // ProcessingFailure reply, so they do not propagate out of the N-ACTION handler.
                try
                {
                    prepareResult = await LocalDicomStorageCommitmentService.Instance.PrepareAndJournalAsync(commitmentRequest);
                }
                catch (Exception ex)
                {
                    await App.AppendSupportDiagnosticAsync(
                        "DicomStorageCommitment",
                        DicomReceiver.BuildStorageCommitmentDiagnosticMessage("error", requestorAETitle, commitmentRequest.TransactionUid, request.ActionTypeID, referencedInstanceCount, null, null, null, "prepare-and-journal-exception"),
                        ex);
                    DicomReceiver.LogStorageCommitmentTelemetry("error", requestorAETitle, commitmentRequest.TransactionUid, referencedInstanceCount, null, null, null, null, "prepare-and-journal-exception " + (ex.Message ?? string.Empty));
                    return new DicomNActionResponse(request, DicomStatus.ProcessingFailure);
                }

                if (!prepareResult.Accepted)
                {
                    // The rejection detail combines the service's failure reason with how the
                    // callback destination was resolved.
                    string rejectionDetail = DicomReceiver.BuildStorageCommitmentDetail(prepareResult.FailureDetail, prepareResult.CallbackResolutionDetail);
                    await App.AppendSupportDiagnosticAsync(
                        "DicomStorageCommitment",
                        DicomReceiver.BuildStorageCommitmentDiagnosticMessage("rejected", requestorAETitle, commitmentRequest.TransactionUid, request.ActionTypeID, referencedInstanceCount, null, null, DicomReceiver.DescribeStorageCommitmentCallbackDestination(prepareResult.Transaction), rejectionDetail),
                        null);
                    DicomReceiver.LogStorageCommitmentTelemetry("rejected", requestorAETitle, commitmentRequest.TransactionUid, referencedInstanceCount, null, null, DicomReceiver.DescribeStorageCommitmentCallbackDestination(prepareResult.Transaction), null, rejectionDetail);
                    // Only the "untrusted-callback-destination" reason records a refusal, matched
                    // without regard to case. It records the calling AE title, the remote host and
                    // the resolution detail.
                    if (string.Equals(prepareResult.FailureDetail, "untrusted-callback-destination", StringComparison.OrdinalIgnoreCase))
                    {
                        DicomStorageConfirmationRequests.RecordRefusal(requestorAETitle, Association?.RemoteHost, prepareResult.CallbackResolutionDetail);
                    }

                    return new DicomNActionResponse(request, DicomReceiver.GetStorageCommitmentFailureStatus(prepareResult.FailureDetail));
                }

                // Success and failure counts come from the journaled transaction. A missing
                // transaction or policy is logged as durability policy "local-retained", and the
                // telemetry call below uses the same fallback.
                await App.AppendSupportDiagnosticAsync(
                    "DicomStorageCommitment",
                    DicomReceiver.BuildStorageCommitmentDiagnosticMessage(
                        "journaled",
                        requestorAETitle,
                        commitmentRequest.TransactionUid,
                        request.ActionTypeID,
                        referencedInstanceCount,
                        prepareResult.Transaction?.SuccessCount,
                        prepareResult.Transaction?.FailureCount,
                        DicomReceiver.DescribeStorageCommitmentCallbackDestination(prepareResult.Transaction),
                        DicomReceiver.BuildStorageCommitmentDetail(null, prepareResult.CallbackResolutionDetail) + " durabilityPolicy=" + (prepareResult.Transaction?.DurabilityPolicy ?? "local-retained")),
                    null);
                DicomReceiver.LogStorageCommitmentTelemetry(
                    "journaled",
                    requestorAETitle,
                    commitmentRequest.TransactionUid,
                    referencedInstanceCount,
                    prepareResult.Transaction?.SuccessCount,
                    prepareResult.Transaction?.FailureCount,
                    DicomReceiver.DescribeStorageCommitmentCallbackDestination(prepareResult.Transaction),
                    prepareResult.Transaction?.DurabilityPolicy ?? "local-retained",
                    DicomReceiver.BuildStorageCommitmentDetail(null, prepareResult.CallbackResolutionDetail));

                // The event report is delivered in the background; the N-ACTION is answered at once.
                _ = DicomReceiver.AttemptStorageCommitmentEventReportDeliveryAsync(requestorAETitle, prepareResult, Association?.RemoteHost);
                // This Success reflects journaling only; the outcome of the background delivery
                // does not change it.
                return new DicomNActionResponse(request, DicomStatus.Success);
            }

            /// <summary>
            /// Reports a received instance that cannot be queued for import because no
            /// repository-internal instance ID is available, and the wire SOP Instance UID is not
            /// used as a filename fallback. The same facts go to a settlement event, a support
            /// diagnostic and telemetry, and a retry message is posted for the user. Null values
            /// appear as "(unknown)" everywhere.
            /// </summary>
            private static async Task ReportPromotionIdentityMissingAsync(
                bool retainedRegistered,
                string requestorAETitle,
                string destinationAETitle,
                string studyInstanceUid,
                string seriesInstanceUid,
                string wireSopInstanceUid,
                string workingFileName,
                string datasetSopInstanceUid,
                string incomingContentHash)
            {
                // The instance is marked as received but not queued, with ImportQueueFailed set.
                // Registered mirrors whether the retained copy was registered, and none of the
                // skip or quarantine flags are set.
                DicomReceiver.RecordCStoreSettlementEvent(new DicomReceiver.CStoreSettlementEvent
                {
                    Received = true,
                    Registered = retainedRegistered,
                    ImportQueued = false,
                    ImportQueueFailed = true,
                    SkippedAlreadySaved = false,
                    ConflictQuarantined = false,
                    InvalidQuarantined = false,
                    RequestorAETitle = requestorAETitle,
                    DestinationAETitle = destinationAETitle,
                    StudyInstanceUid = studyInstanceUid,
                    SeriesInstanceUid = seriesInstanceUid,
                    SopInstanceUid = wireSopInstanceUid,
                    WorkingFileName = workingFileName,
                    Outcome = "c-store-promotion-identity-missing",
                    Detail = "repository-internal-instance-id-unavailable; wire-sop-filename-fallback-disabled"
                });

                await App.AppendSupportDiagnosticAsync(
                    "DicomReceive",
                    "stage=c-store-promotion-identity-missing requestorAe=" + (requestorAETitle ?? "(unknown)")
                    + " wireSopInstanceUid=" + (wireSopInstanceUid ?? "(unknown)")
                    + " datasetSopInstanceUid=" + (datasetSopInstanceUid ?? "(unknown)")
                    + " studyInstanceUid=" + (studyInstanceUid ?? "(unknown)")
                    + " seriesInstanceUid=" + (seriesInstanceUid ?? "(unknown)")
                    + " incomingHash=" + (incomingContentHash ?? "(unknown)")
                    + " workingFile=" + (workingFileName ?? "(unknown)")
                    + " detail=repository-internal-instance-id-unavailable; wire-sop-filename-fallback-disabled",
                    null);

                // The telemetry keys repeat the diagnostic fields. The content hash is stored
                // under "incomingContentSha256", and registered is written as the bool's ToString
                // text.
                var properties = new Dictionary<string, string>
                {
                    { "outcome", "c-store-promotion-identity-missing" },
                    { "requestorAe", requestorAETitle ?? "(unknown)" },
                    { "wireSopInstanceUid", wireSopInstanceUid ?? "(unknown)" },
                    { "datasetSopInstanceUid", datasetSopInstanceUid ?? "(unknown)" },
                    { "studyInstanceUid", studyInstanceUid ?? "(unknown)" },
                    { "seriesInstanceUid", seriesInstanceUid ?? "(unknown)" },
                    { "incomingContentSha256", incomingContentHash ?? "(unknown)" },
                    { "workingFileName", workingFileName ?? "(unknown)" },
                    { "registered", retainedRegistered.ToString() }
                };
                App.LogTelemetry("DicomReceivePromotionBlocked", null, properties, null);
                App.PostLiveTower(false, "DICOM receive could not be queued - retry the send or contact support", true, true);
            }

            /// <summary>
            /// One C-GET sub-operation: the instance as a C-STORE on the requester's own association, answered before the
            /// next is sent; null when no answer came in time.
            /// </summary>
            private static async Task<DicomCStoreResponse> SendRetrieveInstanceAsync(DicomService association, LocalDicomRetrieveInstance instance)
            {
                // Each call sends a single instance; the caller moves on to the next one only
                // after this method returns.
                var storeRequest = new DicomCStoreRequest(instance.FilePath, DicomPriority.Medium);
                // RunContinuationsAsynchronously keeps the awaiting code from running inline
                // inside the response callback.
                var answered = new TaskCompletionSource<DicomCStoreResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
                // The callback is attached before the request is sent, so an answer that arrives
                // quickly is still captured.
                storeRequest.OnResponseReceived = (_, response) => answered.TrySetResult(response);
                await association.SendRequestAsync(storeRequest);
                // The call races the answer against the timeout. An answer at 30 seconds returns
                // that response; with no answer by 120 seconds the method returns null. An answer
                // that arrives later still completes the source, but nothing reads it.
                var first = await Task.WhenAny(answered.Task, Task.Delay(RetrieveSubOperationAnswerTimeout));
                return first == answered.Task ? answered.Task.Result : null;
            }

            /// <summary>
            /// Two minutes is applied to each sub-operation separately, not to the whole retrieve.
            /// </summary>
            private static readonly TimeSpan RetrieveSubOperationAnswerTimeout = TimeSpan.FromMinutes(2);

            /// <summary>
            /// A null file is a no-op. Deletion failures are logged with the caller's reason,
            /// outcome and SOP Instance UID rather than rethrown, so cleanup never fails the
            /// caller. PermanentDelete removes the file without sending it to the recycle bin.
            /// </summary>
            private static async Task DeleteWorkingFileAsync(StorageFile workingFile, string reason, string outcome, string sopInstanceUid)
            {
                if (workingFile == null)
                {
                    return;
                }

                try
                {
                    await workingFile.DeleteAsync(StorageDeleteOption.PermanentDelete);
                }
                catch (Exception ex)
                {
                    // Blank reason, outcome or UID values are logged as "(unknown)"; other values
                    // are trimmed. The file path is logged as "(unknown)" when it is blank.
                    await App.AppendSupportDiagnosticAsync(
                        "DicomReceive",
                        "stage=c-store-delete-working-failed reason=" + (string.IsNullOrWhiteSpace(reason) ? "(unknown)" : reason.Trim())
                        + " outcome=" + (string.IsNullOrWhiteSpace(outcome) ? "(unknown)" : outcome.Trim())
                        + " sopInstanceUid=" + (string.IsNullOrWhiteSpace(sopInstanceUid) ? "(unknown)" : sopInstanceUid.Trim())
                        + " workingFile=" + (string.IsNullOrWhiteSpace(workingFile.Path) ? "(unknown)" : workingFile.Path),
                        ex);
                }
            }
        }
    }
}
