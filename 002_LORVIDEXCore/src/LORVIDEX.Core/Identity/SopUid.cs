using System;
using System.Text;

namespace LORVIDEX.Core.Identity
{
    /// <summary>
    /// DICOM UI (SOP class / SOP instance) validation, and sanitising of such values into
    /// per-instance file name components. Immutable value logic — no IO.
    ///
    /// UI value representation: a maximum of 64 characters from the set of numeric digits
    /// ("0" through "9") and period (".").
    /// </summary>
    public static class SopUid
    {
        /// <summary>DICOM UI: 64 characters maximum, digits and '.' only.</summary>
        public const int MaxLength = 64;

        public const string EmptySegment = "uid";

        private static readonly char[] TrimChars = { ' ', '\0' };

        /// <summary>Raw form: trimmed, or null when nothing but DICOM value padding is present.</summary>
        public static string Normalize(string value)
        {
            if (value == null) return null;
            var trimmed = value.Trim(TrimChars);
            return trimmed.Length == 0 ? null : trimmed;
        }

        /// <summary>
        /// True when the value is a well-formed dotted-numeric UID:
        /// dotted-numeric only, no empty arc, and within the 64-character limit.
        /// </summary>
        public static bool IsConformant(string value)
        {
            var normalized = Normalize(value);
            if (normalized == null || normalized.Length > MaxLength) return false;
            var previousWasSeparator = true; // a leading "." is itself an empty arc
            for (var i = 0; i < normalized.Length; i++)
            {
                var ch = normalized[i];
                if (ch == '.')
                {
                    if (previousWasSeparator) return false;
                    previousWasSeparator = true;
                }
                else if (ch >= '0' && ch <= '9')
                {
                    previousWasSeparator = false;
                }
                else
                {
                    return false;
                }
            }
            return !previousWasSeparator; // a trailing "." is an empty arc too
        }

        public static string ToFileNameSegment(string value)
        {
            bool sanitised;
            char? firstForeignChar;
            return ToFileNameSegment(value, out sanitised, out firstForeignChar);
        }

        /// <summary>
        /// Sanitized file/directory component for the on-disk artifact store: digits and '.' are
        /// kept up to <see cref="MaxLength"/> characters; any other character is REMOVED, and a value
        /// without any digit left falls back to <see cref="EmptySegment"/>. This is storage hygiene,
        /// not UID validation (see <see cref="IsConformant"/>).
        /// Sets <paramref name="sanitised"/> when any character was dropped or the fallback was used,
        /// and <paramref name="firstForeignChar"/> to the first non-UID character, so the caller can
        /// surface it in a diagnostic.
        /// </summary>
        public static string ToFileNameSegment(string value, out bool sanitised, out char? firstForeignChar)
        {
            sanitised = false;
            firstForeignChar = null;
            var normalized = Normalize(value);
            if (normalized == null) return EmptySegment;
            var result = new StringBuilder(Math.Min(normalized.Length, MaxLength));
            var hasSignificantCharacter = false;
            for (var i = 0; i < normalized.Length; i++)
            {
                var ch = normalized[i];
                var isUidCharacter = ch == '.' || (ch >= '0' && ch <= '9');
                if (isUidCharacter)
                {
                    if (result.Length < MaxLength)
                    {
                        result.Append(ch);
                        if (ch != '.') hasSignificantCharacter = true;
                    }
                    else
                    {
                        sanitised = true; // UI value-length remainder is dropped from the path
                    }
                }
                else
                {
                    sanitised = true;
                    if (!firstForeignChar.HasValue) firstForeignChar = ch;
                }
            }
            // Dots only, or nothing left: keeping them would be a dot/path artifact or a degenerate
            // name, so the segment takes the empty fallback instead.
            if (!hasSignificantCharacter)
            {
                sanitised = true;
                return EmptySegment;
            }
            return result.ToString();
        }
    }
}
