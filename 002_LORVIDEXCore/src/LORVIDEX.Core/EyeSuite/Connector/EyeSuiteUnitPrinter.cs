/*
 * Turns a unit of EyeSuite exams into PDF bytes, or into a refusal that gives a reason. For each
 * exam it reads the stored binary through the query executor, checks that the binary belongs to
 * that exam, hashes it and decodes it, then hands the decoded exams to the printout renderer.
 * Print renders single-exam and Both-eyes pages itself and sends trend units to PrintTrend, which
 * adds program, eye and method checks and, for cluster and polar trends, a check on the exam
 * windows. Each path stops at the first exam that fails, and the result still carries the SHA and
 * length of every exam read up to that point. ReadRecords performs only the read-and-hash part,
 * and IsWholePdf checks rendered bytes without parsing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using LORVIDEX.Core.EyeSuite.Analysis;
using LORVIDEX.Core.EyeSuite.Report;

namespace LORVIDEX.Core.EyeSuite.Connector
{
    /// <summary>
    /// Prints a unit from the live database; the EyeSuite database is read only to fetch the exambins and
    /// the session records, and this writes nothing.
    /// </summary>
    public static class EyeSuiteUnitPrinter
    {
        /// <summary>
        /// The largest series printout accepted as one PDF; a longer one is refused (NotSupported) rather
        /// than printed.
        /// </summary>
        public const long MaxSeriesBytes = 8L * 1024 * 1024;

        /// <summary>
        /// Returns Printed with the PDF bytes, or an outcome without bytes that names the failing
        /// exam key and gives a detail message. A null options is replaced by default options, but
        /// a null executor, unit or zone throws. Cancellation throws OperationCanceledException
        /// between exams instead of returning a result.
        /// </summary>
        public static EyeSuitePrintResult Print(
            IMySqlQueryExecutor executor,
            EyeSuitePrintoutUnit unit,
            TimeZoneInfo zone,
            EyeSuitePrintoutOptions options,
            CancellationToken cancellationToken)
        {
            if (executor == null) throw new ArgumentNullException("executor");
            if (unit == null) throw new ArgumentNullException("unit");
            if (zone == null) throw new ArgumentNullException("zone");
            options = options ?? new EyeSuitePrintoutOptions();

            // Trend units take their own path with extra checks; the code below serves only the
            // standard and Both-eyes printouts.
            if (unit.IsTrend) return PrintTrend(executor, unit, zone, options, cancellationToken);

            var database = new EyeSuiteDatabase(executor);
            // Both dictionaries are keyed by exam key and are handed to every result, so a refusal
            // still reports the hashes and lengths of the exams read before it.
            var shas = new Dictionary<uint, string>();
            var lengths = new Dictionary<uint, long>();
            var prepared = new List<EyeSuitePrintoutExam>(unit.Exams.Count);

            foreach (EyeSuiteExamRecord record in unit.Exams)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A PeriKey of 0 counts as having no stored binary: no query is made and the exam
                // is reported as RecordMissing.
                EyeSuiteExamBinaryRow row = record.Exam.PeriKey == 0
                    ? null : database.ReadExamBinaryByPeriKey(record.Exam.PeriKey, cancellationToken);
                // A null row and a row whose binary is empty both yield RecordMissing.
                if (row == null || row.Length == 0)
                {
                    return Result(EyeSuitePrintOutcome.RecordMissing, shas, lengths, record.ExamKey,
                        "exam " + record.ExamKey + ": no exam data in tbl_peri_examination (pk_id "
                        + record.Exam.PeriKey + ").");
                }
                // A stale PeriKeyID would print another exam under this one.
                if (row.ExaminationKey != record.ExamKey)
                {
                    return Result(EyeSuitePrintOutcome.NotThisExam, shas, lengths, record.ExamKey,
                        "exam " + record.ExamKey + ": tbl_peri_examination pk_id " + record.Exam.PeriKey
                        + " belongs to exam " + row.ExaminationKey + ".");
                }
                // The hash and length are recorded before decoding, so an exam that then fails to
                // decode still has its SHA and length in the result.
                byte[] stored = row.ToArray();
                shas[record.ExamKey] = EyeSuiteLedger.RecordShaOf(stored);
                lengths[record.ExamKey] = stored.Length;
                try
                {
                    prepared.Add(EyeSuitePrintoutExam.FromDatabase(record.Exam, stored, zone));
                }
                catch (EyeSuiteFormatException exception)
                {
                    // Decode failures map to one of two outcomes. Resource exhaustion gives
                    // RetryLater and every other kind gives Undecodable, so the caller can tell a
                    // failure tied to this machine's resources apart from bytes that cannot be
                    // read.
                    return Result(exception.Kind == EyeSuiteDecodeFailureKind.ResourceExhausted
                            ? EyeSuitePrintOutcome.RetryLater : EyeSuitePrintOutcome.Undecodable, shas, lengths,
                        record.ExamKey,
                        "exam " + record.ExamKey + ": " + exception.Kind + ": " + exception.Message);
                }
                catch (JavaStreamFormatException exception)
                {
                    return Result(exception.IsResourceExhaustion ? EyeSuitePrintOutcome.RetryLater
                            : EyeSuitePrintOutcome.Undecodable, shas, lengths, record.ExamKey,
                        "exam " + record.ExamKey + ": the exambin is not a readable Java stream: "
                        + exception.Message);
                }
                catch (OutOfMemoryException)
                {
                    return Result(EyeSuitePrintOutcome.RetryLater, shas, lengths, record.ExamKey,
                        "exam " + record.ExamKey + ": this PC ran out of memory decoding it.");
                }
                catch (InsufficientExecutionStackException)
                {
                    return Result(EyeSuitePrintOutcome.RetryLater, shas, lengths, record.ExamKey,
                        "exam " + record.ExamKey + ": this PC ran out of stack decoding it.");
                }
                catch (EyeSuiteIncompleteExamException exception)
                {
                    // This refusal is built directly instead of through Result so that it can set
                    // evaluatedUntrained to true.
                    return new EyeSuitePrintResult(EyeSuitePrintOutcome.NotSupported, null, shas, lengths,
                        record.ExamKey, "exam " + record.ExamKey + ": " + exception.Message,
                        evaluatedUntrained: true);
                }
                catch (NotSupportedException exception)
                {
                    // Any other NotSupportedException thrown while decoding becomes NotSupported,
                    // carrying the exception's message.
                    return Result(EyeSuitePrintOutcome.NotSupported, shas, lengths, record.ExamKey,
                        "exam " + record.ExamKey + ": " + exception.Message);
                }
                // The stored eye's session record; an exam without one still prints.
                if (record.Timestamp.HasValue)
                {
                    // prepared[prepared.Count - 1] is the exam just added for this record, because
                    // each successful pass adds exactly one. A null info leaves that exam exactly
                    // as it was decoded.
                    EyeSuiteSessionInfo info = ReadSessionInfo(executor, record, cancellationToken);
                    if (info != null) info.ApplyTo(prepared[prepared.Count - 1]);
                }
            }

            // A null patient does not cause a refusal; it yields a printout patient whose four
            // fields are all null.
            EyeSuitePatientRow patient = unit.Patient;
            var printoutPatient = new EyeSuitePrintoutPatient
            {
                LastName = patient == null ? null : patient.LastName,
                FirstName = patient == null ? null : patient.FirstName,
                BirthDate = patient == null ? null : patient.BirthDate,
                PatientId = patient == null ? null : patient.PatientId,
            };

            byte[] bytes;
            try
            {
                if (unit.Kind == EyeSuitePrintoutKind.BothEyes)
                {
                    // prepared holds one decoded exam per listed exam, so this count equals
                    // unit.Exams.Count. Any count other than two is refused before rendering.
                    if (prepared.Count != 2)
                    {
                        return Result(EyeSuitePrintOutcome.RecordMissing, shas, lengths, null,
                            "a Both-eyes printout needs two exams; " + prepared.Count + " were read.");
                    }
                    bytes = EyeSuitePrintout.RenderBothEyes(prepared[0], prepared[1], printoutPatient, options);
                }
                else if (!EyeSuitePrintout.CanRenderStandard(prepared[0]))
                {
                    // Every kind other than Both-eyes uses only the first exam, and that exam is
                    // refused when CanRenderStandard rejects it.
                    return Result(EyeSuitePrintOutcome.NotSupported, shas, lengths, unit.Exams[0].ExamKey,
                        "exam " + unit.Exams[0].ExamKey + ": EyeSuite's standard printout of this exam is not "
                        + "the Seven-in-One page.");
                }
                else
                {
                    bytes = EyeSuitePrintout.RenderStandard(prepared[0], printoutPatient, options);
                }
            }
            catch (NotSupportedException exception)
            {
                // A state the replay cannot compute is refused, never printed.
                return Result(EyeSuitePrintOutcome.NotSupported, shas, lengths,
                    unit.Exams[0].ExamKey, exception.Message);
            }
            // A Printed result carries the bytes but no exam key and no detail.
            return new EyeSuitePrintResult(EyeSuitePrintOutcome.Printed, bytes, shas, lengths, null, null);
        }

        /// <summary>
        /// The trend of the unit's program: a global trend, a cluster or polar trend, or a series.
        /// </summary>
        private static EyeSuitePrintResult PrintTrend(
            IMySqlQueryExecutor executor,
            EyeSuitePrintoutUnit unit,
            TimeZoneInfo zone,
            EyeSuitePrintoutOptions options,
            CancellationToken cancellationToken)
        {
            var database = new EyeSuiteDatabase(executor);
            var shas = new Dictionary<uint, string>();
            var lengths = new Dictionary<uint, long>();
            EyeSuitePatientRow patient = unit.Patient;
            // The birth date is taken once and used both to build the trend sources and to fill
            // the printout patient.
            DateTime? birthDate = patient == null ? null : patient.BirthDate;

            // These are two parallel lists of the same exams. sources feeds the global trend, and
            // progressionSources feeds the cluster, polar and series renderings.
            var sources = new List<EyeSuiteTrendSourceExam>(unit.Exams.Count);
            var progressionSources = new List<EyeSuiteProgressionSource>(unit.Exams.Count);
            foreach (EyeSuiteExamRecord record in unit.Exams)
            {
                cancellationToken.ThrowIfCancellationRequested();
                EyeSuiteExamBinaryRow row = record.Exam.PeriKey == 0
                    ? null : database.ReadExamBinaryByPeriKey(record.Exam.PeriKey, cancellationToken);
                if (row == null || row.Length == 0)
                {
                    return Result(EyeSuitePrintOutcome.RecordMissing, shas, lengths, record.ExamKey,
                        "exam " + record.ExamKey + ": no exam data in tbl_peri_examination (pk_id "
                        + record.Exam.PeriKey + ").");
                }
                // This is the same stale-key check as in Print, and it refuses the exam before any
                // hash is recorded for it.
                if (row.ExaminationKey != record.ExamKey)
                {
                    return Result(EyeSuitePrintOutcome.NotThisExam, shas, lengths, record.ExamKey,
                        "exam " + record.ExamKey + ": tbl_peri_examination pk_id " + record.Exam.PeriKey
                        + " belongs to exam " + row.ExaminationKey + ".");
                }
                // As in Print, the hash and length are stored before decoding, so they survive a
                // decode failure of this exam.
                byte[] stored = row.ToArray();
                shas[record.ExamKey] = EyeSuiteLedger.RecordShaOf(stored);
                lengths[record.ExamKey] = stored.Length;

                EyeSuitePrintoutExam prepared;
                try
                {
                    prepared = EyeSuitePrintoutExam.FromDatabase(record.Exam, stored, zone);
                }
                catch (EyeSuiteFormatException exception)
                {
                    return Result(exception.Kind == EyeSuiteDecodeFailureKind.ResourceExhausted
                            ? EyeSuitePrintOutcome.RetryLater : EyeSuitePrintOutcome.Undecodable, shas, lengths,
                        record.ExamKey,
                        "exam " + record.ExamKey + ": " + exception.Kind + ": " + exception.Message);
                }
                catch (JavaStreamFormatException exception)
                {
                    return Result(exception.IsResourceExhaustion ? EyeSuitePrintOutcome.RetryLater
                            : EyeSuitePrintOutcome.Undecodable, shas, lengths, record.ExamKey,
                        "exam " + record.ExamKey + ": the exambin is not a readable Java stream: "
                        + exception.Message);
                }
                catch (OutOfMemoryException)
                {
                    return Result(EyeSuitePrintOutcome.RetryLater, shas, lengths, record.ExamKey,
                        "exam " + record.ExamKey + ": this PC ran out of memory decoding it.");
                }
                catch (InsufficientExecutionStackException)
                {
                    return Result(EyeSuitePrintOutcome.RetryLater, shas, lengths, record.ExamKey,
                        "exam " + record.ExamKey + ": this PC ran out of stack decoding it.");
                }
                catch (EyeSuiteIncompleteExamException exception)
                {
                    return new EyeSuitePrintResult(EyeSuitePrintOutcome.NotSupported, null, shas, lengths,
                        record.ExamKey, "exam " + record.ExamKey + ": " + exception.Message,
                        evaluatedUntrained: true);
                }
                catch (NotSupportedException exception)
                {
                    return Result(EyeSuitePrintOutcome.NotSupported, shas, lengths, record.ExamKey,
                        "exam " + record.ExamKey + ": " + exception.Message);
                }
                // The saved program and eye are checked against the database row before an exam is put on
                // the trend, and a flicker or blue-yellow exam's trend is refused.
                if (!EyeSuiteGlobalTrend.ProgramMatches(prepared.Input.ExamProgram, unit.TrendProgram)
                    || prepared.Input.EyeCode != record.Exam.EyeCode)
                {
                    return Result(EyeSuitePrintOutcome.NotSupported, shas, lengths, record.ExamKey,
                        "exam " + record.ExamKey + ": its saved program or eye differs from its database row; "
                        + "EyeSuite's own trend would differ.");
                }
                // Only exams whose MethodColor and MethodStimulus are both 0 reach the trend; any
                // nonzero value refuses the whole unit.
                if (prepared.Input.MethodColor != 0 || prepared.Input.MethodStimulus != 0)
                {
                    return Result(EyeSuitePrintOutcome.NotSupported, shas, lengths, record.ExamKey,
                        "exam " + record.ExamKey + ": a blue-yellow or flicker exam; that trend page is not "
                        + "proven against EyeSuite's own.");
                }

                try
                {
                    // Both sources are built inside one try, so a NotSupportedException from
                    // either one refuses the exam. The method then returns at once, so a partly
                    // added entry is never used.
                    sources.Add(EyeSuitePrintout.TrendSource(record.ExamKey, prepared, birthDate));
                    progressionSources.Add(new EyeSuiteProgressionSource(record.ExamKey, prepared, birthDate));
                }
                catch (NotSupportedException exception)
                {
                    return Result(EyeSuitePrintOutcome.NotSupported, shas, lengths, record.ExamKey,
                        "exam " + record.ExamKey + ": " + exception.Message);
                }
            }

            var printoutPatient = new EyeSuitePrintoutPatient
            {
                LastName = patient == null ? null : patient.LastName,
                FirstName = patient == null ? null : patient.FirstName,
                BirthDate = birthDate,
                PatientId = patient == null ? null : patient.PatientId,
            };
            // The label only prefixes messages. Every progression kind other than the three named
            // here, including the global trend, reads "trend".
            string label = unit.Progression == EyeSuiteProgressionKind.ClusterTrend
                ? "cluster trend"
                : unit.Progression == EyeSuiteProgressionKind.PolarTrend
                ? "polar trend"
                : unit.Progression == EyeSuiteProgressionKind.Series ? "series" : "trend";
            byte[] bytes;
            try
            {
                // Rendering is chosen by progression kind. Cluster and polar trends first pass the
                // window check, series output is checked for size, and the global trend is
                // rendered directly.
                switch (unit.Progression)
                {
                    case EyeSuiteProgressionKind.ClusterTrend:
                    case EyeSuiteProgressionKind.PolarTrend:
                    {
                        // The selection is checked against the exams EyeSuite would analyse before rendering.
                        string problem = ClusterWindowProblem(progressionSources, unit);
                        if (problem != null)
                        {
                            // Cluster and polar refusals are reported against the last listed
                            // exam.
                            return Result(EyeSuitePrintOutcome.NotSupported, shas, lengths,
                                unit.Exams[unit.Exams.Count - 1].ExamKey, label + ": " + problem);
                        }
                        bytes = unit.Progression == EyeSuiteProgressionKind.ClusterTrend
                            ? EyeSuitePrintout.RenderClusterTrend(
                                progressionSources, unit.TrendProgram, printoutPatient, options)
                            : EyeSuitePrintout.RenderPolarTrend(
                                progressionSources, unit.TrendProgram, printoutPatient, options);
                        break;
                    }
                    case EyeSuiteProgressionKind.Series:
                    {
                        bytes = EyeSuitePrintout.RenderSeries(
                            progressionSources, unit.TrendProgram, printoutPatient, options);
                        // A series too long for one PDF is refused, and said so.
                        if (bytes != null && bytes.Length > MaxSeriesBytes)
                        {
                            // The limit is 8L * 1024 * 1024 = 8,388,608 bytes. For example, a
                            // 9,000,000-byte rendering is refused, while one of exactly 8,388,608
                            // bytes passes.
                            return Result(EyeSuitePrintOutcome.NotSupported, shas, lengths,
                                unit.Exams[unit.Exams.Count - 1].ExamKey, label + ": "
                                + ((long)bytes.Length).ToString(System.Globalization.CultureInfo.InvariantCulture)
                                + " bytes as one PDF, over the 8 MB a printout may have.");
                        }
                        break;
                    }
                    // Every progression kind not named above renders the global trend from
                    // sources, not from progressionSources.
                    default:
                        bytes = EyeSuitePrintout.RenderGlobalTrend(sources, unit.TrendProgram, printoutPatient,
                            options);
                        break;
                }
            }
            catch (NotSupportedException exception)
            {
                // A NotSupportedException from any renderer is reported against the last listed
                // exam, with the label in front of the message.
                return Result(EyeSuitePrintOutcome.NotSupported, shas, lengths,
                    unit.Exams[unit.Exams.Count - 1].ExamKey, label + ": " + exception.Message);
            }
            // A null from a renderer means no page was produced. It is reported as NotSupported
            // with no exam key.
            if (bytes == null)
            {
                return Result(EyeSuitePrintOutcome.NotSupported, shas, lengths, null,
                    label + ": no exam of the program in either eye.");
            }
            return new EyeSuitePrintResult(EyeSuitePrintOutcome.Printed, bytes, shas, lengths, null, null);
        }

        /// <summary>
        /// Null when the selected exams are exactly those of the two eyes' trend windows and one eye has
        /// three of them; otherwise why the selection does not qualify.
        /// </summary>
        private static string ClusterWindowProblem(
            IReadOnlyList<EyeSuiteProgressionSource> sources, EyeSuitePrintoutUnit unit)
        {
            // TrendWindows returns either null or two lists, indexed 0 and 1, one for each eye's
            // trend window.
            var windows = EyeSuitePrintout.TrendWindows(sources, unit.TrendProgram);
            if (windows == null)
            {
                return "no exam of the program can be cluster-analysed (EyeSuite prints no page).";
            }
            // The exam keys in both windows together must equal the selected keys exactly. For
            // example, windows {1,2,3} and {4} against the selection {1,2,3,4,5} fail, because 5
            // is in neither window.
            var used = new HashSet<uint>(
                windows[0].Concat(windows[1]).Select(source => source.ExamKey));
            var selected = new HashSet<uint>(unit.Exams.Select(exam => exam.ExamKey));
            if (!used.SetEquals(selected))
            {
                return "an exam among an eye's first six cannot be cluster-analysed, so EyeSuite's own page "
                    + "would show other exams.";
            }
            // The check passes when at least one window holds three or more exams. For example,
            // counts 3 and 0 pass, while counts 2 and 2 fail.
            if (windows[0].Count < 3
                && windows[1].Count < 3)
            {
                return "neither eye has three exams EyeSuite can cluster-analyse.";
            }
            return null;
        }

        /// <summary>
        /// The database's bytes and hashes of the unit's exams, without rendering anything.
        /// </summary>
        public static EyeSuitePrintResult ReadRecords(
            IMySqlQueryExecutor executor, EyeSuitePrintoutUnit unit, CancellationToken cancellationToken)
        {
            // This performs the same read, stale-key check and hashing as Print, but without
            // decoding. An exam that is present but undecodable still yields RecordsRead.
            if (executor == null) throw new ArgumentNullException("executor");
            if (unit == null) throw new ArgumentNullException("unit");
            var database = new EyeSuiteDatabase(executor);
            var shas = new Dictionary<uint, string>();
            var lengths = new Dictionary<uint, long>();
            foreach (EyeSuiteExamRecord record in unit.Exams)
            {
                cancellationToken.ThrowIfCancellationRequested();
                EyeSuiteExamBinaryRow row = record.Exam.PeriKey == 0
                    ? null : database.ReadExamBinaryByPeriKey(record.Exam.PeriKey, cancellationToken);
                if (row == null || row.Length == 0)
                {
                    return Result(EyeSuitePrintOutcome.RecordMissing, shas, lengths, record.ExamKey,
                        "exam " + record.ExamKey + ": no exam data in tbl_peri_examination (pk_id "
                        + record.Exam.PeriKey + ").");
                }
                if (row.ExaminationKey != record.ExamKey)
                {
                    return Result(EyeSuitePrintOutcome.NotThisExam, shas, lengths, record.ExamKey,
                        "exam " + record.ExamKey + ": tbl_peri_examination pk_id " + record.Exam.PeriKey
                        + " belongs to exam " + row.ExaminationKey + ".");
                }
                byte[] bytes = row.ToArray();
                shas[record.ExamKey] = EyeSuiteLedger.RecordShaOf(bytes);
                lengths[record.ExamKey] = bytes.Length;
            }
            // RecordsRead carries the hash and length of every listed exam, with no PDF bytes, no
            // exam key and no detail.
            return Result(EyeSuitePrintOutcome.RecordsRead, shas, lengths, null, null);
        }

        /// <summary>
        /// True when the bytes, no longer than maxBytes, start with a %PDF- header and carry a %%EOF
        /// marker within their last 64 bytes.
        /// </summary>
        public static bool IsWholePdf(byte[] bytes, long maxBytes)
        {
            // Arrays shorter than 16 bytes are rejected outright. This also keeps the header reads
            // at indexes 0 to 4, and the backward scan's five-byte window, inside the array.
            if (bytes == null || bytes.Length < 16 || bytes.Length > maxBytes) return false;
            if (bytes[0] != '%' || bytes[1] != 'P' || bytes[2] != 'D' || bytes[3] != 'F' || bytes[4] != '-')
                return false;
            // For a 100-byte array the scan runs i from 95 down to 36, so %%EOF must start within
            // the last 64 bytes. For a 40-byte array, from is 0 and the whole array is scanned.
            int from = Math.Max(0, bytes.Length - 64);
            for (int i = bytes.Length - 5; i >= from; i--)
            {
                if (bytes[i] == '%' && bytes[i + 1] == '%' && bytes[i + 2] == 'E'
                    && bytes[i + 3] == 'O' && bytes[i + 4] == 'F')
                {
                    // The scan runs backwards from the end, and any single match within the window
                    // is enough.
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The stored eye's session record; null when the server reports an error reading it, which the
        /// caller tolerates.
        /// </summary>
        private static EyeSuiteSessionInfo ReadSessionInfo(
            IMySqlQueryExecutor executor, EyeSuiteExamRecord exam, CancellationToken cancellationToken)
        {
            // Only a MySqlException with IsServerError is caught. Any other exception, including
            // cancellation, propagates out through Print.
            try
            {
                // Timestamp.Value would throw when Timestamp is null; the only caller checks
                // HasValue before calling this method.
                return EyeSuiteSessionInfo.Read(
                    executor, exam.PatientKey, exam.Timestamp.Value, exam.Exam.EyeCode, cancellationToken);
            }
            catch (MySqlException exception) when (exception.IsServerError)
            {
                return null;
            }
        }

        /// <summary>
        /// Builds a result with no PDF bytes and does not pass evaluatedUntrained; only the
        /// incomplete-exam refusals set that flag. It passes the caller's dictionaries through, so
        /// the result reports whatever was recorded before the refusal.
        /// </summary>
        private static EyeSuitePrintResult Result(
            EyeSuitePrintOutcome outcome, IDictionary<uint, string> shas, IDictionary<uint, long> lengths,
            uint? examKey, string detail)
        {
            return new EyeSuitePrintResult(outcome, null, shas, lengths, examKey, detail);
        }
    }
}
