namespace AlbeRo.Models
{
    /// <summary>One study held for patient review: the patient the device sent, why it needs review and the best match found.</summary>
    public sealed class PatientReviewQueueRow
    {
        public string StudyInstanceUid { get; set; }
        public string SourceKind { get; set; }
        public string PatientName { get; set; }
        public string DevicePatientId { get; set; }
        public string DevicePatientKey { get; set; }
        public string DeviceBirthDate { get; set; }
        public string DeviceLine { get; set; }
        public string DeviceDetailLine { get; set; }
        public string ReasonLine { get; set; }
        public string CandidatePatientId { get; set; }
        public string CandidateLine { get; set; }
        public bool HasCandidate { get; set; }
        public int StudyCount { get; set; }

        /// <summary>When the study was held (ISO 8601, UTC).</summary>
        public string CreatedUtc { get; set; }
    }
}
