/*
 * Renders a page that sets two progression studies side by side and returns it as PDF bytes.
 * Render creates the document and page, and Draw adds the header line, footer and patient block,
 * then moves the origin below the header before the column layout runs. Each column shows an
 * information block and then either a cluster-trend map of shaded lobes with slope values and
 * trend icons, or a polar chart of rings, spokes, labels and coloured fibre lines. All drawing
 * goes through one graphics object whose transform is moved and flipped step by step, so the order
 * of the Translate and Scale calls decides where each later piece lands.
 */
using System;
using System.Globalization;
using LORVIDEX.Core.EyeSuite.Analysis;

namespace LORVIDEX.Core.EyeSuite.Report
{
    /// <summary>
    /// Builds the cluster-trend and polar-trend page. The left column holds one eye's study and the
    /// right column the other; which eye goes left depends on the options' left-eye code.
    /// </summary>
    internal static class EyeSuiteClusterPolarTrendPage
    {
        /// <summary>
        /// Colours are packed 0xRRGGBB integers handed to SetColor; Blue outlines lobes, rings,
        /// spokes and labels, while White and LightGray fill the polar discs.
        /// </summary>
        private const int Blue = 0x2826F0;
        private const int Black = 0x000000;
        private const int White = 0xFFFFFF;
        private const int LightGray = 0xB6B6B6;   // 182,182,182

        /// <summary>Renders the page as a PDF document.</summary>
        internal static byte[] Render(EsProgressionSide os, EsProgressionSide od,
            EyeSuitePrintoutPatient patient, EyeSuitePrintoutOptions options, string notice)
        {
            EsPageFormat format = EsPageFormat.Create(options, true);
            EsPdfDocument document = new EsPdfDocument();
            // A single page sized from the format; every drawing step writes into it before Build
            // turns it into bytes.
            EsPdfGraphics page = new EsPdfGraphics(document, format.PageWidth, format.PageHeight);
            Draw(page, format, os, od, patient, options, notice);
            // Build only receives the finished page, so any exception thrown while drawing, such
            // as the unsupported cluster cases, means no PDF is produced at all.
            return document.Build(page, options.CreationDate,
                "DradeZa EyeSuite printout replica");
        }

        internal static void Draw(EsPdfGraphics g, EsPageFormat pf, EsProgressionSide os, EsProgressionSide od,
            EyeSuitePrintoutPatient patient, EyeSuitePrintoutOptions options, string notice)
        {
            // The same header Y feeds both the header line and the content offset, which keeps the
            // columns a fixed distance below the line.
            double headerY = EsPageFrame.HeaderLineY();
            EsPageFrame.HeaderLine(g, pf, headerY);
            EsPageFrame.Footer(g, pf, options, string.Empty, notice);
            EyeSuiteBothEyesPage.PatientBlock(g, pf, patient);

            // Content begins 6.5 mm below the header line, converted to points before it is used
            // as a translation.
            double contentTop = headerY + EsPageFormat.MmToPoints(6.5f);
            // The column layout leaves the origin moved to the right column, plus small shifts
            // from the cluster drawing, so the push and pop pair restores the transform for
            // anything drawn after this method.
            g.PushTransform();
            g.Translate(pf.IX, pf.IY);
            g.Translate(0, contentTop);
            DrawResultContent(g, pf.Wi, os, od, options);
            g.PopTransform();
        }

        private static void DrawResultContent(EsPdfGraphics g, int wi, EsProgressionSide os, EsProgressionSide od,
            EyeSuitePrintoutOptions options)
        {
            // With left-eye code 1 the OS study goes in the left column; any other code puts OD on
            // the left.
            bool oddFellow = options.LeftEyeCode == 1;
            EsProgressionSide left = oddFellow ? os : od;
            EsProgressionSide right = oddFellow ? od : os;
            // Each graphic gets half the content width less 20, e.g. a width of 500 gives 230,
            // which leaves a gap between the columns.
            int graphicSize = wi / 2 - 20;

            // A null side draws nothing, but the translations still run, so the other column keeps
            // its place.
            if (left != null) { ExamInformation(g, left); }
            g.Translate(wi / 2, 0);
            if (right != null) { ExamInformation(g, right); }
            // Returns to the left edge by the same integer half width and moves 40 down, so the
            // graphics row sits below both information blocks.
            g.Translate(-(wi / 2), 40);
            // A cluster drawing hands the origin back one unit lower than it received it, and the
            // right-hand graphic inherits that shift.
            if (left != null) { Graphic(g, left, graphicSize, options); }
            g.Translate(wi / 2, 0);
            if (right != null) { Graphic(g, right, graphicSize, options); }
        }

