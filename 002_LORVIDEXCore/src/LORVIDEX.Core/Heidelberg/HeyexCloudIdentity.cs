/*
 * Builds one string key per HEYEX patient: "id:" plus the normalised EMR ID when that normalises,
 * otherwise "nd:" plus normalised surname, given name and ISO birth date, or null when neither can
 * be built. IsIdKey and IdOf read the prefix back. Birth dates are parsed in exact yyyy-MM-dd form
 * only. IsExactMatch passes trimmed claims and a trimmed copy of the candidate to
 * PatientMatchEvidenceEvaluator and accepts only a T1 answer naming that candidate.
 */
using System;
using System.Globalization;
using LORVIDEX.Core.Patients;
using LORVIDEX.Core.Reconciliation;

namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>
    /// One patient key for HEYEX scans: the normalised EMR ID when there is one, otherwise the normalised
    /// surname, given name and date of birth.
    /// </summary>
    public static class HeyexCloudIdentity
    {
        const string IdPrefix = "id:";
        const string NameDobPrefix = "nd:";

        public static string KeyFor(string patientId, string surname, string givenName, string birthDate)
        {
            var strict = PatientIdentityRules.NormalizeEmrId(patientId, false);
            // The ID key wins whenever NormalizeEmrId returns a value, so two scans with the same
            // ID share a key even if their names differ.
            if (strict != null) return IdPrefix + strict;
            var cloudName = PatientIdentityRules.NormalizeIdentityText(surname);
            var cloudGiven = PatientIdentityRules.NormalizeIdentityText(givenName);
            DateTime dob;
            // A missing surname or given name, or a birth date that does not parse, leaves no key
            // at all.
            if (cloudName == null || cloudGiven == null || !TryParseBirthDate(birthDate, out dob)) return null;
            // Example: birth date "1980-03-05" gives "nd:" plus surname, "|", given name,
            // "|1980-03-05"; the invariant culture keeps the date text the same on every machine.
            return NameDobPrefix + cloudName + "|" + cloudGiven + "|" + dob.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        public static bool IsIdKey(string key)
        {
            return key != null && key.StartsWith(IdPrefix, StringComparison.Ordinal);
        }

        public static string IdOf(string key)
        {
            // An "nd:" key or null gives null, not the name text.
            return IsIdKey(key) ? key.Substring(IdPrefix.Length) : null;
        }

        public static bool TryParseBirthDate(string birthDate, out DateTime dob)
        {
            return DateTime.TryParseExact((birthDate ?? string.Empty).Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out dob);
        }

        /// <summary>The birth date as UTC midnight in epoch milliseconds.</summary>
        public static long? BirthDateMillis(string birthDate)
        {
            DateTime dob;
            if (!TryParseBirthDate(birthDate, out dob)) return null;
            // Example: "1970-01-02" gives 86,400,000; dates before 1970 give negative values.
            return (long)(DateTime.SpecifyKind(dob.Date, DateTimeKind.Utc) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        /// <summary>
        /// Whether an existing patient is this HEYEX scan's patient: true only when the shared match evaluator
        /// gives an exact (T1) answer for that very candidate. Hidden candidates never match.
        /// </summary>
        public static bool IsExactMatch(string patientId, string surname, string givenName, string birthDate, PatientMatchCandidate candidate)
        {
            if (candidate == null || candidate.IsHidden) return false;
            var claims = new PatientIdentityClaims
            {
                FirstName = Trimmed(givenName),
                LastName = Trimmed(surname),
                DobMillis = BirthDateMillis(birthDate),
                EmrId = Trimmed(patientId),
                Source = "HEYEX"
            };
            // The copy carries trimmed fields, so stray whitespace cannot change the evaluator's
            // answer, and the caller's candidate is left unchanged.
            var coreCandidate = new PatientMatchCandidate
            {
                Id = candidate.Id,
                FirstName = Trimmed(candidate.FirstName),
                LastName = Trimmed(candidate.LastName),
                DobMillis = candidate.DobMillis,
                EmrId = Trimmed(candidate.EmrId),
                IsHidden = candidate.IsHidden
            };
            var result = PatientMatchEvidenceEvaluator.Evaluate(claims, new[] { coreCandidate }, false);
            // The tier alone is not enough: the result must also name this candidate's Id.
            return result.Tier == PatientMatchTier.T1Exact && result.Patient != null && result.Patient.Id == candidate.Id;
        }

        private static string Trimmed(string value)
        {
            // Blank or whitespace-only values become null, so they count as absent rather than
            // empty.
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }
}
