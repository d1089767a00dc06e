using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
namespace LORVIDEX.Core.Heidelberg {
    // HeyexIndex: the persisted, filter-shaped index the Heyex adapter serves from. Lists, filters and
    // sorts run against this instead of per-file database reads or DICOM-header parses. Changed series
    // re-index; unchanged series are reused by their SDB stamp. Plain data + pure transforms; the only
    // side effect -- writing the sidecar -- lives in the adapter.
    //
    // SIDECAR FORMAT (v3): a UTF-8 text file, tab-separated, column order fixed by code. Header line
    // "# heyex-index v3"; a "# heyex-index v2" sidecar (20 columns) is still read. Any other header
    // fails the parse and the index is rebuilt.
    //   1 FolderName
    //   2 Pid               int32
    //   3 Eid               int32
    //   4 Sid               int32 -- the key
    //   5 Eye               may be empty
    //   6 ExamUtcTicks      DateTimeKind.Utc ticks; 0 = unresolved
    //   7 ExamTimeSource    int32 HeyexExamTimeSource
    //   8 BscanCount        int32
    //   9 IsOct             "1"/"0"
    //  10 HasLayers         "1"/"0"
    //  11 HasSdb            "1"/"0"
    //  12 SdbFileName       may be empty
    //  13 SdbSizeBytes      int64; 0 = not stamped
    //  14 SdbLastWriteUtcTicks int64; 0 = unknown
    //  15 DeviceName        may be empty
    //  16 PatientId         may be empty
    //  17 Surname           may be empty
    //  18 GivenName|BirthDate  "<givenname>|<yyyy-MM-dd>"; either part may be empty
    //  19 TypeId            0 = unknown
    //  20 TypeName          may be empty
    //  21 Kind              int32 HeyexIndexKind (v3 only)
    //  22 PoolName          image_pool folder name; empty for SDB rows
    //  23 StudyInstanceUid  (0020,000D); empty for SDB rows
    //  24 FrameOfReferenceUid (0020,0052); may be empty
    //  25 SopInstanceUid    (0008,0018); empty for SDB rows
    //  26 PairedSid         set by the pairing pass to the sid of the paired row (0 = unpaired)
    public sealed class HeyexIndex {
        public const string VersionHeader = "# heyex-index v3";
        public const string VersionHeaderV2 = "# heyex-index v2";
        // the change-generation line: written as "# gen <value>" after the header when Generation is
        // set, and restored into Generation on read. A sidecar without it reads as an empty generation.
        public const string GenerationPrefix = "# gen ";
        private const int ColumnCountV2 = 20;
        private const int ColumnCount = 26;

        public string Generation { get; set; }

        private readonly SortedDictionary<int, HeyexSeriesIndexEntry> mBySid = new SortedDictionary<int, HeyexSeriesIndexEntry>();
        private readonly Dictionary<string, List<HeyexSeriesIndexEntry>> mByFolder =
            new Dictionary<string, List<HeyexSeriesIndexEntry>>(StringComparer.OrdinalIgnoreCase);

        public int Count { get { return mBySid.Count; } }
        public int FolderCount { get { return mByFolder.Count; } }
        public IEnumerable<HeyexSeriesIndexEntry> Entries { get { return mBySid.Values; } }
        // the distinct keys of the folder reverse map
        public IEnumerable<string> FolderNames { get { return mByFolder.Keys; } }
        public bool TryGet(int sid, out HeyexSeriesIndexEntry entry) { return mBySid.TryGetValue(sid, out entry); }
        public bool ContainsFolder(string folderName) { return folderName != null && mByFolder.ContainsKey(folderName); }

        // ---- build / persist -------------------------------------------------------------------------

        // Rebuild from the database facts. localToUtc converts the store's wall-clock datetime to UTC.
        // previous (when non-null) supplies the per-series SDB stamp and derived facts.
        public static HeyexIndex FromDatabase(HeyexDatabase db,
                                              Func<DateTime, DateTime> localToUtc,
                                              HeyexIndex previous) {
            if (db == null) throw new ArgumentNullException("db");
            if (localToUtc == null) throw new ArgumentNullException("localToUtc");
            var index = new HeyexIndex();
            foreach (var s in db.Series) {
                HeyexSeriesIndexEntry prior = null;
                if (previous != null) previous.TryGet(s.Sid, out prior);
                index.Upsert(EntryFromDatabase(db, s, localToUtc, prior));
            }
            return index;
        }

