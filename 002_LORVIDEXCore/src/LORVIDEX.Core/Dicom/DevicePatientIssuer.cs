namespace LORVIDEX.Core.Dicom
{
    /// <summary>
    /// One source's entry in the <see cref="DevicePatientIssuerBook"/>: the Issuer of Patient ID it uses, how that was
    /// learned, and the new issuer it is being counted towards.
    /// </summary>
    public sealed class DevicePatientIssuer
    {
        public string AeTitle { get; set; }
        public string Host { get; set; }
        public string Issuer { get; set; }
        public string Origin { get; set; }
        public string UpdatedUtc { get; set; }
        public string CandidateIssuer { get; set; }
        public int CandidateCount { get; set; }
        public string CandidateStudyUid { get; set; }
    }
}
