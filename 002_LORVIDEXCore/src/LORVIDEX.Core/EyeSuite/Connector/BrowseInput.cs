using System;
using System.Collections.Generic;
using LORVIDEX.Core.EyeSuite.Imaging;

namespace LORVIDEX.Core.EyeSuite.Connector
{
    // What the restart found out about one printout: when to try
    // again, the chart hold and why it was held back as our own.
    public sealed class EyeSuiteUnitNote
    {
        public EyeSuiteUnitNote(EyeSuiteUnitNoteKind kind, long retryAtUtcTicks)
            : this(kind, retryAtUtcTicks, null, EyeSuiteOwnHoldReason.None)
        {
        }

        public EyeSuiteUnitNote(
            EyeSuiteUnitNoteKind kind,
            long retryAtUtcTicks,
            EyeSuiteChartHold chartHold,
            EyeSuiteOwnHoldReason ownHold)
        {
            Kind = kind;
            RetryAtUtc = new DateTime(Math.Max(0L, retryAtUtcTicks), DateTimeKind.Utc);
            ChartHold = chartHold;
            OwnHold = ownHold;
        }

        public EyeSuiteUnitNoteKind Kind { get; }
        public DateTime RetryAtUtc { get; }

        // The chart alert for this printout; null when there is none.
        public EyeSuiteChartHold ChartHold { get; }

        // Why the run last proved this unit's printout was ours and not sent.
        public EyeSuiteOwnHoldReason OwnHold { get; }
    }

    // The printout's own row of this office's manual-send ledger.
    public sealed class EyeSuiteManualSend
    {
        public EyeSuiteManualSend(EyeSuiteManualSendState state, string text)
        {
            State = state;
            Text = text;
        }

        public EyeSuiteManualSendState State { get; }
        public string Text { get; }
        public bool IsBusy => State == EyeSuiteManualSendState.Queued ||
                              State == EyeSuiteManualSendState.Working;
    }

    // Input to Browse: the plan's input plus what the restart found out
    // about each printout in this folder.
    public sealed class EyeSuiteBrowseInput
    {
        public EyeSuitePlanInput Plan { get; set; }
        public IReadOnlyDictionary<string, EyeSuiteUnitNote> Notes { get; set; }
        public IReadOnlyDictionary<string, EyeSuiteManualSend> ManualSends { get; set; }

        // The fast folder read's answer for one printout.
        public Func<EyeSuitePrintoutUnit, int> ExtraLinesPerUnit { get; set; }

        // What is in the archive folder in this window.
        public EyeSuiteImageBrowseInput Images { get; set; }
    }

    // Which patients Browse asks for.
    public sealed class EyeSuiteBrowseQuery
    {
        public const int DefaultMaxPatients = 25;
        public const int DefaultMaxLines = 120;

        public OptosAdvance.OptosAdvanceBrowseWindow Window { get; set; }
        public DateTime? FromLocal { get; set; }
        public DateTime? ToLocal { get; set; }
        public int MaxPatients { get; set; } = DefaultMaxPatients;
        public int MaxLines { get; set; } = DefaultMaxLines;

        // A footer Show, or empty for the whole folder.
        public EyeSuiteBrowseFilter Filter { get; set; }

        // Name or birth date.
        public string Search { get; set; }

        public int PageIndex { get; set; }
    }

    // One exam of one of this site's units, in log-file spelling.
    public sealed class EyeSuiteBrowseExam
    {
        internal EyeSuiteBrowseExam(EyeSuiteExamRecord record)
        {
            ExamKey = record.ExamKey;
            Eye = record.Eye;
            Timestamp = record.Timestamp;
            Program = string.IsNullOrWhiteSpace(record.Exam.Program)
                ? null
                : record.Exam.Program.Trim();
            Duration = record.Exam.Duration;
            Deleted = record.Exam.Deleted;
            RecordState = record.RecordState;
        }

        public uint ExamKey { get; }
        public string Eye { get; }
        public DateTime? Timestamp { get; }
        public string Program { get; }
        public TimeSpan? Duration { get; }
        public bool Deleted { get; }
        public EyeSuiteRecordState RecordState { get; }
    }

    // One printout, with how it came out and what it is about, in plain words.
    // Built by PlanBrowser; nothing here touches a file.
    public sealed class EyeSuiteBrowseUnit
    {
        private readonly bool mHandedOver;
        private readonly EyeSuiteLedgerFact mLedger;
        private readonly bool mManualItem;

