using System;
using System.Collections.Generic;
using System.Globalization;

namespace LORVIDEX.Core.Edc
{
    public sealed class TrialKitScheduledForm
    {
        public string IntervalId { get; set; }
        public string IntervalName { get; set; }
        public string FormId { get; set; }
        public int FormStatus { get; set; }
        public DateTime? WindowStart { get; set; }
        public DateTime? WindowEnd { get; set; }
        /// <summary>The visit's recorded event date.</summary>
        public DateTime? RecordDate { get; set; }
    }

    public sealed class TrialKitVisitPick
    {
        public bool Found { get; set; }
        public bool Ambiguous { get; set; }
        public string IntervalId { get; set; }
        public string IntervalName { get; set; }
        public string CandidateVisits { get; set; }
        /// <summary>How the pick was made, or, when nothing was picked, an unscheduled declaration:
        /// TrialKitSchedule.OutOfWindowUnscheduledSignal or TrialKitSchedule.FormNotOfferedUnscheduledSignal.</summary>
        public string Signal { get; set; }
        public string RefusalReason { get; set; }
    }

    /// <summary>
    /// Chooses the visit interval of a subject's schedule that a captured image belongs to.
    /// The caller looks up the subject's scheduled forms and their status; this class only
    /// decides.
    /// </summary>
    public static class TrialKitSchedule
    {
        /// <summary>
        /// Signal: the form's visits have windows but the capture day lies outside all of them;
        /// the capture is declared unscheduled.
        /// </summary>
        public const string OutOfWindowUnscheduledSignal = "out-of-window-unscheduled";
        /// <summary>
        /// Signal: the form is not offered on any visit in the subject's schedule; the capture
        /// is declared unscheduled.
        /// </summary>
        public const string FormNotOfferedUnscheduledSignal = "form-not-offered-unscheduled";

        private const int NotCompletedFormStatus = -1;

        /// <summary>
        /// True when the pick is an accepted unscheduled declaration rather than a failed
        /// resolution (no interval, not ambiguous).
        /// </summary>
        public static bool SameDayAttachOnly(TrialKitVisitPick pick)
        {
            return pick != null && !pick.Found && !pick.Ambiguous
                && (string.Equals(pick.Signal, OutOfWindowUnscheduledSignal, StringComparison.Ordinal)
                    || string.Equals(pick.Signal, FormNotOfferedUnscheduledSignal, StringComparison.Ordinal));
        }

