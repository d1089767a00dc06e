/*
 * Sorts a patient's exams into one ordered list per eye, filtered by program and optionally by
 * whether clusters can be computed. It also cuts a list into six-exam history pages and takes up
 * to six exams, reversed, as the trend window. From that window, AutoShiftCorrected checks the
 * diffuse defect's slope over time to decide whether the cluster trend uses shift-corrected
 * values. Years gives the time axis that this class and the cluster and polar trends all fit their
 * slopes against.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LORVIDEX.Core.EyeSuite.Analysis
{
    /// <summary>
    /// EyeSuitePatient.initializeSeriesLists / calculateTrend: the cluster and
    /// series exam selection, the 6-exam trend window, and the shift decision
    /// that feeds the cluster trend.
    /// </summary>
    public static class EyeSuiteProgression
    {
        /// <summary>
        /// The most exams TrendWindow takes; it also caps EyeSuiteClusterTrend's window at six.
        /// </summary>
        public const int TrendExams = 6;
        public const int SeriesColumns = 6;

        /// <summary>Programs whose exams enter the cluster trend.</summary>
        public static readonly int[] ClusterPolarPrograms = new int[]
        {
            14,
            20,
            10025,
        };

        /// <summary>Programs whose exams enter the global series.</summary>
        public static readonly int[] SeriesPrograms = new int[]
        {
            14, 16, 20, 10002, 10025, 10010,
        };

        /// <summary>
        /// initializeSeriesLists: optional cluster filter, per-eye grouping, and
        /// the program filter. Ordering is by key, then by source order.
        /// </summary>
        public static List<T>[] Select<T>(
            IEnumerable<T> exams,
            Func<T, uint> examKey,
            Func<T, EyeSuiteExamInput> input,
            Func<T, int> age,
            int program,
            bool clusterOnly)
        {
            if (examKey == null)
            {
                throw new ArgumentNullException("examKey");
            }

            if (input == null)
            {
                throw new ArgumentNullException("input");
            }

            // Null exams are dropped and a null sequence gives two empty lists. Each exam keeps
            // its position from before sorting, so exams with equal keys stay in their source
            // order.
            List<T> ordered = (exams ?? Enumerable.Empty<T>())
                .Where(exam => exam != null)
                .Select((exam, order) => new { exam, order })
                .OrderBy(item => examKey(item.exam))
                .ThenBy(item => item.order)
                .Select(item => item.exam)
                .ToList();
            List<T>[] lists = new List<T>[] { new List<T>(), new List<T>() };
            foreach (T exam in ordered)
            {
                EyeSuiteExamInput source = input(exam);
                // EyeCode 1 goes to list 0 and EyeCode 0 to list 1; any other code is skipped and
                // lands in neither list.
                int eye = source.EyeCode == 1 ? 0 :
                    source.EyeCode == 0 ? 1 : -1;
                if (eye < 0)
                {
                    continue;
                }

                // With no age selector, the indices are built with age 0.
                if (clusterOnly && !new EyeSuiteIndices(source, age == null ? 0 : age(exam)).ClusterPossible)
                {
                    continue;
                }

                if (EyeSuiteGlobalTrend.ProgramMatches(source.ExamProgram, program))
                {
                    lists[eye].Add(exam);
                }
            }

            return lists;
        }

        /// <summary>EyeSuitePatient.calculateTrend: the first <see cref="TrendExams"/>
        /// exams of the list, in reverse order (min(6, length)).</summary>
        public static List<T> TrendWindow<T>(IReadOnlyList<T> eyeList)
        {
            if (eyeList == null)
            {
                throw new ArgumentNullException("eyeList");
            }

            int count = Math.Min(TrendExams, eyeList.Count);
            List<T> window = new List<T>(count);
            // Walks backwards, so window[0] is eyeList[count - 1]. With 8 exams, the window holds
            // indices 5, 4, 3, 2, 1, 0, and exams 6 and 7 are left out.
            for (int i = count - 1; i >= 0; i--)
            {
                window.Add(eyeList[i]);
            }

            return window;
        }

        /// <summary>
        /// The history pager's pages: full pages of <see cref="SeriesColumns"/>
        /// exams, followed by a partial page with the remaining exams.
        /// </summary>
        public static List<List<T>> SeriesPages<T>(IReadOnlyList<T> eyeList)
        {
            if (eyeList == null)
            {
                throw new ArgumentNullException("eyeList");
            }

            List<List<T>> pages = new List<List<T>>();
            int full = eyeList.Count / SeriesColumns;
            int rest = eyeList.Count % SeriesColumns;
            // 14 exams give full 2 and rest 2, so gridSize is 3. The loop adds exams 0..5 and
            // 6..11, and the partial page adds exams 12..13.
            int gridSize = full + (rest > 0 ? 1 : 0);
            for (int i = 0; i < full && i < gridSize; i++)
            {
                pages.Add(eyeList.Skip(i * SeriesColumns).Take(SeriesColumns).ToList());
            }

            if (rest > 0)
            {
                // Taking the last rest exams picks the same exams as skipping full * SeriesColumns
                // of them.
                List<T> partial = eyeList.Skip(eyeList.Count - rest).Take(rest).ToList();
                if (pages.Count == gridSize)
                {
                    pages[gridSize - 1] = partial;
                }
                else
                {
                    pages.Add(partial);
                }
            }

            return pages;
        }

        /// <summary>EyeSuitePatient.getYears: the days since 1900 of the
        /// session timestamp divided by 365.25.</summary>
        internal static double Years(DateTime sessionTimestamp)
        {
            // The day count is divided by 365.25, so one calendar year of days adds about 1.0.
            return EyeSuiteGlobalTrend.JavaDaysSince1900(sessionTimestamp) / 365.25;
        }

        /// <summary>EyeSuiteField.calculateAge: true when the least-squares
        /// slope of the diffuse defect against time is not positive.</summary>
        public static bool AutoShiftCorrected(IReadOnlyList<EyeSuiteTrendSourceExam> window)
        {
            if (window == null || window.Count == 0)
            {
                throw new ArgumentException("A cluster trend needs at least one exam.", "window");
            }

            int nrExams = window.Count;
            double[] data = new double[nrExams];
            for (int i = 0; i < nrExams; i++)
            {
                // The diffuse defect is divided by 10.0, just as EyeSuiteClusterTrend divides its
                // cluster values.
                data[i] = new EyeSuiteIndices(window[i].Input, window[i].AgeAtExamDate).DiffuseDefect / 10.0;
            }

            double ssqData = 0;
            double ssqTime = 0;
            double slope = 0;
            double mu = 0;
            double muData = 0;
            double[] xi = new double[nrExams];
            double[] time = new double[nrExams];
            for (int i = 0; i < nrExams; i++)
            {
                mu += data[i];
            }

            mu = mu / nrExams;
            for (int i = 0; i < nrExams; i++)
            {
                // Centring the data on its mean lets the slope below be the ordinary least-squares
                // slope.
                data[i] = data[i] - mu;
                ssqData += Math.Pow(data[i], 2);
            }

            for (int i = 0; i < nrExams; i++)
            {
                time[i] = Years(window[i].Timestamp);
                muData += time[i];
            }

            muData = muData / nrExams;
            for (int i = 0; i < nrExams; i++)
            {
                xi[i] = time[i] - muData;
                ssqTime += Math.Pow(xi[i], 2);
            }

            // Sums each centred time multiplied by its centred defect, the numerator of the
            // least-squares slope.
            for (int i = 0; i < nrExams; i++)
            {
                slope += xi[i] * data[i];
            }

            // With one exam, or with all timestamps equal, every xi is 0, so this is 0/0. The
            // result is NaN, NaN <= 0 is false, and the method returns false.
            slope = slope / ssqTime;
            // A falling or flat diffuse defect (slope <= 0) selects shift-corrected clusters. For
            // example, defects 2.0 and 1.0 one year apart give slope -1.0, so the result is true.
            return slope <= 0;
        }
    }
}