        internal EyeSuiteBrowseUnit(
            EyeSuiteEvaluatedUnit evaluated,
            EyeSuiteUnitNote note,
            DateTime nowLocal,
            TimeSpan fellowEyeWait)
            : this(evaluated, note, nowLocal, fellowEyeWait, false)
        {
        }

        internal EyeSuiteBrowseUnit(
            EyeSuiteEvaluatedUnit evaluated,
            EyeSuiteUnitNote note,
            DateTime nowLocal,
            TimeSpan fellowEyeWait,
            bool seriesLayoutConfirmed)
        {
            Unit = evaluated.Unit;
            PlanDecision = evaluated.Decision;
            var identity = evaluated.Identity ??
                EyeSuiteIdentity.Resolve(evaluated.Unit, nowLocal, seriesLayoutConfirmed);
            HoldReason = identity.HoldReason;
            IsIdentityResolved = identity.IsResolved;
            ChangedSinceSent = evaluated.ChangedSinceSent;
            mHandedOver = evaluated.HandedOver;
            mLedger = evaluated.Ledger;
            IsInScope = evaluated.InScope;
            PauseReason = evaluated.PauseReason;
            Note = note;
            NowLocal = nowLocal;
            Exams = new System.Collections.ObjectModel.ReadOnlyCollection<EyeSuiteBrowseExam>(
                new List<EyeSuiteBrowseExam>(
                    System.Linq.Enumerable.Select(evaluated.Unit.Exams, exam => new EyeSuiteBrowseExam(exam))));

            // A sent exam says when it was sent; one waiting for the
            // other eye says when its wait ends.

            if (mLedger != null && !mLedger.HandledWithoutSend)
            {
                SentLocal = new DateTime(
                    Math.Max(0L, mLedger.IngestedUtcTicks),
                    DateTimeKind.Utc).ToLocalTime();
            }

            if (PlanDecision == EyeSuitePlanDecision.WaitingForFellowEye &&
                Unit.CapturedAt.HasValue)
            {
                WaitsUntilLocal = Unit.CapturedAt.Value + fellowEyeWait;
            }

            // A manual send needs an item the transfer planner can make.
            mManualItem = EyeSuiteTransferPlanner.ItemFor(Unit, nowLocal, seriesLayoutConfirmed) != null;
        }

        public EyeSuitePrintoutUnit Unit { get; }
        public string Key => Unit.Key;
        public EyeSuitePrintoutKind Kind => Unit.Kind;
        public string Eye => Unit.Eye;
        public DateTime? CapturedAt => Unit.CapturedAt;
        public IReadOnlyList<EyeSuiteBrowseExam> Exams { get; }
        public EyeSuitePlanDecision PlanDecision { get; }
        public EyeSuiteHoldReason HoldReason { get; }
        public bool IsIdentityResolved { get; }
        public bool ChangedSinceSent { get; }
        public EyeSuiteUnitNote Note { get; }
        public EyeSuitePauseReason PauseReason { get; }

        // The global state's chart alert; the note's own alert wins
        // over it.
        public EyeSuiteChartHold CloudChartHold { get; set; }
        public EyeSuiteChartHold ChartHold => Note == null || Note.ChartHold == null
            ? CloudChartHold
            : Note.ChartHold;
        public DateTime? SentLocal { get; }
        public DateTime? WaitsUntilLocal { get; }

        // The printout's own ledger row, for the details panel.
        public EyeSuiteManualSend ManualSend { get; set; }

        // The cloud studies that are this printout's own; filled by the
        // journal window only.
        public OptosAdvance.OptosAdvanceCloudPresence Cloud { get; set; }

        // The upload this printout's cloud study was matched to.
        public Guid? CloudImageId { get; set; }

        // What the planner used; null while unresolved.
        public EyeSuitePrintoutSource? SentSource { get; set; }

        // Why the run last proved this printout was ours and not sent;
        // EyeSuiteOwnHoldReason.None when not.
        public EyeSuiteOwnHoldReason RecreatedBecause { get; set; }

        // A file left in this folder that EyeSuite produced.
        public bool OwnPrintoutInFolder { get; set; }

        // This office's PDF that a renewed send is holding a name for;
        // Browse looks the live state up.
        public Guid? OtherRoutePdfId { get; set; }

