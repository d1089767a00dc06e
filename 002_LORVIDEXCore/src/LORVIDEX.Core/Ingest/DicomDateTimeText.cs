/*
 * Turns optional DICOM date and time strings into one digit-only value. Combine checks the date
 * with Digits, then asks NormalizeTime for the time. Its out parameter reports whether the result
 * is date-only or date plus time.
 */
using System;
using System.Globalization;

namespace LORVIDEX.Core.Ingest
{
    // Normalizes optional DA/TM metadata into one explicit string form. A valid time is
    // padded to HHmmss.
    public static class DicomDateTimeText
    {
        public const string DateFormat = "yyyyMMdd";
        public const string DateTimeFormat = "yyyyMMddHHmmss";

        // Returns broadest legal date/time value. format identifies whether time survived.
        // Invalid date -> null; valid date with invalid/absent time -> date-only.
        public static string Combine(string date, string time, out string format)
        {
            format = null;
            string normalizedDate = Digits(date);
            // Only digit content and an exact length of 8 are checked; the digits are not parsed
            // as a calendar date.
            if (normalizedDate == null || normalizedDate.Length != 8) return null;

            string normalizedTime = NormalizeTime(time);
            if (normalizedTime == null)
            {
                format = DateFormat;
                return normalizedDate;
            }

            format = DateTimeFormat;
            // Example: date "20240131" with time "0930" yields "20240131093000" and sets format to
            // DateTimeFormat.
            return normalizedDate + normalizedTime;
        }

        public static string NormalizeTime(string time)
        {
            if (string.IsNullOrWhiteSpace(time)) return null;

            string trimmed = time.Trim();
            int fraction = trimmed.IndexOf('.');
            // Fractional seconds are dropped and colons are removed, so "09:30:15.25" becomes
            // "093015".
            if (fraction >= 0) trimmed = trimmed.Substring(0, fraction);
            trimmed = trimmed.Replace(":", string.Empty);

            // HH, HHmm or HHmmss are the accepted precisions.
            if (trimmed.Length == 0 || trimmed.Length > 6)
                return null;
            foreach (char c in trimmed)
                if (c < '0' || c > '9') return null;
            // Odd lengths such as "930" cannot be split into two-digit fields and are rejected;
            // even ones are padded, so "09" becomes "090000".
            if (trimmed.Length % 2 != 0) return null;
            trimmed = trimmed.PadRight(6, '0');

            int hour = int.Parse(trimmed.Substring(0, 2), CultureInfo.InvariantCulture);
            int minute = int.Parse(trimmed.Substring(2, 2), CultureInfo.InvariantCulture);
            int second = int.Parse(trimmed.Substring(4, 2), CultureInfo.InvariantCulture);
            // The range check runs after padding, so "24" or "0960" returns null.
            if (hour > 23 || minute > 59 || second > 59) return null;
            return trimmed;
        }

        private static string Digits(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            string trimmed = value.Trim();
            foreach (char c in trimmed)
                if (c < '0' || c > '9') return null;
            return trimmed;
        }
    }
}
