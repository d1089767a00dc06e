namespace AlbeRo.Entities
{
    /// <summary>
    /// A DICOM automation rule: what triggers it (manual, poll-interval), what it queries and retrieves from which source,
    /// its caps, and the outcome of its last validation and run.
    /// </summary>
    public class DicomAutomationRule
    {
        public string RuleId { get; set; }
        public string FriendlyName { get; set; }
        public bool IsEnabled { get; set; }
        public string ProfileId { get; set; }
        public string SourceKind { get; set; }
        public string SourceRole { get; set; }
        public string SourceReference { get; set; }
        public string TriggerKind { get; set; }
        public string ActionKind { get; set; }
        public string TargetKind { get; set; }
        public string AcceptancePolicy { get; set; }
        public string ConflictPolicy { get; set; }
        public string QueryMode { get; set; }
        public int PollIntervalMinutes { get; set; }
        public int LookbackDays { get; set; }
        public string PatientId { get; set; }
        public string AccessionNumber { get; set; }
        public string StudyInstanceUid { get; set; }
        public string StudyDate { get; set; }
        public string Modality { get; set; }
        public int MaxQueryResults { get; set; }
        public int MaxRetrieveStudiesPerRun { get; set; }
        public int MaxRetrieveInstancesPerRun { get; set; }
        public string LastCheckpointStudyDate { get; set; }
        public string LastCheckpointStudyTime { get; set; }
        public string SetupStatus { get; set; }
        public string LastValidationStatus { get; set; }
        public string LastValidationDetail { get; set; }
        public string LastValidationAt { get; set; }
        public string LastRunAt { get; set; }
        public string LastRunStatus { get; set; }
        public string LastRunDetail { get; set; }
        public string Notes { get; set; }
    }

    /// <summary>
    /// A DICOM automation profile: a set-up workflow (from a template) that its connections and rules belong to.
    /// </summary>
    public class DicomAutomationProfile
    {
        public string ProfileId { get; set; }
        public string TemplateId { get; set; }
        public string DisplayName { get; set; }
        public bool IsEnabled { get; set; }
        public string SetupStatus { get; set; }
        public string LastValidationStatus { get; set; }
        public string LastValidationDetail { get; set; }
        public string LastValidationAt { get; set; }
        public string Notes { get; set; }
    }
}