        /// <summary>
        /// The exam-information block above the graph: the side's info line in bold 10, and the
        /// representation's name in plain 9 below it.
        /// </summary>
        private static void ExamInformation(EsPdfGraphics g, EsProgressionSide side)
        {
            JavaFont bold10 = JavaFont.Bold(10);
            g.Font = bold10;
            int lineSpace = bold10.Height;
            // Strings are drawn at their baseline, so the first line sits one bold line height
            // below the top and the representation name one more bold line height below that.
            g.DrawString(side.InfoLine(), 0, lineSpace);
            g.Font = JavaFont.Plain(9);
            g.DrawString(Name(side.Representation), 0, lineSpace + lineSpace);
        }

        private static string Name(int representation)
        {
            // Representation 56 is the corrected cluster trend and 54 the polar trend; any other
            // value falls back to the plain cluster-trend label.
            switch (representation)
            {
                case 56: return "Corrected cluster trend";
                case 54: return "Polar trend";
                default: return "Cluster trend";
            }
        }

        private static void Graphic(EsPdfGraphics g, EsProgressionSide side, int size, EyeSuitePrintoutOptions options)
        {
            // Only representation 54 draws the polar chart; every other value, including 56, takes
            // the cluster path, which then tells corrected from plain by that same code.
            switch (side.Representation)
            {
                case 54:
                    Polar(g, side, size);
                    break;
                default:
                    Cluster(g, side, size, options);
                    break;
            }
        }

        // ---------------------------------------------------------------------------------------
        // Cluster trend
        // ---------------------------------------------------------------------------------------
        private static Geometry ClusterGeometry(EyeSuiteIndices first, int size)
        {
            // The inner radius comes from the third column of row 4 of SorZoom. When that is 0,
            // the first positive value in that column of any row is used, and if there is none it
            // stays 0, giving an outer radius of 5. Row 4 must exist and have at least three
            // entries.
            int radiusInner = first.SorZoom[4][2];
            if (radiusInner == 0)
            {
                for (int g = 0; g < first.SorZoom.Length; g++)
                {
                    if (first.SorZoom[g][2] > 0) { radiusInner = first.SorZoom[g][2]; break; }
                }
            }
            // Example: an inner radius of 300 gives an outer radius of 305, an area width of 610,
            // F = size / 612 and both axes at 306, so the area plus one unit of border on each
            // side fills size.
            int radiusOuter = radiusInner + 5;
            int areaWidth = radiusOuter * 2;
            return new Geometry
            {
                F = (float)size / (areaWidth + 2),
                AxisX = areaWidth / 2 + 1,
                AxisY = areaWidth / 2 + 1,
                RadiusOuter = radiusOuter,
                AreaWidth = areaWidth,
                AreaBorder = 1
            };
        }

