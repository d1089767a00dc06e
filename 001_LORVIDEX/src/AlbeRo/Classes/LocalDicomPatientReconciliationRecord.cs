/*
 * Holds one patient reconciliation record for a study: the patient details the device reported, a
 * verdict with its match, and who decided it and when.
 */
namespace AlbeRo.Classes
{
    /// <summary>
    /// Pure data with no validation, and every property defaults to null, including the UTC
    /// timestamps, which are kept as strings.
    /// </summary>
    internal sealed class LocalDicomPatientReconciliationRecord
    {
        public string StudyInstanceUid { get; set; }

        public string SourceKind { get; set; }

        public string DevicePatientId { get; set; }

        public string DevicePatientName { get; set; }

        public string DevicePatientBirthDate { get; set; }

        public string DevicePatientSex { get; set; }

        public string Verdict { get; set; }

        public string MatchedUnifiedPatientId { get; set; }

        public string MatchTier { get; set; }

        public string EvidenceJson { get; set; }

        public string DecidedBy { get; set; }

        public string DecidedUtc { get; set; }

        public string CreatedUtc { get; set; }
    }
}
