/*
 * Renders a one-page PDF of global-index trends for both eyes. Render creates the page format,
 * document and graphics, then Draw paints the header line, footer notice and patient block, and
 * moves the origin into the result area. In that area DrawResultContent lays out a two-by-two grid
 * of graphs per eye: MD, loss variance, diffuse defect and local defect. Graph (scale, normal
 * band, grid, year axis, exam dots, regression line), Header (title and trend icon) and
 * Information (two text lines) all draw relative to the current translation, so their call order
 * and the translations between them make up the layout. Scaling, ScalingView and NormalBand supply
 * per-index constants.
 */
namespace LORVIDEX.Core.EyeSuite.Report
{
    using System;
    using System.Globalization;
    using System.Linq;
    using LORVIDEX.Core.EyeSuite.Analysis;

    /// <summary>
    /// The global trend page of EyeSuite's "Both graphs" printout.
    /// </summary>
    internal static class EyeSuiteGlobalTrendPage
    {
        // java.awt.Color constants, in their RGB-packed form.
        private const int Black = 0;
        /// <summary>
        /// Each colour is one 0xRRGGBB integer, e.g. Red is 255 shifted left 16 bits and Blue is
        /// 255 in the low byte.
        /// </summary>
        private const int Red = 16711680;
        private const int Blue = 255;
        private const int White = 16777215;
        private const int LightGray = 11974326;

        internal static byte[] Render(EyeSuiteTrendEye os, EyeSuiteTrendEye od,
            EyeSuitePrintoutPatient patient, EyeSuitePrintoutOptions options)
        {
            // The second argument requests the page format variant this page uses; width and
            // height of the graphics come from it.
            EsPageFormat pf = EsPageFormat.Create(options, true);
            EsPdfDocument doc = new EsPdfDocument();
            EsPdfGraphics graphics = new EsPdfGraphics(doc, pf.PageWidth, pf.PageHeight);
            Draw(graphics, pf, os, od, patient, options);
            // The graphics must be fully drawn before Build, which takes the finished drawing plus
            // the creation date and producer text.
            return doc.Build(graphics, options.CreationDate, "DradeZa EyeSuite printout replica");
        }

        internal static void Draw(EsPdfGraphics g, EsPageFormat pf, EyeSuiteTrendEye os, EyeSuiteTrendEye od,
            EyeSuitePrintoutPatient patient, EyeSuitePrintoutOptions options)
        {
            // The result area is positioned relative to this header line, so the footer and
            // patient block are drawn first, independent of the graphs.
            double y = EsPageFrame.HeaderLineY();
            EsPageFrame.HeaderLine(g, pf, y);
            EsPageFrame.Footer(g, pf, options, string.Empty,
                "Recreated by DradeZa from EyeSuite's saved results — not an original EyeSuite printout. " +
                "MD, PSD, DDc, LDc, slopes, fluctuations and trend icons are calculated by DradeZa from the " +
                "saved thresholds, not measured by the device.");
            EyeSuiteBothEyesPage.PatientBlock(g, pf, patient);

            // Layout example: the graphs start 6.5 mm below the header line; their height is the
            // imageable height minus 24 points plus the font descent reserved for the footer,
            // minus a 3 mm gap, minus that top offset.
            double top = y + EsPageFormat.MmToPoints(6.5f);
            JavaFont bold9 = JavaFont.Plain(9);
            int footerUsed = 24 + bold9.Descent;
            int resultHeight = (int)(pf.IH - footerUsed - EsPageFormat.MmToPoints(3f) - top);
            // DrawResultContent leaves the origin wherever its last graph ended, so the push/pop
            // pair keeps those translations from leaking into anything drawn later.
            g.PushTransform();
            g.Translate(pf.IX, pf.IY);
            g.Translate(0, top);
            DrawResultContent(g, pf.Wi, resultHeight, os, od, options);
            g.PopTransform();
        }

