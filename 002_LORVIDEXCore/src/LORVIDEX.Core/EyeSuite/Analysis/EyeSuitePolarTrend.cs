using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.EyeSuite.Analysis
{
    /// <summary>
    /// EyeSuitePolarTrend + EyeSuiteField.createTrendList: for every defect,
    /// the fibre angle (degrees, -999 within the blind spot), the per-exam
    /// defect minus its mean over the window, and the least-squares slope
    /// against years; [0] is the fitted value at the window's first exam,
    /// [1] at its last exam, both clamped to -10..30.
    /// </summary>
    public sealed class EyeSuitePolarTrend
    {
        public const double NoAngle = -999;

        private EyeSuitePolarTrend()
        {
        }

        /// <summary>Per fibre [fit at first exam, fit at last exam, slope per
        /// year, angle].</summary>
        public double[][] Fibers { get; private set; }

        /// <summary>
        /// The polar trend. The window must be newest first and hold at least
        /// one exam; the defect count comes from the first exam, the angles
        /// from each exam's own program.
        /// </summary>
        public static EyeSuitePolarTrend Compute(IReadOnlyList<EyeSuiteTrendSourceExam> window)
        {
            if (window == null || window.Count == 0)
            {
                throw new ArgumentException("A polar trend needs at least one exam.", "window");
            }

            int nrExams = window.Count;
            EyeSuiteIndices first = new EyeSuiteIndices(window[0].Input, window[0].AgeAtExamDate);
            int nrDefects = first.NrDefects;
            double[] angles = new double[nrDefects];
            double[][] results = new double[nrExams][];

            for (int i = 0; i < nrExams; i++)
            {
                EyeSuiteIndices ix = new EyeSuiteIndices(window[i].Input, window[i].AgeAtExamDate);
                EyeSuiteExamInput src = window[i].Input;
                results[i] = new double[nrDefects];
                for (int j = 0; j < nrDefects; j++)
                {
                    if (j >= src.Locations.Count)
                    {
                        throw new NotSupportedException("An exam of the polar trend has fewer stored locations than the first exam's defect count (EyeSuite's own printout fails).");
                    }

                    EyeSuiteLocation loc = src.Locations[j];
                    if (EyeSuiteIndices.WithinBlindSpot(ix.EyeCode, loc.X, loc.Y))
                    {
                        angles[j] = NoAngle;
                    }
                    else
                    {
                        angles[j] = Angle(src.ExamProgram, src.EyeCode, loc.X / 10, loc.Y / 10);
                        int normal = ix.Normal(loc.X, loc.Y);
                        results[i][j] = EyeSuiteJavaMath.FcRound(normal - loc.Mean, 10);
                    }
                }
            }

            double[] mu = new double[nrDefects];
            for (int i = 0; i < nrExams; i++)
            {
                for (int j = 0; j < nrDefects; j++)
                {
                    mu[j] += results[i][j];
                }
            }

            for (int j = 0; j < nrDefects; j++)
            {
                mu[j] = mu[j] / nrExams;
                for (int i = 0; i < nrExams; i++)
                {
                    results[i][j] = results[i][j] - mu[j];
                }
            }

            double[] time = new double[nrExams];
            double muDate = 0;
            for (int i = 0; i < nrExams; i++)
            {
                time[i] += EyeSuiteProgression.Years(window[i].Timestamp);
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

            double[] slope = new double[nrDefects];
            for (int j = 0; j < nrDefects; j++)
            {
                for (int i = 0; i < nrExams; i++)
                {
                    slope[j] = slope[j] + xi[i] * results[i][j];
                }
            }

            for (int j = 0; j < nrDefects; j++)
            {
                slope[j] = slope[j] / ssqDate;
            }

            double[][] fibers = new double[nrDefects][];
            for (int j = 0; j < nrDefects; j++)
            {
                double bestFitNow = mu[j] + (time[0] - muDate) * slope[j];
                double bestFitLast = mu[j] + (time[nrExams - 1] - muDate) * slope[j];
                if (bestFitNow < -10)
                {
                    bestFitNow = -10;
                }

                if (bestFitLast > 30)
                {
                    bestFitLast = 30;
                }

                if (bestFitNow > 30)
                {
                    bestFitNow = 30;
                }

                if (bestFitLast < -10)
                {
                    bestFitLast = -10;
                }

                fibers[j] = new double[] { bestFitNow, bestFitLast, slope[j], angles[j] };
            }

            return new EyeSuitePolarTrend() { Fibers = fibers };
        }

        /// <summary>
        /// EyeSuitePolarTrend.angle: the nerve-fibre bundle angle of one
        /// location from the program's allocation table, -999 where the table
        /// holds no such location.
        /// </summary>
        public static int Angle(int program, int eye, int x, int y)
        {
            short[,] nfl = EyeSuiteIndices.AllocationTable(program);
            if (nfl == null)
            {
                throw new NotSupportedException("EyeSuite has no nerve-fibre allocation table for program " + program + " (its own printout fails).");
            }

            if (eye == 1)
            {
                x = x / -1;
            }

            int hillman = -999;
            for (int i = 0; i < nfl.GetLength(0); i++)
            {
                if (nfl[i, 1] == x && nfl[i, 2] == y)
                {
                    hillman = 360 - nfl[i, 3];
                    break;
                }
            }

            if (eye == 0 && hillman != -999)
            {
                hillman = 180 - hillman;
            }

            return hillman;
        }
    }
}
