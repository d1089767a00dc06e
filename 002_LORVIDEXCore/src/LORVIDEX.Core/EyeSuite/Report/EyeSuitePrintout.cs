/*
 * Lays out the parts of a single-exam visual-field printout. EsExamView pairs an exam with the
 * patient's ages and the indices computed from the exam input, and the EsParts methods draw each
 * block from such a view. Those blocks are the exam header, the four-column parameter table, the
 * comparison legends, the index box and the greyscale field with its crosswire and quadrant
 * numbers. The drawing methods share the graphics object's font, colour and stroke width, and
 * several leave them changed for the next call. EyeSuiteProgressionSource builds the trend source
 * for one exam of a progression sheet.
 */
using System;
using System.Globalization;
using LORVIDEX.Core.EyeSuite.Analysis;

namespace LORVIDEX.Core.EyeSuite.Report
{
    /// <summary>
    /// One exam's printout view: the exam, the patient's session age and the
    /// computed indices. <see cref="EsParts"/> holds the layout computations
    /// (legends, parameter blocks, indices) and the grey-matrix renderer.
    /// </summary>
    internal sealed class EsExamView
    {
        /// <summary>
        /// The indices are computed with the age at ExamDate, while SessionAge is taken from the
        /// date part of the session timestamp, so the two ages can differ when the two dates
        /// differ.
        /// </summary>
        public EsExamView(EyeSuitePrintoutExam exam, EyeSuitePrintoutPatient patient)
        {
            Exam = exam;
            int age = EyeSuitePrintout.RequireAge(patient?.BirthDate, exam.ExamDate);
            SessionAge = EyeSuitePrintoutExam.AgeAt(
                patient.BirthDate.Value.Date, exam.SessionTimestamp.Date);
            Indices = new EyeSuiteIndices(exam.Input, age);
            EyeSuitePrintout.RequireNormals(Indices);
        }

        public EyeSuitePrintoutExam Exam { get; }
        public EyeSuiteIndices Indices { get; }
        public int SessionAge { get; }
        public int EyeCode => Exam.Input.EyeCode;
        /// <summary>
        /// True for every eye code except 1, so right eye (0), both eyes (3) and unknown codes all
        /// take the OD variant.
        /// </summary>
        public bool OdVariant => EyeCode != 1;
    }

    internal static class EsParts
    {
        /// <summary>
        /// The exam-information block at the page origin: program label + eye
        /// + date + time, and the representation label; returns the last
        /// line's baseline.
        /// </summary>
        internal static int ExamInformation(EsPdfGraphics g, EsExamView v,
            EyeSuiteRepresentationMode mode, string representation)
        {
            // h is the running baseline: it starts one bold line down, so the first string's
            // baseline sits at bold.Height.
            JavaFont bold = JavaFont.Bold(10);
            JavaFont plain = JavaFont.Plain(9);
            int h = bold.Height;
            g.SetColor(0, 0, 0);
            // The program label line is printed only in HFA mode or for program 40; otherwise the
            // eye/date/time line moves up to the first baseline.
            if (mode == EyeSuiteRepresentationMode.Hfa || v.Exam.Input.ExamProgram == 40)
            {
                g.Font = bold;
                g.DrawString(v.Exam.ProgramLabel, 0, h);
                h += bold.Height;
            }
            string line = EyeSuiteText.Eye(v.EyeCode) + " / "
                + EyeSuiteText.ExamDate(v.Exam.SessionTimestamp) + " / "
                + EyeSuiteText.Time(v.Exam.SessionTimestamp);
            g.Font = bold;
            g.DrawString(line, 0, h);
            h += bold.Height;
            // The representation line uses the 9 pt plain font but is placed one bold height
            // below; its baseline is returned so callers can position the next block under it.
            g.Font = plain;
            g.DrawString(representation, 0, h);
            return h;
        }