        /// <summary>ResultPanel's body: the OS/OD names, then the four graphs of each eye.</summary>
        private static void DrawResultContent(EsPdfGraphics g, int w, int h, EyeSuiteTrendEye os, EyeSuiteTrendEye od,
            EyeSuitePrintoutOptions options)
        {
            // A left-eye code of 1 puts OS in the left column and OD in the right; any other value
            // swaps them.
            bool left = options.LeftEyeCode == 1;
            EyeSuiteTrendEye first = left ? os : od;
            EyeSuiteTrendEye second = left ? od : os;
            EyeSuiteRepresentationMode mode = options.RepresentationMode;

            g.SetColor(Black);
            g.Font = JavaFont.Bold(10);
            g.Translate(0, 15);
            g.DrawString(EyeLine(first), 30f, 0f);
            // Eye names sit at x = 30 in each half; the translation is undone right after so both
            // columns share the same origin.
            g.Translate(w / 2, 0);
            g.DrawString(EyeLine(second), 30f, 0f);
            g.Translate(-(w / 2), 0);
            g.Translate(0, 20);

            // Each graph row is half the result height; graphs get rh - 60 of it, the rest goes to
            // the header and two information lines.
            int rh = h / 2;
            EyeSuiteTrendIndex[] indices = { EyeSuiteTrendIndex.MeanDefect, EyeSuiteTrendIndex.LossVariance,
                EyeSuiteTrendIndex.DiffuseDefect, EyeSuiteTrendIndex.LocalDefect };
            for (int e = 0; e < 2; e++)
            {
                EyeSuiteTrendEye eye = e == 0 ? first : second;
                // Per eye the cells go MD (top left), loss variance (top right), diffuse defect
                // (bottom left), local defect (bottom right), driven by the translations after
                // each cell.
                for (int gi = 0; gi < 4; gi++)
                {
                    Graph(g, w / 4, rh - 60, eye, indices[gi], mode);
                    g.Translate(0, -20);
                    Header(g, w / 4, eye, indices[gi], mode);
                    // Information itself translates down by its line height, so the offsets below
                    // (-rh + 50 and 50) assume that extra shift; changing Information's spacing
                    // moves every later cell.
                    g.Translate(0, rh - 40);
                    Information(g, eye, indices[gi]);
                    // After cells 0 and 2 move right one quarter and back up to the row top; after
                    // cell 1 move left and down to the second row; cell 3 needs no move.
                    if (gi == 0 || gi == 2)
                    {
                        g.Translate(w / 4, -rh + 50);
                    }
                    else if (gi == 1)
                    {
                        g.Translate(-w / 4, 50);
                    }
                }

                if (e == 0)
                {
                    // Undoes the last column offset and roughly the accumulated height, then
                    // shifts right by half the width so the second eye draws in its own column.
                    g.Translate(-(w / 4), -(h - 40));
                    g.Translate(w / 2, 10);
                }
            }
        }

        private static string EyeLine(EyeSuiteTrendEye eye)
        {
            // Any eye code other than 1 is labelled OD. With exams the line reads like "OS [5]
            // first-date - last-date", taken from Dates at index 0 and Count - 1.
            string name = eye.EyeCode == 1 ? "OS" : "OD";
            if (eye.Count == 0)
            {
                return name + " [0] ";
            }

            return name + " [" + eye.Count.ToString(CultureInfo.InvariantCulture) + "] " +
                   eye.Dates[0] + " - " + eye.Dates[eye.Count - 1];
        }

