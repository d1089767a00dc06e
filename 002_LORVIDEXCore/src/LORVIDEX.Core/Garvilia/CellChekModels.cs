/*
 * Builds the rows of a patient-and-picture browse view from captured facts. CellChekBrowseInput
 * bundles the exams, ledger facts, reservations, notes, manual sends and clock the rows are built
 * from. Each CellChekBrowsePicture derives its Status from those facts in a fixed order of
 * precedence, its SendMode from Status plus reservation, a busy manual send and identity, and its
 * tooltip from both. CellChekBrowsePatient groups pictures and counts them by status, and
 * CellChekBrowsePage holds one page of patients under the limits of a CellChekBrowseQuery.
 * FileState, ManualSend and the cloud fields of a picture are set after construction, so Status
 * and SendMode read whatever those fields hold when they are asked.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LORVIDEX.Core.Garvilia
{
    // What the queue remembers about a picture beyond where it stood last
    // poll. A note is remembered state, never a live probe, and expires by
    // its own clock.
    public sealed class CellChekPictureNote
    {
        /// <summary>
        /// A negative tick count is stored as tick 0 rather than rejected. A count above
        /// DateTime.MaxValue.Ticks still throws ArgumentOutOfRangeException.
        /// </summary>
        public CellChekPictureNote(CellChekPictureNoteKind kind, long retryAtUtcTicks)
        {
            Kind = kind;

            // Clamp BEFORE building the DateTime: negative ticks would throw.
            RetryAtUtc = new DateTime(Math.Max(0, retryAtUtcTicks), DateTimeKind.Utc);
        }

        /// <summary>
        /// Status reads Missing as FileMissing and every other kind as FileProblem. A TooLarge or
        /// ForeignFileName kind also leaves the picture with no send button.
        /// </summary>
        public CellChekPictureNoteKind Kind { get; }

        public DateTime RetryAtUtc { get; }
    }

    /// <summary>
    /// State and wording of one copy request. While it is busy, its picture offers no send and its
    /// tooltip reads 'Sending…'.
    /// </summary>
    public sealed class CellChekManualSend
    {
        public CellChekManualSend(CellChekManualSendState state, string text)
        {
            State = state;
            Text = text;
        }

        public CellChekManualSendState State { get; }

        public string Text { get; }

        /// <summary>
        /// Only Queued and Working count as busy. Any other state no longer blocks SendMode.
        /// </summary>
        public bool IsBusy
        {
            get { return State == CellChekManualSendState.Queued || State == CellChekManualSendState.Working; }
        }
    }

    /// <summary>
    /// Settable bundle of the inputs that rows are built from. No property has a default, so an
    /// unset collection or function is null.
    /// </summary>
    public sealed class CellChekBrowseInput
    {
        public IReadOnlyList<CellChekExam> Exams { get; set; }

        /// <summary>
        /// A picture given a ledger fact reads Sent, or InCloud when the fact is
        /// HandledWithoutSend, unless a reservation outranks it.
        /// </summary>
        public IReadOnlyDictionary<string, CellChekLedgerFact> Ledger { get; set; }

        /// <summary>
        /// A reserved picture reads as Saving, offers no send, and its tooltip says 'Sending…'.
        /// </summary>
        public IEnumerable<string> ReservedKeys { get; set; }

        // What the queue remembers about a picture beyond where it stood
        // last poll, and expires by its own clock.
        public IReadOnlyDictionary<string, CellChekPictureNote> Notes { get; set; }

        public Func<string, CellChekFileState> FileState { get; set; }

        // Each live copy request, keyed exactly like the site's own work
        // item, so one picture carries one state.
        public IReadOnlyDictionary<string, CellChekManualSend> ManualSends { get; set; }

        public LORVIDEX.Core.OptosLocal.OptosLocalBackfillWindow HistoryWindow { get; set; }

        public DateTime? CatchUpSinceLocal { get; set; }

        // Patients the caller is currently processing.
        public IReadOnlyCollection<string> HeldInScope { get; set; }

        public Func<CellChekExam, int> ExtraLinesPerExam { get; set; }

        public DateTime NowLocal { get; set; }
    }

    /// <summary>
    /// One eye's row under a patient. It holds facts fixed at construction plus file, manual-send
    /// and cloud fields set later, and it recomputes status, send mode and tooltip on every read.
    /// </summary>
    public sealed class CellChekBrowsePicture
    {
        private readonly bool mReserved;
        private readonly CellChekLedgerFact mLedger;

        // The clock the 'Sent' wording and its just-now test read. It is
        // read from the moment this row is built instead of DateTime.Now
        // at every use, so a reused row does not change its own text.
        private readonly DateTime mNowLocal;

        internal CellChekBrowsePicture(
            CellChekExam exam,
            CellChekEyeResult eye,
            CellChekPlanDecision? decision,
            CellChekParkReason parkReason,
            bool reserved,
            CellChekLedgerFact ledger,
            CellChekPictureNote note,
            int picturesNearby,
            bool inScope,
            DateTime nowLocal)
        {
            IsInScope = inScope;
            Key = CellChekTransferItem.KeyOf(exam, eye);
            ExamNumber = exam.Number;
            ExamDate = exam.ExamDate;
            Eye = eye.Eye;
            FileName = eye.CellImageFile;
            PlanDecision = decision;
            ParkReason = parkReason;
            // Any park reason other than None marks identity unresolved, which forces SendMode to
            // None even for a sent picture.
            IsIdentityResolved = parkReason == CellChekParkReason.None;
            mReserved = reserved;
            mLedger = ledger;
            Note = note;
            // Clamped to at least 1, so a caller passing 0 or a negative count still gets a row
            // that counts itself.
            PicturesNearby = Math.Max(1, picturesNearby);
            mNowLocal = nowLocal;

            // The ledger's clock is UTC; the row shows it in local time.
            if (ledger != null && !ledger.HandledWithoutSend)
            {
                // A fact handled without a send leaves SentLocal null. Negative ticks clamp to
                // tick 0, as they do in the note.
                SentLocal = new DateTime(Math.Max(0, ledger.IngestedUtcTicks), DateTimeKind.Utc)
                    .ToLocalTime();
            }
        }

        public string Key { get; }

        public int ExamNumber { get; }

        public DateTime ExamDate { get; }

        public string Eye { get; }

        public string FileName { get; }

        // Null is the plan's word that this eye has no cell picture: a
        // report-only exam is not an exception of any kind.
        public CellChekPlanDecision? PlanDecision { get; }

        public CellChekParkReason ParkReason { get; }

        // False when the exam's own identity errors keep it off every
        // send path.
        public bool IsIdentityResolved { get; }

        public CellChekPictureNote Note { get; }

        public DateTime? SentLocal { get; }

        /// <summary>
        /// Null when the row has no ledger fact.
        /// </summary>
        public int? CopyOfExam
        {
            get { return mLedger == null ? null : mLedger.CopyOfExam; }
        }

        public int PicturesNearby { get; }

        /// <summary>
        /// Set after construction. Status reads it only after the reservation, ledger, held and
        /// note tests, and only its Missing value changes the result.
        /// </summary>
        public CellChekFileState FileState { get; set; }

        public CellChekManualSend ManualSend { get; set; }

        public LORVIDEX.Core.OptosAdvance.OptosAdvanceCloudPresence Cloud { get; set; }

        public int CloudMatched { get; set; }

        public Guid? CloudImageId { get; set; }

        public bool HasCellPicture { get { return PlanDecision.HasValue; } }

        public string LogText
        {
            get
            {
                return "exam " + ExamNumber.ToString(System.Globalization.CultureInfo.InvariantCulture)
                       + " " + Eye;
            }
        }

        /// <summary>
        /// The precedence is fixed: no cell picture, then reserved, then ledger, then held, then a
        /// remembered note, then the live file state, then the lane. For example, a Held picture
        /// that has a ledger fact reads Sent, not HeldBack, because the ledger test comes first.
        /// </summary>
        public CellChekPictureStatus Status
        {
            get
            {
                if (!PlanDecision.HasValue)
                {
                    return CellChekPictureStatus.NoCellPicture;
                }

                // Reservation wins over a ledger fact, so a picture that was sent before but is
                // reserved again shows Saving.
                if (mReserved)
                {
                    return CellChekPictureStatus.Saving;
                }

                if (mLedger != null)
                {
                    return mLedger.HandledWithoutSend
                        ? CellChekPictureStatus.InCloud
                        : CellChekPictureStatus.Sent;
                }

                if (PlanDecision.Value == CellChekPlanDecision.Held)
                {
                    return CellChekPictureStatus.HeldBack;
                }

                // Already-known failures. The classification is the note's own.
                if (Note != null)
                {
                    return Note.Kind == CellChekPictureNoteKind.Missing
                        ? CellChekPictureStatus.FileMissing
                        : CellChekPictureStatus.FileProblem;
                }

                // Tested after the note, so a remembered failure keeps its own classification
                // whatever the file state now says.
                if (FileState == CellChekFileState.Missing)
                {
                    return CellChekPictureStatus.FileMissing;
                }

                // A picture outside the lane is said to be so, never 'waiting'.
                return IsInLane ? CellChekPictureStatus.Waiting : CellChekPictureStatus.OlderThanChoice;
            }
        }

        /// <summary>
        /// Reserved, busy or identity-unresolved rows never offer a send. Otherwise, waiting,
        /// out-of-lane and retryable file problems send now, and sent or in-cloud rows send again.
        /// </summary>
        public CellChekSendMode SendMode
        {
            get
            {
                if (mReserved
                    || (ManualSend != null && ManualSend.IsBusy)
                    || !IsIdentityResolved)
                {
                    return CellChekSendMode.None;
                }

                switch (Status)
                {
                    case CellChekPictureStatus.Waiting:
                    case CellChekPictureStatus.OlderThanChoice:
                        return CellChekSendMode.Now;
                    case CellChekPictureStatus.FileProblem:
                        // A FileProblem status only ever comes from a note. Size and foreign-name
                        // notes are not retried by hand, while other problem kinds may be.
                        if (Note != null
                            && (Note.Kind == CellChekPictureNoteKind.TooLarge
                                || Note.Kind == CellChekPictureNoteKind.ForeignFileName))
                        {
                            return CellChekSendMode.None;
                        }
                        return CellChekSendMode.Now;
                    case CellChekPictureStatus.Sent:
                    case CellChekPictureStatus.InCloud:
                        return CellChekSendMode.Again;
                    default:
                        return CellChekSendMode.None;
                }
            }
        }

        public bool CanSend { get { return SendMode != CellChekSendMode.None; } }

        // The button is enabled or not; WHY it is not lives in its own
        // tooltip.
        public string SendTooltip
        {
            get
            {
                // Saving and a busy manual send share one wording. This is tested before SendMode
                // because both make SendMode None, which would otherwise fall into the generic
                // text.
                if ((ManualSend != null && ManualSend.IsBusy) || Status == CellChekPictureStatus.Saving)
                {
                    return "Sending…";
                }

                switch (SendMode)
                {
                    case CellChekSendMode.Now:
                        if (Status == CellChekPictureStatus.OlderThanChoice)
                        {
                            return "Send this picture now. Pictures older than 'Also bring in exams from' "
                                   + "are not sent by themselves.";
                        }
                        return Status == CellChekPictureStatus.FileProblem
                            ? "Try this picture again now."
                            : "Send this picture now instead of waiting for its turn.";
                    case CellChekSendMode.Again:
                        return "Send this picture again. DradeZa then holds a second copy.";
                    default:
                        // A sent picture that is blocked from a resend by its park reason names
                        // that reason instead of the generic text.
                        if (!IsIdentityResolved
                            && (Status == CellChekPictureStatus.Sent
                                || Status == CellChekPictureStatus.InCloud))
                        {
                            return "Not sent again: " + CellChekBrowse.HeldWords(ParkReason) + ".";
                        }
                        return CellChekBrowse.ReasonText(this);
                }
            }
        }

        // The site's migration lane: in today's schedule, or the oldest
        // the scan still bothers with.
        internal bool IsInLane
        {
            get
            {
                // Comparing a null PlanDecision with an enum value gives false, so a report-only
                // eye is never in the lane.
                return PlanDecision == CellChekPlanDecision.PendingToday
                       || PlanDecision == CellChekPlanDecision.PendingHistory;
            }
        }

        internal bool IsInScope { get; }

        internal DateTime NowLocal { get { return mNowLocal; } }
    }

    /// <summary>
    /// One patient's group of picture rows. Name parts are trimmed, blank ones become null, and
    /// every count is recomputed from Pictures on each read.
    /// </summary>
    public sealed class CellChekBrowsePatient
    {
        internal CellChekBrowsePatient(
            string key,
            CellChekExam sample,
            IReadOnlyList<CellChekBrowsePicture> pictures)
        {
            Key = key;
            LastName = string.IsNullOrWhiteSpace(sample.LastName) ? null : sample.LastName.Trim();
            FirstName = string.IsNullOrWhiteSpace(sample.FirstName) ? null : sample.FirstName.Trim();

            // Kept raw: whether it is PLAUSIBLE is a fact about this exam
            // next to its neighbours, and HasUsableIdentity is where that
            // judgement is told to a user.
            DateOfBirth = sample.DateOfBirth;
            Pictures = pictures;
            // Max throws on an empty list, so a patient must be built with at least one picture.
            NewestExam = pictures.Max(picture => picture.ExamDate);
        }

        public string Key { get; }

        public string LastName { get; }

        public string FirstName { get; }

        public DateTime? DateOfBirth { get; }

        /// <summary>
        /// For example, last name 'A' and a null first name gives 'A', while 'A' and 'B' gives 'A,
        /// B'.
        /// </summary>
        public string DisplayName
        {
            get
            {
                if (LastName == null && FirstName == null)
                {
                    return "(no name in CellChek)";
                }

                return LastName == null || FirstName == null
                    ? (LastName ?? FirstName)
                    : LastName + ", " + FirstName;
            }
        }

        // A date of birth that is not plausible beside the patient's
        // studies is a bad field.
        public bool HasUsableIdentity
        {
            // Both name parts must be non-blank, and the birth date must pass IsPlausibleBirthDate
            // against NewestExam.
            get { return LastName != null && FirstName != null
                         && CellChekIdentity.IsPlausibleBirthDate(DateOfBirth, NewestExam); }
        }

        public IReadOnlyList<CellChekBrowsePicture> Pictures { get; }

        public DateTime NewestExam { get; }

        /// <summary>
        /// Counts distinct exam numbers, so an exam with two eye rows counts once.
        /// </summary>
        public int ExamCount
        {
            get { return Pictures.Select(picture => picture.ExamNumber).Distinct().Count(); }
        }

        /// <summary>
        /// Rows without a cell picture are left out.
        /// </summary>
        public int PictureCount
        {
            get { return Pictures.Count(picture => picture.HasCellPicture); }
        }

        /// <summary>
        /// Saving and InCloud count with Sent, so a reserved picture already counts as sent.
        /// </summary>
        public int SentCount
        {
            get
            {
                return Pictures.Count(picture => picture.Status == CellChekPictureStatus.Sent
                                                 || picture.Status == CellChekPictureStatus.Saving
                                                 || picture.Status == CellChekPictureStatus.InCloud);
            }
        }

        public int WaitingCount
        {
            get { return Pictures.Count(picture => picture.Status == CellChekPictureStatus.Waiting); }
        }

        public int HeldCount
        {
            get { return Pictures.Count(picture => picture.Status == CellChekPictureStatus.HeldBack); }
        }

        public LORVIDEX.Core.OptosAdvance.OptosAdvanceCloudPresence Cloud { get; set; }

        public Guid? CloudPatientId { get; set; }
    }

    /// <summary>
    /// One page of patients plus totals across all pages. PageIndex is zero-based.
    /// </summary>
    public sealed class CellChekBrowsePage
    {
        internal CellChekBrowsePage(
            IReadOnlyList<CellChekBrowsePatient> patients,
            int pageIndex,
            int pageCount,
            int totalPatients,
            int totalPictures)
        {
            Patients = patients;
            PageIndex = pageIndex;
            PageCount = pageCount;
            TotalPatients = totalPatients;
            TotalPictures = totalPictures;
        }

        public IReadOnlyList<CellChekBrowsePatient> Patients { get; }

        public int PageIndex { get; }

        public int PageCount { get; }

        public int TotalPatients { get; }

        public int TotalPictures { get; }

        public bool HasPrevious { get { return PageIndex > 0; } }

        /// <summary>
        /// For example, index 2 of 3 pages gives 3 &lt; 3, which is false, so the last page has no
        /// next page.
        /// </summary>
        public bool HasNext { get { return PageIndex + 1 < PageCount; } }
    }

    /// <summary>
    /// Paging and filtering request. MaxPatients and MaxPictureLines start at 25 and 120 unless
    /// set.
    /// </summary>
    public sealed class CellChekBrowseQuery
    {
        public const int DefaultMaxPatients = 25;
        public const int DefaultMaxPictureLines = 120;

        public LORVIDEX.Core.OptosAdvance.OptosAdvanceBrowseWindow Window { get; set; }

        public CellChekBrowseFilter Filter { get; set; }

        public string Search { get; set; }

        public int MaxPatients { get; set; } = DefaultMaxPatients;

        public int MaxPictureLines { get; set; } = DefaultMaxPictureLines;

        public int PageIndex { get; set; }
    }
}
