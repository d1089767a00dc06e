/*
 * Builds a one-page PDF for a single exam: Render creates the document and graphics, Draw lays out
 * the page and Build returns the bytes. Draw prints the header, footer and patient block in page
 * coordinates, then moves the origin to the inner area below the patient block, and each chart
 * after that is drawn inside its own PushTransform/PopTransform pair at a fixed offset from that
 * origin. All chart sizes come from one value, size, the height left below the patient block. The
 * exam information, parameter block, index box and values chart are always drawn; the comparison
 * legend and the five comparison, probability and defect charts appear only when
 * Indices.Comparison is set. Every grid chart places locations through the shared Point and
 * Eccentricity helpers, so a change there moves all of them.
 */
using System;
using System.Globalization;
using LORVIDEX.Core.EyeSuite.Analysis;

namespace LORVIDEX.Core.EyeSuite.Report
{
    /// <summary>
    /// The seven-in-one page: exam information, parameter block, index box
    /// and the value, comparison, probability and defect curve charts.
    /// </summary>
    internal static class EyeSuiteSevenInOnePage
    {
        internal static byte[] Render(EyeSuitePrintoutExam exam, EyeSuitePrintoutPatient patient,
                                      EyeSuitePrintoutOptions options)
        {
            EsPageFormat pf = EsPageFormat.Create(options, false);
            EsPdfDocument document = new EsPdfDocument();
            EsPdfGraphics g = new EsPdfGraphics(document, pf.PageWidth, pf.PageHeight);
            Draw(g, pf, exam, patient, options);
            // Build receives the same graphics that Draw filled, the creation date from the
            // options and a fixed title string.
            return document.Build(g, options.CreationDate, "DradeZa EyeSuite printout replica");
        }

