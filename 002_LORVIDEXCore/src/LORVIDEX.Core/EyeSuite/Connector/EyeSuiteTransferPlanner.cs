using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LORVIDEX.Core.EyeSuite.Imaging;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.OptosLocal;

namespace LORVIDEX.Core.EyeSuite.Connector
{
    /// <summary>
    /// Turns EyeSuite's exam list into the printouts to send, in order. Pure: the ledger, the
    /// reserved keys and the clock come in with the input.
    /// </summary>
    public static class EyeSuiteTransferPlanner
    {
        public static EyeSuiteTransferPlan Plan(EyeSuitePlanInput input)
        {
            if (input == null) throw new ArgumentNullException("input");
            EyeSuitePlanOptions options = input.Options ?? new EyeSuitePlanOptions();
            var heldAtHost = new HashSet<string>((input.HeldAtHostKeys ?? Enumerable.Empty<string>()).Where(key => key != null),
                StringComparer.OrdinalIgnoreCase);
            List<EyeSuiteEvaluatedUnit> evaluated = Evaluate(input);

            var today = new List<EyeSuiteTransferItem>();
            var history = new List<EyeSuiteTransferItem>();
            foreach (EyeSuiteEvaluatedUnit unit in evaluated.Where(unit => !heldAtHost.Contains(unit.Unit.Key)))
            {
                if (unit.Decision == EyeSuitePlanDecision.PendingToday)
                    today.Add(new EyeSuiteTransferItem(unit.Unit, unit.Identity, true, unit.ChangedSinceSent));
                else if (unit.Decision == EyeSuitePlanDecision.PendingHistory)
                    history.Add(new EyeSuiteTransferItem(unit.Unit, unit.Identity, false, unit.ChangedSinceSent));
            }

            Dictionary<string, long> latest = HistoryOrder.LatestByPatient(
                evaluated.Select(unit => unit.Unit).Where(unit => unit.OrderTime.HasValue), PatientKey,
                unit => unit.OrderTime.Value.Ticks);
            // Today's printouts go out newest first; a visit's page before its eye pages, trends last.
            IEnumerable<EyeSuiteTransferItem> todayOrdered = today
                .OrderByDescending(item => item.Unit.OrderTime.Value)
                .ThenBy(item => item.Unit.OrderRank)
                .ThenBy(item => item.Unit.Key, StringComparer.Ordinal);
            IEnumerable<EyeSuiteTransferItem> historyOrdered = HistoryOrder
                .ByPatient(history, item => PatientKey(item.Unit), item => item.Unit.OrderTime.Value.Ticks, latest,
                           options.NewestFirst)
                .ThenBy(item => item.Unit.OrderRank)
                .ThenBy(item => item.Unit.Key, StringComparer.Ordinal);
            return new EyeSuiteTransferPlan(todayOrdered.Concat(historyOrdered).ToList())
            {
                Evaluated = evaluated,
                Counts = CountsOf(evaluated, input.Exams == null ? 0 : input.Exams.Count),
                PauseReason = EffectivePause(input.Pause, EyeSuiteLedger.IsLedgerMissing(
                    (input.Ledger ?? new Dictionary<string, EyeSuiteLedgerFact>()).Keys, input.DatabaseId, input.HasSentBefore))
            };
        }

        /// <summary>Every printout of the exam list with its decision; trends after the visits they wait on.</summary>
        public static List<EyeSuiteEvaluatedUnit> Evaluate(EyeSuitePlanInput input)
        {
            var evaluated = new List<EyeSuiteEvaluatedUnit>();
            if (input == null || input.Exams == null || !EyeSuiteLedger.IsDatabaseId(input.DatabaseId))
                return evaluated;
            EyeSuitePlanOptions options = input.Options ?? new EyeSuitePlanOptions();
            var ledger = new Dictionary<string, EyeSuiteLedgerFact>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, EyeSuiteLedgerFact> pair in input.Ledger ?? new Dictionary<string, EyeSuiteLedgerFact>())
                if (pair.Key != null && pair.Value != null)
                    ledger[pair.Key] = pair.Value;
            var reserved = new HashSet<string>((input.ReservedKeys ?? Enumerable.Empty<string>()).Where(key => key != null),
                StringComparer.OrdinalIgnoreCase);
            var heldAtHost = new HashSet<string>((input.HeldAtHostKeys ?? Enumerable.Empty<string>()).Where(key => key != null),
                StringComparer.OrdinalIgnoreCase);
            EyeSuitePauseReason pause = EffectivePause(input.Pause,
                EyeSuiteLedger.IsLedgerMissing(ledger.Keys, input.DatabaseId, input.HasSentBefore));