        // One DB-backed row; pure function of (facts, previous). The SDB-derived fields (size/stamp, layer
        // presence, BscanCount, DeviceName, exam time) are taken from `previous` only when its
        // HasSdbStamp is set.
        public static HeyexSeriesIndexEntry EntryFromDatabase(HeyexDatabase db,
                                                              HeyexDbSeries s,
                                                              Func<DateTime, DateTime> localToUtc,
                                                              HeyexSeriesIndexEntry previous) {
            if (db == null) throw new ArgumentNullException("db");
            if (s == null) throw new ArgumentNullException("s");
            if (localToUtc == null) throw new ArgumentNullException("localToUtc");
            HeyexDbPatient patient;
            db.TryGetPatient(s.Pid, out patient);
            string deviceFromSql;
            if (!db.DeviceTypeNames.TryGetValue(s.DeviceTypeId, out deviceFromSql)) deviceFromSql = null;
            long examTicks = 0;
            if (s.SerDateLocal != null)
                examTicks = DateTime.SpecifyKind(localToUtc(DateTime.SpecifyKind(s.SerDateLocal.Value, DateTimeKind.Unspecified)), DateTimeKind.Utc).Ticks;
            bool oct = s.IsOct;                     // derived from the facts, not from previous
            var entry = new HeyexSeriesIndexEntry {
                FolderName = HeyexDatabase.FolderNameFor(s.Pid),
                Pid = s.Pid, Eid = s.Eid, Sid = s.Sid, Eye = s.Eye,
                ExamUtcTicks = examTicks,
                ExamTimeSource = examTicks > 0 ? HeyexExamTimeSource.Database : HeyexExamTimeSource.None,
                BscanCount = HeyexDatabase.EstimateBscans(s.TypeId, s.ImgCount),
                IsOct = oct,
                HasLayers = false,                  // unsettled until an SDB layer read
                HasSdb = true,
                SdbFileName = HeyexDatabase.SdbFileNameFor(s.Sid),
                SdbSizeBytes = 0, SdbLastWriteUtcTicks = 0,
                DeviceName = string.IsNullOrEmpty(deviceFromSql) ? null : deviceFromSql,
                PatientId = patient != null ? (patient.PatientId ?? string.Empty) : string.Empty,
                Surname = patient != null ? (patient.Surname ?? string.Empty) : string.Empty,
                GivenName = patient != null ? (patient.GivenName ?? string.Empty) : string.Empty,
                BirthDate = patient != null && patient.BirthDate != null
                    ? patient.BirthDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : string.Empty,
                TypeId = s.TypeId,
                TypeName = s.TypeName ?? string.Empty
            };
            if (previous != null && previous.HasSdbStamp) {     // carry over previous's SDB-side facts
                entry.SdbSizeBytes = previous.SdbSizeBytes;
                entry.SdbLastWriteUtcTicks = previous.SdbLastWriteUtcTicks;
                entry.HasLayers = previous.HasLayers;
                if (previous.BscanCount > 0 && oct) entry.BscanCount = previous.BscanCount;
                if (!string.IsNullOrEmpty(previous.DeviceName) && previous.ExamTimeSource != HeyexExamTimeSource.Database)
                    entry.DeviceName = previous.DeviceName;
                if (previous.ExamTimeSource != HeyexExamTimeSource.Database
                    && previous.ExamTimeSource != HeyexExamTimeSource.None
                    && previous.ExamUtcTicks > 0) {
                    entry.ExamUtcTicks = previous.ExamUtcTicks;
                    entry.ExamTimeSource = previous.ExamTimeSource;
                }
            }
            return entry;
        }

