using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>
    /// The viewer's local record of HEYEX scans it has already imported, keyed by SID, so a change can be
    /// recognised as "this exam is already on the viewer" instead of being imported a second time.
    ///
    /// One row per scan, and a scan is one SID. Rows are also indexed by
    /// <see cref="HeyexScanFingerprint.MatchKey"/>, which is not part of the identity.
    /// </summary>
    public sealed class HeyexSavedScans
    {
        /// <summary>
        /// First line of the serialized form. A mismatch makes <see cref="TryDeserialize"/> refuse the
        /// whole file rather than guess at a layout this build does not define.
        /// </summary>
        public const string VersionHeader = "# heyex-saved-scans v1";

        /// <summary>The columns before the pixel hash. A shorter row is discarded; a row without the
        /// hash column is read as hashless.</summary>
        private const int MinimumColumnCount = 12;

        private readonly Dictionary<int, HeyexScanFingerprint> mBySid = new Dictionary<int, HeyexScanFingerprint>();

        /// <summary>
        /// SIDs per <see cref="HeyexScanFingerprint.MatchKey"/>, so "find the other copy of this scan" does
        /// not walk the whole ledger.
        /// </summary>
        private readonly Dictionary<string, List<int>> mSidsByKey = new Dictionary<string, List<int>>(StringComparer.Ordinal);

        /// <summary>The number of scans on record.</summary>
        public int Count { get { return mBySid.Count; } }

        /// <summary>The recorded scans, in no particular order.</summary>
        public IEnumerable<HeyexScanFingerprint> Rows { get { return mBySid.Values; } }

        /// <summary>The row recorded for <paramref name="sid"/>, if any.</summary>
        public bool TryGet(int sid, out HeyexScanFingerprint fingerprint)
        {
            return mBySid.TryGetValue(sid, out fingerprint);
        }

        /// <summary>
        /// Records a row, replacing the one for the same SID. A row without a match key is not recorded
        /// and returns false.
        ///
        /// Replacement goes through <see cref="Remove"/> rather than dictionary assignment, so the two
        /// indexes are kept consistent through one path.
        /// </summary>
        public bool Record(HeyexScanFingerprint fingerprint)
        {
            if (fingerprint == null) throw new ArgumentNullException("fingerprint");
            Remove(fingerprint.Sid);
            string key = fingerprint.MatchKey;
            if (key == null) return false;

            mBySid[fingerprint.Sid] = fingerprint;
            List<int> sids;
            if (!mSidsByKey.TryGetValue(key, out sids))
            {
                sids = new List<int>(1);
                mSidsByKey[key] = sids;
            }
            sids.Add(fingerprint.Sid);
            return true;
        }

        /// <summary>Removes the row for <paramref name="sid"/>. Returns whether there was one.</summary>
        public bool Remove(int sid)
        {
            HeyexScanFingerprint fingerprint;
            if (!mBySid.TryGetValue(sid, out fingerprint)) return false;
            mBySid.Remove(sid);

            string key = fingerprint.MatchKey;
            List<int> sids;
            if (key != null && mSidsByKey.TryGetValue(key, out sids))
            {
                sids.Remove(sid);
                if (sids.Count == 0) mSidsByKey.Remove(key);
            }
            return true;
        }

        /// <summary>
        /// Every recorded scan that <see cref="HeyexTwinSeriesPolicy.SameScan"/> considers the same scan as
        /// <paramref name="candidate"/>, ordered by SID.
        /// </summary>
        public IReadOnlyList<HeyexScanFingerprint> WithSameScan(HeyexScanFingerprint candidate)
        {
            var result = new List<HeyexScanFingerprint>();
            string key = candidate == null ? null : candidate.MatchKey;

            List<int> sids;
            if (key == null || !mSidsByKey.TryGetValue(key, out sids)) return result;

            foreach (int sid in sids)
            {
                HeyexScanFingerprint fingerprint;
                if (!mBySid.TryGetValue(sid, out fingerprint)) continue;
                if (HeyexTwinSeriesPolicy.SameScan(candidate, fingerprint)) result.Add(fingerprint);
            }

            result.Sort(delegate (HeyexScanFingerprint a, HeyexScanFingerprint b)
            {
                return a.Sid.CompareTo(b.Sid);
            });
            return result;
        }

        /// <summary>
        /// The ledger as text, rows ordered by SID. Columns, tab-separated, after <see cref="VersionHeader"/>:
        /// sid, pid, eid, patientKey, eye, typeId, frames, sdbSize, sdbLastWriteTicks, scanUtcTicks, source,
        /// recordedUtcTicks, pixelHash. A missing trailing column is allowed so a ledger from before the pixel
        /// hash was recorded still reads.
        /// </summary>
        public string Serialize()
        {
            var sb = new StringBuilder(64 + mBySid.Count * 140);
            sb.Append(VersionHeader).Append('\n');

            var sids = new List<int>(mBySid.Keys);
            sids.Sort();
            foreach (int sid in sids)
            {
                HeyexScanFingerprint f = mBySid[sid];
                sb.Append(f.Sid.ToString(CultureInfo.InvariantCulture)).Append('\t');
                sb.Append(f.Pid.ToString(CultureInfo.InvariantCulture)).Append('\t');
                sb.Append(f.Eid.ToString(CultureInfo.InvariantCulture)).Append('\t');
                sb.Append(Safe(f.PatientKey)).Append('\t');
                sb.Append(Safe(f.Eye)).Append('\t');
                sb.Append(f.TypeId.ToString(CultureInfo.InvariantCulture)).Append('\t');
                sb.Append(f.Frames.ToString(CultureInfo.InvariantCulture)).Append('\t');
                sb.Append(f.SdbSizeBytes.ToString(CultureInfo.InvariantCulture)).Append('\t');
                sb.Append(f.SdbLastWriteUtcTicks.ToString(CultureInfo.InvariantCulture)).Append('\t');
                sb.Append(f.ScanUtcTicks.ToString(CultureInfo.InvariantCulture)).Append('\t');
                sb.Append(((int)f.ScanTimeSource).ToString(CultureInfo.InvariantCulture)).Append('\t');
                sb.Append(f.RecordedUtcTicks.ToString(CultureInfo.InvariantCulture)).Append('\t');
                sb.Append(Safe(f.PixelHash)).Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads a ledger written by <see cref="Serialize"/>.
        ///
        /// Returns false — and gives back no store — when the header line is absent or names a different
        /// version. Empty input gives an empty store.
        /// </summary>
        public static bool TryDeserialize(string serialized, out HeyexSavedScans store)
        {
            store = new HeyexSavedScans();
            if (string.IsNullOrWhiteSpace(serialized)) return true; // a fresh session, not a refusal

            string[] lines = serialized.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            if (!string.Equals(lines[0], VersionHeader, StringComparison.Ordinal))
            {
                store = null;
                return false;
            }

            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i];
                if (line.Length == 0) continue;

                HeyexScanFingerprint fingerprint = ParseRow(line);
                if (fingerprint != null) store.Record(fingerprint);
            }
            return true;
        }

        /// <summary>Null for a row that is not a valid record, so one bad line does not discard the rest.</summary>
        private static HeyexScanFingerprint ParseRow(string line)
        {
            string[] cells = line.Split('\t');
            if (cells.Length < MinimumColumnCount) return null;

            int sid;
            if (!int.TryParse(cells[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out sid)) return null;

            int pid;
            if (!int.TryParse(cells[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out pid)) return null;

            int eid;
            if (!int.TryParse(cells[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out eid)) return null;

            int typeId;
            if (!int.TryParse(cells[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out typeId)) return null;

            int frames;
            if (!int.TryParse(cells[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out frames)) return null;

            long sizeBytes;
            if (!long.TryParse(cells[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out sizeBytes)) return null;

            long sdbTicks;
            if (!long.TryParse(cells[8], NumberStyles.Integer, CultureInfo.InvariantCulture, out sdbTicks)) return null;

            long scanTicks;
            if (!long.TryParse(cells[9], NumberStyles.Integer, CultureInfo.InvariantCulture, out scanTicks)) return null;

            int source;
            if (!int.TryParse(cells[10], NumberStyles.Integer, CultureInfo.InvariantCulture, out source)) return null;

            long recordedTicks;
            if (!long.TryParse(cells[11], NumberStyles.Integer, CultureInfo.InvariantCulture, out recordedTicks)) return null;

            // An undefined provenance could not have been written by this build.
            if (!Enum.IsDefined(typeof(HeyexExamTimeSource), source)) return null;

            return new HeyexScanFingerprint
            {
                Sid = sid,
                Pid = pid,
                Eid = eid,
                PatientKey = cells[3],
                Eye = cells[4],
                TypeId = typeId,
                Frames = frames,
                SdbSizeBytes = sizeBytes,
                SdbLastWriteUtcTicks = sdbTicks,
                ScanUtcTicks = scanTicks,
                ScanTimeSource = (HeyexExamTimeSource)source,
                RecordedUtcTicks = recordedTicks,
                PixelHash = cells.Length > MinimumColumnCount ? cells[MinimumColumnCount] : string.Empty
            };
        }

        /// <summary>
        /// Replaces tabs and line breaks, which would break the row layout, with spaces. Null becomes empty.
        /// </summary>
        private static string Safe(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;

            var sb = new StringBuilder(value.Length);
            foreach (char c in value)
                sb.Append(c == '\t' || c == '\r' || c == '\n' ? ' ' : c);
            return sb.ToString();
        }
    }
}