        /// <summary>
        /// Builds the HFA table as four columns of seven rows: columns 0 and 2 are labels, columns
        /// 1 and 3 their values, read row-aligned by ParameterBlock.
        /// </summary>
        internal static string[][] HfaParameters(EsExamView v)
        {
            var exam = v.Exam;
            var inp = exam.Input;
            var m = new string[4][];
            m[0] = new[] { "Fixation monitor:", "Fixation target:", "Fixation losses:",
                "False pos errors:", "False neg errors:", "Duration:", "Fovea:" };
            // Fixation monitor and fixation losses are fixed texts; the catch-trial rows are
            // percentages, e.g. 2 answers of 4 trials print "50 %".
            m[1] = new[] { "Unknown", EyeSuiteText.FixationTarget(exam.FixationFigure), "0/0",
                Percent(inp.PositiveCatchTrialAnswers, inp.PositiveCatchTrials),
                Percent(inp.NegativeCatchTrialAnswers, inp.NegativeCatchTrials),
                EyeSuiteText.Duration(exam.Duration), v.Indices.Fovea ? "On" : "Off" };
            m[2] = new[] { "Stimulus:", "Background:", "Strategy:", "Pupil:", "Visual acuity:",
                "RX:", "Age:" };
            // Method colours 0 and 5 print White, 1 and 3 Blue, 2 and 4 Red; any other code prints
            // nothing.
            string color = inp.MethodColor == 0 || inp.MethodColor == 5 ? "White"
                : inp.MethodColor == 1 || inp.MethodColor == 3 ? "Blue"
                : inp.MethodColor == 2 || inp.MethodColor == 4 ? "Red" : string.Empty;
            string stim = inp.MethodStimulus == 0 ? "Standard"
                : inp.MethodStimulus == 1 ? "Flicker" : string.Empty;
            // A maximum stimulus intensity of 0 is printed as 4000.
            m[3] = new[] {
                stim + " " + EyeSuiteText.StimulusSize(inp.StimulusSize) + " " + color
                    + (exam.StimulusMaxIntensity != 0
                        ? " / " + exam.StimulusMaxIntensity.ToString()
                        : " / 4000"),
                EyeSuiteText.Background(inp.BackgroundIntensity),
                EyeSuiteText.Strategy(exam.DatabaseStrategy),
                exam.PupilText ?? string.Empty, exam.VisualAcuity ?? string.Empty,
                (exam.RefractionSphere ?? string.Empty) + " " + (exam.RefractionCylinder ?? string.Empty)
                    + " " + (exam.RefractionAxis ?? string.Empty),
                v.SessionAge.ToString(CultureInfo.InvariantCulture) };
            return m;
        }

        /// <summary>
        /// Builds the OCTOPUS table as four columns of five rows, labels in columns 0 and 2, values
        /// in columns 1 and 3.
        /// </summary>
        internal static string[][] OctopusParameters(EsExamView v)
        {
            var exam = v.Exam;
            var inp = exam.Input;
            var m = new string[4][];
            m[0] = new[] { "Programs:", "Parameters:", "Catch trials:", "Refraction S/C/A:", "Pupil [mm]:" };
            string size = EyeSuiteText.StimulusSize(inp.StimulusSize);
            string stimColor = inp.MethodStimulus == 0 ? "Standard"
                : inp.MethodStimulus == 1 ? "Flicker" : string.Empty;
            string max = exam.StimulusMaxIntensity != 0
                ? " / " + exam.StimulusMaxIntensity.ToString() : " / 4000";
            // Splitting on '/' gives four parts for these inputs, e.g. "Standard / White/White /
            // 4000" becomes "Standard ", " White", "White " and " 4000"; the rebuild keeps the
            // first three and drops the intensity, giving "Standard   White/White /".
            string sizeColor = stimColor + " / White/White" + max;
            string[] parts = sizeColor.Split('/');
            if (parts.Length == 4)
                sizeColor = parts[0] + " " + parts[1] + "/" + parts[2] + "/";
            // Programs 14, 16 and 40 get fixed short names; any other program uses the first
            // space-separated word of its label, or an empty string when the label is null.
            string prog = inp.ExamProgram == 14 ? "G"
                : inp.ExamProgram == 16 ? "M"
                : inp.ExamProgram == 40 ? "CT"
                : (exam.ProgramLabel ?? string.Empty).Split(' ')[0];
            m[1] = new[] {
                prog + " " + sizeColor + " " + EyeSuiteText.Strategy(exam.DatabaseStrategy),
                EyeSuiteText.Background(inp.BackgroundIntensity)
                    + (exam.StimulusMaxIntensity > 0 ? " / " + exam.StimulusMaxIntensity.ToString() : " / 4000")
                    + " asb " + size + " " + inp.StimulusDurationMs.ToString() + " ms",
                inp.PositiveCatchTrialAnswers.ToString() + "/" + inp.PositiveCatchTrials.ToString() + "(+), "
                    + inp.NegativeCatchTrialAnswers.ToString() + "/" + inp.NegativeCatchTrials.ToString() + "(-)",
                (exam.RefractionSphere ?? string.Empty) + "/" + (exam.RefractionCylinder ?? string.Empty)
                    + "/" + (exam.RefractionAxis ?? string.Empty),
                exam.PupilText ?? string.Empty };
            m[2] = new[] { "Questions / repetitions:", "Duration:", "RF:", "VA:", "IOP [mmHg]:" };
            // RF is stored in tenths and printed with one decimal, e.g. 23 prints as 2.3.
            m[3] = new[] { exam.StimulusCount.ToString() + " / " + exam.Repetitions.ToString(),
                EyeSuiteText.Duration(exam.Duration),
                EyeSuiteJavaMath.FormatOneDecimal(v.Indices.RF / 10d),
                exam.VisualAcuity ?? string.Empty, exam.Iop ?? string.Empty };
            return m;
        }

