/*
 * Builds the printout browse, the cloud marks and the display words for each printout line, and
 * keeps no state of its own. Page evaluates the transfer plan once and keeps the units that pass
 * the date window, the search text and the status filter. It groups them by patient key, adds
 * patients that have only image rows, sorts them, and cuts the list into pages sized by patient
 * count and line count. ApplyCloud runs later on a patient that Page returned and reads the
 * SentTrendTimes that Page set on displayed patients. The text methods turn a line's status, hold,
 * pause or note into words, and Summarize gives the unfiltered counts.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LORVIDEX.Core.EyeSuite.Imaging;
using LORVIDEX.Core.ImageNet5;
using LORVIDEX.Core.OptosAdvance;

namespace LORVIDEX.Core.EyeSuite.Connector
{
    /// <summary>
    /// What the EyeSuite section shows: the filtered, paged browse of printouts
    /// per patient, the already-there marks, and the words for each line.
    /// Work, no UI: the form shows the page.
    /// </summary>
    public static class EyeSuiteBrowse
    {
        /// <summary>
        /// One page of the browse, filtered by the window, search and status filter.
        /// Patients newest exam first; a page holds up to MaxPatients patients and
        /// MaxLines lines (a patient is never split across pages). Trends sort
        /// after the same visit's printouts.
        /// </summary>
        public static EyeSuiteBrowsePage Page(EyeSuiteBrowseInput input, EyeSuiteBrowseQuery? query)
        {
            // A null Plan is reported under the input argument name as well.
            if (input == null || input.Plan == null)
                throw new ArgumentNullException(nameof(input));
            query ??= new EyeSuiteBrowseQuery();
            // Zero or negative limits fall back to the defaults, so MaxPatients 0 gives 25
            // patients per page and MaxLines -1 gives 120 lines.
            var maxPatients = query.MaxPatients <= 0 ? 25 : query.MaxPatients;
            var maxLines = query.MaxLines <= 0 ? 120 : query.MaxLines;
            var options = input.Plan.Options ?? new EyeSuitePlanOptions();
            // One clock reading from the plan drives the window test, line building and the status
            // words, so every line on a page agrees on "now".
            var now = input.Plan.NowLocal;
            // Patient sample and extra lines per patient: the interleave adds image
            // rows to the same patient.
            var patients = new Dictionary<string, List<EyeSuiteBrowseUnit>>(StringComparer.Ordinal);
            // Holds the first patient row seen for each key; it becomes the patient's header row,
            // and it is only added when the key is new, so it stays in step with the patients
            // dictionary.
            var samples = new Dictionary<string, EyeSuitePatientRow>(StringComparer.Ordinal);
            // Extra rows per patient, such as image rows. They count toward the page's line limit
            // but never enter the patient's Units list.
            var interleaveExamCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            // Evaluate runs once here; the filter loop, byPerson and TrendSortTimes all read this
            // same result.
            var all = EyeSuiteTransferPlanner.Evaluate(input.Plan);
            // byPerson groups every evaluated unit before any filtering, so a patient's
            // PersonUnits list holds all of their units even when the filter hides some; cloud
            // matching and sent trend times depend on that full list.
            var byPerson = all
                .GroupBy(e => EyeSuiteTransferPlanner.PatientKey(e.Unit), StringComparer.Ordinal)
                .ToDictionary(s => s.Key, s => s.Select(e => e.Unit).ToList(), StringComparer.Ordinal);
            foreach (var evaluated in all)
            {
                var unit = evaluated.Unit;
                // The window and search tests run on the raw unit before Build, so lines are only
                // built for survivors; the status filter has to come after Build because it reads
                // the built line's status.
                if (!InWindow(unit, query, now)) continue;
                if (!Matches(unit, query.Search)) continue;
                var line = Build(input, evaluated, now, options.FellowEyeWait);
                if (!PassesFilter(line.Status, query.Filter)) continue;
                var person = EyeSuiteTransferPlanner.PatientKey(unit);
                // The first line for a person creates that person's list and records their patient
                // row as the sample.
                if (patients.TryGetValue(person, out var lines)) lines.Add(line);
                else { lines = new List<EyeSuiteBrowseUnit> { line }; patients.Add(person, lines); samples.Add(person, unit.Patient); }
                // Only units that passed every filter add extra lines, and negative results are
                // clamped to 0. For example, two visible units that each report 2 extra rows give
                // that patient 4.
                if (input.ExtraLinesPerUnit != null)
                    interleaveExamCounts[person] = (interleaveExamCounts.TryGetValue(person, out var ek) ? ek : 0)
                        + Math.Max(0, input.ExtraLinesPerUnit(unit));
            }
            IReadOnlyDictionary<string, LORVIDEX.Core.EyeSuite.Imaging.EyeSuiteImagePatientPhotos>? photos = null;
            // With no image input, photos stays null, no photo-only patients are added and the
            // photo total is reported as 0.
            if (input.Images != null)
            {
                // The image side gets the same query, so its rows are filtered by its own window
                // and search rules.
                photos = LORVIDEX.Core.EyeSuite.Imaging.EyeSuiteImageBrowse.ByPatient(input.Images, query);
                foreach (var pair in photos)
                {
                    var personKey = pair.Key;
                    var patientPhotos = pair.Value;
                    // A patient who has photos but no visible printout gets an empty line list and
                    // a header row built from the photo sample. The gender comes from the image
                    // plan's map keyed by the sample's patient key, or null when there is no map
                    // or no entry.
                    if (!patients.ContainsKey(personKey))
                    {
                        patients.Add(personKey, new List<EyeSuiteBrowseUnit>());
                        samples.Add(personKey, EyeSuiteImageIdentity.PatientRowOf(patientPhotos.Sample,
                            input.Images.Plan?.PatientGenders != null && input.Images.Plan.PatientGenders.TryGetValue(patientPhotos.Sample.PatientKey, out var gender) ? gender : null)!);
                    }
                    // Each photo visit counts as one extra line for paging, added to any count
                    // from ExtraLinesPerUnit.
                    interleaveExamCounts[personKey] =
                        (interleaveExamCounts.TryGetValue(personKey, out var pk) ? pk : 0)
                        + patientPhotos.Visits.Count;
                }
            }
            // Trend times come from all evaluated units, not only the filtered ones, so a trend
            // still sorts at its visit even when that visit's printout is hidden.
            var trendSortTimes = TrendSortTimes(all);
            var people = patients
                .Select(p =>
                {
                    // Within a patient, lines sort by sort time, newest first, then non-trends
                    // before trends at the same time, then by key. For example, a trend whose
                    // visit printout was captured at 10:00 sorts at 10:00, right after that
                    // printout. With photos the byPerson lookup is guarded because photo-only
                    // patients have no printouts.
                    if (photos != null)
                        return new EyeSuiteBrowsePatient(p.Key, samples[p.Key],
                            (IReadOnlyList<EyeSuiteBrowseUnit>)p.Value
                                .OrderByDescending(line => SortTime(line, trendSortTimes))
                                .ThenBy(line => line.Unit.IsTrend ? 1 : 0)
                                .ThenBy(line => line.Key, StringComparer.Ordinal).ToList(),
                            byPerson.ContainsKey(p.Key) ? byPerson[p.Key] : new List<EyeSuitePrintoutUnit>(),
                            photos!.ContainsKey(p.Key) ? photos[p.Key] : null);
                    // Without photos every key in patients came from the filter loop, so byPerson
                    // always has it. Patients are then ordered by NewestExam, newest first, with
                    // ties broken by key.
                    return new EyeSuiteBrowsePatient(p.Key, samples[p.Key],
                        (IReadOnlyList<EyeSuiteBrowseUnit>)p.Value
                            .OrderByDescending(line => SortTime(line, trendSortTimes))
                            .ThenBy(line => line.Unit.IsTrend ? 1 : 0)
                            .ThenBy(line => line.Key, StringComparer.Ordinal).ToList(),
                            byPerson[p.Key]);
                })
                .OrderByDescending(patient => patient.NewestExam)
                .ThenBy(patient => patient.Key, StringComparer.Ordinal)
                .ToList();
            // starts holds the index of each page's first patient and finally an end bound, so
            // page n covers starts[n] up to starts[n+1].
            var starts = new List<int>();
            var count = 0;
            var lineCount = 0;
            for (var i = 0; i < people.Count; i++)
            {
                interleaveExamCounts.TryGetValue(people[i].Key, out var extra);
                var lines = people[i].Units.Count + extra;
                // A page starts at the first patient, when the patient cap is reached, or when
                // this patient's lines would push past maxLines. With 100 lines used and maxLines
                // 120, a 30-line patient opens the next page. A patient larger than maxLines is
                // never split and sits alone on a page, because the patient after it trips the
                // line test.
                if (count == 0 || count >= maxPatients || lineCount + lines > maxLines)
                {
                    starts.Add(i);
                    count = 0;
                    lineCount = 0;
                }
                count++;
                lineCount += lines;
            }
            starts.Add(people.Count); // end bound of the last page
            // The page count passed here is starts.Count - 1, which is 0 when there are no
            // patients.
            var page = OptosAdvanceBrowsePage.ClampPageIndex(query.PageIndex, Math.Max(0, starts.Count - 1));
            var displayed = new List<EyeSuiteBrowsePatient>();
            // With no patients, starts holds only the end bound, so nothing is sliced and the page
            // is empty.
            if (starts.Count > 1)
            {
                var from = starts[page];
                var to = starts[page + 1];
                displayed = people.GetRange(from, to - from);
            }
            // Sent trend times from the plan's ledger and reserved keys.
            var sentTrends = new EyeSuiteSentTrends(input.Plan.DatabaseId,
                (input.Plan.Ledger?.Keys ?? Enumerable.Empty<string>()).Concat(input.Plan.ReservedKeys ?? Enumerable.Empty<string>()));
            // SentTrendTimes is only set on displayed patients, and only when the ledger or
            // reserved keys yield anything; otherwise it keeps the value the patient was
            // constructed with.
            if (sentTrends.Count > 0)
                foreach (var patient in displayed)
                    patient.SentTrendTimes = sentTrends.TimesFor(patient.PersonUnits);
            // The same clamp is applied again for the returned index. The patient, printout and
            // photo totals cover every page, not just this one, and the photo total is 0 when
            // there is no image input.
            return new EyeSuiteBrowsePage(displayed,
                OptosAdvanceBrowsePage.ClampPageIndex(query.PageIndex, Math.Max(0, starts.Count - 1)),
                starts.Count - 1, people.Count,
                people.Sum(patient => patient.UnitCount),
                photos == null ? 0 : people.Sum(patient => patient.Photos == null ? 0 : patient.Photos.PhotoCount));
        }

        /// <summary>When a line sorts: a trend at its visit printout's capture time,
        /// anything else at its own capture time.</summary>
        private static DateTime SortTime(EyeSuiteBrowseUnit line, IDictionary<string, DateTime> trendSortTimes)
        {
            // A trend found in the map sorts at its visit's earliest capture time. Every other
            // line uses its own capture time, and a missing time becomes DateTime.MinValue, which
            // places it last in the newest-first order.
            if (line.Unit.IsTrend && trendSortTimes.TryGetValue(line.Key, out var sent)) return sent;
            return line.CapturedAt ?? DateTime.MinValue;
        }

        /// <summary>
        /// The earliest capture time of a trend's visit printouts per trend printout,
        /// same patient, matched by <see cref="EyeSuiteTrendPrintouts.IsVisitPrintoutOf"/>.
        /// </summary>
        private static Dictionary<string, DateTime> TrendSortTimes(IEnumerable<EyeSuiteEvaluatedUnit> all)
        {
            // Keys are compared ignoring case here, so the later lookup by line key in SortTime
            // matches regardless of letter case.
            var trendTimes = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            // Non-trend units are indexed by their PatientKey property; a lookup returns an empty
            // sequence for a patient who has no visits.
            var visitsByPatient = all.Select(e => e.Unit).Where(u => !u.IsTrend).ToLookup(u => u.PatientKey);
            foreach (var trend in all.Select(e => e.Unit).Where(u => u.IsTrend))
            {
                DateTime? best = null;
                // Keeps the earliest capture among the matching visits that have a time. For
                // example, matching visits at 9:00 and 9:30 give 9:00.
                foreach (var visit in visitsByPatient[trend.PatientKey])
                    if (visit.CapturedAt.HasValue && EyeSuiteTrendPrintouts.IsVisitPrintoutOf(trend, visit))
                        if (!best.HasValue || visit.CapturedAt.Value < best.Value)
                            best = visit.CapturedAt.Value;
                // A trend with no timed matching visit is left out and falls back to its own
                // capture time. A repeated trend key keeps the last value written.
                if (best.HasValue) trendTimes[trend.Key] = best.Value;
            }
            return trendTimes;
        }

        /// <summary>The section footer's counts: the unfiltered browse's, evaluated once.</summary>
        public static EyeSuitePlanCounts Summarize(EyeSuiteBrowseInput input)
        {
            // Unlike Page, null input returns empty counts instead of throwing. Evaluate runs
            // again here, so these counts come from their own evaluation, and null exam entries
            // are not counted.
            if (input == null || input.Plan == null) return EyeSuitePlanCounts.Empty;
            return EyeSuiteTransferPlanner.CountsOf(
                EyeSuiteTransferPlanner.Evaluate(input.Plan),
                input.Plan.Exams == null ? 0 : input.Plan.Exams.Count(exam => exam != null));
        }

        /// <summary>Sets every unit's already-there state from one person's facts.</summary>
        public static void ApplyCloud(EyeSuiteBrowsePatient patient, EyeSuitePersonCloudFacts person, string? deviceName)
        {
            // Without a photo selector, image rows keep whatever cloud state they already had.
            ApplyCloud(patient, person, deviceName, null);
        }

        /// <summary>
        /// Sets every unit's already-there state from one person's facts, image
        /// rows included through their own photoDeviceOf selector.
        /// </summary>
        public static void ApplyCloud(EyeSuiteBrowsePatient patient, EyeSuitePersonCloudFacts person, string? deviceName,
            Func<EyeSuiteImageRecord, string?>? photoDeviceOf)
        {
            if (patient == null || person == null) return;
            // Image rows are updated only when both a selector and photos exist; the printout half
            // always runs.
            if (photoDeviceOf != null && patient.Photos != null)
                EyeSuiteImageBrowse.ApplyCloud(patient.Photos, person, photoDeviceOf);
            ApplyPrintoutCloud(patient, person, deviceName);
        }

        /// <summary>
        /// Printout half of the cloud mark (image rows read
        /// Photos.Cloud). When the patient is found but the
        /// printout matcher finds nothing, it reads "not in DradeZa", never
        /// "patient not found".
        /// </summary>
        private static void ApplyPrintoutCloud(EyeSuiteBrowsePatient patient, EyeSuitePersonCloudFacts person, string? deviceName)
        {
            // When the patient is not found, Unknown, Checking and PatientNotFound pass through as
            // they are and every other status becomes Failed. Image ids, other-route ids and chart
            // holds are then cleared on the patient and on each unit.
            if (!person.PatientFound)
            {
                var noPatient = person.Status == OptosAdvanceCloudPresence.Unknown
                    || person.Status == OptosAdvanceCloudPresence.Checking
                    || person.Status == OptosAdvanceCloudPresence.PatientNotFound
                    ? person.Status : OptosAdvanceCloudPresence.Failed;
                foreach (var unit in patient.Units)
                {
                    unit.Cloud = noPatient;
                    unit.CloudImageId = null;
                    unit.OtherRoutePdfId = null;
                }
                patient.Cloud = noPatient;
                patient.CloudPatientId = null;
                patient.ChartHold = null;
                foreach (var unit in patient.Units)
                    unit.CloudChartHold = null;
                return;
            }
            // The chart check is evaluated once and copied onto every unit, trends included.
            var hold = EyeSuiteChartCheck.Evaluate(person);
            patient.ChartHold = hold;
            // Matching uses the person's full unit list and the sent trend times, not only the
            // displayed lines, so hidden units can still take part in the matching.
            var matched = EyeSuiteCloudMatch.Assign(person.Facts, deviceName, patient.PersonUnits, patient.SentTrendTimes);
            var present = 0;
            var ours = 0;
            foreach (var unit in patient.Units)
            {
                // Trends are marked Unknown and are left out of the ours count, so they never
                // change the patient's rollup.
                if (unit.Unit.IsTrend)
                {
                    unit.Cloud = OptosAdvanceCloudPresence.Unknown;
                    unit.CloudImageId = null;
                    unit.OtherRoutePdfId = null;
                    unit.CloudChartHold = hold;
                    continue;
                }
                // ours counts the non-trend lines shown for this patient.
                ours++;
                var fact = matched.TryGetValue(unit.Key, out var f) ? f : null;
                unit.Cloud = fact != null ? OptosAdvanceCloudPresence.Present : OptosAdvanceCloudPresence.Absent;
                unit.CloudImageId = fact?.ImageId;
                // A PDF from another route is only looked for when no match was found for the
                // unit.
                unit.OtherRoutePdfId = fact == null ? EyeSuiteCloudMatch.FindOtherRoutePdf(person.Facts, deviceName, unit.Unit)?.ImageId : null;
                unit.CloudChartHold = hold;
                if (fact != null) present++;
            }
            patient.CloudPatientId = person.PatientId;
            // Rollup rule: no non-trend lines gives Unknown, all matched gives Present, some
            // matched gives Partial, none gives Absent. For example, 3 printouts with 2 matched
            // gives Partial.
            patient.Cloud = ours == 0 ? OptosAdvanceCloudPresence.Unknown
                : present == ours ? OptosAdvanceCloudPresence.Present
                : present > 0 ? OptosAdvanceCloudPresence.Partial
                : OptosAdvanceCloudPresence.Absent;
        }

        /// <summary>Manual Send's search rule: last or first name from the start,
        /// the exam number taken whole, or any part of the patient id.</summary>
        public static bool Matches(EyeSuitePrintoutUnit unit, string? search)
        {
            // An empty or blank search matches everything, even a null unit, because it returns
            // before the null check.
            var text = (search ?? string.Empty).Trim();
            if (text.Length == 0) return true;
            if (unit == null) return false;
            var patient = unit.Patient;
            // Names match by prefix on the trimmed value, ignoring case under the current culture.
            if (patient != null && (StartsWith(patient.LastName, text) || StartsWith(patient.FirstName, text)))
                return true;
            // NumberStyles.None accepts digits only, with no sign or spaces, and the exam number
            // must match whole. "12" does not match exam 123, but it still matches a patient id
            // such as "A123" through the substring test below.
            if (uint.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var examKey)
                && unit.Exams.Any(exam => exam.ExamKey == examKey))
                return true;
            // The patient id matches on any substring, ignoring case ordinally.
            return patient != null && !string.IsNullOrEmpty(patient.PatientId)
                && patient.PatientId.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// True when the unit's capture time falls inside the query's explicit date range or, when
        /// no range is set, inside the preset window ending now.
        /// </summary>
        public static bool InWindow(EyeSuitePrintoutUnit unit, EyeSuiteBrowseQuery? query, DateTime nowLocal)
        {
            if (unit == null) return false;
            query ??= new EyeSuiteBrowseQuery();
            // An explicit From or To replaces the preset window. Only dates are compared, with
            // both ends inclusive, so a capture at 23:00 on the To date still passes.
            if (query.FromLocal.HasValue || query.ToLocal.HasValue)
            {
                // With an explicit range, a unit without a capture time is always excluded.
                if (!unit.CapturedAt.HasValue) return false;
                if (query.FromLocal.HasValue && unit.CapturedAt.Value.Date < query.FromLocal.Value.Date) return false;
                if (query.ToLocal.HasValue && unit.CapturedAt.Value.Date > query.ToLocal.Value.Date) return false;
                return true;
            }
            // Without a range, a unit with no capture time shows only under the All window.
            if (!unit.CapturedAt.HasValue)
                return query.Window == OptosAdvanceBrowseWindow.All;
            // The window start from SinceLocal is inclusive.
            return unit.CapturedAt.Value >= OptosAdvanceBrowse.SinceLocal(query.Window, nowLocal);
        }

        /// <summary>
        /// The section's own filters: "Not sent yet" is what still has to
        /// go (waiting, older than the choice, held back, failed, paused or chart-held),
        /// "Held back" what will not go by itself.
        /// </summary>
        public static bool PassesFilter(EyeSuiteUnitStatus status, EyeSuiteBrowseFilter filter)
        {
            // Some statuses pass more than one filter: Moved shows under both Held back and
            // Already sent, and ChartHeld under both Not sent yet and Held back. Any filter
            // without a case lets every status through.
            switch (filter)
            {
                case EyeSuiteBrowseFilter.NotSentYet:
                    // ChartHeld is resolvable, so it is what is still to be done.
                    return status == EyeSuiteUnitStatus.Waiting || status == EyeSuiteUnitStatus.WaitingForFellowEye
                        || status == EyeSuiteUnitStatus.OlderThanChoice || status == EyeSuiteUnitStatus.HeldBack
                        || status == EyeSuiteUnitStatus.Failed || status == EyeSuiteUnitStatus.Paused
                        || status == EyeSuiteUnitStatus.ChartHeld;
                case EyeSuiteBrowseFilter.WaitingToSend:
                    return status == EyeSuiteUnitStatus.Waiting || status == EyeSuiteUnitStatus.WaitingForFellowEye;
                case EyeSuiteBrowseFilter.HeldBack:
                    return status == EyeSuiteUnitStatus.HeldBack || status == EyeSuiteUnitStatus.Moved
                        || status == EyeSuiteUnitStatus.ChartHeld;
                case EyeSuiteBrowseFilter.AlreadySent:
                    return status == EyeSuiteUnitStatus.Sent || status == EyeSuiteUnitStatus.Saving
                        || status == EyeSuiteUnitStatus.InCloud || status == EyeSuiteUnitStatus.Moved;
                case EyeSuiteBrowseFilter.Failed:
                    return status == EyeSuiteUnitStatus.Failed;
                default: return true;
            }
        }

        /// <summary>
        /// Any filter value without a case reads "Everything".
        /// </summary>
        public static string FilterLabel(EyeSuiteBrowseFilter filter)
        {
            switch (filter)
            {
                case EyeSuiteBrowseFilter.NotSentYet: return "Not sent yet";
                case EyeSuiteBrowseFilter.WaitingToSend: return "Waiting to send";
                case EyeSuiteBrowseFilter.HeldBack: return "Held back";
                case EyeSuiteBrowseFilter.AlreadySent: return "Already sent";
                case EyeSuiteBrowseFilter.Failed: return "Failed";
            }
            return "Everything";
        }

        /// <summary>
        /// A trend reads as its progression kind plus the program name in brackets, and a
        /// progression without a named case reads "Trend". Other lines read as an eye page, both
        /// eyes, or standard, with "eye unknown" when no eye is set. A line with a null Unit skips
        /// the trend and eye-page tests.
        /// </summary>
        public static string KindText(EyeSuiteBrowseUnit? line)
        {
            if (line == null) return string.Empty;
            if (line.Unit != null && line.Unit.IsTrend)
                return (line.Unit.Progression == EyeSuiteProgressionKind.ClusterTrend ? "Cluster trend"
                    : line.Unit.Progression == EyeSuiteProgressionKind.PolarTrend ? "Polar trend"
                    : line.Unit.Progression == EyeSuiteProgressionKind.Series ? "Series" : "Trend")
                    + " (" + EyeSuiteTrendPrintouts.ProgramName(line.Unit.TrendProgram) + ")";
            return line.Unit != null && line.Unit.IsEyePage ? "Eye page (" + (line.Eye ?? "eye unknown") + ")"
                : line.Kind == EyeSuitePrintoutKind.BothEyes ? "Both eyes"
                : "Standard (" + (line.Eye ?? "eye unknown") + ")";
        }

        /// <summary>
        /// Statuses without a case here, Failed among them, fall through to the note's kind.
        /// </summary>
        public static string StatusText(EyeSuiteBrowseUnit? line)
        {
            if (line == null) return string.Empty;
            switch (line.Status)
            {
                case EyeSuiteUnitStatus.Waiting:
                    // The visit-printout wait is tested before ChangedSinceSent, so a changed
                    // trend that is still waiting for its visit shows the visit wording.
                    if (line.PlanDecision == EyeSuitePlanDecision.WaitingForVisitPrintouts)
                        return "Waiting for the visit's printouts";
                    if (line.ChangedSinceSent) return "Changed in EyeSuite, new version waiting to send";
                    return line.PlanDecision == EyeSuitePlanDecision.PendingToday
                        ? "Waiting to send (today)" : "Waiting to send (history, in line)";
                case EyeSuiteUnitStatus.WaitingForFellowEye:
                    // The wait time is shown in the current culture's short time format.
                    return line.WaitsUntilLocal.HasValue
                        ? "Waiting for the other eye until " + line.WaitsUntilLocal.Value.ToString("t", CultureInfo.CurrentCulture)
                        : "Waiting for the other eye";
                case EyeSuiteUnitStatus.Saving: return "Handed over, saving";
                case EyeSuiteUnitStatus.Sent:
                    return "Sent from this PC, " + When(line.SentLocal, line.NowLocal)
                        + (line.ChangedSinceSent ? " (changed in EyeSuite since)" : "");
                case EyeSuiteUnitStatus.InCloud: return "Already in DradeZa";
                case EyeSuiteUnitStatus.OlderThanChoice: return "Older than 'Also bring in exams from'";
                case EyeSuiteUnitStatus.HeldBack: return "Held back: " + HeldWords(line.HoldReason);
                case EyeSuiteUnitStatus.Moved: return "Moved to another patient in EyeSuite after it was sent";
                // A pause reason without a case reads as a missing sent-list.
                case EyeSuiteUnitStatus.Paused:
                    switch (line.PauseReason)
                    {
                        case EyeSuitePauseReason.AnotherOffice: return "Paused: this EyeSuite database sent from another office";
                        case EyeSuitePauseReason.DatabaseChanged: return "History paused: not the EyeSuite database read before";
                        case EyeSuitePauseReason.NotConfirmed: return "Paused: confirm the office before the first send";
                    }
                    return "History paused: this PC's sent-list is missing";
                case EyeSuiteUnitStatus.ChartHeld:
                    return "Held back: " + (line.ChartHold == null ? "the chart in DradeZa is not certain" : line.ChartHold.Words);
            }
            // With no note, or a note kind without a case, the line reads the generic handover
            // failure.
            switch (line.Note?.Kind)
            {
                case EyeSuiteUnitNoteKind.OwnPrintoutHeld: return "Held back: " + EyeSuiteOwnPrintouts.HoldWords(line.Note.OwnHold);
                case EyeSuiteUnitNoteKind.DatabaseSlow: return "EyeSuite database slow";
                case EyeSuiteUnitNoteKind.ReadFailed: return "Couldn't read the exam";
                case EyeSuiteUnitNoteKind.PrintFailed: return "Couldn't make the printout";
                case EyeSuiteUnitNoteKind.CloudSlow: return "DradeZa slow to answer";
                default: return "Couldn't hand it over";
            }
        }

        /// <summary>
        /// Follows the same status order as StatusText but gives the long sentence for the line's
        /// reason row. Statuses without a case fall through to the note kind, and Retry appends
        /// when the next attempt is due.
        /// </summary>
        public static string ReasonText(EyeSuiteBrowseUnit? line)
        {
            if (line == null) return string.Empty;
            switch (line.Status)
            {
                case EyeSuiteUnitStatus.Waiting:
                    // As in StatusText, the visit wait is checked before ChangedSinceSent.
                    if (line.PlanDecision == EyeSuitePlanDecision.WaitingForVisitPrintouts)
                        return "EyeSuite's trend printout goes after the printouts of its newest visit. It waits until they are handed over or held back (a held one no longer holds the trend up; the trend then has its own checks).";
                    if (line.ChangedSinceSent)
                        return "An exam on this printout was changed in EyeSuite after it was sent. The new version goes next, under a new name.";
                    return line.PlanDecision == EyeSuitePlanDecision.PendingToday
                        ? "Waiting to send (today). Today's exams always go first."
                        : "Waiting to send (history, in line). History goes patient by patient, after today's exams.";
                case EyeSuiteUnitStatus.WaitingForFellowEye:
                    return "EyeSuite prints a right and a left eye examined the same day on one page. This exam waits"
                        + (line.WaitsUntilLocal.HasValue
                            ? " until " + line.WaitsUntilLocal.Value.ToString("t", CultureInfo.CurrentCulture)
                            : string.Empty)
                        + " for the other eye, then goes on its own page.";
                case EyeSuiteUnitStatus.Saving:
                    return "Handed over to DradeZa; the save to the chart has not finished yet.";
                case EyeSuiteUnitStatus.Sent:
                    return "Sent from this PC, " + When(line.SentLocal, line.NowLocal) + "."
                        + (line.ChangedSinceSent ? " An exam on it was changed in EyeSuite since; press Send again to send the new version." : string.Empty);
                case EyeSuiteUnitStatus.InCloud: return "Already in DradeZa (found in the chart, not sent by this PC).";
                case EyeSuiteUnitStatus.OlderThanChoice:
                    return "Older than 'Also bring in exams from'. Not sent unless you press Send now or widen that choice.";
                case EyeSuiteUnitStatus.HeldBack: return HeldSentence(line);
                case EyeSuiteUnitStatus.Moved:
                    // CanSendManually picks between the two Moved sentences: one for when a single
                    // page can be sent again, one for when the exams now belong to two patients.
                    return line.CanSendManually
                        ? "Sent from this PC, then EyeSuite moved the exam to another patient (or merged two patients). It is not sent again by itself: check the patient in EyeSuite, then press Send again to send it to that patient."
                        : "Sent from this PC, then EyeSuite moved one of its exams to another patient, so its exams now belong to two patients. It cannot be sent again as one page; check the exams in EyeSuite.";
                case EyeSuiteUnitStatus.Paused:
                    switch (line.PauseReason)
                    {
                        case EyeSuitePauseReason.AnotherOffice:
                            return "This EyeSuite database sent its printouts from another office before. Nothing goes until Options > Default Location is that office again, or someone presses Send from this office on the EyeSuite card.";
                        case EyeSuitePauseReason.DatabaseChanged:
                            return "The EyeSuite database at these settings is not the one DradeZa read before. History is paused so another database's exams never go by themselves. Today's exams still go. Check the card's settings, then press Send from this office.";
                        case EyeSuitePauseReason.NotConfirmed:
                            return "Nothing has gone from this EyeSuite database yet. It waits until someone checks the office (Options > Default Location) and the database, then presses Send from this office on the EyeSuite card.";
                    }
                    return "This PC has sent EyeSuite exams before, but its list of what it sent for this EyeSuite database is missing. History is paused so nothing goes twice. Today's exams still go. Press Send from this office on the EyeSuite card, or press Send now for one printout.";
                case EyeSuiteUnitStatus.ChartHeld:
                    // The recheck time goes between the hold sentence and the send-anyway
                    // instruction.
                    return (line.ChartHold == null ? "The chart in DradeZa is not certain, so the printout waits." : line.ChartHold.Sentence)
                        + ChartRecheck(line) + " To send it anyway, press Send again.";
            }
            switch (line.Note?.Kind)
            {
                case EyeSuiteUnitNoteKind.OwnPrintoutHeld:
                    return EyeSuiteOwnPrintouts.HoldSentence(line.Note.OwnHold) + Retry(line, "trying again at") + ".";
                case EyeSuiteUnitNoteKind.DatabaseSlow:
                    return "EyeSuite's database did not answer in time (the EyeSuite PC is off, asleep or busy)" + Retry(line, "trying again at") + ".";
                case EyeSuiteUnitNoteKind.ReadFailed:
                    return "Couldn't read this exam from EyeSuite's database" + Retry(line, "trying again at") + ".";
                case EyeSuiteUnitNoteKind.PrintFailed:
                    return "Couldn't make the printout from EyeSuite's saved results" + Retry(line, "trying again at") + ".";
                case EyeSuiteUnitNoteKind.CloudSlow:
                    return "DradeZa did not answer the already-there check in time, so nothing was sent" + Retry(line, "trying again at") + ".";
            }
            // Reached when there is no note or the note kind has no case.
            return "Couldn't hand it over" + Retry(line, "trying again at") + ". If this stays, sign out and in again, or restart DradeZa.";
        }

        /// <summary>
        /// Only Checking, Present, Absent, PatientNotFound and Unknown have their own words; any
        /// other value, Failed included, reads as a failed check. Unknown gives empty text, so the
        /// cell stays blank.
        /// </summary>
        public static string CloudText(EyeSuiteBrowseUnit? line)
        {
            if (line == null) return string.Empty;
            switch (line.Cloud)
            {
                case OptosAdvanceCloudPresence.Checking: return "checking…";
                case OptosAdvanceCloudPresence.Present: return "in DradeZa";
                case OptosAdvanceCloudPresence.Absent:
                    return line.OtherRoutePdfId.HasValue
                        ? "not in DradeZa (an Octopus PDF from another route is there that day)"
                        : "not in DradeZa";
                case OptosAdvanceCloudPresence.PatientNotFound: return "patient not in DradeZa yet";
                case OptosAdvanceCloudPresence.Unknown: return string.Empty;
                default: return "? couldn't check DradeZa";
            }
        }

        /// <summary>
        /// The printout and exam words follow Count's singular rule. Sent and waiting always show,
        /// even at 0, while held and failed only show when above 0, for example "1 printout · 3
        /// exams · 0 sent · 1 waiting".
        /// </summary>
        public static string CountsText(EyeSuiteBrowsePatient? patient)
        {
            if (patient == null) return string.Empty;
            var text = Count(patient.UnitCount, "printout", "printouts")
                + " · " + Count(patient.ExamCount, "exam", "exams")
                + " · " + patient.SentCount.ToString(CultureInfo.CurrentCulture) + " sent"
                + " · " + patient.WaitingCount.ToString(CultureInfo.CurrentCulture) + " waiting";
            if (patient.HeldCount > 0) text += " · " + patient.HeldCount.ToString(CultureInfo.CurrentCulture) + " held back";
            if (patient.FailedCount > 0) text += " · " + patient.FailedCount.ToString(CultureInfo.CurrentCulture) + " failed";
            return text;
        }

        /// <summary>
        /// The manual Send confirmation text: one sentence on why sending again
        /// may add a second copy, fitting the card's reason row.
        /// </summary>
        public static string ConfirmSendAgainText(EyeSuiteBrowseUnit? line)
        {
            // The checks run in order and the first one that matches wins: chart hold, changed
            // since sent, a recreated copy whose own PDF is now in the folder, present in the
            // cloud, sent but absent, then the generic question. A chart hold's sentence gets a
            // different ending depending on whether the line's status is ChartHeld.
            if (line?.ChartHold != null)
                return line.ChartHold.ConfirmSentence + (line.Status == EyeSuiteUnitStatus.ChartHeld
                    ? " Merge or correct the charts in Unified first if you can. Send it anyway?"
                    : " Send it again anyway?");
            if (line?.ChangedSinceSent == true)
                return "An exam on this printout was changed in EyeSuite after it was sent. Sending again adds the new version; the old one stays.";
            // Only a sent line whose source was Recreated and whose own printout is now in the
            // folder reaches this text; the reason phrase is added only when RecreatedBecause is
            // not None.
            if (line?.Status == EyeSuiteUnitStatus.Sent && line.SentSource == EyeSuitePrintoutSource.Recreated
                && line.OwnPrintoutInFolder)
                return "This printout went as DradeZa's recreated copy"
                    + (line.RecreatedBecause == EyeSuiteOwnHoldReason.None ? string.Empty
                        : " (EyeSuite's own printout couldn't be read: " + EyeSuiteOwnPrintouts.RecreatedReasonWords(line.RecreatedBecause) + ")")
                    + ". EyeSuite's own PDF is in the printouts folder now. Sending again adds it as a second printout on the chart; the recreated copy stays.";
            if (line?.Cloud == OptosAdvanceCloudPresence.Present)
                return "DradeZa already has this printout. Sending again adds a second copy.";
            // Needs both Absent and Sent; an absent line in any other status falls through to the
            // generic question.
            if (line?.Cloud == OptosAdvanceCloudPresence.Absent && line.Status == EyeSuiteUnitStatus.Sent)
                return "Sent from this PC, " + When(line.SentLocal, line.NowLocal) + ", but the chart does not show it. It may still be saving, or it was deleted.";
            return "Send this printout again? If DradeZa already has it, this adds a second copy.";
        }

        /// <summary>
        /// Short hold phrase for the status column; any reason without a case falls to the missing
        /// name and birth date phrase.
        /// </summary>
        public static string HeldWords(EyeSuiteHoldReason reason)
        {
            switch (reason)
            {
                case EyeSuiteHoldReason.NotStaticPerimetry: return "not a static visual field";
                case EyeSuiteHoldReason.ExamDeleted: return "exam deleted in EyeSuite";
                case EyeSuiteHoldReason.PerimetryRecordMissing: return "no exam data in EyeSuite";
                case EyeSuiteHoldReason.ExamUndecodable: return "exam data could not be read";
                case EyeSuiteHoldReason.EyeUnknown: return "no right or left eye in EyeSuite";
                case EyeSuiteHoldReason.MissingExamDate: return "no exam date in EyeSuite";
                case EyeSuiteHoldReason.ImplausibleExamDate: return "exam date in EyeSuite is not believable";
                case EyeSuiteHoldReason.ExamsOfTwoPatients: return "its exams now belong to two patients in EyeSuite";
                case EyeSuiteHoldReason.PatientRecordMissing: return "no patient record in EyeSuite";
                case EyeSuiteHoldReason.PatientDeleted: return "patient deleted in EyeSuite";
                case EyeSuiteHoldReason.MissingLastName: return "no last name in EyeSuite";
                case EyeSuiteHoldReason.MissingFirstName: return "no first name in EyeSuite";
                case EyeSuiteHoldReason.MissingOrInvalidBirthDate: return "no usable birth date in EyeSuite";
                case EyeSuiteHoldReason.ExamNumberReused: return "EyeSuite reused this exam number";
                case EyeSuiteHoldReason.MovedToAnotherPatient: return "moved to another patient in EyeSuite after it was sent";
                case EyeSuiteHoldReason.PageSpansTwoDays: return "its two exams are now on different days";
                case EyeSuiteHoldReason.UndefinedPatient: return "filed under EyeSuite's \"undefined patient\"";
                case EyeSuiteHoldReason.TrendNotReplicated: return "DradeZa does not make EyeSuite's trend printout of this program yet";
                case EyeSuiteHoldReason.SeriesLayoutUnconfirmed: return "Series waits: confirm the EyeSuite series settings on the card";
            }
            return "no usable name and birth date in EyeSuite";
        }

        /// <summary>
        /// Long hold sentence for the reason row. The then tail tells the user whether the fixed
        /// exam goes by itself (the line is in scope) or still needs Send now.
        /// </summary>
        private static string HeldSentence(EyeSuiteBrowseUnit line)
        {
            // Only the reasons the user can fix at the source take this tail: the missing names,
            // the birth date, the undefined patient, the series settings, and the fallback.
            var then = line.IsInScope ? " and it goes by itself." : ", then press Send now (the exam is older than 'Also bring in exams from').";
            switch (line.HoldReason)
            {
                case EyeSuiteHoldReason.NotStaticPerimetry:
                    return "A kinetic or other kind of exam. This version sends static visual fields only.";
                case EyeSuiteHoldReason.ExamDeleted:
                    return "Deleted in EyeSuite. Not sent.";
                case EyeSuiteHoldReason.PerimetryRecordMissing:
                    return "EyeSuite lists this exam but holds no exam data for it. Not sent.";
                case EyeSuiteHoldReason.ExamUndecodable:
                    return "DradeZa could not read this exam's data from EyeSuite, so it cannot make the printout. Not sent.";
                case EyeSuiteHoldReason.EyeUnknown:
                    return "EyeSuite does not say which eye this exam is. Not sent.";
                case EyeSuiteHoldReason.MissingExamDate:
                    return "EyeSuite has no date for this exam. Not sent.";
                case EyeSuiteHoldReason.ImplausibleExamDate:
                    return "EyeSuite's date for this exam is before 1990 or in the future. Check the EyeSuite PC's clock; not sent.";
                case EyeSuiteHoldReason.ExamsOfTwoPatients:
                    return "The exams on this printout were moved to different patients in EyeSuite after it was sent. Not sent again.";
                case EyeSuiteHoldReason.PatientRecordMissing:
                    return "EyeSuite has no patient record for this exam. Not sent.";
                case EyeSuiteHoldReason.PatientDeleted:
                    return "The patient is deleted in EyeSuite. Not sent.";
                case EyeSuiteHoldReason.MissingLastName:
                    return "No last name in EyeSuite. Add it to the patient in EyeSuite" + then;
                case EyeSuiteHoldReason.MissingFirstName:
                    return "No first name in EyeSuite. Add it to the patient in EyeSuite" + then;
                case EyeSuiteHoldReason.MissingOrInvalidBirthDate:
                    return "No usable birth date in EyeSuite (empty, 1900 or earlier, or not before the exam). Fix it in EyeSuite" + then;
                case EyeSuiteHoldReason.ExamNumberReused:
                    return "EyeSuite gave this exam the number of a different exam this PC sent earlier (another eye or time). It is held so it is never mistaken for that one. Check it in EyeSuite, then press Send now to send it as a new printout.";
                case EyeSuiteHoldReason.MovedToAnotherPatient:
                    return "Sent from this PC, then moved to another patient in EyeSuite. Not sent again by itself.";
                case EyeSuiteHoldReason.PageSpansTwoDays:
                    return "The two exams of this Both-eyes page are now on different days in EyeSuite. Not sent as one page.";
                case EyeSuiteHoldReason.UndefinedPatient:
                    return "Filed under EyeSuite's \"undefined patient\" (name \"?\"), not a real patient yet. Move the exam to the right patient in EyeSuite" + then;
                case EyeSuiteHoldReason.TrendNotReplicated:
                    return "DradeZa's copy of EyeSuite's trend printout is proven for the G and M programs only (Cluster and Polar trend: G only), so this program's trend printout is not sent. The exams' own printouts still go.";
                case EyeSuiteHoldReason.SeriesLayoutUnconfirmed:
                    return "DradeZa draws EyeSuite's Series page in its default layout (Greyscale (CO), Comparison, Defect curve; HFA representation) and cannot read that setting from the EyeSuite PC. Tick 'Series settings on the EyeSuite PC are the defaults' on the EyeSuite card" + then;
            }
            return "Not safe to send: EyeSuite has no usable name and birth date for it. Fix it in EyeSuite" + then;
        }

        /// <summary>
        /// The note is looked up by unit key. When Notes is null the lookup is skipped and note
        /// stays null. The series layout counts as confirmed only when Options exists and its flag
        /// is true.
        /// </summary>
        private static EyeSuiteBrowseUnit Build(EyeSuiteBrowseInput input, EyeSuiteEvaluatedUnit evaluated, DateTime nowLocal, TimeSpan fellowEyeWait)
        {
            EyeSuiteUnitNote? note = null;
            input.Notes?.TryGetValue(evaluated.Unit.Key, out note);
            var line = new EyeSuiteBrowseUnit(evaluated, note, nowLocal, fellowEyeWait,
                input.Plan?.Options?.SeriesLayoutConfirmed == true);
            // A recorded manual send is attached by the same unit key.
            if (input.ManualSends != null && input.ManualSends.TryGetValue(evaluated.Unit.Key, out var manual))
                line.ManualSend = manual;
            return line;
        }

        private static string ChartRecheck(EyeSuiteBrowseUnit line)
        {
            // Adds nothing unless the line has a note and IsInLane is set.
            if (line.Note == null || !line.IsInLane) return string.Empty;
            // The retry time is stored in UTC and converted to local time before it is compared
            // with the line's local now.
            var due = line.Note.RetryAtUtc.ToLocalTime();
            // A retry time still ahead shows as a clock time; one that is now or already past
            // reads as the next pass.
            return due > line.NowLocal ? " Checked again at " + due.ToString("t", CultureInfo.CurrentCulture) + "." : " Checked again on the next pass.";
        }

        private static string Retry(EyeSuiteBrowseUnit line, string words)
        {
            // Follows the same rule as ChartRecheck, but returns a clause ending without a full
            // stop so the caller can add one.
            if (line.Note == null || !line.IsInLane) return string.Empty;
            var due = line.Note.RetryAtUtc.ToLocalTime();
            // When the retry is already due, every " at" is removed from the words, so "trying
            // again at" becomes "trying again on the next pass".
            return due > line.NowLocal ? "; " + words + " " + due.ToString("t", CultureInfo.CurrentCulture) : "; " + words.Replace(" at", string.Empty) + " on the next pass";
        }

        private static string When(DateTime? local, DateTime nowLocal)
        {
            // No sent time reads "earlier". A time on the current local day shows as the short
            // time only; any other day adds the short date.
            if (!local.HasValue) return "earlier";
            return local.Value.Date == nowLocal.Date
                ? local.Value.ToString("t", CultureInfo.CurrentCulture)
                : local.Value.ToString("g", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Only exactly 1 takes the singular, so 0 gives "0 printouts".
        /// </summary>
        private static string Count(int value, string one, string many)
            => value.ToString(CultureInfo.CurrentCulture) + " " + (value == 1 ? one : many);

        /// <summary>
        /// The stored value is trimmed before the prefix test, and an empty or null value never
        /// matches.
        /// </summary>
        private static bool StartsWith(string value, string prefix)
            => !string.IsNullOrEmpty(value) && value.Trim().StartsWith(prefix, StringComparison.CurrentCultureIgnoreCase);
    }
}