        // ---- IMAGE-FILES rows (v3): one DICOM root-file row ------------------------------------------
        // head: a decoded root-file header for one object; poolName the image_pool folder name; the three
        // folder numbers are the pool's own coordinates. localToUtc converts the device-local exam time
        // to UTC ticks. A non-null previous carries over its PairedSid.
        public static HeyexSeriesIndexEntry EntryFromImagePool(
            HeyexImagePoolDicomHeader head, string poolName,
            int patientFolderId, int studyFolderId, int imageFolderId, string fileName,
            HeyexFileStamp? stamp, Func<DateTime, DateTime> localToUtc, HeyexSeriesIndexEntry previous) {
            if (head == null) throw new ArgumentNullException("head");
            if (string.IsNullOrEmpty(poolName)) throw new ArgumentNullException("poolName");
            if (localToUtc == null) throw new ArgumentNullException("localToUtc");
            HeyexIndexKind kind;
            switch (head.Kind) {
                case HeyexImagePoolObjectKind.Opt: kind = HeyexIndexKind.ImagePoolOpt; break;
                case HeyexImagePoolObjectKind.Op: kind = HeyexIndexKind.ImagePoolOp; break;
                case HeyexImagePoolObjectKind.Pdf: kind = HeyexIndexKind.ImagePoolPdf; break;
                default: kind = HeyexIndexKind.ImagePoolOther; break;
            }
            long examTicks = 0;
            if (head.ClinicTimeUnspecified != null)
                examTicks = DateTime.SpecifyKind(localToUtc(DateTime.SpecifyKind(head.ClinicTimeUnspecified.Value, DateTimeKind.Unspecified)), DateTimeKind.Utc).Ticks;
            string typeName;     // type-name meaning is kind-specific:
            if (kind == HeyexIndexKind.ImagePoolPdf)
                typeName = string.IsNullOrEmpty(head.SeriesDescription) ? "Report (PDF)" : ("Report (PDF) " + head.SeriesDescription);
            else typeName = head.SeriesDescription ?? string.Empty;      // OPT/OP/OTHER: "" when absent
            int bscanCount = kind == HeyexIndexKind.ImagePoolOpt ? Math.Max(1, head.NumberOfFrames)
                           : (kind == HeyexIndexKind.ImagePoolOp ? 1 : 0);
            string eye = (head.Laterality == "R" || head.Laterality == "L") ? head.Laterality : null;
            return new HeyexSeriesIndexEntry {
                Kind = kind,
                PoolName = poolName,
                FolderName = HeyexImagePoolLayout.ImageFolderName(poolName, patientFolderId, studyFolderId, imageFolderId),
                Pid = patientFolderId, Eid = studyFolderId, Sid = imageFolderId, Eye = eye,
                ExamUtcTicks = examTicks,
                ExamTimeSource = examTicks > 0 ? HeyexExamTimeSource.DicomHeader : HeyexExamTimeSource.None,
                BscanCount = bscanCount,
                IsOct = kind == HeyexIndexKind.ImagePoolOpt,
                HasLayers = false,
                HasSdb = !string.IsNullOrEmpty(fileName),
                SdbFileName = fileName,
                SdbSizeBytes = stamp != null ? stamp.Value.SizeBytes : 0,
                SdbLastWriteUtcTicks = stamp != null ? stamp.Value.LastWriteUtcTicks : 0,
                DeviceName = !string.IsNullOrEmpty(head.ManufacturerModelName) ? head.ManufacturerModelName
                           : (!string.IsNullOrEmpty(head.Manufacturer) ? head.Manufacturer : null),
                PatientId = head.PatientId ?? string.Empty,
                Surname = head.Surname ?? string.Empty,
                GivenName = head.GivenName ?? string.Empty,
                BirthDate = head.BirthDate ?? string.Empty,
                TypeId = 0,
                TypeName = typeName,
                StudyInstanceUid = head.StudyInstanceUid ?? string.Empty,
                FrameOfReferenceUid = head.FrameOfReferenceUid ?? string.Empty,
                SopInstanceUid = head.SopInstanceUid ?? string.Empty,
                PairedSid = previous != null ? previous.PairedSid : 0      // the pairing pass re-derives it
            };
        }