        private static void Cluster(EsPdfGraphics g, EsProgressionSide side, int size, EyeSuitePrintoutOptions options)
        {
            // This check runs before any drawing for this side, but the other column may already
            // be drawn; the exception leaves Render without a document.
            if (options.RepresentationMode == EyeSuiteRepresentationMode.PeriData)
            {
                throw new NotSupportedException(
                    "PeriData mode's cluster-trend significance icons are not replicated.");
            }

            // Slopes and icon levels come from the side's source exams; the flag asks for the
            // corrected trend when the representation is 56.
            EyeSuiteClusterTrend trend = EyeSuiteClusterTrend.Compute(side.Sources, side.Representation == 56);
            Geometry geo = ClusterGeometry(side.First, size);
            int eye = side.EyeCode;
            // Because AxisX is RadiusOuter + 1, this equals F times the area width, the full
            // scaled extent of the map, and it serves as the mirror distance.
            int yOffset = geo.X(geo.RadiusOuter - geo.AreaBorder);
            // Eye code 0 draws the top half as is, then maps y to yOffset − y and draws it again
            // as the bottom half; other eyes first map x to yOffset − x, mirroring the whole map
            // left to right.
            if (eye == 0)
            {
                g.Translate(0, 1); g.Scale(1, 1); Half(g, geo);
                g.Translate(0, yOffset); g.Scale(1, -1); Half(g, geo);
                // The closing scale and translate undo the flips. Worked through, either branch
                // leaves only the first one-unit downward shift, so BlindSpot, Values and Icons
                // see the unmirrored axis and pick their own positions for each eye.
                g.Scale(1, -1); g.Translate(0, -yOffset);
            }
            else
            {
                g.Translate(yOffset, 1); g.Scale(-1, 1); Half(g, geo);
                g.Translate(0, yOffset); g.Scale(1, -1); Half(g, geo);
                g.Scale(-1, -1); g.Translate(-yOffset, -yOffset);
            }
            BlindSpot(g, geo, eye);
            Values(g, geo, eye, trend);
            Icons(g, geo, eye, side.First.Exam, trend);
        }

        private static void Half(EsPdfGraphics g, Geometry geo)
        {
            // One half of the map: the lobe outlines from ClusterCoord rows 0 to 4, each filled
            // white and stroked blue, so later shapes cover earlier outlines where they overlap.
            Cluster1(g, geo);
            Cluster2(g, geo); Cluster2(g, geo);
            Cluster3(g, geo); Cluster3(g, geo);
            Cluster4(g, geo); Cluster4(g, geo);
            Cluster5(g, geo); Cluster5(g, geo);
        }

        private static void FillAndDraw(EsPdfGraphics g, EsPath path)
        {
            // The white fill blanks whatever lies under the shape before its blue outline is
            // stroked, and the colour stays blue afterwards.
            g.SetColor(White);
            g.Fill(path);
            g.SetColor(Blue);
            g.Stroke(path);
        }

        private static EsPath ArcOf(Geometry geo, int start, int extent)
        {
            // The box runs from the origin to the scaled area width, so the arc follows the outer
            // circle of the map; start and extent come from the first two entries of the shape's
            // ClusterCoord row.
            int offset = geo.X(geo.RadiusOuter - geo.AreaBorder);
            return EsPath.Arc(0, 0, offset, offset, start, extent);
        }

        private static void Cluster1(EsPdfGraphics g, Geometry geo)
        {
            g.StrokeWidth = .5f;
            int[] c = ClusterCoord[0];
            EsPath path = new EsPath();
            // Entries after the first two are offsets from the axis in unscaled map units; Y is
            // given negated values, so positive table entries lie above the horizontal axis.
            int c0 = geo.X(c[2]), cy0 = geo.Y(0);
            int c1 = geo.X(c[3]), cy1 = geo.Y(-c[4]);
            // X is also used for vertical positions here, which gives the same result as Y because
            // AxisX and AxisY are equal.
            int c2 = geo.X(c[5]), c3 = geo.X(0);
            int c4 = geo.X(c[6]), c5 = geo.X(-c[7]);
            int c6 = geo.X(c[8]), yy = geo.Y(0);
            int c7 = geo.X(c[9]);
            path.JavaMoveTo(c0, cy0);
            path.CurveTo(c2, c3, c4, c5, c1, cy1);
            path.JavaAppend(ArcOf(geo, c[0], c[1]), true);
            path.JavaAppend(EsPath.Line(c7, yy, c6, yy), true);
            path.JavaClosePath();
            FillAndDraw(g, path);
        }

