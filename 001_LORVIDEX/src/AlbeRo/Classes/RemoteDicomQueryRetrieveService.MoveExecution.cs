/*
 * Runs a DICOM C-MOVE against a configured remote source, following the caller's criteria.
 * ExecuteMoveAsync first normalizes the criteria and then passes four gates: criteria validation,
 * source resolution, the source's study-root move capability and destination resolution. A failure
 * at any gate builds a result with all counts at zero and returns early. On success it sends the
 * request through a fo-dicom client, gathers the C-MOVE responses under a lock and derives the
 * outcome from the last response. Every returned result, rejected or completed, passes through
 * AttachMoveAuditAsync. GetLocalAETitleAsync supplies the calling AE title and loads the settings
 * lazily.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FellowOakDicom;
using FellowOakDicom.Network;
using FellowOakDicom.Network.Client;
using AlbeRo.Entities;

namespace AlbeRo.Classes
{
    internal sealed partial class RemoteDicomQueryRetrieveService
    {
        /// <summary>
        /// Loads the DICOM settings only when they have not been loaded yet. If the configured
        /// AETitle is missing or NormalizeText yields null for it, the calling AE title falls back
        /// to "STORESCP".
        /// </summary>
        private static async Task<string> GetLocalAETitleAsync()
        {
            if (ConfigService.dicomSettings == null)
            {
                await ConfigService.LoadDicomSettings();
            }

            return NormalizeText(ConfigService.dicomSettings?.AETitle) ?? "STORESCP";
        }

        /// <summary>
        /// A null criteria throws before any audit is written. Every other path, including each
        /// rejection, returns through AttachMoveAuditAsync.
        /// </summary>
        public async Task<RemoteDicomMoveResult> ExecuteMoveAsync(RemoteDicomMoveCriteria criteria)
        {
            if (criteria == null)
            {
                throw new ArgumentNullException(nameof(criteria));
            }

            // These assignments change the caller's criteria object in place, so the caller sees
            // the normalized values afterwards. The retrieve level is resolved after the query
            // model because the resolver reads the criteria that already holds the normalized
            // model.
            criteria.QueryModel = NormalizeRemoteMoveQueryModel(criteria.QueryModel);
            criteria.RetrieveLevel = ResolveRemoteMoveRetrieveLevel(criteria);
            criteria.MoveDestinationAETitle = NormalizeText(criteria.MoveDestinationAETitle);

            string validationMessage = ValidateMoveCriteria(criteria);
            if (!string.IsNullOrWhiteSpace(validationMessage))
            {
                // A validation failure writes no support diagnostic, unlike the later rejections.
                // Its transport label is "not-attempted" rather than "rejected".
                RemoteDicomMoveResult invalidCriteriaResult = CreateMoveResult(
                    false,
                    false,
                    validationMessage,
                    "not-attempted",
                    null,
                    null,
                    null,
                    criteria.SourceAETitle,
                    criteria.MoveDestinationAETitle,
                    criteria.QueryModel,
                    criteria.RetrieveLevel,
                    0,
                    0,
                    0,
                    0,
                    0,
                    Array.Empty<string>());

                return await AttachMoveAuditAsync(criteria, null, invalidCriteriaResult);
            }

            // When resolution fails, sourceDisplayName is the only detail available, so it goes
            // into the diagnostic's trailing message. With no entity resolved, the result echoes
            // criteria.SourceAETitle, while later results use sourceEntity.AETitle.
            if (!ConfigService.TryResolveEnabledDicomRemoteMoveSource(
                    criteria.SourceAETitle,
                    out DicomRemoteApplicationEntity sourceEntity,
                out string sourceDisplayName))
            {
                await App.AppendSupportDiagnosticAsync(
                    "RemoteDicomScu",
                    BuildMoveDiagnosticMessage(
                        "move-rejected",
                        criteria,
                        null,
                        sourceDisplayName,
                        null,
                        "rejected",
                        null,
                        sourceDisplayName));

                RemoteDicomMoveResult resolutionFailedResult = CreateMoveResult(
                    false,
                    false,
                    "source-resolution-failed",
                    "rejected",
                    null,
                    sourceDisplayName,
                    null,
                    criteria.SourceAETitle,
                    criteria.MoveDestinationAETitle,
                    criteria.QueryModel,
                    criteria.RetrieveLevel,
                    0,
                    0,
                    0,
                    0,
                    0,
                    Array.Empty<string>());

                return await AttachMoveAuditAsync(criteria, null, resolutionFailedResult);
            }

            // The source may be enabled for moves yet fail the study-root capability check. A
            // non-blank message both rejects the move and becomes the result message.
            string sourceCapabilityValidationMessage = ValidateStudyRootMoveCapability(sourceEntity);
            if (!string.IsNullOrWhiteSpace(sourceCapabilityValidationMessage))
            {
                await App.AppendSupportDiagnosticAsync(
                    "RemoteDicomScu",
                    BuildMoveDiagnosticMessage(
                        "move-rejected",
                        criteria,
                        sourceEntity,
                        sourceDisplayName,
                        null,
                        "rejected",
                        null,
                        sourceCapabilityValidationMessage));

                RemoteDicomMoveResult sourceCapabilityFailedResult = CreateMoveResult(
                    false,
                    false,
                    sourceCapabilityValidationMessage,
                    "rejected",
                    null,
                    sourceDisplayName,
                    null,
                    sourceEntity.AETitle,
                    criteria.MoveDestinationAETitle,
                    criteria.QueryModel,
                    criteria.RetrieveLevel,
                    0,
                    0,
                    0,
                    0,
                    0,
                    Array.Empty<string>());

                return await AttachMoveAuditAsync(criteria, sourceEntity, sourceCapabilityFailedResult);
            }

            MoveDestinationResolution destinationResolution = await ResolveMoveDestinationAsync(
                criteria.MoveDestinationAETitle);
            // Comparing with "!= true" also treats a null resolution as a failure. For that reason
            // the failure branch reads Detail through "?.".
            if (destinationResolution?.Succeeded != true)
            {
                await App.AppendSupportDiagnosticAsync(
                    "RemoteDicomScu",
                    BuildMoveDiagnosticMessage(
                        "move-rejected",
                        criteria,
                        sourceEntity,
                        sourceDisplayName,
                        destinationResolution?.Detail,
                        "rejected",
                        null,
                        destinationResolution?.Detail));

                RemoteDicomMoveResult destinationResolutionFailedResult = CreateMoveResult(
                    false,
                    false,
                    "move-destination-resolution-failed",
                    "rejected",
                    null,
                    sourceDisplayName,
                    destinationResolution?.Detail,
                    sourceEntity.AETitle,
                    criteria.MoveDestinationAETitle,
                    criteria.QueryModel,
                    criteria.RetrieveLevel,
                    0,
                    0,
                    0,
                    0,
                    0,
                    Array.Empty<string>());
                // Only this rejection path passes the resolution to
                // ApplyMoveDestinationSettlement. The earlier gates have no destination resolution
                // to apply.
                ApplyMoveDestinationSettlement(destinationResolutionFailedResult, destinationResolution);

                return await AttachMoveAuditAsync(criteria, sourceEntity, destinationResolutionFailedResult);
            }

            await App.AppendSupportDiagnosticAsync(
                "RemoteDicomScu",
                BuildMoveDiagnosticMessage(
                    "move-start",
                    criteria,
                    sourceEntity,
                    sourceDisplayName,
                    destinationResolution.Detail,
                    "sending",
                    null,
                    null));

            // The timestamp is taken before the association is opened. It is later handed to
            // ApplyMoveSettlementAsync together with the completed count.
            DateTimeOffset disassociationRecordedAtUtc = DateTimeOffset.UtcNow;
            List<DicomCMoveResponse> responses = new();
            object syncRoot = new();
            DicomCMoveRequest request = BuildMoveRequest(criteria);
            // The client may call this handler for each pending and final response on its own
            // threads. The lock keeps concurrent adds from corrupting the list.
            request.OnResponseReceived = (requestItem, responseItem) =>
            {
                lock (syncRoot)
                {
                    responses.Add(responseItem);
                }
            };

            // A send exception is captured rather than rethrown, so a result and an audit are
            // still produced. Any responses received before the failure are kept.
            Exception requestException = null;

            try
            {
                string host = sourceEntity.Host;
                int port = sourceEntity.Port;
                bool useTls = sourceEntity.UseTls;
                string localAETitle = await GetLocalAETitleAsync();
                // The local AE title is the calling AE and the source's AE title is the called AE.
                // SendAsync returns once the association finishes or fails.
                IDicomClient client = DicomClientFactory.Create(host, port, useTls, localAETitle, sourceEntity.AETitle);
                await client.AddRequestAsync(request);
                await client.SendAsync();
            }
            catch (Exception ex)
            {
                requestException = ex;
                await App.AppendSupportDiagnosticAsync(
                    "RemoteDicomScu",
                    BuildMoveDiagnosticMessage(
                        "move-error",
                        criteria,
                        sourceEntity,
                        sourceDisplayName,
                        destinationResolution.Detail,
                        "send-exception",
                        null,
                        "move-send-exception"),
                    ex);
            }

            List<DicomCMoveResponse> responseSnapshot;
            // The list is copied under the same lock, so the analysis below works on a stable set
            // even if a late callback fires.
            lock (syncRoot)
            {
                responseSnapshot = responses.ToList();
            }

            // All the counts and the status come from the final response only. With no responses,
            // the label becomes "NoResponse" and the counts below default to zero.
            DicomCMoveResponse lastResponse = responseSnapshot.LastOrDefault();
            string moveStatusLabel = lastResponse?.Status?.ToString() ?? "NoResponse";
            IReadOnlyList<string> failedSopInstanceUids = ExtractFailedSopInstanceUids(responseSnapshot);
            // Success needs all four conditions together. For example, a final response with
            // status Success but Failures = 2 fails the Failures check. Its state is not Warning,
            // so the message becomes "move-response-failed".
            bool intentSucceeded = requestException is null
                && lastResponse?.Status == DicomStatus.Success
                && lastResponse.Failures == 0
                && failedSopInstanceUids.Count == 0;

            // The checks run in order of precedence: a send exception first, then a missing
            // response, then the destination-unknown status, then any Warning state, and finally a
            // generic failure. The message stays null only on success.
            string message = intentSucceeded
                ? null
                : requestException is not null
                    ? "move-send-exception"
                    : lastResponse is null
                        ? "move-no-response"
                        : lastResponse.Status == DicomStatus.QueryRetrieveMoveDestinationUnknown
                            ? "move-destination-unknown"
                            : lastResponse.Status?.State == DicomState.Warning
                                ? "move-response-warning"
                                : "move-response-failed";

            // The diagnostic logs "success" where the result message itself stays null.
            await App.AppendSupportDiagnosticAsync(
                "RemoteDicomScu",
                BuildMoveDiagnosticMessage(
                    "move-complete",
                    criteria,
                    sourceEntity,
                    sourceDisplayName,
                    destinationResolution.Detail,
                    requestException is null ? "sent" : "send-exception",
                    moveStatusLabel,
                    message ?? "success"));

            // The leading flag is true here and false on every rejection path. The pending count
            // is taken across all responses, while remaining, completed, failures and warnings
            // come from the last response.
            RemoteDicomMoveResult moveResult = CreateMoveResult(
                true,
                intentSucceeded,
                message,
                requestException is null ? "sent" : "send-exception",
                moveStatusLabel,
                sourceDisplayName,
                destinationResolution.Detail,
                sourceEntity.AETitle,
                criteria.MoveDestinationAETitle,
                criteria.QueryModel,
                criteria.RetrieveLevel,
                CountPendingResponses(responseSnapshot),
                lastResponse?.Remaining ?? 0,
                lastResponse?.Completed ?? 0,
                lastResponse?.Failures ?? 0,
                lastResponse?.Warnings ?? 0,
                failedSopInstanceUids);

            // ConfigureAwait(false) lets the audit step that follows resume off the original
            // synchronization context.
            await ApplyMoveSettlementAsync(
                moveResult,
                criteria,
                sourceEntity,
                destinationResolution,
                disassociationRecordedAtUtc,
                moveResult.CompletedSubOperations).ConfigureAwait(false);

            return await AttachMoveAuditAsync(criteria, sourceEntity, moveResult);
        }
    }
}