        // Number of image-pool rows in the index.
        public int ImagePoolRowCount {
            get { int n = 0; foreach (var r in mBySid.Values) if (r.IsImagePool) n++; return n; }
        }
        // The largest sid among image-pool rows; 0 when no image-pool row is indexed.
        public int NewestImagePoolSid {
            get { int n = 0;
                foreach (var r in mBySid.Values)
                    if (r.IsImagePool && r.Sid > n) n = r.Sid;
                return n; }
        }
        // Image-pool OPT<->OP pairing: OPT and OP rows are grouped by (study folder, FrameOfReferenceUid);
        // rows without a FoR are never paired. Within a group each OPT pairs with the OP of nearest sid
        // (ties to the lower sid); an OP keeps the first OPT paired to it. PairedSid is reset to 0 on every
        // image-pool row first. Returns the number of paired OPT rows.
        public int PairImagePoolRows() {
            var groups = new Dictionary<string, List<HeyexSeriesIndexEntry>>(StringComparer.Ordinal);
            foreach (var row in mBySid.Values) {
                if (!row.IsImagePool) continue;
                row.PairedSid = 0;     // reset, so a row that is no longer paired keeps no stale sid
                if (row.Kind != HeyexIndexKind.ImagePoolOpt && row.Kind != HeyexIndexKind.ImagePoolOp) continue;
                if (string.IsNullOrEmpty(row.FrameOfReferenceUid)) continue;
                string key = HeyexImagePoolLayout.StudyFolderName(row.PoolName, row.Pid, row.Eid) + "|" + row.FrameOfReferenceUid;
                List<HeyexSeriesIndexEntry> g;
                if (!groups.TryGetValue(key, out g)) { g = new List<HeyexSeriesIndexEntry>(); groups[key] = g; }
                g.Add(row);
            }
            int paired = 0;
            foreach (var g in groups.Values) {
                var opts = new List<HeyexSeriesIndexEntry>(); var ops = new List<HeyexSeriesIndexEntry>();
                foreach (var row in g) (row.Kind == HeyexIndexKind.ImagePoolOpt ? opts : ops).Add(row);
                if (opts.Count == 0 || ops.Count == 0) continue;
                foreach (var opt in opts) {
                    HeyexSeriesIndexEntry best = null;
                    foreach (var op in ops) {
                        if (best == null || Math.Abs(op.Sid - opt.Sid) < Math.Abs(best.Sid - opt.Sid)) best = op;
                    }
                    if (best != null) { opt.PairedSid = best.Sid; if (best.PairedSid == 0) best.PairedSid = opt.Sid; paired++; }
                }
            }
            return paired;
        }

        // One entry per series of a patient folder. stamp resolves an SDB file name to its
        // (size, lastWriteUtc).
        public static IReadOnlyList<HeyexSeriesIndexEntry> EntriesFor(string folderName, HeyexPatientFolder folder,
                                                                      Func<string, HeyexFileStamp?> stamp) {
            if (folder == null) throw new ArgumentNullException("folder");
            var result = new List<HeyexSeriesIndexEntry>(folder.Series.Count);
            HeyexPatient p = folder.Patient;
            foreach (HeyexSeries s in folder.Series) {
                var entry = new HeyexSeriesIndexEntry {
                    FolderName = folderName ?? string.Empty,
                    Pid = s.Pid >= 0 ? s.Pid : folder.Pid,
                    Eid = s.Eid, Sid = s.Sid, Eye = s.Eye,
                    ExamUtcTicks = s.ExamUtc != null ? DateTime.SpecifyKind(s.ExamUtc.Value, DateTimeKind.Utc).Ticks : 0,
                    ExamTimeSource = s.Meta.ExamTimeSource,
                    BscanCount = s.Bscans.Count,
                    IsOct = s.Meta.IsOct,
                    HasLayers = s.Meta.LayerRowsPresent || HeyexSegmentation.HasComputedLayers(s),
                    HasSdb = s.HasSdb,
                    SdbFileName = s.SdbFileName,
                    DeviceName = s.DeviceName,
                    PatientId = p != null ? p.PatientId : string.Empty,
                    Surname = p != null ? p.Surname : string.Empty,
                    GivenName = p != null ? p.GivenName : string.Empty,
                    BirthDate = p != null && p.BirthDate != null ? p.BirthDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : string.Empty,
                    TypeId = 0, TypeName = string.Empty
                };
                HeyexSeriesIndexEntry r = entry;
                if (s.HasSdb && stamp != null) {
                    HeyexFileStamp? ss = stamp(s.SdbFileName);
                    if (ss != null) { r.SdbSizeBytes = ss.Value.SizeBytes; r.SdbLastWriteUtcTicks = ss.Value.LastWriteUtcTicks; }
                }
                result.Add(r);
            }
            return result;
        }

        // Re-index one patient folder in place (replaces all its rows).
        public IReadOnlyList<HeyexSeriesIndexEntry> IndexFolder(string folderName, HeyexPatientFolder folder,
                                                                Func<string, HeyexFileStamp?> stamp) {
            IReadOnlyList<HeyexSeriesIndexEntry> rows = EntriesFor(folderName, folder, stamp);
            RemoveFolder(folderName);
            foreach (HeyexSeriesIndexEntry row in rows) Upsert(row);
            return rows;
        }