        private static void Cluster2(EsPdfGraphics g, Geometry geo)
        {
            g.StrokeWidth = .5f;
            int[] c = ClusterCoord[1];
            EsPath path = new EsPath();
            // Row 1 holds 13 values: the arc's start and extent, then points for a curve down to
            // the axis, a straight run along the axis and a second curve, before the outer arc
            // closes the lobe.
            int p0x = geo.X(-c[2]), p0y = geo.Y(-c[3]);
            int p1x = geo.X(c[4]), p1y = geo.Y(0);
            int p2x = geo.X(c[5]), p2y = geo.Y(-c[6]);
            int p3x = geo.X(c[7]), p3y = geo.Y(0);
            int p4x = geo.X(c[8]), p4y = geo.Y(-c[9]);
            int p5x = geo.X(c[10]), p5y = geo.Y(0);
            int p6x = geo.X(c[11]), p6y = geo.Y(-c[12]);
            path.JavaMoveTo(p0x, p0y);
            path.CurveTo(p0x, p0y, p2x, p2y, p1x, p1y);
            path.LineTo(p3x, p3y);
            path.CurveTo(p5x, p5y, p6x, p6y, p4x, p4y);
            path.JavaAppend(ArcOf(geo, c[0], c[1]), true);
            path.JavaClosePath();
            FillAndDraw(g, path);
        }

        private static void Cluster3(EsPdfGraphics g, Geometry geo)
        {
            int[] c = ClusterCoord[2];
            EsPath path = new EsPath();
            // Row 2: the arc angles, then a start point, a cubic down to the axis, a line along
            // the axis and a quadratic back up, before the outer arc.
            int p0x = geo.X(-c[2]), p0y = geo.Y(-c[3]);
            int yT = geo.Y(0);
            int p1x = geo.X(c[4]), p1y = geo.Y(-c[5]);
            int p2x = geo.X(c[6]), p2y = geo.Y(0);
            int p3x = geo.X(c[7]), p3y = geo.Y(0);
            int p4x = geo.X(c[8]), p4y = geo.Y(-c[9]);
            int p5x = geo.X(-c[10]), p5y = geo.Y(-c[11]);
            path.JavaMoveTo(p0x, p0y);
            path.CurveTo(p0x, p0y, p1x, p1y, p1x, yT);
            path.LineTo(p2x, p2y);
            path.JavaAppend(EsPath.Quad(p3x, p3y, p4x, p4y, p5x, p5y), true);
            path.JavaAppend(ArcOf(geo, c[0], c[1]), true);
            path.JavaClosePath();
            FillAndDraw(g, path);
        }

        private static void Cluster4(EsPdfGraphics g, Geometry geo)
        {
            int[] c = ClusterCoord[3];
            EsPath path = new EsPath();
            // Row 3 has no segment along the axis: one quadratic from the start point through a
            // control point to its end, then the outer arc.
            int p0x = geo.X(-c[2]), p0y = geo.Y(-c[3]);
            int p1x = geo.X(c[4]), p1y = geo.Y(0);
            int p2x = geo.X(c[5]), p2y = geo.Y(-c[6]);
            int p3x = geo.X(-c[7]), p3y = geo.Y(-c[8]);
            path.JavaMoveTo(p0x, p0y);
            path.JavaAppend(EsPath.Quad(p1x, p1y, p2x, p2y, p3x, p3y), false);
            path.JavaAppend(ArcOf(geo, c[0], c[1]), true);
            path.JavaClosePath();
            FillAndDraw(g, path);
        }

        private static void Cluster5(EsPdfGraphics g, Geometry geo)
        {
            // Row 4 is the only row without arc angles: the shape starts at the map centre and is
            // formed by two quadratics, and all ten entries are point offsets.
            int[] c = ClusterCoord[4];
            EsPath path = new EsPath();
            int p0x = geo.X(0), p0y = geo.Y(0);
            int p1x = geo.X(c[0]), p1y = geo.Y(0);
            int p2x = geo.X(-c[1]), p2y = geo.Y(-c[2]);
            int p3x = geo.X(c[3]), p3y = geo.Y(-c[4]);
            int p4x = geo.X(-c[5]), p4y = geo.Y(-c[6]);
            int p5x = geo.X(-c[7]), p5y = geo.Y(0);
            int p6x = geo.X(-c[8]), p6y = geo.Y(-c[9]);
            path.JavaMoveTo(p0x, p0y);
            path.JavaAppend(EsPath.Quad(p2x, p2y, p3x, p3y, p1x, p1y), false);
            path.JavaAppend(EsPath.Quad(p5x, p5y, p6x, p6y, p4x, p4y), true);
            path.JavaClosePath();
            FillAndDraw(g, path);
        }

