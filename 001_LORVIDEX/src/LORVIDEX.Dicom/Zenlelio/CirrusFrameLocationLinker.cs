using System;
using System.Globalization;
using LORVIDEX.Core.Zenlelio;

namespace LORVIDEX.Dicom.Zenlelio
{
    /// <summary>
    /// Links each structural frame of a stored exam to the line on the fundus
    /// image where that scan was taken.
    /// </summary>
    public static class CirrusFrameLocationLinker
    {
        /// <summary>Which revision of the geometry specification these rules
        /// are transcribed from.</summary>
        public const string RuleVersion = "geometry.md 2026-10-03";

        /// <summary>
        /// The scan pattern of one object, from its role and protocol code.
        /// Anterior, cornea, pachymetry and angle protocols are not supported.
        /// "5 Line Raster" is drawn bottom-first; "21 Line" is drawn top-first.
        /// </summary>
        public static CirrusScanPattern PatternOf(CirrusRole role,
            CirrusObject o, CirrusObject cube)
        {
            string code = (o.ProtocolCodeValue ?? string.Empty)
                .Trim().ToUpperInvariant();
            string meaning = (o.ProtocolCodeMeaning ?? string.Empty).Trim();
            if (meaning.IndexOf("Anterior", StringComparison.OrdinalIgnoreCase) >= 0
                || meaning.IndexOf("Cornea", StringComparison.OrdinalIgnoreCase) >= 0
                || meaning.IndexOf("Pachymetry", StringComparison.OrdinalIgnoreCase) >= 0
                || meaning.IndexOf("Angle", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return CirrusScanPattern.Unsupported;
            }
            switch (role)
            {
                case CirrusRole.Cube:
                case CirrusRole.MacularThickness:
                    return CirrusScanPattern.Cube;
                case CirrusRole.OpticNerveHD:
                    // Only under a macular cube.
                    if (cube == null
                        || (cube.ProtocolCodeMeaning ?? string.Empty).IndexOf(
                            "Macular", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        return CirrusScanPattern.Unsupported;
                    }
                    return CirrusScanPattern.HdLinePair;
                case CirrusRole.OpticNerveImage:
                    // The line widths come from the cube; without one there is
                    // nothing to place the lines by.
                    if (cube == null)
                    {
                        return CirrusScanPattern.Unsupported;
                    }
                    return CirrusScanPattern.RawLinePair;
                case CirrusRole.CubeCfpPair:
                {
                    if (o.Frames < 2)
                    {
                        return CirrusScanPattern.Unsupported;
                    }
                    if (code == "SD-S3"
                        || code == "SD-S51"
                        || meaning.IndexOf("5 Line Raster",
                               StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return CirrusScanPattern.RasterBottomFirst;
                    }
                    if (code == "SD-S78"
                        || meaning.IndexOf("21 Line",
                               StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return CirrusScanPattern.RasterTopFirst;
                    }
                    return CirrusScanPattern.Unsupported;
                }
                default:
                    return CirrusScanPattern.Unsupported;
            }
        }

        /// <summary>
        /// Build the plan for one structural object (one line per frame, 0-based).
        /// Returns a degraded plan whose Reason explains the omission.
        /// </summary>
        public static CirrusFrameLocationPlan Plan(CirrusScanPattern pattern,
            string protocolLabel, CirrusScanPlacement placement,
            CirrusScanPlacement cubePlacement, CirrusLsoGeometry lso,
            bool likelyOnly)
        {
            if (pattern == CirrusScanPattern.Unsupported)
            {
                return CirrusFrameLocationPlan.Omit(
                    "pattern-unproven:" + (protocolLabel ?? "?"));
            }
            if (lso == null)
            {
                return CirrusFrameLocationPlan.Omit("no-usable-fundus-image");
            }
            if (lso.IsDark)
            {
                return CirrusFrameLocationPlan.Omit("fundus-image-dark");
            }
            if (placement == null
                || !placement.OffsetXMm.HasValue
                || !placement.OffsetYMm.HasValue)
            {
                return CirrusFrameLocationPlan.Omit("scan-offset-tags-missing");
            }
            if (lso.RowSpacingMm <= 0.0 || lso.ColumnSpacingMm <= 0.0
                || lso.StoredRows < 2 || lso.StoredColumns < 2)
            {
                return CirrusFrameLocationPlan.Omit("fundus-spacing-invalid");
            }
            int n = placement.Frames;
            if (n < 1)
            {
                return CirrusFrameLocationPlan.Omit("no-frames");
            }
            // An unknown scan extent omits the plan rather than guessing one.
            if (placement.WidthMm <= 0.0)
            {
                return CirrusFrameLocationPlan.Omit("scan-width-unknown");
            }

            // Scan centre in mm on the fundus image, and the scan rotation.
            double cx, cy, angleRad;
            Centre(placement, lso, out cx, out cy, out angleRad);

            var lines = new float[n][];
            for (int k = 0; k < n; k++)
            {
                double xs1, ys1, xs2, ys2;
                if (!ScanSegment(pattern, k, n, placement, cubePlacement,
                        out xs1, out ys1, out xs2, out ys2))
                {
                    return CirrusFrameLocationPlan.Omit("scan-extent-unknown");
                }
                double r1, c1, r2, c2;
                ToUprightPixel(xs1, ys1, cx, cy, angleRad, lso, out r1, out c1);
                ToUprightPixel(xs2, ys2, cx, cy, angleRad, lso, out r2, out c2);
                // [row1, col1, row2, col2] in upright pixel coordinates.
                lines[k] = new float[]
                {
                    (float)r1, (float)c1, (float)r2, (float)c2
                };
            }

            bool tracking = placement.Tracking.HasValue && placement.Tracking.Value == 1.0;
            CirrusFrameLocationConfidence confidence =
                (tracking && !likelyOnly)
                    ? CirrusFrameLocationConfidence.Precise
                    : CirrusFrameLocationConfidence.Likely;
            string reason = confidence == CirrusFrameLocationConfidence.Precise
                ? "tag-formula:tracking-on"
                : (!tracking
                    ? "tag-formula:tracking-off-or-absent"
                    : "tag-formula:pattern-likely-not-proven");
            return new CirrusFrameLocationPlan
            {
                Confidence = confidence,
                Reason = reason,
                StoredFrameLines = lines
            };
        }

        /// <summary>
        /// The scan centre in mm on the fundus image: the offset pair rotated
        /// about the image centre, plus the fundus image's own shift. A missing
        /// or non-finite rotation counts as zero.
        /// </summary>
        public static void Centre(CirrusScanPlacement placement,
            CirrusLsoGeometry lso, out double cx, out double cy, out double a)
        {
            a = (placement.RotationRad.HasValue
                 && !double.IsNaN(placement.RotationRad.Value)
                 && !double.IsInfinity(placement.RotationRad.Value))
                ? placement.RotationRad.Value
                : 0.0;
            double centreR = (lso.StoredRows - 1) / 2.0 * lso.RowSpacingMm;
            double centreC = -(lso.StoredColumns - 1) / 2.0 * lso.ColumnSpacingMm;
            double tx = placement.OffsetXMm.Value - centreR;
            double ty = placement.OffsetYMm.Value - centreC;
            double c = Math.Cos(a), s = Math.Sin(a);
            double xs = centreR + c * tx - s * ty;
            double ys = centreC + s * tx + c * ty;
            cx = xs + lso.BetaXMm;
            cy = ys + lso.BetaYMm;
        }

        /// <summary>A scan-frame point on the STORED image, using the stored
        /// pixel spacing.</summary>
        public static void ToStoredPixel(double xs, double ys,
            double cx, double cy, double a, CirrusLsoGeometry lso,
            out double row, out double col)
        {
            double rx = cx + Math.Cos(a) * xs - Math.Sin(a) * ys;
            double ry = cy + Math.Sin(a) * xs + Math.Cos(a) * ys;
            row = (lso.StoredRows - 1) / 2.0 - rx / lso.RowSpacingMm;
            col = (lso.StoredColumns - 1) / 2.0 + ry / lso.ColumnSpacingMm;
        }

        /// <summary>
        /// A scan-frame point in UPRIGHT display coordinates.
        /// </summary>
        public static void ToUprightPixel(double xs, double ys,
            double cx, double cy, double a, CirrusLsoGeometry lso,
            out double row, out double col)
        {
            double rx = cx + Math.Cos(a) * xs - Math.Sin(a) * ys;
            double ry = cy + Math.Sin(a) * xs + Math.Cos(a) * ys;
            row = (lso.StoredColumns - 1) / 2.0 + ry / lso.ColumnSpacingMm;
            col = (lso.StoredRows - 1) / 2.0 + rx / lso.RowSpacingMm;
        }

        /// <summary>The end points, in scan-frame mm, of line k of the scan.
        /// Returns false when the extent needed for the pattern is unknown.</summary>
        /// <param name="n">The number of lines drawing the scan.</param>
        public static bool ScanSegment(CirrusScanPattern pattern,
            int k, int n, CirrusScanPlacement placement,
            CirrusScanPlacement cubePlacement,
            out double xs1, out double ys1, out double xs2, out double ys2)
        {
            xs1 = ys1 = xs2 = ys2 = 0.0;
            double L = placement.WidthMm;
            double H = placement.HeightMm;
            double f = n > 1 ? (double)k / (n - 1) : 0.5;
            switch (pattern)
            {
                case CirrusScanPattern.Cube:
                case CirrusScanPattern.RasterBottomFirst:
                    // Lines evenly spaced over the height, first line at the bottom.
                    if (n > 1 && H <= 0.0)
                    {
                        return false;
                    }
                    ys1 = ys2 = ((n > 1 ? (double)(n - 1 - k) / (n - 1) : 0.5) - 0.5) * H;
                    xs1 = -0.5 * L;
                    xs2 = 0.5 * L;
                    return true;
                case CirrusScanPattern.RasterTopFirst:
                    if (n > 1 && H <= 0.0)
                    {
                        return false;
                    }
                    ys1 = ys2 = (f - 0.5) * H;
                    xs1 = -0.5 * L;
                    xs2 = 0.5 * L;
                    return true;
                case CirrusScanPattern.HdLinePair:
                    if (k == 0)
                    {
                        xs1 = -0.5 * L;
                        xs2 = 0.5 * L;
                        ys1 = ys2 = 0.0;
                    }
                    else
                    {
                        xs1 = xs2 = 0.0;
                        ys1 = -0.5 * L;
                        ys2 = 0.5 * L;
                    }
                    return true;
                case CirrusScanPattern.RawLinePair:
                    // Two vertical lines at 0.8 and 0.2 of the cube's width.
                    if (cubePlacement == null
                        || cubePlacement.WidthMm <= 0.0
                        || cubePlacement.HeightMm <= 0.0)
                    {
                        return false;
                    }
                    xs1 = xs2 = ((k == 0 ? 0.8 : 0.2) - 0.5) * cubePlacement.WidthMm;
                    ys1 = -0.5 * cubePlacement.HeightMm;
                    ys2 = 0.5 * cubePlacement.HeightMm;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>One line as text, one decimal per value.</summary>
        public static string Format(float[] line)
        {
            if (line == null)
            {
                return "null";
            }
            return "[" + string.Join(",", Array.ConvertAll(line,
                v => v.ToString("0.0", CultureInfo.InvariantCulture))) + "]";
        }
    }
}
