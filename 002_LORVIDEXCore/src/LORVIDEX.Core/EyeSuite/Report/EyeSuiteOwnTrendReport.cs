/*
 * Builds a one-page PDF of visual field trends for the right and left eye. For each eye it picks
 * one comparable exam series and plots MD and MS against time with a fitted line and its rate,
 * then lists the visits in a table under the charts. Render sets up the page format, document and
 * graphics, and Draw lays out the header, charts, table and footer in coordinates shifted to the
 * inner margin. Charts and table get the same per-eye series, so both show the same exams. Each
 * drawing step sets its own font and colour on the shared graphics object, because these persist
 * from one call to the next.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LORVIDEX.Core.EyeSuite.Analysis;

namespace LORVIDEX.Core.EyeSuite.Report
{
    /// <summary>Input of the DradeZa-made visual field trend report.</summary>
    public sealed class EyeSuiteOwnTrendInput
    {
        /// <summary>Patient of the series.</summary>
        public EyeSuitePrintoutPatient Patient { get; set; }

        /// <summary>Paper and margins.</summary>
        public EyeSuitePaper Paper { get; set; }

        /// <summary>Exams of either eye; the series of each eye is selected from them.</summary>
        public IList<EyeSuiteTrendExam> Exams { get; set; } = new List<EyeSuiteTrendExam>();

        /// <summary>Representation mode; it decides the MD sign label and the PSD or sLV column.</summary>
        public EyeSuiteRepresentationMode Mode { get; set; } = EyeSuiteRepresentationMode.Hfa;

        /// <summary>Page date.</summary>
        public DateTime CreatedAt { get; set; } = new DateTime(2000, 1, 1);
    }

    /// <summary>
    /// The MD and MS trend of the exams in EyeSuite's own database, with a table of the visits.
    /// Labelled everywhere as created by DradeZa from the exams EyeSuite itself saved,
    /// shown as calculated rather than measured.
    /// </summary>
    public static class EyeSuiteOwnTrendReport
    {
        /// <summary>The Rule 7 label, printed under the title.</summary>
        public const string Rule7Label = "Calculated by DradeZa from EyeSuite's saved results — not measured by the device";

        /// <summary>The mock-up banner, as for the other own reports.</summary>
        public const string MockupLabel = "MOCK-UP for review — not sent to any chart";

        /// <summary>Fewest exams a rate is reported for.</summary>
        public const int MinimumExamsForRate = 3;

        /// <summary>Days per year.</summary>
        public const double DaysPerYear = 365.25;

        /// <summary>Reliability factor limit, in percent.</summary>
        public const double ReliabilityFactorLimitPercent = 15;

        /// <summary>Exams of the eye that share the program and strategy most used for it
        /// (on a tie, the group examined last), in time order.</summary>
        public static IList<EyeSuiteTrendExam> ComparableSeries(IEnumerable<EyeSuiteTrendExam> exams, string eye)
        {
            // A null collection counts as empty and null exams are dropped; the eye match is
            // ordinal and case-sensitive, so "od" does not match "OD".
            List<EyeSuiteTrendExam> ofEye = (exams ?? Enumerable.Empty<EyeSuiteTrendExam>())
                .Where(exam => exam != null && string.Equals(exam.Eye, eye, StringComparison.Ordinal))
                .ToList();
            // Returns early because First() below would throw when there are no groups.
            if (ofEye.Count == 0) return ofEye;
            (int ProgramCode, int StrategyCode) key = ofEye
                .GroupBy(exam => (exam.ProgramCode, exam.StrategyCode))
                .OrderByDescending(group => group.Count())
                .ThenByDescending(group => group.Max(exam => exam.ExamTime))
                .First().Key;
            // The key is the program and strategy pair with the most exams; on equal counts the
            // group whose latest exam is newer wins. Example: pair A with three exams and pair B
            // with three exams, where B's last exam is later, selects B. The result is ordered by
            // ExamTime ascending, so the last element is the newest exam.
            return ofEye.Where(exam => exam.ProgramCode == key.ProgramCode && exam.StrategyCode == key.StrategyCode).OrderBy(exam => exam.ExamTime).ToList();
        }

        /// <summary>The PDF bytes of the own trend report.</summary>
        public static byte[] Render(EyeSuiteOwnTrendInput input)
        {
            // Only the input itself is required; a null Patient is replaced by an empty one in
            // Draw, and a null Exams list yields empty series.
            if (input == null) throw new ArgumentNullException(nameof(input));
            var options = new EyeSuitePrintoutOptions { Paper = input.Paper, CreationDate = input.CreatedAt };
            EsPageFormat format = EsPageFormat.Create(options, false);
            var doc = new EsPdfDocument();
            var g = new EsPdfGraphics(doc, format.PageWidth, format.PageHeight);
            // Drawing must finish before Build, because Build receives the same graphics object
            // the page was drawn into.
            Draw(g, format, input);
            return doc.Build(g, input.CreatedAt, "DradeZa visual field trend (mock-up)");
        }

        private static void Draw(EsPdfGraphics g, EsPageFormat pf, EyeSuiteOwnTrendInput input)
        {
            // Only Hfa mode gets the negative-loss MD label and the PSD column; every other mode
            // gets the positive-loss label and sLV.
            bool hfa = input.Mode == EyeSuiteRepresentationMode.Hfa;
            JavaFont heading = JavaFont.Bold(14);
            JavaFont body = JavaFont.Bold(10);
            JavaFont caption = JavaFont.Bold(9);
            JavaFont small = JavaFont.Plain(9);
            JavaFont tiny = JavaFont.Plain(8);
            int width = pf.Wi;

            g.PushTransform();
            // All coordinates below are relative to the inner margin; PopTransform at the end of
            // Draw restores the outer transform.
            g.Translate(pf.IX, pf.IY);
            g.SetColor(0, 0, 0);
            g.Font = heading;
            g.DrawString("Visual field trend — MD and MS over time", 0, 14);
            g.Font = tiny;
            string banner = MockupLabel;
            // Right-aligned by subtracting the measured text width from the inner width.
            g.DrawString(banner, width - tiny.StringWidth(banner), 14);
            string made = "Made by DradeZa " + input.CreatedAt.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
            g.DrawString(made, width - tiny.StringWidth(made), 25);

            EyeSuitePrintoutPatient patient = input.Patient ?? new EyeSuitePrintoutPatient();
            // Trimming spaces and commas drops the separator when a name part is missing: last
            // name X with no first name gives "X, ", which becomes "X", and two empty parts give
            // an empty line.
            string line = (((patient.LastName ?? string.Empty).Trim()) + ", " + ((patient.FirstName ?? string.Empty).Trim())).Trim(' ', ',');
            g.Font = body;
            g.DrawString(line, 0, 32);
            g.Font = small;
            string born = patient.BirthDate.HasValue ? "Date of birth " + patient.BirthDate.Value.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) : string.Empty;
            // The birth date starts 12 points after the measured name, and it is an empty string
            // when no date is known.
            g.DrawString(born, body.StringWidth(line) + 12, 32);
            g.DrawLine(0, 38, width, 38);

            g.Font = caption;
            int rule7W = caption.StringWidth(Rule7Label);
            g.DrawRect(0, 44, width, 18);
            // The label is centred in an 18-point box that starts at y 44, with its baseline at
            // 57.
            g.DrawString(Rule7Label, (width - rule7W) / 2f, 57);

            // Each eye's series is computed once here and passed to both the charts and the table.
            var eyes = new Dictionary<string, IList<EyeSuiteTrendExam>>
            {
                ["OD"] = ComparableSeries(input.Exams, "OD"),
                ["OS"] = ComparableSeries(input.Exams, "OS"),
            };
            int top = 70;
            int chartHeight = 128;
            int gap = 14;
            // Two charts sit side by side, each taking half the width left after the gap.
            int chartW = (width - gap) / 2;
            string[] order = new[] { "OD", "OS" };
            for (int i = 0; i < 2; i++)
            {
                IList<EyeSuiteTrendExam> series = eyes[order[i]];
                // Each eye block is the chart height plus 34 points for heading and spacing, so OD
                // starts at y 70 and OS at y 232.
                int y = top + i * (chartHeight + 34);
                g.Font = body;
                // The program name comes from the newest exam, since the series is in time order.
                string head = series.Count == 0 ? "no exams" : series[series.Count - 1].Program + " · " + series.Count.ToString(CultureInfo.InvariantCulture) + (series.Count == 1 ? " exam" : " exams") + " (same program and strategy)";
                g.DrawString(order[i] == "OD" ? "Right eye (OD)" : "Left eye (OS)", 0, y + 10);
                g.Font = tiny;
                g.DrawString(head, body.StringWidth(order[i] == "OD" ? "Right eye (OD)" : "Left eye (OS)") + 10, y + 10);
                Chart(g, 0, y + 16, chartW, chartHeight, series, exam => exam.MeanDefect, hfa ? "MD (dB, negative = loss)" : "MD (dB, positive = loss)");
                Chart(g, chartW + gap, y + 16, chartW, chartHeight, series, exam => exam.MeanSensitivity, "MS (dB)");
            }
            // The table starts below both blocks: 70 + 2 × 162 + 10 = 404.
            int tableTop = top + 2 * (chartHeight + 34) + 10;
            // Rows may run only to 40 points above the inner bottom, which keeps them clear of the
            // footer that starts at 34 points above it.
            Table(g, tableTop, width, eyes["OD"], eyes["OS"], hfa, (int)pf.IH - 40);

            int footerY = (int)pf.IH - 34;
            g.SetColor(0, 0, 0);
            g.DrawLine(0, footerY, width, footerY);
            g.Font = caption;
            g.DrawString("Calculated by DradeZa from EyeSuite's saved results — not measured by the device.", 0, footerY + 12);
            g.Font = tiny;
            g.DrawString("Rate = least-squares line through all exams of the eye (same program and strategy), dB per year, with its 95% confidence interval; needs " + MinimumExamsForRate.ToString(CultureInfo.InvariantCulture) + " exams.", 0, footerY + 23);
            g.DrawString("Open circle = low reliability: EyeSuite's reliability factor RF over 15% (still in the rate). Catch trials: false answers / shown.", 0, footerY + 33);
            g.PopTransform();
        }

        private static void Chart(
            EsPdfGraphics g,
            int x0,
            int y0,
            int width,
            int height,
            IList<EyeSuiteTrendExam> exams,
            Func<EyeSuiteTrendExam, double?> value,
            string label)
        {
            JavaFont tick = JavaFont.Plain(7);
            JavaFont headF = JavaFont.Bold(8);
            JavaFont body = JavaFont.Plain(8);
            // Only exams with a value become points, so an exam without MD is neither plotted nor
            // fitted on the MD chart.
            var points = exams.Where(exam => value(exam).HasValue).Select(exam => new KeyValuePair<DateTime, double>(exam.ExamTime, value(exam).Value)).ToList();
            int axisW = 30;
            int axisH = 16;
            int plotW = width - axisW - 6;
            int plotH = height - axisH - 26;
            int px0 = x0 + axisW;
            // The plot leaves 30 points on the left for value labels, 22 on top for label and
            // rate, and room at the bottom for year labels.
            int py0 = y0 + 22;

            g.SetColor(0, 0, 0);
            g.Font = headF;
            g.DrawString(label, x0, y0 + 8);
            // A null fit is reported as too few exams when there are fewer than the minimum
            // points, and otherwise as exams on one day only; a non-null fit is read as always
            // having a confidence half-width.
            EyeSuiteTrendFit fit = EyeSuiteTrendFit.Of(points);
            g.Font = body;
            string rateText = fit == null
                ? points.Count < MinimumExamsForRate ? "Rate: needs " + MinimumExamsForRate.ToString(CultureInfo.InvariantCulture) + " exams" : "Rate: exams on one day only"
                : "Rate " + Signed(fit.SlopePerYear, "0.00") + " dB/year (95% CI " + Signed(fit.SlopePerYear - fit.ConfidenceHalfWidth.Value, "0.00") + " to " + Signed(fit.SlopePerYear + fit.ConfidenceHalfWidth.Value, "0.00") + "), " + fit.Count.ToString(CultureInfo.InvariantCulture) + " exams over " + fit.Years.ToString("0.0", CultureInfo.InvariantCulture) + " years";
            g.DrawString(rateText, x0, y0 + 18);
            g.SetColor(150, 150, 150);
            g.DrawRect(px0, py0, plotW, plotH);
            if (points.Count == 0)
            {
                g.SetColor(0, 0, 0);
                g.DrawString("no exams", px0 + plotW / 2f - body.StringWidth("no exams") / 2f, py0 + plotH / 2f);
                return;
            }
            // The value range is padded by 1 dB on each side of the rounded data: values -3.4 and
            // -1.2 give lo -5 and hi 0.
            double lo = Math.Floor(points.Min(p => p.Value)) - 1;
            double hi = Math.Ceiling(points.Max(p => p.Value)) + 1;
            if (fit != null)
            {
                // The ends of the fitted line widen the range, so the line stays inside the plot.
                lo = Math.Min(lo, Math.Floor(Math.Min(fit.ValueAt(fit.First), fit.ValueAt(fit.Last))));
                hi = Math.Max(hi, Math.Ceiling(Math.Max(fit.ValueAt(fit.First), fit.ValueAt(fit.Last))));
            }
            // Keeps a span of at least 4 dB: lo -2 and hi 1 give mid -0.5, so lo becomes -3 and hi
            // becomes 1.
            if (hi - lo < 4)
            {
                double mid = (hi + lo) / 2;
                lo = Math.Floor(mid - 2);
                hi = lo + 4;
            }
            DateTime t0 = new DateTime(points.Min(p => p.Key).Year, 1, 1);
            // The time axis runs from January 1 of the first exam's year to January 1 of the year
            // after the last, so the span is never zero and tx never divides by zero.
            DateTime t1 = new DateTime(points.Max(p => p.Key).Year + 1, 1, 1);
            double span = (t1 - t0).TotalDays;
            Func<DateTime, float> tx = t => (float)(px0 + ((t - t0).TotalDays / span) * plotW);
            // The value scale is inverted because page y grows downward; lo maps to the bottom
            // edge of the plot.
            Func<double, float> vy = v => (float)(py0 + plotH - ((v - lo) / (hi - lo)) * plotH);
            g.Font = tick;
            // The step gives about six gridlines: a 10 dB span gives a step of 2.
            int ySpan = (int)Math.Max(1, Math.Ceiling((hi - lo) / 6));
            for (double v = Math.Ceiling(lo); v <= hi; v += ySpan)
            {
                g.SetColor(225, 225, 225);
                g.DrawLine(px0 + 1, (int)vy(v), px0 + plotW - 1, (int)vy(v));
                g.SetColor(0, 0, 0);
                string lab = v.ToString("0", CultureInfo.InvariantCulture);
                g.DrawString(lab, px0 - 3 - tick.StringWidth(lab), vy(v) + 2.5f);
            }
            int years = t1.Year - t0.Year;
            // Keeps year labels to about eight or nine: a 12-year axis labels every second year.
            int every = Math.Max(1, (int)Math.Ceiling(years / 8.0));
            for (int y = t0.Year; y <= t1.Year; y += every)
            {
                float x = tx(new DateTime(y, 1, 1));
                g.SetColor(0, 0, 0);
                g.DrawLine((int)x, py0 + plotH, (int)x, py0 + plotH + 3);
                string lab = y.ToString(CultureInfo.InvariantCulture);
                g.DrawString(lab, x - tick.StringWidth(lab) / 2f, py0 + plotH + 11);
            }
            // The fitted line is drawn only from the fit's first to its last time, not across the
            // whole axis.
            if (fit != null)
            {
                g.SetColor(0, 0, 0);
                g.StrokeWidth = 1.2f;
                var path = new EsPath();
                path.MoveTo(tx(fit.First), vy(fit.ValueAt(fit.First)));
                path.LineTo(tx(fit.Last), vy(fit.ValueAt(fit.Last)));
                g.Stroke(path);
                // The stroke width is reset because it stays set on the shared graphics object for
                // later drawing.
                g.StrokeWidth = 1f;
            }
            // Each dot is a 5-point circle centred on its point; low-reliability exams get a white
            // fill with a black outline, and they remain in the points used for the fit.
            foreach (EyeSuiteTrendExam exam in exams.Where(e => value(e).HasValue))
            {
                float x = tx(exam.ExamTime);
                float y = vy(value(exam).Value);
                var dot = EsPath.Ellipse(x - 2.5, y - 2.5, 5, 5);
                g.SetColor(0, 0, 0);
                if (exam.IsLowReliability)
                {
                    g.SetColor(255, 255, 255);
                    g.Fill(dot);
                    g.SetColor(0, 0, 0);
                    g.Stroke(dot);
                }
                else g.Fill(dot);
            }
        }

        /// <summary>
        /// The eyes' exams as VISITS: the visits-or-none union of their days (one eye only on a
        /// day is a visit with the other eye none).
        /// </summary>
        internal static IList<KeyValuePair<EyeSuiteTrendExam, EyeSuiteTrendExam>> Visits(IList<EyeSuiteTrendExam> od, IList<EyeSuiteTrendExam> os)
        {
            var visits = new List<KeyValuePair<EyeSuiteTrendExam, EyeSuiteTrendExam>>();
            // Days from both eyes are visited in ascending order, so the visits come out oldest
            // first.
            foreach (DateTime day in od.Concat(os).Select(exam => exam.ExamTime.Date).Distinct().OrderBy(day => day))
            {
                List<EyeSuiteTrendExam> a = od.Where(exam => exam.ExamTime.Date == day).OrderBy(exam => exam.ExamTime).ToList();
                List<EyeSuiteTrendExam> b = os.Where(exam => exam.ExamTime.Date == day).OrderBy(exam => exam.ExamTime).ToList();
                // Within a day, the i-th right-eye exam is paired with the i-th left-eye exam by
                // time. Two OD exams and one OS exam on one day give two visits, the second with
                // no OS exam. Exams on different days are never paired.
                for (int i = 0; i < Math.Max(a.Count, b.Count); i++)
                    visits.Add(new KeyValuePair<EyeSuiteTrendExam, EyeSuiteTrendExam>(i < a.Count ? a[i] : null, i < b.Count ? b[i] : null));
            }
            return visits;
        }

        private static void Table(EsPdfGraphics g, int y0, int width, IList<EyeSuiteTrendExam> od, IList<EyeSuiteTrendExam> os, bool hfa, int maxY)
        {
            JavaFont head = JavaFont.Bold(8);
            JavaFont body = JavaFont.Plain(8);
            JavaFont tinyF = JavaFont.Plain(7);
            IList<KeyValuePair<EyeSuiteTrendExam, EyeSuiteTrendExam>> visits = Visits(od, os);
            // Each row is 10 points high and rows start 24 points below the header; at least one
            // row is allowed.
            int perPage = Math.Max(1, (maxY - (y0 + 24)) / 10);
            int skipped = Math.Max(0, visits.Count - perPage);
            // The first 52 points hold the visit date, and each eye gets half of the remaining
            // width.
            int eyeW = (width - 52) / 2;
            // Offsets within an eye block, in the same order as the column names and the cells.
            int[] col = new[] { 0, 28, 56, 86, 150, 178 };
            string[] names = new[] { "MS", "MD", hfa ? "PSD" : "sLV", "Catch trials", "RF", "Reliability" };
            g.SetColor(0, 0, 0);
            g.Font = head;
            g.DrawString("Right eye (OD)", 52, y0);
            g.DrawString("Left eye (OS)", 52 + eyeW, y0);
            g.DrawString("Visit", 0, y0 + 11);
            for (int eye = 0; eye < 2; eye++)
                for (int c = 0; c < names.Length; c++)
                    g.DrawString(names[c], 52 + eye * eyeW + col[c], y0 + 11);
            g.DrawLine(0, y0 + 14, width, y0 + 14);
            g.Font = body;
            int y = y0 + 24;
            if (skipped > 0)
            {
                // The note takes one row, so one more of the oldest visits is dropped. With 30
                // visits and room for 25, skipping 5 becomes 6, which leaves the note plus 24
                // newest visits.
                skipped += 1;
                g.Font = tinyF;
                g.DrawString("… " + skipped.ToString(CultureInfo.InvariantCulture) + " older visits are in the charts only", 0, y);
                g.Font = body;
                y += 10;
            }
            foreach (KeyValuePair<EyeSuiteTrendExam, EyeSuiteTrendExam> visit in visits.Skip(skipped))
            {
                // Visits never yields a pair with both exams missing, so the date comes from
                // whichever eye was examined.
                EyeSuiteTrendExam reference = visit.Key ?? visit.Value;
                g.DrawString(reference.ExamTime.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture), 0, y);
                for (int eye = 0; eye < 2; eye++)
                {
                    EyeSuiteTrendExam exam = eye == 0 ? visit.Key : visit.Value;
                    int x0 = 52 + eye * eyeW;
                    // An eye without an exam on this visit shows a single dash instead of its
                    // columns.
                    if (exam == null) { g.DrawString("–", x0, y); continue; }
                    string[] cell = new[]
                    {
                        Value(exam.MeanSensitivity),
                        Value(exam.MeanDefect),
                        Value(exam.Psd),
                        exam.CatchTrialsText,
                        exam.ReliabilityFactorPercent.HasValue ? exam.ReliabilityFactorPercent.Value.ToString("0", CultureInfo.InvariantCulture) + "%" : "–",
                        exam.IsLowReliability ? "low" : "ok",
                    };
                    for (int c = 0; c < cell.Length; c++) g.DrawString(cell[c], x0 + col[c], y);
                }
                y += 10;
            }
        }

        private static string Value(double? value)
        {
            // Values show one decimal place, and a missing value shows a dash.
            return !value.HasValue ? "–" : value.Value.ToString("0.0", CultureInfo.InvariantCulture);
        }

        private static string Signed(double value, string format)
        {
            string text = Math.Abs(value).ToString(format, CultureInfo.InvariantCulture);
            // The sign is chosen from the formatted digits, so a value that rounds to zero gets
            // none: -0.004 with "0.00" gives "0.00", and 0.5 gives "+0.50".
            bool nonzero = text.Any(c => c >= '1' && c <= '9');
            return (value < 0 && nonzero ? "-" : value > 0 && nonzero ? "+" : string.Empty) + text;
        }

        private static string Clean(string program)
        {
            return new string((program ?? string.Empty).Where(c => c >= ' ' && c < 256).ToArray()).Trim();
        }
    }
}
