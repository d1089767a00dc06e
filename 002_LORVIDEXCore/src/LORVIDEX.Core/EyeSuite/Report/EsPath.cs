/*
 * Records vector paths as a list of one-letter segment codes with float coordinates: 'm' move, 'l'
 * line, 'q' quadratic, 'c' cubic and 'h' close. Static factories build lines, quadratic curves,
 * elliptical arcs and closed ellipses from double geometry, approximating arcs and ellipses with
 * cubic curves. JavaMoveTo, JavaClosePath and JavaAppend apply collapsing rules to the same list:
 * repeated moves merge, repeated closes are dropped, and an appended path can join the current one
 * with a line. Readers take the segments straight from the Segments list.
 */
using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.EyeSuite.Report
{
    // A vector path and the java.awt.geom shapes the originals draw:
    // Line2D.Double, QuadCurve2D.Double, Arc2D.Double, Ellipse2D.Double.
    internal sealed class EsPath
    {
        /// <summary>
        /// Each entry pairs a code with its coordinates; 'h' carries an empty array, which HasPoint
        /// and LastPoint use to tell point-bearing segments apart. Values are stored as float, so
        /// double inputs lose precision here.
        /// </summary>
        internal readonly List<KeyValuePair<char, float[]>> Segments =
            new List<KeyValuePair<char, float[]>>();

        public void MoveTo(float x, float y) { Segments.Add(new KeyValuePair<char, float[]>('m', new[] { x, y })); }
        public void LineTo(float x, float y) { Segments.Add(new KeyValuePair<char, float[]>('l', new[] { x, y })); }
        public void CurveTo(float x1, float y1, float x2, float y2, float x3, float y3)
        { Segments.Add(new KeyValuePair<char, float[]>('c', new[] { x1, y1, x2, y2, x3, y3 })); }
        /// <summary>
        /// Always adds a close, even right after another one; JavaClosePath is the variant that
        /// drops repeats.
        /// </summary>
        public void ClosePath() { Segments.Add(new KeyValuePair<char, float[]>('h', new float[0])); }

        /// <summary>
        /// 'q' has no PDF path operator of its own, unlike m, l, c and h.
        /// </summary>
        public void QuadTo(float x1, float y1, float x2, float y2)
        { Segments.Add(new KeyValuePair<char, float[]>('q', new[] { x1, y1, x2, y2 })); }

        // moveTo adjacent to a previous moveTo only replaces its point,
        // and closePath adjacent to another closePath does nothing.
        public void JavaMoveTo(float x, float y)
        {
            // Only the latest entry is checked, so a run of moves leaves one entry holding the
            // last point.
            if (Segments.Count > 0 && Segments[Segments.Count - 1].Key == 'm')
                Segments[Segments.Count - 1] =
                    new KeyValuePair<char, float[]>('m', new[] { x, y });
            else
                MoveTo(x, y);
        }

        public void JavaClosePath()
        {
            // An empty path still receives a close here.
            if (Segments.Count == 0 || Segments[Segments.Count - 1].Key != 'h')
                ClosePath();
        }

        // Appends another path. With connect, its first moveTo becomes a
        // lineTo unless the point does not move and the path was not just
        // closed; the other segments are copied.
        public void JavaAppend(EsPath shape, bool connect)
        {
            foreach (KeyValuePair<char, float[]> segment in shape.Segments)
            {
                float[] p = segment.Value;
                switch (segment.Key)
                {
                    case 'm':
                        // Connecting needs an earlier segment with a point; without one the move
                        // stays a move, merging into a preceding move if there is one.
                        if (connect && Segments.Count >= 1 && HasPoint())
                        {
                            float[] last = LastPoint();
                            // After a close the move always becomes a line; otherwise a move to
                            // the current end point adds nothing: with the path ending at (10,10),
                            // m(10,10) is dropped and m(12,10) becomes l(12,10).
                            if (Segments[Segments.Count - 1].Key == 'h'
                                || last[0] != p[0] || last[1] != p[1])
                                LineTo(p[0], p[1]);
                        }
                        else
                            JavaMoveTo(p[0], p[1]);
                        break;
                    case 'l':
                        LineTo(p[0], p[1]);
                        break;
                    case 'q':
                        QuadTo(p[0], p[1], p[2], p[3]);
                        break;
                    case 'c':
                        CurveTo(p[0], p[1], p[2], p[3], p[4], p[5]);
                        break;
                    // Any code other than m, l, q and c is treated as a close.
                    default:
                        JavaClosePath();
                        break;
                }
                // Connecting applies only to the first appended segment; later moves inside the
                // appended path stay moves.
                connect = false;
            }
        }

        private bool HasPoint()
        {
            // Scans from the start and stops at the first segment that has coordinates.
            foreach (KeyValuePair<char, float[]> segment in Segments)
                if (segment.Value.Length >= 2)
                    return true;
            return false;
        }

        private float[] LastPoint()
        {
            // Walks back past closes and returns the last two floats of the latest point-bearing
            // segment, which for a curve is its end point.
            for (int i = Segments.Count - 1; i >= 0; i--)
            {
                float[] p = Segments[i].Value;
                if (p.Length >= 2)
                    return new[] { p[p.Length - 2], p[p.Length - 1] };
            }
            // Gives a NaN pair when no segment has a point; JavaAppend asks HasPoint first, so it
            // does not reach this case.
            return new[] { float.NaN, float.NaN };
        }

        public static EsPath Line(double x1, double y1, double x2, double y2)
        {
            var path = new EsPath();
            path.MoveTo((float)x1, (float)y1);
            path.LineTo((float)x2, (float)y2);
            return path;
        }

        public static EsPath Quad(double x1, double y1, double cx, double cy, double x2, double y2)
        {
            var path = new EsPath();
            path.MoveTo((float)x1, (float)y1);
            path.QuadTo((float)cx, (float)cy, (float)x2, (float)y2);
            return path;
        }

        // Open arc: one moveTo, then one cubic curve per segment. Angles
        // are negated for the downward y axis; the segment count is
        // ceil(|extent|/90), and a zero extent yields the lone moveTo.
        public static EsPath Arc(double x, double y, double w, double h, double start, double extent)
        {
            var path = new EsPath();
            // A negative width or height gives an empty path.
            if (w < 0 || h < 0)
                return path;
            double rx = w / 2;
            double ry = h / 2;
            double cx = x + rx;
            double cy = y + ry;
            // Both angles are negated so that positive angles, measured counter-clockwise with y
            // up, turn the right way on a page whose y grows downward.
            double start0 = -EsPath.JavaToRadians(start);
            double ext = -extent;
            int segments;
            double angle;
            double k;
            // Extents of a full turn or more draw exactly one full ellipse in four quarter curves;
            // k is the value Btan gives for a quarter turn, negated together with the angle for
            // negative extents.
            if (ext >= 360 || ext <= -360)
            {
                segments = 4;
                angle = Math.PI / 2;
                k = 0.5522847498307933;
                if (ext < 0)
                {
                    angle = -angle;
                    k = -k;
                }
            }
            else
            {
                // Splits into pieces of at most 90 degrees: extent 135 becomes ext -135, which
                // gives two segments of -67.5 degrees each.
                segments = (int)Math.Ceiling(Math.Abs(ext) / 90);
                angle = EsPath.JavaToRadians(ext / segments);
                k = Btan(angle);
                // A zero extent gives k 0, so no curve is added and only the start point remains.
                if (k == 0)
                    segments = 0;
            }
            // Start point on the ellipse at start0 with radii rx and ry; each curve below begins
            // where the previous one ended.
            path.MoveTo((float)(cx + Math.Cos(start0) * rx), (float)(cy + Math.Sin(start0) * ry));
            for (int i = 1; i <= segments; i++)
            {
                double begin = start0 + angle * (i - 1);
                double c1 = Math.Cos(begin);
                double s1 = Math.Sin(begin);
                // First control point: the begin point pushed along the tangent (-sin, cos) by k
                // and scaled by the radii.
                float cp1x = (float)(cx + (c1 - k * s1) * rx);
                float cp1y = (float)(cy + (s1 + k * c1) * ry);
                double finish = begin + angle;
                double c2 = Math.Cos(finish);
                double s2 = Math.Sin(finish);
                // Second control point: the end point pulled back along its own tangent by k.
                float cp2x = (float)(cx + (c2 + k * s2) * rx);
                float cp2y = (float)(cy + (s2 - k * c2) * ry);
                path.CurveTo(cp1x, cp1y, cp2x, cp2y, (float)(cx + c2 * rx), (float)(cy + s2 * ry));
            }
            return path;
        }

        // Degrees are divided by 180 before the multiply by pi.
        internal static double JavaToRadians(double degrees)
        {
            // Keep this order; multiplying by pi before dividing by 180 can round differently in
            // the last bit and shift the floats of every arc point.
            return degrees / 180 * Math.PI;
        }

        private static double Btan(double increment)
        {
            // Halving first makes sin/(1 + cos) equal to the tangent of a quarter of the given
            // increment, so the result is 4/3 · tan(increment/4); a quarter turn gives 1.3333 ·
            // 0.7071 / 1.7071 ≈ 0.5523, the constant used in Arc, and zero gives zero.
            increment /= 2;
            return 1.3333333333333333 * Math.Sin(increment) / (1.0 + Math.Cos(increment));
        }

        // Closed ellipse of four cubic curves, starting at the right-hand point.
        public static EsPath Ellipse(double x, double y, double w, double h)
        {
            // Each row holds two control points and an end point as fractions of the box; they are
            // scaled by w and h and offset by x and y.
            double[][] curves =
            {
                new[] { 1, 0.7761423749153966, 0.7761423749153966, 1, 0.5, 1 },
                new[] { 0.22385762508460333, 1, 0, 0.7761423749153966, 0, 0.5 },
                new[] { 0, 0.22385762508460333, 0.22385762508460333, 0, 0.5, 0 },
                new[] { 0.7761423749153966, 0, 1, 0.22385762508460333, 1, 0.5 },
            };
            var path = new EsPath();
            // The start is the end point of the last row, (1, 0.5) of the box, so the fourth curve
            // returns exactly to it and the close adds no visible edge.
            double[] start = curves[3];
            path.MoveTo((float)(x + start[4] * w), (float)(y + start[5] * h));
            // With y growing downward the curves run from right to bottom, left, top and back to
            // right.
            for (int i = 0; i < 4; i++)
            {
                double[] c = curves[i];
                path.CurveTo((float)(x + c[0] * w), (float)(y + c[1] * h),
                             (float)(x + c[2] * w), (float)(y + c[3] * h),
                             (float)(x + c[4] * w), (float)(y + c[5] * h));
            }
            path.ClosePath();
            return path;
        }
    }
}
