using System.Collections.Generic;

namespace AlbeRo.Models
{
    /// <summary>
    /// One connection of the Connections dashboard: the local listener, a remote AE, a DICOMweb endpoint, the worklist
    /// cache or the automation scheduler (Kind), with its state and what the setup wizard edits.
    /// </summary>
    public partial class ConnectionDashboardRow
    {
        public string Kind { get; set; }
        public string Name { get; set; }
        public string Role { get; set; }
        public string RoleKind { get; set; }
        public string Direction { get; set; }
        public string Endpoint { get; set; }
        public string SourceAETitle { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public string ProfileId { get; set; }
        public string Notes { get; set; }
        public bool IsRemoteSource { get; set; }
        public bool IsConnectionEnabled { get; set; }
        public bool IsMarkedOffline { get; set; }
        public bool UseTls { get; set; }
        public bool RequireAeAllowlist { get; set; }
        public IList<string> AllowedCapabilities { get; set; }
        public IList<string> ObservedCapabilities { get; set; }
        public bool AllowsRemoteQuery { get; set; }
        public bool AllowsRemoteRetrieve { get; set; }
        public bool AllowsMoveDestination { get; set; }
        public bool AllowsStorageCommitmentCallback { get; set; }
        public bool AllowsRemoteModalityWorklist { get; set; }
        public bool AllowsPatientRootQuery { get; set; }
        public string StorageCommitmentDurabilityPolicy { get; set; }
        public StatusKind StatusKind { get; set; }
        public string StatusLabel { get; set; }
        public string Detail { get; set; }
        public string ShortDetail { get; set; }
        public string MetricText { get; set; }
        public string LastActivityText { get; set; }
        public IReadOnlyList<double> ThroughputPoints { get; set; }
        public string AuditActionLabel { get; set; }
        public string AuditPreviewDetail { get; set; }
        public StatusKind AcceptPolicyKind { get; set; }
        public string AcceptPolicyLabel { get; set; }
        public string AcceptPolicyDetail { get; set; }
        public StatusKind RuleRunKind { get; set; }
        public string RuleRunLabel { get; set; }
        public string RuleRunDetail { get; set; }
        public string LinkedRulesHeading { get; set; }
        public string LinkedRulesPrimaryText { get; set; }
        public string LinkedRulesDetailText { get; set; }
        public bool HasHfa3HistoricalExportSurface { get; set; }
        public ConnectionDashboardHfa3HistoricalExportRunSurface Hfa3HistoricalExport { get; set; }
    }

    /// <summary>A row of the operations and readiness lists: one service and its state.</summary>
    public class ConnectionDashboardOperationRow
    {
        public string Name { get; set; }
        public StatusKind StatusKind { get; set; }
        public string StatusLabel { get; set; }
        public string Detail { get; set; }
        public string CountText { get; set; }
    }

    /// <summary>One evidence counter of the HFA3 historical-export surface.</summary>
    public class ConnectionDashboardEvidenceCounterRow
    {
        public string Label { get; set; }
        public string CountText { get; set; }
        public string DetailText { get; set; }
        public StatusKind StatusKind { get; set; }
    }

    /// <summary>The HFA3-to-Unified historical import state shown on an HFA3 sender's row.</summary>
    public class ConnectionDashboardHfa3HistoricalExportRunSurface
    {
        public string Title { get; set; }
        public StatusKind ReadinessKind { get; set; }
        public string ReadinessLabel { get; set; }
        public string SenderText { get; set; }
        public string ReceiverText { get; set; }
        public string TestExamGateText { get; set; }
        public string AcceptanceGateText { get; set; }
        public string CommitmentGateText { get; set; }
        public string EvidenceScopeText { get; set; }
        public string NextStepText { get; set; }
        public string SummaryArtifactText { get; set; }
        public IList<ConnectionDashboardEvidenceCounterRow> Counters { get; set; }
    }

    /// <summary>An automation profile (set-up workflow) and whether it exists yet.</summary>
    public class ConnectionDashboardProfileRow
    {
        public string TemplateId { get; set; }
        public string Name { get; set; }
        public bool ProfileExists { get; set; }
        public string SetupRoleKind { get; set; }
    }

    /// <summary>An automation rule as the dashboard lists it.</summary>
    public class ConnectionDashboardAutomationRuleRow
    {
        public string RuleId { get; set; }
        public string Name { get; set; }
        public StatusKind StatusKind { get; set; }
        public string StatusLabel { get; set; }
        public string SourceText { get; set; }
        public string TriggerText { get; set; }
        public string ActionText { get; set; }
        public string SafetyText { get; set; }
        public string LastRunText { get; set; }
        public string DetailText { get; set; }
        public bool IsRunnable { get; set; }
        public bool IsManualRunnable { get; set; }
        public bool IsPollRunnable { get; set; }
    }

    /// <summary>A calling-AE filter of the active worklist preset.</summary>
    public class ConnectionDashboardMwlCallingAeRuleRow
    {
        public string RuleId { get; set; }
        public string CallingAETitle { get; set; }
        public bool IsEnabled { get; set; }
        public string Modality { get; set; }
        public string ScheduledStationAETitle { get; set; }
        public string ScheduledStationName { get; set; }
        public int MaxResults { get; set; }
        public string SummaryText { get; set; }
        public string Notes { get; set; }
    }

    /// <summary>A worklist entry: from the local cache, or a remote MWL candidate.</summary>
    public class ConnectionDashboardWorklistRow
    {
        public string WorklistItemId { get; set; }
        public string WhyText { get; set; }
        public string DisplayName { get; set; }
        public string BornText { get; set; }
        public string PatientName { get; set; }
        public string PatientId { get; set; }
        public string AccessionNumber { get; set; }
        public string Modality { get; set; }
        public string ProcedureDescription { get; set; }
        public string StepDescription { get; set; }
        public string ScheduledDate { get; set; }
        public string ScheduledTime { get; set; }
        public string ScheduledText { get; set; }
        public string StationText { get; set; }
        public string SourceText { get; set; }
        public string SourceAETitle { get; set; }
        public bool IsRemoteCandidate { get; set; }
        public string QueryModel { get; set; }
        public string ResponseStatus { get; set; }
        public bool CanSeedPullRule { get; set; }
        public string PullSeedText { get; set; }
    }

    /// <summary>A patient the worklist left out (no patient id yet); the page offers to add one.</summary>
    public partial class ConnectionDashboardWorklistLeftOutRow
    {
    }

    /// <summary>The connection a local-destination import writes to.</summary>
    public class ConnectionDashboardConnectionSummary
    {
        public string Name { get; set; }
    }

    public enum ConnectionDashboardEndpointScope
    {
        Local,
        Remote
    }
}
