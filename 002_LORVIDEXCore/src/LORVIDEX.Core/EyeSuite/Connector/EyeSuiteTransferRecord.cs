using System;
using System.Collections.Generic;
using LORVIDEX.Core.EyeSuite.Imaging;
using LORVIDEX.Core.Transfers;

namespace LORVIDEX.Core.EyeSuite.Connector
{
    /// <summary>
    /// Turns EyeSuite's printout plan and photo plan into the neutral HistoryTransferRecord every surface
    /// renders (as KeratographTransferRecord does for Keratograph). Skipped reasons are stable machine codes.
    /// </summary>
    public static class EyeSuiteTransferRecord
    {
        public const string ExamLane = "exam";
        public const string PhotoLane = "photo";

        /// <summary>The skip reason of a printout the connector itself holds back, or null when it is only waiting.</summary>
        public static string ReasonForHostHold(bool unsupported, EyeSuiteOwnHoldReason ownHold)
        {
            if (unsupported) return "notSupported";
            switch (ownHold)
            {
                case EyeSuiteOwnHoldReason.FolderUnavailable:
                    return "fileMissing";
                case EyeSuiteOwnHoldReason.ManifestMissing:
                case EyeSuiteOwnHoldReason.ManifestUnreadable:
                case EyeSuiteOwnHoldReason.ManifestDisagrees:
                    return "notListable";
                case EyeSuiteOwnHoldReason.ReadFailed:
                    return "decodeFailed";
                default:
                    return null;
            }
        }

        public static HistoryTransferRecord BuildExams(EyeSuiteTransferPlan plan, Func<string, string> heldReason)
        {
            return BuildExams(plan, heldReason, null);
        }

        /// <summary>The printout lane: every in-scope printout the plan decided, counted by its decision.</summary>
        public static HistoryTransferRecord BuildExams(EyeSuiteTransferPlan plan, Func<string, string> heldReason, EyeSuiteSizeNotes sizes)
        {
            if (plan == null) throw new ArgumentNullException("plan");
            var record = new HistoryTransferRecord("EyeSuite", ExamLane) { SourceRows = plan.Evaluated.Count };
            long found = 0, uploaded = 0;
            int uploadedRows = 0;
            bool measurable = sizes != null;
            foreach (EyeSuiteEvaluatedUnit unit in plan.Evaluated)
            {
                if (unit == null || !unit.InScope) continue;
                string key = unit.Unit == null ? null : unit.Unit.Key;
                record.Listed++;
                switch (unit.Decision)
                {
                    case EyeSuitePlanDecision.AlreadySent:
                        bool sent = unit.Ledger == null || !unit.Ledger.HandledWithoutSend;
                        if (sent) record.Came++; else record.AlreadyThere++;
                        if (sizes == null || key == null) break;
                        long bytes;
                        if (sizes.TryGetFound(key, out bytes)) found += bytes; else measurable = false;
                        if (sent && sizes.TryGetUploaded(key, out bytes)) { uploaded += bytes; uploadedRows++; }
                        break;
                    case EyeSuitePlanDecision.OutsideWindow:
                        record.Listed--;
                        break;
                    case EyeSuitePlanDecision.Held:
                        AddSkip(record, (heldReason == null || key == null ? null : heldReason(key)) ?? "noPatientIdentity");
                        break;
                    default:
                    {
                        string remembered = heldReason == null || key == null ? null : heldReason(key);
                        if (remembered == null) record.Pending++;
                        else AddSkip(record, remembered);
                        break;
                    }
                }
            }
            if (sizes != null)
            {
                record.InUnifiedBytes = measurable ? found : -1L;
                record.UploadedBytes = uploadedRows == 0 && record.Came > 0 ? -1L : uploaded;
                record.UploadedBytesRows = uploadedRows;
            }
            return record;
        }

        /// <summary>True when every in-scope printout has a decided answer (a pending one only with a held reason).</summary>
        public static bool ExamsSettled(EyeSuiteTransferPlan plan, Func<string, string> heldReason)
        {
            if (plan == null) return false;
            bool anyInScope = false;
            foreach (EyeSuiteEvaluatedUnit unit in plan.Evaluated)
            {
                if (unit == null || !unit.InScope) continue;
                anyInScope = true;
                if (IsWaiting(unit.Decision) && (heldReason == null || unit.Unit == null || heldReason(unit.Unit.Key) == null))
                    return false;
            }
            return anyInScope;
        }

        /// <summary>The earliest ingest time the ledger records for an in-scope printout; 0 when none is known.</summary>
        public static long EarliestExamLedgerUtcTicks(EyeSuiteTransferPlan plan)
        {
            long earliest = 0;
            if (plan == null) return earliest;
            foreach (EyeSuiteEvaluatedUnit unit in plan.Evaluated)
                if (unit != null && unit.InScope && unit.Ledger != null)
                    earliest = Earlier(earliest, unit.Ledger.IngestedUtcTicks);
            return earliest;
        }

