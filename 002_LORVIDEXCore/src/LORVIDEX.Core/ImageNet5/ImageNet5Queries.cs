/*
 * Normalizes the two user inputs of the image list: a time-window key and a patient search term.
 * ImageNet5ImageWindow maps any key onto one of four known keys, then derives a local start date
 * and a label from that key. ImageNet5Search collapses whitespace, caps the length and escapes the
 * term into a SQL Server LIKE pattern.
 */
using System;
using System.Text;

#pragma warning disable CA1305

namespace LORVIDEX.Core.ImageNet5
{
    public static class ImageNet5ImageWindow
    {
        public const string Today = "today";
        public const string Week = "7d";
        public const string Month = "30d";
        public const string All = "all";

        public static string Normalize(string? key)
        {
            // Unknown, null or blank keys fall back to Today. A padded or upper-case key such as "
            // 7D " becomes "7d".
            switch ((key ?? string.Empty).Trim().ToLowerInvariant())
            {
                case Week:
                    return Week;
                case Month:
                    return Month;
                case All:
                    return All;
                default:
                    return Today;
            }
        }

        public static DateTime? SinceLocal(string? key, DateTime nowLocal)
        {
            // Each window starts at local midnight. "7d" gives midnight seven days before today,
            // and All gives null, meaning no lower bound.
            var start = nowLocal.Date;
            switch (Normalize(key))
            {
                case Week:
                    return start.AddDays(-7);
                case Month:
                    return start.AddDays(-30);
                case All:
                    return null;
                default:
                    return start;
            }
        }

        public static string Label(string? key)
        {
            switch (Normalize(key))
            {
                case Week:
                    return "the last 7 days";
                case Month:
                    return "the last 30 days";
                case All:
                    return "all time";
                default:
                    // The default label reuses the key text "today".
                    return Today;
            }
        }
    }

    public static class ImageNet5Search
    {
        public const int MinimumTermLength = 1;
        public const int MaximumTermLength = 64;

        public static bool IsSearchable(string? term)
        {
            // With a minimum of 1, any term containing one non-space character can be searched.
            return Normalize(term).Length >= MinimumTermLength;
        }

        public static string Normalize(string? term)
        {
            if (string.IsNullOrWhiteSpace(term)) return string.Empty;

            var buffer = new StringBuilder(term.Length);
            var pendingSpace = false;
            // Each run of whitespace becomes one space, so "ab \t  cd" becomes "ab cd".
            foreach (var ch in term.Trim())
            {
                if (char.IsWhiteSpace(ch))
                {
                    pendingSpace = true;
                    continue;
                }

                if (pendingSpace && buffer.Length > 0) buffer.Append(' ');
                pendingSpace = false;
                buffer.Append(ch);
            }

            var normalized = buffer.ToString();
            // The cap is applied after collapsing, so it counts the cleaned text and not the raw
            // input.
            return normalized.Length > MaximumTermLength
                ? normalized.Substring(0, MaximumTermLength)
                : normalized;
        }

        /* SQL LIKE must treat the patient's characters as text: '[' and the
         * SQL Server wildcards are bracketed. An unsearchable term yields null
         * so a blank query never runs. */
        public static string? ToLikePattern(string? term)
        {
            var normalized = Normalize(term);
            if (normalized.Length < MinimumTermLength) return null;

            // The two extra characters are for the surrounding '%' signs. Escaped characters can
            // grow the builder beyond that.
            var pattern = new StringBuilder(normalized.Length + 2);
            pattern.Append('%');
            foreach (var ch in normalized)
            {
                switch (ch)
                {
                    case '[':
                    case '%':
                    case '_':
                        // For example, "5%_a" becomes "%5[%][_]a%". A ']' outside a bracket set
                        // needs no escape.
                        pattern.Append('[').Append(ch).Append(']');
                        break;
                    default:
                        pattern.Append(ch);
                        break;
                }
            }
            pattern.Append('%');
            return pattern.ToString();
        }
    }
}
#pragma warning restore CA1305
