using System;
using System.Collections.Generic;
using System.Linq;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.OptosLocal;

namespace LORVIDEX.Core.Oculus
{
    /// <summary>
    /// The one place that decides which keratograph exams to ship. Pure:
    /// exams in, decisions out, no fixture I/O, no clock reads.
    ///
    /// Two concepts every caller must keep apart: ENQUEUE (this plan decides
    /// it — an exam that is neither classified, nor already sent, is Pending or
    /// HeldBack and must still be station work) and ADOPTION (an exam the
    /// app-readable ledger already records sent is never re-enqueued,
    /// re-encoded, or resent). Configuration arrives already computed, and
    /// history ranges arrive as immutable local values — never a live
    /// property the scan is reading.
    /// </summary>
    public static class KeratographTransferPlanner
    {
        /// <summary>
        /// The whole classification. <paramref name="exams"/> is the station
        /// export as read, possibly with rows no patient could be resolved
        /// for. Only keratographs are considered, and an exam appearing twice
        /// is planned once.
        ///
        /// <paramref name="alreadySent"/> and <paramref name="notAPicture"/>
        /// are the ledger's opinions, passed as predicates so nothing here can
        /// reach for a fixture.
        ///
        /// <paramref name="catchUpSinceLocal"/> reaches back of its own
        /// accord, beyond the configured window, to exams waiting since
        /// before a deep pause.
        /// </summary>
        public static KeratographTransferPlan Plan(
            IEnumerable<KeratographExam> exams,
            Func<string, bool> alreadySent,
            Func<string, bool> notAPicture,
            DateTime nowLocal,
            OptosLocalBackfillWindow historyWindow,
            bool newestFirst,
            DateTime? catchUpSinceLocal,
            IReadOnlyCollection<string> heldInScope)
        {
            List<KeratographExam> all = (exams ?? Enumerable.Empty<KeratographExam>()).Where(exam => exam != null).ToList();
            List<KeratographExam> keratographs = all.Where(exam => exam.IsKeratograph).ToList();
            Func<string, bool> sent = alreadySent ?? (key => false);
            Func<string, bool> picture = notAPicture ?? (key => false);

            List<KeratographExamEvaluation> evaluated = new List<KeratographExamEvaluation>();
            Dictionary<KeratographParkReason, int> held = new Dictionary<KeratographParkReason, int>();
            List<KeratographTransferItem> todayItems = new List<KeratographTransferItem>();
            List<KeratographTransferItem> historyItems = new List<KeratographTransferItem>();
            int alreadySentCount = 0;
            int notAPictureCount = 0;
            int outsideWindow = 0;
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (KeratographExam exam in keratographs)
            {
                string key = KeratographTransferItem.KeyOf(exam);
                if (!seen.Add(key)) continue;

                bool inScope = IsInScope(exam.ExamDate, nowLocal, historyWindow, catchUpSinceLocal);
                // A held-back entry stays part of this surface only while the
                // caller's memory still holds it there. Recomputed each pass.
                bool remembered = !inScope
                    && heldInScope != null
                    && heldInScope.Count > 0
                    && heldInScope.Contains(key);
                KeratographIdentity identity;
                KeratographPlanDecision decision = Classify(exam, sent(key), picture(key), nowLocal, historyWindow, catchUpSinceLocal, remembered, out identity);
                evaluated.Add(new KeratographExamEvaluation
                {
                    Key = key,
                    Decision = decision,
                    ParkReason = decision == KeratographPlanDecision.Held ? identity.ParkReason : KeratographParkReason.None,
                    ExamDate = exam.ExamDate,
                    InScope = inScope || remembered,
                    InScopeByMemory = remembered,
                    // True for a held exam in scope whose park reason is an
                    // identity loss — the set the caller remembers.
                    RememberInScope = decision == KeratographPlanDecision.Held
                        && (inScope || remembered)
                        && IsRememberedHold(identity.ParkReason)
                });
                switch (decision)
                {
                    case KeratographPlanDecision.AlreadySent:
                        alreadySentCount++;
                        break;
                    case KeratographPlanDecision.NotAPicture:
                        notAPictureCount++;
                        break;
                    case KeratographPlanDecision.Held:
                    {
                        int seen2;
                        held.TryGetValue(identity.ParkReason, out seen2);
                        held[identity.ParkReason] = seen2 + 1;
                        break;
                    }
                    case KeratographPlanDecision.OutsideWindow:
                        outsideWindow++;
                        break;
                    case KeratographPlanDecision.PendingToday:
                        todayItems.Add(new KeratographTransferItem(identity, true));
                        break;
                    default:
                        historyItems.Add(new KeratographTransferItem(identity, false));
                        break;
                }
            }

            Dictionary<string, long> history = HistoryOrder.LatestByPatient(keratographs, PatientKey, exam => exam.ExamDate.Ticks);
            IOrderedEnumerable<KeratographTransferItem> today = todayItems
                .OrderByDescending(item => item.Exam.ExamDate)
                .ThenBy(item => item.Exam.ExamId);
            IEnumerable<KeratographTransferItem> ordered = HistoryOrder
                .ByPatient(historyItems, item => PatientKey(item.Exam), item => item.Exam.ExamDate.Ticks, history, newestFirst)
                .ThenBy(item => item.Exam.ExamId);
            return new KeratographTransferPlan(today.Concat(ordered).ToList(), seen.Count, all.Count - keratographs.Count, alreadySentCount, notAPictureCount, outsideWindow, held, evaluated);
        }

