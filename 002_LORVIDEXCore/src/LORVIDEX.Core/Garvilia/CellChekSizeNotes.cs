/*
 * Keeps a case-insensitive map from picture keys to byte lengths and round-trips it through text:
 * a version header line, then one key, tab and invariant-culture number per line, in ordinal key
 * order. Loading passes each line through RecordFound, so loaded and recorded entries obey the
 * same checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace LORVIDEX.Core.Garvilia
{
    /// <summary>
    /// Remembered file lengths of Epica CellChek pictures, keyed case-insensitively.
    /// </summary>
    public sealed class CellChekSizeNotes
    {
        public const string VersionHeader = "# cellchek-sizes v1";

        public int Count { get { return mFound.Count; } }

        public bool TryGetFound(string key, out long bytes)
        {
            // A null key leaves -1 and returns false, while a miss via TryGetValue sets 0.
            bytes = -1;
            return key != null && mFound.TryGetValue(key, out bytes);
        }

        public void RecordFound(string key, long bytes)
        {
            // Negative lengths are dropped, and so are keys with tabs or line breaks, since such
            // keys would break the line format. A key that differs only in case overwrites the old
            // entry.
            if (bytes < 0 || string.IsNullOrWhiteSpace(key) || key.IndexOf('\t') >= 0 || key.IndexOf('\r') >= 0 || key.IndexOf('\n') >= 0)
                return;
            mFound[key] = bytes;
        }

        public string Serialize()
        {
            var keys = new List<string>(mFound.Keys);
            keys.Sort(StringComparer.Ordinal);
            var b = new StringBuilder();
            b.Append(VersionHeader).Append('\n');
            foreach (string key in keys)
                b.Append(key).Append('\t').Append(mFound[key].ToString(CultureInfo.InvariantCulture)).Append('\n');
            return b.ToString();
        }

        public static bool TryDeserialize(string serialized, out CellChekSizeNotes notes)
        {
            notes = new CellChekSizeNotes();
            if (string.IsNullOrWhiteSpace(serialized))
                return true;
            string[] lines = serialized.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            // A missing or wrong header fails with null notes, whereas empty input succeeds with
            // no entries.
            if (!string.Equals(lines[0], VersionHeader, StringComparison.Ordinal))
            {
                notes = null;
                return false;
            }
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i];
                if (line.Length == 0)
                    continue;
                string[] fields = line.Split('\t');
                long parsed;
                // Lines without a tab or with an unparsable number are skipped.
                if (fields.Length >= 2 && long.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
                    notes.RecordFound(fields[0], parsed);
            }
            return true;
        }

        private readonly Dictionary<string, long> mFound =
            new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
    }
}