            IReadOnlyList<EyeSuitePrintoutUnit> units = EyeSuitePrintoutPairing.Group(input.Exams, input.DatabaseId,
                options.EyeMode, ledger.Keys.Concat(reserved), options.AlsoSendEyePages, options.AlsoSendTrends,
                options.AlsoSendClusterTrends, options.AlsoSendSeries);
            var heldInScope = new HashSet<uint>(input.HeldInScope ?? new uint[0]);
            foreach (EyeSuitePrintoutUnit unit in units.OrderBy(unit => unit.IsTrend ? 1 : 0))
                evaluated.Add(Classify(unit, input.NowLocal, options, ledger, reserved, heldAtHost, pause, evaluated, heldInScope));
            return evaluated;
        }

        private static EyeSuiteEvaluatedUnit Classify(EyeSuitePrintoutUnit unit, DateTime now, EyeSuitePlanOptions options,
            Dictionary<string, EyeSuiteLedgerFact> ledger, HashSet<string> reserved, HashSet<string> heldAtHost,
            EyeSuitePauseReason pause, List<EyeSuiteEvaluatedUnit> visits, HashSet<uint> heldInScope)
        {
            bool isToday = unit.CapturedAt.HasValue && unit.CapturedAt.Value.Date == now.Date;
            EyeSuiteLedgerFact fact;
            ledger.TryGetValue(unit.Key, out fact);
            var evaluation = new EyeSuiteEvaluatedUnit
            {
                Unit = unit,
                Ledger = fact,
                InScope = isToday || (unit.CapturedAt.HasValue
                                      && IsInScope(unit.CapturedAt.Value, now, options.HistoryWindow, options.CatchUpSinceLocal))
                          || unit.Exams.Any(exam => heldInScope.Contains(exam.ExamKey))
            };
            if (reserved.Contains(unit.Key))
            {
                evaluation.HandedOver = true;
                evaluation.Decision = EyeSuitePlanDecision.AlreadySent;
                return evaluation;
            }

            evaluation.Identity = EyeSuiteIdentity.Resolve(unit, now, options.SeriesLayoutConfirmed);
            if (fact != null && unit.Conflict == EyeSuiteLedgerConflict.None)
            {
                // A sent printout whose exams now read differently goes again as a new version while
                // it is in scope; out of scope it only says so.
                evaluation.ChangedSinceSent = unit.IsComplete && !fact.HandledWithoutSend && fact.ContentSha256 != null
                    && unit.ContentSha256 != null
                    && !string.Equals(fact.ContentSha256, unit.ContentSha256, StringComparison.OrdinalIgnoreCase);
                if (!evaluation.ChangedSinceSent || !evaluation.InScope || !evaluation.Identity.IsResolved)
                {
                    evaluation.Decision = EyeSuitePlanDecision.AlreadySent;
                    return evaluation;
                }
            }
            if (!evaluation.Identity.IsResolved || !unit.IsComplete)
            {
                evaluation.Decision = EyeSuitePlanDecision.Held;
                return evaluation;
            }

            EyeSuitePlanDecision decision = isToday ? EyeSuitePlanDecision.PendingToday
                : evaluation.InScope ? EyeSuitePlanDecision.PendingHistory
                : EyeSuitePlanDecision.OutsideWindow;
            if (decision != EyeSuitePlanDecision.OutsideWindow)
            {
                // A trend goes after its newest visit's printouts; a lone exam of today waits for the other eye.
                if (unit.IsTrend && visits.Any(visit => IsStillToGo(visit.Decision) && !heldAtHost.Contains(visit.Unit.Key)
                                                        && EyeSuiteTrendPrintouts.IsVisitPrintoutOf(unit, visit.Unit)))
                    decision = EyeSuitePlanDecision.WaitingForVisitPrintouts;
                else if (isToday && options.EyeMode == EyeSuiteEyeMode.Both && unit.Kind == EyeSuitePrintoutKind.Standard
                         && !unit.IsEyePage && !unit.IsClaimed && now < unit.CapturedAt.Value + options.FellowEyeWait)
                    decision = EyeSuitePlanDecision.WaitingForFellowEye;
            }
            // A pause always holds history, and holds today's printouts only when the pause says so.
            if (pause != EyeSuitePauseReason.None && (decision == EyeSuitePlanDecision.PendingHistory
                || (EyeSuiteSendLock.PausesToday(pause) && decision == EyeSuitePlanDecision.PendingToday)))
            {
                evaluation.PauseReason = pause;
                decision = EyeSuitePlanDecision.HistoryPaused;
            }
            evaluation.Decision = decision;
            return evaluation;
        }