        private static void Graph(EsPdfGraphics g, int width, int height, EyeSuiteTrendEye eye,
            EyeSuiteTrendIndex index, EyeSuiteRepresentationMode mode)
        {
            // Nothing is drawn for an eye with no exams, but the caller still translates as if the
            // cell were filled.
            if (eye.Count == 0)
            {
                return;
            }

            double[] values = eye.Values[index];
            // max starts at 0, so all-negative values keep the normal scale; Scaling only widens
            // when a value exceeds the normal top.
            double max = 0d;
            foreach (double v in values)
            {
                if (max < v)
                {
                    max = v;
                }
            }

            float[] scaling = Scaling(index, max);
            float[] scalingView = ScalingView(index, max);
            float[] normalBand = NormalBand(index, eye.MethodColor, eye.MethodStimulus);
            // Stimulus/colour combinations with no band stop the whole page with
            // NotSupportedException rather than drawing a graph without it.
            if (normalBand == null)
            {
                throw new NotSupportedException(
                    "EyeSuite has no normal band for this stimulus colour (its own printout fails).");
            }

            int n = values.Length;
            int[] years = new int[n];
            int[] days = new int[n];
            for (int i = 0; i < n; i++)
            {
                DateTime when = eye.Exams[i].Timestamp;
                years[i] = when.Year;
                days[i] = when.DayOfYear;
            }

            // The x axis spans from the first exam year to the last, with a cell for every year in
            // between; years without an exam are marked as not valid.
            int countYear = years[n - 1] - years[0] + 1;
            // Example: exams in 2018 and 2020 give countYear 3 with 2019 marked not valid, which
            // YearAxis shows in light grey.
            bool[] validYear = new bool[countYear];
            for (int y = 0; y < countYear; y++)
            {
                for (int j = 0; j < n; j++)
                {
                    if (years[0] + y == years[j])
                    {
                        validYear[y] = true;
                        break;
                    }
                }
            }

            // Scaling holds [top, bottom, step], so for MD or diffuse defect minY is the -4 bottom
            // and for the other indices it is 0.
            float minY = Math.Min(scaling[0], Math.Min(scaling[1], scaling[2]));
            JavaFont p12b = JavaFont.Bold(12);
            int axisHeight = p12b.Height - p12b.Descent;
            int chartWidth = JavaRound(width - 6f);
            // Each year cell is the plotting width (after the 30-point label margin) split evenly,
            // e.g. chartWidth 120 over 3 years gives 30 points per year.
            float xYear = JavaRound((float)(chartWidth - 30) / countYear);
            int chartHeight = JavaRound(height - axisHeight - 15);
            int originey = 20 + chartHeight - 25;

            // A negative lower bound shortens the chart by its share of the range.
            for (int i = 0; i < scaling.Length; i++)
            {
                // Only the negative bottom bound matches. Example MD: f = 25 + 4 = 29; with
                // chartHeight 200, originey 195 and heightDec = (int)(-4 * 195 / 29) = -26, so
                // chartHeight becomes 174.
                float f = scaling[0] + Math.Abs(scaling[1]);
                if (scaling[i] < 0f && minY == scaling[i])
                {
                    int heightDec = (int)((double)minY * originey / f);
                    chartHeight -= Math.Abs(heightDec);
                }
            }

            float q = scaling[0];
            float y2 = scaling[1];
            float gridStep = scaling[2];
            int ss = (p12b.Height - p12b.Descent) / 2;
            // y grows downward with the value: originey sits |bottom| scaled rows below the top,
            // so the bottom bound (e.g. -4) lands near the top edge and the top bound q at the
            // chart's lower edge.
            originey = y2 < 0f ? Math.Abs((int)((double)y2 * chartHeight / q)) + ss : ss;

            // The normal band, behind the grid.
            g.SetColor(LightGray);
            if (y2 < 0f)
            {
                // Example MD band [-4, 2.5] with chartHeight 174 and q 25: -4 maps to 27 rows
                // above originey and 2.5 to 17 below, so the rectangle starts at originey - 27 and
                // is 27 + 17 + 1 = 45 rows tall.
                int bandHeight = Math.Abs((int)((double)normalBand[0] * chartHeight / q));
                int y0 = originey - (int)((double)normalBand[0] * chartHeight / q);
                int y0d = originey - (int)((double)normalBand[1] * chartHeight / q);
                g.FillRect(30, originey - bandHeight, chartWidth - 30, y0 - y0d + 1);
            }
            else
            {
                // With a zero bottom bound, band[0] scales to 0, so the band runs from originey
                // down by band[1]; e.g. [0, 2.5] with height 200 and q 15 gives 34 rows.
                int d0 = originey - (int)((double)normalBand[0] * chartHeight / q);
                int d1 = originey + (int)((double)normalBand[1] * chartHeight / q);
                g.FillRect(30, d0, chartWidth - 30, d1 - d0 + 1);
            }

            // Axes, grid labels and the MD graph's 15 dB line.
            JavaFont p8 = JavaFont.Plain(8);
            g.Font = p8;
            int ox = (p8.Height - p8.Descent) / 2;
            // The origin is recomputed with half of the 8-point font height instead of the bold
            // 12-point one, so grid lines and labels sit on a slightly different origin from the
            // band.
            originey = y2 < 0f ? Math.Abs((int)((double)y2 * chartHeight / q)) + ox : ox;
            int qn = (int)q;
            string yLabel = qn.ToString(CultureInfo.InvariantCulture);
            // Every step from bottom to top is visited, but only values listed in ScalingView get
            // a tick and a label; the outer edges get no tick because the frame lines cover them.
            for (float j = y2; j <= q; j += gridStep)
            {
                g.SetColor(Black);
                int yNow = originey + (int)((double)j * chartHeight / q);
                string? s = null;
                bool found = false;
                foreach (float v in scalingView)
                {
                    if (v == j)
                    {
                        s = (int)j == j
                            ? ((int)j).ToString(CultureInfo.InvariantCulture)
                            : j.ToString("0.0#", CultureInfo.InvariantCulture);
                        found = true;
                        break;
                    }
                }

                if (found)
                {
                    if (j != y2 && j != q)
                    {
                        // On the MD graph the 15 dB level is drawn as a red line across the whole
                        // chart instead of a short tick.
                        if (index == EyeSuiteTrendIndex.MeanDefect && j == 15f)
                        {
                            g.SetColor(Red);
                            g.DrawLine(30, yNow - 1, 25, yNow - 1);
                            g.DrawLine(30, yNow - 1, chartWidth, yNow - 1);
                            g.SetColor(Black);
                        }
                        else
                        {
                            g.DrawLine(30, yNow - 1, 25, yNow - 1);
                        }
                    }

                    // yLabel is the top bound as text, which is the lowest row on the chart;
                    // reaching it triggers the year axis at that row.
                    if (s == yLabel)
                    {
                        YearAxis(g, yNow, years[0], countYear, validYear, xYear, chartWidth, chartHeight, originey,
                            p8);
                    }

                    // Labels are right-aligned to end 8 points left of the axis at x = 30.
                    g.DrawString(s!, 30 - (p8.StringWidth(s) + 8), yNow + ox - 1);
                }
            }

            // The dots. Each one is seated at its day's share of its year's cell.
            float[] inYear = new float[n];
            float inSum = 0f;
            int actualYear = years[0];
            for (int i = 0; i < n; i++)
            {
                // Example: with 50 points per year, an exam on day 73 is 10 points into its cell;
                // one on day 1 of the next year adds a full 50 for the skipped year, landing near
                // 80 with the 30-point margin.
                float dayWidth = xYear * days[i] / 365f;
                if (actualYear != years[i])
                {
                    // Jumps of more than one year add one cell per year passed, which keeps empty
                    // years as blank cells.
                    inSum += xYear * (years[i] - actualYear);
                    actualYear = years[i];
                }

                inYear[i] = inSum + dayWidth + 30f;
            }

            bool[] regressionDot = new bool[n];
            // Exams used by the regression are filled blue, the others white, both with a black
            // 4-point outline.
            foreach (int i in eye.RegressionIndices)
            {
                regressionDot[i] = true;
            }

            for (int i = 0; i < n; i++)
            {
                int y = originey + JavaRound((float)(values[i] * chartHeight / q));
                g.SetColor(regressionDot[i] ? Blue : White);
                g.FillRect((int)inYear[i] - 2, y, 4, 4);
                g.SetColor(Black);
                g.DrawRect((int)inYear[i] - 2, y, 4, 4);
                g.SetColor(Black);
            }

            EyeSuiteTrendRegression? fit = eye.Regression(index);
            if (fit != null)
            {
                int[] ri = eye.RegressionIndices;
                // The line runs from the first to the last regression exam's x position, at the
                // fitted first and last values, shifted 3 points to line up with the dots.
                int firstY = originey + (int)(fit.TrendPointFirst * chartHeight / q);
                int lastY = originey + (int)(fit.TrendPointLast * chartHeight / q);
                g.SetColor(Red);
                g.DrawLine((int)inYear[ri[0]], firstY + 3, (int)inYear[ri[ri.Length - 1]] + 3, lastY + 3);
                g.SetColor(Black);
            }
        }