        /// <summary>The grey blind-spot ellipse. For eye code 1 it sits at x = −185, otherwise at
        /// x = 115; for eye code 3 or a small area it collapses to an empty ellipse at the origin.</summary>
        private static void BlindSpot(EsPdfGraphics g, Geometry geo, int eye)
        {
            double x = 0, y = 0, width = 0, height = 0;
            // The ellipse only gets a real size when the eye code is not 3 and the outer radius
            // exceeds 150 (area width of at least 302); otherwise a zero-size ellipse at the
            // origin is still filled and stroked.
            if (eye != 3 && geo.AreaWidth / 2 > 150)
            {
                // This is drawn after the flips are undone, so the side is picked here: the left
                // edge sits 185 units left of the axis for eye code 1 and 115 right of it
                // otherwise. The top is 45 units above the axis with a height of 90, so the
                // ellipse is centred on the horizontal axis.
                x = eye == 1 ? geo.X(-185) : geo.X(115);
                y = geo.F * (geo.AxisY - 45);
                width = EyeSuiteJavaMath.ToInt(geo.F * 70f);
                height = EyeSuiteJavaMath.ToInt(geo.F * 90f);
            }
            EsPath ring = new EsPath();
            ring.JavaAppend(EsPath.Ellipse(x, y, width, height), true);
            ring.JavaClosePath();
            // The grey fill is followed by a blue outline, and the colour stays blue afterwards.
            g.SetColor(128, 128, 128);
            g.Fill(ring);
            g.SetColor(Blue);
            g.Stroke(ring);
        }

        private static void Values(EsPdfGraphics g, Geometry geo, int eye, EyeSuiteClusterTrend trend)
        {
            // Eye code 0 uses TextCoord rows 0 to 9; any other code uses rows 10 to 19, which
            // repeat the first ten with x mirrored.
            int start = eye == 0 ? 0 : 10;
            JavaFont font = JavaFont.Plain(16);
            for (int level = 0; level < 10; level++)
            {
                g.Font = font;
                // Slopes is read at indices 1 to 10, one per lobe; index 0 is not used here.
                string value = EyeSuiteJavaMath.FormatOneDecimal(trend.Slopes[level + 1]);
                int lineSpace = font.Height;
                int textWidth = font.StringWidth(value);
                // The text is centred horizontally by subtracting half its width after scaling,
                // while half the line height is added before scaling by F, so the vertical shift
                // shrinks with the map.
                int textX = EyeSuiteJavaMath.ToInt((float)(geo.F * (geo.AxisX + TextCoord[start + level][0]) - textWidth / 2));
                int textY = EyeSuiteJavaMath.ToInt((float)(geo.F * (geo.AxisY + TextCoord[start + level][1] + lineSpace / 2)));
                g.SetColor(Black);
                g.DrawString(value, textX, textY);
            }
        }

        private static void Icons(EsPdfGraphics g, Geometry geo, int eye, EyeSuiteExamInput first, EyeSuiteClusterTrend trend)
        {
            // No icons at all are drawn when the stimulus method or the colour method code is 1.
            if (first.MethodStimulus == 1 || first.MethodColor == 1) { return; }
            // Only eye code 1 uses IconCoord rows 10 to 19; every other code uses rows 0 to 9.
            int start = eye == 1 ? 10 : 0;
            for (int lobe = 0; lobe < 10; lobe++)
            {
                EyeSuiteTrendIcon icon = trend.Level(lobe + 1);
                // A stable level throws partway through the loop, after earlier icons are drawn;
                // the exception still stops any PDF from being built.
                if (icon == EyeSuiteTrendIcon.Stable)
                {
                    throw new NotSupportedException(
                        "EyeSuite's \"stable\" (almost absolute defect) cluster icon is not replicated.");
                }
                int iconWidth = 16;
                // Icons are 16 units square and centred on the scaled table point, but the icon
                // size itself is not scaled by F; a null image leaves that slot empty.
                int x = EyeSuiteJavaMath.ToInt((float)(geo.F * (geo.AxisX + IconCoord[start + lobe][0]) - iconWidth / 2));
                int y = EyeSuiteJavaMath.ToInt((float)(geo.F * (geo.AxisY + IconCoord[start + lobe][1]) - iconWidth / 2));
                EsRgbImage image = EsTrendIcons.Image(icon);
                if (image != null)
                {
                    g.DrawImage(image, x, y, iconWidth, iconWidth);
                }
            }
        }