        private static bool IsStillToGo(EyeSuitePlanDecision decision)
        {
            return decision == EyeSuitePlanDecision.PendingToday || decision == EyeSuitePlanDecision.PendingHistory
                   || decision == EyeSuitePlanDecision.WaitingForFellowEye || decision == EyeSuitePlanDecision.HistoryPaused;
        }

        public static EyeSuitePlanCounts CountsOf(IEnumerable<EyeSuiteEvaluatedUnit> evaluated, int exams)
        {
            List<EyeSuiteEvaluatedUnit> units = (evaluated ?? Enumerable.Empty<EyeSuiteEvaluatedUnit>())
                .Where(unit => unit != null).ToList();
            var held = new Dictionary<EyeSuiteHoldReason, int>();
            foreach (EyeSuiteEvaluatedUnit unit in units.Where(unit => unit.Decision == EyeSuitePlanDecision.Held))
            {
                EyeSuiteHoldReason reason = unit.Identity == null ? EyeSuiteHoldReason.None : unit.Identity.HoldReason;
                int count;
                held.TryGetValue(reason, out count);
                held[reason] = count + 1;
            }
            return new EyeSuitePlanCounts
            {
                Exams = exams,
                Units = units.Count,
                StandardUnits = units.Count(unit => unit.Unit.Kind == EyeSuitePrintoutKind.Standard && !unit.Unit.IsEyePage),
                BothEyesUnits = units.Count(unit => unit.Unit.Kind == EyeSuitePrintoutKind.BothEyes),
                EyePageUnits = units.Count(unit => unit.Unit.IsEyePage),
                TrendUnits = units.Count(unit => unit.Unit.IsTrend),
                AlreadySent = units.Count(unit => unit.Decision == EyeSuitePlanDecision.AlreadySent),
                RevisionsPending = units.Count(unit => unit.ChangedSinceSent && (unit.Decision == EyeSuitePlanDecision.PendingToday
                                                                                || unit.Decision == EyeSuitePlanDecision.PendingHistory)),
                OutsideHistoryWindow = units.Count(unit => unit.Decision == EyeSuitePlanDecision.OutsideWindow),
                Held = held,
                TodayPending = units.Count(unit => unit.Decision == EyeSuitePlanDecision.PendingToday),
                HistoryPending = units.Count(unit => unit.Decision == EyeSuitePlanDecision.PendingHistory),
                HeldBack = units.Count(unit => unit.Decision == EyeSuitePlanDecision.Held),
                TrendsWaitingForVisit = units.Count(unit => unit.Decision == EyeSuitePlanDecision.WaitingForVisitPrintouts),
                HistoryPaused = units.Count(unit => unit.Decision == EyeSuitePlanDecision.HistoryPaused),
                WaitingForFellowEye = units.Count(unit => unit.Decision == EyeSuitePlanDecision.WaitingForFellowEye)
            };
        }

        /// <summary>The host's pause, or the missing ledger's when the host has none.</summary>
        public static EyeSuitePauseReason EffectivePause(EyeSuitePauseReason pause, bool ledgerMissing)
        {
            if (pause != EyeSuitePauseReason.None) return pause;
            return ledgerMissing ? EyeSuitePauseReason.LedgerMissing : EyeSuitePauseReason.None;
        }

        /// <summary>Today, inside the history window, or on or after the catch-up date.</summary>
        public static bool IsInScope(DateTime capturedLocal, DateTime nowLocal, OptosLocalBackfillWindow historyWindow,
            DateTime? catchUpSinceLocal)
        {
            if (capturedLocal.Date == nowLocal.Date) return true;
            return (historyWindow != null && historyWindow.Includes(capturedLocal, nowLocal.Ticks))
                   || (catchUpSinceLocal != null && capturedLocal >= catchUpSinceLocal.Value);
        }

