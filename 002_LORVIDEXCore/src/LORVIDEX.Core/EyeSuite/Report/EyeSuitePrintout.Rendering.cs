/*
 * Checks the inputs and options for each EyeSuite printout kind, selects or orders the exams, and
 * passes them to page renderers that return PDF bytes. The both-eyes printout puts the pair in
 * left-then-right order. The standard printout first checks for HFA mode and comparison support.
 * The trend printouts select exams per eye and return null when no eye has any. The series
 * printout builds one page list, left eye first, and emits it either as one document per page or
 * as a single shared document. The age and normal-value checks throw NotSupportedException so that
 * unsupported cases stop instead of printing wrong values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using LORVIDEX.Core.EyeSuite.Analysis;

namespace LORVIDEX.Core.EyeSuite.Report
{
    /// <summary>
    /// Entry points for the recreated EyeSuite printouts; each returns the PDF
    /// bytes of the page or pages.
    /// </summary>
    public static class EyeSuitePrintout
    {
        /// <summary>
        /// Passed as the producer name to the PDF build calls in the series methods below.
        /// </summary>
        public const string Producer = "DradeZa EyeSuite printout replica";
        /// <summary>
        /// RequireAge accepts ages from 0 up to and including this value and throws outside that
        /// range.
        /// </summary>
        public const int MaxAgeYears = 120;
        public static byte[] RenderBothEyes(
            EyeSuitePrintoutExam first,
            EyeSuitePrintoutExam second,
            EyeSuitePrintoutPatient? patient,
            EyeSuitePrintoutOptions? options = null)
        {
            if (first == null) { throw new ArgumentNullException("first"); }
            if (second == null) { throw new ArgumentNullException("second"); }
            options = options ?? new EyeSuitePrintoutOptions();

            // This check comes before the mode check, so an unsupported representation is reported
            // even when the mode is also unsupported.
            if (options.DefaultRepresentation != 40)
            {
                throw new NotSupportedException(
                    "Only EyeSuite's default Both-eyes representation, Greyscale (CO) (40), is replicated.");
            }
            // Octopus / PeriData mode on a monochrome printer is not replicated.
            if (options.RepresentationMode != EyeSuiteRepresentationMode.Hfa
                && options.PrintColourMode == EyeSuitePrintColourMode.Monochrome)
            {
                throw new NotSupportedException(
                    "Octopus / PeriData mode on a monochrome printer is not covered by the spec; "
                    + "use HFA mode or colour printing.");
            }

            // True when the first exam has the left eye code, or when the second exam does not
            // have it. If first is the right eye and second is the left, this is false and the
            // pair swaps. If neither exam carries the left code, or both do, the given order is
            // kept.
            bool leftFirst = first.Input.EyeCode == options.LeftEyeCode
                           || second.Input.EyeCode != options.LeftEyeCode;
            EyeSuitePrintoutExam left = leftFirst ? first : second;
            EyeSuitePrintoutExam right = leftFirst ? second : first;
            return EyeSuiteBothEyesPage.Render(left, right, patient, options);
        }

        /// <summary>
        /// The single-eye standard printout. Only HFA mode is replicated, and an
        /// exam that EyeSuite prints as a Symbols representation (2LT screening)
        /// is refused.
        /// </summary>
        public static byte[] RenderStandard(
            EyeSuitePrintoutExam exam,
            EyeSuitePrintoutPatient? patient,
            EyeSuitePrintoutOptions? options = null)
        {
            if (exam == null) { throw new ArgumentNullException("exam"); }
            options = options ?? new EyeSuitePrintoutOptions();

            // The mode is checked before CanRenderStandard, so an unsupported mode is refused
            // without building indices.
            if (options.RepresentationMode != EyeSuiteRepresentationMode.Hfa)
            {
                throw new NotSupportedException(
                    "The standard printout is replicated in HFA mode (7020) only, the mode its spec "
                    + "and EyeSuite's own printouts cover.");
            }
            // CanRenderStandard throws on a null exam, but the null check above has already run.
            if (!CanRenderStandard(exam))
            {
                throw new NotSupportedException(
                    "EyeSuite prints this exam's standard printout as a single Symbols representation (2LT "
                    + "screening), which is not replicated.");
            }

            return EyeSuiteSevenInOnePage.Render(exam, patient, options);
        }

        /// <summary>
        /// The Global trend printout. Null when neither eye has an exam for
        /// the trend.
        /// </summary>
        public static byte[]? RenderGlobalTrend(
            IEnumerable<EyeSuiteTrendSourceExam> patientExams,
            int program,
            EyeSuitePrintoutPatient? patient,
            EyeSuitePrintoutOptions? options = null)
        {
            options = options ?? new EyeSuitePrintoutOptions();
            // Select returns two per-eye selections, which are passed to the page renderer in that
            // order.
            EyeSuiteTrendEye[] eyes = EyeSuiteGlobalTrend.Select(patientExams, program, options.RepresentationMode);
            // Null is returned only when both eyes are empty; a single empty eye still gets a
            // page.
            if (eyes[0].Count == 0 && eyes[1].Count == 0)
            {
                return null;
            }
            return EyeSuiteGlobalTrendPage.Render(eyes[0], eyes[1], patient, options);
        }

        /// <summary>The Cluster trend printout; null when there are no trend exams.</summary>
        public static byte[]? RenderClusterTrend(
            IEnumerable<EyeSuiteProgressionSource> patientExams,
            int program,
            EyeSuitePrintoutPatient? patient,
            EyeSuitePrintoutOptions? options = null)
        {
            options = options ?? new EyeSuitePrintoutOptions();
            // ProgressionSides returns null only when neither side has a trend exam, and that null
            // is passed straight through here.
            EsProgressionSide[]? sides = ProgressionSides(patientExams, program, polar: false);
            return sides == null ? null
                : EyeSuiteClusterPolarTrendPage.Render(sides[0], sides[1], patient, options,
                    EyeSuitePrintoutOptions.RecreatedClusterTrendNoticeText);
        }

        /// <summary>The Polar trend printout; null when there are no trend exams.</summary>
        public static byte[]? RenderPolarTrend(
            IEnumerable<EyeSuiteProgressionSource> patientExams,
            int program,
            EyeSuitePrintoutPatient? patient,
            EyeSuitePrintoutOptions? options = null)
        {
            options = options ?? new EyeSuitePrintoutOptions();
            EsProgressionSide[]? sides = ProgressionSides(patientExams, program, polar: true);
            return sides == null ? null
                : EyeSuiteClusterPolarTrendPage.Render(sides[0], sides[1], patient, options,
                    EyeSuitePrintoutOptions.RecreatedPolarTrendNoticeText);
        }

        /// <summary>
        /// The Series printout as one PDF document per page.
        /// </summary>
        public static IReadOnlyList<byte[]> RenderSeriesPages(
            IEnumerable<EyeSuiteProgressionSource> patientExams,
            int program,
            EyeSuitePrintoutPatient? patient,
            EyeSuitePrintoutOptions? options = null)
        {
            options = options ?? new EyeSuitePrintoutOptions();
            var result = new List<byte[]>();
            // Each page gets its own EsPdfDocument and is built at once, so the returned documents
            // are independent. When there are no pages, the list comes back empty rather than
            // null.
            foreach (var pageExams in SeriesPageList(patientExams, program))
            {
                var document = new EsPdfDocument();
                EsPdfGraphics graphics = EyeSuiteSeriesPage.DrawPage(document, pageExams, patient, options);
                result.Add(document.Build(graphics, options.CreationDate, Producer));
            }
            return result;
        }

        /// <summary>
        /// Every Series page in one document, the left eye's pages before the
        /// right's. Null when there is no page.
        /// </summary>
        public static byte[]? RenderSeries(
            IEnumerable<EyeSuiteProgressionSource> patientExams,
            int program,
            EyeSuitePrintoutPatient? patient,
            EyeSuitePrintoutOptions? options = null)
        {
            options = options ?? new EyeSuitePrintoutOptions();
            // One document is shared by all DrawPage calls, and their graphics are collected and
            // built together as pages in the order they were drawn.
            var document = new EsPdfDocument();
            var graphics = new List<EsPdfGraphics>();
            foreach (var pageExams in SeriesPageList(patientExams, program))
            {
                graphics.Add(EyeSuiteSeriesPage.DrawPage(document, pageExams, patient, options));
            }
            // When there are no pages, the method returns null instead of building an empty
            // document.
            return graphics.Count == 0 ? null : document.BuildPages(graphics, options.CreationDate, Producer);
        }

        /// <summary>
        /// The exams of each Series page, the left eye's pages first, then the
        /// right eye's.
        /// </summary>
        public static List<List<EyeSuiteProgressionSource>> SeriesPageList(
            IEnumerable<EyeSuiteProgressionSource> patientExams, int program)
        {
            // The same selectors as TrendWindows are used, but the last argument is false here and
            // true there.
            var sides = EyeSuiteProgression.Select(patientExams, s => s.ExamKey, s => s.Exam.Input,
                s => s.Trend.AgeAtExamDate, program, false);
            var pages = new List<List<EyeSuiteProgressionSource>>();
            // Side 0's pages are added before side 1's, which gives the left-eye-first order
            // described above.
            pages.AddRange(EyeSuiteProgression.SeriesPages(sides[0]));
            pages.AddRange(EyeSuiteProgression.SeriesPages(sides[1]));
            return pages;
        }

        /// <summary>
        /// The trend window of each side; null when neither side has an exam.
        /// </summary>
        public static List<EyeSuiteProgressionSource>[]? TrendWindows(
            IEnumerable<EyeSuiteProgressionSource> patientExams, int program)
        {
            List<EyeSuiteProgressionSource>[] sides = EyeSuiteProgression.Select(patientExams,
                s => s.ExamKey, s => s.Exam.Input, s => s.Trend.AgeAtExamDate, program, true);
            // Null is returned only when both sides are empty; otherwise each side gets a trend
            // window, which may itself be empty.
            return sides[0].Count == 0 && sides[1].Count == 0
                ? null
                : new[] { EyeSuiteProgression.TrendWindow(sides[0]), EyeSuiteProgression.TrendWindow(sides[1]) };
        }

        /// <summary>
        /// Builds one EsProgressionSide per side from the trend windows. A side with an empty
        /// window is skipped and its array slot stays at the default, so the page renderer can
        /// receive it unset.
        /// </summary>
        private static EsProgressionSide[]? ProgressionSides(
            IEnumerable<EyeSuiteProgressionSource> patientExams, int program, bool polar)
        {
            var windows = TrendWindows(patientExams, program);
            if (windows == null)
            {
                return null;
            }

            var result = new EsProgressionSide[2];
            for (int side = 0; side < 2; side++)
            {
                if (windows[side].Count == 0)
                {
                    continue;
                }
                // Polar keeps 54; the other trends use 56 when the exams are
                // shift-corrected and 53 otherwise.
                int threshold = 54;
                // Worked example: for the cluster trend with shift-corrected exams, the threshold
                // is 56; without shift correction it is 53; the polar trend keeps 54 either way.
                if (!polar)
                {
                    var trendExams = new List<EyeSuiteTrendSourceExam>();
                    // AutoShiftCorrected takes the trend parts of the window's exams, so they are
                    // copied into their own list first.
                    foreach (EyeSuiteProgressionSource source in windows[side]) { trendExams.Add(source.Trend); }
                    threshold = EyeSuiteProgression.AutoShiftCorrected(trendExams) ? 56 : 53;
                }
                result[side] = new EsProgressionSide(windows[side], threshold);
            }
            return result;
        }

        public static EyeSuiteTrendSourceExam TrendSource(uint examKey, EyeSuitePrintoutExam exam, DateTime? birthDate)
        {
            if (exam == null) { throw new ArgumentNullException("exam"); }
            // RequireAge throws when the birth date is missing or gives an age out of range, so no
            // trend source is created in those cases.
            int age = RequireAge(birthDate, exam.ExamDate);
            return new EyeSuiteTrendSourceExam(examKey, exam.SessionTimestamp, exam.Input, age);
        }

        public static int RequireAge(DateTime? birthDate, DateTime examDate)
        {
            // Without a birth date there is no age for the age-corrected normals, so the method
            // stops instead of assuming one.
            if (!birthDate.HasValue)
            {
                throw new NotSupportedException(
                    "the patient has no birth date in EyeSuite, so the age-corrected normal values cannot be calculated.");
            }
            // Both dates are cut to the day before AgeAt, so the time of day cannot change the
            // result.
            int age = EyeSuitePrintoutExam.AgeAt(birthDate.Value.Date, examDate.Date);
            // Worked example: a birth date after the exam date gives a negative age and throws; an
            // age of 121 throws; an age of 120 is accepted.
            if (age < 0 || age > MaxAgeYears)
            {
                throw new NotSupportedException(
                    "the patient's birth date in EyeSuite gives an age of "
                    + age.ToString(CultureInfo.InvariantCulture)
                    + " at the exam, so the age-corrected normal values cannot be calculated.");
            }
            return age;
        }

        public static void RequireNormals(EyeSuiteIndices indices)
        {
            if (indices == null) { throw new ArgumentNullException("indices"); }
            // The method throws only when a comparison applies and the norm values are invalid;
            // indices without a comparison pass unchecked.
            if (indices.Comparison && !indices.ValidNormValues)
            {
                throw new NotSupportedException(
                    "a test location of this exam has no normal value in EyeSuite's table for its program; the comparison values would be wrong.");
            }
        }

        /// <summary>
        /// True when the exam's indices support the comparison, so its standard
        /// printout can be drawn.
        /// </summary>
        public static bool CanRenderStandard(EyeSuitePrintoutExam exam)
        {
            if (exam == null) { throw new ArgumentNullException("exam"); }
            // Builds indices from the exam input with a second argument of 0 and reads only their
            // Comparison flag; the rest of the computed indices is discarded.
            return new EyeSuiteIndices(exam.Input, 0).Comparison;
        }
    }
}