        public void Upsert(HeyexSeriesIndexEntry row) {
            if (row == null) throw new ArgumentNullException("row");
            HeyexSeriesIndexEntry prior;
            if (mBySid.TryGetValue(row.Sid, out prior)) RemoveFromFolder(prior);
            mBySid[row.Sid] = row;
            var key = row.FolderName ?? string.Empty;
            List<HeyexSeriesIndexEntry> bucket;
            if (!mByFolder.TryGetValue(key, out bucket)) { bucket = new List<HeyexSeriesIndexEntry>(); mByFolder[key] = bucket; }
            bucket.Add(row);
        }

        public void RemoveFolder(string folderName) {
            List<HeyexSeriesIndexEntry> bucket;
            var key = folderName ?? string.Empty;
            if (!mByFolder.TryGetValue(key, out bucket)) return;
            foreach (HeyexSeriesIndexEntry row in bucket) mBySid.Remove(row.Sid);
            mByFolder.Remove(key);
        }

        private void RemoveFromFolder(HeyexSeriesIndexEntry row) {
            List<HeyexSeriesIndexEntry> bucket;
            var key = row.FolderName ?? string.Empty;
            if (mByFolder.TryGetValue(key, out bucket)) {
                bucket.Remove(row);
                if (bucket.Count == 0) mByFolder.Remove(key);
            }
        }

        // ---- bounded facts ---------------------------------------------------------------------------

        public int DistinctPatients {
            get { var set = new HashSet<int>(); foreach (HeyexSeriesIndexEntry r in mBySid.Values) set.Add(r.Pid); return set.Count; }
        }
        public int ConvertibleCount {
            get { int n = 0; foreach (HeyexSeriesIndexEntry r in mBySid.Values) if (r.IsConvertible) n++; return n; }
        }
        public DateTime? NewestExamUtc {
            get {
                long best = 0;
                foreach (HeyexSeriesIndexEntry r in mBySid.Values) if (r.ExamUtcTicks > best) best = r.ExamUtcTicks;
                return best > 0 ? new DateTime(best, DateTimeKind.Utc) : null;
            }
        }

        // ---- sidecar format --------------------------------------------------------------------------

        public string Serialize() {
            var sb = new StringBuilder(64 + mBySid.Count * 170);
            sb.Append(VersionHeader).Append('\n');
            if (!string.IsNullOrEmpty(Generation))
                sb.Append(GenerationPrefix).Append(Safe(Generation)).Append('\n');
            foreach (HeyexSeriesIndexEntry r in mBySid.Values) {
                sb.Append(Safe(r.FolderName)).Append('\t')
                  .Append(r.Pid.ToString(CultureInfo.InvariantCulture)).Append('\t')
                  .Append(r.Eid.ToString(CultureInfo.InvariantCulture)).Append('\t')
                  .Append(r.Sid.ToString(CultureInfo.InvariantCulture)).Append('\t')
                  .Append(Safe(r.Eye)).Append('\t')
                  .Append(r.ExamUtcTicks.ToString(CultureInfo.InvariantCulture)).Append('\t')
                  .Append(((int)r.ExamTimeSource).ToString(CultureInfo.InvariantCulture)).Append('\t')
                  .Append(r.BscanCount.ToString(CultureInfo.InvariantCulture)).Append('\t')
                  .Append(r.IsOct ? '1' : '0').Append('\t')
                  .Append(r.HasLayers ? '1' : '0').Append('\t')
                  .Append(r.HasSdb ? '1' : '0').Append('\t')
                  .Append(Safe(r.SdbFileName)).Append('\t')
                  .Append(r.SdbSizeBytes.ToString(CultureInfo.InvariantCulture)).Append('\t')
                  .Append(r.SdbLastWriteUtcTicks.ToString(CultureInfo.InvariantCulture)).Append('\t')
                  .Append(Safe(r.DeviceName)).Append('\t')
                  .Append(Safe(r.PatientId)).Append('\t')
                  .Append(Safe(r.Surname)).Append('\t')
                  .Append(Safe(r.GivenName)).Append('|').Append(Safe(r.BirthDate)).Append('\t')
                  .Append(r.TypeId.ToString(CultureInfo.InvariantCulture)).Append('\t')
                  .Append(Safe(r.TypeName)).Append('\t')
                  .Append(((int)r.Kind).ToString(CultureInfo.InvariantCulture)).Append('\t')
                  .Append(Safe(r.PoolName)).Append('\t')
                  .Append(Safe(r.StudyInstanceUid)).Append('\t')
                  .Append(Safe(r.FrameOfReferenceUid)).Append('\t')
                  .Append(Safe(r.SopInstanceUid)).Append('\t')
                  .Append(r.PairedSid.ToString(CultureInfo.InvariantCulture)).Append('\n');
            }
            return sb.ToString();
        }

