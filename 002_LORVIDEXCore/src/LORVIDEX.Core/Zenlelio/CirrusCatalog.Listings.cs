using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace LORVIDEX.Core.Zenlelio {
    // The population layer, under the per-file facts in CirrusFileFacts.
    // Rows are kept per bucket; the journal records what changed since the
    // last drain, and Load rebuilds the catalog from it.
    public sealed class CirrusCatalog {
        // The format declaration.
        public const string VersionHeader = "# cirrus-catalog v2";

        // Marks snapshots whose appeared rule was recorded (see Load).
        internal const string AppearedRuleRecord = "S\tappeared-v2";

        // One bucket's rows.
        private readonly Dictionary<string, CirrusRowTable> mBuckets
            = new Dictionary<string, CirrusRowTable>(StringComparer.OrdinalIgnoreCase);
        // Session-local interns for repeated strings.
        private readonly Dictionary<string, string> mIntern = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<CirrusSeriesFacts, CirrusSeriesFacts> mShared
            = new Dictionary<CirrusSeriesFacts, CirrusSeriesFacts>();

        internal static readonly TimeSpan RevivedLookAlike = TimeSpan.FromDays(2);

        private HashSet<CirrusCatalogRow> mDirty = new HashSet<CirrusCatalogRow>();
        private bool mQuietFirstListings;
        private bool mBucketsDirty;
        // Rows held for the work: pending ordered by discovery, newest write,
        // then id; retrying by next attempt, then id.
        private readonly SortedSet<CirrusCatalogRow> mPending = new SortedSet<CirrusCatalogRow>(PendingOrder.Instance);
        private readonly SortedSet<CirrusCatalogRow> mRetrying = new SortedSet<CirrusCatalogRow>(RetryOrder.Instance);
        private long mNextId = 1;
        private readonly HashSet<string> mListedThisRun = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Buckets whose last listing came back empty once while rows were
        // still present. The next empty listing is applied.
        private readonly HashSet<string> mEmptyOnce = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private bool mAppearedRule = true;

        public CirrusCatalog() { Index = new CirrusAcquisitionIndex(); }

        // The only index. Headers feed it when they are read, and rows
        // replayed from a journal feed it when they are loaded.
        public CirrusAcquisitionIndex Index { get; }

        // The mount set this snapshot was built against.
        public string Generation { get; internal set; }

        // Whether the mount this cache describes has ever been read to the end.
        public bool BaselineDone { get; private set; }
        public void MarkBaselineDone() { if (!BaselineDone) { BaselineDone = true; mBucketsDirty = true; } }

        public bool LoadedFromSnapshot { get; private set; }
        // One line for reports, empty when the load was clean.
        public string LoadProblem { get; private set; }

        public int BucketCount { get { return mBuckets.Count; } }
        // The bucket paths seen so far, including those a snapshot remembers.
        public IEnumerable<string> Buckets { get { return mBuckets.Keys; } }
        // File rows still presumed present.
        public int FileCount { get; private set; }
        public int PendingHeaders { get { return mPending.Count; } }
        public int RetryingHeaders { get { return mRetrying.Count; } }
        public int ParkedHeaders { get; private set; }
        public long MaxRowId { get { return mNextId - 1; } }

        // Whether every given bucket was listed since this process started.
        public bool AllBucketsListedThisRun(IEnumerable<string> currentBuckets) {
            foreach (string b in currentBuckets) if (!mListedThisRun.Contains(b)) return false;
            return true;
        }

        public bool WasListedThisRun(string bucket) { return mListedThisRun.Contains(bucket ?? string.Empty); }

        // A row still waiting on its header, written at or after the given
        // moment. Walks pending from its newest end and stops at the first
        // row that was not discovered new.
        public bool HasPendingHeaderWrittenSince(long writeUtcTicks) {
            foreach (CirrusCatalogRow r in mPending.Reverse()) {
                if (r.WriteTicks >= writeUtcTicks) return true;
                if (!r.DiscoveredNew) return false;
            }
            return false;
        }

        // No header reads pending and every given bucket listed this run.
        public bool IsComplete(IEnumerable<string> currentBuckets) {
            return mPending.Count == 0 && AllBucketsListedThisRun(currentBuckets);
        }

        public bool TryGet(string bucket, string name, out CirrusCatalogRow row) {
            row = null; CirrusRowTable t;
            return mBuckets.TryGetValue(bucket ?? string.Empty, out t) && t.TryGet(name, out row);
        }
        // Enumerates the catalog.
        public IEnumerable<CirrusCatalogRow> Rows {
            get { return mBuckets.Values.SelectMany(b => b.Rows); }
        }
        public int RowsIn(string bucket) { CirrusRowTable t; return mBuckets.TryGetValue(bucket ?? string.Empty, out t) ? t.Count : 0; }

        // A listing: confirms what is there, records what is not.
        public CirrusListingDiff ApplyListing(string bucket, IReadOnlyList<CirrusFileStamp> entries, long nowTicks) {
            return ApplyListing(bucket, entries, nowTicks, true);
        }

        // The same listing; confirms = false leaves ConfirmedTicks of
        // unchanged rows as they were.
        public CirrusListingDiff ApplyListing(string bucket, IReadOnlyList<CirrusFileStamp> entries, long nowTicks, bool confirms) {
            bucket = Intern(bucket ?? string.Empty);
            var d = new CirrusListingDiff { Entries = entries == null ? 0 : entries.Count };
            CirrusRowTable existing;
            bool knownBucket = mBuckets.TryGetValue(bucket, out existing);
            // A first empty listing of a bucket with live rows is deferred.
            if (d.Entries == 0 && knownBucket && existing.Rows.Any(r => !r.Gone) && mEmptyOnce.Add(bucket)) {
                d.Deferred = true; return d;
            }
            mEmptyOnce.Remove(bucket);
            // New rows count as discovered when the bucket was already known
            // or the baseline is done, unless the load dropped rows and this
            // bucket has not been listed yet this run.
            bool observed = (knownBucket || BaselineDone) && (!mQuietFirstListings || mListedThisRun.Contains(bucket));
            if (!knownBucket) {
                existing = new CirrusRowTable();
                mBuckets[bucket] = existing;
                mBucketsDirty = true;
            }

            var seen = new HashSet<CirrusCatalogRow>();
            if (entries != null) {
                foreach (CirrusFileStamp e in entries) {
                    if (e == null || string.IsNullOrEmpty(e.Name)) continue;
                    CirrusCatalogRow row;
                    bool exact = existing.TryGet(e.Name, out row);
                    if (!exact) {
                        row = new CirrusCatalogRow(mNextId++, bucket, e.Name) {
                            Size = e.Size, WriteTicks = e.LastWriteUtcTicks,
                            ObservedTicks = nowTicks, ConfirmedTicks = nowTicks,
                            DiscoveredNew = observed };
                        existing.Add(row, e.Name);
                        seen.Add(row);
                        FileCount++;
                        AddPending(row);
                        mDirty.Add(row);
                        d.Added++;
                        d.NewestAddedWriteTicks = Math.Max(d.NewestAddedWriteTicks, e.LastWriteUtcTicks);
                    } else if (seen.Add(row)) {
                        // Only the first listing entry for a row counts.
                        if (row.Gone) {
                            row.Gone = false; FileCount++;
                            d.Revived++;
                            if (!ReviveUnchanged(row, e, nowTicks, confirms)) Restamp(row, e, nowTicks);
                        } else if (row.Size != e.Size || row.WriteTicks != e.LastWriteUtcTicks) {
                            d.Changed++;
                            Restamp(row, e, nowTicks);
                        } else if (confirms) {
                            row.ConfirmedTicks = nowTicks;
                        }
                    }
                }
            }
            // What the listing did not contain is marked gone.
            foreach (CirrusCatalogRow row in existing.Rows) if (!row.Gone && !seen.Contains(row)) { MarkGone(row); d.Gone++; }
            mListedThisRun.Add(bucket);
            return d;
        }

        // Per-file confirmation: one stat of a file the catalog has. A null
        // stamp means the file is gone.
        public void ApplyStat(CirrusCatalogRow row, CirrusFileStamp stamp, long nowTicks) {
            if (row == null) return;
            if (stamp == null) { if (!row.Gone) MarkGone(row); return; }
            if (row.Gone) {
                row.Gone = false; FileCount++;
                // The same rule as the listing's reappearance; see ApplyListing.
                if (!ReviveUnchanged(row, stamp, nowTicks, true)) Restamp(row, stamp, nowTicks);
            } else if (row.Size != stamp.Size || row.WriteTicks != stamp.LastWriteUtcTicks) {
                Restamp(row, stamp, nowTicks);
            } else {
                row.ConfirmedTicks = nowTicks;
            }
        }

        // Pulls a row's times back to now when either lies in the future,
        // after a backward wall-clock step.
        internal void Rebase(CirrusCatalogRow row, long nowTicks) {
            if (row == null || (row.ObservedTicks <= nowTicks && row.ConfirmedTicks <= nowTicks)) return;
            row.ObservedTicks = nowTicks;
            row.ConfirmedTicks = nowTicks;
        }

        // The rows the header worklist should take next: due retries first,
        // then pending rows from the newest end. Gone retrying rows are
        // skipped. max 0 or less takes nothing.
        public List<CirrusCatalogRow> NextHeaderReads(int max, long nowTicks) {
            var list = new List<CirrusCatalogRow>(Math.Max(0, Math.Min(max, 256)));
            if (max <= 0) return list;
            foreach (CirrusCatalogRow r in mRetrying) {
                if (list.Count >= max || r.RetryAtTicks > nowTicks) break;
                if (!r.Gone) list.Add(r);
            }
            foreach (CirrusCatalogRow r in mPending.Reverse()) { if (list.Count >= max) break; list.Add(r); }
            return list;
        }

        // A successful header read.
        public void ApplyHeader(CirrusCatalogRow row, CirrusFileFacts facts) {
            if (row == null || facts == null) return;
            RemovePending(row); RemoveRetrying(row); Index.Remove(row);
            if (row.HeaderState == CirrusHeaderState.Parked) ParkedHeaders--;
            row.Facts = Normalize(facts);
            row.HeaderState = CirrusHeaderState.Read;
            row.ClearProblem();
            if (!row.Gone) Index.Add(row);
            mDirty.Add(row);
        }

        // A failed read. hold = true retries after holdFor without counting
        // a failure; otherwise the retry ladder decides, and a row past its
        // last rung is parked.
        public void ApplyHeaderProblem(CirrusCatalogRow row, string reason, bool hold, TimeSpan holdFor, long nowTicks) {
            if (row == null) return;
            RemovePending(row);
            row.Reason = CirrusJournal.Safe(reason ?? string.Empty);
            if (hold) {
                SetRetrying(row, nowTicks + holdFor.Ticks);
                mDirty.Add(row); return;
            }
            row.HeaderFailures++;
            TimeSpan? next = CirrusRetryLadder.Next(row.HeaderFailures);
            if (next != null) {
                SetRetrying(row, nowTicks + next.Value.Ticks);
            } else {
                RemoveRetrying(row);
                if (row.HeaderState != CirrusHeaderState.Parked) ParkedHeaders++;
                row.HeaderState = CirrusHeaderState.Parked;
                row.RetryAtTicks = 0;
            }
            mDirty.Add(row);
        }

        // Returns a parked or retrying file to pending. The return value says
        // whether there was anything to reset.
        public bool ResetHeader(CirrusCatalogRow row) {
            if (row == null || (row.HeaderState != CirrusHeaderState.Parked && row.HeaderState != CirrusHeaderState.Retrying)) return false;
            if (row.HeaderState == CirrusHeaderState.Parked) ParkedHeaders--;
            RemoveRetrying(row);
            row.ClearProblem();
            row.HeaderState = CirrusHeaderState.Pending;
            AddPending(row);
            mDirty.Add(row);
            return true;
        }

        public IEnumerable<CirrusCatalogRow> ParkedRows { get {
            return Rows.Where(r => r.HeaderState == CirrusHeaderState.Parked && !r.Gone);
        } }

        // The delta to write: every changed row since the last drain, plus
        // the bucket and state records when those changed.
        public int DrainChangesTo(CirrusJournal journal) {
            int n = 0;
            if (mBucketsDirty) {
                foreach (string b in mBuckets.Keys) { journal.Add("B\t" + b); n++; }
                if (BaselineDone) { journal.Add("S\tbaseline"); n++; }
                journal.Add(AppearedRuleRecord); n++;
                mBucketsDirty = false;
            }
            foreach (CirrusCatalogRow r in mDirty) { journal.Add(Format(r)); n++; }
            mDirty = mDirty.Count > 4096 ? new HashSet<CirrusCatalogRow>() : mDirty; mDirty.Clear();
            return n;
        }

        public IEnumerable<string> AllRecords() {
            foreach (string b in mBuckets.Keys) yield return "B\t" + b;
            if (BaselineDone) yield return "S\tbaseline";
            yield return AppearedRuleRecord;
            foreach (CirrusRowTable t in mBuckets.Values) foreach (CirrusCatalogRow r in t.Rows) yield return Format(r);
        }
        public bool HasChanges { get { return mDirty.Count > 0 || mBucketsDirty; } }

        // Rebuilds a catalog from the journal. Lines that fit no shape are
        // dropped and counted; for each bucket and name only the last row
        // record is replayed.
        public static CirrusCatalog Load(CirrusJournal journal, long nowTicks) {
            var c = new CirrusCatalog();
            List<string> recs;
            if (journal == null || !journal.TryLoad(out recs)) {
                c.LoadProblem = journal == null ? "no store" : journal.LoadProblem;
                if (journal != null) { journal.StartNew(); c.Generation = journal.Generation; }
                c.mBucketsDirty = true; return c;
            }
            c.Generation = journal.Generation;
            c.LoadedFromSnapshot = true;
            c.mAppearedRule = recs.Contains(AppearedRuleRecord);
            // Last record wins per bucket and name.
            var lastLine = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            int drops = journal.DroppedLines;
            for (int i = 0; i < recs.Count; ++i) {
                string f = recs[i];
                if (f == "S\tbaseline") { c.BaselineDone = true; continue; }
                if (f == AppearedRuleRecord) continue;
                if (f.StartsWith("B\t", StringComparison.Ordinal)) {
                    string b = c.Intern(f.Substring(2));
                    if (b.Length > 0 && !c.mBuckets.ContainsKey(b)) c.mBuckets[b] = new CirrusRowTable();
                    continue;
                }
                if (!f.StartsWith("R\t", StringComparison.Ordinal)) { drops++; continue; }
                int path = f.IndexOf('\t', 2);
                int name = path < 0 ? -1 : f.IndexOf('\t', path + 1);
                int gen = name < 0 ? -1 : f.IndexOf('\t', name + 1);
                if (gen < 0) { drops++; continue; }
                lastLine[f.Substring(path + 1, gen - path - 1)] = i;
            }
            // Replayed in file order.
            foreach (int i in lastLine.Values.OrderBy(x => x)) {
                string[] f = recs[i].Split('\t');
                if (f.Length != RowFields || !c.TryParseRow(f, nowTicks)) drops++;
            }
            c.LoadProblem = drops > 0 ? drops.ToString() + " unreadable rows dropped" : string.Empty;
            c.mQuietFirstListings = drops > 0;
            if (!c.mAppearedRule) {
                // Recorded now, durable at the next drain.
                c.mAppearedRule = true; c.mBucketsDirty = true;
            }
            return c;
        }

        // Row record: 28 tab-separated fields, always; absent facts are empty.
        // Fields: R, id, bucket, name, size, writeTicks, observedTicks,
        // discovered(n|b) and gone(g|-), headerState, failures, retryAt,
        // reason, kind, patient, eye, studyUid, seriesUid, ppsDate, ppsTime,
        // acquisitionDateTime, studyDate, instance, rows, cols, frames,
        // frameOfReferenceEmpty and isStub, protocol, sopHash.
        private const int RowFields = 28;

        private static string Format(CirrusCatalogRow r) {
            var text = new StringBuilder(220);
            CirrusFileFacts ff = r.Facts;
            text.Append('R').Append('\t').Append(CirrusJournal.L(r.Id)).Append('\t')
                .Append(r.Bucket).Append('\t').Append(CirrusJournal.Safe(r.Name)).Append('\t')
                .Append(CirrusJournal.L(r.Size)).Append('\t')
                .Append(CirrusJournal.L(r.WriteTicks)).Append('\t')
                .Append(CirrusJournal.L(r.ObservedTicks)).Append('\t')
                .Append(r.DiscoveredNew ? 'n' : 'b')
                .Append(r.Gone ? 'g' : '-').Append('\t')
                .Append(((int)r.HeaderState).ToString(CultureInfo.InvariantCulture)).Append('\t')
                .Append(r.HeaderFailures.ToString(CultureInfo.InvariantCulture)).Append('\t')
                .Append(CirrusJournal.L(r.RetryAtTicks)).Append('\t')
                .Append(CirrusJournal.Safe(r.Reason)).Append('\t');
            if (ff == null) {
                text.Append('\t', 15);
            } else {
                text.Append(((int)ff.Kind).ToString(CultureInfo.InvariantCulture)).Append('\t')
                    .Append(ff.PatientHash).Append('\t').Append(ff.Eye).Append('\t')
                    .Append(CirrusJournal.Safe(ff.StudyUid)).Append('\t')
                    .Append(CirrusJournal.Safe(ff.SeriesUid)).Append('\t')
                    .Append(CirrusJournal.Safe(ff.PpsDate)).Append('\t')
                    .Append(CirrusJournal.Safe(ff.PpsTime)).Append('\t')
                    .Append(CirrusJournal.Safe(ff.AcquisitionDateTime)).Append('\t')
                    .Append(CirrusJournal.Safe(ff.StudyDate)).Append('\t')
                    .Append(ff.Instance.HasValue
                        ? ff.Instance.Value.ToString(CultureInfo.InvariantCulture) : string.Empty).Append('\t')
                    .Append(ff.Rows.ToString(CultureInfo.InvariantCulture)).Append('\t')
                    .Append(ff.Columns.ToString(CultureInfo.InvariantCulture)).Append('\t')
                    .Append(ff.Frames.ToString(CultureInfo.InvariantCulture)).Append('\t')
                    .Append(ff.FrameOfReferenceEmpty ? '1' : '0')
                    .Append(ff.IsStub ? '1' : '0').Append('\t')
                    .Append(CirrusJournal.Safe(ff.Protocol)).Append('\t')
                    .Append(CirrusJournal.L(ff.SopHash));
            }
            return text.ToString();
        }

        private bool TryParseRow(string[] f, long nowTicks) {
            if (f[0] != "R" || !CirrusJournal.TryL(f[1], out long id) || id <= 0
                || id >= int.MaxValue || f[2].Length == 0 || f[3].Length == 0
                || !CirrusJournal.TryL(f[4], out long size) || !CirrusJournal.TryL(f[5], out long write)
                || !CirrusJournal.TryL(f[6], out long obs) || f[7].Length != 2
                || !CirrusJournal.TryI(f[8], out int state) || state < 0 || state > 3
                || !CirrusJournal.TryI(f[9], out int fails) || !CirrusJournal.TryL(f[10], out long retryAt)) return false;
            CirrusFileFacts facts = null;
            if (f[12].Length > 0) {
                if (!CirrusJournal.TryI(f[12], out int kindCode) || !CirrusJournal.TryI(f[22], out int rows)
                    || !CirrusJournal.TryI(f[23], out int cols) || !CirrusJournal.TryI(f[24], out int frames)
                    || f[25].Length != 2 || !CirrusJournal.TryL(f[27], out long sopHash)) return false;
                facts = new CirrusFileFacts {
                    Kind = (CirrusSopKind)kindCode, PatientHash = f[13], Eye = f[14],
                    StudyUid = f[15], SeriesUid = f[16], PpsDate = f[17], PpsTime = f[18],
                    AcquisitionDateTime = f[19], StudyDate = f[20],
                    Instance = CirrusJournal.TryI(f[21], out int ins) ? ins : null,
                    Rows = rows, Columns = cols, Frames = frames,
                    FrameOfReferenceEmpty = f[25][0] == '1',
                    IsStub = f[25][1] == '1',
                    Protocol = f[26],
                    SopHash = sopHash
                };
            }
            string path = Intern(f[2]);
            if (!mBuckets.TryGetValue(path, out CirrusRowTable b)) { b = new CirrusRowTable(); mBuckets[path] = b; }
            if (b.TryGet(f[3], out _)) return true;
            // Observed times are never restored later than now.
            long seen = Math.Min(obs, nowTicks);
            bool discovered = f[7][0] == 'n';
            // Without the recorded appeared rule, a row marked discovered whose
            // observation lies more than RevivedLookAlike from its write is
            // reclassified as baseline and written again.
            bool demoted = false;
            if (discovered && !mAppearedRule) {
                if (Math.Abs(obs - write) > RevivedLookAlike.Ticks) { discovered = false; demoted = true; }
            }
            var cur = new CirrusCatalogRow(id, path, f[3]) {
                Size = size, WriteTicks = write, ObservedTicks = seen, ConfirmedTicks = seen,
                DiscoveredNew = discovered, Gone = f[7][1] == 'g',
                HeaderState = (CirrusHeaderState)state
            };
            if (fails != 0 || retryAt != 0 || f[11].Length > 0) {
                cur.HeaderFailures = fails; cur.RetryAtTicks = retryAt; cur.Reason = f[11];
            }
            if (cur.HeaderState == CirrusHeaderState.Read && facts == null) cur.HeaderState = CirrusHeaderState.Pending;
            cur.Facts = facts == null ? null : Normalize(facts);
            b.Add(cur, f[3]);
            if (demoted) mDirty.Add(cur);
            if (id >= mNextId) mNextId = id + 1;
            if (cur.Gone) return true;
            FileCount++;
            switch (cur.HeaderState) {
                case CirrusHeaderState.Pending: AddPending(cur); break;
                case CirrusHeaderState.Retrying:
                    if (cur.RetryAtTicks > nowTicks + TimeSpan.FromHours(2).Ticks) cur.RetryAtTicks = nowTicks;
                    cur.HeaderState = CirrusHeaderState.Pending; SetRetrying(cur, cur.RetryAtTicks); break;
                case CirrusHeaderState.Parked: ParkedHeaders++; break;
                case CirrusHeaderState.Read: Index.Add(cur); break;
            }
            return true;
        }

        // A returning file that matches its read row keeps its facts; anything
        // else is left to Restamp.
        private bool ReviveUnchanged(CirrusCatalogRow row, CirrusFileStamp e, long nowTicks, bool confirms) {
            if (row.Size != e.Size || row.WriteTicks != e.LastWriteUtcTicks
                || row.HeaderState != CirrusHeaderState.Read || row.Facts == null) return false;
            row.ObservedTicks = nowTicks;
            if (confirms) row.ConfirmedTicks = nowTicks;
            if (row.IndexedAs == 0) Index.Add(row);
            mDirty.Add(row);
            return true;
        }

        // A changed file: new stamp, header read again.
        private void Restamp(CirrusCatalogRow row, CirrusFileStamp e, long nowTicks) {
            RemovePending(row); RemoveRetrying(row);
            row.Size = e.Size; row.WriteTicks = e.LastWriteUtcTicks;
            row.ObservedTicks = nowTicks; row.ConfirmedTicks = nowTicks;
            if (row.HeaderState == CirrusHeaderState.Parked) ParkedHeaders--;
            row.ClearProblem();
            if (row.Facts != null) {
                Index.StampChanged(row);
                if (row.IndexedAs == 0) Index.Add(row);
            }
            row.HeaderState = CirrusHeaderState.Pending; AddPending(row); mDirty.Add(row);
        }

        private void MarkGone(CirrusCatalogRow row) {
            RemovePending(row); RemoveRetrying(row);
            if (row.HeaderState == CirrusHeaderState.Parked) { ParkedHeaders--; row.HeaderState = CirrusHeaderState.Pending; }
            Index.Remove(row);
            row.Gone = true; FileCount--; mDirty.Add(row);
        }

        private void SetRetrying(CirrusCatalogRow row, long retryAt) {
            if (row.HeaderState == CirrusHeaderState.Parked) ParkedHeaders--;
            RemoveRetrying(row);
            row.HeaderState = CirrusHeaderState.Retrying;
            row.RetryAtTicks = retryAt;
            mRetrying.Add(row);
            row.InRetrying = true;
        }

        private void RemoveRetrying(CirrusCatalogRow row) {
            if (row.InRetrying) { mRetrying.Remove(row); row.InRetrying = false; }
        }

        private void AddPending(CirrusCatalogRow row) {
            if (!row.InPending) { mPending.Add(row); row.InPending = true; }
        }

        private void RemovePending(CirrusCatalogRow row) {
            if (row.InPending) { mPending.Remove(row); row.InPending = false; }
        }

        // Interns the shared series facts and lets equal series share one
        // frozen instance.
        private CirrusFileFacts Normalize(CirrusFileFacts f) {
            CirrusSeriesFacts k = f.Shared;
            if (k.Frozen) return f;
            k.PatientHash = Intern(k.PatientHash);
            k.Eye = Intern(k.Eye);
            k.StudyUid = Intern(k.StudyUid);
            k.SeriesUid = Intern(k.SeriesUid);
            k.PpsDate = Intern(k.PpsDate);
            k.PpsTime = Intern(k.PpsTime);
            k.StudyDate = Intern(k.StudyDate);
            k.Protocol = Intern(k.Protocol);
            CirrusSeriesFacts shared;
            if (!mShared.TryGetValue(k, out shared)) {
                k.Freeze();
                mShared[k] = k;
                shared = k;
            }
            f.ShareWith(shared);
            return f;
        }

        private string Intern(string s) {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            string existing;
            if (mIntern.TryGetValue(s, out existing)) return existing;
            mIntern[s] = s;
            return s;
        }

        private sealed class PendingOrder : IComparer<CirrusCatalogRow> {
            internal static readonly PendingOrder Instance = new PendingOrder();
            // Rows not discovered new sort first, so reading from the tail
            // takes fresh arrivals before them.
            public int Compare(CirrusCatalogRow x, CirrusCatalogRow y) {
                if (ReferenceEquals(x, y)) return 0;
                int c = x.DiscoveredNew.CompareTo(y.DiscoveredNew);
                if (c == 0) c = x.WriteTicks.CompareTo(y.WriteTicks);
                if (c == 0) c = x.Id.CompareTo(y.Id);
                return c;
            }
        }
        private sealed class RetryOrder : IComparer<CirrusCatalogRow> {
            internal static readonly RetryOrder Instance = new RetryOrder();
            public int Compare(CirrusCatalogRow x, CirrusCatalogRow y) {
                if (ReferenceEquals(x, y)) return 0;
                int c = x.RetryAtTicks.CompareTo(y.RetryAtTicks);
                return c == 0 ? x.Id.CompareTo(y.Id) : c;
            }
        }
    }

    // The spacing of a file's header retries: 10 s, 1 min, 10 min, 1 h.
    // After the last rung the file is parked until it is reset.
    public static class CirrusRetryLadder {
        private static readonly TimeSpan[] Rungs = new TimeSpan[] {
            TimeSpan.FromSeconds(10), TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(10), TimeSpan.FromHours(1) };
        public static int RungCount { get { return Rungs.Length; } }
        // The delay before retrying attempt `failures`+1: failures is how
        // many times this file has already failed, and null means give up.
        public static TimeSpan? Next(int failures) {
            if (failures <= 0) return TimeSpan.Zero;
            return failures <= Rungs.Length ? Rungs[failures - 1] : null;
        }
    }

    // A cloud image as the selection pass sees it: capture time, eye,
    // modality, device, file type and geometry.
    public sealed class CirrusCloudObject {
        public CirrusCloudObject(DateTime capturedLocal, string eye, string modalityName, string deviceName, string fileType,
            int frames = 0, int rows = 0, int columns = 0, string seriesInstanceUid = null) {
            CapturedLocal = capturedLocal;
            Eye = LORVIDEX.Core.ImageNet5.ImageNet5CloudMatch.NormalizeEye(eye);
            ModalityName = string.IsNullOrWhiteSpace(modalityName) ? null : modalityName.Trim();
            DeviceName = string.IsNullOrWhiteSpace(deviceName) ? null : deviceName.Trim();
            FileType = string.IsNullOrWhiteSpace(fileType) ? null : fileType.Trim().ToUpperInvariant();
            Frames = Math.Max(0, frames);
            Rows = Math.Max(0, rows);
            Columns = Math.Max(0, columns);
            SeriesInstanceUid = string.IsNullOrWhiteSpace(seriesInstanceUid) ? null : seriesInstanceUid.Trim();
        }

        public DateTime CapturedLocal { get; }
        public string Eye { get; }
        public string ModalityName { get; }
        public string DeviceName { get; }
        public string FileType { get; }
        public int Frames { get; }
        public int Rows { get; }
        public int Columns { get; }
        public string SeriesInstanceUid { get; }

        public bool IsOct { get { return LORVIDEX.Core.ImageNet5.ImageNet5CloudMatch.IsOctModality(ModalityName); } }
        public bool IsOctVolume { get { return IsOct && string.Equals(FileType, "DCM", StringComparison.Ordinal); } }
        // A non-OCT image with no file type or a DCM file type.
        public bool IsPhotoImage { get { return !IsOct && (FileType == null || string.Equals(FileType, "DCM", StringComparison.Ordinal)); } }

        public string Signature {
            get { return IsOct ? CirrusCloudMatch.OctSignature(Frames) : CirrusCloudMatch.PhotoSignature(Rows, Columns); }
        }

        public static CirrusCloudObject From(LORVIDEX.Core.ImageNet5.CloudImageFact fact) {
            return fact == null ? null : new CirrusCloudObject(
                fact.CapturedLocal, fact.Eye, fact.ModalityName, fact.DeviceName, fact.FileType);
        }
    }

    // What this machine produces, in the same shape: a photograph is
    // signed by {rows, cols}, an OCT by its frames.
    public sealed class CirrusOutputObject {
        public CirrusOutputObject(string fileKey, bool isOct, int frames, int rows, int columns, string outputSeriesUid = null) {
            FileKey = fileKey ?? string.Empty;
            IsOct = isOct; Frames = frames; Rows = rows; Columns = columns;
            OutputSeriesUid = outputSeriesUid;
        }

        public string FileKey { get; }
        public bool IsOct { get; }
        public int Frames { get; }
        public int Rows { get; }
        public int Columns { get; }
        // Identifies the mirrored series a claim moves.
        public string OutputSeriesUid { get; internal set; }
        public string Signature {
            get { return IsOct ? CirrusCloudMatch.OctSignature(Frames) : CirrusCloudMatch.PhotoSignature(Rows, Columns); }
        }
    }
}