        /// <summary>The year divisions and labels under the x axis.</summary>
        private static void YearAxis(EsPdfGraphics g, int y, int firstYear, int countYear, bool[] validYear,
            float xYear, int chartWidth, int chartHeight, int originey, JavaFont p8)
        {
            g.SetColor(Black);
            int labelHeight = p8.Height;
            // The first tick falls at the end of the first year cell; sum is rounded each step so
            // ticks land on whole points.
            float sum = (int)xYear;
            int yearLabel = firstYear;
            for (int i = 0; i < countYear; i++)
            {
                string yearText = (yearLabel++).ToString(CultureInfo.InvariantCulture);
                int yearTextWidth = p8.StringWidth(yearText);
                g.SetColor(Black);
                int xs = (int)sum;
                // No tick after the last cell, where the right frame line stands.
                if (i < countYear - 1)
                {
                    g.DrawLine(30 + xs, y, 30 + xs, y + 5);
                }

                if (!validYear[i])
                {
                    g.SetColor(LightGray);
                }

                // A year label is centred in its cell when it fits; if it is wider than a cell
                // only the last year is printed, right-aligned to its tick.
                if (yearTextWidth <= xYear)
                {
                    g.DrawString(yearText, 30 + xs + 2 - xYear / 2f - yearTextWidth / 2, y + labelHeight + 2);
                }
                else if (i == countYear - 1)
                {
                    g.DrawString(yearText, 30 + xs + 2 - yearTextWidth, y + labelHeight + 2);
                }

                sum = JavaRound(sum + xYear);
            }

            g.SetColor(Black);
            // The frame runs from the top line at y = 6 down to the year-axis row; left and right
            // lines extend 5 points below it to meet the ticks, and the horizontal lines start at
            // x = 25 to meet the label ticks.
            g.DrawLine(30, 6, 30, chartHeight + originey + 5);
            g.DrawLine(25, 6, chartWidth, 6);
            g.DrawLine(25, chartHeight + originey, chartWidth, chartHeight + originey);
            g.DrawLine(chartWidth, 6, chartWidth, chartHeight + originey + 5);
        }

