/*
 * Turns a list of CellChek exams into browser pages, status counts and user-facing wording. Page
 * filters exams by date window and search, builds one picture per eye through Build and Classify,
 * and keeps pictures that pass the status filter. It then groups the pictures by patient, sorts
 * them and cuts the list into pages by patient and line limits. Summarize runs the same Classify
 * step over every cell picture to count plan decisions. ApplyCloud later writes cloud-presence
 * facts onto an already built patient. The text methods read those fields to produce status,
 * reason, cloud and count wording.
 */
using LORVIDEX.Core.ImageNet5;
using LORVIDEX.Core.OptosAdvance;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LORVIDEX.Core.Garvilia
{
    /// <summary>Pages, filters and words the CellChek pictures for the browser.</summary>
    public static class CellChekBrowse
    {
        /// <summary>
        /// Equals EmptyFileStem followed by " later" and a full stop, which is what ReasonText
        /// gives for an empty file when no future retry time is shown.
        /// </summary>
        public const string EmptyFileSentence = "The picture file in CellChek's Image folder is empty (0 bytes). It is looked at again later.";
        /// <summary>
        /// The empty-file sentence cut before its ending, so LookedAgain can end it with either a
        /// clock time or " later".
        /// </summary>
        private const string EmptyFileStem = "The picture file in CellChek's Image folder is empty (0 bytes). It is looked at again";
        public const string ForeignFileNameSentence = "CellChek names a picture file that does not belong to this exam";

        /// <summary>
        /// Used when the query asks for zero or fewer patients per page.
        /// </summary>
        private const int DefaultMaxPatients = 25;
        /// <summary>
        /// Used when the query asks for zero or fewer lines per page; a line is one picture row or
        /// one extra line reported by ExtraLinesPerExam.
        /// </summary>
        private const int DefaultMaxPictureLines = 120;

        /// <summary>
        /// Only pictures of exams inside the window that match the search and pass the filter are
        /// kept. Each page starts a new patient, so a patient's pictures are never split across
        /// pages. The returned totals cover all kept patients, not only the shown page.
        /// </summary>
        public static CellChekBrowsePage Page(CellChekBrowseInput input, CellChekBrowseQuery query)
        {
            // A null query is allowed and falls back to defaults, but a null input is not.
            if (input == null) throw new ArgumentNullException("input");
            query = query ?? new CellChekBrowseQuery();
            int maxPatients = query.MaxPatients <= 0 ? DefaultMaxPatients : query.MaxPatients;
            int maxLines = query.MaxPictureLines <= 0 ? DefaultMaxPictureLines : query.MaxPictureLines;
            DateTime since = OptosAdvanceBrowse.SinceLocal(query.Window, input.NowLocal);
            // Null exams are dropped once here, so the grouping and the main loop never see them.
            List<CellChekExam> exams = (input.Exams ?? new CellChekExam[0]).Where(exam => exam != null).ToList();
            HashSet<string> reserved = Reserved(input);
            // Groups every exam, not only the ones shown, so Build can compare an exam with all of
            // the patient's exams when it works out identical pictures. The main loop looks keys
            // up here without a check, which holds because both use the same exam list and the
            // same PatientKey.
            Dictionary<string, List<CellChekExam>> examsByPatient = exams
                .GroupBy(exam => CellChekTransferPlanner.PatientKey(exam), StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.Ordinal);
            // The three dictionaries share the patient key: the kept pictures, the first exam that
            // added a picture (used as the patient's sample), and the extra lines summed over
            // shown exams.
            var picturesByPatient = new Dictionary<string, List<CellChekBrowsePicture>>(StringComparer.Ordinal);
            var samples = new Dictionary<string, CellChekExam>(StringComparer.Ordinal);
            var extraLines = new Dictionary<string, int>(StringComparer.Ordinal);

            foreach (CellChekExam exam in exams)
            {
                // Date and search are checked per exam; the status filter is checked per eye,
                // because each eye can have a different status.
                if (exam.ExamDate < since || !Matches(exam, query.Search)) continue;
                string key = CellChekTransferPlanner.PatientKey(exam);
                bool shown = false;
                foreach (CellChekEyeResult eye in exam.Eyes)
                {
                    CellChekBrowsePicture picture = Build(input, reserved, examsByPatient[key], exam, eye);
                    if (!PassesFilter(picture.Status, query.Filter)) continue;
                    List<CellChekBrowsePicture> pictures;
                    // The first picture that passes for a patient creates that patient's list and
                    // records this exam as the sample, so later exams of the same patient do not
                    // replace it.
                    if (!picturesByPatient.TryGetValue(key, out pictures))
                    {
                        pictures = new List<CellChekBrowsePicture>();
                        picturesByPatient.Add(key, pictures);
                        samples.Add(key, exam);
                    }
                    pictures.Add(picture);
                    shown = true;
                }
                // Extra lines are only counted for exams that added at least one picture. A
                // negative value from the callback counts as zero.
                if (shown && input.ExtraLinesPerExam != null)
                {
                    int extra;
                    extraLines.TryGetValue(key, out extra);
                    extraLines[key] = extra + Math.Max(0, input.ExtraLinesPerExam(exam));
                }
            }

            // Inside a patient, pictures run newest exam date first, then higher exam number, then
            // eye name in ordinal order. Patients run by their newest exam, with the key as an
            // ordinal tie-break so the order is stable between calls.
            List<CellChekBrowsePatient> patients = picturesByPatient
                .Select(pair => new CellChekBrowsePatient(pair.Key, samples[pair.Key], pair.Value
                    .OrderByDescending(picture => picture.ExamDate)
                    .ThenByDescending(picture => picture.ExamNumber)
                    .ThenBy(picture => picture.Eye, StringComparer.Ordinal)
                    .ToList()))
                .OrderByDescending(patient => patient.NewestExam)
                .ThenBy(patient => patient.Key, StringComparer.Ordinal)
                .ToList();

            // Greedy page split, where each entry is the index of a page's first patient. A new
            // page starts at the first patient, when the page already holds maxPatients, or when
            // this patient's lines would push the page past maxLines. Example with maxLines 120
            // and patients of 50, 60 and 20 lines: 50 starts page 0, 60 brings it to 110, and 20
            // would make 130, so page 1 starts at index 2. A single patient with more lines than
            // maxLines still gets a page of their own.
            var pageStarts = new List<int>();
            int patientsOnPage = 0;
            int linesOnPage = 0;
            for (int index = 0; index < patients.Count; index++)
            {
                int extra;
                extraLines.TryGetValue(patients[index].Key, out extra);
                int lines = patients[index].Pictures.Count + extra;
                if (patientsOnPage == 0 || patientsOnPage >= maxPatients || linesOnPage + lines > maxLines)
                {
                    pageStarts.Add(index);
                    patientsOnPage = 0;
                    linesOnPage = 0;
                }
                patientsOnPage++;
                linesOnPage += lines;
            }

            int pageCount = pageStarts.Count;
            // With no patients the page count is 0, the page stays empty and the index is whatever
            // ClampPageIndex gives for zero pages.
            int pageIndex = OptosAdvanceBrowsePage.ClampPageIndex(query.PageIndex, pageCount);
            var page = new List<CellChekBrowsePatient>();
            if (pageCount > 0)
            {
                int start = pageStarts[pageIndex];
                // A page ends where the next page starts; the last page ends at the end of the
                // patient list.
                int end = pageIndex + 1 < pageCount ? pageStarts[pageIndex + 1] : patients.Count;
                page = patients.GetRange(start, end - start);
            }
            return new CellChekBrowsePage(page, pageIndex, pageCount, patients.Count, patients.Sum(patient => patient.PictureCount));
        }

        /// <summary>
        /// Counts only eyes that have a cell image, ignoring window, search and filter. The exam
        /// total uses the list's Count, so it still includes any null entries that the loop skips.
        /// </summary>
        public static CellChekPlanCounts Summarize(CellChekBrowseInput input)
        {
            if (input == null) return CellChekPlanCounts.Empty;
            IReadOnlyList<CellChekExam> exams = input.Exams ?? new CellChekExam[0];
            HashSet<string> reserved = Reserved(input);
            int pictures = 0;
            int sent = 0;
            int pendingToday = 0;
            int pendingHistory = 0;
            int outsideWindow = 0;
            var parked = new Dictionary<CellChekParkReason, int>();

            foreach (CellChekExam exam in exams.Where(exam => exam != null))
            {
                // Eyes without a cell image are neither counted nor classified, so pachymetry-only
                // results never show up as pending.
                foreach (CellChekEyeResult eye in exam.Eyes.Where(eye => eye.HasCellImage))
                {
                    pictures++;
                    CellChekIdentity identity;
                    // Any decision other than the four named cases is counted as pending history.
                    switch (Classify(input, reserved, exam, eye, out identity))
                    {
                        case CellChekPlanDecision.AlreadySent:
                            sent++;
                            break;
                        case CellChekPlanDecision.Held:
                            int held;
                            // Held pictures are tallied by park reason, so the held total below
                            // also includes reasons beyond the three reported one by one.
                            parked.TryGetValue(identity.ParkReason, out held);
                            parked[identity.ParkReason] = held + 1;
                            break;
                        case CellChekPlanDecision.OutsideWindow:
                            outsideWindow++;
                            break;
                        case CellChekPlanDecision.PendingToday:
                            pendingToday++;
                            break;
                        default:
                            pendingHistory++;
                            break;
                    }
                }
            }

            // Returns zero for a park reason that never occurred, instead of throwing a
            // missing-key exception.
            Func<CellChekParkReason, int> parkedFor = reason =>
            {
                int count;
                return parked.TryGetValue(reason, out count) ? count : 0;
            };
            return new CellChekPlanCounts(exams.Count, pictures, sent, pendingToday, pendingHistory, outsideWindow,
                parked.Values.Sum(),
                parkedFor(CellChekParkReason.MissingName),
                parkedFor(CellChekParkReason.MissingOrInvalidBirthDate),
                parkedFor(CellChekParkReason.DeletedInCellChek),
                0);
        }

        /// <summary>
        /// Only pictures with a cell picture take part, and their cloud fields are overwritten.
        /// When the person was not found, every picture and the patient get the same presence.
        /// Otherwise each picture is matched on its own and the patient's presence is rolled up
        /// from the pictures.
        /// </summary>
        public static void ApplyCloud(CellChekBrowsePatient patient, CellChekPersonCloudFacts person, string deviceName)
        {
            if (patient == null || person == null) return;
            List<CellChekBrowsePicture> pictures = patient.Pictures.Where(picture => picture.HasCellPicture).ToList();

            if (!person.PatientFound)
            {
                // Unknown, Checking and PatientNotFound are passed through as they are; any other
                // status of a not-found person is shown as Failed.
                OptosAdvanceCloudPresence presence =
                    person.Status == OptosAdvanceCloudPresence.Unknown
                    || person.Status == OptosAdvanceCloudPresence.Checking
                    || person.Status == OptosAdvanceCloudPresence.PatientNotFound
                        ? person.Status
                        : OptosAdvanceCloudPresence.Failed;
                foreach (CellChekBrowsePicture picture in pictures)
                {
                    picture.Cloud = presence;
                    picture.CloudMatched = 0;
                    picture.CloudImageId = null;
                }
                patient.Cloud = presence;
                patient.CloudPatientId = null;
                return;
            }

            // One claimed set is kept for the whole patient and passed only to each picture's
            // second Evaluate call, so anything Evaluate records in it carries over to the
            // patient's later pictures.
            var claimed = new HashSet<Guid>();
            int present = 0;
            int partial = 0;
            foreach (CellChekBrowsePicture picture in pictures)
            {
                // First call: how many of the eye's pictures near the exam time are in the cloud,
                // with no claimed set. A held verdict means Present, some matches mean Partial,
                // and none means Absent.
                CellChekCloudVerdict verdict = CellChekCloudMatch.Evaluate(person.Facts, deviceName, picture.Eye, picture.ExamDate, picture.PicturesNearby, null);
                picture.CloudMatched = verdict.Matched;
                picture.Cloud = verdict.IsHeld
                    ? OptosAdvanceCloudPresence.Present
                    : verdict.Matched > 0 ? OptosAdvanceCloudPresence.Partial : OptosAdvanceCloudPresence.Absent;
                // Second call, made only when something matched: it asks for a single image using
                // the shared claimed set, and its first match supplies the image id shown for this
                // picture.
                CloudImageFact first = verdict.Matched > 0
                    ? CellChekCloudMatch.Evaluate(person.Facts, deviceName, picture.Eye, picture.ExamDate, 1, claimed).FirstMatch
                    : null;
                picture.CloudImageId = first != null ? first.ImageId : null;
                if (picture.Cloud == OptosAdvanceCloudPresence.Present) present++;
                else if (picture.Cloud == OptosAdvanceCloudPresence.Partial) partial++;
            }
            patient.CloudPatientId = person.PatientId;
            // The patient is Present only when there is at least one picture and every one is
            // Present. Example: three pictures, two Present and one Absent, gives Partial. No
            // pictures, or all Absent, gives Absent.
            patient.Cloud = pictures.Count > 0 && present == pictures.Count
                ? OptosAdvanceCloudPresence.Present
                : present + partial > 0 ? OptosAdvanceCloudPresence.Partial : OptosAdvanceCloudPresence.Absent;
        }

        /// <summary>
        /// An empty or blank search matches everything, even a null exam. Otherwise an exam matches
        /// on a name prefix (current culture, ignoring case), on an exact exam number, or on part
        /// of the CellChek patient id (ordinal, ignoring case).
        /// </summary>
        public static bool Matches(CellChekExam exam, string search)
        {
            string text = (search ?? string.Empty).Trim();
            if (text.Length == 0) return true;
            if (exam == null) return false;
            if (StartsWith(exam.LastName, text) || StartsWith(exam.FirstName, text)) return true;
            int number;
            // NumberStyles.None takes digits only, with no sign or thousands separators, so "042"
            // matches exam 42 but "-42" or "4,2" never match a number.
            if (int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out number) && exam.Number == number) return true;
            return !string.IsNullOrEmpty(exam.CellChekPatientId)
                && exam.CellChekPatientId.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Any filter value not listed, including the one labelled Everything, lets every status
        /// through. A status outside these lists, such as a picture without a cell image, only
        /// shows under such a filter.
        /// </summary>
        public static bool PassesFilter(CellChekPictureStatus status, CellChekBrowseFilter filter)
        {
            switch (filter)
            {
                case CellChekBrowseFilter.NotSentYet:
                    return status == CellChekPictureStatus.Waiting
                        || status == CellChekPictureStatus.OlderThanChoice
                        || status == CellChekPictureStatus.HeldBack
                        || status == CellChekPictureStatus.FileMissing
                        || status == CellChekPictureStatus.FileProblem;
                case CellChekBrowseFilter.WaitingToSend:
                    return status == CellChekPictureStatus.Waiting;
                case CellChekBrowseFilter.HeldBack:
                    return status == CellChekPictureStatus.HeldBack;
                case CellChekBrowseFilter.AlreadySent:
                    return status == CellChekPictureStatus.Sent
                        || status == CellChekPictureStatus.Saving
                        || status == CellChekPictureStatus.InCloud;
                default:
                    return true;
            }
        }

        /// <summary>
        /// The default label covers every filter that PassesFilter lets through entirely.
        /// </summary>
        public static string FilterLabel(CellChekBrowseFilter filter)
        {
            switch (filter)
            {
                case CellChekBrowseFilter.NotSentYet: return "Not sent yet";
                case CellChekBrowseFilter.WaitingToSend: return "Waiting to send";
                case CellChekBrowseFilter.HeldBack: return "Held back";
                case CellChekBrowseFilter.AlreadySent: return "Already sent";
                default: return "Everything";
            }
        }

        /// <summary>
        /// Short status for a picture row. Statuses not named here, including pictures without a
        /// cell image, fall to the pachymetry-only text.
        /// </summary>
        public static string StatusText(CellChekBrowsePicture picture)
        {
            if (picture == null) return string.Empty;
            switch (picture.Status)
            {
                case CellChekPictureStatus.Waiting:
                    // Only a PendingToday decision reads as today; any other decision, or a
                    // missing one, reads as history.
                    return picture.PlanDecision.GetValueOrDefault() == CellChekPlanDecision.PendingToday
                        ? "Waiting to send (today)"
                        : "Waiting to send (history, in line)";
                case CellChekPictureStatus.Saving:
                    return "Handed over, saving";
                case CellChekPictureStatus.Sent:
                    return "Sent from this PC, " + When(picture.SentLocal, picture.NowLocal);
                case CellChekPictureStatus.InCloud:
                    return "Already in DradeZa";
                case CellChekPictureStatus.OlderThanChoice:
                    return "Older than 'Also bring in exams from'";
                case CellChekPictureStatus.HeldBack:
                    return "Held back: " + HeldWords(picture.ParkReason);
                case CellChekPictureStatus.FileMissing:
                    return "Picture file not found";
                case CellChekPictureStatus.FileProblem:
                    // A file problem with no note, or with a note kind not listed, falls back to
                    // the generic hand-over failure.
                    if (picture.Note != null)
                    {
                        switch (picture.Note.Kind)
                        {
                            case CellChekPictureNoteKind.NotWholeJpeg: return "Not a whole JPEG";
                            case CellChekPictureNoteKind.TooLarge: return "Too large";
                            case CellChekPictureNoteKind.StillWriting: return "Still being written by CellChek";
                            case CellChekPictureNoteKind.EmptyFile: return "Picture file is empty (0 bytes)";
                            case CellChekPictureNoteKind.ForeignFileName: return "Picture file is not this exam's";
                            case CellChekPictureNoteKind.FolderSlow: return "CellChek folder slow";
                            case CellChekPictureNoteKind.ReadFailed: return "Couldn't read the picture";
                            case CellChekPictureNoteKind.CloudSlow: return "DradeZa slow to answer";
                        }
                    }
                    return "Couldn't hand it over";
                default:
                    return "Pachymetry only, no cell picture";
            }
        }

        /// <summary>
        /// Longer explanation for the same statuses as StatusText. File problems get a retry tail
        /// from Retry or LookedAgain when the picture's note has a future retry time.
        /// </summary>
        public static string ReasonText(CellChekBrowsePicture picture)
        {
            if (picture == null) return string.Empty;
            switch (picture.Status)
            {
                case CellChekPictureStatus.Waiting:
                    return picture.PlanDecision.GetValueOrDefault() == CellChekPlanDecision.PendingToday
                        ? "Waiting to send (today). Today's pictures always go first."
                        : "Waiting to send (history, in line). History goes patient by patient, after today's pictures.";
                case CellChekPictureStatus.Saving:
                    return "Handed over to DradeZa; the save to the chart has not finished yet.";
                case CellChekPictureStatus.Sent:
                    return "Sent from this PC, " + When(picture.SentLocal, picture.NowLocal) + ".";
                case CellChekPictureStatus.InCloud:
                    if (!picture.CopyOfExam.HasValue)
                        return "Already in DradeZa (found in the chart, not sent by this PC).";
                    string copyOf = picture.CopyOfExam.Value.ToString(CultureInfo.InvariantCulture);
                    return "Same picture as exam " + copyOf + " (CellChek saved this exam twice): it went once, under exam " + copyOf + ".";
                case CellChekPictureStatus.OlderThanChoice:
                    return "Older than 'Also bring in exams from'. Not sent unless you press Send now or widen that choice.";
                case CellChekPictureStatus.HeldBack:
                    // Pictures in scope are sent by themselves once fixed. Pictures out of scope
                    // need Send now after the fix, so the ending sentence differs.
                    string after = picture.IsInScope
                        ? " and it goes by itself."
                        : ", then press Send now (the exam is older than 'Also bring in exams from').";
                    switch (picture.ParkReason)
                    {
                        case CellChekParkReason.MissingName:
                            return "No name in CellChek. Add the name in CellChek" + after;
                        case CellChekParkReason.MissingOrInvalidBirthDate:
                            return "No usable birth date in CellChek (empty, 1900 or earlier, or not before the exam). Fix it in CellChek" + after;
                        case CellChekParkReason.DeletedInCellChek:
                            return "Deleted in CellChek. Not sent.";
                        default:
                            return "Not safe to send: CellChek has no usable name and birth date for it. Fix it in CellChek" + after;
                    }
                case CellChekPictureStatus.FileMissing:
                    return "CellChek lists this picture but the file is not in the Image folder" + Retry(picture, "looks again at") + ".";
                case CellChekPictureStatus.FileProblem:
                    if (picture.Note != null)
                    {
                        switch (picture.Note.Kind)
                        {
                            case CellChekPictureNoteKind.NotWholeJpeg:
                                return "Not a whole JPEG (CellChek may still be saving it)" + Retry(picture, "looks again at") + ".";
                            case CellChekPictureNoteKind.TooLarge:
                                return "Too large to send. Check the picture in CellChek" + Retry(picture, "looks again at") + ".";
                            case CellChekPictureNoteKind.StillWriting:
                                return "Still being written by CellChek" + Retry(picture, "looks again at") + ".";
                            case CellChekPictureNoteKind.EmptyFile:
                                // Example: "...It is looked at again at 14:30." when a retry time
                                // is still ahead, and otherwise exactly EmptyFileSentence.
                                return EmptyFileStem + LookedAgain(picture) + ".";
                            case CellChekPictureNoteKind.ForeignFileName:
                                return ForeignFileNameSentence + Retry(picture, "looks again at") + ".";
                            case CellChekPictureNoteKind.FolderSlow:
                                return "The CellChek folder did not answer in time (the PC, share or disk is slow or asleep)" + Retry(picture, "trying again at") + ".";
                            case CellChekPictureNoteKind.ReadFailed:
                                return "Couldn't read the picture from the CellChek folder" + Retry(picture, "trying again at") + ".";
                            case CellChekPictureNoteKind.CloudSlow:
                                return "DradeZa did not answer the already-there check in time, so nothing was sent" + Retry(picture, "trying again at") + ".";
                        }
                    }
                    // Reached when there is no note or the note kind has no case above.
                    return "Couldn't hand it over" + Retry(picture, "trying again at") + ". If this stays, sign out and in again, or restart DradeZa.";
                default:
                    return "Pachymetry only, no cell picture. Nothing to send.";
            }
        }

        /// <summary>
        /// Pictures without a cell picture have no cloud text. Statuses not named here, such as
        /// Failed, show the could-not-check text.
        /// </summary>
        public static string CloudText(CellChekBrowsePicture picture)
        {
            if (picture == null || !picture.HasCellPicture) return string.Empty;
            switch (picture.Cloud)
            {
                case OptosAdvanceCloudPresence.Checking:
                    return "checking…";
                case OptosAdvanceCloudPresence.Present:
                    return "in DradeZa";
                case OptosAdvanceCloudPresence.Partial:
                    // Example: 2 matched out of 3 nearby pictures gives "2 of 3 pictures of this
                    // eye at this time in DradeZa".
                    return picture.CloudMatched.ToString(CultureInfo.CurrentCulture) + " of "
                        + picture.PicturesNearby.ToString(CultureInfo.CurrentCulture)
                        + " pictures of this eye at this time in DradeZa";
                case OptosAdvanceCloudPresence.Absent:
                    return "not in DradeZa";
                case OptosAdvanceCloudPresence.PatientNotFound:
                    return "patient not in DradeZa yet";
                case OptosAdvanceCloudPresence.Unknown:
                    return string.Empty;
                default:
                    return "? couldn't check DradeZa";
            }
        }

        /// <summary>
        /// Example: "1 exam · 3 pictures · 2 sent · 1 waiting". The held-back part is only appended
        /// when the held count is above zero.
        /// </summary>
        public static string CountsText(CellChekBrowsePatient patient)
        {
            if (patient == null) return string.Empty;
            string text = Count(patient.ExamCount, "exam", "exams")
                + " · " + Count(patient.PictureCount, "picture", "pictures")
                + " · " + patient.SentCount.ToString(CultureInfo.CurrentCulture) + " sent"
                + " · " + patient.WaitingCount.ToString(CultureInfo.CurrentCulture) + " waiting";
            if (patient.HeldCount <= 0) return text;
            return text + " · " + patient.HeldCount.ToString(CultureInfo.CurrentCulture) + " held back";
        }

        /// <summary>
        /// Warns about duplicates when the cloud already has the picture. It explains a sent
        /// picture the chart lacks, and otherwise asks a neutral question.
        /// </summary>
        public static string ConfirmSendAgainText(CellChekBrowsePicture picture)
        {
            if (picture != null && picture.Cloud == OptosAdvanceCloudPresence.Present)
                return "DradeZa already has this picture. Sending again adds a second copy.";
            if (picture != null && picture.Cloud == OptosAdvanceCloudPresence.Absent && picture.Status == CellChekPictureStatus.Sent)
                return "Sent from this PC, " + When(picture.SentLocal, picture.NowLocal) + ", but the chart does not show it. It may still be saving, or it was deleted.";
            return "Send this picture again? If DradeZa already has it, this adds a second copy.";
        }

        /// <summary>
        /// Gives a clock time only for a picture in the lane with a note whose retry time is still
        /// ahead; every other case reads " later".
        /// </summary>
        private static string LookedAgain(CellChekBrowsePicture picture)
        {
            if (picture.Note != null && picture.IsInLane)
            {
                DateTime retryLocal = picture.Note.RetryAtUtc.ToLocalTime();
                if (retryLocal > picture.NowLocal)
                    return " at " + retryLocal.ToString("t", CultureInfo.CurrentCulture);
            }
            return " later";
        }

        /// <summary>
        /// Reasons not listed fall to the combined name and birth date wording, the same fallback
        /// ReasonText uses.
        /// </summary>
        internal static string HeldWords(CellChekParkReason reason)
        {
            switch (reason)
            {
                case CellChekParkReason.MissingName: return "no name in CellChek";
                case CellChekParkReason.MissingOrInvalidBirthDate: return "no usable birth date in CellChek";
                case CellChekParkReason.DeletedInCellChek: return "deleted in CellChek";
                case CellChekParkReason.NoPicture: return "no cell picture";
                default: return "no usable name and birth date in CellChek";
            }
        }

        /// <summary>
        /// A picture whose eye has no cell image is built without a plan decision, note or ledger
        /// fact, with a count of 1 and out of scope. Every other picture is classified, then given
        /// its note, scope, reserved flag and identical-picture count.
        /// </summary>
        private static CellChekBrowsePicture Build(CellChekBrowseInput input, HashSet<string> reserved,
            IEnumerable<CellChekExam> samePatient, CellChekExam exam, CellChekEyeResult eye)
        {
            string key = CellChekTransferItem.KeyOf(exam, eye);
            CellChekLedgerFact fact = null;
            if (input.Ledger != null) input.Ledger.TryGetValue(key, out fact);

            if (!eye.HasCellImage)
                return new CellChekBrowsePicture(exam, eye, null, CellChekParkReason.NoPicture, false, null, null, 1, false, input.NowLocal);

            CellChekIdentity identity;
            CellChekPlanDecision decision = Classify(input, reserved, exam, eye, out identity);
            CellChekPictureNote note = null;
            if (input.Notes != null) input.Notes.TryGetValue(key, out note);

            // A picture is in scope when its exam date falls inside the planner's window, or when
            // its key is in HeldInScope even though the date is outside.
            bool inScope = CellChekTransferPlanner.IsInScope(exam.ExamDate, input.NowLocal, input.HistoryWindow, input.CatchUpSinceLocal)
                || IsRemembered(input, key);
            var picture = new CellChekBrowsePicture(exam, eye, decision,
                (identity ?? CellChekIdentity.Resolve(exam, eye)).ParkReason,
                reserved.Contains(key), fact, note,
                CellChekIdenticalPictures.PicturesNeeded(samePatient, exam, eye.Eye, null,
                    copyKey =>
                    {
                        CellChekLedgerFact copy;
                        return input.Ledger != null && input.Ledger.TryGetValue(copyKey, out copy) && copy.CopyOfExam.HasValue;
                    },
                    fact == null || !fact.CopyOfExam.HasValue),
                inScope, input.NowLocal);

            // File state is only asked for when a lookup is supplied and the eye names an image
            // file.
            if (input.FileState != null && !string.IsNullOrWhiteSpace(eye.CellImageFile))
                picture.FileState = input.FileState(eye.CellImageFile);

            CellChekManualSend manualSend;
            if (input.ManualSends != null && input.ManualSends.TryGetValue(key, out manualSend))
                picture.ManualSend = manualSend;
            return picture;
        }

        /// <summary>
        /// A picture counts as known to the planner when its key is reserved or has a ledger entry;
        /// the ledger value itself is not used here.
        /// </summary>
        private static CellChekPlanDecision Classify(CellChekBrowseInput input, HashSet<string> reserved,
            CellChekExam exam, CellChekEyeResult eye, out CellChekIdentity identity)
        {
            string key = CellChekTransferItem.KeyOf(exam, eye);
            CellChekLedgerFact fact;
            bool known = reserved.Contains(key) || (input.Ledger != null && input.Ledger.TryGetValue(key, out fact));
            return CellChekTransferPlanner.Classify(exam, eye, known, input.NowLocal, input.HistoryWindow,
                input.CatchUpSinceLocal, IsRemembered(input, key), out identity);
        }

        private static bool IsRemembered(CellChekBrowseInput input, string key)
        {
            // Checks for an empty collection first, so the membership search only runs when there
            // is something to search.
            return input.HeldInScope != null && input.HeldInScope.Count > 0 && Enumerable.Contains(input.HeldInScope, key);
        }

        private static HashSet<string> Reserved(CellChekBrowseInput input)
        {
            // Null keys are dropped and matching is ordinal, the same way the ledger and note keys
            // are looked up.
            return new HashSet<string>((input.ReservedKeys ?? Enumerable.Empty<string>()).Where(key => key != null), StringComparer.Ordinal);
        }

        /// <summary>
        /// Returns nothing unless the picture is in the lane and has a note. A future retry reads
        /// like "; looks again at 14:30". A past or current one drops " at" from the words, giving
        /// "; looks again on the next pass".
        /// </summary>
        private static string Retry(CellChekBrowsePicture picture, string words)
        {
            if (picture.Note == null || !picture.IsInLane) return string.Empty;
            DateTime retryLocal = picture.Note.RetryAtUtc.ToLocalTime();
            if (retryLocal > picture.NowLocal)
                return "; " + words + " " + retryLocal.ToString("t", CultureInfo.CurrentCulture);
            return "; " + words.Replace(" at", string.Empty) + " on the next pass";
        }

        /// <summary>
        /// A missing time reads "earlier". A time on today's date shows only the short clock time,
        /// and any other day shows short date and time.
        /// </summary>
        private static string When(DateTime? local, DateTime nowLocal)
        {
            if (!local.HasValue) return "earlier";
            if (local.Value.Date == nowLocal.Date)
                return local.Value.ToString("t", CultureInfo.CurrentCulture);
            return local.Value.ToString("g", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Only exactly 1 takes the singular, so 0 reads "0 exams".
        /// </summary>
        private static string Count(int value, string one, string many)
        {
            return value.ToString(CultureInfo.CurrentCulture) + " " + (value == 1 ? one : many);
        }

        /// <summary>
        /// Leading spaces in the stored name are trimmed before the prefix check; an empty or null
        /// name never matches.
        /// </summary>
        private static bool StartsWith(string value, string prefix)
        {
            return !string.IsNullOrEmpty(value) && value.Trim().StartsWith(prefix, StringComparison.CurrentCultureIgnoreCase);
        }
    }
}
