namespace LORVIDEX.Core.EyeSuite.Report
{
    /// <summary>
    /// Page geometry, as the compositor prints it: a letter (612 x 792) or A4 (595.28 x 841.89)
    /// page, portrait or landscape, with its imageable area, top left origin in points.
    /// </summary>
    internal sealed class EsPageFormat
    {
        public float PageWidth { get; private set; }
        public float PageHeight { get; private set; }
        public double IX { get; private set; }
        public double IY { get; private set; }
        public double IW { get; private set; }
        public double IH { get; private set; }

        /// <summary>Imageable width, rounded down.</summary>
        public int Wi { get { return (int)IW; } }

        /// <summary>A millimetre distance, in points.</summary>
        public static float MmToPoints(float mm)
        {
            return (float)((float)(mm / 25.4f) * (float)Es72);
        }

        private const double Es72 = 72.0;

        /// <summary>The page for the options' paper and margins.</summary>
        public static EsPageFormat Create(EyeSuitePrintoutOptions options, bool landscape)
        {
            double left = MmToPoints(options.MarginLeftMm);
            double bottom = MmToPoints(options.MarginBottomMm);
            double top = MmToPoints(options.MarginTopMm);
            double right = MmToPoints(options.MarginRightMm);
            double pageW = options.Paper == EyeSuitePaper.A4 ? 595.28 : 612;
            double pageH = options.Paper == EyeSuitePaper.A4 ? 841.89 : 792;
            if (landscape)
            {
                var format = new EsPageFormat { PageWidth = (float)pageH, PageHeight = (float)pageW };
                format.IX = pageH - (top + (pageH - top - bottom));
                format.IY = left;
                format.IW = pageH - top - bottom;
                format.IH = pageW - left - right;
                return format;
            }
            return new EsPageFormat { PageWidth = (float)pageW, PageHeight = (float)pageH, IX = left, IY = top, IW = pageW - left - right, IH = pageH - top - bottom };
        }
    }
}
