using AlbeRo.Classes;
using AlbeRo.Entities;
using AlbeRo.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace AlbeRo.Services
{
    public sealed partial class ConnectionDashboardService : IConnectionDashboardService
    {
        public async Task<ConnectionDashboardRemoteWorklistQueryResult> TryQueryRemoteWorklistCandidatesAsync(
            ConnectionDashboardRemoteWorklistQueryDraft draft)
        {
            var sourceAETitle = Normalize(draft?.SourceAETitle);
            if (string.IsNullOrWhiteSpace(sourceAETitle))
            {
                return BuildRemoteWorklistQueryFailure("Select a remote MWL source first.", sourceAETitle);
            }

            var maxResults = draft?.MaxResults > 0 ? Math.Min(draft.MaxResults, 50) : 25;
            var result = await RemoteDicomQueryRetrieveService.Instance.QueryWorklistAsync(new RemoteDicomMwlQueryCriteria
            {
                AuditSource = "ConnectionsDashboard.remote-mwl-candidates",
                SourceAETitle = sourceAETitle,
                PatientId = Normalize(draft?.PatientId),
                PatientName = Normalize(draft?.PatientName),
                AccessionNumber = Normalize(draft?.AccessionNumber),
                Modality = Normalize(draft?.Modality),
                ScheduledStartDate = Normalize(draft?.ScheduledStartDate),
                MaxResults = maxResults,
                OrderByScheduledStartBeforeLimit = true,
            });

            var candidateRows = BuildRemoteWorklistRows(result);
            var auditFolder = Normalize(result?.AuditCapture?.ArtifactFolderPath) ?? Normalize(result?.AuditFolderPath);
            var detail = result?.Succeeded == true
                ? "Remote MWL C-FIND returned " + candidateRows.Count.ToString(CultureInfo.InvariantCulture) + " candidate row(s)."
                : "Remote MWL C-FIND did not complete: " + (Normalize(result?.FailureDetail) ?? Normalize(result?.SourceResolutionDetail) ?? "query result unavailable") + ".";
            if (!string.IsNullOrWhiteSpace(auditFolder))
            {
                detail += " Audit: " + auditFolder + ".";
            }

            return new ConnectionDashboardRemoteWorklistQueryResult
            {
                Succeeded = result?.Succeeded == true,
                Status = result?.Succeeded == true ? "Remote MWL query succeeded" : "Remote MWL query needs review",
                Detail = detail,
                SourceAETitle = sourceAETitle,
                AuditFolderPath = auditFolder,
                CandidateRows = candidateRows,
            };
        }
    }
}
