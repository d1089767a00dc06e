using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.OptosLocal;

namespace LORVIDEX.Core.Garvilia
{
    /// <summary>
    /// The CellChek run's plan, in proximity-first order ("newest
    /// first"): <c>evaluated</c> is EVERY picture of every exam (deleted ones
    /// included), each carrying its decision, so the run can write the
    /// per-picture rows the host export needs; <c>pending</c> is the
    /// to-be-sent subset only — with the LatestByPatient no-displace rule
    /// applied from there.
    /// </summary>
    public static class CellChekTransferPlanner
    {
        /// <param name="exams">The capture's exams (all of them parsed).</param>
        /// <param name="alreadySent">dbKey → whether it's already sent, from the
        /// seen-ledger (identical-filed checked on the real file name, not the
        /// bare date: 2026_05_N*.htm — the EMR keys by the bare date, so two
        /// visits a minute apart on one day are both sent).</param>
        /// <param name="nowLocal">Clinic local time — the proximity anchor.</param>
        /// <param name="historyWindow">The host's history window ("days to send"),
        /// applied to the HISTORY tier only (null = whole capture). The capture
        /// itself is already a 2-year file-date crawl; the window only keeps the
        /// seen-ledger bounded. Used when no host catch-up date is set; the host
        /// passes its recent catch-up date once it has caught up.</param>
        public static CellChekTransferPlan Plan(IEnumerable<CellChekExam> exams,
            Func<string, bool> alreadySent, DateTime nowLocal,
            OptosLocalBackfillWindow historyWindow, bool newestFirst)
        {
            return Plan(exams, alreadySent, nowLocal, historyWindow, newestFirst, catchUpSinceLocal: null);
        }

        /// <param name="catchUpSinceLocal">The host's recent catch-up date
        /// (local) — once the first full pass has succeeded, CellChek sends
        /// only the photos filed on/after this date, i.e. the last N days,
        /// regardless of the message window (with no lifetime catch-up, the
        /// earliest look-back window is the baseline and nothing older is
        /// ever sent). Null = the capture-and-window policy applies (first
        /// pass, and when the host supplies no date).</param>
        public static CellChekTransferPlan Plan(IEnumerable<CellChekExam> exams,
            Func<string, bool> alreadySent, DateTime nowLocal,
            OptosLocalBackfillWindow historyWindow, bool newestFirst,
            DateTime? catchUpSinceLocal)
        {
            return Plan(exams, alreadySent, nowLocal, historyWindow, newestFirst, catchUpSinceLocal,
                heldInScope: null);
        }

        public static CellChekTransferPlan Plan(IEnumerable<CellChekExam> exams,
            Func<string, bool> alreadySent, DateTime nowLocal,
            OptosLocalBackfillWindow historyWindow, bool newestFirst,
            DateTime? catchUpSinceLocal, IReadOnlyCollection<string> heldInScope)
        {
            var examList = (exams ?? Enumerable.Empty<CellChekExam>()).ToList();
            var sentOf = alreadySent ?? (_ => false);

            var evaluated = new List<CellChekPictureEvaluation>();
            var parkCounts = new Dictionary<CellChekParkReason, int>();
            var today = new List<CellChekTransferItem>();
            var history = new List<CellChekTransferItem>();
            int total = 0, sent = 0, outsideWindow = 0;

            foreach (var exam in examList)
            {
                foreach (var eye in exam.Eyes)
                {
                    if (!eye.HasCellImage) continue;
                    total++;
                    var key = CellChekTransferItem.KeyOf(exam, eye);
                    var inScope = IsInScope(exam.ExamDate, nowLocal, historyWindow, catchUpSinceLocal);
                    // A picture remembered as held in scope stays in scope even
                    // when its exam date now falls outside the window.
                    var retained = !inScope && heldInScope != null
                        && heldInScope.Count > 0 && heldInScope.Contains(key);
                    CellChekIdentity identity;
                    var decision = Classify(exam, eye, sentOf(key),
                        nowLocal, historyWindow, catchUpSinceLocal, retained, out identity);
                    // Park reasons surface on a held verdict only; only an
                    // in-scope identity hold is remembered in scope.
                    evaluated.Add(new CellChekPictureEvaluation
                    {
                        Key = key,
                        Decision = decision,
                        ParkReason = decision == CellChekPlanDecision.Held ? identity.ParkReason : CellChekParkReason.None,
                        ExamDate = exam.ExamDate,
                        DeletedInCellChek = exam.Deleted,
                        InScope = inScope || retained,
                        InScopeByMemory = retained,
                        RememberInScope = decision == CellChekPlanDecision.Held
                            && (inScope || retained) && IsRememberedHold(identity.ParkReason),
                    });
                    switch (decision)
                    {
                        case CellChekPlanDecision.AlreadySent:
                            sent++; break;
                        case CellChekPlanDecision.Held:
                            int count; parkCounts.TryGetValue(identity.ParkReason, out count);
                            parkCounts[identity.ParkReason] = count + 1; break;
                        case CellChekPlanDecision.OutsideWindow:
                            outsideWindow++; break;
                        case CellChekPlanDecision.PendingToday:
                            today.Add(new CellChekTransferItem(identity, true)); break;
                        default:
                            history.Add(new CellChekTransferItem(identity, false)); break;
                    }
                }
            }

            // Same no-displace rule as the host runs: a patient's current visit
            // (their most recent photo EVENT, whatever the eye) is never walked
            // around by older photos — the whole group moves as one unit, the
            // NEWER unit first. The event clock is ExamDate's tick.
            var latest = HistoryOrder.LatestByPatient(
                examList.Where(exam => exam.Eyes.Any(eye => eye.HasCellImage)),
                PatientKey, exam => exam.ExamDate.Ticks);
            // The picture queue is proximity-first before it's ever capped:
            // today's pictures (most recent result day first) lead, then the
            // history walk.
            var todayQueue = today
                .OrderByDescending(item => item.Exam.ExamDate)
                .ThenBy(item => item.Exam.Number)
                .ThenBy(item => item.EyeResult.Eye, StringComparer.Ordinal)
                .ToList();
            var historyQueue = HistoryOrder.ByPatient(
                history, item => PatientKey(item.Exam), item => item.Exam.ExamDate.Ticks,
                latest, newestFirst)
                .ThenBy(item => item.Exam.Number)
                .ThenBy(item => item.EyeResult.Eye, StringComparer.Ordinal)
                .ToList();
            return new CellChekTransferPlan(todayQueue.Concat(historyQueue).ToList(),
                total, sent, outsideWindow, parkCounts, evaluated);
        }

