using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.EyeSuite.Analysis
{
    /// <summary>
    /// The normal-value and index algorithm's view of one EyeSuite exam.
    /// Test location positions are in tenths of a degree and values in tenths of a dB.
    /// </summary>
    public sealed class EyeSuiteExamInput
    {
        public const int MaxPositionTenthDegrees = 1000;
        public const int MaxMeanTenthDb = 1020;
        public const int MaxPhaseTenthDb = 9999;

        public int DeviceId { get; set; } = 5;

        public int EyeCode { get; set; }
        public int ExamProgram { get; set; }
        public int ExamStrategy { get; set; }
        public int MethodStimulus { get; set; }
        public int MethodColor { get; set; }
        public int StimulusSize { get; set; }
        public int BackgroundIntensity { get; set; }
        public int StimulusDurationMs { get; set; }
        public int TestLocationCount { get; set; }
        public int StageCount { get; set; }
        public int PositiveCatchTrials { get; set; }
        public int PositiveCatchTrialAnswers { get; set; }
        public int NegativeCatchTrials { get; set; }
        public int NegativeCatchTrialAnswers { get; set; }

        public IList<EyeSuiteLocation> Locations { get; set; } = new List<EyeSuiteLocation>();

        public IReadOnlyList<EyeSuiteLocation> UsedLocations()
        {
            var used = new List<EyeSuiteLocation>();
            var count = Math.Min(Math.Max(TestLocationCount, 0), Locations == null ? 0 : Locations.Count);
            for (var i = 0; i < count; i++)
            {
                used.Add(Locations[i]);
            }
            return used;
        }

        /// <summary>
        /// Builds the input from a parsed EyeSuite exam. Throws EyeSuiteFormatException when a test
        /// location is out of bounds and EyeSuiteIncompleteExamException when a used test location
        /// has no measured value.
        /// </summary>
        public static EyeSuiteExamInput From(EyeSuiteStaticExam exam)
        {
            if (exam == null)
            {
                throw new ArgumentNullException(nameof(exam));
            }

            var input = new EyeSuiteExamInput
            {
                DeviceId = exam.DeviceId,
                EyeCode = exam.EyeCode,
                ExamProgram = exam.ProgramNumber,
                ExamStrategy = exam.Strategy,
                MethodStimulus = exam.MethodStimulus,
                MethodColor = exam.MethodColor,
                StimulusSize = exam.StimulusSize,
                BackgroundIntensity = exam.BackgroundIntensity,
                StimulusDurationMs = exam.StimulusDurationMs,
                TestLocationCount = exam.TestLocationCount,
                StageCount = exam.StageCount,
                PositiveCatchTrials = exam.PositiveCatchTrials,
                PositiveCatchTrialAnswers = exam.PositiveCatchTrialAnswers,
                NegativeCatchTrials = exam.NegativeCatchTrials,
                NegativeCatchTrialAnswers = exam.NegativeCatchTrialAnswers
            };
            var locations = new List<EyeSuiteLocation>(exam.TestLocations.Count);
            foreach (var location in exam.TestLocations)
            {
                locations.Add(new EyeSuiteLocation(
                    location.XTenthDegrees,
                    location.YTenthDegrees,
                    location.MeanTenthDb,
                    location.Phase1TenthDb,
                    location.Phase2TenthDb,
                    location.StageNumber));
            }
            input.Locations = locations;

            var boundsProblem = BoundsProblem(input);
            if (boundsProblem != null)
            {
                throw new EyeSuiteFormatException(boundsProblem);
            }
            var incompleteProblem = IncompleteProblem(input);
            if (incompleteProblem != null)
            {
                throw new EyeSuiteIncompleteExamException(incompleteProblem);
            }
            return input;
        }

        /// <summary>
        /// Every used test location needs a measured mean and first phase value; a negative value
        /// means no value at all. Returns a message counting the unmeasured locations, or null.
        /// </summary>
        public static string IncompleteProblem(EyeSuiteExamInput input)
        {
            if (input == null)
            {
                return null;
            }
            var used = input.UsedLocations();
            var unmeasured = 0;
            for (var i = 0; i < used.Count; i++)
            {
                if (used[i].Mean < 0 || used[i].Phase1 < 0)
                {
                    unmeasured++;
                }
            }
            if (unmeasured > 0)
            {
                return "incomplete exam: " + unmeasured + " of " + used.Count +
                       " test locations have no measured value (aborted or still running in EyeSuite).";
            }
            return null;
        }

        /// <summary>
        /// Validates every test location position and value against fixed bounds. Returns a message
        /// for the first out of bounds location, or null when every location is plausible.
        /// </summary>
        public static string BoundsProblem(EyeSuiteExamInput input)
        {
            if (input == null || input.Locations == null)
            {
                return null;
            }
            for (var i = 0; i < input.Locations.Count; i++)
            {
                var location = input.Locations[i];
                if (Math.Abs((long)location.X) > MaxPositionTenthDegrees || Math.Abs((long)location.Y) > MaxPositionTenthDegrees)
                {
                    return "test location " + i + " is at (" + location.X + ", " + location.Y +
                           ") in 0.1 degrees: not a real exam's position.";
                }
                if (location.Mean < -1 || location.Mean > MaxMeanTenthDb)
                {
                    return "test location " + i + " has valMean " + location.Mean +
                           ": not a real exam's value.";
                }
                if (location.Phase1 < -1 || location.Phase1 > MaxPhaseTenthDb ||
                    location.Phase2 < -1 || location.Phase2 > MaxPhaseTenthDb)
                {
                    return "test location " + i + " has phase values " + location.Phase1 + " / " + location.Phase2 +
                           ": not a real exam's values.";
                }
            }
            return null;
        }
    }

    /// <summary>
    /// One exam from the local history: its key, its timestamp, what
    /// <see cref="EyeSuiteExamInput.From" /> made of it and the patient's age at the exam date.
    /// </summary>
    public sealed class EyeSuiteTrendSourceExam
    {
        public EyeSuiteTrendSourceExam(uint examKey, DateTime timestamp, EyeSuiteExamInput input, int ageAtExamDate)
        {
            if (input == null)
            {
                throw new ArgumentNullException(nameof(input));
            }
            ExamKey = examKey;
            Timestamp = timestamp;
            Input = input;
            AgeAtExamDate = ageAtExamDate;
        }

        public uint ExamKey { get; }
        public DateTime Timestamp { get; }
        public EyeSuiteExamInput Input { get; }
        public int AgeAtExamDate { get; }
    }

    /// <summary>
    /// Least-squares fit of an index against exam date in years, and its verdict against the
    /// index's standard deviation.
    /// </summary>
    public sealed class EyeSuiteTrendRegression
    {
        internal EyeSuiteTrendRegression(double slope, double z, double fluctuation, double first, double last)
        {
            Slope = slope;
            Z = z;
            Fluctuation = fluctuation;
            TrendPointFirst = first;
            TrendPointLast = last;
        }

        public double Slope { get; }
        public double Z { get; }
        public double Fluctuation { get; }
        public double TrendPointFirst { get; }
        public double TrendPointLast { get; }
    }

    /// <summary>
    /// One eye's history in the order <see cref="EyeSuiteGlobalTrend.Select" /> returns it:
    /// Exams are the program-matching exams of this eye, oldest to newest.
    /// </summary>
    public sealed class EyeSuiteTrendEye
    {
        internal EyeSuiteTrendEye(
            int eyeCode,
            IReadOnlyList<EyeSuiteTrendSourceExam> exams,
            IReadOnlyList<string> dates,
            IReadOnlyDictionary<EyeSuiteTrendIndex, double[]> values,
            int[] regressionIndices,
            int methodColor,
            int methodStimulus)
        {
            EyeCode = eyeCode;
            Exams = exams;
            Dates = dates;
            Values = values;
            RegressionIndices = regressionIndices;
            MethodColor = methodColor;
            MethodStimulus = methodStimulus;
        }

        public int EyeCode { get; }
        public IReadOnlyList<EyeSuiteTrendSourceExam> Exams { get; }
        public IReadOnlyList<string> Dates { get; }
        public IReadOnlyDictionary<EyeSuiteTrendIndex, double[]> Values { get; }
        public int[] RegressionIndices { get; }
        public int MethodColor { get; }
        public int MethodStimulus { get; }
        public int Count => Exams.Count;

        public EyeSuiteTrendRegression Regression(EyeSuiteTrendIndex index)
        {
            return EyeSuiteGlobalTrend.Regress(this, index);
        }
    }

    /// <summary>
    /// Selection and statistics for the trend tab: exams per eye (right eye first) filtered by
    /// program, and a regression over the most recent exams.
    /// </summary>
    public static class EyeSuiteGlobalTrend
    {
        public const int RegressionExams = 6;
        public const int MinimumRegressionExams = 3;

        /// <summary>
        /// Programs 20 and 10002 count as the same program.
        /// </summary>
        public static bool ProgramMatches(int examProgram, int program)
        {
            return examProgram == program || ((examProgram == 20 || examProgram == 10002) &&
                                              (program == 20 || program == 10002));
        }

        /// <summary>
        /// Sorts the exams by timestamp and builds the right and the left eye's series. Throws
        /// NotSupportedException when a selected exam has no comparison values or a test location
        /// without a normal value.
        /// </summary>
        public static EyeSuiteTrendEye[] Select(IEnumerable<EyeSuiteTrendSourceExam> exams, int program, EyeSuiteRepresentationMode mode)
        {
            var sorted = System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.ThenBy(
                        System.Linq.Enumerable.OrderBy(
                            System.Linq.Enumerable.Select(
                                System.Linq.Enumerable.Where(exams ?? System.Linq.Enumerable.Empty<EyeSuiteTrendSourceExam>(), exam => exam != null),
                                (exam, order) => new { exam, order }),
                            item => item.exam.Timestamp),
                        item => item.order),
                    item => item.exam));
            return new EyeSuiteTrendEye[]
            {
                Eye(sorted, 1, program, mode),
                Eye(sorted, 0, program, mode)
            };
        }

        private static EyeSuiteTrendEye Eye(List<EyeSuiteTrendSourceExam> sorted, int eyeCode, int program, EyeSuiteRepresentationMode mode)
        {
            var forEye = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(sorted, exam =>
                exam.Input.EyeCode == eyeCode && ProgramMatches(exam.Input.ExamProgram, program)));
            var md = new double[forEye.Count];
            var psd = new double[forEye.Count];
            var diffuse = new double[forEye.Count];
            var local = new double[forEye.Count];
            var dates = new string[forEye.Count];
            var color = 0;
            var stimulus = 0;
            for (var i = 0; i < forEye.Count; i++)
            {
                var indices = new EyeSuiteIndices(forEye[i].Input, forEye[i].AgeAtExamDate);
                if (!indices.Comparison || indices.MD == -999 || indices.LV1 == -999)
                {
                    throw new NotSupportedException("exam " + forEye[i].ExamKey.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                                                    " has no comparison values (no MD), so EyeSuite's trend values cannot be calculated for it.");
                }
                if (!indices.ValidNormValues)
                {
                    throw new NotSupportedException("exam " + forEye[i].ExamKey.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                                                    " has a test location with no normal value in EyeSuite's table; its trend values would be wrong.");
                }
                md[i] = AbsoluteMd(indices, mode);
                psd[i] = Psd1(indices, mode);
                diffuse[i] = indices.DiffuseDefect / 10.0;
                local[i] = indices.LDc;
                dates[i] = FormatDate(forEye[i].Timestamp);
                color = forEye[i].Input.MethodColor;
                stimulus = forEye[i].Input.MethodStimulus;
            }
            var first = System.Math.Min(RegressionExams, forEye.Count);
            var regressionIndices = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Range(forEye.Count - first, first));
            var values = new Dictionary<EyeSuiteTrendIndex, double[]>
            {
                { EyeSuiteTrendIndex.MeanDefect, md },
                { EyeSuiteTrendIndex.LossVariance, psd },
                { EyeSuiteTrendIndex.DiffuseDefect, diffuse },
                { EyeSuiteTrendIndex.LocalDefect, local }
            };
            return new EyeSuiteTrendEye(eyeCode, forEye, dates, values, regressionIndices, color, stimulus);
        }

        /// <summary>
        /// Mean defect in dB; in HFA mode the HFA value where it exists.
        /// </summary>
        public static double AbsoluteMd(EyeSuiteIndices indices, EyeSuiteRepresentationMode mode)
        {
            if (mode == EyeSuiteRepresentationMode.Hfa)
            {
                return (indices.MDHfa == -999 ? indices.MD : indices.MDHfa) / 10.0;
            }
            return indices.MD / 10.0;
        }

        /// <summary>
        /// Square root of the loss variance in dB; in HFA mode the HFA PSD where it exists.
        /// </summary>
        public static double Psd1(EyeSuiteIndices indices, EyeSuiteRepresentationMode mode)
        {
            if (mode == EyeSuiteRepresentationMode.Hfa && indices.PsdHfa != -999)
            {
                return indices.PsdHfa;
            }
            return System.Math.Sqrt(indices.LV1 / 10.0);
        }

        /// <summary>
        /// Standard deviation of each index (in dB) used for the regression's z value.
        /// </summary>
        public static double Sigma(EyeSuiteTrendIndex index)
        {
            switch (index)
            {
                case EyeSuiteTrendIndex.LossVariance:
                    return 0.51;
                case EyeSuiteTrendIndex.LocalDefect:
                    return 0.42;
                case EyeSuiteTrendIndex.MeanDefect:
                    return 0.89;
                default:
                    return 0.82;
            }
        }

        /// <summary>
        /// Fluctuation limits (p&lt;5% and p&lt;1%, in dB) for each index's series standard deviation.
        /// </summary>
        public static double FluctuationLimit95(EyeSuiteTrendIndex index)
        {
            switch (index)
            {
                case EyeSuiteTrendIndex.LossVariance:
                    return 1.01;
                case EyeSuiteTrendIndex.LocalDefect:
                    return 0.88;
                case EyeSuiteTrendIndex.MeanDefect:
                    return 1.39;
                default:
                    return 1.14;
            }
        }

        public static double FluctuationLimit99(EyeSuiteTrendIndex index)
        {
            switch (index)
            {
                case EyeSuiteTrendIndex.LossVariance:
                    return 1.46;
                case EyeSuiteTrendIndex.LocalDefect:
                    return 1.21;
                case EyeSuiteTrendIndex.MeanDefect:
                    return 3.32;
                default:
                    return 3.49;
            }
        }

        internal static EyeSuiteTrendRegression Regress(EyeSuiteTrendEye eye, EyeSuiteTrendIndex index)
        {
            var indices = eye.RegressionIndices;
            if (indices.Length < MinimumRegressionExams)
            {
                return null;
            }
            var series = eye.Values[index];
            var count = indices.Length;
            var sampleTrack = new double[count];

            var sampleMean = 0.0;
            for (var i = 0; i < count; i++)
            {
                sampleTrack[i] = series[indices[i]];
                sampleMean += sampleTrack[i];
            }
            sampleMean /= count;

            var squareSum = 0.0;
            for (var i = 0; i < count; i++)
            {
                sampleTrack[i] = sampleTrack[i] - sampleMean;
                squareSum += System.Math.Pow(sampleTrack[i], 2);
            }
            var x = new double[count];
            var xMean = 0.0;
            for (var i = 0; i < count; i++)
            {
                x[i] = JavaDaysSince1900(eye.Exams[indices[i]].Timestamp) / 365.25;
                xMean += x[i];
            }
            xMean /= count;

            var sampleTrackX = new double[count];
            var sampleSquareX = 0.0;
            for (var i = 0; i < count; i++)
            {
                sampleTrackX[i] = x[i] - xMean;
                sampleSquareX += System.Math.Pow(sampleTrackX[i], 2);
            }
            var covariance = 0.0;
            for (var i = 0; i < count; i++)
            {
                covariance += sampleTrackX[i] * sampleTrack[i];
            }
            if (sampleSquareX == 0)
            {
                return null;
            }
            covariance /= sampleSquareX;

            var z = (covariance * System.Math.Sqrt(sampleSquareX)) / Sigma(index);
            var trendPointFirst = sampleMean + (x[0] - xMean) * covariance;
            var trendPointLast = sampleMean + (x[count - 1] - xMean) * covariance;
            var fluctuation = System.Math.Sqrt(squareSum / (count - 1));
            return new EyeSuiteTrendRegression(covariance, z, fluctuation, trendPointFirst, trendPointLast);
        }

        /// <summary>
        /// Whole days from 1 January 1900 to the exam date, less one.
        /// </summary>
        public static long JavaDaysSince1900(DateTime timestamp)
        {
            return (long)(timestamp.Date - new DateTime(1900, 1, 1)).TotalDays - 1L;
        }

        /// <summary>
        /// The exam date as MM/dd/yyyy in the invariant culture.
        /// </summary>
        public static string FormatDate(DateTime timestamp)
        {
            return timestamp.ToString("MM'/'dd'/'yyyy", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Trend information for a regression: "Slope: x.xdB / Yr" with a p&lt; tag when |z| clears
        /// 2.81 / 2.58 / 2.33 / 1.96 / 1.645, and "Fluctuation: x.x dB" tagged p&lt;1% above
        /// FluctuationLimit99 and p&lt;5% above FluctuationLimit95. A z of -1 gives two empty lines.
        /// </summary>
        public static string[] InformationLines(EyeSuiteTrendIndex index, double slope, double z, double fluctuation)
        {
            if (z == -1)
            {
                return new[] { string.Empty, string.Empty };
            }
            var slopeLine = "Slope: " + EyeSuiteJavaMath.FormatOneDecimal(slope) + "dB / Yr";
            if (z > 2.81 || z < -2.81)
            {
                slopeLine += " (p<0.5%)";
            }
            else if (z > 2.58 || z < -2.58)
            {
                slopeLine += " (p<1%)";
            }
            else if (z > 2.33 || z < -2.33)
            {
                slopeLine += " (p<2%)";
            }
            else if (z > 1.96 || z < -1.96)
            {
                slopeLine += " (p<5%)";
            }
            else if (z > 1.645 || z < -1.645)
            {
                slopeLine += " (p<10%)";
            }

            var fluctuationLine = "Fluctuation: " + EyeSuiteJavaMath.FormatOneDecimal(fluctuation) + " dB";
            if (fluctuation > FluctuationLimit99(index))
            {
                fluctuationLine += " (p<1%)";
            }
            else if (fluctuation > FluctuationLimit95(index))
            {
                fluctuationLine += " (p<5%)";
            }
            return new[] { slopeLine, fluctuationLine };
        }

        /// <summary>
        /// Trend icon for a regression: z first, then the fluctuation, then a last trend point of
        /// at least 20 dB. Exams with method stimulus or method color 1 get no icon.
        /// </summary>
        public static EyeSuiteTrendIcon Icon(EyeSuiteTrendIndex index, double z, double fluctuation, double trendPointLast, int methodColor, int methodStimulus)
        {
            var icon = EyeSuiteTrendIcon.None;
            if (z == -1)
            {
                icon = EyeSuiteTrendIcon.None;
            }
            else if (z > 2.33)
            {
                icon = EyeSuiteTrendIcon.Worsening1;
            }
            else if (z > 1.96)
            {
                icon = EyeSuiteTrendIcon.Worsening5;
            }
            else if (z < -2.33)
            {
                icon = EyeSuiteTrendIcon.Improvement1;
            }
            else if (z < -1.96)
            {
                icon = EyeSuiteTrendIcon.Improvement5;
            }
            else if (fluctuation > FluctuationLimit99(index))
            {
                icon = EyeSuiteTrendIcon.Fluctuation1;
            }
            else if (fluctuation > FluctuationLimit95(index))
            {
                icon = EyeSuiteTrendIcon.Fluctuation5;
            }
            else if (trendPointLast >= 20)
            {
                icon = EyeSuiteTrendIcon.Stable;
            }

            if (methodStimulus == 1 || methodColor == 1)
            {
                return EyeSuiteTrendIcon.None;
            }
            return icon;
        }

        public static readonly int[] ValidPrograms = { 14, 16, 20, 10025, 10010 };
    }

    /// <summary>
    /// One greyscale cell: its grid indices, its pixel rectangle and its value.
    /// </summary>
    public struct EyeSuiteGreyscaleTile
    {
        public EyeSuiteGreyscaleTile(int xi, int yi, int x, int y, int width, int height, int value)
        {
            Xi = xi;
            Yi = yi;
            X = x;
            Y = y;
            Width = width;
            Height = height;
            Value = value;
        }

        public int Xi { get; }
        public int Yi { get; }
        public int X { get; }
        public int Y { get; }
        public int Width { get; }
        public int Height { get; }
        public int Value { get; }
    }
}
