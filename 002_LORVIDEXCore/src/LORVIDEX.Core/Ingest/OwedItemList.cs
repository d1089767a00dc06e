using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>
    /// One thing this PC owes IAWEB and did not deliver: a history row the VM refuses, a live
    /// scan that failed to save, or a settings file that would not read.
    /// </summary>
    public sealed class OwedItem
    {
        /// <summary>What makes two failures the same failure: the sidecar path, or the settings file.</summary>
        public string Key { get; set; }

        /// <summary>IAWEB's own wording for the refusal, or the plain-language reason for a save failure.</summary>
        public string Reason { get; set; }

        /// <summary>"history", "live", or "settings".</summary>
        public string Lane { get; set; }

        /// <summary>Serial and exam card, for the user to recognize the row when it matters.</summary>
        public string Detail { get; set; }

        public int Attempts { get; set; }

        public long OwedSinceUtcTicks { get; set; }

        public long NextRetryUtcTicks { get; set; }
    }

    /// <summary>
    /// The owed-items list: what IAWEB is still owed, with the exponential-backoff clock each
    /// item wants before its next retry. Pure data; callers persist it.
    ///
    /// Persisted text is line-per-item, tab-separated: one version header line, then one line
    /// per item.
    /// </summary>
    public sealed class OwedItemList
    {
        public const string VersionHeader = "# owed-items v1";

        private readonly Dictionary<string, OwedItem> mItems =
            new Dictionary<string, OwedItem>(StringComparer.Ordinal);

        public int Count => mItems.Count;

        public IEnumerable<OwedItem> Items => mItems.Values;

        public bool Contains(string key)
        {
            return key != null && mItems.ContainsKey(key);
        }

        public bool TryGet(string key, out OwedItem item)
        {
            item = null;
            return key != null && mItems.TryGetValue(key, out item);
        }

        /// <summary>
        /// Records one more failure: new items keep their first-seen time from now, existing ones
        /// keep theirs, and every failure schedules the next retry by backoff. Returns true when
        /// the item is new.
        /// </summary>
        public bool Owe(string key, string reason, string lane, string detail, long nowUtcTicks)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException("An owed item needs a key.", nameof(key));
            }

            bool added = !mItems.TryGetValue(key, out OwedItem item);
            if (added)
            {
                item = new OwedItem { Key = key, OwedSinceUtcTicks = nowUtcTicks, Lane = lane ?? string.Empty, Detail = detail ?? string.Empty };
                mItems[key] = item;
            }
            else if (!string.IsNullOrEmpty(detail))
            {
                // Keep the latest detail wording.
                item.Detail = detail;
            }

            item.Reason = reason ?? string.Empty;
            item.Attempts = Math.Max(item.Attempts, 0) + 1;
            item.NextRetryUtcTicks = nowUtcTicks + OwedBackoff.Delay(item.Attempts).Ticks;
            return added;
        }

        /// <summary>Settles an item (delivered on a retry) and returns it, or null when it was not owed.</summary>
        public OwedItem Clear(string key)
        {
            if (key == null || !mItems.TryGetValue(key, out OwedItem item))
            {
                return null;
            }

            mItems.Remove(key);
            return item;
        }

        /// <summary>
        /// The due items, live ahead of the rest, then by retry time and key, at most
        /// <paramref name="budget"/> of them. Without includeHistory only live items are returned.
        /// </summary>
        public IReadOnlyList<OwedItem> Due(long nowUtcTicks, int budget, bool includeHistory = true)
        {
            if (budget <= 0)
            {
                return Array.Empty<OwedItem>();
            }

            return mItems.Values
                .Where(i => i.NextRetryUtcTicks <= nowUtcTicks)
                .Where(i => includeHistory || string.Equals(i.Lane, "live", StringComparison.Ordinal))
                .OrderBy(i => string.Equals(i.Lane, "live", StringComparison.Ordinal) ? 0 : 1)
                .ThenBy(i => i.NextRetryUtcTicks)
                .ThenBy(i => i.Key, StringComparer.Ordinal)
                .Take(budget)
                .ToList();
        }

        /// <summary>How many items belong to one lane.</summary>
        public int CountOf(string lane)
        {
            int count = 0;
            foreach (OwedItem item in mItems.Values)
            {
                if (string.Equals(item.Lane, lane, StringComparison.Ordinal))
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>Forgets everything.</summary>
        public void ClearAll()
        {
            mItems.Clear();
        }

        /// <summary>Line-per-item, sorted by key so two writes of the same list are byte-identical.</summary>
        public string Serialize()
        {
            StringBuilder builder = new StringBuilder(32 + (mItems.Count * 128));
            builder.Append(VersionHeader).Append('\n');
            foreach (OwedItem item in mItems.Values.OrderBy(i => i.Key, StringComparer.Ordinal))
            {
                builder.Append(Safe(item.Key)).Append('\t')
                    .Append(Safe(item.Reason)).Append('\t')
                    .Append(Safe(item.Lane)).Append('\t')
                    .Append(item.Attempts.ToString(CultureInfo.InvariantCulture)).Append('\t')
                    .Append(item.OwedSinceUtcTicks.ToString(CultureInfo.InvariantCulture)).Append('\t')
                    .Append(item.NextRetryUtcTicks.ToString(CultureInfo.InvariantCulture)).Append('\t')
                    .Append(Safe(item.Detail)).Append('\n');
            }

            return builder.ToString();
        }

        /// <summary>
        /// Parses the persisted form. False on a header it does not know -- the caller falls
        /// back to an empty list rather than guessing at another version's text.
        /// A malformed item line is skipped, not fatal.
        /// </summary>
        public static bool TryDeserialize(string serialized, out OwedItemList list)
        {
            list = new OwedItemList();
            if (string.IsNullOrWhiteSpace(serialized))
            {
                return true;
            }

            string[] lines = serialized.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            if (!string.Equals(lines[0], VersionHeader, StringComparison.Ordinal))
            {
                list = null;
                return false;
            }

            for (int index = 1; index < lines.Length; index++)
            {
                if (lines[index].Length == 0)
                {
                    continue;
                }

                string[] fields = lines[index].Split('\t');
                if (fields.Length != 7
                    || fields[0].Length == 0
                    || !int.TryParse(fields[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int attempts)
                    || !long.TryParse(fields[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out long owedSince)
                    || !long.TryParse(fields[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out long next))
                {
                    continue;
                }

                list.mItems[fields[0]] = new OwedItem
                {
                    Key = fields[0],
                    Reason = fields[1],
                    Lane = fields[2],
                    Attempts = attempts,
                    OwedSinceUtcTicks = owedSince,
                    NextRetryUtcTicks = next,
                    Detail = fields[6]
                };
            }

            return true;
        }

        /// <summary>Tabs and newlines must not split an item: they become spaces.</summary>
        private static string Safe(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            StringBuilder builder = new StringBuilder(value.Length);
            foreach (char character in value)
            {
                builder.Append(character == '\t' || character == '\r' || character == '\n' ? ' ' : character);
            }

            return builder.ToString();
        }
    }
}
