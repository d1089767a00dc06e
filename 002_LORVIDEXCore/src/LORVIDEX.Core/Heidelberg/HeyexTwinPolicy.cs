using System.Globalization;
using System.Text;

namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>
    /// One twin fingerprint - the defining facts of a scan, each required, none substituted.
    /// A fingerprint with a missing fact is not a twin; MissingFact reports the first absent
    /// fact so a ledger row that failed measurement is named, never guessed around.
    ///
    /// Pure: plain fields, no I/O, no wider dependency.
    /// </summary>
    public sealed class HeyexScanFingerprint
    {
        /// <summary>Ledger primary key.</summary>
        public int Sid { get; set; }
        /// <summary>Patient ticket.</summary>
        public int Pid { get; set; }
        /// <summary>Examination ticket.</summary>
        public int Eid { get; set; }
        /// <summary>Patient key.</summary>
        public string PatientKey { get; set; }
        /// <summary>Laterality.</summary>
        public string Eye { get; set; }
        /// <summary>Series type.</summary>
        public int TypeId { get; set; }
        /// <summary>Frame count.</summary>
        public int Frames { get; set; }
        /// <summary>Exact .sdb byte size.</summary>
        public long SdbSizeBytes { get; set; }
        /// <summary>The .sdb last write time; not part of the match key.</summary>
        public long SdbLastWriteUtcTicks { get; set; }
        /// <summary>Scan time.</summary>
        public long ScanUtcTicks { get; set; }
        /// <summary>Where the scan time came from.</summary>
        public HeyexExamTimeSource ScanTimeSource { get; set; }
        /// <summary>Recorded time; not part of the match key.</summary>
        public long RecordedUtcTicks { get; set; }
        /// <summary>Pixel hash.</summary>
        public string PixelHash { get; set; }

        /// <summary>First absent fact name, or null when all are present.</summary>
        public string MissingFact
        {
            get
            {
                if (Pid <= 0) { return "pid"; }
                if (Eid <= 0) { return "eid"; }
                if (string.IsNullOrEmpty(PatientKey)) { return "patient"; }
                if (string.IsNullOrWhiteSpace(Eye)) { return "eye"; }
                if (TypeId <= 0) { return "type"; }
                if (Frames <= 0) { return "frames"; }
                if (SdbSizeBytes <= 0L) { return "size"; }
                if (ScanUtcTicks <= 0L || !HeyexTwinSeriesPolicy.IsScanTimeSource(ScanTimeSource)) { return "scanTime"; }
                if (string.IsNullOrEmpty(PixelHash)) { return "pixels"; }
                return null;
            }
        }

        /// <summary>True when all facts are present.</summary>
        public bool IsComplete { get { return MissingFact == null; } }

        /// <summary>Case-sensitive conjunction of all facts; null when incomplete.</summary>
        public string MatchKey
        {
            get
            {
                if (!IsComplete) { return null; }
                StringBuilder key = new StringBuilder(160);
                key.Append(Pid.ToString(CultureInfo.InvariantCulture)).Append('|')
                    .Append(Eid.ToString(CultureInfo.InvariantCulture)).Append('|')
                    .Append(PatientKey).Append('|')
                    .Append(Eye).Append('|')
                    .Append(TypeId.ToString(CultureInfo.InvariantCulture)).Append('|')
                    .Append(Frames.ToString(CultureInfo.InvariantCulture)).Append('|')
                    .Append(SdbSizeBytes.ToString(CultureInfo.InvariantCulture)).Append('|')
                    .Append(ScanUtcTicks.ToString(CultureInfo.InvariantCulture)).Append('|')
                    .Append(((int)ScanTimeSource).ToString(CultureInfo.InvariantCulture)).Append('|')
                    .Append(PixelHash);
                return key.ToString();
            }
        }
    }
}