        internal static void Draw(EsPdfGraphics g, EsPageFormat pf, EyeSuitePrintoutExam exam,
                                  EyeSuitePrintoutPatient patient, EyeSuitePrintoutOptions options)
        {
            EyeSuiteRepresentationMode mode = options.RepresentationMode;
            EsExamView v = new EsExamView(exam, patient);
            int cx = pf.Wi;

            double headerY = EsPageFrame.HeaderLineY();
            EsPageFrame.HeaderLine(g, pf, headerY);
            EsPageFrame.Footer(g, pf, options, EyeSuiteText.Device(exam.Input.DeviceId));

            // The patient block starts 6.5 mm below the header line; patientBottom adds 16 points
            // for the ID line that PatientBlock draws 16 points under the name, plus a 3 mm gap,
            // so a change to that offset must be made in both places.
            double top = headerY + EsPageFormat.MmToPoints(6.5f);
            PatientBlock(g, pf, patient, top);

            double patientBottom = top + 16.0 + EsPageFormat.MmToPoints(3f);

            JavaFont nameSmall = JavaFont.Plain(9);
            int footer = 24 + nameSmall.Descent;
            // size is what remains of the inner height after the footer text, a 3 mm gap and
            // everything above patientBottom; the parameter block and all chart step sizes derive
            // from it.
            int size = (int)(pf.IH - footer
                             - EsPageFormat.MmToPoints(3f) - patientBottom);

            // This outer push is balanced by the PopTransform at the end of Draw, so the caller
            // gets its transform back.
            g.PushTransform();
            g.Translate(pf.IX, pf.IY);
            g.Translate(0.0, patientBottom);

            // lineHeight, returned by the exam information block, is taken off the chart space
            // when step is computed below.
            int lineHeight = EsParts.ExamInformation(g, v, mode, EyeSuiteText.Representation(37));
            var parameterRows = mode == EyeSuiteRepresentationMode.Hfa
                ? EsParts.HfaParameters(v)
                : EsParts.OctopusParameters(v);
            // Column widths are measured with a 9-point font in HFA mode and an 8-point font
            // otherwise.
            var columns = EsParts.ColumnWidths(parameterRows,
                mode == EyeSuiteRepresentationMode.Hfa ? JavaFont.Plain(9) : JavaFont.Plain(8));
            EsParts.ParameterBlock(g, parameterRows, columns, exam.CommentText, cx - 20.0, size);

            g.PushTransform();
            g.Translate(cx - 110, size - 120);
            EsParts.IndexBox(g, v, mode);
            g.PopTransform();

            // The chart zoom is capped at 4 whatever ZoomMax allows.
            int zoom = Math.Min(v.Indices.ZoomMax, 4);
            // Three chart rows share the height left after the information line and a further 120
            // points; for example, size 600 and lineHeight 30 give step 150 for the top charts and
            // step2 130 for the smaller comparison and probability charts.
            int step = (size - lineHeight - 120) / 3;
            int step2 = step - 20;
            bool compare = v.Indices.Comparison;

            if (compare)
            {
                g.PushTransform();
                g.Translate(cx / 2 - 30, 67.0);
                EsParts.LegendHfaComparison(g);
                g.PopTransform();
            }

            JavaFont small = JavaFont.Plain(8);
            JavaFont tiny = JavaFont.Plain(6);

            if (compare)
            {
                // Titles are centred on x positions derived from cx while the charts beneath them
                // sit at fixed offsets, so a different page width shifts the titles but not the
                // charts.
                Title(g, small, EyeSuiteText.Representation(40), cx / 5, 47);
                g.PushTransform();
                g.Translate(32.0, 52.0);
                EsParts.GreyscaleCo(g, v, mode, step, zoom, tiny);
                g.PopTransform();
            }

            Title(g, nameSmall, EyeSuiteText.Representation(31), 239 + cx / 3, 47);
            g.PushTransform();
            g.Translate(340.0, 52.0);
            Values(g, v, step, zoom, tiny);
            g.PopTransform();

            if (compare)
            {
                Title(g, nameSmall, EyeSuiteText.Representation(32), cx / 6, 204);
                g.PushTransform();
                g.Translate(25.0, 209.0);
                ComparisonValues(g, v, mode, step2, zoom, tiny, false);
                g.PopTransform();

                Title(g, nameSmall, EyeSuiteText.Representation(44), 172 + cx / 6, 204);
                g.PushTransform();
                g.Translate(197.0, 209.0);
                ComparisonValues(g, v, mode, step2, zoom, tiny, true);
                g.PopTransform();

                Title(g, nameSmall, EyeSuiteText.Representation(34), 344 + cx / 6, 204);
                g.PushTransform();
                g.Translate(369.0, 209.0);
                DefectCurve(g, v, step2, tiny);
                g.PopTransform();

                Title(g, nameSmall, EyeSuiteText.Representation(45), -2 + cx / 6, 341);
                g.PushTransform();
                g.Translate(23.0, 346.0);
                Probabilities(g, v, step2, zoom, false);
                g.PopTransform();

                Title(g, nameSmall, EyeSuiteText.Representation(46), 170 + cx / 6, 341);
                g.PushTransform();
                g.Translate(195.0, 346.0);
                Probabilities(g, v, step2, zoom, true);
                g.PopTransform();

                g.PushTransform();
                g.Translate(382.0, 375.0);
                LegendHfaProbability(g);
                g.PopTransform();
            }

            g.PopTransform();
        }

        private static void PatientBlock(EsPdfGraphics g, EsPageFormat pf,
                                         EyeSuitePrintoutPatient patient, double top)
        {
            string line = EsPageFrame.PatientLine(patient);
            // The name line may take two thirds of the inner width; if it does not fit at 16
            // points it drops to 12 points, and CutToWidth is then applied with the same limit.
            double max = pf.IW * 2.0 / 3.0;
            JavaFont font = JavaFont.Italic(16);
            if (font.StringWidth(line) > max)
            {
                font = JavaFont.Italic(12);
            }
            line = EsPageFrame.CutToWidth(font, max, line);

            g.PushTransform();
            g.Translate(pf.IX, pf.IY);
            g.SetColor(0, 0, 0);
            g.Font = font;
            // Drawn after translating to the inner origin, so top is measured from the inner area
            // rather than the page edge.
            g.DrawString(line, 0f, (int)top);
            g.Font = JavaFont.Italic(12);
            g.DrawString(EsPageFrame.IdLine(patient), 0f, (int)(top + 16.0));
            g.PopTransform();
        }

        private static void Title(EsPdfGraphics g, JavaFont font, string text, int centre, int y)
        {
            g.SetColor(0, 0, 0);
            g.Font = font;
            // centre is the x the text is centred on and y is its baseline.
            g.DrawString(text, centre - font.StringWidth(text) / 2, y);
        }

