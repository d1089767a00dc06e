using System;
using System.Globalization;
using LORVIDEX.Core.Imaging;

namespace LORVIDEX.Core.Zenlelio
{
    /// <summary>
    /// The whole card's own drawing and wording — what the clinician sees, with no record
    /// short-form and no instrument error string anywhere near it.
    /// </summary>
    /// <remarks>
    /// Every drawn sample is the device's stored value, placed in its contour band as it is;
    /// the printed numbers are rounded half away from zero by <see cref="Microns"/>. Nothing
    /// here interpolates a gap or blends a band edge: each pixel takes the nearest stored sample.
    /// </remarks>
    public static class CirrusPachymetryPicture
    {
        public const int Width = 1060;
        public const int Height = 800;
        public const string DrawingVersion = "pachy-map-2";

        /// <summary>The thinnest point somewhere outside the drawn map — stated, not drawn off the card.</summary>
        public const string OutsideTheMap = "outside the map";

        /// <summary>The thinnest point where this capture did not store its position — stated, not drawn at a made-up place.</summary>
        public const string PositionNotStored = "position not stored";

        public const string Notice =
            "Values reported by the device (ZENLELIO CIRRUS). Unified computed none of them; "
            + "it drew this picture from ZENLELIO's stored map.";

        /// <summary>Geometry of the drawn map, kept in one place so the panel and the ring labels agree.</summary>
        private const int MapCenterX = 340, MapCenterY = 420;
        private const double PixelsPerMm = 64.0;   // 9 mm across is 576 px, inside an 800 px card

        /// <summary>White — the card background and outside the drawn map.</summary>
        private const int White = 0xFFFFFF;
        private const int Ink = 0x1A1A1A;            // near-black
        private const int Muted = 0x5F6368;
        private const int RingColor = 0x2E6B2E;

        /// <summary>Where the device stored no value.</summary>
        private const int NoData = 0xFFFFFF;

        /// <summary>
        /// The pachymetry contour legend: 21 bands, lowest first. The band edges come from
        /// <see cref="Low"/> and <see cref="Step"/>.
        /// </summary>
        public static readonly int[] Legend =
        {
            0x1216FE, 0x424DFF, 0x5172FF, 0x5892FE, 0x55B1FC, 0x4DCDFA, 0x3CE7F9, 0x08FFF4,
            0x33FFC8, 0x39FF88, 0x28FF01, 0x8FFE01, 0xBFFC00, 0xE3F900, 0xFFF600, 0xFFD800,
            0xFFBB00, 0xFF9E01, 0xFF7E00, 0xFF5700, 0xFE0000,
        };

        /// <summary>The bottom edge of the first contour band (µm) — <c>&gt;= 350</c> for corneal, <c>&gt;= 40</c> for epithelial. One source for the panel and both drawings.</summary>
        public static double Low(CirrusPachymetryMapKind kind)
        {
            return kind != CirrusPachymetryMapKind.Corneal ? 40.0 : 350.0;
        }

        /// <summary>The band width (µm) — 20 µm for corneal, 1 µm for epithelial.</summary>
        public static double Step(CirrusPachymetryMapKind kind)
        {
            return kind != CirrusPachymetryMapKind.Corneal ? 1.0 : 20.0;
        }

        /// <summary>A sample's band (0..<see cref="Legend"/>.Length - 1, values beyond either end clamped to it), or -1 for NaN and values at or below zero — the one rule behind the drawing, the thinnest marker and the detail panel.</summary>
        public static int Band(CirrusPachymetryMapKind kind, double microns)
        {
            if (double.IsNaN(microns) || microns <= 0.0)
            {
                return -1;
            }
            double band = Math.Floor((microns - Low(kind)) / Step(kind));
            return band < 0.0 ? 0 : (band > Legend.Length - 1 ? Legend.Length - 1 : (int)band);
        }

        public static string Title(CirrusPachymetryMapKind kind)
        {
            return kind != CirrusPachymetryMapKind.Corneal
                ? "Epithelial thickness"
                : "Corneal thickness (pachymetry)";
        }

