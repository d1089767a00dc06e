namespace LORVIDEX.Core.EyeSuite.Connector
{
    /// <summary>
    /// One exam of a printout unit: its key and eye and, when known, its time and patient.
    /// </summary>
    public sealed class EyeSuiteUnitExamRef
    {
        public EyeSuiteUnitExamRef(uint examKey, string eye) : this(examKey, eye, null, null) { }

        public EyeSuiteUnitExamRef(uint examKey, string eye, System.DateTime? timestamp, uint? patientKey)
        {
            ExamKey = examKey;
            Eye = eye;
            Timestamp = timestamp;
            PatientKey = patientKey;
        }

        public uint ExamKey { get; }
        public string Eye { get; }
        public System.DateTime? Timestamp { get; }
        public uint? PatientKey { get; }
        public bool HasFacts => PatientKey.HasValue;
    }
}