        // ------------------------------------------------------------ charts

        private static void Point(float f, int axis, EyeSuiteLocation l, out int px, out int py)
        {
            // Shared mapping from a grid location to a chart point: the chart spans 2d+2 units,
            // axis = d+1 puts location 0 in the middle, and Y is subtracted because page y grows
            // downwards; for example, f 2.0 and axis 36 put X = -30 at px 12.
            px = EyeSuiteJavaMath.ToInt((float)(f * (axis + l.X)));
            py = EyeSuiteJavaMath.ToInt((float)(f * (axis - l.Y)));
        }

        private static double Eccentricity(EyeSuiteLocation l)
        {
            // Distance from the centre on coordinates divided by 10; X = 30 and Y = 40 give 5.0.
            return Math.Sqrt(Math.Pow(Math.Abs(l.X) / 10.0, 2) + Math.Pow(Math.Abs(l.Y) / 10.0, 2));
        }

        private static void Values(EsPdfGraphics g, EsExamView v, int size, int zoom, JavaFont font)
        {
            EyeSuiteIndices ind = v.Indices;
            int d = EyeSuiteIndices.RingEccentricity(zoom) + 5;
            int axis = d + 1;
            float f = (float)size / (2 * d + 2);
            int half = font.Height / 2;

            g.SetColor(0, 0, 0);
            g.Font = font;

            foreach (EyeSuiteLocation l in ind.Locations)
            {
                // Locations farther out than d / 10 are skipped, so the zoom level decides how
                // much of the grid is shown.
                if (Eccentricity(l) > d / 10)
                {
                    continue;
                }
                int px, py;
                Point(f, axis, l, out px, out py);

                // The three special Mean codes are tested before the LowerLimit comparison, so
                // they become symbols rather than numbers.
                if (l.Mean == 1020)
                {
                    g.StrokeWidth = 0.5f;
                    g.Stroke(EsPath.Ellipse(px - half / 2, py - half / 2, half, half));
                }
                else if (l.Mean == 1000)
                {
                    g.FillRect(px - half / 2, py - half / 2, half / 2, half);
                }
                else if (l.Mean == 1010)
                {
                    Centred(g, font, "x", px, py + font.Size / 2);
                }
                else if (l.Mean <= ind.LowerLimit)
                {
                    Centred(g, font, "<" + l.Mean.ToString(CultureInfo.InvariantCulture), px, py + font.Size / 2);
                }
                else
                {
                    Centred(g, font,
                        EyeSuiteJavaMath.FcRound(l.Mean, 10).ToString(CultureInfo.InvariantCulture),
                        px, py + font.Size / 2);
                }
            }

            EsParts.CrosswireHfa(g, f, d, true);
            // Quadrant numbers from MSq are drawn over the crosswire at the same scale.
            EsParts.QuadrantNumbers(g, f, d, ind.MSq, font);
        }

        private static void Centred(EsPdfGraphics g, JavaFont font, string s, int px, int baseline)
        {
            // px is the horizontal centre of the text and baseline its baseline.
            g.DrawString(s, px - font.StringWidth(s) / 2, baseline);
        }

