/*
 * Draws two small black-ink chart pieces for the printed exam page onto an EsPdfGraphics whose
 * origin the caller has already placed: a three-row legend of 2Lt counts and a grid plot that
 * marks each location carrying one of three special Mean codes. Both read only the exam's Indices,
 * and SymbolsVa uses the same location-to-point scaling as the value charts on the seven-in-one
 * page before ending with the shared HFA crosswire.
 */
using System;
using LORVIDEX.Core.EyeSuite.Analysis;

namespace LORVIDEX.Core.EyeSuite.Report
{
    /// <summary>
    /// Printed symbol charts: the 2Lt legend and the VA stimulus plot.
    /// </summary>
    internal static class EsSymbols
    {
        /// <summary>
        /// The 2Lt legend: seen, not seen and defect counts, each with its sign.
        /// </summary>
        internal static void Legend2Lt(EsPdfGraphics g, EsExamView v)
        {
            JavaFont f = JavaFont.Plain(8);
            var ind = v.Indices;
            // sum is the denominator for all three rows, so with no 2Lt locations each row reads
            // "0 / 0".
            int sum = ind.Absolute2Lt + ind.Relative2Lt + ind.Normal2Lt;
            string[] count =
            {
                ind.Normal2Lt.ToString() + " / " + sum.ToString(),
                ind.Relative2Lt.ToString() + " / " + sum.ToString(),
                ind.Absolute2Lt.ToString() + " / " + sum.ToString(),
            };
            string[] title = { "Seen:", "Not seen:", "Defect: " };

            g.SetColor(0, 0, 0);
            g.Font = f;
            int spacing = f.Height;
            for (int i = 0; i < 3; i++)
            {
                int y = i * spacing;
                // Each count is drawn at minus its own width, so the counts end at x = 0 and the
                // legend grows leftwards from the caller's origin.
                g.DrawString(count[i], -f.StringWidth(count[i]), y);
                g.DrawString(title[i], -58f, y);
                if (i == 0)
                {
                    g.DrawString("0", -68f, y);
                }
                else if (i == 1)
                {
                    g.DrawString("x", -68f, y);
                }
                else
                {
                    // The 4 by 5 block runs from y - 5 to y, so it sits on the baseline in line
                    // with the text symbols of the rows above.
                    g.FillRect(-68, y - 5, 4, 5);
                }
            }
        }

        /// <summary>
        /// The stimulus markers plotted on the grid.
        /// </summary>
        internal static void SymbolsVa(EsPdfGraphics g, EsExamView v, int size, int zoomRing)
        {
            JavaFont font = JavaFont.Plain(8);
            EyeSuiteIndices ind = v.Indices;
            // d is the plot's half-width in location units, and the +1 in axis and the 2d+2 in f
            // leave a one-unit margin; with size 150 and d 35, f is about 2.08 and a location at X
            // = 0 lands near px 75.
            int d = EyeSuiteIndices.RingEccentricity(zoomRing) + 5;
            int axis = d + 1;
            float f = (float)size / (2 * d + 2);
            int half = font.Height / 2;

            g.SetColor(0, 0, 0);
            g.Font = font;

            g.StrokeWidth = 0.5f;
            foreach (EyeSuiteLocation l in ind.Locations)
            {
                // Locations farther from the centre than d / 10, measured on coordinates divided
                // by 10, are left off the plot.
                if (Math.Sqrt(Math.Pow(Math.Abs(l.X) / 10.0, 2) + Math.Pow(Math.Abs(l.Y) / 10.0, 2)) > d / 10)
                {
                    continue;
                }
                int px = EyeSuiteJavaMath.ToInt(f * (axis + l.X));
                // Y is subtracted because page y grows downwards while location Y grows upwards.
                int py = EyeSuiteJavaMath.ToInt(f * (axis - l.Y));

                // A location whose Mean holds none of the three codes draws nothing here.
                if (l.Mean == 1020)
                {
                    g.Stroke(EsPath.Ellipse(px - half / 2, py - half / 2, half, half));
                }
                else if (l.Mean == 1000)
                {
                    g.FillRect(px - half / 2, py - half / 2, half / 2, half);
                }
                else if (l.Mean == 1010)
                {
                    g.DrawString("x", px - font.StringWidth("x") / 2, py + (font.Height + font.Descent) / 3 - 1);
                }
            }

            EsParts.CrosswireHfa(g, f, d, true);
        }
    }
}
