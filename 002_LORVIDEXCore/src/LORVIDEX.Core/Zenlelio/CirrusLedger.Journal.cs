using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace LORVIDEX.Core.Zenlelio
{
    // What has happened to each Cirrus acquisition, and the fact behind every file accounted for.
    //
    // There used to be two layers that could disagree: `.lorvidex-done` in the cloud folder, and the
    // `cirrus-seen.log` memory in the store. The stopper's pass-up went and looked in the memory,
    // found nothing (the service follows with a debounce, so it finishes about when the pass-up
    // starts), told the service to retry, and counted a failure on an acquisition that had been
    // handed in three minutes earlier. There was no other reason it was reported. Each new
    // acquisition raised the service's pending count of failures - that is the observed
    // "ask again 13 of failure 6". This class is the single record of what happened, so the two
    // can never disagree again. The backlog comes from the card, every time: if a remembered
    // outcome and what the card shows about the same file do not match, the record is simply
    // wrong and is re-read. That re-read is a hash of the file itself and nothing cached,
    // because the card changes without consulting us: a pushed instruction file sits in the
    // session folder until the machine clears it away.
    //
    // Two things are remembered, with one format and one journal: acquisitions (every level
    // decision, for the log) and files (the fact about each image behind the decision, which
    // is what decides). Both are plain tab rows in the same journal file; a file row from a
    // format that did not yet have them simply does not exist, which
    // is indistinguishable from a file never blessed - the only safe reading.
    public sealed class CirrusLedger
    {
        public const string VersionHeader = "# cirrus-ledger v2";

        private const char FieldSep = '\u001F';
        private const char EntrySep = '\u001E';

        private readonly Dictionary<string, CirrusLedgerAcquisition> mAcquisitions = new Dictionary<string, CirrusLedgerAcquisition>(StringComparer.Ordinal);
        // Case-insensitive, as CirrusHash.Name is a case-folding hash: every other lookup in
        // the service treats names that way, so an exact comparison here must too - two
        // filenames that differ only in case are the same file to the service.
        //
        // Chained by the hash itself (Next), so a name lookup walks to at most a
        // handful of entries while the dictionary - 121 MB at 4.2 million rows, a rehash
        // costing as much as the fill - costs two references a row on top of the row.
        private readonly Dictionary<ulong, CirrusLedgerFile> mFiles = new Dictionary<ulong, CirrusLedgerFile>();
        // Per-file lookup by content, which is what ties a renamed file to the remembered
        // fate of the same file under its old name: a different name is not a new file.
        private readonly Dictionary<long, CirrusLedgerFile> mBySop = new Dictionary<long, CirrusLedgerFile>();
        private readonly Dictionary<string, CirrusHandoffIntent> mIntents = new Dictionary<string, CirrusHandoffIntent>(StringComparer.Ordinal);
        // What an acquisition means on the machine's behalf, keyed by exact patient + eye +
        // day. A patient's bundles are all one triple, so this is what lets a new one count a
        // sibling's unhanded images against its cloud quota instead of stamping itself complete
        // while the sibling's files are still deferred - the reason a machine wedged at 5/8 OCT
        // will settle into a wider pattern.
        //
        // Lists, not sets: the set is walked per acquisition to attribute its siblings'
        // lanes and release them in insertion order, and HashSet iteration under deletes had led the
        // service to order its reserve lines nondeterministically run to run.
        private readonly Dictionary<string, List<CirrusLedgerAcquisition>> mClaims = new Dictionary<string, List<CirrusLedgerAcquisition>>(StringComparer.Ordinal);
        // Rows not in a terminal outcome. Kept as a set so the pass-up can pick the most
        // overdue one still inside the recent window for an immediate try
        // without scanning the hundreds of thousands of finished rows.
        private readonly HashSet<CirrusLedgerAcquisition> mWaiting = new HashSet<CirrusLedgerAcquisition>();
        // Rows whose outcome changed since the last drain. The journal's current form is
        // this many rows, never the hundreds of thousands in the ledger - at 417,607
        // records the compaction cost 1.4 seconds to write 100,000 for being 316 MB.
        private readonly HashSet<string> mDirtyAcquisitions = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> mDirtyFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> mDirtyIntents = new HashSet<string>(StringComparer.Ordinal);
        // One copy of every repeated string - tens of thousands of rows share a few hundred
        // patient hashes and lane names; without this the files hold a string per field per row.
        private readonly Dictionary<string, string> mIntern = new Dictionary<string, string>(StringComparer.Ordinal);
        // One count per outcome, kept as rows change: the pass-up log line and the status
        // page used to enumerate all three half-million entries to count buckets - the line
        // alone cost 1.5 seconds, so it was the whole of that window's work.
        private readonly int[] mCounts = new int[9];

        // ---- What is owed, for alerting ------------------------------------------------
        // A Cirrus whose hand-in is failing is the one kind of failure already alerted on;
        // an Ultra that has not reached the archive for over a day was not, even though it
        // is the same failure on a 24-hour Zenlelio cloud. What moves here: an acquisition that
        // becomes owed (Retrying or Parked), what it still is when it next changes outcome,
        // and how many sessions it failed before it left. A patient found to be on the Cirrus
        // is simply moved across - removed from the Ultra's change list and added to the
        // Cirrus's, carrying how long it had been owed - so the home stops alerting for a
        // patient it is no longer responsible for and the Cirrus starts.
        private readonly Dictionary<string, long> mOwedSince = new Dictionary<string, long>(StringComparer.Ordinal);
        private readonly List<CirrusOwedChange> mOwedChanges = new List<CirrusOwedChange>();
        private readonly Dictionary<string, int> mOwedFailures = new Dictionary<string, int>(StringComparer.Ordinal);

        public string LoadProblem
        {
            get;
            private set;
        }

        public int AcquisitionCount
        {
            get { return mAcquisitions.Count; }
        }

        private int mFileCount;
        public int FileCount
        {
            get { return mFileCount; }
        }

        private static bool IsImageOutcome(CirrusOutcome outcome)
        {
            return outcome == CirrusOutcome.Handed
                || outcome == CirrusOutcome.AlreadyInCloud
                || outcome == CirrusOutcome.Parked;
        }

        public int CountOf(CirrusOutcome outcome)
        {
            return mCounts[(int)outcome];
        }

        public IEnumerable<CirrusLedgerAcquisition> Acquisitions
        {
            get { return mAcquisitions.Values; }
        }

        public IEnumerable<CirrusLedgerAcquisition> Waiting
        {
            get { return mWaiting; }
        }

        public IEnumerable<CirrusLedgerAcquisition> Parked
        {
            get { return mAcquisitions.Values.Where(a => a.Outcome == CirrusOutcome.Parked); }
        }

        public IEnumerable<CirrusHandoffIntent> Intents
        {
            get { return mIntents.Values; }
        }

        public bool HasChanges
        {
            get { return mDirtyAcquisitions.Count > 0 || mDirtyFiles.Count > 0 || mDirtyIntents.Count > 0; }
        }

        public static bool IsDoneOutcome(CirrusOutcome outcome)
        {
            return outcome == CirrusOutcome.Handed
                || outcome == CirrusOutcome.AlreadyInCloud
                || outcome == CirrusOutcome.Skipped
                || outcome == CirrusOutcome.Parked
                || outcome == CirrusOutcome.Gone;
        }

        public bool TryGet(string key, out CirrusLedgerAcquisition row)
        {
            return mAcquisitions.TryGetValue(key ?? string.Empty, out row);
        }

        public bool IsDone(string key)
        {
            CirrusLedgerAcquisition row;
            return mAcquisitions.TryGetValue(key ?? string.Empty, out row) && row.IsDone;
        }

        public bool TryGetIntent(string key, out CirrusHandoffIntent intent)
        {
            return mIntents.TryGetValue(key ?? string.Empty, out intent);
        }

        // ---- Per-file facts, for age files out of the backlog scan ---------------------
        // Exact name. The caller canonicalises the path (CirrusHash.Canonical) if it could be
        // spelled differently - the table is case-insensitive, matching CirrusHash.Name,
        // which everything else in the service uses, so 'X.dcm' and 'x.dcm' are one row.
        public bool TryGetFile(string fileKey, out CirrusLedgerFile row)
        {
            row = null;
            CirrusLedgerFile f;
            if (fileKey == null || !mFiles.TryGetValue(CirrusHash.Name(fileKey), out f))
                return false;
            while (f != null)
            {
                if (f.KeyIs(fileKey)) { row = f; return true; }
                f = f.Next;
            }
            return false;
        }

        // The fact exactly as decided here - the same acquisition now writes the same size
        // and write-ticks this machine saw, which is what makes this machine's word final.
        // Revisions: a handed file whose current size differs from the one this machine
        // saw is a different file (the usual cause, for an instruction, is that the file was
        // overwritten by an ABORT sent in reply - supplying a value not asked for, RECISTAT
        // 0x89D0), and this machine's word about it says nothing.
        public bool WasHanded(string fileKey, long size, long writeTicks)
        {
            CirrusLedgerFile f;
            return TryGetFile(fileKey, out f) && f.Outcome == CirrusOutcome.Handed
                && f.Size == size && f.WriteTicks == writeTicks;
        }

        // Resolved on the machine's part under the same key, whatever the current file looks
        // like: a different size means a revised file, and what was remembered is that one -
        // not a reason to keep asking again about a file nobody has anything to say about.
        public bool WasHandedAnyRevision(string fileKey)
        {
            CirrusLedgerFile f;
            return TryGetFile(fileKey, out f) && f.Outcome == CirrusOutcome.Handed;
        }

        // True once the machine has decided about this image in some form. The image is what
        // the card still holds after a successful hand-in: the service empties its WRK copy on
        // success (the stopper only leaves originals in place on refusal/failure, for retry),
        // so a remembered file with a different size is a possible hand-in whose WRK copy the
        // service already cleared - NOT a revised file to re-decide. Hand-in revisions are
        // waited out at the level of the current state (WillStillRevise), which keeps the
        // retry ladder clean; this only guards against replaying a recorded abort.
        public bool IsImageResolved(string fileKey)
        {
            CirrusLedgerFile f;
            return TryGetFile(fileKey, out f) && IsImageOutcome(f.Outcome);
        }

        // As above, but recognising a rename: the same content is the same image, and
        // its remembered fate is that one - the abandoned file is the service's to age out
        // of the scan, not something to decide about again.
        public bool IsImageResolved(string fileKey, long sopHash, string acquisitionKey)
        {
            if (IsImageResolved(fileKey))
                return true;
            CirrusLedgerFile f;
            return sopHash != 0 && mBySop.TryGetValue(sopHash, out f)
                && IsImageOutcome(f.Outcome)
                && string.Equals(f.AcquisitionKey, acquisitionKey ?? string.Empty, StringComparison.Ordinal);
        }

        public bool IsAnalysisResolved(string fileKey, long size, long writeTicks)
        {
            CirrusLedgerFile f;
            return TryGetFile(fileKey, out f)
                && f.Size == size && f.WriteTicks == writeTicks
                && (f.Outcome == CirrusOutcome.Handed || f.Outcome == CirrusOutcome.Parked);
        }

        // The files the upload form would routinely skip forever - read by the service to
        // carry their quota into the handed-in form instead.
        public IEnumerable<CirrusLedgerFile> ParkedFiles
        {
            get { return AllFiles.Where(f => f.Outcome == CirrusOutcome.Parked); }
        }

        // Enumerated lazily: the file takes ~105 seconds to parse and serialising it all at
        // once needed a second copy as lines, 2.3 GB - enough to get thrown away by the service
        // supervisor's memory limit every time it ran. The consumer writes to disk as it goes.
        public IEnumerable<CirrusLedgerFile> AllFiles
        {
            get
            {
                foreach (CirrusLedgerFile bucket in mFiles.Values)
                {
                    CirrusLedgerFile f = bucket;
                    while (f != null)
                    {
                        yield return f;
                        f = f.Next;
                    }
                }
            }
        }

        public CirrusLedgerAcquisition MarkEmitted(string key, string patientHash, string eye, string day,
            CirrusLane lane, CirrusUploadCounts counts, long nowTicks, string signatures = null,
            CirrusHandoffIntent intent = null)
        {
            CirrusLedgerAcquisition row = Ensure(key, patientHash, eye, day);
            row.Lane = lane;
            row.OctCount = counts.Oct;
            row.PhotoCount = counts.Photo;
            row.Signatures = signatures ?? string.Empty;
            Set(row, CirrusOutcome.Emitted, string.Empty, nowTicks, retryAt: 0);
            if (intent != null)
            {
                mIntents[key] = intent;
                mDirtyIntents.Add(key);
            }
            return row;
        }

        public CirrusLedgerAcquisition MarkHanded(string key, long nowTicks)
        {
            CirrusLedgerAcquisition row = Ensure(key, null, null, null);
            row.Failures = 0;
            row.HeldSinceTicks = 0;
            Set(row, CirrusOutcome.Handed, string.Empty, nowTicks, retryAt: 0);
            DropIntent(key);
            return row;
        }

        public CirrusLedgerAcquisition MarkAlreadyInCloud(string key, string patientHash, string eye,
            string day, CirrusLane lane, CirrusUploadCounts counts, string reason, long nowTicks,
            string signatures = null)
        {
            CirrusLedgerAcquisition row = Ensure(key, patientHash, eye, day);
            row.Lane = lane;
            row.OctCount = counts.Oct;
            row.PhotoCount = counts.Photo;
            row.Signatures = signatures ?? string.Empty;
            row.HeldSinceTicks = 0;
            Set(row, CirrusOutcome.AlreadyInCloud, reason, nowTicks, retryAt: 0);
            DropIntent(key);
            return row;
        }

        public CirrusLedgerAcquisition MarkSkipped(string key, string patientHash, string eye, string day,
            CirrusLane lane, string reason, long nowTicks)
        {
            return MarkTerminal(key, patientHash, eye, day, lane, CirrusOutcome.Skipped, reason, nowTicks);
        }

        // Deleted from both layers. What the patient's machine rose to; sticky.
        public CirrusLedgerAcquisition MarkGone(string key, string patientHash, string eye, string day,
            CirrusLane lane, long nowTicks)
        {
            return MarkTerminal(key, patientHash, eye, day, lane, CirrusOutcome.Gone,
                "gone from the archive", nowTicks);
        }

        public CirrusLedgerAcquisition MarkParked(string key, string patientHash, string eye, string day,
            CirrusLane lane, string reason, long nowTicks)
        {
            return MarkTerminal(key, patientHash, eye, day, lane,
                CirrusOutcome.Parked, reason, nowTicks);
        }

        // The one way out of a terminal outcome, and it is narrower than it sounds: a session the
        // exam tool left running. The decision is written to the cloud folder at its start, so
        // the stopper's read of the folder finds it done; the images are only added when the
        // session ends. Under a clock skew each is turned away as already in the cloud, and
        // parking the acquisition on that verdict - which it cannot retract - left the studies it
        // was still building claiming only the one image the hand-in could extend: a complete
        // study's OPT deferred for want of eight B-scans that arrived a minute later. Used on
        // observation of the live process alone, which this tool can see but not the archive.
        public CirrusLedgerAcquisition Reopen(string key, string reason, long nowTicks)
        {
            CirrusLedgerAcquisition row;
            if (!mAcquisitions.TryGetValue(key ?? string.Empty, out row))
                return null;
            row.Failures = 0;
            row.HeldSinceTicks = nowTicks;
            Set(row, CirrusOutcome.Held, reason, nowTicks, retryAt: nowTicks);
            DropIntent(key);
            return row;
        }

        // A file no row claims any longer, so its record serves nothing: the settle clock it
        // carried masked every later committed write - the 24-hour figure below counted one
        // that had aged for 6 days. Successful procedures leave aging records of their own;
        // what is left once the cloud holds the OPT is these.
        public bool ForgetFile(string fileKey)
        {
            CirrusLedgerFile row;
            if (!TryGetFile(fileKey, out row))
                return false;
            RemoveFile(row);
            return true;
        }

        public CirrusOutcome Fail(string key, string patientHash, string eye, string day, CirrusLane lane,
            string reason, long nowTicks)
        {
            CirrusLedgerAcquisition row = Ensure(key, patientHash, eye, day);
            row.Lane = lane;
            row.Failures++;
            row.HeldSinceTicks = 0;
            TimeSpan? next = CirrusRetryLadder.Next(row.Failures);
            if (next.HasValue)
                Set(row, CirrusOutcome.Retrying, reason, nowTicks, nowTicks + next.Value.Ticks);
            else
                Set(row, CirrusOutcome.Parked, reason, nowTicks, retryAt: 0);
            DropIntent(key);
            return row.Outcome;
        }

        public CirrusLedgerAcquisition Hold(string key, string patientHash, string eye, string day,
            CirrusLane lane, string reason, long nowTicks, TimeSpan lookAgainAfter)
        {
            CirrusLedgerAcquisition row = Ensure(key, patientHash, eye, day);
            row.Lane = lane;
            if (row.Outcome != CirrusOutcome.Held || row.HeldSinceTicks == 0)
                row.HeldSinceTicks = nowTicks;
            Set(row, CirrusOutcome.Held, reason, nowTicks, nowTicks + lookAgainAfter.Ticks);
            DropIntent(key);
            return row;
        }

        // Forget a mistake entirely so the next pass parses it as if seen for the first time.
        public bool Reset(string key)
        {
            CirrusLedgerAcquisition row;
            if (!mAcquisitions.TryGetValue(key ?? string.Empty, out row))
                return false;
            Unclaim(row);
            mWaiting.Remove(row);
            mCounts[(int)row.Outcome]--;
            mAcquisitions.Remove(key);
            mDirtyAcquisitions.Add(key);
            DropIntent(key);
            foreach (CirrusLedgerFile f in AllFiles.Where(x => string.Equals(x.AcquisitionKey, key, StringComparison.Ordinal)).ToList())
                RemoveFile(f);
            return true;
        }

        public void RecordFile(string fileKey, long size, long writeTicks, CirrusOutcome outcome,
            string reason, string acquisitionKey, long nowTicks, long sopHash = 0)
        {
            if (string.IsNullOrEmpty(fileKey))
                return;
            CirrusLedgerFile row;
            if (!TryGetFile(fileKey, out row))
            {
                row = new CirrusLedgerFile(fileKey);
                CirrusLedgerFile old;
                ulong h = CirrusHash.Name(fileKey);
                if (mFiles.TryGetValue(h, out old)) row.Next = old;
                mFiles[h] = row;
                mFileCount++;
            }
            // Clear .SopHash index entry if it changed.
            CirrusLedgerFile stale;
            if (row.SopHash != 0 && row.SopHash != sopHash
                && mBySop.TryGetValue(row.SopHash, out stale) && stale == row)
                mBySop.Remove(row.SopHash);
            row.Size = size;
            row.WriteTicks = writeTicks;
            row.Outcome = outcome;
            row.Reason = Intern(CirrusJournal.Safe(reason ?? string.Empty));
            row.AcquisitionKey = Intern(acquisitionKey ?? string.Empty);
            row.UpdatedTicks = nowTicks;
            row.SopHash = sopHash;
            if (sopHash != 0)
                mBySop[sopHash] = row;
            mDirtyFiles.Add(fileKey);
        }

        // ---- Same-card coordination across lanes ---------------------------------------
        // One patient's acquisitions, from the machine's whole memory, excluding one.
        // Feeds both halves of same-card coordination: the per-acquisition quota (what has
        // been decided for the sibling, so an image already in the cloud is not counted into
        // the claim) and the niche reservation (what is still being built). Sibling-based -
        // filenames carry no serial or time, so the triple is the machine's own honest handle.
        public CirrusUploadCounts ClaimedBy(string patientHash, string eye, string day, string exceptKey)
        {
            int oct = 0, photo = 0;
            foreach (CirrusLedgerAcquisition row in ClaimsOf(patientHash, eye, day, exceptKey))
            {
                oct += row.OctCount;
                photo += row.PhotoCount;
            }
            return new CirrusUploadCounts(oct, photo);
        }

        public List<string> ClaimedSignatures(string patientHash, string eye, string day, string exceptKey)
        {
            List<string> list = new List<string>();
            foreach (CirrusLedgerAcquisition row in ClaimsOf(patientHash, eye, day, exceptKey))
            {
                if (!string.IsNullOrEmpty(row.Signatures))
                    list.AddRange(row.Signatures.Split(','));
                else
                {
                    // Counts for a row written before signatures existed; never matched, which is safe.
                    for (int n = 0; n < row.OctCount; n++) list.Add("O?");
                    for (int n = 0; n < row.PhotoCount; n++) list.Add("P?");
                }
            }
            return list;
        }

        private IEnumerable<CirrusLedgerAcquisition> ClaimsOf(string patientHash, string eye, string day,
            string exceptKey)
        {
            List<CirrusLedgerAcquisition> set;
            if (!mClaims.TryGetValue(ClaimKey(patientHash, eye, day), out set))
                yield break;
            // A claim is in units of the patient folder it came from - keys without a
            // suffix. A session's own sibling patient folders after the first are whole
            // folders if anything, not pieces: read the session decision as a file range
            // and they become its exact images; an about-the-session word has no individual files,
            // so they are claims in that same unit. Sibling siblings, attributed
            // to their session's parent through the key's suffix.
            bool isParent = exceptKey != null && exceptKey.IndexOf('#') < 0;
            foreach (CirrusLedgerAcquisition c in set)
            {
                if (string.Equals(c.Key, exceptKey, StringComparison.Ordinal)) continue;
                if (isParent && string.Equals(ParentOf(c.Key), exceptKey, StringComparison.Ordinal)) continue;
                yield return c;
            }
        }

        // The parent half of a session member's key - the part before the suffix - or the key
        // itself for an ordinary patient folder.
        internal static string ParentOf(string key)
        {
            int s = key.IndexOf('#');
            return s > 0 ? key.Substring(0, s) : key;
        }

        // ---- Change tracking for incremental persistence -------------------------------

        // Appends a replacement row for each acquisition and fact that changed since the
        // last call. What a reboot loses is the change since the last of these rows only.
        public int DrainChangesTo(CirrusJournal journal)
        {
            int lines = 0;
            foreach (string key in mDirtyAcquisitions)
            {
                CirrusLedgerAcquisition row;
                journal.Add(mAcquisitions.TryGetValue(key, out row) ? Format(row) : "XA\t" + key);
                lines++;
            }
            foreach (string fk in mDirtyFiles)
            {
                CirrusLedgerFile row;
                journal.Add(TryGetFile(fk, out row) ? Format(row) : "XF\t" + fk);
                lines++;
            }
            foreach (string key in mDirtyIntents)
            {
                CirrusHandoffIntent intent;
                journal.Add(mIntents.TryGetValue(key, out intent) ? Format(intent) : "XI\t" + key);
                lines++;
            }
            mDirtyAcquisitions.Clear();
            mDirtyFiles.Clear();
            mDirtyIntents.Clear();
            return lines;
        }

        // Every row, for rewriting the journal from scratch: rare, and only when the journal
        // has grown to be several times its live content. Streamed - this was 316 MB joined
        // as one string at 417,607 records, the file again and half again.
        public IEnumerable<string> AllRecords()
        {
            foreach (CirrusLedgerAcquisition row in mAcquisitions.Values) yield return Format(row);
            foreach (CirrusLedgerFile row in AllFiles) yield return Format(row);
            foreach (CirrusHandoffIntent intent in mIntents.Values) yield return Format(intent);
        }

        // ---- Persistence -------------------------------------------------------------

        public static CirrusLedger Load(CirrusJournal journal, long nowTicks)
        {
            CirrusLedger ledger = new CirrusLedger();
            List<string> records;
            if (journal == null || !journal.TryLoad(out records))
            {
                ledger.LoadProblem = journal == null ? "no store" : journal.LoadProblem;
                if (journal != null)
                    journal.StartNew();
                return ledger;
            }
            int unreadable = journal.DroppedLines;
            foreach (string record in records)
                if (!ledger.Apply(record)) unreadable++;

            // An acquisition left Emitted never finished: held both ways, the card got the
            // benefit of the doubt before the crash, and a defect this service didn't recognise
            // would have killed it on every start. A retry time a week out is what an
            // older format does not know how to wait for, and it would strand the row for the
            // length of that - the rule is that what it decided is not what it asks instead,
            // except that a Held row may wait for the file to settle either way.
            long dueSoon = nowTicks + CirrusSettlePolicy.BusyHoldWindow.Ticks + TimeSpan.FromHours(1).Ticks;
            foreach (CirrusLedgerAcquisition row in ledger.mAcquisitions.Values.ToList())
            {
                if (row.Outcome == CirrusOutcome.Emitted)
                {
                    // An acquisition interrupted mid-emit is given the benefit of the doubt -
                    // held, not failed - and its logged hold time narrowed to what is known of
                    // it, so a file recording when emitting began can age the row out cleanly.
                    ledger.Set(row, CirrusOutcome.Held, "in flight at restart", nowTicks, retryAt: nowTicks);
                    row.HeldSinceTicks = nowTicks;
                }
                else if (row.RetryAtTicks > dueSoon)
                {
                    row.RetryAtTicks = nowTicks;
                    if (row.HeldSinceTicks > nowTicks) row.HeldSinceTicks = nowTicks;
                }
                else if (row.HeldSinceTicks > nowTicks)
                {
                    row.HeldSinceTicks = nowTicks;
                }
            }
            foreach (string key in ledger.mIntents.Keys.ToList())
            {
                CirrusLedgerAcquisition row;
                if (!ledger.mAcquisitions.TryGetValue(key, out row) || row.IsDone)
                    ledger.DropIntent(key);
            }

            ledger.mDirtyAcquisitions.Clear();
            ledger.mDirtyFiles.Clear();
            ledger.mDirtyIntents.Clear();
            ledger.mOwedChanges.Clear();
            ledger.LoadProblem = unreadable > 0 ? unreadable + " unreadable rows dropped" : string.Empty;
            return ledger;
        }

        private static bool IsOwedOutcome(CirrusOutcome outcome)
        {
            return outcome == CirrusOutcome.Retrying || outcome == CirrusOutcome.Parked;
        }

        public int RetryingCount
        {
            get { return CountOf(CirrusOutcome.Retrying); }
        }

        private void TrackOwed(CirrusLedgerAcquisition row, CirrusOutcome outcome, string reason, long nowTicks)
        {
            long since;
            bool alreadyOwed = mOwedSince.TryGetValue(row.Key, out since);
            if (IsOwedOutcome(outcome))
            {
                int ever;
                mOwedFailures.TryGetValue(row.Key, out ever);
                mOwedFailures[row.Key] = Math.Max(ever, row.Failures);
                if (!alreadyOwed)
                {
                    mOwedSince[row.Key] = nowTicks;
                    mOwedChanges.Add(new CirrusOwedChange(row.Key, true, outcome, reason, row.Failures, nowTicks,
                        row.Lane));
                }
                return;
            }
            // No more owed. Handed and gone are arrivals - the patient is on this
            // machine; a skip is a decision, never a failure to be irresponsible about.
            if (alreadyOwed && (outcome == CirrusOutcome.Handed || outcome == CirrusOutcome.AlreadyInCloud
                || outcome == CirrusOutcome.Gone || outcome == CirrusOutcome.Skipped))
            {
                int ever;
                mOwedFailures.TryGetValue(row.Key, out ever);
                mOwedSince.Remove(row.Key);
                mOwedFailures.Remove(row.Key);
                mOwedChanges.Add(new CirrusOwedChange(row.Key, false, outcome, row.Reason, ever, since, row.Lane));
            }
        }

        /// <summary>
        /// The owed changes since last drained, in the order they happened, each carrying
        /// its waiting clock and the most sessions this acquisition has failed.
        /// </summary>
        public IReadOnlyList<CirrusOwedChange> DrainOwedChanges()
        {
            if (mOwedChanges.Count == 0)
                return new CirrusOwedChange[0];
            CirrusOwedChange[] changes = mOwedChanges.ToArray();
            mOwedChanges.Clear();
            return changes;
        }

        private void Set(CirrusLedgerAcquisition row, CirrusOutcome outcome, string reason, long nowTicks,
            long retryAt)
        {
            TrackOwed(row, outcome, reason, nowTicks);
            Unclaim(row);
            mCounts[(int)row.Outcome]--;
            row.Outcome = outcome;
            mCounts[(int)outcome]++;
            row.Reason = Intern(CirrusJournal.Safe(reason ?? string.Empty));
            row.UpdatedTicks = nowTicks;
            row.RetryAtTicks = retryAt;
            if (outcome == CirrusOutcome.Retrying || outcome == CirrusOutcome.Held || outcome == CirrusOutcome.Emitted)
                mWaiting.Add(row);
            else
                mWaiting.Remove(row);
            if (row.Claims)
            {
                string ck = ClaimKey(row.PatientHash, row.Eye, row.Day);
                List<CirrusLedgerAcquisition> list;
                if (!mClaims.TryGetValue(ck, out list))
                {
                    list = new List<CirrusLedgerAcquisition>(1);
                    mClaims[ck] = list;
                }
                list.Add(row);
            }
            mDirtyAcquisitions.Add(row.Key);
        }

        private void Unclaim(CirrusLedgerAcquisition row)
        {
            List<CirrusLedgerAcquisition> set;
            if (mClaims.TryGetValue(ClaimKey(row.PatientHash, row.Eye, row.Day), out set)
                && set.Remove(row) && set.Count == 0)
                mClaims.Remove(ClaimKey(row.PatientHash, row.Eye, row.Day));
        }

        private string Intern(string s)
        {
            if (string.IsNullOrEmpty(s))
                return string.Empty;
            string stored;
            if (mIntern.TryGetValue(s, out stored))
                return stored;
            mIntern[s] = s;
            return s;
        }

        private static string ClaimKey(string patientHash, string eye, string day)
        {
            return (patientHash ?? string.Empty) + "|" + (eye ?? string.Empty) + "|" + (day ?? string.Empty);
        }

        private bool Apply(string record)
        {
            string[] f = record.Split('\t');
            if (f.Length == 2 && f[0] == "XA")
            {
                CirrusLedgerAcquisition row;
                if (mAcquisitions.TryGetValue(f[1], out row))
                {
                    Unclaim(row);
                    mWaiting.Remove(row);
                    mCounts[(int)row.Outcome]--;
                    mAcquisitions.Remove(f[1]);
                }
                return true;
            }
            if (f.Length == 2 && f[0] == "XF")
            {
                CirrusLedgerFile row;
                if (TryGetFile(f[1], out row))
                    RemoveFile(row);
                return true;
            }
            if (f.Length == 2 && f[0] == "XI")
            {
                mIntents.Remove(f[1]);
                return true;
            }
            if (f.Length == 15 && f[0] == "A")
            {
                int lane, outcome, failures, oct, photo;
                long updated, retryAt, held;
                if (f[1].Length == 0
                    || !CirrusJournal.TryI(f[5], out lane) || !CirrusJournal.TryI(f[6], out outcome)
                    || outcome < 0 || outcome > 8
                    || !CirrusJournal.TryI(f[8], out failures) || !CirrusJournal.TryL(f[9], out retryAt)
                    || !CirrusJournal.TryL(f[10], out held) || !CirrusJournal.TryL(f[11], out updated)
                    || !CirrusJournal.TryI(f[12], out oct) || !CirrusJournal.TryI(f[13], out photo))
                    return false;
                CirrusLedgerAcquisition row = Ensure(f[1], Intern(f[2]), Intern(f[3]), Intern(f[4]));
                row.PatientHash = Intern(f[2]); row.Eye = Intern(f[3]); row.Day = Intern(f[4]);
                row.Lane = (CirrusLane)lane;
                row.Failures = failures;
                row.HeldSinceTicks = held;
                row.OctCount = oct;
                row.PhotoCount = photo;
                row.Signatures = Intern(f[14]);
                Set(row, (CirrusOutcome)outcome, f[7], updated, retryAt);
                return true;
            }
            if (f.Length == 9 && f[0] == "F")
            {
                long size, writeTicks, updated, sopHash;
                int outcome;
                if (f[1].Length == 0
                    || !CirrusJournal.TryL(f[2], out size) || !CirrusJournal.TryL(f[3], out writeTicks)
                    || !CirrusJournal.TryI(f[4], out outcome) || outcome < 0 || outcome > 8
                    || !CirrusJournal.TryL(f[7], out updated) || !CirrusJournal.TryL(f[8], out sopHash))
                    return false;
                RecordFile(f[1], size, writeTicks, (CirrusOutcome)outcome, f[5], f[6], updated, sopHash);
                mDirtyFiles.Remove(f[1]);
                return true;
            }
            if (f.Length == 6 && f[0] == "I")
            {
                int lane;
                long emitted;
                if (f[1].Length == 0 || !CirrusJournal.TryI(f[3], out lane) || !CirrusJournal.TryL(f[4], out emitted))
                    return false;
                List<CirrusIntentFile> files = new List<CirrusIntentFile>();
                foreach (string part in f[5].Split(new[] { EntrySep }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] g = part.Split(FieldSep);
                    int role;
                    long size, writeTicks, sopHash;
                    if (g.Length != 6 || !CirrusJournal.TryI(g[0], out role) || role < 0
                        || role > 3 || g[1].Length == 0
                        || !CirrusJournal.TryL(g[2], out size) || !CirrusJournal.TryL(g[3], out writeTicks)
                        || !CirrusJournal.TryL(g[4], out sopHash))
                        return false;
                    files.Add(new CirrusIntentFile(g[1], size, writeTicks, (CirrusIntentRole)role, sopHash, g[5]));
                }
                mIntents[f[1]] = new CirrusHandoffIntent
                {
                    Key = f[1],
                    AcquisitionKey = f[2],
                    Lane = (CirrusLane)lane,
                    EmittedTicks = emitted,
                    Files = files
                };
                return true;
            }
            return false;
        }

        private static string Format(CirrusLedgerAcquisition row)
        {
            StringBuilder b = new StringBuilder(180);
            b.Append('A').Append('\t');
            b.Append(row.Key).Append('\t');
            b.Append(row.PatientHash).Append('\t');
            b.Append(row.Eye).Append('\t');
            b.Append(row.Day).Append('\t');
            b.Append(((int)row.Lane).ToString(CultureInfo.InvariantCulture)).Append('\t');
            b.Append(((int)row.Outcome).ToString(CultureInfo.InvariantCulture)).Append('\t');
            b.Append(CirrusJournal.Safe(row.Reason)).Append('\t');
            b.Append(row.Failures.ToString(CultureInfo.InvariantCulture)).Append('\t');
            b.Append(CirrusJournal.L(row.RetryAtTicks)).Append('\t');
            b.Append(CirrusJournal.L(row.HeldSinceTicks)).Append('\t');
            b.Append(CirrusJournal.L(row.UpdatedTicks)).Append('\t');
            b.Append(row.OctCount.ToString(CultureInfo.InvariantCulture)).Append('\t');
            b.Append(row.PhotoCount.ToString(CultureInfo.InvariantCulture)).Append('\t');
            b.Append(CirrusJournal.Safe(row.Signatures));
            return b.ToString();
        }

        private static string Format(CirrusLedgerFile f)
        {
            return "F\t"
                + f.Key + "\t"
                + CirrusJournal.L(f.Size) + "\t"
                + CirrusJournal.L(f.WriteTicks) + "\t"
                + ((int)f.Outcome).ToString(CultureInfo.InvariantCulture) + "\t"
                + CirrusJournal.Safe(f.Reason) + "\t"
                + f.AcquisitionKey + "\t"
                + CirrusJournal.L(f.UpdatedTicks) + "\t"
                + CirrusJournal.L(f.SopHash);
        }

        private static string Format(CirrusHandoffIntent intent)
        {
            StringBuilder b = new StringBuilder(64 + intent.Files.Count * 80);
            b.Append('I').Append('\t');
            b.Append(intent.Key).Append('\t');
            b.Append(intent.AcquisitionKey).Append('\t');
            b.Append(((int)intent.Lane).ToString(CultureInfo.InvariantCulture)).Append('\t');
            b.Append(CirrusJournal.L(intent.EmittedTicks)).Append('\t');
            for (int i = 0; i < intent.Files.Count; i++)
            {
                CirrusIntentFile file = intent.Files[i];
                if (i > 0) b.Append(EntrySep);
                b.Append(((int)file.Role).ToString(CultureInfo.InvariantCulture)).Append(FieldSep);
                b.Append(Clean(file.Key)).Append(FieldSep);
                b.Append(CirrusJournal.L(file.Size)).Append(FieldSep);
                b.Append(CirrusJournal.L(file.WriteTicks)).Append(FieldSep);
                b.Append(CirrusJournal.L(file.SopHash)).Append(FieldSep);
                b.Append(Clean(file.Reason));
            }
            return b.ToString();
        }

        private static string Clean(string value)
        {
            return CirrusJournal.Safe(value).Replace(FieldSep, ' ').Replace(EntrySep, ' ');
        }

        private CirrusLedgerAcquisition MarkTerminal(string key, string patientHash, string eye, string day,
            CirrusLane lane, CirrusOutcome outcome, string reason, long nowTicks)
        {
            CirrusLedgerAcquisition row = Ensure(key, patientHash, eye, day);
            row.Lane = lane;
            // A terminal decision is terminal: the cached sibling signatures fed the sibling
            // OCT-matching filter while this row was unsettled, and
            // the image names belong to a moment. Restating one (gone, refused)
            // must not leave the stale names behind as if still held.
            row.OctCount = 0;
            row.PhotoCount = 0;
            row.Signatures = string.Empty;
            row.HeldSinceTicks = 0;
            Set(row, outcome, reason, nowTicks, retryAt: 0);
            DropIntent(key);
            return row;
        }

        private void DropIntent(string key)
        {
            if (key != null && mIntents.Remove(key))
                mDirtyIntents.Add(key);
        }

        private void RemoveFile(CirrusLedgerFile f)
        {
            string fileKey = f.Key;
            ulong h = CirrusHash.Name(fileKey);
            CirrusLedgerFile head;
            if (mFiles.TryGetValue(h, out head))
            {
                if (ReferenceEquals(head, f))
                {
                    if (f.Next == null) mFiles.Remove(h); else mFiles[h] = f.Next;
                }
                else
                {
                    for (CirrusLedgerFile p = head; p != null; p = p.Next)
                        if (ReferenceEquals(p.Next, f)) { p.Next = f.Next; break; }
                }
                mFileCount--;
            }
            CirrusLedgerFile stale;
            if (f.SopHash != 0 && mBySop.TryGetValue(f.SopHash, out stale) && ReferenceEquals(stale, f))
                mBySop.Remove(f.SopHash);
            mDirtyFiles.Add(fileKey);
        }

        private CirrusLedgerAcquisition Ensure(string key, string patientHash, string eye, string day)
        {
            CirrusLedgerAcquisition row;
            if (!mAcquisitions.TryGetValue(key, out row))
            {
                row = new CirrusLedgerAcquisition(key);
                mAcquisitions[key] = row;
                // A new row starts at the outcome's default value (0)
                mCounts[0]++;
            }
            if (!string.IsNullOrEmpty(patientHash) || !string.IsNullOrEmpty(day))
            {
                Unclaim(row);
                row.PatientHash = Intern(patientHash ?? string.Empty);
                row.Eye = Intern(eye ?? string.Empty);
                row.Day = Intern(day ?? string.Empty);
            }
            return row;
        }
    }
}