        private static string Percent(int answers, int trials)
        {
            // A zero trial count prints "0 %" rather than dividing by zero, which would hand NaN
            // to ToInt.
            if (trials == 0)
                return "0 %";
            return EyeSuiteJavaMath.ToInt((double)answers / trials * 100d)
                .ToString(CultureInfo.InvariantCulture) + " %";
        }

        /// <summary>The column widths of the four parameter columns from the
        /// strings' advances, with a margin of 10.</summary>
        internal static int[] ColumnWidths(string[][] m, JavaFont measure)
        {
            // One width per column, with 10 added to a column's width when a string is wider than
            // the width stored so far. For example, strings 50 and 55 wide give 60: the 55 is not
            // wider than the stored 60, so it is not counted.
            var widths = new int[m.Length];
            for (int i = 0; i < m.Length; i++)
                foreach (string item in m[i])
                    if (item != null)
                    {
                        int w = measure.StringWidth(item);
                        if (w > widths[i])
                            widths[i] = w + 10;
                    }
            return widths;
        }

        /// <summary>
        /// The four-column parameter block bottom-up from the bottom edge;
        /// returns the block height.
        /// </summary>
        internal static int ParameterBlock(EsPdfGraphics g, string[][] m, int[] l,
            string comment, double commentWidth, int bottom)
        {
            // Lines are drawn from the bottom edge upwards, one 8 pt plain line height apart. From
            // the bottom up they are a blank line, another blank line, Classification, the comment
            // cut to commentWidth and one more blank line, then the table rows.
            JavaFont plain = JavaFont.Plain(8);
            JavaFont bold = JavaFont.Bold(8);
            int h = plain.Height;
            int y = bottom;
            g.SetColor(0, 0, 0);
            g.Font = plain;
            g.DrawString(" ", 0, y);
            y -= h;
            g.DrawString(" ", 0, y);
            y -= h;
            g.DrawString("Classification: ", 0, y);
            y -= h;
            g.DrawString(EsPageFrame.CutToWidth(plain, commentWidth,
                "Comment: " + (comment ?? string.Empty)), 0, y);
            y -= h;
            g.DrawString(" ", 0, y);
            // Row count comes from column 0, so the other three columns need at least as many
            // entries. j runs backwards so row 0 of each column ends up topmost. l holds the
            // column widths, and each column starts at the sum of the widths to its left.
            int rows = m[0].Length;
            for (int i = 0; i < rows; i++)
            {
                y -= h;
                int j = rows - 1 - i;
                g.Font = bold;
                g.DrawString(m[0][j], 0, y);
                g.Font = plain;
                g.DrawString(m[1][j], l[0], y);
                g.Font = bold;
                g.DrawString(m[2][j], l[0] + l[1], y);
                g.Font = plain;
                g.DrawString(m[3][j], l[0] + l[1] + l[2], y);
            }
            // The height covers the five fixed lines plus one line per table row.
            return h * (rows + 5);
        }