        // ---------------------------------------------------------------------------------------
        // Polar trend
        // ---------------------------------------------------------------------------------------
        private static void Polar(EsPdfGraphics g, EsProgressionSide side, int size)
        {
            // Fibres come from the side's source exams; the chart is size units square with its
            // centre at half that size.
            EyeSuitePolarTrend trend = EyeSuitePolarTrend.Compute(side.Sources);
            int imageWidth = size;
            int centreX = imageWidth / 2;
            int centreY = imageWidth / 2;
            // Order matters: outlines at 30, 20 and 10 dB first, then a light grey disc at 4, the
            // 0 ring outline over it and a white disc at −4 covering the centre, before spokes,
            // labels and fibres are drawn on top.
            Ring(g, imageWidth, centreX, centreY, 30, Blue, false);
            Ring(g, imageWidth, centreX, centreY, 20, Blue, false);
            Ring(g, imageWidth, centreX, centreY, 10, Blue, false);
            Ring(g, imageWidth, centreX, centreY, 4, LightGray, true);
            Ring(g, imageWidth, centreX, centreY, 0, Blue, false);
            Ring(g, imageWidth, centreX, centreY, -4, White, true);
            Spokes(g, imageWidth, centreX, centreY);
            Labels(g, imageWidth, centreX, centreY, side.EyeCode);
            Fibers(g, imageWidth, centreX, centreY, trend);
        }

        private static void Ring(EsPdfGraphics g, int width, int xPos, int yPos, int db, int colour, bool fill)
        {
            float factor = .22f * 10;
            g.StrokeWidth = .5f;
            g.SetColor(colour);
            // The diameter is a rounded percentage of width, 33 + 2.2 × db. With width 230, db 30
            // gives 99 % and 227 units, db 0 gives 33 % and 75, and db −4 gives round(24.2) = 24 %
            // and 55.
            int diameter = JavaRoundFloat(33 + factor * db) * width / 100;
            if (fill)
            {
                // Filled discs are centred on (xPos, yPos).
                g.Fill(EsPath.Ellipse(xPos - diameter / 2, yPos - diameter / 2, diameter, diameter));
            }
            else
            {
                g.Stroke(EsPath.Ellipse(xPos - diameter / 2, xPos - diameter / 2, diameter, diameter));
            }
        }

        private static void Spokes(EsPdfGraphics g, int width, int xPos, int yPos)
        {
            float factor = .22f * 10;
            g.StrokeWidth = .5f;
            // Spokes run from the 0 dB ring (33 %) to the 30 dB ring (99 %).
            double outer = 33 + factor * 30;
            double inner = 33 + factor * 0;
            for (int i = 0; i < 12; i++)
            {
                float degree = i * 30;
                // Percent times width is rounded, divided by 100 and halved to give a radius. At
                // 0° with width 230, 99 × 230 = 22770, which gives 227 and then 113; since it is
                // subtracted from the centre, the 0° spoke points left, and the 12 spokes are 30°
                // apart.
                int linex1 = (int)(JavaRound(outer * Math.Cos(Math.PI * degree / 180) * width) / 100);
                int liney1 = (int)(JavaRound(outer * Math.Sin(Math.PI * degree / 180) * width) / 100);
                int linex2 = (int)(JavaRound(inner * Math.Cos(Math.PI * degree / 180) * width) / 100);
                int liney2 = (int)(JavaRound(inner * Math.Sin(Math.PI * degree / 180) * width) / 100);
                g.SetColor(Blue);
                g.DrawLine(xPos - linex1 / 2, yPos - liney1 / 2, xPos - linex2 / 2, yPos - liney2 / 2);
            }
        }