        // =================================================================
        // Comparison values chart.
        // =================================================================
        internal static void ComparisonValues(EsPdfGraphics g, EsExamView v,
                                              EyeSuiteRepresentationMode mode,
                                              int size, int zoom, JavaFont font, bool corrected)
        {
            EyeSuiteIndices ind = v.Indices;
            int d = EyeSuiteIndices.RingEccentricity(zoom) + 5;
            int axis = d + 1;
            float f = (float)size / (2 * d + 2);
            int h = font.Height;
            int desc = font.Descent;
            int half = h / 2;

            g.SetColor(0, 0, 0);
            g.Font = font;

            foreach (EyeSuiteLocation l in ind.Locations)
            {
                // Unlike Values, this chart also drops blind-spot locations and uses >= at the
                // edge, so a location exactly at d / 10 appears in Values but not here.
                if (EyeSuiteIndices.WithinBlindSpot(ind.EyeCode, l.X, l.Y) || Eccentricity(l) >= d / 10)
                {
                    continue;
                }
                int px, py;
                Point(f, axis, l, out px, out py);

                if (l.Mean == 1010)
                {
                    Centred(g, font, "x", px, py + (h + desc) / 3 - 1);
                    continue;
                }
                // A Mean equal to LowerLimit is drawn as the same filled block as code 1000, not
                // as a number.
                if (l.Mean == 1000 || l.Mean == ind.LowerLimit)
                {
                    g.FillRect(px - half / 2, py - half / 2, half / 2, half);
                    continue;
                }
                if (l.Mean == 1020)
                {
                    g.StrokeWidth = 0.5f;
                    g.Stroke(EsPath.Ellipse(px - half / 2, py - half / 2, half, half));
                    continue;
                }

                // normal comes from Indices for this location, and the deviation is normal minus
                // the measured value.
                int normal = ind.Normal(l.X, l.Y);
                int deviation;
                if (corrected)
                {
                    // The corrected variant first clamps Mean into LowerLimit..UpperLimit and then
                    // also subtracts DiffuseDefect; with normal 300, Mean 250 and DiffuseDefect 20
                    // it rounds 30, where the plain variant rounds 50.
                    int raw = l.Mean < ind.LowerLimit ? ind.LowerLimit
                            : l.Mean > ind.UpperLimit ? ind.UpperLimit : l.Mean;
                    deviation = EyeSuiteJavaMath.FcRound(normal - raw - ind.DiffuseDefect, 10);
                }
                else
                {
                    deviation = EyeSuiteJavaMath.FcRound(normal - l.Mean, 10);
                }

                // HFA mode prints the negated deviation, so a location below normal shows a
                // negative number in HFA mode and a positive one otherwise.
                int value = mode == EyeSuiteRepresentationMode.Hfa ? -deviation : deviation;
                Centred(g, font, value.ToString(CultureInfo.InvariantCulture),
                    px, py + (h + desc) / 3 - 1);
            }

            EsParts.CrosswireHfa(g, f, d, false);
        }

        private static void Probabilities(EsPdfGraphics g, EsExamView v, int size, int zoom, bool corrected)
        {
            EyeSuiteIndices ind = v.Indices;
            int zoomRad = EyeSuiteIndices.RingEccentricity(zoom);
            int d = zoomRad + 5;
            int axis = d + 1;
            float f = (float)size / (2 * d + 2);

            foreach (EyeSuiteLocation l in ind.Locations)
            {
                double ecc = Eccentricity(l);
                // A location is plotted only if it lies outside the blind spot, inside the square
                // of half-width zoomRad, no more than 32 from the centre and no farther than d /
                // 10.
                if (EyeSuiteIndices.WithinBlindSpot(ind.EyeCode, l.X, l.Y)
                    || Math.Max(Math.Abs(l.X), Math.Abs(l.Y)) > zoomRad
                    || ecc > 32.0 || ecc > d / 10)
                {
                    continue;
                }

                // Classes outside the five handled cases reach the default branch and leave the
                // location empty; these pattern indices must match those in LegendHfaProbability.
                EyeSuiteProbabilityClass cls = EyeSuiteProbability.ForLocation(ind, l, corrected);
                int pattern;
                switch (cls)
                {
                    case EyeSuiteProbabilityClass.P05: pattern = 0; break;
                    case EyeSuiteProbabilityClass.P1: pattern = 2; break;
                    case EyeSuiteProbabilityClass.P2: pattern = 4; break;
                    case EyeSuiteProbabilityClass.P5: pattern = 6; break;
                    case EyeSuiteProbabilityClass.Normal: pattern = 8; break;
                    default: continue;
                }

                int px, py;
                Point(f, axis, l, out px, out py);
                EsRgbImage tile = EyeSuiteTilePatterns.Patterns[pattern];
                // Each tile is drawn at its own width and height, with its corner 2 points up and
                // left of the point.
                g.DrawImage(tile, px - 2, py - 2, tile.Width, tile.Height);
            }

            // The tile loop never sets a colour, so black is set here, just before the crosswire.
            g.SetColor(0, 0, 0);
            EsParts.CrosswireHfa(g, f, d, false);
        }

