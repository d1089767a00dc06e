using System;
using System.Text;

namespace LORVIDEX.Core.Reconciliation
{
    /// <summary>
    /// Checks that an incoming record belongs to the same device patient that was
    /// resolved for the recorded verdict. A positive ID match is authoritative.
    /// Without IDs on both sides, the patient name and the DICOM Family^Given
    /// identity are compared on normalized keys.
    /// </summary>
    public static class StudyVerdictIdentityGuard
    {
        public static bool SameDevicePatient(
            string decidedPatientId,
            string decidedName,
            string incomingPatientId,
            string incomingFamilyName,
            string incomingGivenName)
        {
            string decidedId = NormalizeId(decidedPatientId);
            string incomingId = NormalizeId(incomingPatientId);
            if (decidedId != null && incomingId != null)
                return string.Equals(decidedId, incomingId, StringComparison.Ordinal);

            string decidedFamily;
            string decidedGiven;
            SplitPersonName(decidedName, out decidedFamily, out decidedGiven);
            string incomingFamily = NormalizeName(incomingFamilyName);
            string incomingGiven = NormalizeName(incomingGivenName);
            if (decidedFamily == null || (incomingFamily == null && incomingGiven == null))
                return true;

            // Same Family^Given order. Given names agree when either is missing,
            // when they are equal, or when one is a single-character initial that
            // matches the other's first character, such as "M" against "Michael".
            bool sameNameOrder = incomingFamily != null
                && string.Equals(decidedFamily, incomingFamily, StringComparison.Ordinal)
                && GivenNamesAgree(decidedGiven, incomingGiven);
            if (sameNameOrder)
                return true;

            // The stored name may hold the components in reversed order relative
            // to the incoming name. Accept the reversed pair when the decided
            // family equals the incoming given name and the remaining components
            // are missing or equal.
            return incomingGiven != null
                && string.Equals(decidedFamily, incomingGiven, StringComparison.Ordinal)
                && (decidedGiven == null || incomingFamily == null
                    || string.Equals(decidedGiven, incomingFamily, StringComparison.Ordinal));
        }

        public static bool SameDevicePatient(
            string decidedPatientId,
            string decidedName,
            string incomingPatientId,
            string incomingDicomName)
        {
            string incomingFamily;
            string incomingGiven;
            SplitPersonName(incomingDicomName, out incomingFamily, out incomingGiven);
            return SameDevicePatient(
                decidedPatientId,
                decidedName,
                incomingPatientId,
                incomingFamily,
                incomingGiven);
        }

        private static bool GivenNamesAgree(string a, string b)
        {
            if (a == null || b == null)
                return true;
            return string.Equals(a, b, StringComparison.Ordinal)
                || ((a.Length == 1 || b.Length == 1) && a[0] == b[0]);
        }

        private static void SplitPersonName(string personName, out string family, out string given)
        {
            family = null;
            given = null;
            if (string.IsNullOrWhiteSpace(personName))
                return;

            // Only the first component group is used; later groups (after '=')
            // are alternative representations and must not change this identity.
            string[] parts = personName.Split('=')[0].Split('^');
            family = NormalizeName(parts.Length > 0 ? parts[0] : null);
            given = NormalizeName(parts.Length > 1 ? parts[1] : null);
        }

        private static string NormalizeId(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;
            return value.Trim().ToUpperInvariant();
        }

        private static string NormalizeName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            StringBuilder sb = new StringBuilder(value.Length);
            string upperInvariant = value.ToUpperInvariant();
            for (int i = 0; i < upperInvariant.Length; i++)
            {
                // Culture-stable ASCII identity normalization: punctuation,
                // separators, spaces, and any other characters are dropped while
                // ASCII alphanumeric content remains.
                char c = upperInvariant[i];
                if ((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9'))
                    sb.Append(c);
            }

            if (sb.Length == 0)
                return null;
            return sb.ToString();
        }
    }
}