        private static void Labels(EsPdfGraphics g, int width, int xPos, int yPos, int eye)
        {
            // Ring labels use their own scale, 30 + 2.3333 × distance; distances 10.5, 19.6 and
            // 29.3 place the numbers 10, 20 and 30 near their rings (54.5 % against the 10 dB
            // ring's 55 %).
            double[] textDist = { 10.5, 19.6, 29.3 };
            double[] cosDist = { -7, -7, 0, -22 };
            double[] sinDist = { -5, -25, 0, 0 };
            double[] direction = { 70, 85, -13, -13 };
            string[] surround = { "S", "I", "T", "N" };
            float factor = 2.3333333f;
            JavaFont plain8 = JavaFont.Plain(8);
            g.Font = plain8;
            int db = 0;
            for (int i = 0; i < 3; i++)
            {
                db += 10;
                float x = 0;
                // For eye code 1 the positive offset puts each number left of centre. For eye code
                // 0 the offset is reduced by twice the text width and negated, putting the number
                // right of centre so the text ends near the ring. Any other code leaves x at 0 and
                // draws at the centre.
                if (eye == 1)
                {
                    x = JavaRound(30 + factor * textDist[i]) * width / 100;
                }
                else if (eye == 0)
                {
                    x = JavaRound(30 + factor * textDist[i]) * width / 100;
                    x = x - plain8.StringWidth(db.ToString(CultureInfo.InvariantCulture)) * 2;
                    x = x * -1;
                }
                g.SetColor(Blue);
                g.DrawString(db.ToString(CultureInfo.InvariantCulture), xPos - (int)x / 2, yPos - 1);
            }
            // Eye code 1 swaps T and N, so the temporal and nasal letters land on opposite sides
            // for that eye.
            if (eye == 1)
            {
                string t = surround[2];
                surround[2] = surround[3];
                surround[3] = t;
            }
            for (int i = 0; i < 4; i++)
            {
                // Each letter's horizontal and vertical radii use separate adjustments on the 30 +
                // 2.3333 scale at the angle from direction, and the result is halved twice. With
                // width 230, S lands 2 units left of and 9 above the centre.
                int linex = (int)(JavaRound((30 + factor * cosDist[i]) * Math.Cos(Math.PI * direction[i] / 180) * width / 2) / 100);
                int liney = (int)(JavaRound((30 + factor * sinDist[i]) * Math.Sin(Math.PI * direction[i] / 180) * width / 2) / 100);
                g.DrawString(surround[i], xPos - linex / 2, yPos - liney / 2);
            }
        }

        private static void Fibers(EsPdfGraphics g, int width, int xPos, int yPos, EyeSuitePolarTrend trend)
        {
            double factor = 2.183333333333333;
            g.StrokeWidth = 1.5f;
            foreach (double[] fiber in trend.Fibers)
            {
                double fiberAngle = fiber[3];
                // An angle of −999 marks a fibre to skip.
                if (fiberAngle == -999) { continue; }
                // Each fibre is a radial segment from value [1] to value [0] on a 33.5 + 2.1833 ×
                // value percentage scale, at the angle in [3], converted to coordinates the same
                // way as the spokes.
                int x1 = (int)(JavaRound((33.5 + factor * fiber[1]) * Math.Cos(Math.PI * fiberAngle / 180) * width) / 100);
                int y1 = (int)(JavaRound((33.5 + factor * fiber[1]) * Math.Sin(Math.PI * fiberAngle / 180) * width) / 100);
                int x2 = (int)(JavaRound((33.5 + factor * fiber[0]) * Math.Cos(Math.PI * fiberAngle / 180) * width) / 100);
                int y2 = (int)(JavaRound((33.5 + factor * fiber[0]) * Math.Sin(Math.PI * fiberAngle / 180) * width) / 100);
                // Element [2] picks the colour: zero or below is green and above zero is red; a
                // NaN matches neither and keeps the previous colour.
                if (fiber[2] <= 0) { g.SetColor(0, 255, 0); }
                else if (fiber[2] > 0) { g.SetColor(255, 0, 0); }
                g.DrawLine(xPos - x1 / 2, yPos - y1 / 2, xPos - x2 / 2, yPos - y2 / 2);
            }
            // The colour is reset to black after the loop, whether or not any fibre was drawn.
            g.SetColor(Black);
        }