        /// <summary>
        /// The item for one printout, or none when its identity cannot be resolved or an exam of it is
        /// gone. A reused exam number or a move to another patient is a person's to overrule: the item
        /// is then the printout as EyeSuite has it now.
        /// </summary>
        public static EyeSuiteTransferItem ItemFor(EyeSuitePrintoutUnit unit, DateTime nowLocal, bool seriesLayoutConfirmed)
        {
            if (unit == null || !unit.IsComplete) return null;
            EyeSuiteIdentity identity = EyeSuiteIdentity.Resolve(unit, nowLocal, seriesLayoutConfirmed);
            if (identity.HoldReason == EyeSuiteHoldReason.ExamNumberReused
                || identity.HoldReason == EyeSuiteHoldReason.MovedToAnotherPatient)
                identity = EyeSuiteIdentity.Resolve(new EyeSuitePrintoutUnit(unit.DatabaseId, unit.Key, unit.Kind,
                    unit.Exams.ToList(), unit.IsClaimed, unit.Exams.Count, EyeSuiteLedgerConflict.None, unit.IsEyePage,
                    unit.Visit), nowLocal, seriesLayoutConfirmed);
            return identity.IsResolved
                ? new EyeSuiteTransferItem(unit, identity, unit.CapturedAt.Value.Date == nowLocal.Date, false)
                : null;
        }

        /// <summary>
        /// Keeps the exams remembered as held in scope to what the plan decided: a held printout in scope is
        /// remembered (each of its exams, with the hold's reason), one since sent is forgotten, and an exam no longer
        /// on the list is skipped. True when anything changed.
        /// </summary>
        public static bool UpdateHeldInScope(ISet<uint> watching, EyeSuiteTransferPlan plan,
            ICollection<EyeSuiteHeldPrintout> remember, ICollection<uint> forget, ICollection<uint> skipped)
        {
            if (watching == null) throw new ArgumentNullException("watching");
            if (plan == null) return false;
            bool changed = false;
            var listed = new HashSet<uint>();
            foreach (EyeSuiteEvaluatedUnit unit in plan.Evaluated)
            {
                foreach (EyeSuiteExamRecord exam in unit.Unit.Exams)
                {
                    listed.Add(exam.ExamKey);
                    if (unit.Decision == EyeSuitePlanDecision.Held && unit.InScope && unit.Identity != null
                        && unit.Identity.HoldReason != EyeSuiteHoldReason.None)
                    {
                        if (watching.Add(exam.ExamKey))
                        {
                            changed = true;
                            if (remember != null)
                                remember.Add(new EyeSuiteHeldPrintout(exam.ExamKey, unit.Identity.HoldReason, unit.Unit.CapturedAt, unit.Unit.Key));
                        }
                    }
                    else if (unit.Decision == EyeSuitePlanDecision.AlreadySent && watching.Remove(exam.ExamKey))
                    {
                        changed = true;
                        if (forget != null) forget.Add(exam.ExamKey);
                    }
                }
            }
            foreach (uint examKey in watching.Where(key => !listed.Contains(key)).ToList())
            {
                watching.Remove(examKey);
                if (skipped != null) skipped.Add(examKey);
                changed = true;
            }
            return changed;
        }

