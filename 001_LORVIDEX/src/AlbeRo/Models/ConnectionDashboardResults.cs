using System.Collections.Generic;

namespace AlbeRo.Models
{
    /// <summary>The outcome of a C-ECHO check of a remote source or a connection draft.</summary>
    public class ConnectionDashboardVerifyResult
    {
        public bool Attempted { get; set; }
        public bool Succeeded { get; set; }
        public string Status { get; set; }
        public string Detail { get; set; }
        public string FollowUp { get; set; }
        public string SourceAETitle { get; set; }
        public string AuditFolderPath { get; set; }
        public IList<string> ObservedServices { get; set; }
        public IList<string> ObservedQueryModels { get; set; }
        public IList<string> ObservedCapabilities { get; set; }
    }

    /// <summary>The outcome of saving a connection.</summary>
    public class ConnectionDashboardConnectionActionResult
    {
        public ConnectionDashboardConnectionActionResult()
        {
        }

        public ConnectionDashboardConnectionActionResult(bool succeeded, ConnectionDashboardRow connection, string detail)
        {
            Succeeded = succeeded;
            SourceAETitle = connection?.SourceAETitle;
            Detail = detail;
        }

        public bool Succeeded { get; set; }
        public string Status { get; set; }
        public string Detail { get; set; }
        public string SourceAETitle { get; set; }
    }

    /// <summary>The outcome of applying a pull rule.</summary>
    public class ConnectionDashboardPullRuleActionResult
    {
        public ConnectionDashboardPullRuleActionResult()
        {
        }

        public ConnectionDashboardPullRuleActionResult(bool succeeded, ConnectionDashboardRow connection, string detail)
        {
            Succeeded = succeeded;
            SourceAETitle = connection?.SourceAETitle;
            Detail = detail;
        }

        public bool Succeeded { get; set; }
        public string Status { get; set; }
        public string Detail { get; set; }
        public string SourceAETitle { get; set; }
        public string RuleId { get; set; }
    }

    /// <summary>The outcome of applying a recent-source poll rule.</summary>
    public class ConnectionDashboardRecentPollRuleActionResult
    {
        public ConnectionDashboardRecentPollRuleActionResult()
        {
        }

        public ConnectionDashboardRecentPollRuleActionResult(bool succeeded, ConnectionDashboardRow connection, string detail)
        {
            Succeeded = succeeded;
            SourceAETitle = connection?.SourceAETitle;
            Detail = detail;
        }

        public bool Succeeded { get; set; }
        public string Status { get; set; }
        public string Detail { get; set; }
        public string SourceAETitle { get; set; }
        public string RuleId { get; set; }
    }

    /// <summary>The outcome of a remote worklist operation; Inspected and Matched are null when not counted.</summary>
    public class ConnectionDashboardRemoteWorklistQueryResult
    {
        public ConnectionDashboardRemoteWorklistQueryOperation Operation { get; set; }
        public string SourceAETitle { get; set; }
        public bool Succeeded { get; set; }
        public string Status { get; set; }
        public string Detail { get; set; }
        public string FollowUp { get; set; }
        public bool ProbeResponded { get; set; }
        public bool Published { get; set; }
        public bool Confirmed { get; set; }
        public int? Inspected { get; set; }
        public int? Matched { get; set; }
        public string TruncationState { get; set; }
        public string AuditFolderPath { get; set; }
        public IList<ConnectionDashboardWorklistRow> CandidateRows { get; set; }
    }

    /// <summary>The outcome of a worklist preset or calling-AE rule action.</summary>
    public class ConnectionDashboardMwlPresetActionResult
    {
        public bool Succeeded { get; set; }
        public string Status { get; set; }
        public string Detail { get; set; }
        public string PresetId { get; set; }
        public string RuleId { get; set; }
    }

    public class ConnectionDashboardProfileActionResult
    {
        public string Detail { get; set; }
    }

    public class ConnectionDashboardSetupReadinessSummaryResult
    {
        public string Detail { get; set; }
    }

    public class ConnectionDashboardHfa3MigrationRunSummaryResult
    {
        public string Detail { get; set; }
    }

    /// <summary>The retained-study index file the dashboard reads (its entries are read by the service).</summary>
    public partial class ConnectionDashboardRetainedIndexFile
    {
    }

    /// <summary>The worklist preset profile templates, by id.</summary>
    public static class ConnectionDashboardMwlPresetProfileTemplate
    {
        /// <summary>A display name for a template id: "generic-remote-pacs-pull" reads "Generic Remote Pacs Pull".</summary>
        public static string DisplayNameFor(string templateId)
        {
            if (string.IsNullOrWhiteSpace(templateId))
                return "selected";
            var words = templateId.Trim().Split(new[] { '-', '_', ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < words.Length; i++)
                words[i] = char.ToUpperInvariant(words[i][0]) + words[i].Substring(1);
            return string.Join(" ", words);
        }
    }
}