        /// <summary>
        /// Java <c>Math.round(double)</c> for non-negative arguments: <c>(long) floor(x + 0.5)</c>.
        /// </summary>
        private static long JavaRound(double a)
        {
            return (long)Math.Floor(a + 0.5);
        }

        /// <summary>Java <c>Math.round(float)</c>, which is <c>(int) floor(x + 0.5f)</c>.</summary>
        private static int JavaRoundFloat(float a)
        {
            return (int)Math.Floor(a + 0.5f);
        }

        /// <summary>
        /// Anchors for the ten slope values, as offsets from the axis in unscaled map units; rows
        /// 10 to 19 repeat rows 0 to 9 with x negated for the mirrored eye.
        /// </summary>
        private static readonly int[][] TextCoord = {
            new[] { 235, -55 }, new[] { 170, -140 }, new[] { -50, -180 }, new[] { -160, -55 }, new[] { 45, -25 }, new[] { 45, 25 },
            new[] { -160, 55 }, new[] { -50, 180 }, new[] { 180, 160 }, new[] { 235, 55 }, new[] { -235, -55 }, new[] { -170, -140 },
            new[] { 50, -180 }, new[] { 160, -55 }, new[] { -45, -25 }, new[] { -45, 25 }, new[] { 160, 55 }, new[] { 50, 180 },
            new[] { -180, 160 }, new[] { -235, 55 }
        };

        /// <summary>
        /// Icon anchors with the same layout and mirroring as TextCoord, one row per lobe.
        /// </summary>
        private static readonly int[][] IconCoord = {
            new[] { 235, -95 }, new[] { 170, -185 }, new[] { -110, -180 }, new[] { -210, -55 }, new[] { -15, -25 }, new[] { -15, 25 },
            new[] { -210, 55 }, new[] { -110, 180 }, new[] { 180, 195 }, new[] { 235, 95 }, new[] { -235, -95 }, new[] { -170, -185 },
            new[] { 110, -180 }, new[] { 210, -55 }, new[] { 15, -25 }, new[] { 15, 25 }, new[] { 210, 55 }, new[] { 110, 180 },
            new[] { -180, 195 }, new[] { -235, 95 }
        };

        /// <summary>
        /// One row per lobe shape, read in order by Cluster1 to Cluster5; rows 0 to 3 start with
        /// the arc start and extent, and their remaining entries, like all of row 4, are point
        /// offsets from the axis.
        /// </summary>
        private static readonly int[][] ClusterCoord = {
            new[] { 30, -30, 160, 256, 152, 160, 138, 119, 160, 294 }, new[] { 30, 70, 50, 296, 150, 150, 296, 160, 255, 152, 160, 138, 119 },
            new[] { 160, -60, 50, 296, 150, 296, 140, 140, 150, 130, 282, 102 }, new[] { -200, 20, 50, 296, 140, 150, 130, 282, 102 },
            new[] { 140, 40, 52, 140, 70, 40, 52, 65, 70, 46 }
        };

        /// <summary>
        /// Holds the scale factor and axis for one cluster map; X and Y turn an offset from the
        /// axis in map units into a scaled drawing coordinate, e.g. with F = 0.5 and AxisX = 306,
        /// X(−185) = ToInt(0.5 × 121).
        /// </summary>
        private sealed class Geometry
        {
            public float F;
            public int AxisX;
            public int AxisY;
            public int RadiusOuter;
            public int AreaWidth;
            public int AreaBorder;

            public int X(int offset) { return EyeSuiteJavaMath.ToInt(F * (AxisX + offset)); }
            public int Y(int offset) { return EyeSuiteJavaMath.ToInt(F * (AxisY + offset)); }
        }
    }
}