        public static HistoryTransferRecord BuildPhotos(EyeSuiteImagePlan plan)
        {
            return BuildPhotos(plan, null, null);
        }

        /// <summary>The photo lane: every in-scope photo the plan decided, counted by its decision.</summary>
        public static HistoryTransferRecord BuildPhotos(EyeSuiteImagePlan plan, IReadOnlyDictionary<string, EyeSuiteLedgerFact> ledgerFacts,
            EyeSuiteSizeNotes sizes)
        {
            if (plan == null) throw new ArgumentNullException("plan");
            var record = new HistoryTransferRecord("EyeSuite", PhotoLane) { SourceRows = plan.Evaluated.Count };
            long found = 0, uploaded = 0;
            int uploadedRows = 0;
            bool measurable = sizes != null || ledgerFacts != null;
            foreach (EyeSuiteImageEvaluation photo in plan.Evaluated)
            {
                if (photo == null || !photo.InScope) continue;
                record.Listed++;
                switch (photo.Decision)
                {
                    case EyeSuiteImageDecision.AlreadySent:
                        EyeSuiteLedgerFact fact = photo.Ledger;
                        if (fact == null && ledgerFacts != null && photo.SentKey != null) ledgerFacts.TryGetValue(photo.SentKey, out fact);
                        bool sent = fact == null || !fact.HandledWithoutSend;
                        if (sent) record.Came++; else record.AlreadyThere++;
                        if (!measurable) break;
                        long bytes;
                        if (fact != null && fact.RecordBytes > 0) found += fact.RecordBytes;
                        else if (sizes != null && photo.Key != null && sizes.TryGetFound(photo.Key, out bytes)) found += bytes;
                        else measurable = false;
                        if (sent && sizes != null && photo.Key != null && sizes.TryGetUploaded(photo.Key, out bytes)) { uploaded += bytes; uploadedRows++; }
                        break;
                    case EyeSuiteImageDecision.OutsideWindow:
                        record.Listed--;
                        break;
                    case EyeSuiteImageDecision.Held:
                        if (photo.FileProblem != EyeSuiteImageFileProblem.None) record.MissingFiles++;
                        else AddSkip(record, "noPatientIdentity");
                        break;
                    default:
                        record.Pending++;
                        break;
                }
            }
            if (sizes != null || ledgerFacts != null)
            {
                record.InUnifiedBytes = measurable ? found : -1L;
                record.UploadedBytes = uploadedRows == 0 && record.Came > 0 ? -1L : uploaded;
                record.UploadedBytesRows = uploadedRows;
            }
            return record;
        }

        /// <summary>True when no in-scope photo is still waiting.</summary>
        public static bool PhotosSettled(EyeSuiteImagePlan plan)
        {
            if (plan == null) return false;
            bool anyInScope = false;
            foreach (EyeSuiteImageEvaluation photo in plan.Evaluated)
            {
                if (photo == null || !photo.InScope) continue;
                anyInScope = true;
                if (photo.Decision != EyeSuiteImageDecision.AlreadySent && photo.Decision != EyeSuiteImageDecision.Held
                    && photo.Decision != EyeSuiteImageDecision.OutsideWindow)
                    return false;
            }
            return anyInScope;
        }

        /// <summary>The earliest ingest time the ledger records for an in-scope photo; 0 when none is known.</summary>
        public static long EarliestPhotoLedgerUtcTicks(EyeSuiteImagePlan plan)
        {
            long earliest = 0;
            if (plan == null) return earliest;
            foreach (EyeSuiteImageEvaluation photo in plan.Evaluated)
                if (photo != null && photo.InScope && photo.Ledger != null)
                    earliest = Earlier(earliest, photo.Ledger.IngestedUtcTicks);
            return earliest;
        }

        private static bool IsWaiting(EyeSuitePlanDecision decision)
        {
            return decision == EyeSuitePlanDecision.PendingToday || decision == EyeSuitePlanDecision.PendingHistory
                || decision == EyeSuitePlanDecision.WaitingForFellowEye || decision == EyeSuitePlanDecision.HistoryPaused
                || decision == EyeSuitePlanDecision.WaitingForVisitPrintouts;
        }

        private static long Earlier(long earliest, long ticks)
        {
            if (ticks <= 0) return earliest;
            return earliest == 0 || ticks < earliest ? ticks : earliest;
        }

        /// <summary>Missing files are counted apart from the other skip reasons.</summary>
        private static void AddSkip(HistoryTransferRecord record, string reason)
        {
            if (string.Equals(reason, "fileMissing", StringComparison.Ordinal))
            {
                record.MissingFiles++;
                return;
            }
            record.SetSkipped(reason, record.SkippedFor(reason) + 1);
        }
    }
}
