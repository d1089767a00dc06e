using System.Collections.Generic;

namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>
    /// The import cursor's rules for one index entry: why an entry cannot be imported, and
    /// whether it predates the baseline (the moment the connector started on this store).
    /// </summary>
    public static class HeyexCursorPolicy
    {
        /// <summary>
        /// True when the entry was taken before the baseline: its exam time, or its .sdb
        /// write time when no exam time is known. An entry with neither counts as before.
        /// </summary>
        public static bool IsBaseline(HeyexSeriesIndexEntry entry, long baselineUtcTicks)
        {
            if (entry == null)
            {
                return false;
            }
            long taken = entry.ExamUtcTicks > 0 ? entry.ExamUtcTicks : entry.SdbLastWriteUtcTicks;
            return taken < baselineUtcTicks;
        }

        /// <summary>
        /// The skip-reason token (see <see cref="HeyexBrowse.ReasonText"/>) for an entry that
        /// cannot be imported; empty for a convertible entry.
        /// </summary>
        public static string SkipReasonFor(HeyexSeriesIndexEntry entry)
        {
            if (entry == null || entry.IsConvertible)
            {
                return string.Empty;
            }
            if (entry.Kind == HeyexIndexKind.ImagePoolOther)
            {
                return "notImage";
            }
            if (entry.Kind == HeyexIndexKind.Heyex1 && HeyexDatabase.IsOctaType(entry.TypeId))
            {
                return "octa";
            }
            if (entry.Kind == HeyexIndexKind.Heyex1 && !entry.IsOct)
            {
                return "notOct";
            }
            if (!entry.HasSdb)
            {
                return "noSdb";
            }
            if (entry.Kind == HeyexIndexKind.ImagePoolOp && entry.PairedSid != 0)
            {
                return "pairedIr";
            }
            // A Heyex1 OCT with its .sdb but no B-scans.
            return "notOct";
        }

        /// <summary>
        /// Whether a newly chosen root keeps the earlier baseline moment. It does not: a new root
        /// starts its baseline now, and what that leaves behind is measured by <see cref="CountRepickGap"/>.
        /// </summary>
        public const bool KeepBaselineOnRepick = false;

        /// <summary>The baseline moment for a newly applied root.</summary>
        public static long BaselineForNewRoot(long previousBaselineUtcTicks, long nowUtcTicks)
        {
            return KeepBaselineOnRepick && previousBaselineUtcTicks > 0 ? previousBaselineUtcTicks : nowUtcTicks;
        }

        /// <summary>
        /// Convertible entries taken between the previous and the new baseline that no decision
        /// covers: what moving the baseline made history.
        /// </summary>
        public static int CountRepickGap(HeyexIndex index, HeyexLedger ledger, long previousBaselineUtcTicks, long newBaselineUtcTicks)
        {
            if (index == null || previousBaselineUtcTicks <= 0 || newBaselineUtcTicks <= previousBaselineUtcTicks)
            {
                return 0;
            }
            int gap = 0;
            foreach (HeyexSeriesIndexEntry entry in index.Entries)
            {
                if (entry == null || !entry.IsConvertible) continue;
                HeyexLedgerRow row;
                if (ledger != null && ledger.TryGet(entry.Sid, out row)) continue;
                if (!IsBaseline(entry, previousBaselineUtcTicks) && IsBaseline(entry, newBaselineUtcTicks)) gap++;
            }
            return gap;
        }

        /// <summary>
        /// Owed decisions of indexed series the backfill mode still wants: every one under All,
        /// only those taken since the baseline under NewOnly.
        /// </summary>
        public static int OwedCount(HeyexIndex index, HeyexLedger ledger, HeyexBackfillMode mode, long baselineUtcTicks)
        {
            if (ledger == null) return 0;
            int owed = 0;
            foreach (HeyexLedgerRow row in ledger.Rows)
            {
                if (!HeyexOwedPolicy.IsOwed(row)) continue;
                HeyexSeriesIndexEntry entry;
                if (index != null && index.TryGet(row.Sid, out entry)
                    && mode == HeyexBackfillMode.NewOnly && IsBaseline(entry, baselineUtcTicks))
                {
                    continue;
                }
                owed++;
            }
            return owed;
        }

        /// <summary>Whether a decision may be looked at again before its retry falls due: an owed one.</summary>
        public static bool IsRecheckable(HeyexLedgerRow row)
        {
            return HeyexOwedPolicy.IsOwed(row);
        }

        /// <summary>Whether the series' .sdb is no longer the file the decision was made on.</summary>
        public static bool FileChangedSinceDecision(HeyexLedgerRow row, long sdbSizeBytes, long sdbLastWriteUtcTicks)
        {
            return row != null && row.StampChanged(sdbSizeBytes, sdbLastWriteUtcTicks);
        }

        /// <summary>
        /// Up to <paramref name="max"/> indexed series whose owed decision is not yet due, soonest
        /// due first: the ones worth a cheap look at whether their file changed.
        /// </summary>
        public static IReadOnlyList<HeyexSeriesIndexEntry> RecheckCandidates(HeyexIndex index, HeyexLedger ledger, long nowUtcTicks, int max)
        {
            var rows = new List<HeyexLedgerRow>();
            if (index == null || ledger == null || max <= 0) return new HeyexSeriesIndexEntry[0];
            foreach (HeyexLedgerRow row in ledger.Rows)
            {
                if (IsRecheckable(row) && row.NextRetryUtcTicks > nowUtcTicks) rows.Add(row);
            }
            rows.Sort((a, b) => a.NextRetryUtcTicks.CompareTo(b.NextRetryUtcTicks));
            var result = new List<HeyexSeriesIndexEntry>();
            foreach (HeyexLedgerRow row in rows)
            {
                HeyexSeriesIndexEntry entry;
                if (index.TryGet(row.Sid, out entry) && entry.HasSdb)
                {
                    result.Add(entry);
                    if (result.Count >= max) break;
                }
            }
            return result;
        }

        /// <summary>
        /// What the walk over the index has come to: the convertible series, their decisions,
        /// those still to come (in all and older than the baseline), the IR photos still to come,
        /// and the patients with at least one series in.
        /// </summary>
        public static HeyexWalkProgress WalkProgress(HeyexIndex index, HeyexLedger ledger, long baselineUtcTicks)
        {
            if (index == null) return null;
            int total = 0, converted = 0, skipped = 0, owed = 0, owedHistory = 0, historyLeft = 0, irLeft = 0, irHistoryLeft = 0;
            var patients = new HashSet<int>();
            var patientsIn = new HashSet<int>();
            foreach (HeyexSeriesIndexEntry entry in index.Entries)
            {
                if (entry == null) continue;
                HeyexLedgerRow row = null;
                bool decided = ledger != null && ledger.TryGet(entry.Sid, out row);
                bool history = IsBaseline(entry, baselineUtcTicks);
                if (entry.Kind == HeyexIndexKind.ImagePoolOp && entry.PairedSid == 0)
                {
                    if (!decided || HeyexOwedPolicy.IsOwed(row))
                    {
                        irLeft++;
                        if (history) irHistoryLeft++;
                    }
                    continue;
                }
                if (!entry.IsConvertible) continue;
                total++;
                patients.Add(entry.Pid);
                if (decided && HeyexOwedPolicy.IsOwed(row))
                {
                    owed++;
                    if (history) owedHistory++;
                }
                else if (decided && row.Outcome == HeyexLedgerOutcome.Converted)
                {
                    converted++;
                    patientsIn.Add(entry.Pid);
                    continue;
                }
                else if (decided)
                {
                    skipped++;
                    continue;
                }
                if (history) historyLeft++;
            }
            return new HeyexWalkProgress(total, converted, skipped, owed, historyLeft, irLeft, irHistoryLeft,
                patients.Count, patientsIn.Count, owedHistory);
        }
    }
}
