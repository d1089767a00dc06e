/*
 * Holds worklist schedule rows as raw strings and applies static rules to them. The rules cover
 * date expiry, whether a date of birth is a placeholder, whether a patient identity can be served,
 * de-duplicated merging of scheduled and feed lists, and short display text. Each rule is
 * self-contained: no shared state and no required call order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LORVIDEX.Core.Scheduling
{
    /// <summary>
    /// Mirrors the web worklist_schedule row, including a serialized patient
    /// snapshot.
    /// </summary>
    public sealed class WorklistScheduleEntry
    {
        public string EntryId { get; set; }

        public string LocationId { get; set; }

        public string PatientSourceId { get; set; }

        public string ScheduledDate { get; set; }

        public string ScheduledTime { get; set; }

        public string Source { get; set; }

        public string CreatedUtc { get; set; }

        public string CreatedBy { get; set; }

        /// <summary>Serialized exported-patient JSON.</summary>
        public string PatientSnapshotJson { get; set; }
    }

    public static class WorklistScheduleRules
    {
        /// <summary>
        /// Any date of birth within one day either side of this value, inclusive, is treated as a
        /// placeholder and not a real birth date.
        /// </summary>
        public const long SentinelDobMillis = -3885360000000L;
        private const long MillisecondsPerDay = 86400000L;

        /// <summary>
        /// Compares dates as trimmed strings by ordinal order. This only works when both share one
        /// fixed-width, most-significant-first layout. A null entry, blank or non-8-character
        /// scheduled date, or blank today all count as expired. A date equal to today is not
        /// expired.
        /// </summary>
        public static bool IsExpired(WorklistScheduleEntry entry, string localToday)
        {
            string date = Normalize(entry == null ? null : entry.ScheduledDate);
            string today = Normalize(localToday);
            return date == null || date.Length != 8 || today == null
                ? true
                : string.CompareOrdinal(date, today) < 0;
        }

        public static bool IsSentinelDob(long dobMillis)
        {
            // Takes the absolute distance by picking the subtraction order instead of calling
            // Math.Abs.
            long distance = dobMillis > SentinelDobMillis
                ? dobMillis - SentinelDobMillis
                : SentinelDobMillis - dobMillis;
            return distance <= MillisecondsPerDay;
        }

        public static bool IsRealDob(long dobMillis)
        {
            // Zero is read as "no birth date set", so it is never real.
            return dobMillis != 0 && !IsSentinelDob(dobMillis);
        }

        public static bool IsServeableIdentity(string mrn)
        {
            return !string.IsNullOrWhiteSpace(mrn);
        }

        /// <summary>
        /// Builds a capped list with unique keys. Scheduled entries go first, so they win over feed
        /// entries with the same key. Keys are trimmed and compared case-insensitively. Entries
        /// whose key is null or blank are dropped. Example with a limit of 2: scheduled [A, B] and
        /// feed [b, C] give [A, B].
        /// </summary>
        public static IReadOnlyList<T> Merge<T>(
            IReadOnlyList<T> scheduledEntries,
            IReadOnlyList<T> feedEntries,
            Func<T, string> unionKey,
            int maxEntries)
        {
            if (unionKey == null)
            {
                throw new ArgumentNullException("unionKey");
            }

            // A non-positive maxEntries falls back to 100.
            int limit = maxEntries > 0 ? maxEntries : 100;
            List<T> merged = new List<T>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (T entry in scheduledEntries ?? new T[0])
            {
                if (merged.Count >= limit)
                {
                    break;
                }
                string key = Normalize(unionKey(entry));
                if (key != null && seen.Add(key))
                {
                    merged.Add(entry);
                }
            }
            foreach (T entry in feedEntries ?? new T[0])
            {
                if (merged.Count >= limit)
                {
                    break;
                }
                string key = Normalize(unionKey(entry));
                if (key != null && seen.Add(key))
                {
                    merged.Add(entry);
                }
            }
            return merged;
        }

        /// <summary>
        /// Picks the first label that applies, in this order: imaged today, added today, imaged on
        /// an earlier day, otherwise a generic label. Dates with a year of 1900 or earlier count as
        /// absent.
        /// </summary>
        public static string DescribeWhy(DateTime? lastImagedLocal, DateTime? createdLocal, DateTime localToday)
        {
            DateTime today = localToday.Date;
            if (IsRealDate(lastImagedLocal) && lastImagedLocal.Value.Date == today)
            {
                return "Imaged today";
            }
            if (IsRealDate(createdLocal) && createdLocal.Value.Date == today)
            {
                return "Added today";
            }
            if (IsRealDate(lastImagedLocal) && lastImagedLocal.Value.Date < today)
            {
                DateTime value = lastImagedLocal.Value.Date;
                // The year is shown only when the imaging date falls in a different year from
                // today.
                string format = value.Year == today.Year ? "MMM d" : "MMM d, yyyy";
                return "Imaged " + value.ToString(format, CultureInfo.InvariantCulture);
            }
            return "Recent patient";
        }

        public static string DescribeRequestedProcedure(string why)
        {
            // A blank reason falls back to the same generic label DescribeWhy uses.
            return (Normalize(why) ?? "Recent patient") + " - DradeZa";
        }

        private static bool IsRealDate(DateTime? value)
        {
            return value.HasValue && value.Value.Year > 1900;
        }

        private static string Normalize(string rawValue)
        {
            return string.IsNullOrWhiteSpace(rawValue) ? null : rawValue.Trim();
        }
    }
}
