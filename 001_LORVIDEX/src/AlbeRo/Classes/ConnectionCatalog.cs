using System;
using System.Linq;
using System.Threading.Tasks;
using AlbeRo.Models;
using AlbeRo.Services;

namespace AlbeRo.Models
{
    /// <summary>A bounded pull rule asked for one connection (the filters and caps of the detail pane).</summary>
    public sealed class ConnectionPullRuleRequest
    {
        public string PatientId { get; set; }
        public string AccessionNumber { get; set; }
        public string StudyInstanceUid { get; set; }
        public string Modality { get; set; }
        public string StudyDate { get; set; }
        public int MaxQueryResults { get; set; }
        /// <summary>0 for a manual rule.</summary>
        public int PollIntervalMinutes { get; set; }
    }

    /// <summary>A recent-source poll rule asked for one connection.</summary>
    public sealed class RecentPollRuleRequest
    {
        public int LookbackDays { get; set; }
        public string Modality { get; set; }
        public int MaxQueryResults { get; set; }
        public int MaxStudiesPerRun { get; set; }
        public int MaxInstancesPerRun { get; set; }
        public int IntervalMinutes { get; set; }
    }

    /// <summary>What the catalog did with a rule: applied or not, why, and the dashboard as it is afterwards.</summary>
    public sealed class ConnectionCatalogApplyResult
    {
        public bool IsApplied { get; set; }
        public string Detail { get; set; }
        public string RuleId { get; set; }
        public ConnectionDashboardSnapshot Snapshot { get; set; }
    }
}

namespace AlbeRo.Classes
{
    /// <summary>
    /// The connections catalog: applies rules to a connection (named by its id, the AE title) through the dashboard
    /// service, and hands back the refreshed dashboard snapshot with the outcome.
    /// </summary>
    public static class ConnectionCatalog
    {
        public static async Task<ConnectionCatalogApplyResult> ApplyPullRuleAsync(string connectionId, ConnectionPullRuleRequest request)
        {
            ConnectionDashboardRow connection = await FindConnectionAsync(connectionId).ConfigureAwait(false);
            ConnectionDashboardPullRuleActionResult result = await ConnectionDashboardService.Instance.ApplyPullRuleAsync(new ConnectionDashboardPullRuleDraft
            {
                SourceAETitle = connection?.SourceAETitle ?? connectionId,
                SourceProfileId = connection?.ProfileId,
                SourceDisplayName = connection?.Name,
                IsPollRule = request != null && request.PollIntervalMinutes > 0,
                PollIntervalMinutes = request?.PollIntervalMinutes ?? 0,
                PatientId = request?.PatientId,
                AccessionNumber = request?.AccessionNumber,
                StudyInstanceUid = request?.StudyInstanceUid,
                StudyDate = request?.StudyDate,
                Modality = request?.Modality,
                MaxQueryResults = request?.MaxQueryResults ?? 25,
            }).ConfigureAwait(false);
            return await FinishAsync(result?.Succeeded == true, result?.Detail, result?.RuleId).ConfigureAwait(false);
        }

        public static async Task<ConnectionCatalogApplyResult> ApplyRecentPollRuleAsync(string connectionId, RecentPollRuleRequest request)
        {
            ConnectionDashboardRow connection = await FindConnectionAsync(connectionId).ConfigureAwait(false);
            ConnectionDashboardRecentPollRuleActionResult result = await ConnectionDashboardService.Instance.ApplyRecentSourcePollingRuleAsync(new ConnectionDashboardRecentPollRuleDraft
            {
                SourceAETitle = connection?.SourceAETitle ?? connectionId,
                SourceDisplayName = connection?.Name,
                Modality = request?.Modality,
                LookbackDays = request?.LookbackDays ?? 1,
                PollIntervalMinutes = request?.IntervalMinutes ?? 60,
                MaxQueryResults = request?.MaxQueryResults ?? 25,
                MaxRetrieveStudiesPerRun = request?.MaxStudiesPerRun ?? 1,
                MaxRetrieveInstancesPerRun = request?.MaxInstancesPerRun ?? 1,
            }).ConfigureAwait(false);
            return await FinishAsync(result?.Succeeded == true, result?.Detail, result?.RuleId).ConfigureAwait(false);
        }

        private static async Task<ConnectionDashboardRow> FindConnectionAsync(string connectionId)
        {
            ConnectionDashboardSnapshot snapshot = await ConnectionDashboardService.Instance.GetSnapshotAsync().ConfigureAwait(false);
            return snapshot?.Connections?.FirstOrDefault(row => string.Equals(row?.Id, connectionId, StringComparison.OrdinalIgnoreCase));
        }

        private static async Task<ConnectionCatalogApplyResult> FinishAsync(bool applied, string detail, string ruleId)
        {
            return new ConnectionCatalogApplyResult
            {
                IsApplied = applied,
                Detail = detail,
                RuleId = ruleId,
                Snapshot = applied ? await ConnectionDashboardService.Instance.GetSnapshotAsync().ConfigureAwait(false) : null,
            };
        }
    }
}
