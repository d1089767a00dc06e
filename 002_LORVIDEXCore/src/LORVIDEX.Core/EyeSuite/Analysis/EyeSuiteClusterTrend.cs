using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.EyeSuite.Analysis
{
    /// <summary>
    /// EyeSuiteField.calculateTrend: the 11 clusters across up to six exams.
    /// Per cluster, the mean over the exams, the least-squares slope against
    /// years, and a z score that is the slope scaled by the square root of the
    /// time spread and divided by a cluster-specific mean.
    /// </summary>
    public sealed class EyeSuiteClusterTrend
    {
        private static readonly double[] AbsMean = new double[]
        {
            0, 1.58, 1.75, 1.32, 1.18, 1.11, 1.08, 0.99, 1.18, 1.27, 1.40, 2.02,
        };

        private static readonly double[] ShiftMean = new double[]
        {
            0, 1.26, 1.42, 1.02, 0.84, 0.89, 0.88, 0.65, 0.95, 0.95, 1.30, 1.90,
        };

        private static readonly double[] Fluct95WhiteWhite = new double[]
        {
            0, 2.84, 2.03, 2.33, 2.02, 1.98, 1.91, 1.00, 2.16, 2.05, 2.46, 3.78,
        };

        private static readonly double[] Fluct99WhiteWhite = new double[]
        {
            0, 4.39, 4.69, 3.60, 3.13, 3.06, 2.96, 2.55, 3.33, 3.16, 3.81, 5.85,
        };

        private static readonly double[] Fluct95BlueYellow = new double[]
        {
            0, 6.20, 6.70, 5.00, 4.40, 4.00, 4.10, 4.60, 4.70, 4.80, 5.40, 5.60,
        };

        private static readonly double[] Fluct99BlueYellow = new double[]
        {
            0, 8.50, 9.20, 6.80, 6.00, 5.40, 5.60, 6.20, 6.40, 6.50, 7.40, 7.70,
        };

        private EyeSuiteClusterTrend()
        {
        }

        public bool ShiftCorrected { get; private set; }

        /// <summary>Least-squares slopes per year, indices 1..11.</summary>
        public double[] Slopes { get; private set; }

        /// <summary>Classification z scores, indices 1..11.</summary>
        public double[] Z { get; private set; }

        /// <summary>The fitted value at the window's last exam, index 1..11.</summary>
        public double[] TrendLast { get; private set; }

        /// <summary>The square root of the sum of squared deviations divided by
        /// the exam count, minus one.</summary>
        public double[] Fluctuation { get; private set; }

        public int MethodColor { get; private set; }

        public int Count { get; private set; }

        /// <summary>
        /// The cluster trend. The window must be newest first
        /// (EyeSuiteProgression.TrendWindow's order), each entry carrying the
        /// age the indices need.
        /// </summary>
        public static EyeSuiteClusterTrend Compute(IReadOnlyList<EyeSuiteTrendSourceExam> window, bool shiftCorrected)
        {
            if (window == null || window.Count == 0)
            {
                throw new ArgumentException("A cluster trend needs at least one exam.", "window");
            }

            int nrExams = window.Count;
            double[][] values = new double[nrExams][];
            int method = window[0].Input.MethodColor;
            for (int i = 0; i < nrExams; i++)
            {
                EyeSuiteIndices ix = new EyeSuiteIndices(window[i].Input, window[i].AgeAtExamDate);
                int[] src = shiftCorrected ? ix.ClusterCorrected : ix.ClusterMean;
                values[i] = new double[12]; // indices 1..11
                for (int j = 1; j < 12; j++)
                {
                    values[i][j] = src[j] / 10.0;
                }
            }

            double[] data = new double[12];
            double[] slope = new double[12];
            double[] intercept = new double[12];
            double[] z = new double[12];
            double[] mu = new double[12];
            for (int i = 0; i < nrExams; i++)
            {
                for (int j = 0; j < 12; j++)
                {
                    mu[j] += values[i][j];
                }
            }

            for (int i = 1; i < 12; i++)
            {
                mu[i] = mu[i] / nrExams;
                for (int j = 0; j < nrExams; j++)
                {
                    values[j][i] = values[j][i] - mu[i];
                    data[i] = data[i] + Math.Pow(values[j][i], 2);
                }
            }

            double[] time = new double[nrExams];
            double muDate = 0;
            for (int i = 0; i < nrExams; i++)
            {
                time[i] = EyeSuiteProgression.Years(window[i].Timestamp);
                muDate += time[i];
            }

            muDate = muDate / nrExams;
            double ssqDate = 0;
            double[] xi = new double[nrExams];
            for (int i = 0; i < nrExams; i++)
            {
                xi[i] = time[i] - muDate;
                ssqDate += Math.Pow(xi[i], 2);
            }

            double[] trend = new double[12];
            double[] fluctuation = new double[12];
            for (int i = 0; i < 12; i++)
            {
                for (int j = 0; j < nrExams; j++)
                {
                    slope[i] = slope[i] + xi[j] * values[j][i];
                }
            }

            for (int i = 0; i < 12; i++)
            {
                slope[i] = slope[i] / ssqDate;
                trend[i] = slope[i] * Math.Sqrt(ssqDate);
            }

            for (int i = 1; i < 12; i++)
            {
                z[i] = shiftCorrected ? trend[i] / ShiftMean[i] : trend[i] / AbsMean[i];
            }

            // The trend value at the window's last exam (EyeSuiteTrend.calculateTrendLast).
            double[] trendLast = new double[12];
            for (int i = 1; i < 12; i++)
            {
                trendLast[i] = mu[i] + (time[nrExams - 1] - muDate) * slope[i];
            }

            // The fluctuation fed to the classification (calculateFluctuation).
            double[] fluctSmoothed = new double[12];
            for (int i = 0; i < 12; i++)
            {
                fluctSmoothed[i] = Math.Sqrt(data[i] / nrExams - 1);
            }

            return new EyeSuiteClusterTrend()
            {
                ShiftCorrected = shiftCorrected,
                Slopes = slope,
                Z = z,
                TrendLast = trendLast,
                Fluctuation = fluctSmoothed,
                MethodColor = method,
                Count = nrExams,
            };
        }

        /// <summary>The icon level of one cluster, EyeSuite's order: a z of -1
        /// is no icon, then the 2.33/1.96 z bands, then the fluctuation bands,
        /// then the "stable" band.</summary>
        public EyeSuiteTrendIcon Level(int cluster)
        {
            double z = Z[cluster];
            double[] f95 = MethodColor == 0 ? Fluct95WhiteWhite :
                MethodColor == 1 ? Fluct95BlueYellow : null;
            double[] f99 = MethodColor == 0 ? Fluct99WhiteWhite :
                MethodColor == 1 ? Fluct99BlueYellow : null;
            if (z == -1)
            {
                return EyeSuiteTrendIcon.None;
            }

            if (z > 2.33)
            {
                return EyeSuiteTrendIcon.Worsening1;
            }

            if (z > 1.96)
            {
                return EyeSuiteTrendIcon.Worsening5;
            }

            if (z < -2.33)
            {
                return EyeSuiteTrendIcon.Improvement1;
            }

            if (z < -1.96)
            {
                return EyeSuiteTrendIcon.Improvement5;
            }

            if (f95 == null || f99 == null)
            {
                throw new NotSupportedException("EyeSuite has no cluster fluctuation limits for this stimulus colour (its own printout fails).");
            }
            if (Fluctuation[cluster] > f99[cluster])
            {
                return EyeSuiteTrendIcon.Fluctuation1;
            }

            if (Fluctuation[cluster] > f95[cluster])
            {
                return EyeSuiteTrendIcon.Fluctuation5;
            }

            return TrendLast[cluster] >= 20
                ? EyeSuiteTrendIcon.Stable : EyeSuiteTrendIcon.None;
        }
    }
}