        /// <summary>The 10-row HFA comparison legend at the 8 pt plain font's
        /// leading, square markers of 4/5 leading filled with the renderer
        /// patterns outlined 0.5 pt.</summary>
        internal static void LegendHfaComparison(EsPdfGraphics g)
        {
            // Leading is height plus descent. The square is 4/5 of it (integer division, e.g. lead
            // 12 gives sq 9), with an inset x0 of lead/10.
            JavaFont f = JavaFont.Plain(8);
            int lead = f.Height + f.Descent;
            int sq = lead * 4 / 5;
            int x0 = lead / 10;
            string[] labels = { "90%..100%", "80%..90%", "70%..80%", "60%..70%", "50%..60%",
                "40%..50%", "30%..40%", "20%..30%", "10%..20%", "0%..10%" };
            g.StrokeWidth = 0.5f;
            g.Font = f;
            int y0 = 0;
            for (int i = 0; i < labels.Length; i++)
            {
                // The first nine rows show renderer patterns 0 to 8, and the last row (0%..10%) a
                // plain white 9×9 image. Each image is drawn one unit inside an outline sq+2 wide.
                // The 0.5 stroke width stays set after the method returns.
                EsRgbImage p = i < 9 ? EyeSuiteTilePatterns.Patterns[i] : EsRgbImage.White(9, 9);
                g.DrawImage(p, x0 + 1, y0 + x0 + 1, sq, sq);
                g.SetColor(0, 0, 0);
                g.DrawRect(x0, y0 + x0, sq + 2, sq + 2);
                g.DrawString(labels[i], 10 + sq, lead - sq + y0 + lead / 2);
                y0 += lead;
            }
        }

        /// <summary>The 9-row OCTOPUS comparison legend.</summary>
        internal static void LegendOctopusComparison(EsPdfGraphics g)
        {
            JavaFont f = JavaFont.Plain(8);
            int lead = f.Height + f.Descent;
            int sq = lead * 4 / 5;
            int x0 = lead / 10;
            // These values are fed to the same OctopusColour mapping the greyscale tiles use, so
            // each legend swatch takes its colour from that mapping; they are not decoded here.
            int[] colIdx = { 23, 18, 13, 8, 3, -2, -7, -12, -17 };
            string[] labels = { "95%..100%", "83%...94%", "71%...82%", "59%...70%",
                "47%...58%", "35%...46%", "23%...34%", "11%...22%", " 0%...10%" };
            // The caller's stroke width is saved and put back after each outline and again at the
            // end, so only the outlines use 0.5.
            float keepWidth = g.StrokeWidth;
            g.Font = f;
            int y0 = 0;
            for (int i = 0; i < colIdx.Length; i++)
            {
                g.SetColor(EyeSuiteGreyscaleMatrix.OctopusColour(colIdx[i]));
                g.FillRect(x0, y0 + x0, sq, sq);
                g.SetColor(0, 0, 0);
                g.StrokeWidth = 0.5f;
                g.DrawRect(x0, y0 + x0, sq, sq);
                g.StrokeWidth = keepWidth;
                g.DrawString(labels[i], 10 + sq, lead - sq + y0 + lead / 2);
                y0 += lead;
            }
            g.StrokeWidth = keepWidth;
        }

