/*
 * Builds the read-only view of photos waiting to be uploaded. Each photo line turns its
 * evaluation, optional note and optional manual send into a Status. From that Status it derives a
 * send mode, a short status text and a longer reason. A visit groups the lines of one exam key and
 * totals them into counts, key lists and refusal wording for its own buttons. A patient groups
 * visits. Every derived value is recomputed on each read, so changes to ManualSend or Cloud after
 * construction show up at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.OptosAdvance;

namespace LORVIDEX.Core.EyeSuite.Imaging
{
    /// <summary>
    /// One photo as a person sees it. Photo is read without a null check by almost every getter, so
    /// it must be non-null; Note and ManualSend are null-checked wherever they are used.
    /// </summary>
    public sealed class EyeSuiteImageLine
    {
        /// <summary>
        /// When false, SendMode is always None, whatever the status.
        /// </summary>
        private readonly bool mManualItem;

        internal EyeSuiteImageLine(EyeSuiteImageEvaluation photo, EyeSuiteImageNote note, EyeSuiteManualSend manual, bool manualItem)
        {
            Photo = photo;
            Note = note;
            ManualSend = manual;
            mManualItem = manualItem;
        }

        public EyeSuiteImageEvaluation Photo
        {
            get;
        }

        public string Key
        {
            // These keys are what the visit's SendNowKeys and SendAgainKeys lists return.
            get { return Photo.Key; }
        }

        public uint ImageKey
        {
            get { return Photo.Image.ImageKey; }
        }

        public uint ExamKey
        {
            get { return Photo.Image.ExamKey; }
        }

        public DateTime? CapturedAt
        {
            get { return Photo.Image.CaptureTime; }
        }

        public string EyeText
        {
            get { return EyeSuiteImageRecord.EyeTextOf(Photo.Image.Eye); }
        }

        // What kind of file this is, in words the person knows: "JPG", "GIF video";
        // "no type" when EyeSuite did not write the type down.
        public string TypeText
        {
            get
            {
                // The extension is normalized and upper-cased, so "jpg" becomes "JPG". A video
                // returns before the edited flag is looked at, so an edited video never says
                // "edited", and a video with no extension reads "no type video".
                string extension = EyeSuiteImageGate.Normalized(Photo.Image.Extension).ToUpperInvariant();

                if (extension.Length == 0)
                {
                    extension = "no type";
                }

                if (EyeSuiteImageGate.KindOf(Photo.Image) == EyeSuiteImageFileKind.Video)
                {
                    return extension + " video";
                }

                return Photo.Image.IsEdited ? extension + ", edited in EyeSuite" : extension;
            }
        }

        // The size recorded for the photo; a photo handled without sending has no recorded size.
        public long? SentBytes
        {
            get
            {
                // A missing ledger, a photo handled without sending, or a size of zero or less all
                // give null, so zero bytes is never shown as a size.
                if (Photo.Ledger == null || Photo.Ledger.HandledWithoutSend || Photo.Ledger.RecordBytes <= 0L)
                {
                    return null;
                }

                return Photo.Ledger.RecordBytes;
            }
        }

        public EyeSuiteImageNote Note
        {
            get;
        }

        public EyeSuiteManualSend ManualSend
        {
            get;
            set;
        }

        public OptosAdvanceCloudPresence Cloud
        {
            get;
            set;
        }

        public Guid? CloudImageId
        {
            get;
            set;
        }

        /// <summary>
        /// The checks run in order of precedence. Saving is tested before the plain AlreadySent
        /// case so a handed-over photo is not shown as Sent. MovedToAnotherPatient is tested before
        /// the general Held case. Every sent, held or paused decision is resolved before the note
        /// is looked at, so a note never overrides them. A note does override Settling,
        /// OutsideWindow and WaitingForPrintoutHistory: for example, a Settling photo with a file
        /// note reads Failed.
        /// </summary>
        public EyeSuiteImageStatus Status
        {
            get
            {
                if (Photo.HandedOver && Photo.Decision == EyeSuiteImageDecision.AlreadySent)
                {
                    return EyeSuiteImageStatus.Saving;
                }

                if (Photo.Decision == EyeSuiteImageDecision.Held && Photo.Hold == EyeSuiteImageHold.MovedToAnotherPatient)
                {
                    return EyeSuiteImageStatus.Moved;
                }

                if (Photo.Decision == EyeSuiteImageDecision.AlreadySent)
                {
                    return Photo.InCloud ? EyeSuiteImageStatus.InCloud : EyeSuiteImageStatus.Sent;
                }

                if (Photo.Decision == EyeSuiteImageDecision.Held)
                {
                    return EyeSuiteImageStatus.HeldBack;
                }

                if (Photo.Decision == EyeSuiteImageDecision.Paused)
                {
                    return EyeSuiteImageStatus.Paused;
                }

                // Every note kind other than ChartUncertain maps to Failed, including CloudSlow
                // and RowCheckFailed; StatusText later words those two as waiting rather than as
                // failed.
                if (Note != null)
                {
                    return Note.Kind == EyeSuiteImageNoteKind.ChartUncertain ? EyeSuiteImageStatus.ChartHeld : EyeSuiteImageStatus.Failed;
                }

                switch (Photo.Decision)
                {
                    case EyeSuiteImageDecision.Settling:
                        return EyeSuiteImageStatus.Settling;
                    case EyeSuiteImageDecision.OutsideWindow:
                        return EyeSuiteImageStatus.OlderThanChoice;
                    case EyeSuiteImageDecision.WaitingForPrintoutHistory:
                        return EyeSuiteImageStatus.WaitingForPrintouts;
                    default:
                        return EyeSuiteImageStatus.Waiting;
                }
            }
        }

        public EyeSuiteSendMode SendMode
        {
            get
            {
                // While a manual send is busy there is no button at all, even for a manual item,
                // so a second send cannot start from this line.
                if ((ManualSend != null && ManualSend.IsBusy) || !mManualItem)
                {
                    return EyeSuiteSendMode.None;
                }

                // Finished states offer Send again and unfinished ones offer Send now. Saving
                // falls to the default and gets no button, because the save is still in progress.
                switch (Status)
                {
                    case EyeSuiteImageStatus.Sent:
                    case EyeSuiteImageStatus.InCloud:
                    case EyeSuiteImageStatus.Moved:
                    case EyeSuiteImageStatus.ChartHeld:
                        return EyeSuiteSendMode.Again;
                    case EyeSuiteImageStatus.HeldBack:
                        // Only these six hold reasons offer Send now; any other hold reason leaves
                        // the line with no button.
                        return Photo.Hold == EyeSuiteImageHold.ImageNumberReused
                            || Photo.Hold == EyeSuiteImageHold.FileTooLarge
                            || Photo.Hold == EyeSuiteImageHold.FileAltered
                            || Photo.Hold == EyeSuiteImageHold.FileUnavailable
                            || Photo.Hold == EyeSuiteImageHold.SaveRetryingFromUnsaved
                            || Photo.Hold == EyeSuiteImageHold.SaveFailedNeedsPerson
                                ? EyeSuiteSendMode.Now
                                : EyeSuiteSendMode.None;
                    case EyeSuiteImageStatus.Paused:
                        // Whether a paused photo can be sent by hand is decided by
                        // EyeSuiteSendLock from the pause reason.
                        return EyeSuiteSendLock.AllowsManualSend(Photo.PauseReason) ? EyeSuiteSendMode.Now : EyeSuiteSendMode.None;
                    case EyeSuiteImageStatus.Waiting:
                    case EyeSuiteImageStatus.Settling:
                    case EyeSuiteImageStatus.OlderThanChoice:
                    case EyeSuiteImageStatus.Failed:
                    case EyeSuiteImageStatus.WaitingForPrintouts:
                        return EyeSuiteSendMode.Now;
                    default:
                        return EyeSuiteSendMode.None;
                }
            }
        }

        public string StatusText
        {
            get
            {
                // The manual send's own text wins whenever it has a state and non-empty text; only
                // then is the status wording hidden.
                if (ManualSend != null && ManualSend.State != EyeSuiteManualSendState.None && !string.IsNullOrEmpty(ManualSend.Text))
                {
                    return ManualSend.Text;
                }

                switch (Status)
                {
                    case EyeSuiteImageStatus.Saving:
                        return "Saving";
                    case EyeSuiteImageStatus.Sent:
                        return Photo.ChangedSinceSent ? "Sent · changed in EyeSuite since" : "Sent";
                    case EyeSuiteImageStatus.InCloud:
                        return "Already in DradeZa";
                    case EyeSuiteImageStatus.Moved:
                        return "Sent · moved to another patient since";
                    case EyeSuiteImageStatus.HeldBack:
                        // A recorded save failure supplies its own text in place of the generic
                        // "Held back:" wording built from the hold reason.
                        return Photo.SaveFailure != null
                            ? Photo.SaveFailure.StatusText
                            : "Held back: " + EyeSuiteImageIdentity.HoldWords(Photo.Hold);
                    case EyeSuiteImageStatus.Paused:
                        return "Paused";
                    case EyeSuiteImageStatus.ChartHeld:
                        return "Held back: " + (Note != null && Note.ChartHold != null
                            ? Note.ChartHold.Words
                            : "the chart in DradeZa is not certain");
                    case EyeSuiteImageStatus.Failed:
                        // Three wordings are chosen by note kind: CloudSlow, RowCheckFailed, and
                        // anything else, including a null note, which reads as a failed hand-over.
                        if (Note == null || Note.Kind != EyeSuiteImageNoteKind.File)
                        {
                            return Note != null && Note.Kind == EyeSuiteImageNoteKind.CloudSlow
                                ? "Waiting: DradeZa's check did not answer"
                                : Note != null && Note.Kind == EyeSuiteImageNoteKind.RowCheckFailed
                                    ? "Waiting: EyeSuite's database did not answer"
                                    : "Not sent yet: the hand-over failed";
                        }

                        // ProblemWords can return null, and then the generic phrase is used
                        // instead.
                        return "Waiting: " + (EyeSuiteImageFile.ProblemWords(Note.FileProblem) ?? "the file could not be used");
                    case EyeSuiteImageStatus.Settling:
                        return "Waiting a moment (just taken)";
                    case EyeSuiteImageStatus.OlderThanChoice:
                        return "Older than 'Also bring in exams from'";
                    case EyeSuiteImageStatus.WaitingForPrintouts:
                        return "Waiting: visual fields go first";
                    default:
                        return "Waiting to send";
                }
            }
        }

        /// <summary>
        /// ReasonText is the longer explanation for the current Status. Unlike StatusText, it
        /// ignores ManualSend.
        /// </summary>
        public string ReasonText
        {
            get
            {
                switch (Status)
                {
                    case EyeSuiteImageStatus.HeldBack:
                        // For a held photo, HoldSentence is told whether the photo is in scope or
                        // from today. Moved uses the overload without that flag.
                        return EyeSuiteImageIdentity.HoldSentence(Photo.Hold, Photo.InScope || Photo.IsToday);
                    case EyeSuiteImageStatus.Moved:
                        return EyeSuiteImageIdentity.HoldSentence(Photo.Hold);
                    case EyeSuiteImageStatus.ChartHeld:
                        return Note != null && Note.ChartHold != null
                            ? Note.ChartHold.Sentence.Replace("printout", "photo")
                            : "The chart in DradeZa is not certain. Press Send again to send it anyway (you are asked to confirm).";
                    case EyeSuiteImageStatus.Failed:
                        return Note == null || Note.Kind != EyeSuiteImageNoteKind.File
                            ? "Not sent yet. It is tried again by itself; Send now tries at once."
                            : Note.FileProblem == EyeSuiteImageFileProblem.FolderUnreachable
                                ? "EyeSuite's photos folder can't be reached from this PC. Choose the folder EyeSuite saves photos in (EyeSuite card > Photos folder). It is looked for again by itself."
                                : "Not sent yet: " + (EyeSuiteImageFile.ProblemWords(Note.FileProblem) ?? "the file could not be used") + ". It is looked at again by itself.";
                    case EyeSuiteImageStatus.Settling:
                        return "Just taken: it waits 2 minutes in case EyeSuite moves it to another eye or patient, then goes by itself. Send now sends it at once (EyeSuite's row is checked again first).";
                    case EyeSuiteImageStatus.OlderThanChoice:
                        return "Photos older than 'Also bring in exams from' are not sent by themselves. Send now sends this one.";
                    case EyeSuiteImageStatus.WaitingForPrintouts:
                        return "Older photos go after the older visual fields are all sent.";
                    case EyeSuiteImageStatus.Paused:
                        return "Sending is paused. The line at the top of the EyeSuite card says why.";
                    case EyeSuiteImageStatus.Sent:
                        return Photo.ChangedSinceSent
                            ? "Sent. EyeSuite changed this photo since (eye, visit or file). It is not sent again by itself; Send again sends it as it is now."
                            : "Sent from this PC.";
                    case EyeSuiteImageStatus.InCloud:
                        return "DradeZa already had this photo, so it was not sent.";
                    case EyeSuiteImageStatus.Saving:
                        return "Handed to DradeZa; the save is not finished yet.";
                    default:
                        return "Goes by itself.";
                }
            }
        }
    }

    /// <summary>
    /// The photos of one exam key. Capture times are read once in the constructor, so When and
    /// Newest do not follow later changes.
    /// </summary>
    public sealed class EyeSuiteImageVisit
    {
        internal EyeSuiteImageVisit(uint examKey, IReadOnlyList<EyeSuiteImageLine> photos)
        {
            ExamKey = examKey;
            Photos = photos;

            // Photos without a capture time are left out. When is the earliest capture and Newest
            // the latest: captures at 09:00 and 09:30 give When 09:00 and Newest 09:30. If no
            // photo has a capture time, When is null and Newest is DateTime.MinValue, which puts
            // such a visit last in any newest-first order.
            DateTime[] captures = photos.Where(photo => photo.CapturedAt != null)
                .Select(photo => photo.CapturedAt.Value)
                .ToArray();

            When = captures.Length == 0 ? null : captures.Min();
            Newest = captures.Length == 0 ? DateTime.MinValue : captures.Max();
        }

        public uint ExamKey
        {
            get;
        }

        public DateTime? When
        {
            get;
        }

        internal DateTime Newest
        {
            get;
        }

        public IReadOnlyList<EyeSuiteImageLine> Photos
        {
            get;
        }

        // The eyes the visit's photos are for, in a fixed order.
        public string EyesText
        {
            get
            {
                // Duplicate eye texts are dropped, then OD sorts first, OS second and any other
                // text after them. OrderBy is stable, so other texts keep their first-seen order;
                // eyes OS, OD, OS give "OD, OS".
                List<string> eyes = Photos.Select(photo => photo.EyeText)
                    .Distinct()
                    .OrderBy(eye => eye == "OD" ? 0 : eye == "OS" ? 1 : 2)
                    .ToList();

                return string.Join(", ", eyes);
            }
        }

        public int SentCount
        {
            // Saving and InCloud count as sent alongside Sent.
            get { return Photos.Count(photo => photo.Status == EyeSuiteImageStatus.Sent || photo.Status == EyeSuiteImageStatus.Saving || photo.Status == EyeSuiteImageStatus.InCloud); }
        }

        public int HeldCount
        {
            // Moved and ChartHeld count as held alongside HeldBack.
            get { return Photos.Count(photo => photo.Status == EyeSuiteImageStatus.HeldBack || photo.Status == EyeSuiteImageStatus.Moved || photo.Status == EyeSuiteImageStatus.ChartHeld); }
        }

        public int WaitingCount
        {
            // Waiting is the remainder, so Paused, Failed, Settling and every other status land
            // here. For example, 5 photos with 2 sent and 1 held give 2 waiting.
            get { return Photos.Count - SentCount - HeldCount; }
        }

        public string SummaryText
        {
            // For example "5 photos: 2 sent, 2 waiting, 1 held". Only the photo total is made
            // singular, when it is 1; every number uses current-culture digit grouping.
            get { return Count(Photos.Count, "photo", "photos") + ": " + Number(SentCount) + " sent, " + Number(WaitingCount) + " waiting, " + Number(HeldCount) + " held"; }
        }

        public IReadOnlyList<string> SendNowKeys
        {
            // SendMode is evaluated again for each photo, and a new list is built on every read.
            get { return Photos.Where(photo => photo.SendMode == EyeSuiteSendMode.Now).Select(photo => photo.Key).ToList(); }
        }

        public IReadOnlyList<string> SendAgainKeys
        {
            get { return Photos.Where(photo => photo.SendMode == EyeSuiteSendMode.Again).Select(photo => photo.Key).ToList(); }
        }

        // The photos behind the visit's own Send again button. A photo that is already
        // in DradeZa is kept out of a whole-visit send; it is sent again
        // deliberately, on its own line and the person's own word.
        public IReadOnlyList<string> VisitSendAgainKeys
        {
            // Only photos that would take Send again and that the cloud side is known not to have,
            // or that are chart-held without a Present answer, are included.
            get { return Photos.Where(photo => photo.SendMode == EyeSuiteSendMode.Again && IsMissingFromCloud(photo)).Select(photo => photo.Key).ToList(); }
        }

        // How many sent photos DradeZa already had, out of SendAgainKeys — counted apart,
        // so the visit's button can say what happened to the photos it kept out.
        public int VisitSendAgainAlreadyThere
        {
            // Counts the photos that take Send again and that the cloud side reports as Present.
            get { return Photos.Count(photo => photo.SendMode == EyeSuiteSendMode.Again && photo.Cloud == OptosAdvanceCloudPresence.Present); }
        }

        // Why the visit's Send again has nothing it could send, said so the button can tell it
        // instead of going quiet; null when it has photos to send. "Already there" is shown when
        // DradeZa actually has them; otherwise — DradeZa's own check had no answer —
        // it is said plainly rather than guessed.
        public string VisitSendAgainRefusal
        {
            get
            {
                if (VisitSendAgainKeys.Count > 0)
                {
                    return null;
                }

                // Here no photo qualifies for the visit's Send again. The wording depends on why
                // the Again photos were kept out.
                int again = SendAgainKeys.Count;

                // Only when every Again photo is Present does the "already there" message appear.
                // For example, 3 Again photos all Present give "All 3 photos of this visit are in
                // DradeZa already…".
                if (again > 0 && VisitSendAgainAlreadyThere == again)
                {
                    return (again == 1 ? "This photo is" : "All " + again.ToString("N0", CultureInfo.CurrentCulture) + " photos of this visit are") + " in DradeZa already, so none was sent again. To send a second copy on purpose, press Show photos and use that photo's own Send again.";
                }

                // A single Again photo whose presence is still Unknown or Checking picks the "not
                // answered yet" wording. For example, 2 Again photos with one Present and one
                // Unknown fail the all-Present test and land on this wording.
                return Photos.Any(photo => photo.SendMode == EyeSuiteSendMode.Again && (photo.Cloud == OptosAdvanceCloudPresence.Unknown || photo.Cloud == OptosAdvanceCloudPresence.Checking))
                    ? "DradeZa has not answered yet whether it has these photos, so none was sent again. Wait a moment and try again, or press Show photos and use a photo's own Send again."
                    : "DradeZa could not check whether it has these photos, so none was sent again. Press Show photos and use a photo's own Send again, or open the patient in DradeZa to see what is there.";
            }
        }

        /// <summary>
        /// Absent and PatientNotFound count as missing. A chart-held photo counts as missing unless
        /// the cloud side says Present, so one still Unknown or Checking is included.
        /// </summary>
        private static bool IsMissingFromCloud(EyeSuiteImageLine photo)
        {
            return photo.Cloud == OptosAdvanceCloudPresence.Absent
                || photo.Cloud == OptosAdvanceCloudPresence.PatientNotFound
                || (photo.Status == EyeSuiteImageStatus.ChartHeld && photo.Cloud != OptosAdvanceCloudPresence.Present);
        }

        public EyeSuiteSendMode SendMode
        {
            // Now outranks Again, so a visit with both kinds of photo shows Send now.
            get { return SendNowKeys.Count > 0 ? EyeSuiteSendMode.Now : (SendAgainKeys.Count > 0 ? EyeSuiteSendMode.Again : EyeSuiteSendMode.None); }
        }

        private static string Count(int value, string one, string many)
        {
            // The singular word is used only for exactly 1; 0 and every other count take the
            // plural.
            return Number(value) + " " + (value == 1 ? one : many);
        }

        private static string Number(int value)
        {
            return value.ToString("N0", CultureInfo.CurrentCulture);
        }
    }

    // One patient's photos: the visits, and the patient's photos with no visit of their own.
    public sealed class EyeSuiteImagePatientPhotos
    {
        /// <summary>
        /// PersonPhotos are evaluations outside any visit. They are not part of Newest, PhotoCount
        /// or Lines, which read only the visits.
        /// </summary>
        internal EyeSuiteImagePatientPhotos(string key, EyeSuiteImageRecord sample, IReadOnlyList<EyeSuiteImageVisit> visits, IReadOnlyList<EyeSuiteImageEvaluation> personPhotos)
        {
            Key = key;
            Sample = sample;
            Visits = visits;
            PersonPhotos = personPhotos;
        }

        public string Key
        {
            get;
        }

        // A representative photo of the patient, for the patient's name.
        public EyeSuiteImageRecord Sample
        {
            get;
        }

        public IReadOnlyList<EyeSuiteImageVisit> Visits
        {
            get;
        }

        public IReadOnlyList<EyeSuiteImageEvaluation> PersonPhotos
        {
            get;
        }

        public DateTime Newest
        {
            // DateTime.MinValue when there are no visits, or when no visit has a capture time,
            // because each such visit's Newest is already MinValue.
            get { return Visits.Count == 0 ? DateTime.MinValue : Visits.Max(visit => visit.Newest); }
        }

        public int PhotoCount
        {
            // Only photos inside visits are counted.
            get { return Visits.Sum(visit => visit.Photos.Count); }
        }

        public IEnumerable<EyeSuiteImageLine> Lines
        {
            // The sequence is lazy and runs again on each enumeration, in visit order, then photo
            // order within each visit.
            get { return Visits.SelectMany(visit => visit.Photos); }
        }
    }
}