        public static CellChekPlanDecision Classify(CellChekExam exam,
            CellChekEyeResult eye, bool alreadySent,
            DateTime nowLocal, OptosLocalBackfillWindow historyWindow,
            DateTime? catchUpSinceLocal, out CellChekIdentity identity)
        {
            return Classify(exam, eye, alreadySent, nowLocal, historyWindow, catchUpSinceLocal,
                rememberedInScope: false, identity: out identity);
        }

        public static CellChekPlanDecision Classify(CellChekExam exam,
            CellChekEyeResult eye, bool alreadySent,
            DateTime nowLocal, OptosLocalBackfillWindow historyWindow,
            DateTime? catchUpSinceLocal, bool rememberedInScope, out CellChekIdentity identity)
        {
            identity = null;
            if (alreadySent) return CellChekPlanDecision.AlreadySent;
            identity = CellChekIdentity.Resolve(exam, eye);
            if (!identity.IsResolved) return CellChekPlanDecision.Held;
            if (exam.ExamDate.Date == nowLocal.Date) return CellChekPlanDecision.PendingToday;
            // A held picture keeps its scope whatever happens to its exam
            // since (the host's "Held pictures stay in scope"): a file that
            // falls out of the capture mid-run regains its reason when it
            // returns next run, instead of being pruned as out-of-window.
            if (!rememberedInScope && !IsInScope(exam.ExamDate, nowLocal, historyWindow, catchUpSinceLocal))
                return CellChekPlanDecision.OutsideWindow;
            return CellChekPlanDecision.PendingHistory;
        }

        /// <summary>A picture is in the send scope when it's today's, inside the
        /// host's message window, or filed on/after the recent catch-up date —
        /// a picture skipped by a dated pass (outside the window, no remembered
        /// hold) comes back on the run that crosses the catch-up date, so the
        /// rolling window keeps sending without a full rediscovery.</summary>
        internal static bool IsInScope(DateTime examDate, DateTime nowLocal,
            OptosLocalBackfillWindow historyWindow, DateTime? catchUpSinceLocal)
        {
            if (examDate.Date == nowLocal.Date) return true;
            if (historyWindow != null
                && historyWindow.Includes(examDate, nowLocal.Ticks)) return true;
            return catchUpSinceLocal.HasValue && examDate >= catchUpSinceLocal.Value;
        }

        // ---- identity resolution - shared by rows, cap, worker (one source) ----