        private static void Header(EsPdfGraphics g, int width, EyeSuiteTrendEye eye,
            EyeSuiteTrendIndex index, EyeSuiteRepresentationMode mode)
        {
            JavaFont p10b = JavaFont.Bold(10);
            int f10bsj = p10b.Height + p10b.Descent;
            // The font is set before the empty-eye check, so the bold 10-point font stays current
            // even when nothing else is drawn.
            g.Font = p10b;
            if (eye.Count == 0)
            {
                return;
            }

            g.SetColor(Black);
            g.DrawString(Title(index, mode), 30f, f10bsj + 2);
            EyeSuiteTrendRegression? fit = eye.Regression(index);
            // Without a fit the icon is chosen from zero slope statistics; the Stable icon stops
            // the page with NotSupportedException.
            EyeSuiteTrendIcon icon = fit == null
                ? EyeSuiteGlobalTrend.Icon(index, 0d, 0d, 0d, eye.MethodColor, eye.MethodStimulus)
                : EyeSuiteGlobalTrend.Icon(index, fit.Z, fit.Fluctuation, fit.TrendPointLast, eye.MethodColor,
                    eye.MethodStimulus);
            if (icon == EyeSuiteTrendIcon.Stable)
            {
                throw new NotSupportedException(
                    "EyeSuite's vector \"stable\" icon (a line ending at 20 dB or more) is not replicated.");
            }

            EsRgbImage? picture = EsTrendIcons.Image(icon);
            if (picture != null)
            {
                // The icon sits near the cell's right edge, scaled to 10 by 10 points.
                g.DrawImage(picture, width - picture.Width - 5, f10bsj - 5, 10, 10);
            }
        }

        private static void Information(EsPdfGraphics g, EyeSuiteTrendEye eye, EyeSuiteTrendIndex index)
        {
            JavaFont p9 = JavaFont.Plain(9);
            int lineHeight = p9.Height - p9.Descent;
            g.Font = p9;
            g.SetColor(Black);
            string[] lines;
            if (eye.Count == 0)
            {
                // An empty eye still writes two blank lines and translates, so DrawResultContent's
                // fixed offsets stay valid.
                lines = new[] { string.Empty, string.Empty };
            }
            else
            {
                EyeSuiteTrendRegression? fit = eye.Regression(index);
                lines = fit == null
                    ? EyeSuiteGlobalTrend.InformationLines(index, 0d, 0d, 0d)
                    : EyeSuiteGlobalTrend.InformationLines(index, fit.Slope, fit.Z, fit.Fluctuation);
            }

            g.DrawString(lines[0], 30f, lineHeight + 2);
            // After this translation the origin is one line lower; the caller's layout counts on
            // that shift.
            g.Translate(0, lineHeight);
            g.DrawString(lines[1], 30f, lineHeight + 2);
        }

