using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LORVIDEX.Core.Garvilia.Report
{
    /// <summary>
    /// Draws the CellChek endothelial-cell report as a single-page PDF: a patient column
    /// with one column of CellChek results for each eye (OD on the left, OS on the right).
    /// </summary>
    /// <remarks>
    /// Everything printed is CellChek's: values are taken as CellChek stored them and
    /// nothing recalculates a cell count, a density or an area. Where CellChek has nothing
    /// for an eye, the report says so for that eye in plain words, and a dash ("—") stands
    /// wherever CellChek has no value.
    /// </remarks>
    public static class CellChekReport
    {
        /// <summary>What the report writes into its own footer — on every report.</summary>
        public const string FooterText =
            "Made by DradeZa from CellChek's saved results (CellChek 21.00 database and files). Values are CellChek's own; nothing is recalculated.";

        /// <summary>Printed where an eye has neither a picture nor analysis results.</summary>
        public const string NotAnalysedText = "Not analysed in CellChek";

        /// <summary>Printed where an analysed eye's tracing could not be read from disk.</summary>
        public const string TraceMissingText = "CellChek's tracing file is missing";

        /// <summary>Printed where an analysed <c>.dat</c> eye's cell-centre file could not be read.</summary>
        public const string CentresMissingText = "CellChek's cell-centre file is missing";

        /// <summary>Printed where an analysed eye has no readable histogram file.</summary>
        public const string HistogramMissingText = "CellChek's histogram file is missing";

        /// <summary>Printed where present histogram totals do not match this analysis.</summary>
        public const string HistogramMismatchText = "CellChek's histogram file does not match this analysis";

        /// <summary>Printed where an analysed eye's non-specular picture could not be read from disk.</summary>
        public const string CellPictureMissingText = "CellChek's cell picture file is missing";

        /// <summary>A pachymetry region CellChek measured without a readable reading.</summary>
        public const string PachyNoReadingText = "no reading";

        /// <summary>The one dash printed wherever CellChek has no value for a cell.</summary>
        public const string NoValueText = "\u2014";

        // The report page: 504 × 360 points (7 × 5 inch).

        internal const double PageWidth = 504.0;
        internal const double PageHeight = 360.0;

        private const string Title = "CellChek endothelial cell report";

        // Layout positions in points, measured from the top of the page.
        private const double Margin = 12.0;
        private const double PanelTop = 33.0;
        private const double PanelWidth = 184.0;
        private const double RightPanelX = 116.0;
        private const double LeftPanelX = 308.0;
        private const double PictureTop = 50.0;
        private const double PictureWidth = 114.0;
        private const double HistogramTop = 221.0;
        private const double HistogramHeight = 52.0;
        private const double NumbersTop = 277.0;
        private const double PanelBottom = 323.0;

        /// <summary>
        /// The report's colours: green for CellChek's tracing, orange for cell sides and
        /// blue for cell areas.
        /// </summary>
        private static readonly double[] Green = { 0.10, 0.95, 0.20 };   // traced cells
        private static readonly double[] SidesColor = { 1.0, 0.62, 0.16 };
        private static readonly double[] AreasColor = { 0.55, 0.80, 1.0 };
        private static readonly double[] Ink = { 0.08, 0.08, 0.08 };
        private static readonly double[] Muted = { 0.38, 0.38, 0.38 };
        private static readonly double[] BoxGrey = { 0.89, 0.89, 0.89 };   // results boxes
        private static readonly double[] Warning = { 0.72, 0.20, 0.05 };
        private static readonly double[] Badge = { 0.13, 0.22, 0.40 };

        // ------------------------------------------------------------- keys & names

        /// <summary>
        /// The queue key for an exam, built from the SAME identity the transfer key uses
        /// (<see cref="CellChekTransferItem.KeyOf"/>) with a different source segment.
        /// </summary>
        public static string KeyOf(CellChekExam exam)
        {
            if (exam == null) throw new ArgumentNullException(nameof(exam));

            // Reuse the transfer key verbatim, so a report and a transfer of one exam
            // can never drift onto different identities.
            var transfer = CellChekTransferItem.KeyOf(exam, new CellChekEyeResult { Eye = string.Empty });
            return "cellchek-report|" + transfer.Substring("cellchek|".Length).TrimEnd('|');
        }

        /// <summary>
        /// The DradeZa working name for the exam's report: named after the exam's
        /// StudyId when it is all digits, otherwise after the exam date, followed by the
        /// exam number.
        /// </summary>
        public static string WorkingNameOf(CellChekExam exam, string marker, string revisionSha256 = null)
        {
            if (exam == null) throw new ArgumentNullException(nameof(exam));

            var study = (exam.StudyId ?? string.Empty).Trim();
            var stem = study.Length > 0 && study.All(c => c >= '0' && c <= '9')
                ? study
                : exam.ExamDate.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);

            var name = "cellchek-report_" + stem + "_" + exam.Number.ToString(CultureInfo.InvariantCulture);
            if (revisionSha256 != null)
            {
                // A revision carries the first eight hex digits of the report's SHA-256,
                // so it never shares the original's working name.
                if (revisionSha256.Length < 8 || !revisionSha256.Substring(0, 8).All(Uri.IsHexDigit))
                    throw new ArgumentException("A revision needs the report's SHA-256 (hex).", nameof(revisionSha256));
                name += "-r" + revisionSha256.Substring(0, 8).ToLowerInvariant();
            }

            return name + (marker ?? string.Empty) + ".pdf";
        }

        /// <summary>
        /// Whether the exam has anything worth reporting — an analysed eye or pachymetry.
        /// An exam CellChek only photographed has nothing to put in a report of this
        /// kind (its results are CellChek's own; there are none yet).
        /// </summary>
        public static bool HasResults(CellChekExam exam)
        {
            if (exam == null || exam.Deleted || exam.Eyes == null) return false;

            return exam.IsPachyOnly
                ? exam.Eyes.Any(eye => eye != null && !string.IsNullOrWhiteSpace(eye.PachyFile))
                : exam.Eyes.Any(eye => eye != null && eye.HasCellImage && eye.IsAnalyzed);
        }

        /// <summary>
        /// The report fields of the exam's identity for the given device. Null for an
        /// exam with no results or no resolved identity yet.
        /// </summary>
        public static Dictionary<string, string> ExtractedDataFor(CellChekExam exam, string deviceName)
        {
            if (!HasResults(exam)) return null;
            CellChekParkReason ignored; return Identity(exam, out ignored)?.ToExtractedData(deviceName);
        }

        public static CellChekParkReason ParkReasonOf(CellChekExam exam)
        {
            CellChekParkReason reason; Identity(exam, out reason); return reason;
        }

        private static CellChekIdentity Identity(CellChekExam exam, out CellChekParkReason reason)
        {
            reason = CellChekParkReason.None;
            if (exam == null) return null;
            var identity = CellChekIdentity.Resolve(exam, new CellChekEyeResult { Eye = "OU", CellImageFile = "report" });
            reason = identity.ParkReason;
            return identity.IsResolved ? identity : null;
        }

        /// <summary>
        /// When the exam's results last changed — the newest analysis date, or the exam
        /// date when nothing is analysed yet.
        /// </summary>
        public static DateTime ResultsChangedAt(CellChekExam exam)
        {
            if (exam == null) throw new ArgumentNullException(nameof(exam));

            var changed = exam.ExamDate;
            foreach (var eye in exam.Eyes ?? new CellChekEyeResult[0])
            {
                if (eye != null && eye.AnalysisDate.HasValue && eye.AnalysisDate.Value > changed)
                    changed = eye.AnalysisDate.Value;
            }
            return changed;
        }

        // ----------------------------------------------------------------- building

        /// <summary>
        /// Draws the whole report: a patient column with one column of CellChek results
        /// for each eye.
        /// </summary>
        public static byte[] Build(CellChekReportInput input)
        {
            if (input == null) throw new ArgumentNullException(nameof(input));
            if (input.Exam == null) throw new ArgumentException("The report needs the exam.", nameof(input));

            var document = new PdfDocumentWriter();
            var canvas = new PdfCanvas();
            var exam = input.Exam;

            DrawHeader(canvas, exam);
            DrawPatientColumn(canvas, exam, input.RowFacts);
            DrawEyePanel(document, canvas, input, "OD", RightPanelX);
            DrawEyePanel(document, canvas, input, "OS", LeftPanelX);
            DrawFooter(canvas);

            document.AddPage(PageWidth, PageHeight, canvas);
            return document.Build(Title, exam.ExamDate);
        }

        public static bool TryBuild(CellChekReportInput input, out byte[] pdf, out string problem)
        {
            pdf = null;
            problem = null;
            try { pdf = Build(input); return true; }
            catch (Exception ex) { problem = "report not built: " + ex.GetType().Name; return false; }
        }

        private static void DrawHeader(PdfCanvas canvas, CellChekExam exam)
        {
            Color(canvas, Ink, true);
            canvas.Text("Endothelial Cell Analysis", PdfFont.Bold, Margin, Margin, Y(21), PdfAlign.Left);
            Color(canvas, Muted, true);
            canvas.Text("Garvilia CellChek specular microscope", PdfFont.Regular, 6.5, 170, Y(21), PdfAlign.Left);

            var mode = string.IsNullOrWhiteSpace(exam.Mode) ? string.Empty : " \u00b7 " + exam.Mode + " mode";
            canvas.Text("CellChek exam no. " + exam.Number.ToString(CultureInfo.InvariantCulture) + mode,
                PdfFont.Regular, 6.5, 492, Y(14), PdfAlign.Right);
            Color(canvas, new[] { 0.05, 0.45, 0.12 }, true);
            canvas.Text("Made by DradeZa from CellChek's saved results",
                PdfFont.Bold, 6.0, 492, Y(22.5), PdfAlign.Right);

            canvas.StrokeColor(0.55, 0.55, 0.55);
            canvas.LineWidth(0.6);
            canvas.Line(Margin, Y(27), PageWidth - Margin, Y(27));
        }

        /// <summary>
        /// The exam's patient column — reference, name, sex, dates, operator and doctor,
        /// with the eye key and the report's colours at its foot.
        /// </summary>
        private static void DrawPatientColumn(PdfCanvas canvas, CellChekExam exam, CellChekReportRowFacts facts)
        {
            var name = JoinName(exam.LastName, exam.FirstName);
            var rows = new List<KeyValuePair<string, string>>
            {
                Field("Patient ID", exam.CellChekPatientId),
                Field("Name", name),
                Field("Sex", exam.Gender),
                Field("DOB", exam.DateOfBirth.HasValue ? DateText(exam.DateOfBirth.Value) : null),
                Field("Age", facts != null && facts.Age.HasValue && facts.Age.Value > 0 ? facts.Age.Value.ToString(CultureInfo.InvariantCulture) : null),
                Field("Date", DateText(exam.ExamDate)),
                Field("Time", TimeText(exam.ExamDate)),
                Field("Operator", exam.Operator),
                Field("Doctor", exam.Doctor)
            };

            var top = 34.0;
            foreach (var row in rows)
            {
                Color(canvas, Muted, true);
                canvas.Text(row.Key, PdfFont.Regular, 5.5, Margin, Y(top + 5.5), PdfAlign.Left);
                Color(canvas, BoxGrey, true);
                canvas.FillRect(Margin, Y(top + 19), 96, 11.5);
                Color(canvas, Ink, true);
                FitText(canvas, row.Value ?? string.Empty, PdfFont.Bold, 7.0, 4.5, 14.5, Y(top + 16), 91, PdfAlign.Left);
                top += 22;
            }

            top += 4;
            Color(canvas, Muted, true);
            canvas.Text("OD = right eye (left)", PdfFont.Regular, 5.5, Margin, Y(top + 6), PdfAlign.Left);
            canvas.Text("OS = left eye (right)", PdfFont.Regular, 5.5, Margin, Y(top + 13), PdfAlign.Left);
            LegendSwatch(canvas, Green, "CellChek's tracing", top + 17);
            LegendSwatch(canvas, SidesColor, "Cell sides, % of cells", top + 25);
            LegendSwatch(canvas, AreasColor, "Cell areas, % of cells", top + 33);
            Color(canvas, Muted, true);
            canvas.Text("Bars: CellChek's own counts.", PdfFont.Regular, 5.0, Margin, Y(top + 48), PdfAlign.Left);
            canvas.Text("Dashed line = 50%.", PdfFont.Regular, 5.0, Margin, Y(top + 54.5), PdfAlign.Left);
        }

        private static void LegendSwatch(PdfCanvas canvas, double[] color, string text, double top)
        {
            canvas.FillColor(0, 0, 0);
            canvas.FillRect(Margin, Y(top + 6), 9, 6);
            Color(canvas, color, true);
            canvas.FillRect(Margin + 1.5, Y(top + 4.5), 6, 3);
            Color(canvas, Muted, true);
            canvas.Text(text, PdfFont.Regular, 5.5, Margin + 12, Y(top + 5.5), PdfAlign.Left);
        }

        private static void DrawFooter(PdfCanvas canvas)
        {
            canvas.StrokeColor(0.55, 0.55, 0.55);
            canvas.LineWidth(0.6);
            canvas.Line(Margin, Y(331), PageWidth - Margin, Y(331));
            Color(canvas, Ink, true);
            FitText(canvas, FooterText, PdfFont.Regular, 6.4, 4.5, PageWidth / 2, Y(340.5), PageWidth - 2 * Margin, PdfAlign.Center);
            Color(canvas, Muted, true);
            FitText(canvas, "Layout modelled on CellChek's printout. Right eye (OD) on the left, left eye (OS) on the right.",
                PdfFont.Regular, 5.0, 4.0, PageWidth / 2, Y(348.5), PageWidth - 2 * Margin, PdfAlign.Center);
        }

        private static void DrawEyePanel(PdfDocumentWriter pdf, PdfCanvas canvas, CellChekReportInput input,
            string eye, double x)
        {
            var exam = input.Exam;
            var result = (exam.Eyes ?? new CellChekEyeResult[0]).FirstOrDefault(e => e != null && string.Equals(e.Eye, eye, StringComparison.OrdinalIgnoreCase));
            var files = input.FilesFor(eye) ?? new CellChekReportEyeInput();

            DrawBadgeRow(canvas, eye, result, x);
            var readings = input.RowFacts?.PachyFor(eye) ?? new CellChekPachyReading[0];

            if (result == null)
            {
                DrawEmptyPanel(canvas, x, "No " + EyeWords(eye) + " result in this CellChek exam.");
                return;
            }

            if (exam.IsPachyOnly || !result.HasCellImage)
            {
                DrawPachyPanel(canvas, x, result, readings);
                return;
            }

            var notes = new List<string>();
            var pictureHeight = PictureWidth * 446.0 / 304.0; // the picture's 304 × 446 proportions
            DrawCellPicture(pdf, canvas, files, result, x, pictureHeight, notes);
            DrawSideColumn(pdf, canvas, files, result, x, notes);
            DrawHistogram(canvas, files, result, x);
            DrawNumbers(canvas, result, x);
        }

        /// <summary>OD/OS badge, with a five-dot position map when the eye has a cell picture.</summary>
        private static void DrawBadgeRow(PdfCanvas canvas, string eye, CellChekEyeResult result, double x)
        {
            canvas.FillColor(Badge[0], Badge[1], Badge[2]);
            canvas.RoundRect(x, Y(46), 23, 12, 2, fill: true, stroke: false);
            canvas.FillColor(1, 1, 1);
            canvas.Text(eye, PdfFont.Bold, 8.5, x + 11.5, Y(43), PdfAlign.Center);
            Color(canvas, Ink, true);
            canvas.Text(eye == "OD" ? "Right eye" : "Left eye", PdfFont.Bold, 7.5, x + 27, Y(43), PdfAlign.Left);

            if (result == null || !result.HasCellImage) return;

            // The position map: five dots, the recorded position lit green.
            var mapCentreX = x + PanelWidth - 7;
            var mapCentreY = Y(39.5);
            const double radius = 6;
            canvas.StrokeColor(0.45, 0.45, 0.45);
            canvas.LineWidth(0.5);
            canvas.Circle(mapCentreX, mapCentreY, radius, false, true);

            var lit = PositionSpot(result.Position, eye);
            var spots = new[]
            {
                new KeyValuePair<string, double[]>("C", new[] { 0.0, 0.0 }),
                new KeyValuePair<string, double[]>("T", new[] { 0.0, 3.7 }),
                new KeyValuePair<string, double[]>("B", new[] { 0.0, -3.7 }),
                new KeyValuePair<string, double[]>("L", new[] { -3.2, 1.85 }),
                new KeyValuePair<string, double[]>("R", new[] { 3.2, 1.85 })
            };
            foreach (var spot in spots)
            {
                var isLit = spot.Key == lit;
                if (isLit) Color(canvas, new[] { 0.05, 0.60, 0.15 }, true);
                else canvas.FillColor(0.75, 0.75, 0.75);
                canvas.Circle(mapCentreX + spot.Value[0], mapCentreY + spot.Value[1], isLit ? 1.5 : 1.0, true, false);
            }

            Color(canvas, Muted, true);
            FitText(canvas, result.Position ?? string.Empty, PdfFont.Regular, 6.0, 4.5, mapCentreX - radius - 3, Y(41.7), 70, PdfAlign.Right);
        }

        private static void DrawEmptyPanel(PdfCanvas canvas, double x, string message)
        {
            canvas.FillColor(0.95, 0.95, 0.95);
            canvas.FillRect(x, Y(PanelBottom), PanelWidth, PanelBottom - PictureTop);
            Color(canvas, Muted, true);
            DrawWrapped(canvas, message, PdfFont.Regular, 7.0, x + PanelWidth / 2, 182.5, 164, 9, PdfAlign.Center);
        }

        private static void DrawPachyPanel(PdfCanvas canvas, double x, CellChekEyeResult result, IReadOnlyList<CellChekPachyReading> readings)
        {
            canvas.FillColor(0.95, 0.95, 0.95);
            canvas.FillRect(x, Y(PanelBottom), PanelWidth, PanelBottom - PictureTop);
            Color(canvas, Ink, true);
            canvas.Text("Pachymetry only (no cell picture)", PdfFont.Bold, 8.0, x + 8, Y(64), PdfAlign.Left);

            var rows = 74.0;
            var enriched = new List<CellChekPachyReading>(readings);
            if (result.PachyMicrons.HasValue && result.PachyMicrons.Value > 0 && enriched.Count == 0)
                enriched.Add(null);

            if (enriched.Count == 0)
            {
                Color(canvas, Muted, true);
                DrawWrapped(canvas, "CellChek's regional pachymetry values were not found for this eye.",
                    PdfFont.Regular, 6.5, x + 8, rows + 8, 168, 8, PdfAlign.Left);
                return;
            }

            foreach (var reading in enriched)
            {
                Color(canvas, BoxGrey, true);
                canvas.FillRect(x + 8, Y(rows + 20), 168, 18);
                Color(canvas, Ink, true);
                var region = reading == null ? "PACH" : reading.Region;
                var value = reading == null ? PachyText(result.PachyMicrons) : reading.AverageMicrons.ToString(CultureInfo.InvariantCulture);
                canvas.Text(region, PdfFont.Bold, 7.0, x + 13, Y(rows + 13.5), PdfAlign.Left);
                canvas.Text(value, PdfFont.Bold, 10.0, x + 110, Y(rows + 14), PdfAlign.Right);
                Color(canvas, Muted, true);
                canvas.Text("µm", PdfFont.Regular, 6.0, x + 113, Y(rows + 13.5), PdfAlign.Left);
                if (reading != null)
                    canvas.Text(reading.Readings.ToString(CultureInfo.InvariantCulture) + (reading.Readings == 1 ? " reading" : " readings"), PdfFont.Regular, 5.5, x + PanelWidth - 13, Y(rows + 13.5), PdfAlign.Right);
                rows += 22;
            }
        }

        // ---------------------------------------------------------------- the picture

        /// <summary>
        /// CellChek's cell picture with its tracing drawn over it, or a dark placeholder
        /// naming the missing or unreadable picture file. An eye that was not analysed,
        /// or whose tracing cannot be drawn, leaves a note for the side column.
        /// </summary>
        private static void DrawCellPicture(PdfDocumentWriter pdf, PdfCanvas canvas, CellChekReportEyeInput files,
            CellChekEyeResult result, double x, double height, List<string> notes)
        {
            const double pictureTop = PictureTop;
            var bottom = Y(pictureTop + height);

            string problem;
            var cell = files.CellPictureJpeg == null ? null : pdf.AddJpeg(files.CellPictureJpeg, out problem);
            var pixelsWide = cell?.Width ?? 304;
            var pixelsHigh = cell?.Height ?? 446;
            if (cell != null)
                canvas.DrawImage(cell, x, bottom, PictureWidth, height);
            else
            {
                canvas.FillColor(0.20, 0.20, 0.20);
                canvas.FillRect(x, bottom, PictureWidth, height);
                canvas.FillColor(0.85, 0.85, 0.85);
                var missing = files.CellPictureJpeg == null ? CellPictureMissingText : "CellChek's cell picture file could not be read";
                DrawWrapped(canvas, missing, PdfFont.Regular, 6.5, x + PictureWidth / 2, pictureTop + height / 2 - 4, PictureWidth - 14, 8, PdfAlign.Center);
            }

            if (result.IsAnalyzed && cell == null)
                notes.Add("Tracing not drawn: no cell picture to draw it on.");
            else if (result.IsAnalyzed) DrawOverlay(pdf, canvas, files, result, x, bottom, height, pixelsWide, pixelsHigh, notes);
            else notes.Add("Not analysed in CellChek: no tracing, histogram or results.");

            canvas.StrokeColor(0.5, 0.5, 0.5);
            canvas.LineWidth(0.4);
            canvas.StrokeRect(x, bottom, PictureWidth, height);
        }

        private static void DrawOverlay(PdfDocumentWriter pdf, PdfCanvas canvas, CellChekReportEyeInput files,
            CellChekEyeResult result, double x, double bottom, double height, int pixelsWide, int pixelsHigh, List<string> notes)
        {
            // CellChek's .dat points file, when the analysis has one: a green dot at each
            // saved point, within the analysis frame when that file is present too.
            if (IsPointsMethod(result))
            {
                if (string.IsNullOrWhiteSpace(files.CenterPointsText))
                {
                    notes.Add("CellChek's cell-centre file is missing.");
                    return;
                }
                string pointsProblem;
                var traceCenters = CellChekCenterPoints.Parse(files.CenterPointsText, out pointsProblem);
                if (traceCenters == null)
                {
                    notes.Add("CellChek's cell-centre file could not be read (" + pointsProblem + ").");
                    return;
                }
                var tracePx = PictureWidth / pixelsWide;
                var tracePy = height / pixelsHigh;
                canvas.Save();
                canvas.ClipRect(x, bottom, PictureWidth, height);

                // The analysis frame, outlined under the points.
                CellChekAnalysisFrame frame = null;
                if (!string.IsNullOrWhiteSpace(files.AnalysisFrameText))
                {
                    string frameProblem;
                    frame = CellChekAnalysisFrame.Parse(files.AnalysisFrameText, out frameProblem);
                }
                if (frame != null)
                {
                    Color(canvas, Green, false);
                    canvas.LineWidth(0.6);
                    canvas.StrokeRect(x + frame.Left * tracePx, bottom + height - frame.Bottom * tracePy,
                        frame.Width * tracePx, frame.Height * tracePy);
                }

                // One dot per point inside the picture; points outside it are skipped.
                Color(canvas, Green, true);
                foreach (var point in traceCenters.AllPoints)
                {
                    if (point.X < 0 || point.Y < 0 || point.X > pixelsWide || point.Y > pixelsHigh) continue;
                    canvas.Circle(x + (point.X + 0.5) * tracePx, bottom + height - (point.Y + 0.5) * tracePy, 1.15, true, false);
                }
                canvas.Restore();
                return;
            }

            if (files.TraceBmp == null)
            {
                notes.Add("CellChek's tracing file is missing.");
                return;
            }
            string problem;
            var trace = CellChekTraceDrawing.FromBmp(files.TraceBmp, out problem);
            if (trace == null)
            {
                notes.Add("CellChek's tracing file could not be read (" + problem + ").");
                return;
            }

            var ink = pdf.AddImageMask(trace.LinesArray, trace.Width, trace.Height);
            Color(canvas, Green, true);
            canvas.DrawImage(ink, x, bottom, PictureWidth, height);
        }

        // ----------------------------------------------------- eye picture & measures

        /// <summary>
        /// The patient's eye picture beside the cell picture, with CellChek's measurement
        /// block beneath it: Photo Mode, Magnification, Cell Size, Analysis Method and
        /// Analysis Date, followed by the eye's notes.
        /// </summary>
        private static void DrawSideColumn(PdfDocumentWriter pdf, PdfCanvas canvas, CellChekReportEyeInput files,
            CellChekEyeResult result, double x, List<string> notes)
        {
            var sideX = x + PictureWidth + 5;
            const double sideWidth = 65.0;

            // The eye picture keeps its own proportions (4:3 when there is none),
            // top-aligned to the cell picture.
            string problem;
            var eye = files.EyePictureJpeg == null ? null : pdf.AddJpeg(files.EyePictureJpeg, out problem);
            var eyeHeight = sideWidth * (eye != null ? eye.Height / (double)eye.Width : 480.0 / 640.0);
            if (eye != null)
                canvas.DrawImage(eye, sideX, Y(PictureTop + eyeHeight), sideWidth, eyeHeight);
            else
            {
                canvas.FillColor(0.93, 0.93, 0.93);
                canvas.FillRect(sideX, Y(PictureTop + eyeHeight), sideWidth, eyeHeight);
                Color(canvas, Muted, true);
                canvas.Text(files.EyePictureJpeg == null ? "no eye picture" : "eye picture unreadable",
                    PdfFont.Regular, 5.5, sideX + sideWidth / 2, Y(PictureTop + eyeHeight / 2 + 2), PdfAlign.Center);
            }

            var measures = new[]
            {
                Field("Photo Mode", result.PhotoMode),
                Field("Magnification", result.Magnification.HasValue && result.Magnification.Value > 0 ? result.Magnification.Value.ToString(CultureInfo.InvariantCulture) : null),
                Field("Cell Size", result.SizeClass),
                Field("Analysis Method", result.AnalysisMethod),
                Field("Analysis Date", result.AnalysisDate.HasValue ? DateText(result.AnalysisDate.Value) + " " + TimeText(result.AnalysisDate.Value) : null)
            };

            var top = PictureTop + eyeHeight + 5;
            foreach (var measure in measures)
            {
                Color(canvas, Muted, true);
                canvas.Text(measure.Key, PdfFont.Regular, 5.0, sideX, Y(top + 5), PdfAlign.Left);
                Color(canvas, Ink, true);
                FitText(canvas, string.IsNullOrWhiteSpace(measure.Value) ? "\u2014" : measure.Value,
                    PdfFont.Bold, 6.5, 4.5, sideX, Y(top + 12), sideWidth, PdfAlign.Left);
                top += 13.5;
            }

            top += 2;
            Color(canvas, Warning, true);
            var wrapBottom = 216.25;
            foreach (var note in notes)
                top = DrawWrapped(canvas, note, PdfFont.Regular, 5.5, sideX, top + 5, sideWidth, 6.6, PdfAlign.Left, wrapBottom) + 2;
        }

        /// <summary>
        /// CellChek's cell histogram on a dark panel: ten bins, each with an area bar
        /// rising from the plot's base and a sides bar hanging from its top, every bar
        /// CellChek's own count over its own total. Sides are labelled 4-12 above the
        /// plot and areas 200-1000 µm² beneath it, with a dashed 50% line. An eye that
        /// was not analysed, whose histogram file is missing, unreadable or does not match
        /// the analysis, or in which CellChek counted no cells, gets a placeholder instead.
        /// </summary>
        private static void DrawHistogram(PdfCanvas canvas, CellChekReportEyeInput files,
            CellChekEyeResult result, double x)
        {
            const double plotTop = HistogramTop;
            const double plotHeight = HistogramHeight;

            canvas.FillColor(0, 0, 0);
            canvas.FillRect(x, Y(plotTop + plotHeight), PanelWidth, plotHeight);

            var plotLeft = x + 30 + 2;
            var plotWidth = 148.0;
            var plotBottom = plotTop + 9;
            var plotDepth = plotHeight - 18;
            var binWidth = plotWidth / 10;

            // The two series' titles, each in its series' colour.
            Color(canvas, SidesColor, true);
            canvas.Text("Cell Sides", PdfFont.Bold, 5.0, x + 3, Y(plotTop + 7), PdfAlign.Left);
            Color(canvas, AreasColor, true);
            canvas.Text("Cell Areas", PdfFont.Bold, 5.0, x + 3, Y(plotTop + plotHeight - 8), PdfAlign.Left);
            canvas.Text("(µm²)", PdfFont.Regular, 4.5, x + 3, Y(plotTop + plotHeight - 2.5), PdfAlign.Left);

            for (var bin = 1; bin < 10; bin += 2) // odd bins only carry axis labels
            {
                var mid = plotLeft + (bin + 0.5) * binWidth;
                Color(canvas, SidesColor, true);
                canvas.Text((bin + 3).ToString(CultureInfo.InvariantCulture), PdfFont.Regular, 4.5, mid, Y(plotTop + 6.5), PdfAlign.Center);
                Color(canvas, AreasColor, true);
                canvas.Text(((bin + 1) * 100).ToString(CultureInfo.InvariantCulture), PdfFont.Regular, 4.5, mid, Y(plotTop + plotHeight - 2.5), PdfAlign.Center);
            }

            // The plot's own frame on the dark panel.
            canvas.StrokeColor(0.35, 0.35, 0.35);
            canvas.LineWidth(0.4);
            canvas.StrokeRect(plotLeft, Y(plotBottom + plotDepth), plotWidth, plotDepth);

            string placeholder = null;
            CellChekHistogram histogram = null;
            if (!result.IsAnalyzed)
            {
                placeholder = NotAnalysedText;
            }
            else if (string.IsNullOrWhiteSpace(files.HistogramText))
            {
                placeholder = HistogramMissingText;
            }
            else
            {
                string histogramProblem;
                histogram = CellChekHistogram.Parse(files.HistogramText, out histogramProblem);
                if (histogram == null)
                {
                    placeholder = "CellChek's histogram file could not be read";
                }
                else if (histogram.AreaTotal == 0 && histogram.SideTotal == 0 &&
                         result.CellCount.GetValueOrDefault() == 0)
                {
                    placeholder = "CellChek counted no cells";
                }
                else if (!CellChekMeasurements.HistogramMatchesAnalysis(files.HistogramText, result.CellCount))
                {
                    placeholder = HistogramMismatchText;
                    histogram = null;
                }
            }

            if (placeholder == null)
            {
                canvas.FillColor(0.70, 0.70, 0.70);
                canvas.Text("50%", PdfFont.Regular, 4.5, plotLeft - 2, Y(plotBottom + plotDepth / 2 + 1.6), PdfAlign.Right);
                canvas.StrokeColor(0.6, 0.6, 0.6);
                canvas.Dash(1.5, 1.5);
                canvas.Line(plotLeft, Y(plotBottom + plotDepth / 2), plotLeft + plotWidth, Y(plotBottom + plotDepth / 2));
                canvas.Dash(0, 0);
            }

            if (histogram != null && placeholder == null)
            {
                var areaTotal = histogram.AreaTotal;
                var sideTotal = histogram.SideTotal;
                for (var bin = 0; bin < 10; bin++)
                {
                    var barCentre = plotLeft + (bin + 0.5) * binWidth;
                    if (areaTotal > 0 && histogram.AreaCounts[bin] > 0)
                    {
                        var height = plotDepth * histogram.AreaCounts[bin] / areaTotal;
                        Color(canvas, AreasColor, true);
                        canvas.FillRect(barCentre - binWidth * 0.36, Y(plotBottom + plotDepth), binWidth * 0.72, height);
                    }
                    if (sideTotal > 0 && histogram.SideCounts[bin] > 0)
                    {
                        var height = plotDepth * histogram.SideCounts[bin] / sideTotal;
                        Color(canvas, SidesColor, true);
                        canvas.FillRect(barCentre - binWidth * 0.22, Y(plotBottom + height), binWidth * 0.44, height);
                    }
                }
            }

            if (placeholder != null)
            {
                canvas.FillColor(0.92, 0.92, 0.92);
                canvas.Text(placeholder, PdfFont.Bold, 6.5, plotLeft + plotWidth / 2, Y(plotBottom + plotDepth / 2 - 3), PdfAlign.Center);
            }
        }

        /// <summary>
        /// CellChek's results boxes beneath each histogram: CD, CV, HEX, NUM and PACH,
        /// then AVE, MAX, MIN and SD. Only pachymetry is shown for an eye that was not
        /// analysed.
        /// </summary>
        private static void DrawNumbers(PdfCanvas canvas, CellChekEyeResult result, double x)
        {
            bool analysed = result.IsAnalyzed;
            var first = new[]
            {
                Number("CD", "/mm²", analysed ? Value(result.CellDensity) : "\u2014"),
                Number("CV", "%", analysed ? Value(result.CoefficientOfVariation) : "\u2014"),
                Number("HEX", "%", analysed ? Value(result.Hexagonality) : "\u2014"),
                Number("NUM", "cells", analysed ? Value(result.CellCount) : "\u2014"),
                Number("PACH", "µm", PachyText(result.PachyMicrons))
            };
            var second = new[]
            {
                Number("AVE", "µm²", analysed ? Value(result.AverageCellArea) : "\u2014"),
                Number("MAX", "µm²", analysed ? Value(result.MaxCellArea) : "\u2014"),
                Number("MIN", "µm²", analysed ? Value(result.MinCellArea) : "\u2014"),
                Number("SD", "µm²", analysed ? Value(result.CellAreaStandardDeviation) : "\u2014")
            };
            DrawNumberRow(canvas, first, x, NumbersTop, 24, 6.0, 4.8, 11.5);
            DrawNumberRow(canvas, second, x, NumbersTop + 26.5, 19.5, 5.4, 4.5, 8.5);
        }

        private static void DrawNumberRow(PdfCanvas canvas, string[][] cells, double x, double top, double height,
            double labelSize, double unitSize, double valueSize)
        {
            var width = PanelWidth;
            var gap = 2.0;
            var boxWidth = (width - gap * (cells.Length - 1)) / cells.Length;

            for (var i = 0; i < cells.Length; i++)
            {
                var boxLeft = x + i * (boxWidth + gap);
                Color(canvas, BoxGrey, true);
                canvas.FillRect(boxLeft, Y(top + height), boxWidth, height);
                Color(canvas, Ink, true);
                canvas.Text(cells[i][0], PdfFont.Bold, labelSize, boxLeft + 2.5, Y(top + labelSize + 1.2), PdfAlign.Left);
                Color(canvas, Muted, true);
                canvas.Text(cells[i][1], PdfFont.Regular, unitSize, boxLeft + 3.5 + PdfFontMetrics.Width(cells[i][0], PdfFont.Bold, labelSize),
                    Y(top + labelSize + 1.2), PdfAlign.Left);
                Color(canvas, Ink, true);
                FitText(canvas, cells[i][2], PdfFont.Bold, valueSize, 5.0, boxLeft + boxWidth / 2, Y(top + height - 3), boxWidth - 4, PdfAlign.Center);
            }
        }

        // ------------------------------------------------------------- deciding what to draw

        /// <summary>
        /// True when the eye's tracing is CellChek's <c>.dat</c> points file. The saved
        /// overlay file decides: a <c>.dat</c> file means points, a <c>.bmp</c> file a
        /// tracing picture. Without either, Center and Flex Center analyses use points
        /// and any other method a tracing picture.
        /// </summary>
        private static bool IsPointsMethod(CellChekEyeResult result)
        {
            var overlay = result.OverlayFile ?? string.Empty;
            if (overlay.EndsWith(".dat", StringComparison.OrdinalIgnoreCase)) return true;
            if (overlay.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase)) return false;

            var method = (result.AnalysisMethod ?? string.Empty).Trim();
            return method.Equals("Center", StringComparison.OrdinalIgnoreCase)
                || method.Equals("Flex Center", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The spot the position map lights for CellChek's recorded position; nasal and
        /// temporal fall on opposite sides for the two eyes.
        /// </summary>
        private static string PositionSpot(string position, string eye)
        {
            switch ((position ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "CENTER":
                case "CENTRE": return "C";
                case "SUPERIOR": return "T";
                case "INFERIOR": return "B";
                case "NASAL": return eye == "OD" ? "R" : "L";
                case "TEMPORAL": return eye == "OD" ? "L" : "R";
                default: return null;
            }
        }
        internal static string PachyText(int? microns)
        {
            // 0 means "no reading" here (CellChek stores it as such); 999 is its own.
            if (!microns.HasValue || microns.Value <= 0) return NoValueText;
            if (microns.Value == 999) return PachyNoReadingText;
            return microns.Value.ToString(CultureInfo.InvariantCulture);
        }

        private static string Value(int? value)
        {
            return value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : NoValueText;
        }

        private static string[] Number(string label, string unit, string value)
        {
            return new[] { label, unit, value };
        }

        private static KeyValuePair<string, string> Field(string label, string value)
        {
            return new KeyValuePair<string, string>(label, string.IsNullOrWhiteSpace(value) ? null : value.Trim());
        }

        private static string JoinName(string last, string first)
        {
            last = (last ?? string.Empty).Trim();
            first = (first ?? string.Empty).Trim();
            if (last.Length > 0 && first.Length > 0) return last + ", " + first;
            return last.Length > 0 ? last : first;
        }

        private static string EyeWords(string eye)
        {
            return eye == "OD" ? "right-eye (OD)" : "left-eye (OS)";
        }

        internal static string DateText(DateTime value)
        {
            return value.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
        }

        internal static string TimeText(DateTime value)
        {
            return value.ToString("h:mm tt", CultureInfo.InvariantCulture);
        }

        private static double Y(double top) => PageHeight - top;

        private static void Color(PdfCanvas canvas, double[] rgb, bool fill)
        {
            if (fill) canvas.FillColor(rgb[0], rgb[1], rgb[2]);
            else canvas.StrokeColor(rgb[0], rgb[1], rgb[2]);
        }

        /// <summary>Draws text fitted to a width, shrinking and then truncating rather than overflowing.</summary>
        private static void FitText(PdfCanvas canvas, string text, PdfFont font, double size, double minSize,
            double x, double baselineY, double maxWidth, PdfAlign align)
        {
            if (string.IsNullOrEmpty(text)) return;
            var fontSize = size;
            while (fontSize > minSize && PdfFontMetrics.Width(text, font, fontSize) > maxWidth)
                fontSize = Math.Max(minSize, fontSize - 0.25);

            var value = text;
            if (PdfFontMetrics.Width(value, font, fontSize) > maxWidth)
            {
                while (value.Length > 1 && PdfFontMetrics.Width(value + "…", font, fontSize) > maxWidth)
                    value = value.Substring(0, value.Length - 1);
                value = value.TrimEnd() + "…";
            }
            canvas.Text(value, font, fontSize, x, baselineY, align);
        }

        /// <summary>Word-wrapping text block; returns the baseline (top-coordinate) of its last line.</summary>
        private static double DrawWrapped(PdfCanvas canvas, string text, PdfFont font, double size, double x,
            double firstBaselineTop, double maxWidth, double lineHeight, PdfAlign align, double lastBaselineTop = double.MaxValue)
        {
            var lines = new List<string>();
            var clean = text ?? string.Empty;
            var current = string.Empty;
            foreach (var word in clean.Split(' '))
            {
                var candidate = current.Length == 0 ? word : current + " " + word;
                if (current.Length > 0 && PdfFontMetrics.Width(candidate, font, size) > maxWidth)
                {
                    lines.Add(current);
                    current = word;
                }
                else current = candidate;
            }
            if (current.Length > 0) lines.Add(current);

            var baselineTop = firstBaselineTop;
            for (var i = 0; i < lines.Count; i++)
            {
                var top = firstBaselineTop + i * lineHeight;
                if (top > lastBaselineTop) break;
                baselineTop = top;
                FitText(canvas, lines[i], font, size, size * 0.7, x, Y(baselineTop), maxWidth, align);
            }
            return baselineTop;
        }
    }
}
