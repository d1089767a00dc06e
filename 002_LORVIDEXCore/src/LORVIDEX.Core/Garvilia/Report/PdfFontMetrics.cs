using LORVIDEX.Core.EyeSuite.Report;

namespace LORVIDEX.Core.Garvilia.Report
{
    /// <summary>
    /// Text widths in the report's Helvetica and Helvetica-Bold and the WinAnsiEncoding codes the
    /// text is written in, from the PDF core-font tables the EyeSuite printouts use too.
    /// </summary>
    internal static class PdfFontMetrics
    {
        /// <summary>The width of a line of text, in points.</summary>
        internal static double Width(string text, PdfFont font, double size)
        {
            int units = 0;
            foreach (char c in text ?? string.Empty)
            {
                units += EyeSuiteFontTables.HelveticaUnits(WinAnsiCode(c), font == PdfFont.Bold);
            }
            return units * size / 1000.0;
        }

        /// <summary>The WinAnsiEncoding code of a character; '?' where the encoding has none.</summary>
        internal static int WinAnsiCode(char c)
        {
            int code = EyeSuiteFontTables.WinAnsiByte(c);
            return code == 0 ? '?' : code;
        }
    }
}
