namespace LORVIDEX.Core.Ingest
{
    // The sharing identity of one export: patient id, names, date of birth,
    // capture time and where they came from.
    public sealed class SolosExportIdentity
    {
        public string PatientId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }

        // Milliseconds; null when not known.
        public long? DobMillis { get; set; }
        public long? CaptureMillis { get; set; }
        public string Source { get; set; }

        public bool HasPatientId
        {
            get { return !string.IsNullOrWhiteSpace(PatientId); }
        }

        public bool HasNames
        {
            get { return !string.IsNullOrWhiteSpace(FirstName) && !string.IsNullOrWhiteSpace(LastName); }
        }
    }
}