        // The printout's own log-file lines, for the log panel.
        public string LogText => Unit.LogText;

        public EyeSuiteUnitStatus Status
        {
            get
            {
                // This office's upload is finishing; the exam is
                // already handed over.
                if (mHandedOver) return EyeSuiteUnitStatus.Saving;

                if (PlanDecision == EyeSuitePlanDecision.Held &&
                    HoldReason == EyeSuiteHoldReason.MovedToAnotherPatient)
                {
                    return EyeSuiteUnitStatus.Moved;
                }

                // A printout this office has already handed over.
                if (mLedger != null && PlanDecision == EyeSuitePlanDecision.AlreadySent)
                {
                    return mLedger.HandledWithoutSend
                        ? EyeSuiteUnitStatus.InCloud
                        : EyeSuiteUnitStatus.Sent;
                }

                if (PlanDecision == EyeSuitePlanDecision.Held)
                    return EyeSuiteUnitStatus.HeldBack;

                if (PlanDecision == EyeSuitePlanDecision.HistoryPaused)
                    return EyeSuiteUnitStatus.Paused;

                // A note about a printout nothing sent wins over a wait; a
                // chart hold must keep its button, a failure shows
                // its reason.
                if (Note != null)
                {
                    return Note.Kind == EyeSuiteUnitNoteKind.ChartUncertain
                        ? EyeSuiteUnitStatus.ChartHeld
                        : EyeSuiteUnitStatus.Failed;
                }

                switch (PlanDecision)
                {
                    case EyeSuitePlanDecision.WaitingForFellowEye:
                        return EyeSuiteUnitStatus.WaitingForFellowEye;
                    case EyeSuitePlanDecision.OutsideWindow:
                        return EyeSuiteUnitStatus.OlderThanChoice;
                    default:
                        return EyeSuiteUnitStatus.Waiting;
                }
            }
        }

        // What a button on this row does: a new send, a replacement of
        // the exam sent earlier, or nothing.
        public EyeSuiteSendMode SendMode
        {
            get
            {
                if (ManualSend != null && ManualSend.IsBusy) return EyeSuiteSendMode.None;
                if (!mManualItem) return EyeSuiteSendMode.None;

                switch (Status)
                {
                    case EyeSuiteUnitStatus.Moved:
                        return EyeSuiteSendMode.Again;
                    case EyeSuiteUnitStatus.HeldBack:
                        // Only an exam whose number EyeSuite reused can be
                        // sent as a new printout.
                        return HoldReason == EyeSuiteHoldReason.ExamNumberReused
                            ? EyeSuiteSendMode.Now
                            : EyeSuiteSendMode.None;
                    case EyeSuiteUnitStatus.ChartHeld:
                        return EyeSuiteSendMode.Again;
                    case EyeSuiteUnitStatus.Paused:
                        return EyeSuiteSendLock.AllowsManualSend(PauseReason)
                            ? EyeSuiteSendMode.Now
                            : EyeSuiteSendMode.None;
                    case EyeSuiteUnitStatus.Waiting:
                    case EyeSuiteUnitStatus.WaitingForFellowEye:
                    case EyeSuiteUnitStatus.OlderThanChoice:
                    case EyeSuiteUnitStatus.Failed:
                        return EyeSuiteSendMode.Now;
                    case EyeSuiteUnitStatus.Sent:
                    case EyeSuiteUnitStatus.InCloud:
                        return EyeSuiteSendMode.Again;
                    default:
                        return EyeSuiteSendMode.None;
                }
            }
        }
        public bool CanSend => SendMode != EyeSuiteSendMode.None;