        /// <summary>The MS/MD/PSD/CPSD/SF index box at the 8 pt bold font.</summary>
        internal static void IndexBox(EsPdfGraphics g, EsExamView v, EyeSuiteRepresentationMode mode)
        {
            JavaFont f = JavaFont.Bold(8);
            EyeSuiteIndices i = v.Indices;
            int ascent = f.Ascent;
            int descent = f.Descent;
            int h = f.Height;
            bool od = v.OdVariant;
            // -999 marks a missing index, which prints as a single space. The " " checks below
            // then decide the box layout. MS, SF and CLV are stored in tenths, and CPSD is the
            // square root of CLV/10.
            string ms = i.MS != -999
                ? EyeSuiteJavaMath.FormatOneDecimal(i.MS / 10d) : " ";
            string md = i.MD != -999
                ? EyeSuiteJavaMath.FormatOneDecimal(i.MdDisplay(mode, od)) : " ";
            // Whether PSD is missing is judged from LV for the OD variant and from LV1 otherwise.
            string psd = (od ? i.LV : i.LV1) != -999
                ? EyeSuiteJavaMath.FormatOneDecimal(i.PsdDisplay(mode, od)) : " ";
            string cpsd = i.CLV != -999
                ? EyeSuiteJavaMath.FormatOneDecimal(Math.Sqrt(i.CLV / 10d)) : " ";
            string sf = i.SF != -999
                ? EyeSuiteJavaMath.FormatOneDecimal(i.SF / 10d) : " ";
            string zoom = i.ZoomLabel(i.ZoomMax);
            int zoomW = f.StringWidth(zoom);
            int boxHeight = h + descent;
            g.SetColor(0, 0, 0);
            g.Font = f;
            // The zoom label box is 85 wide and one line plus descent high, with the label centred
            // on x = 42.
            g.DrawRect(0, 0, 85, descent + h);
            g.DrawString(zoom, 42 - zoomW / 2, boxHeight / 2 + descent);
            // If MS, MD or PSD is missing, only the zoom box is drawn.
            if (ms == " " || md == " " || psd == " ")
                return;
            // The values box has three rows when both CPSD and SF are missing, otherwise five
            // rows, with the box height shortened by half a line. With only one of the two
            // missing, five rows are still drawn and the missing one is blank.
            if (cpsd == " " && sf == " ")
                g.DrawRect(0, descent + h, 85, (descent + h) * 3);
            else
                g.DrawRect(0, descent + h, 85, (descent + h) * 5 - h / 2);
            string[] labels;
            bool blue = v.Exam.Input.MethodColor == 1;
            bool flicker = v.Exam.Input.MethodStimulus == 1;
            // Labels depend on the mode, then on the stimulus: the flicker check comes first, so a
            // flicker exam gets the flicker labels even when its colour code is blue.
            if (mode == EyeSuiteRepresentationMode.Hfa)
                labels = flicker ? new[] { "MS [Hz]:", "MD [Hz]:", "PSD [Hz]:", "CPSD [dB]:", "SF [dB]:" }
                    : blue ? new[] { "MS :", "MD (> -2.0 dB):", "PSD [< 4.6 dB]:", "CPSD [dB]:", "SF [dB]:" }
                    : new[] { "MS [dB]:", "MD (> -2.0 dB):", "PSD (< 2.5 dB):", "CPSD [dB]:", "SF [dB]:" };
            else
                labels = flicker ? new[] { "MS [Hz]:", "MD [< 7 Hz]:", "sLV [< 8 Hz]:", "CsLV [dB]:", "SF [dB]:" }
                    : blue ? new[] { "MS :", "MD [< 5.3 dB]:", "sLV [< 4.6 dB]:", "CsLV [dB]:", "SF [dB]:" }
                    : new[] { "MS [dB]:", "MD [< 2.0 dB]:", "sLV [< 2.5 dB]:", "CsLV [dB]:", "SF [dB]:" };
            int maxLabel = 0;
            foreach (string l in labels)
                maxLabel = Math.Max(maxLabel, f.StringWidth(l));
            // Values start 10 units right of the widest label, so they line up in one column.
            string[] vals = { ms, md, psd, cpsd, sf };
            int row = cpsd == " " && sf == " " ? 3 : 5;
            int y = boxHeight;
            for (int k = 0; k < row; k++)
            {
                g.DrawString(labels[k], 5, y + ascent + descent);
                g.DrawString(vals[k], 10 + maxLabel, y + ascent + descent);
                y += h;
            }
        }