        private static void LegendHfaProbability(EsPdfGraphics g)
        {
            JavaFont font = JavaFont.Plain(8);
            // Indices 6, 4, 2 and 0 are the tiles Probabilities uses for P5, P2, P1 and P05,
            // listed with their labels in the same order; rows are 17 points apart, and each
            // label's baseline is 7 points below its tile's top.
            int[] pattern = { 6, 4, 2, 0 };
            string[] text = { "< 5%", "< 2%", "< 1%", "< 0.5%" };
            g.SetColor(0, 0, 0);
            g.Font = font;
            int y = 0;
            for (int i = 0; i < 4; i++)
            {
                EsRgbImage tile = EyeSuiteTilePatterns.Patterns[pattern[i]];
                g.DrawImage(tile, 0, y + 2, tile.Width, tile.Height);
                g.DrawString(text[i], 18f, y + 9);
                y += 17;
            }
        }

        internal static void DefectCurve(EsPdfGraphics g, EsExamView v, int size, JavaFont font)
        {
            EyeSuiteIndices ind = v.Indices;
            EyeSuiteExamInput input = v.Exam.Input;

            // The vertical extent depends on the method: stimulus method 1 uses -270..400, colour
            // method 1 uses -170..250, and any other exam uses -70..250, with axis labels shown
            // divided by 10.
            int negExt = input.MethodStimulus == 1
                ? 270 : input.MethodColor == 1 ? 170 : 70;
            int posExt = input.MethodStimulus == 1 ? 400 : 250;
            int bottomY = 48 + negExt;
            int range = negExt + posExt;

            // The curve is laid out in a virtual frame 386 units wide and range + 96 tall, scaled
            // to size - 15 points; the box runs from 48 to 338 horizontally and from 48 to bottomY
            // + posExt vertically.
            float w = (size - 15) / 386f;
            float h = (float)(size - 15) / (range + 96);

            g.SetColor(0, 0, 0);
            g.Font = font;
            string unit = input.MethodStimulus == 1 ? "[Hz]" : "[dB]";
            // Because h * (range + 96) equals size - 15, this line sits 3 points above the bottom
            // of the frame.
            g.DrawString("Diffuse defect " + unit + ":  "
                         + EyeSuiteJavaMath.FormatOneDecimal(ind.DiffuseDefect / 10.0),
                w * 48f, h * (range + 48 + 48) - 3f);

            int nd = ind.NrDefects;
            float oldWidth = g.StrokeWidth;
            g.StrokeWidth = 1.5f;

            int x = 0;
            // The curve starts at the first sorted defect; with nd 0 or 1 no segment is drawn, and
            // the division by nd - 1 is never reached.
            int y = nd > 0 ? ind.SortDef[0] : 0;
            for (int i = 1; i < nd; i++)
            {
                int bigY = ind.SortDef[i];
                // Values above posExt are clamped, and the loop stops after the first clamped
                // segment, so the curve ends on the posExt edge.
                if (bigY > posExt)
                {
                    bigY = posExt;
                }
                g.SetColor(0, 0, 0);
                // Defects are spread evenly over 0..289; with nd 5 they land at 0, 72, 144, 216
                // and 289.
                int bigX = i * 289 / (nd - 1);
                g.DrawLine(Fi(w, 48 + x), Fi(h, y + bottomY), Fi(w, bigX + 48), Fi(h, bigY + bottomY));
                x = bigX;
                y = bigY;
                if (bigY == posExt)
                {
                    break;
                }
            }
            g.StrokeWidth = oldWidth;
            g.SetColor(0, 0, 0);

            int height = font.Height + font.Descent;

            g.SetColor(BandColour);
            string oneText = "1";
            // "1" and the defect count label the two ends of the curve's x range, just above the
            // box.
            g.DrawString(oneText, (float)(w * 48f) - font.StringWidth(oneText) / 2, h * 48f - font.Descent * 2);
            string n = nd.ToString(CultureInfo.InvariantCulture);
            g.DrawString(n, (float)(w * 338f - font.StringWidth(n) / 2) + 2f, h * 48f - font.Descent * 2);

            // Percentile lines: the 5, 50 and 95 percent curves.
            short[] perc5 = Percentiles(v, 5);
            short[] perc50 = Percentiles(v, 50);
            short[] perc95 = Percentiles(v, 95);
            // Each percentile table needs at least 59 entries, because the loop reads index vx + 1
            // up to 58; the 58 segments of 5 units span the same 290 units as the box.
            if (perc50 != null)
            {
                g.StrokeWidth = 0.5f;
                int vx = 0, vy = 48;
                for (; vx < 58; vx++)
                {
                    g.DrawLine(Fi(w, vy), Fi(h, bottomY + perc5[vx]), Fi(w, vy + 5), Fi(h, bottomY + perc5[vx + 1]));
                    g.DrawLine(Fi(w, vy), Fi(h, bottomY + perc50[vx]), Fi(w, vy + 5), Fi(h, bottomY + perc50[vx + 1]));
                    g.DrawLine(Fi(w, vy), Fi(h, bottomY + perc95[vx]), Fi(w, vy + 5), Fi(h, bottomY + perc95[vx + 1]));
                    vy += 5;
                }
                // After the loop vy is 338, so the 5% and 95% labels sit just right of the box,
                // beside each curve's last value.
                g.DrawString("5%", (float)(w * (vy + 5)), h * (bottomY + perc5[vx]) + height / 4);
                g.DrawString("95%", (float)(w * (vy + 5)), h * (bottomY + perc95[vx]) + height / 4);
            }

            // This first pass finds the width of the widest axis label; regel and width both end
            // up holding it.
            int width = 0, regel = 0;
            for (int vx = -(negExt - 20); vx <= posExt; vx += 50)
            {
                string s = (vx / 10).ToString(CultureInfo.InvariantCulture);
                if (regel < font.StringWidth(s))
                {
                    width = font.StringWidth(s);
                    regel = width;
                }
            }

            {
                // Ticks run from -(negExt - 20) in steps of 50; for the default method that is -50
                // to 250, labelled -5 to 25.
                int vx = -(negExt - 20);
                for (; vx <= posExt; vx += 50)
                {
                    string s = (vx / 10).ToString(CultureInfo.InvariantCulture);
                    // One-character labels are shifted right by their gap to the widest label so
                    // they end where it ends; longer labels start at the left.
                    int start = s.Length == 1 ? width - font.StringWidth(s) : 0;
                    g.DrawString(s, w * 8f + start, h * (bottomY + vx) + height / 4);
                    g.DrawLine(EyeSuiteJavaMath.ToInt(w * 48f - 3f), Fi(h, bottomY + vx - 1), Fi(w, 48), Fi(h, bottomY + vx - 1));
                }
                // After the loop vx is one step past the last tick, and stepping back gives that
                // tick, which for all three methods equals posExt, so the frame's height is h *
                // range.
                vx -= 50;
                g.DrawRect(Fi(w, 48), Fi(h, 48), EyeSuiteJavaMath.ToInt(w * 290f) + 1, Fi(h, bottomY - 48 + vx));
            }
            g.SetColor(0, 0, 0);
        }

