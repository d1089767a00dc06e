/*
 * Groups a patient, its match result, and review and evidence flags with their reason strings; it
 * holds no logic and validates nothing.
 */
using LORVIDEX.Core.Patients;
using AlbeRo.Entities;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Internal and sealed: visible only in this assembly.
    /// </summary>
    internal sealed class AutoSavePatientMatchResolution
    {
        public Patient Patient { get; set; }
        public PatientMatchResult MatchResult { get; set; }
        public string SourceKey { get; set; }
        public string MintReason { get; set; }
        public bool NeedsReview { get; set; }
        public bool WaitingForEvidence { get; set; }
        public string EvidenceReason { get; set; }
        public string EvidenceTier { get; set; }
        public string ReviewReason { get; set; }
        public string ReviewEvidence { get; set; }
    }
}
