/*
 * Holds a validated patient identity and derives the DICOM person name from it. The constructor
 * requires a non-blank ID, which it stores trimmed. It limits sex to M, F, O or null and turns
 * null names into empty strings; the properties are read-only afterwards.
 */
using System;

namespace LORVIDEX.Dicom.Topcon
{
    /// <summary>The patient an exported volume is filed under.</summary>
    public sealed class TopconPatientIdentity
    {
        public TopconPatientIdentity(string patientId, string lastName, string firstName, string sex, DateTime? birthDate)
        {
            if (string.IsNullOrWhiteSpace(patientId))
                throw new ArgumentException("PatientId is required.", "patientId");
            // Null passes and is stored unchanged.
            if (sex != null && sex != "M" && sex != "F" && sex != "O")
                throw new ArgumentOutOfRangeException("sex", sex, "Sex must be M, F, O or null.");
            PatientId = patientId.Trim();
            LastName = lastName ?? string.Empty;
            FirstName = firstName ?? string.Empty;
            Sex = sex;
            BirthDate = birthDate;
        }

        public string PatientId { get; }

        public string LastName { get; }

        public string FirstName { get; }

        public string Sex { get; }

        public DateTime? BirthDate { get; }

        /// <summary>The DICOM person name, family^given.</summary>
        public string PatientName
        {
            // A last name of "A^B" and a first name of " C " give "A B^C".
            get { return Clean(LastName) + "^" + Clean(FirstName); }
        }

        private static string Clean(string part)
        {
            // Caret separates name components and backslash separates values in DICOM, so both
            // become spaces to keep each part a single component.
            return (part ?? string.Empty).Replace('^', ' ').Replace('\\', ' ').Trim();
        }
    }
}