        /// <summary>The picture's transfer item — null when the exam no longer
        /// carries the eye (shrunk re-crawl), so a stale intent can't resolve
        /// its picture from an exam it no longer belongs to. Resolution mirrors
        /// the planner exactly (<see cref="CellChekIdentity.Resolve"/>): rows,
        /// the daily cap and the worker can never disagree about an identity.</summary>
        public static CellChekTransferItem ItemFor(CellChekExam exam,
            CellChekEyeResult eye, DateTime nowLocal)
        {
            if (exam == null || eye == null) return null;
            var identity = CellChekIdentity.Resolve(exam, eye);
            return identity.IsResolved
                ? new CellChekTransferItem(identity, exam.ExamDate.Date == nowLocal.Date)
                : null;
        }

        // ---- remembering the scope across CellChek's 100-file window ----

        /// <summary>The two CellChek holds the host remembers in scope:
        /// patient data that may surface at CellChek later are exactly the
        /// holds CellChek can change independently — re-examine on the next
        /// pass instead of pruning as out-of-window.</summary>
        public static bool IsRememberedHold(CellChekParkReason reason)
        {
            return reason == CellChekParkReason.MissingName
                || reason == CellChekParkReason.MissingOrInvalidBirthDate;
        }

        /// <summary>
        /// Update the remembered-in-scope hold keys from one pass: remember
        /// what newly held in scope; a remembered hold that has since SENT
        /// or MOVED OUT OF SCOPE (deleted/pruned window rule/newly ignored)
        /// is forgotten — out-of-scope pictures keep normal pruning. A
        /// pruned/missing picture only counts as "gone" when the pass
        /// itself discovered pictures (exams with no pictures — eye list
        /// shortfall, CellChek restart mid-run — prove nothing). Returns
        /// whether anything changed, for the caller's single write at run
        /// end.
        /// </summary>
        public static bool UpdateHeldInScope(ISet<string> held,
            IEnumerable<CellChekPictureEvaluation> evaluated,
            ICollection<CellChekPictureEvaluation> added,
            ICollection<string> sent,
            ICollection<string> gone)
        {
            if (held == null) throw new ArgumentNullException(nameof(held));
            var byKey = new Dictionary<string, CellChekPictureEvaluation>(StringComparer.Ordinal);
            foreach (var picture in evaluated ?? Enumerable.Empty<CellChekPictureEvaluation>())
            {
                if (picture == null || picture.Key == null) continue;
                if (!byKey.ContainsKey(picture.Key)) byKey.Add(picture.Key, picture);
            }
            bool changed = false;
            // REMEMBER ONLY MEMORY-OF-HOLD PICTURES — the same rule applied to
            // remembered keys at the end of this method, so a grandfathered
            // date hold and a remembered identity hold can never swap places
            // depending on which pass ran first.
            foreach (var picture in byKey.Values.Where(picture => picture.RememberInScope)
                .OrderBy(picture => picture.Key, StringComparer.Ordinal))
            {
                if (!held.Add(picture.Key)) continue;
                changed = true;
                if (added != null) added.Add(picture);
            }
            foreach (var key in held.OrderBy(key => key, StringComparer.Ordinal).ToList())
            {
                CellChekPictureEvaluation picture;
                var still = byKey.TryGetValue(key, out picture);
                // What's remembered today must be what's remembered NEXT
                // time: a remembered key whose picture no longer qualifies
                // re-examines under the rule instead of staying in scope
                // forever. When the pass evaluated no pictures at all, the
                // remembered keys are kept as before.
                if (!still || !picture.RememberInScope)
                {
                    if (still && picture.Decision == CellChekPlanDecision.AlreadySent)
                    {
                        // Sent by OTHER roads (fallback, shared folder) since
                        // it was remembered: the transfer is done — forget.
                        held.Remove(key);
                        changed = true;
                        if (sent != null) sent.Add(key);
                    }
                    else if (byKey.Count > 0 && (!still || picture.DeletedInCellChek))
                    {
                        // Deleted, OR fell out of CellChek's fileset window /
                        // got ignored — the promise ("held pictures stay in
                        // scope") refreshes only by re-examining, and a
                        // picture that no longer exists can only leave scope:
                        // ordinary pruning instead of a ghost forever.
                        held.Remove(key);
                        changed = true;
                        if (gone != null) gone.Add(key);
                    }
                }
            }
            return changed;
        }

        /// <summary>Same shared rule as <see cref="OptosLocalTransferPlan.PatientKey"/>.</summary>
        public static string PatientKey(CellChekExam exam)
        {
            var dob = exam.DateOfBirth.HasValue
                ? exam.DateOfBirth.Value.ToString("yyyyMMdd", CultureInfo.InvariantCulture)
                : string.Empty;
            return (exam.LastName ?? string.Empty).Trim().ToUpperInvariant()
                + "|" + (exam.FirstName ?? string.Empty).Trim().ToUpperInvariant()
                + "|" + dob;
        }
    }
}
