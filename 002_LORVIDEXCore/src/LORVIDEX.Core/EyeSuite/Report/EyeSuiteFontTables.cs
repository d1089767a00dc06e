using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.EyeSuite.Report
{
    /// <summary>
    /// The font data of the printouts: the PDF core fonts' Helvetica widths (Adobe's AFM, 1/1000
    /// em, by WinAnsiEncoding code), WinAnsiEncoding itself, and the Arial metrics Java measures
    /// the "Dialog" font with.
    /// </summary>
    internal static class EyeSuiteFontTables
    {
        /// <summary>Java's integer ascent, descent, leading and height (FontDesignMetrics, rounding
        /// up from 0.95) for the sizes the pages use, from Arial's ascender 1854, descender 434 and
        /// line gap 67 of 2048 units.</summary>
        internal static readonly Dictionary<int, int[]> IntMetrics = Metrics(4, 5, 6, 7, 8, 9, 10, 12, 14, 16);

        /// <summary>The characters of WinAnsiEncoding codes 0x80 to 0x9F; '\0' where the code is unused.</summary>
        private const string High = "\u20AC\0\u201A\u0192\u201E\u2026\u2020\u2021\u02C6\u2030\u0160\u2039\u0152\0\u017D\0"
            + "\0\u2018\u2019\u201C\u201D\u2022\u2013\u2014\u02DC\u2122\u0161\u203A\u0153\0\u017E\u0178";

        /// <summary>Helvetica (also Helvetica-Oblique) widths of codes 32 to 255.</summary>
        private static readonly short[] Helvetica =
        {
            278, 278, 355, 556, 556, 889, 667, 191, 333, 333, 389, 584, 278, 333, 278, 278,
            556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 278, 278, 584, 584, 584, 556,
            1015, 667, 667, 722, 722, 667, 611, 778, 722, 278, 500, 667, 556, 833, 722, 778,
            667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 278, 278, 278, 469, 556,
            333, 556, 556, 500, 556, 556, 278, 556, 556, 222, 222, 500, 222, 833, 556, 556,
            556, 556, 333, 500, 278, 556, 500, 722, 500, 500, 500, 334, 260, 334, 584, 0,
            556, 0, 222, 556, 333, 1000, 556, 556, 333, 1000, 667, 333, 1000, 0, 611, 0,
            0, 222, 222, 333, 333, 350, 556, 1000, 333, 1000, 500, 333, 944, 0, 500, 667,
            278, 333, 556, 556, 556, 556, 260, 556, 333, 737, 370, 556, 584, 333, 737, 333,
            400, 584, 333, 333, 333, 556, 537, 278, 333, 333, 365, 556, 834, 834, 834, 611,
            667, 667, 667, 667, 667, 667, 1000, 722, 667, 667, 667, 667, 278, 278, 278, 278,
            722, 722, 778, 778, 778, 778, 778, 584, 778, 722, 722, 722, 722, 667, 667, 611,
            556, 556, 556, 556, 556, 556, 889, 500, 556, 556, 556, 556, 278, 278, 278, 278,
            556, 556, 556, 556, 556, 556, 556, 584, 611, 556, 556, 556, 556, 500, 556, 500
        };

        /// <summary>Helvetica-Bold widths of codes 32 to 255.</summary>
        private static readonly short[] HelveticaBold =
        {
            278, 333, 474, 556, 556, 889, 722, 238, 333, 333, 389, 584, 278, 333, 278, 278,
            556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 333, 333, 584, 584, 584, 611,
            975, 722, 722, 722, 722, 667, 611, 778, 722, 278, 556, 722, 611, 833, 722, 778,
            667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 333, 278, 333, 584, 556,
            333, 556, 611, 556, 611, 556, 333, 611, 611, 278, 278, 556, 278, 889, 611, 611,
            611, 611, 389, 556, 333, 611, 556, 778, 556, 556, 500, 389, 280, 389, 584, 0,
            556, 0, 278, 556, 500, 1000, 556, 556, 333, 1000, 667, 333, 1000, 0, 611, 0,
            0, 278, 278, 500, 500, 350, 556, 1000, 333, 1000, 556, 333, 944, 0, 500, 667,
            278, 333, 556, 556, 556, 556, 280, 556, 333, 737, 370, 556, 584, 333, 737, 333,
            400, 584, 333, 333, 333, 611, 556, 278, 333, 333, 365, 556, 834, 834, 834, 611,
            722, 722, 722, 722, 722, 722, 1000, 722, 667, 667, 667, 667, 278, 278, 278, 278,
            722, 722, 778, 778, 778, 778, 778, 584, 778, 722, 722, 722, 722, 667, 667, 611,
            556, 556, 556, 556, 556, 556, 889, 556, 556, 556, 556, 556, 278, 278, 278, 278,
            611, 611, 611, 611, 611, 611, 611, 584, 611, 611, 611, 611, 611, 556, 611, 556
        };

        /// <summary>
        /// A character's Arial advance in 2048 units. Arial is metric-compatible with Helvetica:
        /// its advances are the Helvetica widths times 2.048, rounded.
        /// </summary>
        internal static int ArialUnits(JavaFontStyle style, char c)
        {
            return (int)Math.Round(HelveticaUnits(WinAnsiByte(c), style == JavaFontStyle.Bold) * 2.048,
                MidpointRounding.AwayFromZero);
        }

        /// <summary>The width of a string in a Helvetica base font, in 1/1000 em; characters outside
        /// WinAnsiEncoding are not drawn and add nothing.</summary>
        internal static int HelveticaWidth(string baseFont, string s)
        {
            int width = 0;
            foreach (char c in s ?? string.Empty)
            {
                width += HelveticaUnits(WinAnsiByte(c), baseFont == "Helvetica-Bold");
            }
            return width;
        }

        /// <summary>The Helvetica or Helvetica-Bold width of a WinAnsiEncoding code, in 1/1000 em.</summary>
        internal static int HelveticaUnits(int code, bool bold)
        {
            if (code < 32 || code > 255)
            {
                return 0;
            }
            return (bold ? HelveticaBold : Helvetica)[code - 32];
        }

        /// <summary>The WinAnsiEncoding byte of a character, 0 where the encoding has none.</summary>
        internal static int WinAnsiByte(char c)
        {
            if (c < 0x80 || (c >= 0xA0 && c <= 0xFF))
            {
                return c;
            }
            int index = High.IndexOf(c);
            return index < 0 ? 0 : 0x80 + index;
        }

        private static Dictionary<int, int[]> Metrics(params int[] sizes)
        {
            var metrics = new Dictionary<int, int[]>();
            foreach (int size in sizes)
            {
                float descent = size * 434 / 2048f;
                int ascent = (int)(0.95f + size * 1854 / 2048f);
                int down = (int)(0.95f + descent);
                int downAndGap = (int)(0.95f + descent + size * 67 / 2048f);
                metrics[size] = new[] { ascent, down, downAndGap - down, ascent + downAndGap };
            }
            return metrics;
        }
    }
}
