/*
 * Turns stored exam records into per-exam trend values and fits a least-squares trend line with a
 * 95 % slope confidence half-width. FromPrintoutExam computes indices from the exam input and
 * patient age, maps -999 results to null and converts tenths to display units. EyeSuiteTrendExam
 * then derives catch-trial text and a reliability flag from those values. EyeSuiteTrendFit.Of
 * takes dated values, fits the slope per year from the first exam, and uses StudentT975 for the
 * confidence width.
 */
namespace LORVIDEX.Core.EyeSuite.Report
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using LORVIDEX.Core.EyeSuite.Analysis;

    /// <summary>
    /// One exam, as EyeSuite stores it — an exam row together with its <c>resultindices</c> row —
    /// in display units (MD and PSD in decibels, the catch counts whole, the rates in percent).
    /// </summary>
    public sealed class EyeSuiteTrendExam
    {
        public uint ExamKey { get; set; }

        /// <summary><c>OD</c> or <c>OS</c>.</summary>
        public string? Eye { get; set; }

        public DateTime ExamTime { get; set; }

        /// <summary>EyeSuite's program name.</summary>
        public string? Program { get; set; }

        /// <summary>The exam row's <c>examprogram</c>.</summary>
        public int ProgramCode { get; set; }

        /// <summary>The exam row's <c>examstrategy</c>.</summary>
        public int StrategyCode { get; set; }

        public double? MeanSensitivity { get; set; }

        public double? MeanDefect { get; set; }

        public double? Psd { get; set; }

        public int PositiveCatchTrials { get; set; }

        public int PositiveCatchAnswers { get; set; }

        public int NegativeCatchTrials { get; set; }

        public int NegativeCatchMisses { get; set; }

        public double? FalsePositivePercent { get; set; }

        public double? FalseNegativePercent { get; set; }

        public double? ReliabilityFactorPercent { get; set; }

        /// <summary>
        /// Whether the reliability factor is over 15 %.
        /// </summary>
        public bool IsLowReliability
        {
            get
            {
                // Shares the threshold in ReliabilityReason: low exactly when a reason text
                // exists.
                return ReliabilityReason != null;
            }
        }

        /// <summary>The reason for the low reliability, if any.</summary>
        public string? ReliabilityReason
        {
            get
            {
                // Only values above 15 count; the text is rounded to whole percent, so 15.4 prints
                // as "RF 15%" yet is flagged.
                if (ReliabilityFactorPercent.HasValue && ReliabilityFactorPercent.Value > 15d)
                {
                    return "RF " + ReliabilityFactorPercent.Value.ToString("0", CultureInfo.InvariantCulture) + "%";
                }

                return null;
            }
        }

        public string CatchTrialsText
        {
            get
            {
                // With no catch trials of either kind a dash is shown; otherwise e.g. "3/10 +, 1/8
                // -" (answers or misses over trials per kind).
                if (PositiveCatchTrials + NegativeCatchTrials == 0)
                {
                    return "–";
                }

                return PositiveCatchAnswers.ToString(CultureInfo.InvariantCulture) + "/" +
                       PositiveCatchTrials.ToString(CultureInfo.InvariantCulture) + " +, " +
                       NegativeCatchMisses.ToString(CultureInfo.InvariantCulture) + "/" +
                       NegativeCatchTrials.ToString(CultureInfo.InvariantCulture) + " -";
            }
        }

        /// <summary>
        /// Turns a stored print exam into the units the trend uses.
        /// </summary>
        public static EyeSuiteTrendExam FromPrintoutExam(uint examKey, EyeSuitePrintoutExam exam, DateTime? birthDate,
            EyeSuiteRepresentationMode mode)
        {
            if (exam == null)
            {
                throw new ArgumentNullException(nameof(exam));
            }

            // Age comes from the birth date and exam date; the indices depend on it.
            int age = EyeSuitePrintout.RequireAge(birthDate, exam.ExamDate);
            EyeSuiteIndices idx = new EyeSuiteIndices(exam.Input, age);
            // Any eye code other than 1 counts as right for the PSD source and display, while Eye
            // below is null for codes other than 0 and 1.
            bool right = exam.Input.EyeCode != 1;
            int psdRaw = right ? idx.LV : idx.LV1;
            EyeSuiteExamInput input = exam.Input;
            return new EyeSuiteTrendExam
            {
                ExamKey = examKey,
                Eye = input.EyeCode == 0 ? "OD" : input.EyeCode == 1 ? "OS" : null,
                ExamTime = exam.SessionTimestamp,
                Program = exam.ProgramLabel,
                ProgramCode = input.ExamProgram,
                StrategyCode = input.ExamStrategy,
                MeanSensitivity = idx.MS == -999 ? null : idx.MS / 10.0,
                MeanDefect = idx.MD == -999
                    ? null
                    : idx.MdDisplay(mode, right),
                Psd = psdRaw == -999
                    ? null
                    : idx.PsdDisplay(mode, right),
                PositiveCatchTrials = input.PositiveCatchTrials,
                PositiveCatchAnswers = input.PositiveCatchTrialAnswers,
                NegativeCatchTrials = input.NegativeCatchTrials,
                NegativeCatchMisses = input.NegativeCatchTrialAnswers,
                FalsePositivePercent = input.PositiveCatchTrials <= 0 ? null : idx.RFP / 10.0,
                FalseNegativePercent = input.NegativeCatchTrials <= 0 ? null : idx.RFN / 10.0,
                ReliabilityFactorPercent =
                    input.PositiveCatchTrials + input.NegativeCatchTrials <= 0 ? null : idx.RF / 10.0,
            };
        }
    }

    /// <summary>
    /// The least-squares regression across a trend graph, together with the Student's <i>t</i>
    /// confidence half-width of the slope.
    /// </summary>
    public sealed class EyeSuiteTrendFit
    {
        private EyeSuiteTrendFit(int count, DateTime first, DateTime last, double slope, double intercept,
            double? halfWidth)
        {
            Count = count;
            First = first;
            Last = last;
            SlopePerYear = slope;
            Intercept = intercept;
            ConfidenceHalfWidth = halfWidth;
        }

        public int Count { get; }

        public DateTime First { get; }

        public DateTime Last { get; }

        /// <summary>The slope, in the index's own units, per year.</summary>
        public double SlopePerYear { get; }

        /// <summary>The intercept at the first exam.</summary>
        public double Intercept { get; }

        /// <summary>Student's <i>t</i> <i>95 %</i> confidence half-width of the slope.</summary>
        public double? ConfidenceHalfWidth { get; }

        /// <summary>The time span, in years.</summary>
        public double Years
        {
            get
            {
                return (Last - First).TotalDays / 365.25;
            }
        }

        /// <summary>Where the fitted line is at a moment.</summary>
        public double ValueAt(DateTime when)
        {
            return Intercept + SlopePerYear * ((when - First).TotalDays / 365.25);
        }

        /// <summary>
        /// Points are sorted by date first, so input order does not matter; time is measured in
        /// years of 365.25 days from the earliest point.
        /// </summary>
        public static EyeSuiteTrendFit Of(IEnumerable<KeyValuePair<DateTime, double>> points)
        {
            List<KeyValuePair<DateTime, double>> ordered =
                (points ?? Enumerable.Empty<KeyValuePair<DateTime, double>>()).OrderBy(point => point.Key).ToList();
            // At least three points are needed so the residual variance has n - 2 ≥ 1 degrees of
            // freedom; fewer return null.
            if (ordered.Count < 3)
            {
                return null;
            }

            DateTime first = ordered[0].Key;
            DateTime last = ordered[ordered.Count - 1].Key;
            double[] time = ordered.Select(point => (point.Key - first).TotalDays / 365.25).ToArray();
            double[] value = ordered.Select(point => point.Value).ToArray();
            int n = ordered.Count;
            double meanTime = time.Average();
            double meanValue = value.Average();
            double sxx = 0.0;
            double sxy = 0.0;
            for (int i = 0; i < n; i++)
            {
                sxx += (time[i] - meanTime) * (time[i] - meanTime);
                sxy += (time[i] - meanTime) * (value[i] - meanValue);
            }

            // sxx is zero when every point has the same date, which would divide by zero in the
            // slope.
            if (sxx <= 0.0)
            {
                return null;
            }

            double slope = sxy / sxx;
            // Since time starts at 0 on the first exam, the intercept is the fitted value there.
            // Example: years 0, 1, 2 with values 1, 2, 4 give sxx 2, sxy 3, slope 1.5 and
            // intercept about 0.833.
            double intercept = meanValue - slope * meanTime;
            double sse = 0.0;
            for (int i = 0; i < n; i++)
            {
                double residual = value[i] - (intercept + slope * time[i]);
                sse += residual * residual;
            }

            // Continuing the example: SSE about 0.167, standard error sqrt(0.167 / 1 / 2) ≈ 0.289,
            // and with t 12.706 the half-width is about 3.67 per year.
            double standardError = Math.Sqrt(sse / (n - 2) / sxx);
            return new EyeSuiteTrendFit(n, first, last, slope, intercept, StudentT975(n - 2) * standardError);
        }

        /// <summary>The two-tailed <i>95 %</i> <i>t</i> quantile.</summary>
        public static double StudentT975(int degreesOfFreedom)
        {
            double[] table =
            {
                12.706, 4.303, 3.182, 2.776, 2.571, 2.447, 2.365, 2.306, 2.262, 2.228,
                2.201, 2.179, 2.16, 2.145, 2.131, 2.12, 2.11, 2.101, 2.093, 2.086,
                2.08, 2.074, 2.069, 2.064, 2.06, 2.056, 2.052, 2.048, 2.045, 2.042,
            };
            // Zero or negative degrees of freedom throw; Of never passes them, since it needs
            // three points.
            if (degreesOfFreedom < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(degreesOfFreedom));
            }

            if (degreesOfFreedom <= table.Length)
            {
                // The table is indexed from one degree of freedom, so df 1 reads entry 0 and df 30
                // the last.
                return table[degreesOfFreedom - 1];
            }

            double df = degreesOfFreedom;
            double z = 1.959964;
            // Past 30 a series in 1/df around the normal quantile 1.959964 is used; e.g. df 40
            // gives about 1.960 + 0.0593 + 0.0018 ≈ 2.021.
            return z + (Math.Pow(z, 3) + z) / (4.0 * df) +
                   ((5.0 * Math.Pow(z, 5)) + (16.0 * Math.Pow(z, 3)) + (3.0 * z)) / (96.0 * df * df);
        }
    }
}