        public string SendTooltip
        {
            get
            {
                if ((ManualSend != null && ManualSend.IsBusy) || Status == EyeSuiteUnitStatus.Saving)
                    return "Sending…";

                switch (SendMode)
                {
                    case EyeSuiteSendMode.Now:
                        switch (Status)
                        {
                            case EyeSuiteUnitStatus.OlderThanChoice:
                                return "Send this printout now. Exams older than 'Also bring in exams from' are not sent by themselves.";
                            case EyeSuiteUnitStatus.WaitingForFellowEye:
                                return "Send this exam now on its own page instead of waiting for the other eye.";
                            case EyeSuiteUnitStatus.Failed:
                                return "Try this printout again now.";
                            case EyeSuiteUnitStatus.HeldBack:
                                return "Send this exam as a new printout. EyeSuite gave it the number of an exam sent earlier.";
                            case EyeSuiteUnitStatus.Paused:
                                return "Send this one printout now. History stays paused until someone presses Send from this office.";
                            default:
                                return "Send this printout now instead of waiting for its turn.";
                        }
                    case EyeSuiteSendMode.Again:
                        if (Status == EyeSuiteUnitStatus.ChartHeld)
                            return "Send this printout anyway (you are asked to confirm). DradeZa then picks the chart by name and birth date.";
                        if (Status == EyeSuiteUnitStatus.Moved)
                            return "Send this printout to the patient EyeSuite has it under now. The copy sent earlier stays where it went.";
                        return ChangedSinceSent
                            ? "Send the changed exam again. DradeZa then holds both versions."
                            : "Send this printout again. DradeZa then holds a second copy.";
                    default:
                        if (!IsIdentityResolved &&
                            (Status == EyeSuiteUnitStatus.Sent ||
                             Status == EyeSuiteUnitStatus.InCloud))
                        {
                            return "Not sent again: " +
                                   EyeSuiteBrowse.HeldWords(HoldReason) + ".";
                        }

                        return !Unit.IsComplete
                            ? "Not sent again: an exam on this printout is no longer in EyeSuite."
                            : EyeSuiteBrowse.ReasonText(this);
                }
            }
        }

        internal bool IsInLane
        {
            get
            {
                return PlanDecision == EyeSuitePlanDecision.PendingToday ||
                       PlanDecision == EyeSuitePlanDecision.PendingHistory;
            }
        }

        // Whether the transfer planner can make a manual send of this one
        // printout
        internal bool CanSendManually => mManualItem;

        // Whether the printout is within this site's own EyeSuite
        internal bool IsInScope { get; }

        // When Status was resolved; every reading agrees on now
        internal DateTime NowLocal { get; }
    }

    // Every printout in this window of ours, for one identity given by the
    // surname and birth date in the printout's own text.
    public sealed class EyeSuiteBrowsePatient
    {
        internal EyeSuiteBrowsePatient(
            string key,
            EyeSuitePatientRow sample,
            IReadOnlyList<EyeSuiteBrowseUnit> units)
            : this(key, sample, units, null)
        {
        }

        internal EyeSuiteBrowsePatient(
            string key,
            EyeSuitePatientRow sample,
            IReadOnlyList<EyeSuiteBrowseUnit> units,
            IReadOnlyList<EyeSuitePrintoutUnit> personUnits)
            : this(key, sample, units, personUnits, null)
        {
        }

        // The times this person's trend series was sent; empty when none are
        // known.
        internal IReadOnlyList<DateTime> SentTrendTimes { get; set; } = new DateTime[0];

        internal EyeSuiteBrowsePatient(
            string key,
            EyeSuitePatientRow sample,
            IReadOnlyList<EyeSuiteBrowseUnit> units,
            IReadOnlyList<EyeSuitePrintoutUnit> personUnits,
            LORVIDEX.Core.EyeSuite.Imaging.EyeSuiteImagePatientPhotos photos)
        {
            PersonUnits = personUnits ?? System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
                units, line => line.Unit));
            Key = key;
            if (sample != null)
            {
                LastName = string.IsNullOrWhiteSpace(sample.LastName)
                    ? null
                    : sample.LastName.Trim();
                FirstName = string.IsNullOrWhiteSpace(sample.FirstName)
                    ? null
                    : sample.FirstName.Trim();
                DateOfBirth = sample.BirthDate;
                Sex = EyeSuiteIdentity.SexCode(sample.GenderCode);
            }

            HasPatientRecord = sample != null;
            Units = units;
            Photos = photos;

            // The newest exam shown for this patient — printouts and
            // photos alike
            if (photos == null)
            {
                NewestExam = System.Linq.Enumerable.Max(System.Linq.Enumerable.Select(
                    units,
                    unit => unit.CapturedAt ?? DateTime.MinValue));
                return;
            }

