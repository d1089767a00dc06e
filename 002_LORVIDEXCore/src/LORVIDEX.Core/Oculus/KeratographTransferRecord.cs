using System;
using System.Collections.Generic;
using System.Linq;
using LORVIDEX.Core.Oculus;
using LORVIDEX.Core.OptosLocal;
using LORVIDEX.Core.Transfers;

namespace LORVIDEX.Core.Oculus
{
    /// <summary>
    /// Turns a keratograph plan plus the app-readable ledger into the neutral
    /// HistoryTransferRecord every surface renders. Skipped reasons are
    /// stable machine codes.
    /// </summary>
    public static class KeratographTransferRecord
    {
        /// <summary>
        /// The lane name, so an exam-level record renders as exams.
        /// </summary>
        public const string Lane = "exam";

        public static HistoryTransferRecord Build(KeratographTransferPlan plan, OptosLocalSeenLedger ledger, Func<string, string> heldReason, int notListable)
        {
            return Build(plan, ledger, heldReason, notListable, null);
        }

        /// <summary>
        /// As Build, with the byte figures measured: the export's exam sizes
        /// are summed exam by exam, and the figure degrades to unmeasured
        /// (-1) the moment any sent exam lacks a size.
        /// </summary>
        public static HistoryTransferRecord Build(KeratographTransferPlan plan, OptosLocalSeenLedger ledger, Func<string, string> heldReason, int notListable, KeratographExamSizes examSizes)
        {
            if (plan == null) throw new ArgumentNullException("plan");
            HistoryTransferRecord record = new HistoryTransferRecord("Keratograph", Lane)
            {
                SourceRows = plan.Exams + Math.Max(0, notListable),
                NotListable = Math.Max(0, notListable),
            };
            Dictionary<string, long> uploadedBytes = examSizes == null ? null : PictureBytesByExam(ledger);
            long measuredInUnified = 0;
            long measuredFilesOfSent = 0;
            bool measurable = true;
            int measuredRows = 0;
            foreach (KeratographExamEvaluation eval in plan.Evaluated)
            {
                if (!eval.InScope) continue;
                record.Listed++;
                switch (eval.Decision)
                {
                    case KeratographPlanDecision.AlreadySent:
                        // An exam the ledger records as handled without a send
                        // was already there; every other sent exam came.
                        bool sent = !IsHandledWithoutSend(ledger, eval.Key);
                        if (sent) record.Came++; else record.AlreadyThere++;
                        if (uploadedBytes == null) break;
                        bool exportWrote = KeratographLedger.IsExamDone(ledger, eval.Key);
                        long unified;
                        if (exportWrote && examSizes.TryGet(eval.Key, out unified)) measuredInUnified += unified; else measurable = false;
                        long pixels;
                        if (uploadedBytes.TryGetValue(eval.Key, out pixels)) measuredFilesOfSent += pixels;
                        if (sent && exportWrote) ++measuredRows;
                        break;
                    case KeratographPlanDecision.NotAPicture:
                        AddSkip(record, "notAnImage");
                        break;
                    case KeratographPlanDecision.Held:
                        AddSkip(record, eval.ParkReason == KeratographParkReason.NoExamFile
                            ? "notListable"
                            : "noPatientIdentity");
                        break;
                    case KeratographPlanDecision.OutsideWindow:
                        // Genuinely outside the backfill window.
                        record.Listed--;
                        break;
                    default:
                    {
                        // Held memory supplies the reason this read could not.
                        string remembered = heldReason == null ? null : heldReason(eval.Key);
                        if (remembered == null) record.Pending++;
                        else AddSkip(record, remembered);
                        break;
                    }
                }
            }
            if (uploadedBytes != null)
            {
                record.InUnifiedBytes = measurable ? measuredInUnified : -1L;
                // Nothing measured while exams came: unmeasured, not zero.
                record.UploadedBytes = measuredFilesOfSent == 0
                    && record.Came > 0
                    && measuredRows == 0
                    ? -1L : measuredFilesOfSent;
                record.UploadedBytesRows = measuredRows;
            }
            return record;
        }

        /// <summary>
        /// Picture-file bytes per exam, summed from the ledger's
        /// keratograph-pic rows.
        /// </summary>
        private static Dictionary<string, long> PictureBytesByExam(OptosLocalSeenLedger ledger)
        {
            Dictionary<string, long> bytes = new Dictionary<string, long>(StringComparer.Ordinal);
            if (ledger == null) return bytes;
            foreach (OptosLocalSeenLedgerRow row in ledger.Rows)
            {
                string fileName = row.FileName;
                if (!fileName.StartsWith("keratograph-pic|", StringComparison.Ordinal)) continue;
                int close = fileName.LastIndexOf('|');
                if (close <= "keratograph-pic|".Length) continue;
                string key = "keratograph|" + fileName.Substring("keratograph-pic|".Length, close - "keratograph-pic|".Length);
                long sum;
                bytes.TryGetValue(key, out sum);
                bytes[key] = sum + Math.Max(0, row.SizeBytes);
            }
            return bytes;
        }

        /// <summary>
        /// The stable skip reason for an exam note kind — null for kinds that
        /// need no skip row, so the caller decides whether to write one.
        /// </summary>
        public static string ReasonFor(KeratographExamNoteKind kind)
        {
            switch (kind)
            {
                // A recording whose picture files were not found.
                case KeratographExamNoteKind.Missing:
                    return "fileMissing";
                // A picture that cannot be decoded is a damaged file, not one
                // the station lacks support for.
                case KeratographExamNoteKind.Damaged:
                case KeratographExamNoteKind.NotRecognized:
                    return "decodeFailed";
                case KeratographExamNoteKind.TooLarge:
                    return "notSupported";
                default:
                    return null;
            }
        }

        /// <summary>
        /// True when every in-scope exam has a decided answer: no pending
        /// exam unless held memory supplies a reason for it.
        /// </summary>
        public static bool IsSettled(KeratographTransferPlan plan, Func<string, string> heldReason)
        {
            if (plan == null) return false;
            bool anyInScope = false;
            foreach (KeratographExamEvaluation eval in plan.Evaluated)
            {
                if (!eval.InScope) continue;
                anyInScope = true;
                if (eval.Decision == KeratographPlanDecision.PendingToday
                    || eval.Decision == KeratographPlanDecision.PendingHistory)
                {
                    if (heldReason == null || heldReason(eval.Key) == null) return false;
                }
            }
            // A pass with nothing in scope showed nothing and proved nothing.
            return anyInScope;
        }

        /// <summary>
        /// The earliest ingest time the ledger records for any in-scope exam,
        /// or 0 when nothing is known.
        /// </summary>
        public static long EarliestLedgerUtcTicks(KeratographTransferPlan plan, OptosLocalSeenLedger ledger)
        {
            long earliest = 0;
            if (plan == null || ledger == null) return earliest;
            foreach (KeratographExamEvaluation eval in plan.Evaluated)
            {
                OptosLocalSeenLedgerRow row;
                if (!eval.InScope || !ledger.TryGet(eval.Key, out row) || row.IngestedUtcTicks <= 0) continue;
                if (earliest == 0 || row.IngestedUtcTicks < earliest) earliest = row.IngestedUtcTicks;
            }
            return earliest;
        }

        /// <summary>
        /// Missing picture files are counted apart from the other skip reasons.
        /// </summary>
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
            return ledger != null && ledger.TryGet(key, out row) && KeratographLedger.IsHandledWithoutSend(row.SizeBytes);
        }
    }
}
