/*
 * Renders an optic-disc report page onto an RgbCanvas from a CirrusDiscFacts record, with scan
 * images optionally supplied through CirrusDiscViews. Draw is the entry point: it paints the
 * header, then calls the panel routines in a fixed order (thickness map, en-face view, value
 * table, two profile curves, tomograms, quadrant and clock-hour dials, line key) and returns the
 * finished canvas. The thickness map and the en-face view share one 200 by 200 grid stretched to a
 * 280-pixel square, and the disc offset, outline polygons, masks and layer surfaces are all
 * indexed on that grid. Absent optional inputs turn into gray placeholders and explanatory text,
 * while Draw throws when facts or its profile, quadrant or clock-hour arrays are null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using LORVIDEX.Core.Imaging;

namespace LORVIDEX.Core.Zenlelio
{
    /// <summary>
    /// One optic-disc RNFL analysis on a 1060 by 1320 page, built whether or not
    /// the tomograms are at hand. Without them the values, the thickness map, the
    /// curves and the legend key are still drawn, and the tomogram panels read
    /// "not at hand". ZENLELIO's normal-range colors were not stored.
    /// </summary>
    public static class CirrusDiscPicture
    {
        /// <summary>
        /// Page size in pixels; every position below is a fixed pixel coordinate laid out for
        /// exactly this size.
        /// </summary>
        public const int Width = 1060, Height = 1320;
        public const string DrawingVersion = "disc-page-2";
        public const string Title = "Optic disc and RNFL";
        public const string Notice = "Values, curves, margins and layer lines as ZENLELIO stored them. ZENLELIO's normal-range colors are not stored, so none are shown.";
        public const string MapLabel1 = "Computed by Unified from ZENLELIO's";
        public const string MapLabel2 = "layer boundaries - not a device measurement";
        public const string EnFaceZenlelio = "En-face picture: ZENLELIO's";
        public const string EnFaceUnified = "En-face view: made by Unified from the scan";
        public const string EnFaceNone = "No en-face view at hand";
        public const string NoTomograms = "Not at hand: the scan's cube was not with ZENLELIO's analysis";

        /// <summary>
        /// Colors are packed integers with red in the high byte, the same form Mix and LegendColor
        /// produce and SetPixel receives.
        /// </summary>
        const int White = 0xFFFFFF, Ink = 0x1A1A1A, Muted = 0x5F6368, Rule = 0xDADCE0, Paper = 0xF4F5F7,
                  DiscGray = 0x808080, CupGray = 0xAAAAAA, Red = 0xE6201E, CircleColor = 0x8E24AA, RnflLine = 0x141414;

        /// <summary>
        /// The thickness map sits at (MapX, MapY) and the en-face view at (EnFaceX, MapY), each
        /// PanelSize pixels square; the three tomogram panels are TomoW by TomoH starting at row
        /// TomoY.
        /// </summary>
        const int MapX = 88, MapY = 130, PanelSize = 280, EnFaceX = 400, TomoY = 746, TomoW = 310, TomoH = 207;

        /// <summary>
        /// Delegates to the pachymetry page's formatter, so both pages print micron values by one
        /// rule.
        /// </summary>
        public static string Microns(double? v) => LORVIDEX.Core.Zenlelio.CirrusPachymetryPicture.Microns(v);

        public static string Fixed(double? v, int decimals)
        {
            // Missing, non-finite and negative values all print as a dash, and Row takes that dash
            // as its signal to leave out the unit.
            if (!v.HasValue || double.IsNaN(v.Value) || double.IsInfinity(v.Value) || v.Value < 0) return "-";
            // Rounds half away from zero before formatting with the invariant culture, so 0.125 at
            // two decimals gives "0.13" with a decimal point on every locale.
            return Math.Round(v.Value, decimals, MidpointRounding.AwayFromZero).ToString("F" + decimals, CultureInfo.InvariantCulture);
        }

        public static string DiscCenterText(CirrusDiscFacts facts)
        {
            // Returns null when either coordinate is missing; DrawEnFace then prints "Disc center
            // not stored" instead.
            if (facts == null || !facts.DiscCenterXMm.HasValue || !facts.DiscCenterYMm.HasValue) return null;
            // For a center of (-0.004, 1.236) this gives "(0.00, 1.24) mm".
            return "(" + Signed(facts.DiscCenterXMm.Value) + ", " + Signed(facts.DiscCenterYMm.Value) + ") mm";
        }

        static string Signed(double v)
        {
            double rounded = Math.Round(v, 2, MidpointRounding.AwayFromZero);
            // Rounding -0.004 yields negative zero; it compares equal to 0, so the assignment
            // swaps in positive zero and no minus sign is printed.
            if (rounded == 0) rounded = 0;
            return rounded.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Maps the index of a stored clock-hour value to the hour position where DrawClockHours
        /// places it.
        /// </summary>
        public static int ClockPosition(string eye, int index)
        {
            // For OD, index 0 is 9 o'clock and hours count up (index 3 gives 12); for any other
            // eye text than OS the same OD rule applies, while OS starts at 3 o'clock and counts
            // down.
            int hour = string.Equals((eye ?? string.Empty).Trim(), "OS", StringComparison.OrdinalIgnoreCase) ? 3 - index : 9 + index;
            // The double modulo keeps negative hours in range: OS index 4 gives -1, which becomes
            // 11.
            hour = ((hour % 12) + 12) % 12;
            return hour == 0 ? 12 : hour;
        }

        /// <summary>
        /// Holds 36 stops, one per 10 µm from 0 to 350; LegendColor blends neighbouring stops for
        /// both the map and its key bar.
        /// </summary>
        public static readonly int[] Legend = {
            0x10061E, 0x1E1176, 0x1920DF, 0x394FF0, 0x4673F6, 0x4D8CF5, 0x66ACE9, 0x74BBD7, 0x81C8C5, 0x8DD4B3, 0x9EDD9F, 0xB9EE78, 0xE1F848, 0xFAF629, 0xFEE615,
            0xFFD40C, 0xFFB905, 0xFE9B02, 0xFF8203, 0xFE5805, 0xFD2B19, 0xFF3128, 0xFF503B, 0xFF634B, 0xFF785E, 0xFF8B72, 0xFE9981, 0xFEAB95, 0xFEBAA8, 0xFFC7B6,
            0xFFD4C7, 0xFEDCD3, 0xFFE7E0, 0xFFF0EB, 0xFFF5F2, 0xFEFCFA
        };

        public static int LegendColor(double microns)
        {
            // Clamps to 0..350 first, so every thickness above 350 µm gets the last stop's color.
            double t = Math.Max(0, Math.Min(350, microns));
            // For 123 µm the index is 12 and the fraction 0.3, giving 70% of stop 12 and 30% of
            // stop 13; at 350 the raw index 35 is capped at 34 with fraction 1, which returns the
            // last stop exactly.
            int index = Math.Min(Legend.Length - 2, (int)(t / 10));
            double fraction = (t - index * 10) / 10.0;
            return Mix(Legend[index], Legend[index + 1], fraction);
        }

        public static RgbCanvas Draw(CirrusDiscFacts facts, string eye, string examText, CirrusDiscViews views = null)
        {
            // Profile, quadrant and clock-hour arrays are read later without null checks, so they
            // are the required inputs; QuadrantsUm must hold 4 entries and ClockHoursUm 12, since
            // those indexes are read.
            if (facts == null) throw new ArgumentNullException(nameof(facts));
            if (facts.RnflProfileUm == null || facts.QuadrantsUm == null || facts.ClockHoursUm == null) throw new ArgumentException("profile, quadrants and clock hours are required", nameof(facts));
            // Eye text is trimmed and upper-cased; only OD and OS are printed in the corner and
            // get side letters, and any other value is oriented like OD because os stays false.
            string which = (eye ?? string.Empty).Trim().ToUpperInvariant();
            bool os = which == "OS";
            var picture = new RgbCanvas(Width, Height);
            picture.Fill(White);
            picture.DrawText(Title, 32, 24, 22, Ink, -1, true);
            if (which == "OD" || which == "OS") picture.DrawText(which, 1028, 24, 22, Ink, 1, true);
            if (!string.IsNullOrEmpty(examText)) picture.DrawText(examText, 32, 56, 13, Muted, -1, false);
            picture.FillRect(32, 80, 996, 1, Rule);

            DrawThicknessMap(picture, facts);
            DrawEnFace(picture, facts, which, os, views);
            DrawValues(picture, facts);
            // The RNFL axis tops out at least at 200 µm and rounds up in steps of 50; the rim axis
            // at least at 800 in steps of 200.
            DrawCurve(picture, "RNFL thickness (µm)", facts.RnflProfileUm, 92, 518, 410, 150, AxisTop(facts.RnflProfileUm, 200, 50));
            if (facts.RimProfileUm != null)
                DrawCurve(picture, "Neuro-retinal rim thickness (µm)", facts.RimProfileUm, 612, 518, 410, 150, AxisTop(facts.RimProfileUm, 800, 200));
            else
            {
                // The placeholder title uses DrawCurve's own offsets (612 - 32 = 580, 518 - 34 =
                // 484), so the page layout is the same whether or not a rim profile is stored.
                picture.DrawText("Neuro-retinal rim thickness (µm)", 580, 484, 16, Ink, -1, true);
                picture.DrawText("not stored in this analysis", 612, 580, 13, Muted, -1, false);
            }
            DrawTomograms(picture, facts, which, os, views);
            DrawQuadrants(picture, facts, os, 190, 1130);
            DrawClockHours(picture, facts, which, 470, 1130);
            DrawLineKey(picture, 660, 1030);
            picture.FillRect(32, 1276, 996, 1, Rule);
            picture.DrawText(Notice, 32, 1286, 13, Muted, -1, false);
            return picture;
        }

        static void DrawThicknessMap(RgbCanvas picture, CirrusDiscFacts facts)
        {
            picture.DrawText("RNFL thickness map", 40, 100, 16, Ink, -1, true);
            for (int y = 0; y < PanelSize; y++) // top of the key is thickest
                picture.FillRect(64, MapY + y, 14, 1, LegendColor(350.0 * (279 - y) / 279.0));
            picture.DrawText("350", 58, 128, 13, Muted, 1, false);
            picture.DrawText("175", 58, 262, 13, Muted, 1, false);
            picture.DrawText("0 µm", 58, 396, 13, Muted, 1, false);

            // The thickness grid is 200 by 200, indexed row-major as row * 200 + column, and the
            // cup and disc masks are read with the same index; a null result means no layer
            // boundaries and gives a placeholder.
            float[] thickness = CirrusDiscPaths.RnflThicknessUm(facts);
            if (thickness == null)
            {
                picture.FillRect(MapX, MapY, PanelSize, PanelSize, Paper);
                picture.DrawText("ZENLELIO's layer boundaries", 228, 250, 13, Muted, 0, false);
                picture.DrawText("are not in this analysis", 228, 270, 13, Muted, 0, false);
                return;
            }
            int grid = 200;
            float[] filled = FillRows(thickness, facts.DiscMask, grid);
            // The scale is 200/280 ≈ 0.714 grid cells per pixel; pixel centers map back so pixel 0
            // lands at -0.14 (column 0) and pixel 279 at 199.1 (column 199).
            double scale = (double)grid / PanelSize;
            for (int y = 0; y < PanelSize; y++)
                for (int x = 0; x < PanelSize; x++)
                {
                    double gx = (x + 0.5) * scale - 0.5;
                    double gy = (y + 0.5) * scale - 0.5;
                    int gridColumn = Clamp((int)Math.Round(gx), 0, grid - 1);
                    int gridRow = Clamp((int)Math.Round(gy), 0, grid - 1);
                    int flat = gridRow * grid + gridColumn;
                    int pixel;
                    // The cup mask is tested before the disc mask, so cells in both show the
                    // lighter cup gray; only cells outside both masks get a thickness color.
                    if (facts.CupMask != null && facts.CupMask[flat] != 0) pixel = CupGray;
                    else if (facts.DiscMask != null && facts.DiscMask[flat] != 0) pixel = DiscGray;
                    else { double value = Bilinear(filled, grid, gx, gy); pixel = double.IsNaN(value) ? DiscGray : LegendColor(value); }
                    picture.SetPixel(MapX + x, MapY + y, pixel);
                }
            picture.DrawText(MapLabel1, 40, 418, 13, Muted, -1, false);
            picture.DrawText(MapLabel2, 40, 436, 13, Muted, -1, false);
        }

        // A NaN outside the disc is copied in from the nearest measured point in that row.
        static float[] FillRows(float[] thickness, byte[] disc, int grid)
        {
            // Works on a copy and searches the original array, so a filled value never becomes the
            // source for another fill.
            var filled = (float[])thickness.Clone();
            for (int row = 0; row < grid; row++)
                for (int column = 0; column < grid; column++)
                {
                    int flat = row * grid + column;
                    if (!float.IsNaN(filled[flat])) continue;
                    // Cells inside the disc stay NaN and are never used as sources, since the map
                    // paints them gray anyway.
                    if (disc != null && disc[flat] != 0) continue;
                    // Searches outward one step at a time, checking left before right, so on equal
                    // distance the left neighbour wins; a row with no measured point outside the
                    // disc keeps its NaN.
                    for (int step = 1; step < grid; step++)
                    {
                        int left = column - step, right = column + step;
                        if (left >= 0 && !float.IsNaN(thickness[row * grid + left]) && (disc == null || disc[row * grid + left] == 0)) { filled[flat] = thickness[row * grid + left]; break; }
                        if (right < grid && !float.IsNaN(thickness[row * grid + right]) && (disc == null || disc[row * grid + right] == 0)) { filled[flat] = thickness[row * grid + right]; break; }
                    }
                }
            return filled;
        }

        static void DrawEnFace(RgbCanvas picture, CirrusDiscFacts facts, string eye, bool os, CirrusDiscViews views)
        {
            picture.DrawText("Disc margin, cup and 3.46 mm circle", EnFaceX, 100, 16, Ink, -1, true);
            const int grid = 200;
            double scale = (double)PanelSize / grid;
            byte[] image = views == null ? null : views.EnFace;
            // The en-face bytes are used only when they are exactly 200·200 = 40000 long;
            // otherwise the panel is left plain paper.
            if (image != null && image.Length == grid * grid)
                DrawGray(picture, image, grid, grid, 0, grid, EnFaceX, MapY, PanelSize, PanelSize);
            else
                picture.FillRect(EnFaceX, MapY, PanelSize, PanelSize, Paper);
            if (CirrusDiscPaths.HasCenter(facts))
            {
                // The center is taken at the middle of its grid cell, (offset + 0.5) times the
                // 1.4-pixel scale.
                double cx = EnFaceX + (facts.DiscOffsetX.Value + 0.5) * scale;
                double cy = MapY + (facts.DiscOffsetY.Value + 0.5) * scale;
                // The radius is 3.46 / 0.06 ≈ 57.7 grid cells, which times 1.4 is about 80.7
                // pixels.
                picture.DrawRing(cx, cy, 3.46 / 0.06 * scale, 1.8, CircleColor);
            }
            // Outlines are drawn after the ring so they lie on top of it, and the crosshair is
            // drawn last on top of both; DiscY and CupY are indexed alongside DiscX and CupX, so
            // each pair must match in length.
            if (facts.DiscX != null) Polygon(picture, facts.DiscX, facts.DiscY, EnFaceX, MapY, scale, Ink);
            if (facts.CupX != null) Polygon(picture, facts.CupX, facts.CupY, EnFaceX, MapY, scale, Red);
            if (CirrusDiscPaths.HasCenter(facts))
            {
                double cx = EnFaceX + (facts.DiscOffsetX.Value + 0.5) * scale;
                double cy = MapY + (facts.DiscOffsetY.Value + 0.5) * scale;
                picture.DrawLine(cx - 5, cy, cx + 5, cy, 1.4, Ink);
                picture.DrawLine(cx, cy - 5, cx, cy + 5, 1.4, Ink);
            }
            // Side letters flank the panel at x 390 and 690; OD has T on the left and OS has N on
            // the left.
            if (eye == "OD" || eye == "OS")
            {
                picture.DrawText(os ? "N" : "T", 390, 262, 13, Muted, 0, true);
                picture.DrawText(os ? "T" : "N", 690, 262, 13, Muted, 0, true);
            }
            // Provenance depends only on whether views supplied an EnFace array and, if so, on
            // EnFaceFromZenlelio.
            string provenance = image == null ? EnFaceNone : (views.EnFaceFromZenlelio ? EnFaceZenlelio : EnFaceUnified);
            picture.DrawText(provenance, EnFaceX, 418, 13, Muted, -1, false);
            string center = DiscCenterText(facts);
            picture.DrawText(center == null ? "Disc center not stored" : "Disc center " + center, EnFaceX, 436, 13, Muted, -1, false);
            // Each Key call returns where the next entry starts, so the three entries line up one
            // after another.
            int keyX = EnFaceX;
            keyX = Key(picture, keyX, 458, Ink, "Disc");
            keyX = Key(picture, keyX, 458, Red, "Cup");
            Key(picture, keyX, 458, CircleColor, "3.46 mm circle");
        }

        static int Key(RgbCanvas picture, int x, int y, int color, string label)
        {
            picture.DrawLine(x, y + 8, x + 18, y + 8, 2, color);
            picture.DrawText(label, x + 24, y, 13, Muted, -1, false);
            // The next start is the given x plus 24 for swatch and gap, plus the label width, plus
            // 16 of spacing.
            return x + 24 + RgbCanvas.MeasureText(label, 13) + 16;
        }

        static void Polygon(RgbCanvas picture, int[] xs, int[] ys, int x0, int y0, double scale, int color)
        {
            for (int i = 0; i < xs.Length; i++)
            {
                // Wrapping j to 0 joins the last vertex back to the first, closing the outline;
                // vertices map to cell centers like the ring.
                int j = (i + 1) % xs.Length;
                picture.DrawLine(x0 + (xs[i] + 0.5) * scale, y0 + (ys[i] + 0.5) * scale, x0 + (xs[j] + 0.5) * scale, y0 + (ys[j] + 0.5) * scale, 2, color);
            }
        }

        static void DrawValues(RgbCanvas picture, CirrusDiscFacts facts)
        {
            // Rows start at y 136 after the heading and are 32 pixels apart.
            int y = 100;
            picture.DrawText("ZENLELIO values", 712, y, 16, Ink, -1, true);
            y += 36;
            y = Row(picture, 712, 1028, y, "Average RNFL thickness", Microns(facts.AverageRnflUm), " µm", null);
            y = Row(picture, 712, 1028, y, "Rim area", Fixed(facts.RimAreaMm2, 2), " mm", "2");
            y = Row(picture, 712, 1028, y, "Disc area", Fixed(facts.DiscAreaMm2, 2), " mm", "2");
            y = Row(picture, 712, 1028, y, "Average C/D", Fixed(facts.CupDiscRatio, 2), null, null);
            y = Row(picture, 712, 1028, y, "Vertical C/D", Fixed(facts.VerticalCupDiscRatio, 2), null, null);
            Row(picture, 712, 1028, y, "Cup volume", Fixed(facts.CupVolumeMm3, 3), " mm", "3");
        }

        static int Row(RgbCanvas picture, int x, int right, int y, string label, string value, string unit, string power)
        {
            picture.DrawText(label, x, y, 16, Ink, -1, false);
            // Anchors move leftward from the right edge: the superscript sits at right, the unit
            // is shifted by the superscript width less 2, and the value by the unit width plus 2
            // more.
            int end = right;
            // The power is drawn 6 pixels higher in smaller type to form mm² or mm³; a dash value
            // drops both unit and power.
            if (value != "-" && power != null) { picture.DrawText(power, end, y - 6, 13, Ink, 1, false); end -= RgbCanvas.MeasureText(power, 13) - 2; }
            if (value != "-" && unit != null) { picture.DrawText(unit, end, y, 16, Ink, 1, false); end -= RgbCanvas.MeasureText(unit, 16) + 2; }
            picture.DrawText(value, end, y, 16, Ink, 1, true);
            return y + 32;
        }

        static void DrawTomograms(RgbCanvas picture, CirrusDiscFacts facts, string eye, bool os, CirrusDiscViews views)
        {
            int[] x0s = { 40, 375, 710 };
            string[] titles = { "Horizontal tomogram", "Vertical tomogram", "Circular tomogram (3.46 mm)" };
            for (int i = 0; i < 3; i++) picture.DrawText(titles[i], x0s[i], 716, 16, Ink, -1, true);
            // All three tomograms and a disc center are needed; otherwise the panels stay paper
            // and the reason prefers the text in views.Problem.
            if (views == null || !views.HasTomograms || !CirrusDiscPaths.HasCenter(facts))
            {
                for (int i = 0; i < 3; i++) picture.FillRect(x0s[i], TomoY, TomoW, TomoH, Paper);
                string reason = views == null || string.IsNullOrEmpty(views.Problem) ? NoTomograms : "Not drawn: " + views.Problem;
                picture.DrawText(reason, 40, 963, 13, Muted, -1, false);
                return;
            }
            const int grid = 200, fullWidth = 256;
            // The horizontal scan follows the disc-center row and the vertical scan the
            // disc-center column of the 200 by 200 grid.
            int scanY = facts.DiscOffsetY.Value, scanX = facts.DiscOffsetX.Value;
            var horizontal = new double[grid]; var hMain = new double[grid]; var hRnfl = new double[grid];
            var vertical = new double[grid]; var vMain = new double[grid]; var vRnfl = new double[grid];
            for (int x = 0; x < grid; x++)
            {
                // At returns 0 for a null surface or out-of-range index, and 0 means no point to
                // WindowTop, Polyline and Dot, which all skip values at or below 0.
                horizontal[x] = At(facts.IlmOnh, scanY * grid + x);
                hMain[x] = At(facts.IlmMain, scanY * grid + x);
                hRnfl[x] = At(facts.RnflOuter, scanY * grid + x);
                int row = grid - 1 - x; // the column at the disc center runs from inferior (row 199) to superior (row 0)
                vertical[x] = At(facts.IlmOnh, row * grid + scanX);
                vMain[x] = At(facts.IlmMain, row * grid + scanX);
                vRnfl[x] = At(facts.RnflOuter, row * grid + scanX);
            }
            var circle = new double[fullWidth]; var cMain = new double[fullWidth]; var cRnfl = new double[fullWidth];
            // The circle is sampled at 256 columns through CirclePoint; samples that fall off the
            // grid stay 0 and leave gaps in the drawn lines.
            for (int column = 0; column < fullWidth; column++)
            {
                CirrusDiscPaths.CirclePoint(facts, eye, column, out int x, out int row);
                if (CirrusDiscPaths.OnGrid(x, row)) { circle[column] = At(facts.IlmOnh, row * grid + x); cMain[column] = At(facts.IlmMain, row * grid + x); cRnfl[column] = At(facts.RnflOuter, row * grid + x); }
            }
            int depth = views.Depth;
            // Horizontal and vertical panels show a window from WindowTop spanning 786 rows (6 ×
            // 131), giving both the same vertical scale; the circular panel shows the full depth.
            int horizontalTop = WindowTop(hMain, horizontal);
            int verticalTop = WindowTop(vMain, vertical);
            // A horizontal-line crossing gives an x, used directly as the column; a vertical-line
            // crossing gives a row, and because the vertical array runs from row 199 upward the
            // column is 199 - row, so row 40 becomes column 159.
            Tomogram(picture, views.Horizontal, views.HorizontalWidth, depth, horizontalTop, horizontalTop + 6 * 131, x0s[0], horizontal, hMain, hRnfl, RnflLine, Crossings(facts.CupX, facts.CupY, false, scanY), Crossings(facts.DiscX, facts.DiscY, false, scanY), cup => cup);
            Tomogram(picture, views.Vertical, views.VerticalWidth, depth, verticalTop, verticalTop + 6 * 131, x0s[1], vertical, vMain, vRnfl, RnflLine, Crossings(facts.CupX, facts.CupY, true, scanX), Crossings(facts.DiscX, facts.DiscY, true, scanX), row => grid - 1 - row);
            // The circular panel gets no margin dots because toColumn is null.
            Tomogram(picture, views.Circular, views.CircularWidth, depth, 0, depth, x0s[2], circle, cMain, cRnfl, CircleColor, null, null, null);
            CornerLabels(picture, x0s[0], os ? "N" : "T", os ? "T" : "N");
            CornerLabels(picture, x0s[1], "I", "S");
            string[] clock = { "TEMP", "SUP", "NAS", "INF", "TEMP" };
            for (int i = 0; i < 5; i++) picture.DrawText(clock[i], x0s[2] + (int)Math.Round(TomoW * i / 4.0), 959, 13, Muted, 0, false);
        }

        static void CornerLabels(RgbCanvas picture, int x, string left, string right)
        {
            picture.DrawTextHalo(left, x + 8, 931, 13, 0xFFFFFF, Ink, -1, true);
            picture.DrawTextHalo(right, x + TomoW - 8, 931, 13, 0xFFFFFF, Ink, 1, true);
        }

        static double At(ushort[] surface, int i) { return surface != null && i >= 0 && i < surface.Length ? surface[i] : 0; }

        /// <summary>
        /// Takes the shallowest positive surface depth, preferring the main ILM per column and
        /// falling back to the ONH one; for a shallowest depth of 300 the window starts at 300 -
        /// 117.9 = 182.1, truncated to 182, and with no surface at all it starts at 0.
        /// </summary>
        static int WindowTop(double[] main, double[] onh)
        {
            double top = double.MaxValue;
            for (int i = 0; i < main.Length; i++)
            {
                double surface = main[i] > 0 ? main[i] : onh[i];
                if (surface > 0 && surface < top) top = surface;
            }
            if (top == double.MaxValue) return 0;
            return (int)(top - 6 * 19.65);
        }

        // Where the polygon crosses the given vertical (vertical=true: column x) or
        // horizontal line, sorted along it.
        static List<double> Crossings(int[] xs, int[] ys, bool vertical, int value)
        {
            // For an edge from (10,50) to (30,70) and the horizontal line y = 60, a = 50, b = 70
            // and the crossing is 10 + 10·20/20 = 20.
            var result = new List<double>();
            if (xs == null || ys == null) return result;
            for (int i = 0; i < xs.Length; i++)
            {
                int j = (i + 1) % xs.Length;
                double a = vertical ? xs[i] : ys[i], b = vertical ? xs[j] : ys[j];
                double aAcross = vertical ? ys[i] : xs[i], bAcross = vertical ? ys[j] : xs[j];
                // Edges parallel to the line or lying wholly on one side are skipped; a vertex
                // exactly on the line is reported by both edges that meet there.
                if (a == b || (a - value) * (b - value) > 0) continue;
                result.Add(aAcross + (value - a) * (bAcross - aAcross) / (b - a));
            }
            // Sorting puts the outermost crossings first and last, which are the only two Tomogram
            // marks.
            result.Sort();
            return result;
        }

        static void Tomogram(RgbCanvas picture, byte[] image, int width, int depth, int top, int bottom, int x0, double[] ilm, double[] main, double[] rnfl, int rnflColor, List<double> cup, List<double> disc, System.Func<int, int> toColumn)
        {
            const int height = 207;
            DrawGray(picture, image, width, depth, top, bottom, x0, TomoY, TomoW, TomoH);
            // With a width of 200, sx is 1.55 pixels per column; a 786-row window on 207 pixels
            // gives sy of about 0.263.
            double sx = (double)TomoW / width, sy = (double)height / (bottom - top);
            var ilmDisplay = new double[width];
            // The ONH ILM is preferred and the main ILM fills columns where it is 0; ilm and main
            // are read for each of width columns, so they must hold at least width entries.
            for (int i = 0; i < width; i++) ilmDisplay[i] = ilm[i] > 0 ? ilm[i] : main[i];
            // The RNFL boundary is drawn first so the ILM line lies over it.
            Polyline(picture, rnfl, x0, top, sx, sy, rnflColor);
            Polyline(picture, ilmDisplay, x0, top, sx, sy, Red);
            if (toColumn == null) return;
            // Cup dots sit on the displayed ILM in solid red and disc dots sit on the RNFL
            // boundary with a white center, matching DrawLineKey.
            if (cup != null && cup.Count >= 2) foreach (double side in new[] { cup[0], cup[cup.Count - 1] }) Dot(picture, ilmDisplay, toColumn((int)Math.Round(side)), x0, top, sx, sy, Red, Red);
            if (disc != null && disc.Count >= 2) foreach (double side in new[] { disc[0], disc[disc.Count - 1] }) Dot(picture, rnfl, toColumn((int)Math.Round(side)), x0, top, sx, sy, RnflLine, White);
        }

        static void Dot(RgbCanvas picture, double[] line, int column, int x0, int top, double sx, double sy, int ring, int fill)
        {
            // A column outside the line gives no dot.
            if (column < 0 || column >= line.Length) return;
            // Looks for the nearest column with a positive depth up to 11 columns either side,
            // left before right; the first one found decides, and if it lies outside the panel
            // vertically no dot is drawn even when a farther column would fit.
            for (int offset = 0; offset < 12; offset++)
                foreach (int x in new[] { column - offset, column + offset })
                {
                    if (x < 0 || x >= line.Length || line[x] <= 0) continue;
                    double px = x0 + (x + 0.5) * sx, py = TomoY + (line[x] - top) * sy;
                    if (py < TomoY || py > TomoY + TomoH) return;
                    picture.FillDisc(px, py, 4.5, ring);
                    picture.FillDisc(px, py, 3, fill);
                    return;
                }
        }

        static void Polyline(RgbCanvas picture, double[] line, int x0, int top, double sx, double sy, int color)
        {
            for (int x = 0; x + 1 < line.Length; x++)
            {
                // A segment is dropped whole when either end is missing or falls outside the
                // panel's height; there is no partial clipping.
                if (line[x] <= 0 || line[x + 1] <= 0) continue;
                double ay = TomoY + (line[x] - top) * sy, by = TomoY + (line[x + 1] - top) * sy;
                if (ay < TomoY || by < TomoY || ay > TomoY + TomoH || by > TomoY + TomoH) continue;
                picture.DrawLine(x0 + (x + 0.5) * sx, ay, x0 + (x + 1.5) * sx, by, 1.6, color);
            }
        }

        static void DrawGray(RgbCanvas picture, byte[] image, int width, int rows, int top, int bottom, int x0, int y0, int w, int h)
        {
            // Output pixel centers map back into the source, stretching its full width over w and
            // rows top..bottom over h.
            double sx = (double)width / w, sy = (double)(bottom - top) / h;
            for (int dy = 0; dy < h; dy++)
            {
                double gy = top + (dy + 0.5) * sy - 0.5;
                for (int dx = 0; dx < w; dx++)
                {
                    double gx = (dx + 0.5) * sx - 0.5;
                    int v = (int)Math.Round(Sample(image, width, rows, gx, gy));
                    // Each sample goes out as an equal red, green and blue triple, so the tile
                    // stays gray.
                    picture.SetPixel(x0 + dx, y0 + dy, (v << 16) | (v << 8) | v);
                }
            }
        }

        static double Sample(byte[] image, int width, int rows, double gx, double gy)
        {
            // Plain bilinear interpolation over the four surrounding source pixels.
            int x0 = (int)Math.Floor(gx), y0 = (int)Math.Floor(gy);
            double fx = gx - x0, fy = gy - y0;
            double v00 = Px(image, width, rows, x0, y0), v10 = Px(image, width, rows, x0 + 1, y0);
            double v01 = Px(image, width, rows, x0, y0 + 1), v11 = Px(image, width, rows, x0 + 1, y0 + 1);
            return (v00 * (1 - fx) + v10 * fx) * (1 - fy) + (v01 * (1 - fx) + v11 * fx) * fy;
        }

        static double Px(byte[] image, int width, int rows, int x, int y)
        {
            // Rows outside the image read as 0, so a window reaching above row 0 or below the last
            // row shows black, while columns past either side repeat the edge pixel.
            if (y < 0 || y >= rows) return 0;
            x = Clamp(x, 0, width - 1);
            return image[y * width + x];
        }

        static double Bilinear(float[] t, int g, double gx, double gy)
        {
            int x0 = Clamp((int)Math.Floor(gx), 0, g - 1), y0 = Clamp((int)Math.Floor(gy), 0, g - 1);
            int x1 = Math.Min(g - 1, x0 + 1), y1 = Math.Min(g - 1, y0 + 1);
            double fx = Math.Max(0, Math.Min(1, gx - x0)), fy = Math.Max(0, Math.Min(1, gy - y0));
            double v00 = t[y0 * g + x0], v10 = t[y0 * g + x1], v01 = t[y1 * g + x0], v11 = t[y1 * g + x1];
            // When any of the four neighbours is NaN it falls back to the nearest cell, which may
            // itself be NaN; the map then paints that pixel disc gray.
            if (double.IsNaN(v00) || double.IsNaN(v10) || double.IsNaN(v01) || double.IsNaN(v11))
            {
                int nx = Clamp((int)Math.Round(gx), 0, g - 1), ny = Clamp((int)Math.Round(gy), 0, g - 1);
                return t[ny * g + nx];
            }
            return (v00 * (1 - fx) + v10 * fx) * (1 - fy) + (v01 * (1 - fx) + v11 * fx) * fy;
        }

        static void DrawLineKey(RgbCanvas picture, int x, int y)
        {
            // The key uses the same colors and dot styles as Tomogram draws.
            picture.DrawText("In the tomograms (ZENLELIO's):", x, y, 13, Muted, -1, false);
            y += 24; picture.DrawLine(x, y + 8, x + 18, y + 8, 2, Red); picture.DrawText("ILM", x + 24, y, 13, Muted, -1, false);
            y += 22; picture.DrawLine(x, y + 8, x + 18, y + 8, 2, RnflLine); picture.DrawText("RNFL outer boundary (purple on the circle)", x + 24, y, 13, Muted, -1, false);
            y += 22; picture.FillDisc(x + 9, y + 8, 4.5, Red); picture.DrawText("cup margin", x + 24, y, 13, Muted, -1, false);
            y += 22; picture.FillDisc(x + 9, y + 8, 4.5, RnflLine); picture.FillDisc(x + 9, y + 8, 3, White); picture.DrawText("disc margin", x + 24, y, 13, Muted, -1, false);
        }

        static void DrawQuadrants(RgbCanvas picture, CirrusDiscFacts facts, bool os, int cx, int cy)
        {
            picture.DrawText("Quadrants (µm)", cx, cy - 118, 16, Ink, 0, true);
            picture.DrawRing(cx, cy, 50, 1.4, Ink);
            // Diagonals at 45° and 135° split the ring into four quadrants centered on 0°, 90°,
            // 180° and 270°.
            for (int i = 0; i < 2; i++)
            {
                double angle = (45 + 90 * i) * Math.PI / 180;
                picture.DrawLine(cx + 50 * Math.Cos(angle), cy - 50 * Math.Sin(angle), cx - 50 * Math.Cos(angle), cy + 50 * Math.Sin(angle), 1.2, Ink);
            }
            string[] name = { "T", "S", "N", "I" };
            double[] degrees = { os ? 0 : 180, 90, os ? 180 : 0, 270 };
            for (int i = 0; i < 4; i++)
            {
                double angle = degrees[i] * Math.PI / 180;
                // Letters sit 27 pixels from the center inside the ring and values 72 pixels out
                // beyond it, each raised 8 pixels.
                picture.DrawText(name[i], (int)Math.Round(cx + 27 * Math.Cos(angle)), (int)Math.Round(cy - 27 * Math.Sin(angle) - 8), 13, Muted, 0, false);
                picture.DrawText(Microns(facts.QuadrantsUm[i]), (int)Math.Round(cx + 72 * Math.Cos(angle)), (int)Math.Round(cy - 72 * Math.Sin(angle) - 8), 13, Ink, 0, true);
            }
        }

        static void DrawClockHours(RgbCanvas picture, CirrusDiscFacts facts, string eye, int cx, int cy)
        {
            picture.DrawText("Clock hours (µm)", cx, cy - 118, 16, Ink, 0, true);
            picture.DrawRing(cx, cy, 50, 1.4, Ink);
            // Six diameters at 15° + 30°·i make twelve sectors whose centers fall on the hour
            // positions.
            for (int i = 0; i < 6; i++)
            {
                double angle = (15 + 30 * i) * Math.PI / 180;
                picture.DrawLine(cx + 50 * Math.Cos(angle), cy - 50 * Math.Sin(angle), cx - 50 * Math.Cos(angle), cy + 50 * Math.Sin(angle), 1, Ink);
            }
            for (int i = 0; i < 12; i++)
            {
                int hour = ClockPosition(eye, i);
                // The angle 90 - 30·hour puts 12 at the top, 3 at 0° on the right and 9 on the
                // left, so OD index 0 lands in the same place as the quadrant T.
                double angle = (90 - 30 * hour) * Math.PI / 180;
                picture.DrawText(Microns(facts.ClockHoursUm[i]), (int)Math.Round(cx + 70 * Math.Cos(angle)), (int)Math.Round(cy - 70 * Math.Sin(angle) - 8), 13, Ink, 0, true);
            }
        }

        static double AxisTop(double[] values, double floor, double step)
        {
            double max = 0;
            foreach (double v in values) if (!double.IsNaN(v) && !double.IsInfinity(v) && v > max) max = v;
            // With an RNFL maximum of 237, floor 200 and step 50 the top is 250; a rim maximum of
            // 650 stays at the floor 800, as does an array with no finite positive value.
            return max <= floor ? floor : Math.Ceiling(max / step) * step;
        }

        // A stored profile drawn as a closed curve, with TEMP/SUP/NAS/INF marks every quarter.
        static void DrawCurve(RgbCanvas picture, string title, double[] values, int x0, int y0, int width, int height, double top)
        {
            picture.DrawText(title, x0 - 32, y0 - 34, 16, Ink, -1, true);
            int baseline = y0 + height;
            for (int i = 0; i <= 4; i++)
            {
                // Gridlines sit at quarter heights with the baseline darker, and labels at 0, half
                // and full top.
                int y = baseline - (int)Math.Round(height * i / 4.0);
                picture.FillRect(x0, y, width, 1, i == 0 ? Muted : Rule);
                if (i % 2 == 0) picture.DrawText((top * i / 4.0).ToString("0", CultureInfo.InvariantCulture), x0 - 8, y - 8, 13, Muted, 1, false);
            }
            picture.FillRect(x0, y0, 1, height, Muted);
            string[] mark = { "TEMP", "SUP", "NAS", "INF", "TEMP" };
            for (int i = 0; i < mark.Length; i++) picture.DrawText(mark[i], x0 + (int)Math.Round(width * i / 4.0), baseline + 8, 13, Muted, 0, false);
            int n = values.Length;
            // The last segment wraps to values[0] and ends at x0 + width, closing the curve; an
            // empty array draws no segments.
            for (int i = 0; i < n; i++)
            {
                double a = ClampValue(values[i], top), b = ClampValue(values[(i + 1) % n], top);
                double ax = x0 + (double)width * i / n, bx = x0 + (double)width * (i + 1) / n;
                picture.DrawLine(ax, baseline - height * a / top, bx, baseline - height * b / top, 2, Ink);
            }
        }

        /// <summary>
        /// NaN, infinite and negative values drop to the baseline and anything above top is held at
        /// top.
        /// </summary>
        static double ClampValue(double v, double top) { return double.IsNaN(v) || double.IsInfinity(v) || v < 0 ? 0 : (v > top ? top : v); }

        static int Clamp(int v, int lo, int hi) { return v < lo ? lo : (v > hi ? hi : v); }

        /// <summary>
        /// Blends each channel linearly and rounds; with f = 0.3 a channel of 100 blended toward
        /// 200 gives 130.
        /// </summary>
        static int Mix(int a, int b, double f)
        {
            int r = (int)Math.Round(((a >> 16) & 0xFF) * (1 - f) + ((b >> 16) & 0xFF) * f);
            int g = (int)Math.Round(((a >> 8) & 0xFF) * (1 - f) + ((b >> 8) & 0xFF) * f);
            int blue = (int)Math.Round((a & 0xFF) * (1 - f) + (b & 0xFF) * f);
            return (r << 16) | (g << 8) | blue;
        }
    }

    /// <summary>The scan tiles drawn on the page: the three tomograms with their widths
    /// and depth, and the en-face view.</summary>
    public sealed class CirrusDiscViews
    {
        /// <summary>
        /// Depth is the row count shared by all three tomogram images, each read as width columns
        /// by Depth rows with index y * width + x.
        /// </summary>
        public int Depth { get; set; }
        public byte[] Horizontal { get; set; }
        public int HorizontalWidth { get; set; }
        public byte[] Vertical { get; set; }
        public int VerticalWidth { get; set; }
        public byte[] Circular { get; set; }
        public int CircularWidth { get; set; }
        public byte[] EnFace { get; set; }
        public bool EnFaceFromZenlelio { get; set; }
        /// <summary>
        /// When set, it is printed after "Not drawn: " in place of the default tomogram notice.
        /// </summary>
        public string Problem { get; set; }
        public string SourceCube { get; set; }
        public string SourceEnFace { get; set; }

        /// <summary>
        /// Draw shows tomograms only when this is true, which needs all three images.
        /// </summary>
        public bool HasTomograms { get { return Horizontal != null && Vertical != null && Circular != null; } }
    }
}
