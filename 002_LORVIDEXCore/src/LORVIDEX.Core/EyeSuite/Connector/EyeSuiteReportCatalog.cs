/*
 * Turns raw exam records into the per-patient list of printouts that can be sent or previewed,
 * each with a state and one line of status words. ForPatient groups the exams into printout units
 * through EyeSuitePrintoutPairing.Group and keeps those of one patient. It then puts the units,
 * their exams, the ledger, the reserved keys and the notes into one context, and each entry of
 * Types turns that context into choices. Every unit-based choice gets its state and words from
 * FromUnit. ResolveOnDemand finds a single printout by key and retries with the eye-page and trend
 * switches forced on. EyeSuiteConfirmFacts is a separate holder of confirmation results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LORVIDEX.Core.EyeSuite.Connector
{
    /// <summary>
    /// The kinds of report that can be sent for a patient, and the choices
    /// each kind offers with its state and its one line of words.
    /// </summary>
    public static class EyeSuiteReportCatalog
    {
        /// <summary>
        /// Type id of combined-eye printouts; both the Types entry and every choice made by
        /// OfferBothEyes carry it.
        /// </summary>
        public const string BothEyesId = "both-eyes";

        /// <summary>
        /// Type id of single-eye full pages, used for the Types entry and for each choice
        /// OfferEyePages makes.
        /// </summary>
        public const string EyePageId = "eye-page";

        /// <summary>
        /// Also the id returned by TrendTypeId for any progression kind it does not list. The Types
        /// entry for trends carries this id even though its choices may carry the cluster, polar or
        /// Series ids.
        /// </summary>
        public const string GlobalTrendId = "global-trend";
        /// <summary>
        /// Cluster, polar and Series ids appear only on choices, by way of TrendTypeId; no entry in
        /// Types has them.
        /// </summary>
        public const string ClusterTrendId = "cluster-trend";
        public const string PolarTrendId = "polar-trend";
        public const string SeriesId = "series";
        /// <summary>
        /// Id of trends calculated here from saved exams, not of a printout unit.
        /// </summary>
        public const string OwnTrendId = "own-trend";

        /// <summary>
        /// Status words of a unit whose key is in the context's NotSupportedKeys and has no ledger
        /// fact.
        /// </summary>
        public const string NotDrawnWords =
            "Held back: EyeSuite prints this one with a page DradeZa " +
            "does not draw yet";

        /// <summary>
        /// The label shown on a trend that DradeZa calculates itself.
        /// </summary>
        public const string CalculatedLabel =
            "Calculated by DradeZa from EyeSuite's saved results, not " +
            "measured by the device";

        /// <summary>
        /// Maps a progression kind to a choice type id. GlobalTrend and any value not named below
        /// both fall through to GlobalTrendId.
        /// </summary>
        public static string TrendTypeId(EyeSuiteProgressionKind kind)
        {
            switch (kind)
            {
                case EyeSuiteProgressionKind.ClusterTrend:
                    return ClusterTrendId;
                case EyeSuiteProgressionKind.PolarTrend:
                    return PolarTrendId;
                case EyeSuiteProgressionKind.Series:
                    return SeriesId;
                default:
                    return GlobalTrendId;
            }
        }

        /// <summary>
        /// The label of a trend printout: its kind and its programme.
        /// </summary>
        public static string TrendLabel(EyeSuitePrintoutUnit unit)
        {
            // A null unit yields an empty label rather than null, so callers can join it into
            // text.
            if (unit == null) return string.Empty;
            // Any kind other than cluster, polar or Series, including GlobalTrend, reads as
            // "Global trends".
            var words = unit.Progression == EyeSuiteProgressionKind.ClusterTrend
                ? "Cluster trend"
                : unit.Progression == EyeSuiteProgressionKind.PolarTrend
                    ? "Polar trend"
                    : unit.Progression == EyeSuiteProgressionKind.Series
                        ? "Series"
                        : "Global trends";
            // The kind words are followed by the program name in brackets, so a polar trend unit
            // reads "Polar trend (" + program name + ")".
            return words + " (" + EyeSuiteTrendPrintouts.ProgramName(unit.TrendProgram) + ")";
        }

        /// <summary>
        /// The words refusing a cluster, polar or Series printout whose
        /// switch is off; null when the key is no such printout or its
        /// switch is on.
        /// </summary>
        public static string SwitchOffRefusal(
            string key,
            bool clusterPolarSwitchOn,
            bool seriesSwitchOn)
        {
            // A key that does not parse as a progression, or that is a global trend, is never
            // refused here. Global trends have no switch of their own in this method.
            if (!EyeSuiteLedger.TryProgressionKindOf(key, out
                    var kind) ||
                kind == EyeSuiteProgressionKind.GlobalTrend)
            {
                return null;
            }

            // Series is checked against its own switch, while cluster and polar trends share one
            // switch.
            if (kind == EyeSuiteProgressionKind.Series
                    ? seriesSwitchOn
                    : clusterPolarSwitchOn)
            {
                return null;
            }

            // The words name the switch the user has to turn on, so each of the two refusals
            // differs only in that switch name.
            return kind == EyeSuiteProgressionKind.Series
                ? "Not sent: 'Also send EyeSuite's Series printout' on the " +
                    "EyeSuite card is off. Turn it on, then press Send now " +
                    "again."
                : "Not sent: 'Also send EyeSuite's cluster and polar trend " +
                    "printouts' on the EyeSuite card is off. Turn it on, " +
                    "then press Send now again.";
        }

        /// <summary>
        /// This patient's report types and their choices; when no types are
        /// given, all of <see cref="Types"/> are offered.
        /// </summary>
        public static EyeSuitePatientReports ForPatient(
            EyeSuitePlanInput plan,
            string patientKey,
            IEnumerable<EyeSuiteReportType> types = null)
        {
            // Passes no notes and no unsupported keys, so FromUnit never picks the NotDrawnWords
            // state or a "Not sent: …" note for these choices.
            return ForPatient(plan, patientKey, types, null, null);
        }

        /// <summary>
        /// This patient's report types and their choices, with the notes on
        /// each printout and the keys the cloud does not take.
        /// </summary>
        public static EyeSuitePatientReports ForPatient(
            EyeSuitePlanInput plan,
            string patientKey,
            IEnumerable<EyeSuiteReportType> types,
            IReadOnlyDictionary<string, EyeSuiteUnitNote> notes,
            IEnumerable<string> notSupportedKeys)
        {
            // Missing input returns null rather than an empty report, and callers must expect
            // that.
            if (plan == null ||
                    string.IsNullOrEmpty(patientKey) ||
                    plan.Exams == null ||
                    string.IsNullOrEmpty(plan.DatabaseId))
            {
                return null;
            }

            // Null keys are dropped. Matching ignores case, so "ABC" and "abc" count as one
            // reserved key.
            var reserved = new HashSet<string>(
                (plan.ReservedKeys ?? Enumerable.Empty<string>()).Where(key => key != null),
                StringComparer.OrdinalIgnoreCase);
            // Copied into a case-insensitive dictionary. Null keys and null facts are skipped.
            // When two keys differ only in case, the later one in enumeration order wins.
            var ledger = new Dictionary<string, EyeSuiteLedgerFact>(
                StringComparer.OrdinalIgnoreCase);
            foreach (var pair in plan.Ledger ?? new Dictionary<string, EyeSuiteLedgerFact>())
            {
                if (pair.Key != null && pair.Value != null)
                {
                    ledger[pair.Key] = pair.Value;
                }
            }

            // Missing options fall back to a fresh EyeSuitePlanOptions, so EyeMode and the Also
            // switches take its defaults.
            var options = plan.Options ?? new EyeSuitePlanOptions();
            // Ledger and reserved keys go to Group as claimed keys. Eye pages and trends are
            // always grouped, and cluster/polar and Series only when the options ask for them. The
            // patient filter compares ordinally and is case-sensitive, unlike the ledger lookups.
            var units = EyeSuitePrintoutPairing.Group(
                    plan.Exams,
                    plan.DatabaseId,
                    options.EyeMode,
                    ledger.Keys.Concat(reserved),
                    showEyePages: true,
                    showTrends: true,
                    showClusterPolar: options.AlsoSendClusterTrends,
                    showSeries: options.AlsoSendSeries)
                .Where(unit => string.Equals(
                    EyeSuiteTransferPlanner.PatientKey(unit),
                    patientKey,
                    StringComparison.Ordinal))
                .ToList();
            // Returning here when nothing matches is what makes the later units[0] read valid.
            if (units.Count == 0)
            {
                return null;
            }

            // Collects the exam keys of every kept unit, so the exam list below covers only this
            // patient's printouts.
            var unitExamKeys = new HashSet<uint>(
                units.SelectMany(unit => unit.Exams)
                    .Select(exam => exam.ExamKey));
            // Exam records outside the patient's units are dropped, and null records are skipped.
            var exams = plan.Exams
                .Where(exam => exam != null && unitExamKeys.Contains(exam.ExamKey))
                .GroupBy(exam => exam.ExamKey)
                // One record per exam: the first one read is kept.
                .Select(group => group.First())
                .ToList();
            // One shared context is built once and handed to every report type's Offer, so all
            // choices see the same ledger, reservations and clock.
            var context = new EyeSuiteReportContext
            {
                Units = units,
                Exams = exams,
                Ledger = ledger,
                Reserved = reserved,
                NowLocal = plan.NowLocal,
                Notes = notes,
                NotSupportedKeys = notSupportedKeys == null
                    ? null
                    : new HashSet<string>(
                        notSupportedKeys.Where(key => key != null),
                        StringComparer.OrdinalIgnoreCase),
                SeriesLayoutConfirmed = options.SeriesLayoutConfirmed
            };

            // Choices are collected in the order of the offered types, and each type keeps its own
            // internal order.
            var choices = new List<EyeSuiteReportChoice>();
            // Only null falls back to Types; an empty sequence offers no types and so yields no
            // choices.
            var offered = types ?? Types;
            foreach (var type in offered)
            {
                // An Offer may return null, which adds nothing, and null entries within its result
                // are filtered out.
                var offers = type.Offer(context);
                if (offers != null)
                {
                    choices.AddRange(offers.Where(choice => choice != null));
                }
            }

            // Exams are listed newest first. Undated exams sort as DateTime.MinValue and so come
            // last, and ties go by ascending exam key. A blank program is shown as "other"; any
            // other program is trimmed.
            var reportExams = exams
                .OrderByDescending(exam => exam.Timestamp ?? DateTime.MinValue)
                .ThenBy(exam => exam.ExamKey)
                .Select(exam => new EyeSuiteReportExam(
                    exam.ExamKey,
                    exam.Eye,
                    exam.Timestamp,
                    string.IsNullOrWhiteSpace(exam.Exam.Program)
                        ? "other"
                        : exam.Exam.Program.Trim(),
                    exam.Exam.Deleted))
                .ToList();
            // The patient details are taken from the first unit, since all kept units share the
            // same patient key.
            return new EyeSuitePatientReports(
                patientKey,
                units[0].Patient,
                reportExams,
                choices);
        }

        /// <summary>
        /// Finds the printout with exactly this key, for sending on demand.
        /// An eye page or a global trend is still found with its switch off.
        /// </summary>
        public static EyeSuitePrintoutUnit ResolveOnDemand(
            IReadOnlyList<EyeSuiteExamRecord> exams,
            string databaseId,
            IEnumerable<string> claimedKeys,
            string key,
            bool switchEyePages,
            bool switchTrends)
        {
            // The cluster/polar and Series switches are passed as false, so those printouts are
            // only found behind the eye-page or trend switches if Group returns them at all.
            return ResolveOnDemand(
                exams,
                databaseId,
                claimedKeys,
                key,
                switchEyePages,
                switchTrends,
                false,
                false);
        }

        /// <summary>
        /// Finds the printout with exactly this key; cluster and polar
        /// trends and Series are found only behind their own switches.
        /// </summary>
        public static EyeSuitePrintoutUnit ResolveOnDemand(
            IReadOnlyList<EyeSuiteExamRecord> exams,
            string databaseId,
            IEnumerable<string> claimedKeys,
            string key,
            bool switchEyePages,
            bool switchTrends,
            bool switchClusterPolar,
            bool switchSeries)
        {
            // Without exams, a database id or a key nothing can be grouped, so null is returned.
            if (exams == null ||
                    string.IsNullOrEmpty(databaseId) ||
                    string.IsNullOrEmpty(key))
            {
                return null;
            }

            // Materialised once because the same claims feed both Group calls below.
            var claims = (claimedKeys ?? Enumerable.Empty<string>()).ToList();
            // The first pass uses the caller's switches as they are and always groups both eyes,
            // so EyeMode does not hide a key.
            var unit = Find(
                EyeSuitePrintoutPairing.Group(
                    exams,
                    databaseId,
                    EyeSuiteEyeMode.Both,
                    claims,
                    switchEyePages,
                    switchTrends,
                    switchClusterPolar,
                    switchSeries),
                key);
            // The first result stands when a unit was found, when both switches were already on (a
            // second pass would group the same way), or when the key is neither an eye page nor a
            // global trend. Only those two kinds get the retry below.
            if (unit != null ||
                    (switchEyePages && switchTrends) ||
                    !IsOnDemandKey(key))
            {
                return unit;
            }

            // An eye page or a global trend is still offered on demand with
            // its switch off.
            return Find(
                EyeSuitePrintoutPairing.Group(
                    exams,
                    databaseId,
                    EyeSuiteEyeMode.Both,
                    claims,
                    showEyePages: true,
                    showTrends: true,
                    showClusterPolar: switchClusterPolar,
                    showSeries: switchSeries),
                key);
        }

        /// <summary>
        /// True for eye-page keys and global-trend keys only; cluster, polar and Series keys give
        /// false.
        /// </summary>
        public static bool IsOnDemandKey(string key)
        {
            return EyeSuiteLedger.IsEyePageKey(key) ||
                EyeSuiteLedger.IsProgressionKey(
                    key,
                    EyeSuiteProgressionKind.GlobalTrend);
        }

        /// <summary>
        /// Newest capture first; a unit without a capture time sorts as DateTime.MinValue and so
        /// comes last.
        /// </summary>
        private static IEnumerable<EyeSuiteReportChoice> OfferBothEyes(
            EyeSuiteReportContext context)
        {
            return context.Units
                .Where(unit => unit.Kind == EyeSuitePrintoutKind.BothEyes)
                .OrderByDescending(unit => unit.CapturedAt ?? DateTime.MinValue)
                .Select(unit => FromUnit(BothEyesId, "Both eyes", unit, context));
        }

        /// <summary>
        /// Only standard units made of exactly one printable exam become eye pages. Ties on capture
        /// time go by the eye string, ordinal, so "OD" comes before "OS".
        /// </summary>
        private static IEnumerable<EyeSuiteReportChoice> OfferEyePages(
            EyeSuiteReportContext context)
        {
            return context.Units
                .Where(unit =>
                    unit.Kind == EyeSuitePrintoutKind.Standard &&
                    unit.Exams.Count == 1 &&
                    unit.Exams[0].IsPrintable)
                .OrderByDescending(unit => unit.CapturedAt ?? DateTime.MinValue)
                .ThenBy(unit => unit.Eye, StringComparer.Ordinal)
                .Select(unit => FromUnit(EyePageId, EyeWords(unit.Eye) + " page", unit, context));
        }

        /// <summary>
        /// Trends are grouped by program, then by the numeric order of the progression enum, then
        /// newest first within that. Each choice takes its type id from its own progression.
        /// </summary>
        private static IEnumerable<EyeSuiteReportChoice> OfferTrends(
            EyeSuiteReportContext context)
        {
            return context.Units
                .Where(unit => unit.IsTrend)
                .OrderBy(unit => unit.TrendProgram)
                .ThenBy(unit => (int)unit.Progression)
                .ThenByDescending(unit => unit.CapturedAt ?? DateTime.MinValue)
                .Select(unit => FromUnit(
                        TrendTypeId(unit.Progression),
                        TrendLabel(unit),
                        unit,
                        context));
        }

        /// <summary>
        /// One DradeZa trend per program, offered for preview where at
        /// least one eye holds three or more of the program's exams.
        /// </summary>
        private static IEnumerable<EyeSuiteReportChoice> OfferOwnTrends(
            EyeSuiteReportContext context)
        {
            // Qualifying is decided per eye, but the offer holds every trend exam of the program.
            // For example, three right-eye exams and one left-eye exam give one choice of four
            // exams, while two right and two left give none.
            return context.Exams
                .Where(EyeSuiteTrendPrintouts.IsTrendExam)
                .GroupBy(exam => EyeSuiteTrendPrintouts.ProgramOf(
                        exam.Exam.Program).Value)
                .Where(group => group
                    .GroupBy(exam => exam.Eye, StringComparer.Ordinal)
                    .Any(eye => eye.Count() >= 3))
                .OrderBy(group => group.Key)
                .Select(group =>
                {
                    // Sorted oldest first, then by exam key, so the first and last entries give
                    // the date range shown in the detail.
                    var exams = group
                        .OrderBy(exam => exam.Timestamp.Value)
                        .ThenBy(exam => exam.ExamKey)
                        .ToList();
                    // Carries the exam list instead of a unit, with state PreviewOnly. The
                    // sendable flag is false, and the last flag is true, the opposite of FromUnit.
                    return new EyeSuiteReportChoice(
                        OwnTrendId,
                        "DradeZa trend (" +
                            EyeSuiteTrendPrintouts.ProgramName(group.Key) + ")",
                        exams.Count.ToString(CultureInfo.CurrentCulture) +
                            " exams, " + DateWords(exams[0].Timestamp) +
                            " to " + DateWords(exams[exams.Count - 1].Timestamp) +
                            " · " + CalculatedLabel,
                        null,
                        exams,
                        EyeSuiteReportState.PreviewOnly,
                        "Preview only: calculated by DradeZa",
                        false,
                        true);
                });
        }

        /// <summary>
        /// Decides state and words in a fixed priority: reserved, then unsupported without a fact,
        /// then a ledger fact, then not sendable, then a note, then plain "Not sent". The first
        /// matching branch wins, so a reserved unit reads as saving even when it has a ledger fact.
        /// </summary>
        public static EyeSuiteReportChoice FromUnit(
            string typeId,
            string label,
            EyeSuitePrintoutUnit unit,
            EyeSuiteReportContext context)
        {
            if (unit == null || context == null)
            {
                return null;
            }

            // A null ledger, reserved set, note map or unsupported set is treated as empty. With
            // the comparers ForPatient builds, all four lookups by unit key ignore case.
            EyeSuiteLedgerFact fact = null;
            if (context.Ledger != null)
            {
                context.Ledger.TryGetValue(unit.Key, out fact);
            }
            var reserved = context.Reserved != null && context.Reserved.Contains(unit.Key);
            // The identity is used only for its HoldReason, in the not-sendable branch.
            var identity = EyeSuiteIdentity.Resolve(
                unit,
                context.NowLocal,
                context.SeriesLayoutConfirmed);
            // Sendable only when the plan would make an item of it.
            var sendable = EyeSuiteTransferPlanner.ItemFor(
                unit,
                context.NowLocal,
                context.SeriesLayoutConfirmed) != null;
            EyeSuiteReportState state;
            string words;
            bool notSupported = context.NotSupportedKeys != null &&
                context.NotSupportedKeys.Contains(unit.Key);
            EyeSuiteUnitNote note = null;
            if (context.Notes != null)
            {
                context.Notes.TryGetValue(unit.Key, out note);
            }
            // Reserved is checked first and keeps the sendable value computed above.
            if (reserved)
            {
                state = EyeSuiteReportState.Saving;
                words = "Handed over, saving";
            }
            else if (notSupported && fact == null)
            {
                // A key the cloud does not take is held back; a printout the
                // cloud already holds reads as sent.
                state = EyeSuiteReportState.Held;
                // This branch also forces sendable to false, even if the planner would have made
                // an item.
                words = NotDrawnWords;
                sendable = false;
            }
            else if (fact != null)
            {
                // A fact marked HandledWithoutSend reads as already there. Otherwise the stored
                // UTC ticks are turned into local time and printed as a short date in the current
                // culture.
                state = fact.HandledWithoutSend
                    ? EyeSuiteReportState.InDradeZa
                    : EyeSuiteReportState.Sent;
                words = fact.HandledWithoutSend
                    ? "Already in DradeZa"
                    : "Sent from this PC, " + new DateTime(
                        fact.IngestedUtcTicks,
                        DateTimeKind.Utc)
                        .ToLocalTime()
                        .ToString("d", CultureInfo.CurrentCulture);
            }
            else if (!sendable)
            {
                // A complete unit shows the hold reason worded by EyeSuiteBrowse.HeldWords. An
                // incomplete one says an exam is gone, whatever the identity holds.
                state = EyeSuiteReportState.Held;
                words = unit.IsComplete
                    ? "Held back: " + EyeSuiteBrowse.HeldWords(identity.HoldReason)
                    : "Held back: an exam on it is no longer in EyeSuite";
            }
            else if (note != null)
            {
                // A note changes only the words; the unit stays NotSent and keeps its sendable
                // value.
                state = EyeSuiteReportState.NotSent;
                words = "Not sent: " + NoteWords(note);
            }
            else
            {
                state = EyeSuiteReportState.NotSent;
                words = "Not sent";
            }

            return new EyeSuiteReportChoice(
                typeId,
                label,
                DetailOf(unit),
                unit,
                null,
                state,
                words,
                sendable,
                false);
        }

        /// <summary>
        /// The short words of a note on a printout.
        /// </summary>
        public static string NoteWords(EyeSuiteUnitNote note)
        {
            // A null note gives empty words, so "Not sent: " would end with nothing after it.
            if (note == null)
            {
                return string.Empty;
            }

            // Every kind not listed, including any added later, reads as a failed hand-over.
            switch (note.Kind)
            {
                case EyeSuiteUnitNoteKind.ChartUncertain:
                    // A chart hold's own words win, and the generic sentence is used only when no
                    // hold is attached.
                    return note.ChartHold == null
                        ? "the chart in DradeZa is not certain"
                        : note.ChartHold.Words;
                case EyeSuiteUnitNoteKind.OwnPrintoutHeld:
                    return EyeSuiteOwnPrintouts.HoldWords(note.OwnHold);
                case EyeSuiteUnitNoteKind.DatabaseSlow:
                    return "EyeSuite database slow";
                case EyeSuiteUnitNoteKind.ReadFailed:
                    return "couldn't read the exam";
                case EyeSuiteUnitNoteKind.PrintFailed:
                    return "couldn't make the printout";
                case EyeSuiteUnitNoteKind.CloudSlow:
                    return "DradeZa slow to answer";
                default:
                    return "couldn't hand it over";
            }
        }

        /// <summary>
        /// Builds one detail line. A trend gives its exam count and date range; any other unit
        /// gives time, program and the exam keys joined with " + ", such as "exams 101 + 102".
        /// </summary>
        public static string DetailOf(EyeSuitePrintoutUnit unit)
        {
            if (unit == null)
            {
                return string.Empty;
            }

            var keys = string.Join(
                " + ",
                unit.Exams.Select(exam => exam.ExamKey.ToString(
                    CultureInfo.InvariantCulture)));
            if (unit.IsTrend)
            {
                // Earliest dated exam of the trend. If no exam has a timestamp, Min over the
                // nullable values gives null, which shows as "no date".
                var first = unit.Exams
                    .Where(exam => exam.Timestamp.HasValue)
                    .Select(exam => exam.Timestamp)
                    .Min();
                // The end date is the unit's capture time, not the latest exam timestamp.
                return unit.Exams.Count.ToString(CultureInfo.CurrentCulture) +
                    " exams, " + DateWords(first) + " to " +
                    DateWords(unit.CapturedAt);
            }

            // Uses the first exam whose program is not blank; when none has one, the program part
            // is left out.
            var program = unit.Exams
                .Select(exam => exam.Exam.Program)
                .FirstOrDefault(text => !string.IsNullOrWhiteSpace(text));
            // A single exam reads "exam 101" and several read "exams 101 + 102". A missing capture
            // time is spelled out rather than left blank.
            return (unit.CapturedAt.HasValue
                    ? unit.CapturedAt.Value.ToString("g", CultureInfo.CurrentCulture)
                    : "no time in EyeSuite") +
                (program == null ? string.Empty : " · " + program.Trim()) +
                " · " + (unit.Exams.Count == 1 ? "exam " : "exams ") + keys;
        }

        /// <summary>
        /// Exact, case-sensitive match: only "OD" and "OS" get a side, and any other value, null
        /// included, reads "Eye".
        /// </summary>
        private static string EyeWords(string eye)
        {
            return eye == "OD"
                ? "Right eye"
                : eye == "OS"
                    ? "Left eye"
                    : "Eye";
        }

        /// <summary>
        /// Short date in the current culture, or "no date" when there is no value.
        /// </summary>
        private static string DateWords(DateTime? value)
        {
            return value.HasValue
                ? value.Value.ToString("d", CultureInfo.CurrentCulture)
                : "no date";
        }

        /// <summary>
        /// Returns the first unit whose key matches ignoring case, or null when none does.
        /// </summary>
        private static EyeSuitePrintoutUnit Find(
            IEnumerable<EyeSuitePrintoutUnit> units,
            string key)
        {
            return units.FirstOrDefault(unit => string.Equals(
                unit.Key,
                key,
                StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The report types that can be offered for a patient.
        /// </summary>
        public static readonly IReadOnlyList<EyeSuiteReportType> Types =
            new List<EyeSuiteReportType>
            {
                new EyeSuiteReportType(
                    BothEyesId,
                    "Both eyes",
                    OfferBothEyes),
                new EyeSuiteReportType(
                    EyePageId,
                    "Each eye's full page",
                    OfferEyePages),
                new EyeSuiteReportType(
                    GlobalTrendId,
                    "EyeSuite trend printouts",
                    OfferTrends),
                new EyeSuiteReportType(
                    OwnTrendId,
                    "DradeZa trend (calculated)",
                    OfferOwnTrends)
            }.AsReadOnly();
    }

    /// <summary>
    /// What a confirmation reports about the connected account and
    /// database; a count is -1 while it is unknown.
    /// </summary>
    public sealed class EyeSuiteConfirmFacts
    {
        public string Account { get; set; }

        /// <summary>
        /// Starts at -1 so an unknown count can be told apart from a real zero.
        /// </summary>
        public long Patients { get; set; } = -1;

        public long Exams { get; set; } = -1;

        /// <summary>
        /// Nullable, so unlike the counts an unknown tenant is null rather than -1.
        /// </summary>
        public int? TenantId { get; set; }

        public string Database { get; set; }
    }
}