            var printoutNewest = units.Count == 0
                ? DateTime.MinValue
                : System.Linq.Enumerable.Max(System.Linq.Enumerable.Select(
                    units, unit => unit.CapturedAt ?? DateTime.MinValue));
            NewestExam = photos.Newest > printoutNewest ? photos.Newest : printoutNewest;
        }

        // The patient's photos in the archive folder; null when there
        // are none to show
        public LORVIDEX.Core.EyeSuite.Imaging.EyeSuiteImagePatientPhotos Photos { get; }
        public string Key { get; }
        public string LastName { get; }
        public string FirstName { get; }
        public DateTime? DateOfBirth { get; }
        public string Sex { get; }

        // Whether EyeSuite had a patient record for this identity
        public bool HasPatientRecord { get; }

        public string DisplayName
        {
            get
            {
                if (!HasPatientRecord) return "(no patient record in EyeSuite)";
                if (LastName == null && FirstName == null) return "(no name in EyeSuite)";
                if (LastName == null || FirstName == null) return LastName ?? FirstName;
                return LastName + ", " + FirstName;
            }
        }

        // Whether the surname, first name and a plausible birth date are all
        // there
        public bool HasUsableIdentity =>
            LastName != null && FirstName != null && EyeSuiteIdentity.IsPlausibleBirthDate(DateOfBirth, NewestExam);
        public IReadOnlyList<EyeSuiteBrowseUnit> Units { get; }
        public DateTime NewestExam { get; }

        public int ExamCount
        {
            get
            {
                return System.Linq.Enumerable.Count(System.Linq.Enumerable.Distinct(
                    System.Linq.Enumerable.Select(
                        System.Linq.Enumerable.SelectMany(Units, unit => unit.Exams),
                        exam => exam.ExamKey)));
            }
        }

        public int UnitCount => Units.Count;

        public int SentCount
        {
            get
            {
                return System.Linq.Enumerable.Count(
                    Units,
                    unit => unit.Status == EyeSuiteUnitStatus.Sent ||
                            unit.Status == EyeSuiteUnitStatus.Saving ||
                            unit.Status == EyeSuiteUnitStatus.InCloud);
            }
        }

        public int WaitingCount
        {
            get
            {
                return System.Linq.Enumerable.Count(
                    Units,
                    unit => unit.Status == EyeSuiteUnitStatus.Waiting ||
                            unit.Status == EyeSuiteUnitStatus.WaitingForFellowEye);
            }
        }

        public int HeldCount
        {
            get
            {
                // A chart-held printout is waiting on the person deciding
                // as much as a held-back one is
                return System.Linq.Enumerable.Count(
                    Units,
                    unit => unit.Status == EyeSuiteUnitStatus.HeldBack ||
                            unit.Status == EyeSuiteUnitStatus.Moved ||
                            unit.Status == EyeSuiteUnitStatus.ChartHeld);
            }
        }

        // Every printout of the identity for the sent-trend scan.
        internal IReadOnlyList<EyeSuitePrintoutUnit> PersonUnits { get; }

        public int FailedCount
        {
            get { return System.Linq.Enumerable.Count(Units, unit => unit.Status == EyeSuiteUnitStatus.Failed); }
        }

        // What this patient's exams look like in DradeZa; only
        // the journal window fills it in
        public OptosAdvance.OptosAdvanceCloudPresence Cloud { get; set; }

        // The cloud patient this EyeSuite patient is filed under
        public Guid? CloudPatientId { get; set; }

        // The patient's open chart alert, if any
        public EyeSuiteChartHold ChartHold { get; set; }
    }

    public sealed class EyeSuiteBrowsePage
    {
        // A page without photos
        internal EyeSuiteBrowsePage(
            IReadOnlyList<EyeSuiteBrowsePatient> patients,
            int pageIndex,
            int pageCount,
            int totalPatients,
            int totalUnits)
            : this(patients, pageIndex, pageCount, totalPatients, totalUnits, 0)
        {
        }

        internal EyeSuiteBrowsePage(
            IReadOnlyList<EyeSuiteBrowsePatient> patients,
            int pageIndex,
            int pageCount,
            int totalPatients,
            int totalUnits,
            int totalPhotos)
        {
            TotalPhotos = totalPhotos;
            Patients = patients;
            PageIndex = pageIndex;
            PageCount = pageCount;
            TotalPatients = totalPatients;
            TotalUnits = totalUnits;
        }

        public IReadOnlyList<EyeSuiteBrowsePatient> Patients { get; }
        public int PageIndex { get; }
        public int PageCount { get; }
        public int TotalPatients { get; }
        public int TotalUnits { get; }
        public int TotalPhotos { get; }
        public bool HasPrevious => PageIndex > 0;
        public bool HasNext => PageIndex + 1 < PageCount;
    }
}
