using System;
using System.Collections.Generic;
using System.Text;

namespace LORVIDEX.Core.EyeSuite.Connector
{
    /// <summary>
    /// Per-printout size notes with two independent, optional values: <c>!u</c> (how many bytes
    /// we wrote in our last upload of the printout) and <c>!f</c> (the printout's size as
    /// EyeSuite has it on disk). Either may be present without the other.
    /// </summary>
    public sealed class EyeSuiteSizeNotes
    {
        /// <summary>
        /// First line of the serialized format.
        /// </summary>
        public const string VersionHeader = "# eyesuite-sizes v1";

        private readonly Dictionary<string, long> mUploaded =
            new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        private readonly Dictionary<string, long> mFound =
            new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Count of distinct printout keys with at least one measurement — matches what
        /// <see cref="Serialize"/> writes (one line per key that has a <c>!u</c> or a
        /// <c>!f</c>). Not a sum of the two maps' sizes — a key recording both counts once.
        /// </summary>
        public int Count
        {
            get
            {
                int count = mUploaded.Count;
                foreach (var key in mFound.Keys)
                {
                    if (!mUploaded.ContainsKey(key))
                        count++;
                }
                return count;
            }
        }

        /// <summary>
        /// The <c>!u</c> (our last upload) value recorded for <paramref name="key"/>. Returns
        /// false when absent.
        /// </summary>
        public bool TryGetUploaded(string key, out long bytes)
        {
            bytes = -1;
            return key != null && mUploaded.TryGetValue(key, out bytes);
        }

        /// <summary>
        /// The <c>!f</c> (EyeSuite's own copy on disk) value recorded for
        /// <paramref name="key"/>. Returns false when absent.
        /// </summary>
        public bool TryGetFound(string key, out long bytes)
        {
            bytes = -1;
            return key != null && mFound.TryGetValue(key, out bytes);
        }

        /// <summary>
        /// Records <paramref name="bytes"/> as our <c>!u</c> (last uploaded) size for
        /// <paramref name="key"/>, overwriting any previous one. Ignores negative sizes and
        /// unusable keys rather than throwing.
        /// </summary>
        public void RecordUploaded(string key, long bytes)
        {
            if (bytes < 0 || !IsUsableKey(key)) return;
            mUploaded[key] = bytes;
        }

        /// <summary>
        /// Records <paramref name="bytes"/> as the <c>!f</c> (EyeSuite's own copy on disk)
        /// size for <paramref name="key"/>, overwriting any previous one. Same
        /// unusable-input behavior as <see cref="RecordUploaded"/>.
        /// </summary>
        public void RecordFound(string key, long bytes)
        {
            if (bytes < 0 || !IsUsableKey(key)) return;
            mFound[key] = bytes;
        }

        /// <summary>
        /// Serializes to the versioned line format: a <see cref="VersionHeader"/> line, then
        /// one <c>{key}\t{uploadedBytes}\t{foundBytes}</c> line per printout that has at least
        /// one of the two values (keys sorted ordinally). A missing <c>!u</c> or <c>!f</c> is
        /// written as <c>-1</c>. Every line, including the header, is <c>\n</c>-terminated.
        /// </summary>
        public string Serialize()
        {
            var keys = new List<string>(mUploaded.Keys);
            foreach (var key in mFound.Keys)
            {
                if (mUploaded.ContainsKey(key)) continue;
                keys.Add(key);
            }
            keys.Sort(StringComparer.Ordinal);

            var builder = new StringBuilder();
            builder.Append(VersionHeader).Append('\n');
            foreach (var key in keys)
            {
                if (!mUploaded.TryGetValue(key, out var uploaded)) uploaded = -1;
                if (!mFound.TryGetValue(key, out var found)) found = -1;
                builder.Append(key).Append('\t')
                    .Append(uploaded.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('\t')
                    .Append(found.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
            }
            return builder.ToString();
        }

        /// <summary>
        /// Parses the output of <see cref="Serialize"/>. Null or blank input yields empty
        /// notes. Returns <c>false</c>, leaving <paramref name="notes"/> null, when the first
        /// line is not <see cref="VersionHeader"/>. Body lines with fewer than three
        /// tab-separated fields, a blank key, or a size column that is not an integer are
        /// skipped; a <c>-1</c> column records nothing for that value.
        /// </summary>
        public static bool TryDeserialize(string serialized, out EyeSuiteSizeNotes notes)
        {
            notes = new EyeSuiteSizeNotes();
            if (string.IsNullOrWhiteSpace(serialized))
                return true;

            var lines = serialized.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            if (!string.Equals(lines[0], VersionHeader, StringComparison.Ordinal))
            {
                notes = null;
                return false;
            }

            for (int i = 1; i < lines.Length; i++)
            {
                var line = lines[i];
                if (line.Length == 0) continue;
                var parts = line.Split('\t');
                if (parts.Length < 3) continue;
                if (string.IsNullOrWhiteSpace(parts[0])) continue;
                bool usedUploaded = long.TryParse(parts[1],
                    System.Globalization.NumberStyles.AllowLeadingSign,
                    System.Globalization.CultureInfo.InvariantCulture, out var uploaded);
                bool usedFound = long.TryParse(parts[2],
                    System.Globalization.NumberStyles.AllowLeadingSign,
                    System.Globalization.CultureInfo.InvariantCulture, out var found);
                if (!usedUploaded || !usedFound) continue;
                notes.RecordUploaded(parts[0], uploaded);
                notes.RecordFound(parts[0], found);
            }
            return true;
        }

        private static bool IsUsableKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return false;
            // Tab and line terminators are the serialized line's own delimiters.
            return key.IndexOf('\t') < 0 && key.IndexOf('\r') < 0 && key.IndexOf('\n') < 0;
        }
    }
}
