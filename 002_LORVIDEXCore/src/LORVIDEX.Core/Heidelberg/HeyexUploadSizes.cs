/*
 * Keeps, for each SID, the last accepted byte count, and stores it as small text: a version header
 * line, then one tab-separated SID and byte count per line in SID order. Record, TryGet and Remove
 * act on an in-memory dictionary with no locking, and Serialize and TryDeserialize convert it to
 * and from text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>
    /// Local memory of the last original byte count accepted for each SID.
    /// </summary>
    public sealed class HeyexUploadSizes
    {
        public const string VersionHeader = "# heyex-upload-sizes v1";

        private readonly Dictionary<int, long> mBySid = new Dictionary<int, long>();

        public int Count { get { return mBySid.Count; } }

        public bool TryGet(int sid, out long bytes)
        {
            return mBySid.TryGetValue(sid, out bytes);
        }

        /// <summary>
        /// Negative counts are ignored, and a repeated SID overwrites its earlier value.
        /// </summary>
        public void Record(int sid, long bytes)
        {
            if (bytes < 0)
                return;
            mBySid[sid] = bytes;
        }

        public bool Remove(int sid)
        {
            return mBySid.Remove(sid);
        }

        public string Serialize()
        {
            var builder = new StringBuilder();
            builder.Append(VersionHeader).Append('\n');
            var sids = new List<int>(mBySid.Keys);
            sids.Sort();
            foreach (int sid in sids)
                builder.Append(sid.ToString(CultureInfo.InvariantCulture)).Append('\t')
                    .Append(mBySid[sid].ToString(CultureInfo.InvariantCulture)).Append('\n');
            return builder.ToString();
        }

        /// <summary>
        /// Blank input gives an empty store and true. Otherwise, after line endings are unified,
        /// the first line must equal the header exactly, or the result is false with a null store.
        /// Later lines that lack two cells, do not parse or carry a negative count are skipped, and
        /// a repeated SID keeps its last value.
        /// </summary>
        public static bool TryDeserialize(string serialized, out HeyexUploadSizes store)
        {
            store = new HeyexUploadSizes();
            if (string.IsNullOrWhiteSpace(serialized))
                return true;

            string[] lines = serialized.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            if (!string.Equals(lines[0], VersionHeader, StringComparison.Ordinal))
            {
                store = null;
                return false;
            }
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i];
                if (line.Length == 0)
                    continue;
                string[] cells = line.Split('\t');
                int sid;
                long bytes;
                if (cells.Length >= 2
                    && int.TryParse(cells[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out sid)
                    && long.TryParse(cells[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out bytes)
                    && bytes >= 0)
                    store.mBySid[sid] = bytes;
            }
            return true;
        }
    }
}