        /// <summary>The device's value in whole µm, rounded half away from zero; <c>-</c> where ZENLELIO stored none.</summary>
        public static string Microns(double? v)
        {
            if (v == null || double.IsNaN(v.Value) || double.IsInfinity(v.Value) || v.Value < 0.0)
            {
                return "-";
            }
            return Math.Round(v.Value, MidpointRounding.AwayFromZero)
                .ToString("0", CultureInfo.InvariantCulture);
        }

        /// <summary>Draws one map from the facts the ZENLELIO XML states.</summary>
        public static RgbCanvas Draw(CirrusPachymetryFacts facts, CirrusPachymetryMapKind kind, string eye, string examText)
        {
            if (facts == null)
            {
                throw new ArgumentNullException("facts");
            }
            CirrusPachymetryMap map = kind == CirrusPachymetryMapKind.Corneal ? facts.Corneal : facts.Epithelial;
            if (map == null)
            {
                throw new ArgumentException("map missing", "facts");
            }
            RgbCanvas c = new RgbCanvas(Width, Height);
            c.Fill(White);

            int size = facts.MapSize;
            double cell = size / 9.0;                       // cells per mm
            double radius = 4.5;                            // mm — the 9 mm drawn map
            double px = radius * PixelsPerMm;
            for (int py = (int)(MapCenterY - px) - 1; py <= (int)(MapCenterY + px) + 1; py++)
            {
                for (int ax = (int)(MapCenterX - px) - 1; ax <= (int)(MapCenterX + px) + 1; ax++)
                {
                    double mmx = (ax - MapCenterX) / PixelsPerMm;      // screen x
                    double mmy = (py - MapCenterY) / PixelsPerMm;
                    if (mmx * mmx + mmy * mmy > radius * radius)
                    {
                        continue;
                    }
                    // screen right = +x, up = -y; the grid row increases DOWNWARD from the vertex
                    int x = (int)Math.Round(map.VertexX + mmx * cell, MidpointRounding.AwayFromZero);
                    int y = (int)Math.Round(map.VertexY + mmy * cell, MidpointRounding.AwayFromZero);
                    int band = x < 0 || y < 0 || x >= size || y >= size ? -1 : Band(kind, map.Values[y * size + x]);
                    c.SetPixel(ax, py, band < 0 ? White : Legend[band]);
                }
            }

            // The zone rings, the eight sector spokes and the centre mark.
            double innerPx = map.RingDiametersMm[0] / 2.0 * PixelsPerMm;
            double outerPx = map.RingDiametersMm[map.RingDiametersMm.Length - 1] / 2.0 * PixelsPerMm;
            foreach (double diameter in map.RingDiametersMm)
            {
                c.DrawRing(MapCenterX, MapCenterY, diameter / 2.0 * PixelsPerMm, 1.4, RingColor);
            }
            for (int i = 0; i < 8; i++)
            {
                double a = (22.5 + 45.0 * i) * Math.PI / 180.0;
                c.DrawLine(MapCenterX + innerPx * Math.Cos(a), MapCenterY - innerPx * Math.Sin(a),
                    MapCenterX + (outerPx + 14.0) * Math.Cos(a), MapCenterY - (outerPx + 14.0) * Math.Sin(a), 1.4, RingColor);
            }
            c.DrawLine(MapCenterX - 6, MapCenterY - 6, MapCenterX + 6, MapCenterY + 6, 3.2, Ink);
            c.DrawLine(MapCenterX - 6, MapCenterY + 6, MapCenterX + 6, MapCenterY - 6, 3.2, Ink);
            c.DrawLine(MapCenterX - 5, MapCenterY - 5, MapCenterX + 5, MapCenterY + 5, 1.4, 0xFFFFFF);
            c.DrawLine(MapCenterX - 5, MapCenterY + 5, MapCenterX + 5, MapCenterY - 5, 1.4, 0xFFFFFF);

            // THINNEST — a ringed dot at the sample point ZENLELIO stored, so the number in the
            // panel has a place on the map. Drawn only when the point lies on the drawn map: a
            // stored position outside it is still stated in words, never drawn off the card.
            bool thinnestOnMap = ThinnestOnMap(facts, map);
            if (thinnestOnMap)
            {
                double tx = MapCenterX + (map.ThinnestX.Value - map.VertexX) / cell * PixelsPerMm;
                double ty = MapCenterY + (map.ThinnestY.Value - map.VertexY) / cell * PixelsPerMm;
                c.FillDisc(tx, ty, 6.5, Ink);
                c.FillDisc(tx, ty, 4.8, White);
            }

            // The ZENLELIO sector numbers (centre, then each zone between two rings) printed on
            // the drawing itself — NaN means the device stored no value there and nothing is drawn.
            if (map.SectorMean != null)
            {
                DrawNumber(c, map.SectorMean[0], MapCenterX, MapCenterY - 24);
                // draw only the zones the stored sector means cover
                int zones = map.RingDiametersMm.Length - 1;
                for (int ring = 0; ring < zones && 1 + 8 * (ring + 1) <= map.SectorMean.Length; ring++)
                {
                    double px2 = (map.RingDiametersMm[ring] + map.RingDiametersMm[ring + 1]) / 4.0 * PixelsPerMm;
                    for (int quadrant = 0; quadrant < 8; quadrant++)
                    {
                        double a = 45.0 * quadrant * Math.PI / 180.0;
                        DrawNumber(c, map.SectorMean[1 + 8 * ring + quadrant],
                            MapCenterX + px2 * Math.Cos(a), MapCenterY - px2 * Math.Sin(a));
                    }
                }
            }

            // Orientation marks in grey
            string e = (eye ?? string.Empty).Trim().ToUpperInvariant();
            int nt = (int)px + 22;      // just outside the data circle
            c.DrawText("S", MapCenterX, MapCenterY - nt - 10, 16, Muted, 0, true);
            c.DrawText("I", MapCenterX, MapCenterY + nt - 8, 16, Muted, 0, true);
            if (e == "OD" || e == "OS")
            {
                c.DrawText(e == "OD" ? "N" : "T", MapCenterX + nt, MapCenterY - 9, 16, Muted, 0, true);
                c.DrawText(e == "OD" ? "T" : "N", MapCenterX - nt, MapCenterY - 9, 16, Muted, 0, true);
            }

            // ---------- card header ----------
            c.DrawText(Title(kind), 32, 24, 22, Ink, -1, true);
            if (e == "OD" || e == "OS")
            {
                c.DrawText(e, Width - 32, 24, 22, Ink, 1, true);
            }
            if (!string.IsNullOrEmpty(examText))
            {
                c.DrawText(examText, 32, 56, 13, Muted, -1, false);
            }
            c.FillRect(32, 80, Width - 64, 1, 0xDADCE0);

            DrawLegend(c, kind);
            DrawNumbersPanel(c, kind, map, thinnestOnMap);

            c.FillRect(32, Height - 44, Width - 64, 1, 0xDADCE0);
            // notice (always the notice, never the raw error)
            c.DrawText(Notice, 32, Height - 34, 13, Muted, -1, false);
            return c;
        }

