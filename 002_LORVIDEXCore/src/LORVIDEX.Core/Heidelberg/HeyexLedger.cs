using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>
    /// The TB-ING.3 per-SID ingest ledger carried between sweeps: for every SID the last decided
    /// outcome plus the inputs it was decided from (acquisition.sdb size, last write and content hash),
    /// so a sweep with nothing changed can finish without opening acquisition.sdb (Postulate 11).
    /// LORVIDEX.Core, no Windows dependency: holds plain values; decoding lives elsewhere.
    /// Decision transition notes (TB-ING.8) are queued when a verdict is stored: one when a SID
    /// becomes owed, and one when an owed SID is converted or skipped.
    /// </summary>
    public sealed class HeyexLedger
    {
        /// <summary>
        /// First line of the persisted form (TB-ING.18). Each row carries seven tab-separated
        /// fields, eleven on owed rows.
        /// </summary>
        public const string VersionHeader = "# heyex-ledger v1";

        /// <summary>
        /// The running binary's build stamp, assigned after <see cref="TryDeserialize"/> and before
        /// the first sweep (TB-ING.18). Each owed verdict this ledger decides is tagged with it.
        /// Null on a ledger no binary has claimed; a null stamp tags the empty string.
        /// </summary>
        public string CurrentBuild { get; set; }

        readonly Dictionary<int, HeyexLedgerRow> mRows = new Dictionary<int, HeyexLedgerRow>();

        /// <summary>
        /// The decision transition notes recorded by `Record` since the last drain (TB-ING.8), in
        /// observation order. Kept out of the persisted form: a transition is an event, not state.
        /// </summary>
        readonly List<HeyexOwedTransition> mTransitions = new List<HeyexOwedTransition>();

        /// <summary>Count of rows currently owed a decision (TB-ING.12).</summary>
        public int OwedCount
        {
            get
            {
                int n = 0;
                foreach (HeyexLedgerRow row in mRows.Values)
                    if (HeyexOwedPolicy.IsOwed(row)) n++;
                return n;
            }
        }

        /// <summary>Number of SIDs the ledger has a decision for.</summary>
        public int Count => mRows.Count;

        /// <summary>The per-SID decisions, in no particular order. Iteration only; do not mutate.</summary>
        public IEnumerable<HeyexLedgerRow> Rows => mRows.Values;

        /// <summary>The recorded decision for <paramref name="sid"/>, or false when the SID is unknown.</summary>
        public bool TryGet(int sid, out HeyexLedgerRow row)
        {
            return mRows.TryGetValue(sid, out row);
        }

        /// <summary>How many SIDs currently carry a given outcome (manifest observability, no behaviour).</summary>
        public int CountOf(HeyexLedgerOutcome outcome)
        {
            int n = 0;
            foreach (HeyexLedgerRow row in mRows.Values)
                if (row.Outcome == outcome) n++;
            return n;
        }

        /// <summary>
        /// Record that `sid` was decided at this size/mtime: its outcome, the reason, and the content
        /// hash of the acquisition.sdb bytes (empty when none was hashed). Overwrites any earlier row
        /// for that SID.
        /// Also queues one decision transition note (TB-ING.8): becameOwed the first time the verdict
        /// is owed, restored when an owed verdict is converted, leftWindow when an owed verdict is
        /// skipped; other outcomes queue none.
        /// TB-ING.18: owed rows carry the retry-backoff state. A repeat owed verdict adds one attempt
        /// and keeps the owed-since moment of the existing row; a fresh owed verdict starts at one
        /// attempt and owed since now. Each owed verdict is tagged with `CurrentBuild`.
        /// Rows of other outcomes carry no backoff state.
        /// </summary>
        public HeyexLedgerRow Record(int sid, long sdbSizeBytes, long sdbLastWriteUtcTicks, string sha256,
                                     HeyexLedgerOutcome outcome, string reason, long utcTicks)
        {
            mRows.TryGetValue(sid, out HeyexLedgerRow previous);

            var row = new HeyexLedgerRow
            {
                Sid = sid,
                SdbSizeBytes = sdbSizeBytes,
                SdbLastWriteUtcTicks = sdbLastWriteUtcTicks,
                Sha256 = sha256 ?? string.Empty,
                Outcome = outcome,
                Reason = reason ?? string.Empty,
                UtcTicks = utcTicks
            };
            bool wasOwed = HeyexOwedPolicy.IsOwed(previous);
            if (HeyexOwedPolicy.IsOwed(outcome, row.Reason))
            {
                row.Attempts = wasOwed ? Math.Max(previous.Attempts, 0) + 1 : 1;
                row.OwedSinceUtcTicks = wasOwed
                    ? (previous.OwedSinceUtcTicks > 0 ? previous.OwedSinceUtcTicks : previous.UtcTicks)
                    : utcTicks;
                row.NextRetryUtcTicks = utcTicks + HeyexOwedPolicy.RetryDelay(row.Attempts).Ticks;
                row.DecidedBuild = CurrentBuild ?? string.Empty;
                // Only an owed spell's first decision is noted (TB-ING.8).
                if (!wasOwed)
                    mTransitions.Add(new HeyexOwedTransition(sid, HeyexOwedChange.BecameOwed, row.Reason,
                        row.Attempts, row.OwedSinceUtcTicks, utcTicks));
            }
            else if (wasOwed)
            {
                // Converted: verdict restored. Skipped: the SID left the sets and is no window
                // member any more. Either way it leaves the ledger's owed set here, exactly once
                // (Record is the one place a verdict overwrites an owed verdict).
                if (outcome == HeyexLedgerOutcome.Converted || outcome == HeyexLedgerOutcome.Skipped)
                    mTransitions.Add(new HeyexOwedTransition(
                        sid,
                        outcome == HeyexLedgerOutcome.Converted
                            ? HeyexOwedChange.Saved : HeyexOwedChange.LeftWindow,
                        previous.Reason, Math.Max(previous.Attempts, 1),
                        previous.OwedSinceUtcTicks > 0 ? previous.OwedSinceUtcTicks : previous.UtcTicks,
                        utcTicks));
            }

            mRows[sid] = row;
            return row;
        }

        /// <summary>Drop any decision for <paramref name="sid"/>; returns true when one existed.</summary>
        public bool Remove(int sid)
        {
            return mRows.Remove(sid);
        }

        /// <summary>
        /// TB-ING.12 manual postpone: count one more attempt on an owed row and push its next due
        /// out by the backoff for that attempt count, without changing its reason or its owed-since
        /// moment. Rows that are not owed cannot be postponed.
        /// </summary>
        public bool Postpone(int sid, long utcTicks)
        {
            if (!mRows.TryGetValue(sid, out HeyexLedgerRow row) || !HeyexOwedPolicy.IsOwed(row)) return false;
            row.Attempts = Math.Max(row.Attempts, 0) + 1;
            if (row.OwedSinceUtcTicks <= 0) row.OwedSinceUtcTicks = row.UtcTicks;
            row.NextRetryUtcTicks = utcTicks + HeyexOwedPolicy.RetryDelay(row.Attempts).Ticks;
            return true;
        }

        /// <summary>
        /// TB-ING.13 debug refetch: make an owed row due now, with the same backoff state, without
        /// changing the verdict the last read left. Rows that are not owed cannot be made due;
        /// returns false for them.
        /// </summary>
        public bool MarkDue(int sid, long utcTicks)
        {
            if (!mRows.TryGetValue(sid, out HeyexLedgerRow row) || !HeyexOwedPolicy.IsOwed(row)) return false;
            row.NextRetryUtcTicks = utcTicks;
            return true;
        }

        /// <summary>
        /// The decision transition notes recorded since the last call, oldest first, and cleared
        /// from the ledger, so draining is the hand-off.
        /// </summary>
        public IReadOnlyList<HeyexOwedTransition> DrainOwedTransitions()
        {
            if (mTransitions.Count == 0) return Array.Empty<HeyexOwedTransition>();
            HeyexOwedTransition[] drained = mTransitions.ToArray();
            mTransitions.Clear();
            return drained;
        }

        /// <summary>
        /// Serialize to the tab-separated transport form: the version header line, then one line
        /// per SID in ascending order: seven fields
        /// (sid, sdbSize, sdbLastWriteUtcTicks, sha256, outcome, reason, utcTicks) and, on owed rows
        /// only (TB-ING.12), four more (attempts, owedSinceUtcTicks, nextRetryUtcTicks, and the build
        /// stamp the verdict was decided under, TB-ING.18). Invariant culture; the string fields
        /// are sanitized.
        /// </summary>
        public string Serialize()
        {
            var sb = new StringBuilder(64 + mRows.Count * 96);
            sb.Append(VersionHeader).Append('\n');
            var sids = new List<int>(mRows.Keys);
            sids.Sort();
            foreach (int sid in sids)
            {
                HeyexLedgerRow row = mRows[sid];
                sb.Append(sid.ToString(CultureInfo.InvariantCulture)).Append('\t');
                sb.Append(row.SdbSizeBytes.ToString(CultureInfo.InvariantCulture)).Append('\t');
                sb.Append(row.SdbLastWriteUtcTicks.ToString(CultureInfo.InvariantCulture)).Append('\t');
                sb.Append(row.Sha256 ?? string.Empty).Append('\t');
                sb.Append(OutcomeName(row.Outcome)).Append('\t');
                sb.Append(Safe(row.Reason)).Append('\t');
                sb.Append(row.UtcTicks.ToString(CultureInfo.InvariantCulture));
                if (HeyexOwedPolicy.IsOwed(row))
                {
                    sb.Append('\t');
                    sb.Append(row.Attempts.ToString(CultureInfo.InvariantCulture)).Append('\t');
                    sb.Append(row.OwedSinceUtcTicks.ToString(CultureInfo.InvariantCulture)).Append('\t');
                    sb.Append(row.NextRetryUtcTicks.ToString(CultureInfo.InvariantCulture)).Append('\t');
                    sb.Append(Safe(row.DecidedBuild));
                }
                sb.Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Rebuild from <see cref="Serialize"/> output. Empty or whitespace-only input yields an empty
        /// ledger and returns true (first run, baseline). Malformed rows are skipped; a version-less
        /// or differently-versioned first line fails. Starts from a fresh ledger for the caller to
        /// claim via `CurrentBuild` (TB-ING.18). Restored rows carry no pending decision notes.
        /// </summary>
        public static bool TryDeserialize(string serialized, out HeyexLedger ledger)
        {
            ledger = new HeyexLedger();
            if (string.IsNullOrWhiteSpace(serialized)) return true;

            string[] rawLines = serialized.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            if (!string.Equals(rawLines[0], VersionHeader, StringComparison.Ordinal))
            {
                ledger = null;
                return false;
            }

            for (int k = 1; k < rawLines.Length; k++)
            {
                string line = rawLines[k];
                if (line.Length == 0) continue;
                string[] fields = line.Split('\t');
                if (fields.Length != 7 && fields.Length != 11) continue;

                if (!int.TryParse(fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int sid)) continue;
                if (!long.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out long size)) continue;
                if (!long.TryParse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out long mtime)) continue;
                if (!long.TryParse(fields[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out long utcTicks)) continue;
                if (!TryParseOutcome(fields[4], out HeyexLedgerOutcome outcome)) continue;

                HeyexLedgerRow restored = ledger.Record(sid, size, mtime, fields[3], outcome, fields[5], utcTicks);
                if (fields.Length == 11
                    && int.TryParse(fields[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out int attempts)
                    && long.TryParse(fields[8], NumberStyles.Integer, CultureInfo.InvariantCulture, out long owedSince)
                    && long.TryParse(fields[9], NumberStyles.Integer, CultureInfo.InvariantCulture, out long nextRetry))
                {
                    // Restore the persisted backoff state and build stamp.
                    restored.Attempts = attempts;
                    restored.OwedSinceUtcTicks = owedSince;
                    restored.NextRetryUtcTicks = nextRetry;
                    restored.DecidedBuild = fields[10];
                }
                else if (HeyexOwedPolicy.IsOwed(restored))
                {
                    // An owed verdict without backoff state: no attempts yet, owed since its
                    // decision, due now, no build stamp.
                    restored.Attempts = 0;
                    restored.OwedSinceUtcTicks = utcTicks;
                    restored.NextRetryUtcTicks = 0;
                    restored.DecidedBuild = string.Empty;
                }
            }
            // Restored decisions are prior-boot state, not transitions observed at an emit site.
            ledger.mTransitions.Clear();
            return true;
        }

        /// <summary>Name of an outcome for the serialized form, and for log wording.</summary>
        public static string OutcomeName(HeyexLedgerOutcome outcome)
        {
            switch (outcome)
            {
                case HeyexLedgerOutcome.Baseline: return "baseline";
                case HeyexLedgerOutcome.Converted: return "converted";
                case HeyexLedgerOutcome.Skipped: return "skipped";
                case HeyexLedgerOutcome.Failed: return "failed";
                default: return "unknown";
            }
        }

        static bool TryParseOutcome(string text, out HeyexLedgerOutcome outcome)
        {
            switch (text)
            {
                case "baseline": outcome = HeyexLedgerOutcome.Baseline; return true;
                case "converted": outcome = HeyexLedgerOutcome.Converted; return true;
                case "skipped": outcome = HeyexLedgerOutcome.Skipped; return true;
                case "failed": outcome = HeyexLedgerOutcome.Failed; return true;
                default: outcome = HeyexLedgerOutcome.Baseline; return false;
            }
        }

        /// <summary>Replace a tab, carriage return or line feed with a space so a string field
        /// cannot break the tab-separated, newline-framed transport.</summary>
        static string Safe(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            var sb = new StringBuilder(value.Length);
            foreach (char c in value)
                sb.Append(c == '\t' || c == '\r' || c == '\n' ? ' ' : c);
            return sb.ToString();
        }
    }
}