        /// <summary>The person a printout is grouped under: the same key as a photo's <see cref="EyeSuiteImageRecord.OrderKey"/>.</summary>
        public static string PatientKey(EyeSuitePrintoutUnit unit)
        {
            EyeSuitePatientRow patient = unit.Patient;
            if (patient == null || (string.IsNullOrWhiteSpace(patient.LastName) && string.IsNullOrWhiteSpace(patient.FirstName)))
                return "#" + unit.PatientKey.ToString(CultureInfo.InvariantCulture);
            return EyeSuiteImageCloudMatch.PersonKeyOf(patient.LastName, patient.FirstName, patient.BirthDate);
        }
    }

    /// <summary>The printouts to send, in the order they go.</summary>
    public sealed class EyeSuiteTransferPlan
    {
        public EyeSuiteTransferPlan(IReadOnlyList<EyeSuiteTransferItem> pending)
        {
            Pending = pending;
        }

        public IReadOnlyList<EyeSuiteTransferItem> Pending { get; }

        /// <summary>Every printout the plan decided, with its decision (for the transfer record).</summary>
        public IReadOnlyList<EyeSuiteEvaluatedUnit> Evaluated { get; internal set; } = new EyeSuiteEvaluatedUnit[0];

        /// <summary>How the printouts were decided, counted.</summary>
        public EyeSuitePlanCounts Counts { get; internal set; } = EyeSuitePlanCounts.Empty;

        /// <summary>The pause the plan ran under: the host's, or the missing ledger's.</summary>
        public EyeSuitePauseReason PauseReason { get; internal set; }

        /// <summary>Every printout the exam list makes, in the order they were decided.</summary>
        public IReadOnlyList<EyeSuitePrintoutUnit> Units
        {
            get { return Evaluated.Select(unit => unit.Unit).ToList(); }
        }

        /// <summary>No history printout is still to go, paused or waiting for its visit.</summary>
        public bool IsCaughtUp
        {
            get
            {
                return PauseReason != EyeSuitePauseReason.LedgerMissing && Counts.HistoryPending == 0
                       && Counts.HistoryPaused == 0 && Counts.TrendsWaitingForVisit == 0;
            }
        }
    }

    /// <summary>One printout to send, with the identity it goes under.</summary>
    public sealed class EyeSuiteTransferItem
    {
        public EyeSuiteTransferItem(EyeSuitePrintoutUnit unit, EyeSuiteIdentity identity, bool isToday, bool isRevision)
        {
            Unit = unit;
            Identity = identity;
            IsToday = isToday;
            IsRevision = isRevision;
        }

        public EyeSuitePrintoutUnit Unit { get; }
        public EyeSuiteIdentity Identity { get; }
        public bool IsToday { get; }

        /// <summary>The printout's ledger key.</summary>
        public string Key => Unit.Key;

        /// <summary>A new version of a printout already sent.</summary>
        public bool IsRevision { get; }
    }

    /// <summary>One printout as the planner sees it: its decision, and what the ledger knows of it.</summary>
    public sealed class EyeSuiteEvaluatedUnit
    {
        internal EyeSuiteEvaluatedUnit() { }

        public EyeSuitePrintoutUnit Unit { get; internal set; }
        public EyeSuitePlanDecision Decision { get; internal set; }

        /// <summary>Null when the printout was decided before its identity was needed.</summary>
        public EyeSuiteIdentity Identity { get; internal set; }
        public EyeSuiteLedgerFact Ledger { get; internal set; }

        /// <summary>Handed over and not saved yet.</summary>
        public bool HandedOver { get; internal set; }
        public bool ChangedSinceSent { get; internal set; }
        public bool InScope { get; internal set; }
        public EyeSuitePauseReason PauseReason { get; internal set; }
    }

    /// <summary>How the printouts were decided, counted.</summary>
    public sealed class EyeSuitePlanCounts
    {
        public static readonly EyeSuitePlanCounts Empty = new EyeSuitePlanCounts();

        /// <summary>The visual fields in EyeSuite's list.</summary>
        public int Exams { get; internal set; }
        public int TodayPending { get; internal set; }
        public int HistoryPending { get; internal set; }
        public int HeldBack { get; internal set; }
        public int TrendsWaitingForVisit { get; internal set; }
        /// <summary>Printouts held by a pause (the office's or a missing ledger).</summary>
        public int HistoryPaused { get; internal set; }
        /// <summary>Lone exams of today waiting for the other eye.</summary>
        public int WaitingForFellowEye { get; internal set; }
        /// <summary>
        /// Owed printouts (failed, kept on the connector's owed list) that are held. The plan carries no owed
        /// printouts, so a plan's counts hold 0, as Keratograph's and CellChek's do.
        /// </summary>
        public int HeldOwed { get; internal set; }

        /// <summary>The printouts the exam list makes, and of which kind.</summary>
        public int Units { get; internal set; }
        public int StandardUnits { get; internal set; }
        public int BothEyesUnits { get; internal set; }
        public int EyePageUnits { get; internal set; }
        public int TrendUnits { get; internal set; }
        public int AlreadySent { get; internal set; }
        /// <summary>Sent printouts whose exams changed, going again as a new version.</summary>
        public int RevisionsPending { get; internal set; }
        public int OutsideHistoryWindow { get; internal set; }
        public IReadOnlyDictionary<EyeSuiteHoldReason, int> Held { get; internal set; } = new Dictionary<EyeSuiteHoldReason, int>();

        public int HeldFor(EyeSuiteHoldReason reason)
        {
            int count;
            return Held.TryGetValue(reason, out count) ? count : 0;
        }
    }
}