        internal static string Title(EyeSuiteTrendIndex index, EyeSuiteRepresentationMode mode)
        {
            switch (index)
            {
                case EyeSuiteTrendIndex.LossVariance:
                    // Only the loss-variance title depends on the mode: PSD under Hfa, sLV
                    // otherwise; any index not listed is titled as diffuse defect.
                    return mode != EyeSuiteRepresentationMode.Hfa ? "sLV Loss variance" : "PSD Loss variance";
                case EyeSuiteTrendIndex.LocalDefect:
                    return "LDc Local defect";
                case EyeSuiteTrendIndex.MeanDefect:
                    return "MD Mean defect";
                default:
                    return "DDc Diffuse defect";
            }
        }

        /// <summary>The graph's top, bottom and step, switching to +35/+25 when any point is over them.</summary>
        private static float[] Scaling(EyeSuiteTrendIndex index, double max)
        {
            float[] normal;
            float[] expanded;
            if (index == EyeSuiteTrendIndex.MeanDefect || index == EyeSuiteTrendIndex.DiffuseDefect)
            {
                normal = new[] { 25f, -4f, 1f };
                expanded = new[] { 35f, -4f, 1f };
            }
            else
            {
                normal = new[] { 15f, 0f, 1f };
                expanded = new[] { 25f, 0f, 1f };
            }

            // The switch is strict: a maximum of exactly 25 (or 15) keeps the normal scale, e.g.
            // MD max 25.3 gives [35, -4, 1].
            return normal[0] < max ? expanded : normal;
        }

        /// <summary>The thresholds printed on the grid.</summary>
        private static float[] ScalingView(EyeSuiteTrendIndex index, double max)
        {
            if (index == EyeSuiteTrendIndex.MeanDefect || index == EyeSuiteTrendIndex.DiffuseDefect)
            {
                if (index == EyeSuiteTrendIndex.MeanDefect)
                {
                    return 25d < max ? new[] { 35f, 25f, 20f, 15f, 10f, 5f, 0f } : new[] { 25f, 15f, 0f };
                }

                return 25d < max ? new[] { 35f, 25f, 15f, 10f, 50f } : new[] { 25f, 0f };
            }

            // Each array must contain the top and lower bounds exactly as floats, since the grid
            // loop compares by equality; values not listed get no tick.
            return 15d < max ? new[] { 25f, 15f, 10f, 5f, 0f } : new[] { 15f, 0f };
        }

        /// <summary>The <c>redZone</c> band, in dB. <c>null</c> where EyeSuite has no method for the colour.</summary>
        private static float[] NormalBand(EyeSuiteTrendIndex index, int methodColor, int methodStimulus)
        {
            bool flicker = methodStimulus == 1;
            // Colour 0 uses the same bands for stimulus 0 and the flicker value 1; colour 1 has
            // separate flicker bands; any other colour or stimulus returns null.
            if (methodColor == 0 && (methodStimulus == 0 || flicker))
            {
                switch (index)
                {
                    case EyeSuiteTrendIndex.LossVariance:
                        return new[] { 0f, 2.5f };
                    case EyeSuiteTrendIndex.MeanDefect:
                    case EyeSuiteTrendIndex.DiffuseDefect:
                        return new[] { -4f, 2.5f };
                    default:
                        return new[] { 0f, 1f };
                }
            }

            if (methodColor == 1 && (methodStimulus == 0 || flicker))
            {
                switch (index)
                {
                    case EyeSuiteTrendIndex.MeanDefect:
                        return flicker ? new[] { -2f, 2f } : new[] { -6f, 4f };
                    case EyeSuiteTrendIndex.DiffuseDefect:
                        return flicker ? new[] { -4f, 0f } : new[] { -6f, 4f };
                    case EyeSuiteTrendIndex.LossVariance:
                        return flicker ? new[] { 0f, 2.5f } : new[] { 0f, 4f };
                    default:
                        return flicker ? new[] { 0f, 0f } : new[] { 0f, 1.5f };
                }
            }

            return null;
        }

        /// <summary>Java's <c>Math.round</c>.</summary>
        private static int JavaRound(float v)
        {
            // Halves round up, unlike Math.Round's default: 2.5f gives 3 and -2.5f gives -2.
            return (int)Math.Floor(v + 0.5f);
        }
    }
}