        /// <summary>
        /// One exam's decision. Rejections first — an exam the ledger already
        /// records sent, or that the ledger says is not a picture at all, must
        /// never be asked for more: the identity test runs after both, so an
        /// exam rejected for a technical reason is not then re-read as a
        /// patient problem.
        ///
        /// <paramref name="rememberedInScope"/> is the caller's memory of a
        /// held exam it showed earlier. Without it, scope is today, the
        /// configured window, or the deep-pause catch-up.
        /// </summary>
        public static KeratographPlanDecision Classify(
            KeratographExam exam,
            bool alreadySent,
            bool notAPicture,
            DateTime nowLocal,
            OptosLocalBackfillWindow historyWindow,
            DateTime? catchUpSinceLocal,
            bool rememberedInScope,
            out KeratographIdentity identity)
        {
            identity = null;
            if (alreadySent) return KeratographPlanDecision.AlreadySent;
            if (notAPicture) return KeratographPlanDecision.NotAPicture;
            identity = KeratographIdentity.Resolve(exam);
            if (!identity.IsResolved) return KeratographPlanDecision.Held;
            if (exam.ExamDate.Date == nowLocal.Date) return KeratographPlanDecision.PendingToday;
            if (!rememberedInScope && !IsInScope(exam.ExamDate, nowLocal, historyWindow, catchUpSinceLocal)) return KeratographPlanDecision.OutsideWindow;
            return KeratographPlanDecision.PendingHistory;
        }

        /// <summary>
        /// Whether an exam date is in scope: today, inside the configured
        /// history window, or on or after the deep-pause catch-up point.
        /// </summary>
        public static bool IsInScope(DateTime examDate, DateTime nowLocal, OptosLocalBackfillWindow historyWindow, DateTime? catchUpSinceLocal)
        {
            // Today is unconditional.
            if (examDate.Date == nowLocal.Date) return true;
            return (historyWindow != null && historyWindow.Includes(examDate, nowLocal.Ticks))
                || (catchUpSinceLocal != null && examDate >= catchUpSinceLocal.Value);
        }

        /// <summary>
        /// True when an entry's held memory should survive a plan that cannot
        /// see it: the identity-losing parks, where nothing proves the exam
        /// is gone.
        /// </summary>
        public static bool IsRememberedHold(KeratographParkReason reason)
        {
            return reason == KeratographParkReason.MissingName
                || reason == KeratographParkReason.MissingOrInvalidBirthDate;
        }

        /// <summary>
        /// The one implementation of held-memory reconciliation. Mutates
        /// <paramref name="held"/> toward the evaluated read.
        /// <list type="bullet">
        ///   <item>an evaluated line with RememberInScope is added, or kept;</item>
        ///   <item>an exam now decided AlreadySent leaves memory and is
        ///   reported in <paramref name="sent"/>;</item>
        ///   <item>with a non-empty read, an exam absent from it or now
        ///   decided NotAPicture leaves memory and is reported in
        ///   <paramref name="gone"/>;</item>
        ///   <item>everything else is kept.</item>
        /// </list>
        /// Entries missing from an empty read are never dropped.
        /// </summary>
        public static bool UpdateHeldInScope(
            ISet<string> held,
            IEnumerable<KeratographExamEvaluation> evaluated,
            ICollection<KeratographExamEvaluation> added,
            ICollection<string> sent,
            ICollection<string> gone)
        {
            if (held == null) throw new ArgumentNullException("held");
            Dictionary<string, KeratographExamEvaluation> decisions = new Dictionary<string, KeratographExamEvaluation>(StringComparer.Ordinal);
            foreach (KeratographExamEvaluation line in evaluated ?? Enumerable.Empty<KeratographExamEvaluation>())
            {
                if (line == null || line.Key == null || decisions.ContainsKey(line.Key)) continue;
                decisions.Add(line.Key, line);
            }
            bool changed = false;
            // Newly held.
            foreach (KeratographExamEvaluation eval in decisions.Values.Where(e => e.RememberInScope).OrderBy(e => e.Key, StringComparer.Ordinal))
            {
                if (held.Add(eval.Key))
                {
                    changed = true;
                    if (added != null) added.Add(eval);
                }
            }
            foreach (string key in held.OrderBy(k => k, StringComparer.Ordinal).ToList())
            {
                KeratographExamEvaluation eval;
                bool present = decisions.TryGetValue(key, out eval);
                if (present && eval.RememberInScope) continue;
                if (present && eval.Decision == KeratographPlanDecision.AlreadySent)
                {
                    held.Remove(key);
                    changed = true;
                    if (sent != null) sent.Add(key);
                    continue;
                }
                if (decisions.Count > 0
                    && (!present || eval.Decision == KeratographPlanDecision.NotAPicture))
                {
                    held.Remove(key);
                    changed = true;
                    if (gone != null) gone.Add(key);
                }
            }
            return changed;
        }

        /// <summary>
        /// The case-insensitive person key: last name, first name and birth date.
        /// </summary>
        public static string PatientKey(KeratographExam exam)
        {
            string birth = exam.DateOfBirth.HasValue
                ? exam.DateOfBirth.Value.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture)
                : string.Empty;
            return (exam.LastName ?? string.Empty).Trim().ToUpperInvariant()
                + "|" + (exam.FirstName ?? string.Empty).Trim().ToUpperInvariant()
                + "|" + birth;
        }
    }
}
