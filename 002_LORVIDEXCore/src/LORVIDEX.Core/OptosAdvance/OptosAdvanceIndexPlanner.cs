using System;
using System.Globalization;

namespace LORVIDEX.Core.OptosAdvance
{
    /// <summary>
    /// Planning rules over the Optos Advance index.
    /// </summary>
    public static partial class OptosAdvanceIndexPlanner
    {
        /// <summary>
        /// The patient key the history walk groups by: the ID, family name, given name and birth date,
        /// trimmed and upper-cased, joined by '|'.
        /// </summary>
        public static string PatientKeyOf(string patientId, string familyName, string givenName, DateTime? birthDate)
        {
            string birth = birthDate.HasValue
                ? birthDate.Value.ToString("yyyyMMdd", CultureInfo.InvariantCulture)
                : string.Empty;
            return (patientId ?? string.Empty).Trim().ToUpperInvariant()
                + "|" + (familyName ?? string.Empty).Trim().ToUpperInvariant()
                + "|" + (givenName ?? string.Empty).Trim().ToUpperInvariant()
                + "|" + birth;
        }
    }
}