        /// <summary>One ZENLELIO sector number, printed for a point where the device stored one (NaN — the device's "no value" — prints nothing) — in dark type over a white halo, so it stays legible over any band.</summary>
        private static void DrawNumber(RgbCanvas c, float value, double x, double y)
        {
            if (float.IsNaN(value) || value < 0f)
            {
                return;
            }
            c.DrawTextHalo(Microns(value), (int)Math.Round(x), (int)Math.Round(y) - 8,
                13, Ink, White, 0, true);
        }

        /// <summary>The vertical contour legend — one band per <see cref="Legend"/> entry.</summary>
        private static void DrawLegend(RgbCanvas c, CirrusPachymetryMapKind kind)
        {
            int top = 168, bandHeight = 24;
            for (int i = 0; i < Legend.Length; i++)
            {
                int y = top + (Legend.Length - 1 - i) * bandHeight;
                c.FillRect(676, y, 26, bandHeight, Legend[i]);
                if (i % 2 == 0)
                {
                    double edge = Low(kind) + Step(kind) * i;
                    string label = edge.ToString("0", CultureInfo.InvariantCulture) + (i == Legend.Length - 1 ? " µm" : string.Empty);
                    c.DrawText(label, 708, y + bandHeight / 2 - 8, 13, Ink, -1, false);
                }
            }
            string bar = "Step " + Step(kind).ToString("0", CultureInfo.InvariantCulture) + " µm";
            c.DrawText(bar, 676, top + Legend.Length * bandHeight + 8, 13, Muted, -1, false);
        }

