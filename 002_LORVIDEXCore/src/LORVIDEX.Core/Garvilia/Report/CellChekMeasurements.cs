namespace LORVIDEX.Core.Garvilia.Report
{
    /// <summary>
    /// Checks that CellChek's own files belong to the analysis they are printed with.
    /// </summary>
    public static class CellChekMeasurements
    {
        /// <summary>
        /// The seen-ledger key of an eye's measurements block: the picture's key
        /// (<see cref="CellChekTransferItem.KeyOf"/>) under its own source segment.
        /// </summary>
        public static string KeyOf(CellChekExam exam, CellChekEyeResult eye)
        {
            return "cellchek-meas|" + CellChekTransferItem.KeyOf(exam, eye).Substring("cellchek|".Length);
        }

        /// <summary>
        /// True when the histogram's totals agree with the analysis's cell count: each non-zero
        /// total (of the areas, of the sides) equals the count, and totals of zero go only with a
        /// count of zero. A missing count cannot disagree; an unreadable histogram never matches.
        /// </summary>
        public static bool HistogramMatchesAnalysis(string histogramText, int? cellCount)
        {
            string problem;
            CellChekHistogram histogram = CellChekHistogram.Parse(histogramText, out problem);
            if (histogram == null)
            {
                return false;
            }
            if (!cellCount.HasValue)
            {
                return true;
            }
            int count = cellCount.Value;
            int areas = histogram.AreaTotal;
            int sides = histogram.SideTotal;
            return (areas == 0 || areas == count) && (sides == 0 || sides == count) && (areas + sides > 0 || count == 0);
        }
    }
}