        /// <summary>
        /// The greyscale region at <paramref name="size"/>: one filled
        /// rectangle per tile, patterned (HFA) or coloured (Octopus), plus the
        /// crosswire and the four quadrant numbers.
        /// </summary>
        internal static void GreyscaleCo(EsPdfGraphics g, EsExamView v, EyeSuiteRepresentationMode mode,
            int size, int zoomRing, JavaFont quadrantFont)
        {
            EyeSuiteIndices i = v.Indices;
            bool h = mode == EyeSuiteRepresentationMode.Hfa;
            // HFA uses a 31 raster and OCTOPUS a 61 raster for the greyscale matrix.
            int raster = h ? 31 : 61;
            var sink = new EyeSuiteGreyscaleMatrix(i, raster, true);
            // The field extends 5 beyond the zoom ring's eccentricity.
            int ecc = EyeSuiteIndices.RingEccentricity(zoomRing) + 5;
            foreach (EyeSuiteGreyscaleTile t in sink.Tiles(size, ecc, h))
            {
                // Each tile is drawn in its own pushed transform translated to its corner, so
                // FillRect at 0,0 covers exactly that tile. Popping the transform keeps the
                // translations from adding up.
                g.PushTransform();
                g.Translate(t.X, t.Y);
                if (h)
                    g.SetTexture(EyeSuiteTilePatterns.Texture(
                        EyeSuiteGreyscaleMatrix.HfaPatternIndex(t.Value), t.Width, t.Height));
                else
                    g.SetColor(EyeSuiteGreyscaleMatrix.OctopusColour(t.Value));
                g.FillRect(0, 0, t.Width, t.Height);
                g.PopTransform();
            }
            g.SetColor(0, 0, 0);
            // f maps field units to page units, and the centre sits at ecc + 1. Example: size 300
            // with ecc 35 gives f = 300 / 72 ≈ 4.17.
            float f = (float)size / (2 * ecc + 2);
            if (h)
                CrosswireHfa(g, f, ecc, true);
            else
                CrosswireOctopus(g, f, ecc, v.EyeCode);
            QuadrantNumbers(g, f, ecc, i.MDq, quadrantFont);
        }

        /// <summary>
        /// Scales a field-unit value by f and converts it to an integer page coordinate.
        /// </summary>
        private static int Fi(float f, int value) =>
            EyeSuiteJavaMath.ToInt(f * value);

        internal static void CrosswireHfa(EsPdfGraphics g, float f, int ecc, bool ticks)
        {
            // a is the centre. Both axes run from 1 to 2·ecc (a + b − c) in field units.
            int a = ecc + 1, b = ecc, c = 1;
            EsPath p = new EsPath();
            p.MoveTo(Fi(f, c), Fi(f, a));
            p.LineTo(Fi(f, a + b - c), Fi(f, a));
            p.MoveTo(Fi(f, a), Fi(f, c));
            p.LineTo(Fi(f, a), Fi(f, a + b - c));
            const int lT = 3;
            if (ticks)
            {
                // The number of tick intervals comes from integer division, e.g. ecc 305 gives t =
                // 600 / 100 = 6. Any ecc below 55 gives t = 0, so only the 3-unit end caps are
                // drawn.
                int t = (ecc - 5) * 2 / 100;
                float sT = t != 0 ? (float)(f * (a + b - c)) / t : 0;
                Segment(p, Fi(f, a) - lT, 0, Fi(f, a) + lT, 0);
                Segment(p, Fi(f, a) - lT, Fi(f, a + b - c), Fi(f, a) + lT, Fi(f, a + b - c));
                Segment(p, 0, Fi(f, a) - lT, 0, Fi(f, a) + lT);
                Segment(p, Fi(f, a + b - c), Fi(f, a) - lT, Fi(f, a + b - c), Fi(f, a) + lT);
                float tickPos = 0;
                // Ticks are placed at multiples of sT measured from 0 on both axes. j = t/2 is
                // skipped; with t = 6, ticks are drawn at j = 1, 2, 4 and 5.
                for (int j = 1; j < t; j++)
                {
                    tickPos += sT;
                    if (j != t / 2)
                    {
                        Segment(p, Fi(f, a) - lT, (int)tickPos, Fi(f, a) + lT, (int)tickPos);
                        Segment(p, (int)tickPos, Fi(f, a) - lT, (int)tickPos, Fi(f, a) + lT);
                    }
                }
            }
            p.ClosePath();
            g.StrokeWidth = 0.5f;
            g.Stroke(p);
        }

        private static void Segment(EsPath p, int x1, int y1, int x2, int y2)
        {
            p.MoveTo(x1, y1);
            p.LineTo(x2, y2);
        }

