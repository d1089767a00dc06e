using System;
using System.Collections.Generic;
using LORVIDEX.Core.EyeSuite.Analysis;

namespace LORVIDEX.Core.EyeSuite.Report
{
    /// <summary>
    /// One eye's side of the cluster / polar trend page: its trend window (newest first), the
    /// indices of the window's first exam and the representation the side shows (53 cluster trend,
    /// 54 polar trend, 56 corrected cluster trend).
    /// </summary>
    internal sealed class EsProgressionSide
    {
        public EsProgressionSide(IReadOnlyList<EyeSuiteProgressionSource> window, int representation)
        {
            if (window == null || window.Count == 0)
            {
                throw new ArgumentException("A trend side needs at least one exam.", nameof(window));
            }
            var sources = new List<EyeSuiteTrendSourceExam>(window.Count);
            foreach (EyeSuiteProgressionSource source in window)
            {
                sources.Add(source.Trend);
            }
            Sources = sources;
            Representation = representation;
            EyeCode = window[0].Exam.Input.EyeCode;
            First = new EyeSuiteIndices(window[0].Exam.Input, window[0].Trend.AgeAtExamDate);
        }

        public int EyeCode { get; }

        public EyeSuiteIndices First { get; }

        public int Representation { get; }

        public IReadOnlyList<EyeSuiteTrendSourceExam> Sources { get; }

        /// <summary>The eye, the exam count and the first and last exam dates: "OD [3] 01/02/2020 - 03/04/2022".</summary>
        public string InfoLine()
        {
            DateTime first = Sources[0].Timestamp;
            DateTime last = first;
            foreach (EyeSuiteTrendSourceExam source in Sources)
            {
                first = source.Timestamp < first ? source.Timestamp : first;
                last = source.Timestamp > last ? source.Timestamp : last;
            }
            return (EyeCode == 1 ? "OS" : "OD") + " [" + Sources.Count + "] "
                + EyeSuiteText.ExamDate(first) + " - " + EyeSuiteText.ExamDate(last);
        }
    }
}