        // v3 and v2 sidecars read; v2 rows get the v3 tail columns as defaults. Any other header
        // returns false with a null index.
        public static bool TryDeserialize(string serialized, out HeyexIndex index) {
            index = new HeyexIndex();
            if (string.IsNullOrWhiteSpace(serialized)) return true;      // empty file == empty index
            string[] lines = serialized.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            string header = lines[0];
            if (!string.Equals(header, VersionHeader, StringComparison.Ordinal)
                && !string.Equals(header, VersionHeaderV2, StringComparison.Ordinal)) {
                index = null;               // unknown version: rebuild
                return false;
            }
            for (int i = 1; i < lines.Length; i++) {
                string line = lines[i];
                if (line.Length == 0) continue;
                if (line.StartsWith(GenerationPrefix, StringComparison.Ordinal)) {
                    index.Generation = line.Substring(GenerationPrefix.Length);
                    continue;
                }
                HeyexSeriesIndexEntry row = ParseRow(line);
                if (row != null) index.Upsert(row);       // a malformed row is skipped, not fatal
            }
            return true;
        }

        private static HeyexSeriesIndexEntry ParseRow(string line) {
            string[] f = line.Split('\t');
            if (f.Length != ColumnCount && f.Length != ColumnCountV2) return null;
            int pid, eid, sid, detail, img;
            long examTicks, size, stamp;
            if (!int.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out pid)) return null;
            if (!int.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out eid)) return null;
            if (!int.TryParse(f[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out sid)) return null;
            if (!long.TryParse(f[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out examTicks)) return null;
            if (!int.TryParse(f[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out detail)) return null;
            if (!int.TryParse(f[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out img)) return null;
            if (!long.TryParse(f[12], NumberStyles.Integer, CultureInfo.InvariantCulture, out size)) return null;
            if (!long.TryParse(f[13], NumberStyles.Integer, CultureInfo.InvariantCulture, out stamp)) return null;
            int typeId;
            if (!int.TryParse(f[18], NumberStyles.Integer, CultureInfo.InvariantCulture, out typeId)) return null;
            string nameRaw = f[17];
            string[] fullname = nameRaw.Split('|');
            // v3 tail columns
            int kind = 0, paired = 0;
            string pool = string.Empty, study = string.Empty, for_ = string.Empty, sop = string.Empty;
            if (f.Length == ColumnCount) {
                if (!int.TryParse(f[20], NumberStyles.Integer, CultureInfo.InvariantCulture, out kind)) return null;
                pool = f[21]; study = f[22]; for_ = f[23]; sop = f[24];
                if (!int.TryParse(f[25], NumberStyles.Integer, CultureInfo.InvariantCulture, out paired)) return null;
            }
            return new HeyexSeriesIndexEntry {
                Kind = (HeyexIndexKind)kind, PoolName = pool,
                StudyInstanceUid = study, FrameOfReferenceUid = for_, SopInstanceUid = sop, PairedSid = paired,
                FolderName = f[0], Pid = pid, Eid = eid, Sid = sid,
                Eye = f[4].Length == 0 ? null : f[4],
                ExamUtcTicks = examTicks, ExamTimeSource = (HeyexExamTimeSource)detail,
                BscanCount = img, IsOct = f[8] == "1", HasLayers = f[9] == "1", HasSdb = f[10] == "1",
                SdbFileName = f[11].Length == 0 ? null : f[11],
                SdbSizeBytes = size, SdbLastWriteUtcTicks = stamp,
                DeviceName = f[14].Length == 0 ? null : f[14],
                PatientId = f[15], Surname = f[16], GivenName = fullname[0],
                BirthDate = fullname.Length > 1 ? fullname[1] : string.Empty,
                TypeId = typeId, TypeName = f[19]
            };
        }

        private static string Safe(string value) {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            var sb = new StringBuilder(value.Length);
            foreach (char c in value) sb.Append(c == '\t' || c == '\r' || c == '\n' || c == '|' ? ' ' : c);
            return sb.ToString();
        }
    }
}
