using System;

namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>One PAT row of tblPatient.pmr. German externals:
    /// Sicherungs-Pat-Nr = pid.</summary>
    public sealed class HeyexPatient
    {
        public HeyexPatient()
        {
            GivenName = string.Empty;
            Surname = string.Empty;
            PatientId = string.Empty;
        }

        /// <summary>Sicherungs-Patienten-Nummer.</summary>
        public int HeyexPid { get; set; }

        /// <summary>FirstName.</summary>
        public string GivenName { get; set; }

        /// <summary>LastName.</summary>
        public string Surname { get; set; }

        /// <summary>Integer-packed yyyymmdd birth date; 0 = no date.</summary>
        public uint BirthDateRaw { get; set; }

        /// <summary>BirthDateRaw decoded; null when absent or not a real calendar date.</summary>
        public DateTime? BirthDate { get; set; }

        /// <summary>PatientSexType code (TB-ING.9).</summary>
        public char SexCode { get; set; }

        /// <summary>
        /// DICOM PatientSex (0010,0040) for the code, case-insensitively: "M", "F" or "O"; null for
        /// any other code, so the reading layer omits the element instead of writing a lie (TB-ING.9).
        /// </summary>
        public string DicomSex
        {
            get
            {
                switch (char.ToUpperInvariant(SexCode))
                {
                    case 'M': return "M";
                    case 'F': return "F";
                    case 'O': return "O";
                    default: return null;
                }
            }
        }

        /// <summary>DicomPatientID (0010,0020), already exam-gated by the reading layer.</summary>
        public string PatientId { get; set; }

        /// <summary>True when the selected patient has a DICOM 0010,0020 value.</summary>
        public bool HasPatientId => !string.IsNullOrWhiteSpace(PatientId);

        public override string ToString()
        {
            return $"{Surname}, {GivenName} ({(BirthDate.HasValue ? BirthDate.Value.ToString("yyyy-MM-dd") : "?")}, {SexCode}, id '{PatientId}', pid {HeyexPid})";
        }
    }
}
