/*
 * Sends DICOM C-FIND queries to a configured remote source, at patient level and at study level,
 * and returns a response object with an audit attached. Both methods follow the same path: reject
 * null criteria, validate, resolve an enabled source for the query model, log a start diagnostic,
 * send the find request while collecting results from response datasets, then take status and
 * success from the last response received. Every exit except the null-criteria throw passes
 * through the audit-attach call. Results are trimmed by a per-criteria limit before they are
 * returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FellowOakDicom;
using FellowOakDicom.Network;
using FellowOakDicom.Network.Client;
using AlbeRo.Entities;
using AlbeRo.Services;
using AlbeRo.Classes;

namespace AlbeRo.Classes
{
    internal sealed partial class RemoteDicomQueryRetrieveService
    {
        public async Task<RemoteDicomPatientQueryResponse> QueryPatientsAsync(RemoteDicomPatientQueryCriteria criteria)
        {
            if (criteria == null)
            {
                throw new ArgumentNullException(nameof(criteria));
            }

            // A non-blank validation message means the criteria are invalid. Nothing is sent: the
            // response has both flags false, a zero pending count and no results, and it is
            // audited with a null source.
            var validationError = ValidatePatientQueryCriteria(criteria);
            if (!string.IsNullOrWhiteSpace(validationError))
            {
                var invalidResponse = CreatePatientQueryResponse(false, false, validationError, null, null, 0, Array.Empty<RemoteDicomPatientQueryResult>());
                return await AttachPatientQueryAuditAsync(criteria, null, invalidResponse);
            }

            // Resolution uses the fixed "patient-root" model. On failure, the periodId out value
            // goes into the diagnostic's last argument as well as the response's period slot,
            // while the response error code stays the fixed "source-resolution-failed".
            if (!ConfigService.TryResolveEnabledDicomRemoteQuerySource(criteria.SourceAETitle, "patient-root", out var source, out var periodId))
            {
                await App.AppendSupportDiagnosticAsync("RemoteDicomScu", BuildPatientQueryDiagnosticMessage("patient-query-rejected", criteria, null, periodId, null, 0, periodId));
                var rejectedResponse = CreatePatientQueryResponse(false, false, "source-resolution-failed", null, periodId, 0, Array.Empty<RemoteDicomPatientQueryResult>());
                return await AttachPatientQueryAuditAsync(criteria, null, rejectedResponse);
            }

            await App.AppendSupportDiagnosticAsync("RemoteDicomScu", BuildPatientQueryDiagnosticMessage("patient-query-start", criteria, source, periodId));

            // Results are filled by the dataset callback below, and the responses list is handed
            // to SendFindRequestAsync. The status and pending-count steps afterwards read whatever
            // both lists hold once the send returns or throws.
            var results = new List<RemoteDicomPatientQueryResult>();
            var responses = new List<DicomCFindResponse>();
            try
            {
                var request = BuildPatientQueryRequest(criteria);
                await SendFindRequestAsync(
                    source,
                    request,
                    responses,
                    confirmationDataset =>
                    {
                        // Datasets the builder cannot turn into a result come back as null and are
                        // dropped, so the result count can be lower than the number of datasets
                        // received.
                        var result = BuildPatientQueryResultFromDataset(confirmationDataset);
                        if (result != null)
                        {
                            results.Add(result);
                        }
                    });
            }
            catch (Exception ex)
            {
                // Results gathered before the exception are still limited and returned. The first
                // flag is true because a source was resolved and a send was attempted, while
                // success is false.
                await App.AppendSupportDiagnosticAsync("RemoteDicomScu", BuildPatientQueryDiagnosticMessage("patient-query-error", criteria, source, periodId, null, results.Count, "patient-query-send-exception"), ex);
                var exceptionResponse = CreatePatientQueryResponse(
                    true,
                    false,
                    "patient-query-send-exception",
                    null,
                    periodId,
                    CountPendingResponses(responses),
                    ApplyPatientQueryResultLimit(criteria, results));
                return await AttachPatientQueryAuditAsync(criteria, source, exceptionResponse);
            }

            // Only the last collected response decides the outcome. With no responses the status
            // reads "NoResponse", and IsSuccessfulFinalStatus receives null.
            var finalResponse = responses.LastOrDefault();
            var responseStatus = finalResponse?.Status?.ToString() ?? "NoResponse";
            var limitedResults = ApplyPatientQueryResultLimit(criteria, results);
            // Only the results that survive the limit are stamped with the final status, and every
            // one gets the same value, not the status of the response that carried it.
            foreach (var result in limitedResults)
            {
                result.ResponseStatus = responseStatus;
            }

            var success = IsSuccessfulFinalStatus(finalResponse?.Status);
            await App.AppendSupportDiagnosticAsync("RemoteDicomScu", BuildPatientQueryDiagnosticMessage("patient-query-complete", criteria, source, periodId, responseStatus, limitedResults.Count, success ? null : "patient-query-response-failed"));
            var response = CreatePatientQueryResponse(
                true,
                success,
                success ? null : "patient-query-response-failed",
                responseStatus,
                periodId,
                CountPendingResponses(responses),
                limitedResults);
            return await AttachPatientQueryAuditAsync(criteria, source, response);
        }

        public async Task<RemoteDicomStudyQueryResponse> QueryStudiesAsync(RemoteDicomStudyQueryCriteria criteria)
        {
            if (criteria == null)
            {
                throw new ArgumentNullException(nameof(criteria));
            }

            // The resolved model is written back onto the caller's criteria before validation.
            // Validation, source resolution, the response and the audit then all see the same
            // model.
            criteria.QueryModel = ResolveRemoteStudyQueryModel(criteria);
            var validationError = ValidateStudyQueryCriteria(criteria);
            if (!string.IsNullOrWhiteSpace(validationError))
            {
                var invalidResponse = CreateStudyQueryResponse(false, false, validationError, null, null, criteria.QueryModel, 0, Array.Empty<RemoteDicomStudyQueryResult>());
                return await AttachStudyQueryAuditAsync(criteria, null, invalidResponse);
            }

            if (!ConfigService.TryResolveEnabledDicomRemoteQuerySource(criteria.SourceAETitle, criteria.QueryModel, out var source, out var periodId))
            {
                await App.AppendSupportDiagnosticAsync("RemoteDicomScu", BuildStudyQueryDiagnosticMessage("query-rejected", criteria, null, periodId, null, 0, periodId));
                var rejectedResponse = CreateStudyQueryResponse(false, false, "source-resolution-failed", null, periodId, criteria.QueryModel, 0, Array.Empty<RemoteDicomStudyQueryResult>());
                return await AttachStudyQueryAuditAsync(criteria, null, rejectedResponse);
            }

            await App.AppendSupportDiagnosticAsync("RemoteDicomScu", BuildStudyQueryDiagnosticMessage("query-start", criteria, source, periodId));

            var results = new List<RemoteDicomStudyQueryResult>();
            var responses = new List<DicomCFindResponse>();
            // The lock serialises the callback's updates to both lists, so a response and its
            // result are added together.
            var syncRoot = new object();
            var request = BuildStudyQueryRequest(criteria);
            request.OnResponseReceived = (_, response) =>
            {
                lock (syncRoot)
                {
                    responses.Add(response);
                    // Only Pending or Warning responses that carry a dataset produce results. A
                    // final Success or failure response is still appended to responses, so the
                    // last entry reflects the closing status.
                    if ((response.Status?.State == DicomState.Pending || response.Status?.State == DicomState.Warning) &&
                        response.Dataset != null)
                    {
                        var result = BuildStudyQueryResultFromDataset(response.Dataset);
                        if (result != null)
                        {
                            results.Add(result);
                        }
                    }
                }
            };

            try
            {
                // A new client is created for each query. It uses the local AE title as calling
                // title and the source's AE title as called title, and whether it uses TLS comes
                // from the source settings.
                var host = source.Host;
                var port = source.Port;
                var useTls = source.UseTls;
                var localApplicationEntityTitle = await GetLocalAETitleAsync();
                var client = DicomClientFactory.Create(host, port, useTls, localApplicationEntityTitle, source.AETitle);
                // The request must be queued before SendAsync, because SendAsync sends what has
                // been added and is awaited until the exchange ends, filling the lists through the
                // callback.
                await client.AddRequestAsync(request);
                await client.SendAsync();
            }
            catch (Exception ex)
            {
                // Partial study results collected before the failure are kept, limited and
                // returned with the resolved query model. The pending count covers whatever
                // responses arrived.
                await App.AppendSupportDiagnosticAsync("RemoteDicomScu", BuildStudyQueryDiagnosticMessage("query-error", criteria, source, periodId, null, results.Count, "query-send-exception"), ex);
                var exceptionResponse = CreateStudyQueryResponse(
                    true,
                    false,
                    "query-send-exception",
                    null,
                    periodId,
                    criteria.QueryModel,
                    CountPendingResponses(responses),
                    ApplyStudyQueryResultLimit(criteria, results));
                return await AttachStudyQueryAuditAsync(criteria, source, exceptionResponse);
            }

            // As in the patient query, the last response decides status and success. Study results
            // are not stamped with the response status, so each result's own fields are unchanged
            // here.
            var finalResponse = responses.LastOrDefault();
            var responseStatus = finalResponse?.Status?.ToString() ?? "NoResponse";
            var limitedResults = ApplyStudyQueryResultLimit(criteria, results);
            var success = IsSuccessfulFinalStatus(finalResponse?.Status);
            await App.AppendSupportDiagnosticAsync("RemoteDicomScu", BuildStudyQueryDiagnosticMessage("query-complete", criteria, source, periodId, responseStatus, limitedResults.Count, success ? null : "query-response-failed"));
            var response = CreateStudyQueryResponse(
                true,
                success,
                success ? null : "query-response-failed",
                responseStatus,
                periodId,
                criteria.QueryModel,
                CountPendingResponses(responses),
                limitedResults);
            return await AttachStudyQueryAuditAsync(criteria, source, response);
        }
    }
}