        /// <summary>
        /// Resend visit policy: a re-attach must go to the same event as the file's first attach.
        /// </summary>
        /// <returns>True when the fresh pick names the same event the first attach pinned;
        /// false when either is missing or they differ.</returns>
        public static bool ResendKeepsPin(string pinnedTransId, string freshTransId)
        {
            return !string.IsNullOrWhiteSpace(pinnedTransId)
                && !string.IsNullOrWhiteSpace(freshTransId)
                && string.Equals(pinnedTransId.Trim(), freshTransId.Trim(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Reads the capture day from a file name: the first '_', '-' or ' ' separated segment
        /// of the name without extension that is a yyyyMMdd date. A year before 2000 or a day
        /// more than two years from now is treated as no stamp.
        /// </summary>
        public static bool TryCaptureDayFromFileName(string fileName, out DateTime day)
        {
            day = default(DateTime);
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return false;
            }
            string stem = fileName;
            int dot = stem.LastIndexOf('.');
            if (dot > 0)
            {
                stem = stem.Substring(0, dot);
            }
            string[] segments = stem.Split(new[] { '_', '-', ' ' });
            for (int i = 0; i < segments.Length; i++)
            {
                string token = segments[i].Trim();
                DateTime parsed;
                if (token.Length == 8
                    && DateTime.TryParseExact(token, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)
                    && parsed.Year >= 2000
                    && parsed <= DateTime.UtcNow.AddYears(2))
                {
                    day = parsed.Date;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Parses a TrialKit date ('11-12-2024', month first) into the day it names,
        /// ignoring any time component.
        /// </summary>
        public static bool TryParseTrialKitDate(string text, out DateTime day)
        {
            day = default(DateTime);
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            string trimmed = text.Trim();
            string[] formats = { "MM-dd-yyyy", "M-d-yyyy", "MM/dd/yyyy", "M/d/yyyy", "yyyy-MM-dd" };
            if (DateTime.TryParseExact(trimmed, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out day))
            {
                day = day.Date;
                return true;
            }
            if (DateTime.TryParse(trimmed, CultureInfo.InvariantCulture, DateTimeStyles.None, out day))
            {
                day = day.Date;
                return true;
            }
            return false;
        }

        /// <summary>
        /// True when an entry's visit window covers the given calendar day.
        /// Entries with no window data never match.
        /// </summary>
        public static bool WindowContainsDay(TrialKitScheduledForm entry, DateTime day)
        {
            return entry != null && WindowContains(entry, day.Date);
        }

        private static List<TrialKitScheduledForm> MatchesForForm(IEnumerable<TrialKitScheduledForm> schedule, string formId)
        {
            List<TrialKitScheduledForm> matches = new List<TrialKitScheduledForm>();
            string wantForm = (formId ?? string.Empty).Trim();
            if (schedule != null && wantForm.Length > 0)
            {
                foreach (TrialKitScheduledForm entry in schedule)
                {
                    if (entry == null || string.IsNullOrWhiteSpace(entry.IntervalId))
                    {
                        continue;
                    }
                    if (!string.Equals((entry.FormId ?? string.Empty).Trim(), wantForm, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    matches.Add(entry);
                }
            }
            return matches;
        }

        /// <summary>
        /// The single entry satisfying test, or null when none or more than one do.
        /// </summary>
        private static TrialKitScheduledForm SingleOrNull(List<TrialKitScheduledForm> matches, Func<TrialKitScheduledForm, bool> test)
        {
            TrialKitScheduledForm found = null;
            foreach (TrialKitScheduledForm entry in matches)
            {
                if (test(entry))
                {
                    if (found != null)
                    {
                        return null;
                    }
                    found = entry;
                }
            }
            return found;
        }

        private static bool WindowContains(TrialKitScheduledForm entry, DateTime day)
        {
            if (entry.WindowStart == null && entry.WindowEnd == null)
            {
                return false;
            }
            DateTime low = (entry.WindowStart ?? entry.WindowEnd).Value.Date;
            DateTime high = (entry.WindowEnd ?? entry.WindowStart).Value.Date;
            return day >= low && day <= high;
        }

        private static TrialKitVisitPick Refused(List<TrialKitScheduledForm> candidates, string reason)
        {
            return new TrialKitVisitPick { Ambiguous = true, RefusalReason = reason, CandidateVisits = DescribeCandidates(candidates) };
        }

        /// <summary>
        /// Refusal naming every distinct visit in the subject's whole schedule.
        /// </summary>
        private static TrialKitVisitPick RefusedSubjectVisits(IEnumerable<TrialKitScheduledForm> schedule, string reason)
        {
            List<TrialKitScheduledForm> all = new List<TrialKitScheduledForm>();
            HashSet<string> seenVisits = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (schedule != null)
            {
                foreach (TrialKitScheduledForm entry in schedule)
                {
                    if (entry == null || string.IsNullOrWhiteSpace(entry.IntervalId))
                    {
                        continue;
                    }
                    if (!seenVisits.Add(entry.IntervalId.Trim()))
                    {
                        continue;
                    }
                    all.Add(entry);
                }
            }
            return Refused(all, reason);
        }
        
        private static string DescribeCandidates(List<TrialKitScheduledForm> candidates)
        {
            List<string> labels = new List<string>();
            foreach (TrialKitScheduledForm entry in candidates)
            {
                string label = (string.IsNullOrWhiteSpace(entry.IntervalName) ? "visit" : entry.IntervalName) + " (" + entry.IntervalId + ")";
                if (entry.WindowStart != null || entry.WindowEnd != null)
                {
                    DateTime low = (entry.WindowStart ?? entry.WindowEnd).Value.Date;
                    DateTime high = (entry.WindowEnd ?? entry.WindowStart).Value.Date;
                    label += " [" + low.ToString("MM-dd-yyyy", CultureInfo.InvariantCulture) + (high != low ? " – " + high.ToString("MM-dd-yyyy", CultureInfo.InvariantCulture) : "") + "]";
                }
                labels.Add(label);
            }
            return string.Join(", ", labels);
        }

        /// <summary>
        /// The declaration pick for an out-of-window capture. Never a pin.
        /// </summary>
        private static TrialKitVisitPick OutOfWindowUnscheduled()
        {
            return new TrialKitVisitPick { Signal = OutOfWindowUnscheduledSignal };
        }

        /// <summary>
        /// Picks the visit a capture of the given form belongs to: the recorded event date first,
        /// then the visit window covering the capture day, then the single open form entry.
        /// With outOfWindowUnscheduled set, a capture that no visit covers is declared
        /// unscheduled instead of refused.
        /// </summary>
        public static TrialKitVisitPick PickVisitForCapture(IEnumerable<TrialKitScheduledForm> schedule, string formId, DateTime? captureDay, bool outOfWindowUnscheduled = false)
        {
            List<TrialKitScheduledForm> candidates = MatchesForForm(schedule, formId);
            if (candidates.Count == 0)
            {
                if (!outOfWindowUnscheduled)
                {
                    return RefusedSubjectVisits(schedule, "form-not-offered");
                }
                return new TrialKitVisitPick { Signal = FormNotOfferedUnscheduledSignal };
            }
            DateTime? day = captureDay.HasValue ? captureDay.Value.Date : null;
            if (candidates.Count == 1)
            {
                TrialKitScheduledForm only = candidates[0];
                bool hasWindow = only.WindowStart != null || only.WindowEnd != null;
                if (day.HasValue && hasWindow && !WindowContains(only, day.Value))
                {
                    if (only.RecordDate != null && only.RecordDate.Value.Date == day.Value)
                    {
                        return Picked(only, "record-date");
                    }
                    if (!outOfWindowUnscheduled)
                    {
                        return Refused(candidates, "visit-out-of-window");
                    }
                    return OutOfWindowUnscheduled();
                }
                return Picked(only, "only-visit");
            }
            // Several visits offer this form: the capture date is the decider.
            if (day.HasValue)
            {
                TrialKitScheduledForm byRecordDate = SingleOrNull(candidates, entry => entry.RecordDate != null && entry.RecordDate.Value.Date == day.Value);
                if (byRecordDate != null)
                {
                    return Picked(byRecordDate, "record-date");
                }
                List<TrialKitScheduledForm> windowed = candidates.FindAll(entry => entry.WindowStart != null || entry.WindowEnd != null);
                if (windowed.Count > 0)
                {
                    List<TrialKitScheduledForm> containing = windowed.FindAll(entry => WindowContains(entry, day.Value));
                    if (containing.Count == 1)
                    {
                        return Picked(containing[0], "window");
                    }
                    if (containing.Count > 1)
                    {
                        return Refused(containing, "visit-window-overlap");
                    }
                    // Only when every candidate has a window and none covers the day is the
                    // capture declared out of window.
                    if (!outOfWindowUnscheduled || windowed.Count != candidates.Count)
                    {
                        return Refused(candidates, "visit-out-of-window");
                    }
                    return OutOfWindowUnscheduled();
                }
            }
            List<TrialKitScheduledForm> open = candidates.FindAll(entry => entry.FormStatus == NotCompletedFormStatus);
            if (open.Count == 1)
            {
                return Picked(open[0], "one-open");
            }
            if (open.Count == 0)
            {
                return Refused(candidates, "visit-candidates-taken");
            }
            return Refused(open, "visit-several-open");
        }

        /// <summary>
        /// Legacy per-form picker: the only visit offering the form, or the single open one
        /// when several do.
        /// </summary>
        public static TrialKitVisitPick PickIntervalForForm(IEnumerable<TrialKitScheduledForm> schedule, string formId)
        {
            List<TrialKitScheduledForm> matches = new List<TrialKitScheduledForm>();
            string wantForm = (formId ?? string.Empty).Trim();
            if (schedule != null && wantForm.Length > 0)
            {
                foreach (TrialKitScheduledForm entry in schedule)
                {
                    if (entry == null || string.IsNullOrWhiteSpace(entry.IntervalId))
                    {
                        continue;
                    }
                    if (!string.Equals((entry.FormId ?? string.Empty).Trim(), wantForm, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    matches.Add(entry);
                }
            }
            if (matches.Count == 0)
            {
                return new TrialKitVisitPick();
            }
            if (matches.Count == 1)
            {
                return Picked(matches[0]);
            }
            // Several visits offer this form: the open one is the capture's visit; never guess
            // between two open ones.
            List<TrialKitScheduledForm> open = new List<TrialKitScheduledForm>();
            foreach (TrialKitScheduledForm entry in matches)
            {
                if (entry.FormStatus == NotCompletedFormStatus)
                {
                    open.Add(entry);
                }
            }
            if (open.Count == 1)
            {
                return Picked(open[0]);
            }
            if (open.Count == 0)
            {
                return Refused(matches, "visit-candidates-taken");
            }
            return Refused(open, "visit-several-open");
        }

        private static TrialKitVisitPick Picked(TrialKitScheduledForm entry, string signal = null)
        {
            return new TrialKitVisitPick { Found = true, IntervalId = entry.IntervalId.Trim(), IntervalName = entry.IntervalName, Signal = signal };
        }
    }
}
