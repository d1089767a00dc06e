/*
 * Runs two kinds of DICOM C-FIND query against a remote source: a study drill-down that lists
 * series and then the instances in each series, and a modality worklist query. Both follow the
 * same path. They check the criteria, look up an enabled remote source by AE title, and log a
 * start, rejected, error or complete diagnostic. They then send C-FIND through
 * SendFindRequestAsync, which appends each response to a list and passes each returned dataset to
 * a callback. Success is decided from the status of the last collected response. Worklist
 * responses pass through AttachMwlQueryAuditAsync on every return after the null check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FellowOakDicom;
using FellowOakDicom.Network;
using AlbeRo.Entities;

namespace AlbeRo.Classes
{

    internal sealed partial class RemoteDicomQueryRetrieveService
    {
        /// <summary>
        /// Only a null criteria throws. A validation or source-lookup failure returns a response
        /// with dataQuerySent false. An exception while sending becomes a partial response with
        /// dataQuerySent true.
        /// </summary>
        public static async Task<RemoteDicomStudyDetailResponse> QueryStudyDetailAsync(RemoteDicomStudyDetailCriteria criteria)
        {
            if (criteria == null) throw new ArgumentNullException(nameof(criteria));

            var validationFailure = ValidateStudyDetailCriteria(criteria);
            if (!string.IsNullOrWhiteSpace(validationFailure))
            {
                return CreateStudyDetailResponse(false, false, validationFailure, null, null, 0, Array.Empty<RemoteDicomSeriesDetail>(), Array.Empty<RemoteDicomInstanceDetail>());
            }

            // When the lookup fails, the title it returns is passed both as the source and as the
            // final diagnostic argument.
            if (!ConfigService.TryResolveEnabledDicomRemoteQuerySource(criteria.SourceAETitle, out var remoteEntity, out var resolvedSourceAETitle))
            {
                await App.AppendSupportDiagnosticAsync("RemoteDicomScu", BuildStudyDetailDiagnosticMessage("detail-rejected", criteria, null, resolvedSourceAETitle, null, 0, 0, 0, resolvedSourceAETitle));
                return CreateStudyDetailResponse(false, false, "source-resolution-failed", null, resolvedSourceAETitle, 0, Array.Empty<RemoteDicomSeriesDetail>(), Array.Empty<RemoteDicomInstanceDetail>());
            }

            await App.AppendSupportDiagnosticAsync("RemoteDicomScu", BuildStudyDetailDiagnosticMessage("detail-start", criteria, remoteEntity, resolvedSourceAETitle));

            // One list collects responses from the series query and from every image query. So
            // LastOrDefault further down yields the final response of the last image query, or of
            // the series query if no image query ran.
            var pendingStudyResponses = new List<DicomCFindResponse>();
            var seriesResults = new List<RemoteDicomSeriesDetail>();
            var imageResults = new List<RemoteDicomInstanceDetail>();
            try
            {
                var seriesQuery = BuildSeriesDetailQueryRequest(criteria);
                await SendFindRequestAsync(remoteEntity, seriesQuery, pendingStudyResponses, dataset =>
                {
                    // Datasets with a blank SeriesInstanceUid are dropped, so they get no image
                    // query and are not counted.
                    var result = ReadSeriesDetailResult(dataset);
                    if (!string.IsNullOrWhiteSpace(result.SeriesInstanceUid))
                    {
                        seriesResults.Add(result);
                    }
                });

                // The cap is checked only before each series query, never while one is streaming.
                // So the collected count can pass it: with a cap of 100, 80 images from the first
                // series plus 50 from the second gives 130 before the loop stops.
                var maxImageResults = GetMaxImageDetailResultCount(criteria);
                // Image queries are sent only for series that survive the series limit. This keeps
                // the number of round trips tied to that limit.
                foreach (var series in ApplySeriesDetailLimit(criteria, seriesResults))
                {
                    if (imageResults.Count >= maxImageResults)
                    {
                        break;
                    }
                    // The null-conditional covers null entries that the limited sequence might
                    // contain.
                    if (string.IsNullOrWhiteSpace(series?.SeriesInstanceUid))
                    {
                        continue;
                    }

                    var imageQuery = BuildImageDetailQueryRequest(criteria, series.SeriesInstanceUid);
                    await SendFindRequestAsync(remoteEntity, imageQuery, pendingStudyResponses, dataset =>
                    {
                        var result = ReadInstanceDetailResult(dataset);
                        if (!string.IsNullOrWhiteSpace(result.SopInstanceUid))
                        {
                            imageResults.Add(result);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // The saved-locally count here comes from whatever ReadInstanceDetailResult set,
                // since ApplyLocalPresenceAsync has not run on this path.
                await App.AppendSupportDiagnosticAsync(
                    "RemoteDicomScu",
                    BuildStudyDetailDiagnosticMessage("detail-error", criteria, remoteEntity, resolvedSourceAETitle, null, seriesResults.Count, imageResults.Count, imageResults.Count(instance => instance != null && instance.IsSavedLocally), "detail-send-exception"),
                    ex);
                // Partial results gathered before the failure are still returned, with both limits
                // applied.
                return CreateStudyDetailResponse(true, false, "detail-send-exception", null, resolvedSourceAETitle, CountPendingResponses(pendingStudyResponses), ApplySeriesDetailLimit(criteria, seriesResults), ApplyImageDetailLimit(criteria, imageResults));
            }

            // The image limit is applied before local presence is checked. Local presence then
            // runs over every collected series but only the kept images, and the series limit is
            // applied after it.
            var limitedImageResults = ApplyImageDetailLimit(criteria, imageResults);
            await ApplyLocalPresenceAsync(seriesResults, limitedImageResults);
            var limitedSeriesResults = ApplySeriesDetailLimit(criteria, seriesResults);
            var finalResponse = pendingStudyResponses.LastOrDefault();
            // "NoResponse" stands in when the remote sent nothing, and IsSuccessfulFinalStatus
            // receives null in that case.
            var responseStatus = finalResponse?.Status?.ToString() ?? "NoResponse";
            // The found count is the number of series kept after the limit, not the number of
            // images.
            var foundDetailCount = limitedSeriesResults.Count;
            var savedLocalFileCount = limitedImageResults.Count(instance => instance != null && instance.IsSavedLocally);
            // Success depends only on the final status, not on whether any series or images came
            // back.
            var success = IsSuccessfulFinalStatus(finalResponse?.Status);

            await App.AppendSupportDiagnosticAsync(
                "RemoteDicomScu",
                BuildStudyDetailDiagnosticMessage("detail-complete", criteria, remoteEntity, resolvedSourceAETitle, responseStatus, foundDetailCount, limitedImageResults.Count, savedLocalFileCount, success ? null : "detail-response-failed"));

            var response = CreateStudyDetailResponse(
                dataQuerySent: true,
                success: success,
                failureReason: success ? null : "detail-response-failed",
                responseStatus: responseStatus,
                sourceAETitle: resolvedSourceAETitle,
                pendingStudyResponseCount: CountPendingResponses(pendingStudyResponses),
                seriesResults: limitedSeriesResults,
                imageResults: limitedImageResults);
            // Unlike the logged message, this copy uses the FailureDetail that
            // CreateStudyDetailResponse put on the response, not the literal reason.
            response.DiagnosticMessage = BuildStudyDetailDiagnosticMessage("detail-complete", criteria, remoteEntity, resolvedSourceAETitle, responseStatus, foundDetailCount, limitedImageResults.Count, savedLocalFileCount, response.FailureDetail);
            return response;
        }
        /// <summary>
        /// Unlike the static study-detail query, this is an instance method. Every exit after the
        /// null check is routed through AttachMwlQueryAuditAsync, with a null remote entity when no
        /// source was resolved.
        /// </summary>
        public async Task<RemoteDicomMwlQueryResponse> QueryMwlAsync(RemoteDicomMwlQueryCriteria criteria)
        {
            if (criteria == null) throw new ArgumentNullException(nameof(criteria));

            var validationFailure = ValidateMwlQueryCriteria(criteria);
            if (!string.IsNullOrWhiteSpace(validationFailure))
            {
                return await AttachMwlQueryAuditAsync(criteria, null, CreateMwlQueryResponse(false, false, validationFailure, null, null, 0, Array.Empty<RemoteDicomMwlQueryResult>()));
            }

            if (!ConfigService.TryResolveEnabledDicomRemoteWorklistSource(criteria.SourceAETitle, out var remoteEntity, out var resolvedSourceAETitle))
            {
                // The rejected title is reported both as the source and as the final diagnostic
                // argument, matching the study-detail path.
                await App.AppendSupportDiagnosticAsync("RemoteDicomScu", BuildMwlQueryDiagnosticMessage("mwl-query-rejected", criteria, null, resolvedSourceAETitle, null, 0, resolvedSourceAETitle));
                return await AttachMwlQueryAuditAsync(criteria, null, CreateMwlQueryResponse(false, false, "source-resolution-failed", null, resolvedSourceAETitle, 0, Array.Empty<RemoteDicomMwlQueryResult>()));
            }

            await App.AppendSupportDiagnosticAsync("RemoteDicomScu", BuildMwlQueryDiagnosticMessage("mwl-query-start", criteria, remoteEntity, resolvedSourceAETitle));

            var results = new List<RemoteDicomMwlQueryResult>();
            var pendingStudyResponses = new List<DicomCFindResponse>();
            try
            {
                var findRequest = BuildMwlQueryRequest(criteria);
                // Every returned dataset is kept without any identifier filter, unlike the series
                // and image callbacks above.
                await SendFindRequestAsync(remoteEntity, findRequest, pendingStudyResponses, dataset => results.Add(ReadMwlQueryResult(dataset)));
            }
            catch (Exception ex)
            {
                await App.AppendSupportDiagnosticAsync("RemoteDicomScu", BuildMwlQueryDiagnosticMessage("mwl-query-error", criteria, remoteEntity, resolvedSourceAETitle, null, results.Count, "mwl-query-send-exception"), ex);
                // Results read before the exception are still limited and returned with the audit
                // attached.
                return await AttachMwlQueryAuditAsync(criteria, remoteEntity, CreateMwlQueryResponse(true, false, "mwl-query-send-exception", null, resolvedSourceAETitle, CountPendingResponses(pendingStudyResponses), ApplyMwlQueryResultLimit(criteria, results)));
            }

            // Only one request is sent, so the last response is that request's final status.
            var finalResponse = pendingStudyResponses.LastOrDefault();
            var responseStatus = finalResponse?.Status?.ToString() ?? "NoResponse";
            var limitedResults = ApplyMwlQueryResultLimit(criteria, results);
            var success = IsSuccessfulFinalStatus(finalResponse?.Status);

            // Only results inside the limit are stamped with the status. Items trimmed by the
            // limit are not returned and stay unchanged.
            foreach (var result in limitedResults)
            {
                result.ResponseStatus = responseStatus;
            }

            // The logged count is the limited result count, so it matches what the caller
            // receives.
            await App.AppendSupportDiagnosticAsync("RemoteDicomScu", BuildMwlQueryDiagnosticMessage("mwl-query-complete", criteria, remoteEntity, resolvedSourceAETitle, responseStatus, limitedResults.Count, success ? null : "mwl-query-response-failed"));
            var response = CreateMwlQueryResponse(
                dataQuerySent: true,
                success: success,
                failureReason: success ? null : "mwl-query-response-failed",
                responseStatus: responseStatus,
                sourceAETitle: resolvedSourceAETitle,
                pendingStudyResponseCount: CountPendingResponses(pendingStudyResponses),
                results: limitedResults);
            return await AttachMwlQueryAuditAsync(criteria, remoteEntity, response);
        }
    }
}
