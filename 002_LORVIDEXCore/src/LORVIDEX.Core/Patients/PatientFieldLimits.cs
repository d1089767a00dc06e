/*
 * Enforces one 50-character limit on patient first name, last name and EMR ID, always measured
 * after trimming. Fit shortens a value quietly. FirstTooLong reports the first offending field,
 * and ThrowIfTooLong turns that into a PatientFieldTooLongException whose message names the field,
 * its trimmed length and the limit.
 */
using System;

namespace LORVIDEX.Core.Patients
{
    public static class PatientFieldLimits
    {
        public const int MaxLength = 50;

        /// <summary>
        /// Returns the value unchanged when its trimmed form fits. Otherwise returns the trimmed text
        /// cut to the limit, without leaving a split surrogate pair at the end.
        /// </summary>
        public static string Fit(string value)
        {
            if (value == null)
            {
                return null;
            }

            string trimmed = value.Trim();
            // Example: "  Ann  " trims to 3 characters, so the original comes back with its spaces
            // still in place.
            if (trimmed.Length <= MaxLength)
            {
                return value;
            }

            // If the char at index 49 is a high surrogate, keeping it would cut it off from its
            // low half, so the cut moves back one char. For example, 60 chars with a pair at 49–50
            // keep 49.
            int length = MaxLength;
            if (char.IsHighSurrogate(trimmed[length - 1]))
            {
                length--;
            }

            // TrimEnd can leave the result shorter than the cut when the kept text ends in
            // whitespace.
            return trimmed.Substring(0, length).TrimEnd();
        }

        public static bool IsTooLong(string value)
        {
            // Null counts as fitting, and the length tested is the same trimmed length Fit uses.
            return value != null && value.Trim().Length > MaxLength;
        }

        /// <summary>
        /// Returns the first field that is too long, with its trimmed length, or null.
        /// </summary>
        public static TooLongField FirstTooLong(string firstName, string lastName, string emrId)
        {
            // Fields are checked in this order, so when the last name and another field are both
            // too long, only the last name is reported.
            if (IsTooLong(lastName)) return new TooLongField("last name", lastName.Trim().Length);
            if (IsTooLong(firstName)) return new TooLongField("first name", firstName.Trim().Length);
            if (IsTooLong(emrId)) return new TooLongField("EMR ID", emrId.Trim().Length);
            return null;
        }

        public static void ThrowIfTooLong(string firstName, string lastName, string emrId)
        {
            TooLongField field = FirstTooLong(firstName, lastName, emrId);
            if (field != null)
            {
                throw new PatientFieldTooLongException(field);
            }
        }

        public sealed class TooLongField
        {
            public TooLongField(string name, int length)
            {
                Name = name;
                Length = length;
            }

            public string Name { get; private set; }
            public int Length { get; private set; }
        }
    }

    public sealed class PatientFieldTooLongException : ArgumentException
    {
        public PatientFieldTooLongException(PatientFieldLimits.TooLongField field)
            : base(string.Format(
                "The patient's {0} is {1} characters long. Unified allows {2}. Shorten it, then save again.",
                field.Name,
                field.Length,
                PatientFieldLimits.MaxLength))
        {
            FieldName = field.Name;
            FieldLength = field.Length;
        }

        public string FieldName { get; private set; }
        public int FieldLength { get; private set; }
    }
}