        /// <summary>
        /// True when ZENLELIO's stored thinnest point lies ON the drawn map (inside its 9 mm
        /// circle) — the only case the drawing marks it. A stored point outside that circle is
        /// not marked and is stated in words.
        /// </summary>
        public static bool ThinnestOnMap(CirrusPachymetryFacts facts, CirrusPachymetryMap map)
        {
            if (facts == null || map == null || map.ThinnestX == null || map.ThinnestY == null || facts.MapSize <= 0)
            {
                return false;
            }
            double cell = facts.MapSize / 9.0;
            double mmx = (map.ThinnestX.Value - map.VertexX) / cell;     // screen x
            double mmy = (map.ThinnestY.Value - map.VertexY) / cell;
            double radius = 4.5;
            return mmx * mmx + mmy * mmy <= radius * radius;
        }

        /// <summary>
        /// The reading's caption. Only when the device STATED its thinnest value does its
        /// position word mean anything: on the map a dot is drawn, beyond it the point is
        /// stated so, and where the device stored the value but no position it is stated as
        /// absent, never as "outside the map".
        /// </summary>
        public static string ThinnestNote(CirrusPachymetryMap map, bool onMap)
        {
            if (map == null || map.Thinnest == null)
            {
                return null;
            }
            if (onMap)
            {
                return "where ZENLELIO found it";
            }
            return map.ThinnestX == null || map.ThinnestY == null ? PositionNotStored : OutsideTheMap;
        }

        /// <summary>ZENLELIO's own panel beside the map: central, the thinnest point, the centre sector values, and a caption for the map's numbers.</summary>
        private static void DrawNumbersPanel(RgbCanvas c, CirrusPachymetryMapKind kind, CirrusPachymetryMap map, bool thinnestShown)
        {
            int y = 168;
            c.DrawText("ZENLELIO values (µm)", 790, y, 16, Ink, -1, true); y += 34;
            y = Row(c, 790, 1028, y, kind == CirrusPachymetryMapKind.Corneal ? "Central corneal" : "Central epithelium", Microns(map.Central));
            y = Row(c, 790, 1028, y, "Thinnest", Microns(map.Thinnest));
            // The same ringed dot as on the map, so the reading and its place match.
            if (map.Thinnest != null && thinnestShown)
            {
                c.FillDisc(797, y + 8, 6.5, Ink);
                c.FillDisc(797, y + 8, 4.8, White);
                c.DrawText("where ZENLELIO found it", 810, y, 13, Muted, -1, false);
                y += 24;
            }
            else if (map.Thinnest != null)
            {
                // no drawn point to refer to: the position is stated in words instead
                c.DrawText(ThinnestNote(map, false), 790, y, 13, Muted, -1, false);
                y += 24;
            }
            y += 12;
            c.DrawText("Center 2 mm", 790, y, 16, Ink, -1, true); y += 30;
            y = Row(c, 790, 1028, y, "Minimum", Microns(map.SectorMin == null ? null : map.SectorMin[0]));
            y = Row(c, 790, 1028, y, "Average", Microns(map.SectorMean == null ? null : map.SectorMean[0]));
            y = Row(c, 790, 1028, y, "Maximum", Microns(map.SectorMax == null ? null : map.SectorMax[0]));
            y += 12;
            c.DrawText("Numbers on the map:", 790, y, 13, Muted, -1, false);
            y += 20;
            c.DrawText("ZENLELIO's average per zone", 790, y, 13, Muted, -1, false);
        }

        private static int Row(RgbCanvas c, int x, int right, int y, string label, string value)
        {
            c.DrawText(label, x, y, 16, Ink, -1, false);
            c.DrawText(value, right, y, 16, Ink, 1, true);
            return y + 28;
        }
    }
}