        /// <summary>
        /// A colour passed to SetColor as a single int, used for the two end labels of the curve.
        /// </summary>
        private static readonly int BandColour = 2631920;

        private static int Fi(float f, int value)
        {
            // Scales a frame coordinate to points through the same ToInt conversion used by the
            // rest of the charts.
            return EyeSuiteJavaMath.ToInt(f * value);
        }

        private static short[] Percentiles(EsExamView v, int which)
        {
            // Stimulus method 1 takes precedence over colour method 1, and any value of which
            // other than 5 or 50 returns the 95 table.
            EyeSuiteExamInput input = v.Exam.Input;
            if (input.MethodStimulus == 1)
            {
                switch (which)
                {
                    case 50: return EyeSuiteReferenceTables.PercentileFlicker50;
                    case 5: return EyeSuiteReferenceTables.PercentileFlicker05;
                    default: return EyeSuiteReferenceTables.PercentileFlicker95;
                }
            }
            if (input.MethodColor == 1)
            {
                switch (which)
                {
                    case 50: return EyeSuiteReferenceTables.PercentileBlueYellow10150;
                    case 5: return EyeSuiteReferenceTables.PercentileBlueYellow10105;
                    default: return EyeSuiteReferenceTables.PercentileBlueYellow10195;
                }
            }
            switch (which)
            {
                case 50: return EyeSuiteReferenceTables.PercentileWhiteWhite50;
                case 5: return EyeSuiteReferenceTables.PercentileWhiteWhite05;
                default: return EyeSuiteReferenceTables.PercentileWhiteWhite95;
            }
        }
    }
}