        private static void CrosswireOctopus(EsPdfGraphics g, float f, int ecc, int eye)
        {
            // d is the field's full span, 2·ecc.
            int a = ecc + 1, b = ecc, c = 1, d = 2 * ecc;
            // For a single eye and an eccentricity above 150, a light grey ellipse 70 × 90 field
            // units is filled, centred 150 units left of the centre for eye 1, right of it
            // otherwise, and 10 units below it.
            if (eye != 3 && 150 < d / 2)
            {
                int x = eye == 1 ? a - 150 - 35
                    : a + 150 - 35;
                int y = a + 10 - 45;
                g.SetColor(224, 224, 224);
                g.Fill(EsPath.Ellipse(f * x, f * y, f * 70f, f * 90f));
            }
            g.SetColor(40, 40, 240);
            g.StrokeWidth = 0.5f;
            // An outer blue circle spans the whole field. An inner ellipse is added when ecc / 2
            // is positive, that is for ecc of 2 or more.
            g.Stroke(EsPath.Ellipse(Fi(f, a - b), Fi(f, a - b), Fi(f, a + b - c), Fi(f, a + b - c)));
            int e = ecc / 2;
            if (e > 0)
                g.Stroke(EsPath.Ellipse(Fi(f, a - e), Fi(f, a - e), Fi(f, a - c), Fi(f, a + c)));
            // Each axis stops 20 page units short of the central ring, leaving a gap around the
            // centre. Colour is reset to black at the end for the next drawing call.
            g.DrawLine(Fi(f, c), Fi(f, a), Fi(f, a - c) - 20, Fi(f, a));
            g.DrawLine(Fi(f, a + c) + 20, Fi(f, a), EyeSuiteJavaMath.ToInt(f * (c + d) - 1f), Fi(f, a));
            g.DrawLine(Fi(f, a), Fi(f, c), Fi(f, a), Fi(f, a - c) - 20);
            g.DrawLine(Fi(f, a), Fi(f, a + c) + 20, Fi(f, a), Fi(f, c + d) - 1);
            g.SetColor(0, 0, 0);
        }

        /// <summary>
        /// values is read at indices 1 to 4, and a -999 entry is skipped. Quadrant 1 is top right,
        /// 2 top left, 3 bottom left and 4 bottom right.
        /// </summary>
        internal static void QuadrantNumbers(EsPdfGraphics g, float f, int ecc, int[] values, JavaFont font)
        {
            int a = ecc + 1;
            // Numbers sit at 4/5 of ecc from the centre on each axis (e.g. ecc 35 gives x = 28).
            // Left-hand numbers are shifted left by their width so they end at that point.
            int x = ecc - ecc / 5;
            g.SetColor(0, 0, 0);
            g.Font = font;
            for (int i = 1; i <= 4; i++)
            {
                if (values[i] == -999)
                    continue;
                string val = EyeSuiteJavaMath.FormatOneDecimal(values[i] / 10d);
                int w = font.StringWidth(val);
                bool right = i == 1 || i == 4;
                bool top = i == 1 || i == 2;
                float y = f * (top ? a - x : a + x);
                int xx = right ? EyeSuiteJavaMath.ToInt(f * (a + x))
                    : EyeSuiteJavaMath.ToInt(f * (a - x)) - w;
                g.DrawString(val, xx, y);
            }
        }
    }

    /// <summary>
    /// One exam's progression source for a consolidated progression sheet:
    /// the exam key, the exam, the birth date and the trend source built
    /// from them.
    /// </summary>
    public sealed class EyeSuiteProgressionSource
    {
        /// <summary>
        /// A null exam is rejected. The trend source is built once, here, from the key, the exam
        /// and the possibly null birth date.
        /// </summary>
        public EyeSuiteProgressionSource(uint examKey,
            EyeSuitePrintoutExam exam, DateTime? birthDate)
        {
            if (exam == null)
                throw new ArgumentNullException(nameof(exam));
            ExamKey = examKey;
            Exam = exam;
            BirthDate = birthDate;
            Trend = EyeSuitePrintout.TrendSource(examKey, exam, birthDate);
        }

        public uint ExamKey { get; }

        public EyeSuitePrintoutExam Exam { get; }

        public DateTime? BirthDate { get; }

        public EyeSuiteTrendSourceExam Trend { get; }
    }
}
