using System.Collections.Generic;

namespace AlbeRo.Models
{
    /// <summary>What the add/edit connection wizard saves for a remote AE.</summary>
    public class ConnectionDashboardConnectionDraft
    {
        public string RoleKind { get; set; }
        public string PreviousAETitle { get; set; }
        public string ProfileId { get; set; }
        public string FriendlyName { get; set; }
        public string AETitle { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public string Direction { get; set; }
        public string Notes { get; set; }
        public bool IsEnabled { get; set; }
        public bool UseTls { get; set; }
        public bool RequireAeAllowlist { get; set; }
        public bool IsMarkedOffline { get; set; }
        public IList<string> AllowedServices { get; set; }
        public IList<string> PreferredQueryModels { get; set; }
        public IList<string> AllowedCapabilities { get; set; }
        public IList<string> ObservedCapabilities { get; set; }
        public IList<string> ObservedServices { get; set; }
        public IList<string> ObservedQueryModels { get; set; }
        public string ObservedCapabilitiesAt { get; set; }
        public string LastVerificationStatus { get; set; }
        public string LastVerificationDetail { get; set; }
        public string LastVerificationAt { get; set; }
    }

    /// <summary>A bounded pull rule (manual or poll) for one remote source, with a stable filter.</summary>
    public class ConnectionDashboardPullRuleDraft
    {
        public string SourceAETitle { get; set; }
        public string SourceProfileId { get; set; }
        public string SourceDisplayName { get; set; }
        public bool IsPollRule { get; set; }
        public int PollIntervalMinutes { get; set; }
        public string PatientId { get; set; }
        public string AccessionNumber { get; set; }
        public string StudyInstanceUid { get; set; }
        public string StudyDate { get; set; }
        public string Modality { get; set; }
        public int MaxQueryResults { get; set; }
    }

    /// <summary>A recent-source poll rule: a date window, checkpointed, with query and retrieve caps.</summary>
    public class ConnectionDashboardRecentPollRuleDraft
    {
        public string SourceAETitle { get; set; }
        public string SourceDisplayName { get; set; }
        public string Modality { get; set; }
        public int PollIntervalMinutes { get; set; }
        public int LookbackDays { get; set; }
        public int MaxQueryResults { get; set; }
        public int MaxRetrieveStudiesPerRun { get; set; }
        public int MaxRetrieveInstancesPerRun { get; set; }
    }

    public enum ConnectionDashboardRemoteWorklistQueryOperation
    {
        Cfind,
        Cecho,
        WrappedMwlProbe,
        WrappedMwlPublish,
        WrappedMwlConfirmWithoutPublish
    }

    /// <summary>A remote Modality Worklist query (or C-ECHO / wrapped-MWL operation) against one source.</summary>
    public class ConnectionDashboardRemoteWorklistQueryDraft
    {
        public string SourceAETitle { get; set; }
        public ConnectionDashboardRemoteWorklistQueryOperation Operation { get; set; }
        public string PatientId { get; set; }
        public string PatientName { get; set; }
        public string AccessionNumber { get; set; }
        public string Modality { get; set; }
        public string ScheduledStartDate { get; set; }
        public int MaxResults { get; set; }
    }

    /// <summary>A custom worklist preset as the editor saves it; MaxEntries is the text typed, empty for none.</summary>
    public class ConnectionDashboardMwlPresetDraft
    {
        public string PresetId { get; set; }
        public string SourcePresetId { get; set; }
        public string DisplayName { get; set; }
        public bool IsEnabled { get; set; }
        public string SourceKind { get; set; }
        public string MaxEntries { get; set; }
        public string Notes { get; set; }
    }

    /// <summary>A calling-AE filter as the editor saves it; MaxResults is the text typed, empty for none.</summary>
    public class ConnectionDashboardMwlCallingAeRuleDraft
    {
        public string PresetId { get; set; }
        public string PreviousRuleId { get; set; }
        public string RuleId { get; set; }
        public string CallingAETitle { get; set; }
        public bool IsEnabled { get; set; }
        public string Modality { get; set; }
        public string ScheduledStationAETitle { get; set; }
        public string ScheduledStationName { get; set; }
        public string MaxResults { get; set; }
        public string Notes { get; set; }
    }
}
