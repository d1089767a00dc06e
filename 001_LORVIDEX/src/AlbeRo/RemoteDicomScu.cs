/*
 * Runs a DICOM C-GET against a configured remote source: the criteria are validated, the source is
 * resolved, and every instance the peer sends back as a C-STORE on the same association is
 * persisted into a per-source staging folder. The C-GET responses and the received instances are
 * shared between concurrent callbacks under one lock, then snapshotted to decide success and build
 * the result. Depending on the source's configuration, the result is then accepted into the local
 * repository, and every path ends by attaching an audit. Two helpers refresh a retrieved instance
 * from the local index and classify a C-MOVE destination AE title.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using FellowOakDicom;
using FellowOakDicom.Imaging;
using FellowOakDicom.Network;
using FellowOakDicom.Network.Client;
using AlbeRo.Entities;

namespace AlbeRo.Classes
{
    internal sealed partial class RemoteDicomQueryRetrieveService
    {
        public async Task<RemoteDicomRetrieveResult> RetrieveAsync(RemoteDicomRetrieveCriteria criteria)
        {
            if (criteria == null)
            {
                throw new ArgumentNullException(nameof(criteria));
            }

            // The session refresh is awaited before validation, so it runs even for requests that
            // are rejected immediately afterwards.
            await AuthenticationService.EnsureFreshSessionAsync(
                source: "RemoteDicomQueryRetrieveService.RetrieveAsync").ConfigureAwait(false);

            string validationFailure = ValidateRetrieveCriteria(criteria);
            if (!string.IsNullOrWhiteSpace(validationFailure))
            {
                // Invalid criteria produce a result with the validation text as its detail, zero
                // counts and no instances; no source is passed to the audit because none was
                // resolved yet.
                return await AttachRetrieveAuditAsync(
                    criteria,
                    null,
                        CreateRetrieveResult(false, false, validationFailure, null, null, null, 0, 0, 0, 0, Array.Empty<RemoteDicomRetrievedInstance>())).ConfigureAwait(false);
            }

            // An unknown or disabled source AE is logged and returned with the fixed detail
            // "source-resolution-failed"; the resolver's own message goes into the separate
            // source-failure slot.
            if (!ConfigService.TryResolveEnabledDicomRemoteRetrieveSource(criteria.SourceAETitle, out DicomRemoteApplicationEntity source, out string sourceFailure))
            {
                await App.AppendSupportDiagnosticAsync(
                    "RemoteDicomScu",
                    BuildRetrieveDiagnosticMessage(
                        "retrieve-rejected",
                        criteria,
                        source: null,
                        transport: sourceFailure,
                        responseStatus: null,
                        receivedInstanceCount: 0,
                        registeredInstanceCount: 0,
                        suffix: sourceFailure)).ConfigureAwait(false);
                return await AttachRetrieveAuditAsync(
                    criteria,
                    null,
                        CreateRetrieveResult(false, false, "source-resolution-failed", null, sourceFailure, null, 0, 0, 0, 0, Array.Empty<RemoteDicomRetrievedInstance>())).ConfigureAwait(false);
            }

            StorageFolder stagingFolder = await CreateRemoteGetStagingFolderAsync(source).ConfigureAwait(false);
            // A C-GET peer returns instances as C-STORE sub-operations on the same association, so
            // the storage presentation contexts must be offered up front; these are built from the
            // criteria and also summarised in the start diagnostic.
            List<FellowOakDicom.Network.DicomPresentationContext> storePresentationContexts = BuildRetrieveStorePresentationContexts(criteria);
            await App.AppendSupportDiagnosticAsync(
                "RemoteDicomScu",
                BuildRetrieveDiagnosticMessage(
                    "retrieve-start",
                    criteria,
                    source,
                    sourceFailure,
                    responseStatus: null,
                    receivedInstanceCount: 0,
                    registeredInstanceCount: 0,
                    suffix: stagingFolder.Path + " | " + BuildRetrieveStorePresentationContextPlanSummary(criteria, storePresentationContexts))).ConfigureAwait(false);

            List<FellowOakDicom.Network.DicomCGetResponse> responses = new List<FellowOakDicom.Network.DicomCGetResponse>();
            List<RemoteDicomRetrievedInstance> receivedInstances = new List<RemoteDicomRetrievedInstance>();
            // This one lock guards both the response list and the received-instance list, because
            // the response callback and the C-STORE handler can run concurrently once several
            // asynchronous operations are negotiated.
            object syncRoot = new object();
            FellowOakDicom.Network.DicomCGetRequest request = BuildRetrieveRequest(criteria);
            // Every C-GET response is recorded, pending ones included; the last one is treated as
            // the final status later.
            request.OnResponseReceived = (_, response) =>
            {
                lock (syncRoot)
                {
                    responses.Add(response);
                }
            };

            Exception? sendException = null;
            try
            {
                string host = source.Host;
                int port = source.Port;
                bool useTls = source.UseTls;
                IDicomClient client = DicomClientFactory.Create(
                    host,
                    port,
                    useTls,
                    await GetLocalAETitleAsync().ConfigureAwait(false),
                    source.AETitle);
                // This allows up to four outstanding operations in each direction, so store
                // sub-operations can overlap with one another.
                client.NegotiateAsyncOps(maxInvoked: 4, maxPerformed: 4);
                client.AdditionalPresentationContexts = storePresentationContexts;
                // Success is returned to the peer whenever the persist call completes; each
                // instance's own outcome is judged afterwards from the received list, not from
                // this status.
                client.OnCStoreRequest = async storeRequest =>
                {
                    await PersistRemoteRetrieveStoreAsync(
                        storeRequest,
                        stagingFolder,
                        source,
                        criteria,
                        syncRoot,
                        receivedInstances).ConfigureAwait(false);
                    return new DicomCStoreResponse(storeRequest, DicomStatus.Success);
                };
                await client.AddRequestAsync(request).ConfigureAwait(false);
                await client.SendAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The exception is kept rather than rethrown, so a result is still built from
                // whatever responses and instances arrived before the failure.
                sendException = ex;
                await App.AppendSupportDiagnosticAsync(
                    "RemoteDicomScu",
                    BuildRetrieveDiagnosticMessage(
                        "retrieve-error",
                        criteria,
                        source,
                        sourceFailure,
                        responseStatus: null,
                        receivedInstanceCount: receivedInstances.Count,
                        registeredInstanceCount: CountRegisteredInstances(receivedInstances),
                        suffix: "retrieve-send-exception"),
                    ex).ConfigureAwait(false);
            }

            List<FellowOakDicom.Network.DicomCGetResponse> transportCompletions;
            List<RemoteDicomRetrievedInstance> orderedReceivedInstances;
            // The snapshot is taken under the same lock the callbacks use. Instances are sorted
            // case-insensitively by SOP Instance UID, and a null instance or UID sorts as an empty
            // string, which puts it first.
            lock (syncRoot)
            {
                transportCompletions = responses.ToList();
                orderedReceivedInstances = receivedInstances
                    .OrderBy(instance => instance?.SopInstanceUid ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }

            DicomCGetResponse? finalResponse = transportCompletions.LastOrDefault();
            // With no response at all, the status text becomes "NoResponse" and the final-response
            // counters fall back to 0.
            string responseStatus = finalResponse?.Status?.ToString() ?? "NoResponse";
            int registeredInstances = CountRegisteredInstances(orderedReceivedInstances);
            int skippedAlreadySavedInstances = CountSkippedAlreadySavedInstances(orderedReceivedInstances);
            // Success needs three things: no send exception, a final Success status, and every
            // received instance either registered or skipped as already saved. Example: 5
            // received, 3 registered and 1 skipped gives 4 ≠ 5, so it fails. 0 received with a
            // Success status gives 0 = 0, so it succeeds.
            bool success =
                sendException == null &&
                finalResponse?.Status == DicomStatus.Success &&
                orderedReceivedInstances.Count == registeredInstances + skippedAlreadySavedInstances;
            // The failure detail is chosen in this order: a send exception first, then an
            // unaccounted-for instance (explained per instance), and only then a non-success final
            // status.
            string? failureDetail = success
                ? null
                : sendException != null
                    ? "retrieve-send-exception"
                    : orderedReceivedInstances.Count != registeredInstances + skippedAlreadySavedInstances
                        ? DetermineRetrieveFailureDetail(orderedReceivedInstances)
                        : "retrieve-response-failed";

            await App.AppendSupportDiagnosticAsync(
                "RemoteDicomScu",
                BuildRetrieveDiagnosticMessage(
                    "retrieve-complete",
                    criteria,
                    source,
                    sourceFailure,
                    responseStatus,
                    orderedReceivedInstances.Count,
                    registeredInstances,
                    failureDetail ?? "success")).ConfigureAwait(false);

            // Unlike the early rejections, the first flag is true here, and the result carries the
            // staging path, the count of pending responses and the final response's completed,
            // failed and warning counters.
            RemoteDicomRetrieveResult result = CreateRetrieveResult(
                true,
                success,
                failureDetail,
                responseStatus,
                sourceFailure,
                stagingFolder.Path,
                CountPendingResponses(transportCompletions),
                finalResponse?.Completed ?? 0,
                finalResponse?.Failures ?? 0,
                finalResponse?.Warnings ?? 0,
                orderedReceivedInstances);

            // Retrieved instances are accepted into the local repository
            // right away when the source is configured for it.
            if (ShouldAutoAcceptRemoteRetrieve(source))
            {
                // Acceptance depends only on the source's setting, so it also runs when the
                // retrieve is not successful. It is tagged with the source AE title and the kind
                // "auto-cget".
                await AcceptRetrievedInstancesAsync(
                    result,
                    sourceAETitle: source.AETitle,
                    sourceKind: "auto-cget").ConfigureAwait(false);
            }

            // The audit is attached last, after any auto-acceptance has run.
            return await AttachRetrieveAuditAsync(criteria, source, result).ConfigureAwait(false);
        }

        /// <summary>
        /// Fills a retrieved instance from its local index record. A null instance or blank UID is
        /// ignored, and the lookup prefers the local content hash over the incoming one. Each field
        /// is replaced only when the record supplies a non-blank value, so existing values survive
        /// gaps in the record. Lookup errors are logged and swallowed, leaving the instance
        /// unchanged.
        /// </summary>
        private static async Task RefreshRetainedInstanceStateAsync(RemoteDicomRetrievedInstance instance)
        {
            string sopInstanceUid = NormalizeText(instance?.SopInstanceUid);
            if (instance == null || string.IsNullOrWhiteSpace(sopInstanceUid))
            {
                return;
            }

            try
            {
                LocalDicomIndexRecord record = await TryGetLocalRetainedRecordAsync(
                    sopInstanceUid,
                    NormalizeText(instance.LocalContentSha256) ?? NormalizeText(instance.IncomingContentSha256)).ConfigureAwait(false);
                if (record == null)
                {
                    return;
                }

                instance.RetainedFilePath = LocalDicomRepositoryService.LocalCopyPathOrNull(record) ?? instance.RetainedFilePath;
                instance.RetainedSourceKind = NormalizeText(record.SourceKind) ?? instance.RetainedSourceKind;
                instance.LocalContentSha256 = NormalizeText(record.ContentSha256) ?? instance.LocalContentSha256;
                instance.AppImageId = NormalizeText(record.AppImageId) ?? instance.AppImageId;
                instance.CloudOriginalState = NormalizeText(record.CloudOriginalState) ?? instance.CloudOriginalState;
            }
            catch (Exception ex)
            {
                await App.AppendSupportDiagnosticAsync(
                    "RemoteDicomScu",
                    $"stage=retained-index-refresh-error sopInstanceUid={sopInstanceUid} detail=exception",
                    ex);
            }
        }

        /// <summary>
        /// Classifies a C-MOVE destination. A blank title fails. A title matching the local AE
        /// (ignoring case) succeeds only while the local receiver is listening. An enabled
        /// configured destination succeeds. Anything else fails, and the resolver's message is
        /// embedded in the detail.
        /// </summary>
        private static async Task<MoveDestinationResolution> ResolveMoveDestinationAsync(string moveDestinationAETitle)
        {
            string normalizedDestination = NormalizeText(moveDestinationAETitle);
            if (string.IsNullOrWhiteSpace(normalizedDestination))
            {
                return new MoveDestinationResolution
                {
                    Succeeded = false,
                    IsLocalDestination = false,
                    LocalAETitle = NormalizeText(await GetLocalAETitleAsync()),
                    Detail = "missing-move-destination-ae-title",
                };
            }

            string localAETitle = await GetLocalAETitleAsync();
            if (string.Equals(normalizedDestination, localAETitle, StringComparison.OrdinalIgnoreCase))
            {
                // A missing receiver status counts as not listening, so the local destination is
                // reported as failed.
                bool localStoreScpListening = DicomReceiver.LastStatus?.IsListening ?? false;
                return new MoveDestinationResolution
                {
                    Succeeded = localStoreScpListening,
                    IsLocalDestination = true,
                    LocalAETitle = NormalizeText(localAETitle),
                    Detail = localStoreScpListening
                        ? "local-ae-listener-running"
                        : "local-ae-listener-not-running",
                };
            }

            if (ConfigService.TryResolveEnabledDicomMoveDestination(
                normalizedDestination,
                out _,
                out string? enabledMoveDestinationFailure))
            {
                return new MoveDestinationResolution
                {
                    Succeeded = true,
                    IsLocalDestination = false,
                    LocalAETitle = NormalizeText(localAETitle),
                    Detail = $"configured-move-destination:{NormalizeText(enabledMoveDestinationFailure) ?? "resolved"}",
                };
            }

            // The detail embeds the resolver's failure text, falling back to "unresolved" when
            // there is none.
            return new MoveDestinationResolution
            {
                Succeeded = false,
                IsLocalDestination = false,
                LocalAETitle = NormalizeText(localAETitle),
                Detail = $"move-destination-not-local-or-enabled:{NormalizeText(enabledMoveDestinationFailure) ?? "unresolved"}",
            };
        }
    }
}
