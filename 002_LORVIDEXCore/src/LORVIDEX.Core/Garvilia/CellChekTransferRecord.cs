using System;
using LORVIDEX.Core.OptosLocal;
using LORVIDEX.Core.Transfers;

namespace LORVIDEX.Core.Garvilia
{
    /// <summary>
    /// Renders a CellChek transfer plan into the shared per-transfer record the
    /// export panel reads — the same record shape the host emits for the IA
    /// pictures, filmstrips and the EMR lane. CellChek has no fixed engine
    /// source (the talker's TeleOptos.* grows per capture), so SourceRows is
    /// the plan's own count.
    /// </summary>
    public static class CellChekTransferRecord
    {
        public const string Lane = "photo";

        public static HistoryTransferRecord Build(CellChekTransferPlan plan,
            OptosLocalSeenLedger ledger, Func<string, string> heldReason,
            CellChekSizeNotes notes)
        {
            var record = Build(plan, ledger, heldReason);
            var sizes = CellChekTransferSizes.Count(plan, ledger, notes);
            record.SourceBytes = sizes.SourceBytes;
            record.InUnifiedBytes = sizes.InUnifiedBytes;
            record.UploadedBytes = record.Came == 0 ? 0L // identical-filed: nothing new uploaded
                : sizes.UploadedRows > 0 ? sizes.UploadedBytes : -1L; // unknown when no row carried a size
            record.UploadedBytesRows = sizes.UploadedRows;
            return record;
        }

        /// <param name="heldReason">key → the host's held reason (already in
        /// the shipped vocabulary), or null when the host declined to hold it.</param>
        public static HistoryTransferRecord Build(CellChekTransferPlan plan,
            OptosLocalSeenLedger ledger, Func<string, string> heldReason)
        {
            if (plan == null) throw new ArgumentNullException(nameof(plan));
            var record = new HistoryTransferRecord("CellChek", Lane)
            {
                SourceRows = plan.Pictures,
            };
            foreach (var evaluation in plan.Evaluated)
            {
                // OutsideWindow pictures exist only in the evaluated list (the
                // prover reads it): out of scope, they are not counted at all.
                if (!evaluation.InScope) continue;
                record.Listed++;
                switch (evaluation.Decision)
                {
                    case CellChekPlanDecision.AlreadySent:
                        // Came/AlreadyThere uses the same ledger-backed truth as
                        // execution: a stale UI sentCount cannot create extra
                        // Came, while an identical-filed placeholder row is
                        // classified as already there without its distinct
                        // first-arrival clock.
                        if (IsHandledWithoutSend(ledger, evaluation.Key)) record.AlreadyThere++;
                        else record.Came++;
                        break;
                    case CellChekPlanDecision.Held:
                        AddSkip(record, evaluation.ParkReason == CellChekParkReason.MissingName
                            || evaluation.ParkReason == CellChekParkReason.MissingOrInvalidBirthDate ?
                                "noPatientIdentity" : "notAnImage");
                        break;
                    case CellChekPlanDecision.OutsideWindow:
                        // Pruned before execution: out of the scope, not
                        // pending, not skipped — not in Listed.
                        record.Listed--;
                        break;
                    default:
                        var reasonKey = heldReason == null ? null : heldReason(evaluation.Key);
                        if (reasonKey == null) record.Pending++; else AddSkip(record, reasonKey);
                        break;
                }
            }
            return record;
        }

        /// <summary>The host's skip-reason key for the picture-file failure
        /// kinds (the same vocabulary the EMR lane uses), or null when the
        /// kind has no shipped reason (an eyeless note is a parse failure,
        /// not a transfer failure).</summary>
        public static string ReasonFor(CellChekPictureNoteKind kind)
        {
            switch (kind)
            {
                case CellChekPictureNoteKind.Missing: return "fileMissing";
                case CellChekPictureNoteKind.NotWholeJpeg:
                case CellChekPictureNoteKind.EmptyFile: return "decodeFailed";
                case CellChekPictureNoteKind.TooLarge: return "notSupported";
                case CellChekPictureNoteKind.ForeignFileName: return "identityMismatch";
                default: return null;
            }
        }

        /// <summary>Whether every in-scope picture is settled — sent, or
        /// carrying a host hold — instead of pending/failed. A settled run may
        /// complete the transfer; an unsettled one (a photosUnavailable slot,
        /// a future engine failure) keeps the transfer pending for the next
        /// run — pending-only packages already round-trip through the ledger
        /// so nothing is lost meanwhile.</summary>
        public static bool IsSettled(CellChekTransferPlan plan,
            Func<string, string> heldReason)
        {
            if (plan == null) return false;
            var any = false;
            foreach (var evaluation in plan.Evaluated)
            {
                if (!evaluation.InScope) continue;
                any = true;
                if (evaluation.Decision == CellChekPlanDecision.PendingToday
                    || evaluation.Decision == CellChekPlanDecision.PendingHistory)
                {
                    if (heldReason == null || heldReason(evaluation.Key) == null) return false;
                }
            }
            return any;
        }

        /// <summary>
        /// Oldest ingest timestamp (UTC ticks) across this run's in-scope
        /// ledger rows — the file's FIRST ARRIVAL, not its row write. 0 when
        /// the ledger has no row with a timestamp for any in-scope picture.
        /// </summary>
        public static long EarliestLedgerUtcTicks(CellChekTransferPlan plan,
            OptosLocalSeenLedger ledger)
        {
            long earliest = 0;
            if (plan == null || ledger == null) return earliest;
            foreach (var evaluation in plan.Evaluated)
            {
                OptosLocalSeenLedgerRow row;
                if (!evaluation.InScope || !ledger.TryGet(evaluation.Key, out row)) continue;
                if (row.IngestedUtcTicks <= 0) continue;
                if (earliest == 0 || row.IngestedUtcTicks < earliest) earliest = row.IngestedUtcTicks;
            }
            return earliest;
        }

        private static void AddSkip(HistoryTransferRecord record, string reason)
        {
            if (string.Equals(reason, "fileMissing", StringComparison.Ordinal))
            {
                record.MissingFiles++;
                return;
            }
            record.SetSkipped(reason, record.SkippedFor(reason) + 1);
        }

        private static bool IsHandledWithoutSend(OptosLocalSeenLedger ledger, string key)
        {
            OptosLocalSeenLedgerRow row;
            return ledger != null && ledger.TryGet(key, out row)
                && CellChekLedger.IsHandledWithoutSend(row.SizeBytes);
        }
    }
}
