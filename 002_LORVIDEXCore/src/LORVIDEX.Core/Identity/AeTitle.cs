using System;

namespace LORVIDEX.Core.Identity
{
    /// <summary>
    /// Normalisation used when comparing a requested move destination to the
    /// calling AE. Pure core logic, no native FO-DICOM dependency, so unit
    /// tests can drive it directly.
    /// </summary>
    public static class AeTitle
    {
        /// <summary>
        /// Maximum length of a DICOM AE title, per the DICOM standard.
        /// </summary>
        public const int MaxLength = 16;

        private static readonly char[] TrimChars = new[] { ' ', '\0', '\t', '\r', '\n' };

        public static string Normalize(string value)
        {
            if (value == null)
                return null;
            string trimmed = value.Trim(TrimChars);
            return trimmed.Length == 0 ? null : trimmed;
        }

        public static bool Equals(string a, string b)
        {
            string na = Normalize(a);
            string nb = Normalize(b);
            if (na == null || nb == null)
                return false;
            return string.Equals(na, nb, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An AE title must be at most <see cref="MaxLength"/> characters and composed
        /// only of printable ASCII (U+0020-U+007E); a backslash cannot appear because it
        /// is the DICOM value delimiter. The check applies to the normalized form, so a
        /// title built of nothing but trimmable whitespace is rejected.
        /// </summary>
        public static bool IsValid(string value)
        {
            string normalized = Normalize(value);
            if (normalized == null || normalized.Length > MaxLength)
                return false;

            for (int i = 0; i < normalized.Length; i++)
            {
                char c = normalized[i];
                if (c < 0x20 || c > 0x7E || c == '\\')
                    return false;
            }
            return true;
        }
    }
}
