namespace LORVIDEX.Core.Edc
{
    /// <summary>
    /// What the connector knows about one failed trial call: where it went, what it carried and how it failed.
    /// </summary>
    public sealed class TrialKitCallFacts
    {
        public string Phase { get; set; }
        public string Method { get; set; }
        public string Endpoint { get; set; }
        public string Url { get; set; }
        public string WhenUtc { get; set; }
        public string AuthIdentity { get; set; }
        public string PayloadSummary { get; set; }
        public int? HttpStatus { get; set; }
        public bool NetworkError { get; set; }
        public string VendorError { get; set; }
        public string MissingSetting { get; set; }
        public string LocalRefusal { get; set; }
        public bool SubjectNotFound { get; set; }
        public string SubjectId { get; set; }
        public string TranslatedSubjectId { get; set; }
        public string TriedSubjectIds { get; set; }
        public string SiteId { get; set; }
        public string SiteName { get; set; }
        public string TriedSites { get; set; }
        public string FormId { get; set; }
        public string FieldId { get; set; }
        public string IntervalId { get; set; }
        public string CaptureDay { get; set; }
        public string CandidateVisits { get; set; }
        /// <summary>Free-text detail of the failure (vendor body, exception text) for the technical report.</summary>
        public string Detail { get; set; }
    }

    /// <summary>
    /// The Clinical Trials settings as they stood for the call.
    /// </summary>
    public sealed class TrialKitConfigSnapshot
    {
        public string HostId { get; set; }
        public string StudyId { get; set; }
        public string SiteId { get; set; }
        public string FormId { get; set; }
        public string FieldId { get; set; }
        public string IntervalId { get; set; }
    }

    /// <summary>
    /// The one plain message for a failure and the single owner who can fix it.
    /// </summary>
    public sealed class TrialKitDiagnosis
    {
        public TrialKitFixOwner Owner { get; set; }
        public string OwnerLabel { get; set; }

        /// <summary>The setting key to point at, or null when no setting fixes it.</summary>
        public string SettingField { get; set; }

        public string Message { get; set; }
    }
}
