/*
 * Builds disc-analysis images from a 200 x 200 cube whose frames arrive one at a time through a
 * caller's delegate. FromCube first computes every ring position with CirclePoint. It then reads
 * each stored frame once, maps it to a grid row, and copies the depth columns that row contributes
 * to the horizontal scan, the vertical scan, the ring and, if asked, the en face average.
 * RnflThicknessUm works only on the stored boundary arrays. Stretch turns the float en face image
 * into bytes.
 */
using System;
using System.Threading;

namespace LORVIDEX.Core.Zenlelio
{
    /// <summary>
    /// The disc-analysis images, built from a 200 x 200 cube's stored
    /// frames. The horizontal and vertical images are the two scans
    /// through the disc centre. The circular image is a 256-sample ring
    /// about that centre. The optional en face image averages a band
    /// below the ILM.
    /// </summary>
    public static class CirrusDiscPaths
    {
        /// <summary>The ring has 256 samples.</summary>
        public const int CircleSamples = 256;

        /// <summary>
        /// Converts a difference between boundary depth indices to microns: 10 indices give
        /// 19.53125 microns.
        /// </summary>
        public const double MicronsPerDepthIndex = 1.953125;

        /// <summary>How deep below the ILM the en face band reaches, in
        /// depth indices.</summary>
        public const int EnFaceBandDepth = 300;

        /// <summary>
        /// CirclePoint and FromCube read both offsets through .Value, so this must hold before
        /// either of them uses the centre.
        /// </summary>
        public static bool HasCenter(CirrusDiscFacts facts)
        {
            return facts != null && facts.DiscOffsetX != null && facts.DiscOffsetY != null;
        }

        /// <summary>Ring sample <paramref name="k"/>: 256 points on a
        /// fixed-radius circle about the measured centre. For OD sample 0
        /// lies at the smaller column; OS runs the other way.</summary>
        public static void CirclePoint(CirrusDiscFacts facts, string eye, int k, out int column, out int row)
        {
            var radius = 57.66666666666667;
            // For OS, sample 0 is at angle 0, the larger column, and the angle rises with k. For
            // OD it starts at pi and falls, which mirrors the ring left to right. Both reach pi/2
            // at k = 64, which lies about 58 rows above the centre, since the row subtracts the
            // sine.
            var angle = string.Equals((eye ?? string.Empty).Trim(), "OS", StringComparison.OrdinalIgnoreCase)
                ? 2 * Math.PI * k / CircleSamples
                : Math.PI - 2 * Math.PI * k / CircleSamples;
            // With a centre column of 100, OS sample 0 gives 157.67, which rounds to 158. Points
            // can fall off the grid, so callers filter them with OnGrid.
            column = (int)Math.Round(facts.DiscOffsetX.Value + radius * Math.Cos(angle), MidpointRounding.AwayFromZero);
            row = (int)Math.Round(facts.DiscOffsetY.Value - radius * Math.Sin(angle), MidpointRounding.AwayFromZero);
        }

        public static bool OnGrid(int column, int row)
        {
            // Valid indices run from 0 to 199 on both axes.
            return column >= 0 && row >= 0 && column < 200 && row < 200;
        }

        /// <summary>
        /// Per-scan retinal nerve fibre layer thickness between the two
        /// boundaries, in microns; NaN where either boundary is missing.
        /// </summary>
        public static float[] RnflThicknessUm(CirrusDiscFacts facts)
        {
            if (facts == null || facts.RnflOuter == null || facts.IlmOnh == null)
            {
                return null;
            }

            int cells = 40000;
            // Both boundary arrays must hold one value per grid cell, 200 x 200; any other length
            // gives null.
            if (facts.RnflOuter.Length != cells || facts.IlmOnh.Length != cells)
            {
                return null;
            }

            var value = new float[cells];
            for (int i = 0; i < cells; i++)
            {
                var outer = facts.RnflOuter[i];
                var inner = facts.IlmOnh[i];
                // A zero boundary counts as missing. For example, outer 150 and inner 100 give 50
                // indices, which is 97.65625 microns.
                value[i] = outer == 0 || inner == 0 || outer < inner
                    ? float.NaN
                    : (float)((outer - inner) * MicronsPerDepthIndex);
            }
            return value;
        }

        /// <summary>
        /// Each stored frame must be aScans x depth bytes with the A-scan as the outer index,
        /// frame[x * depth + z]. On any early return, views carries only Depth and Problem.
        /// </summary>
        public static CirrusDiscViews FromCube(
            CirrusDiscFacts facts, string eye, int frames, int aScans, int depth,
            Func<int, byte[]> storedFrame, bool makeEnFace, CancellationToken ct)
        {
            if (facts == null)
            {
                throw new ArgumentNullException("facts");
            }
            if (storedFrame == null)
            {
                throw new ArgumentNullException("storedFrame");
            }

            var views = new CirrusDiscViews { Depth = depth };
            const int grid = 200;
            if (frames != grid || aScans != grid || depth < 64)
            {
                views.Problem = "cube " + frames + "x" + aScans + "x" + depth + " is not the analysis's " + grid + "x" + grid + " grid";
                return views;
            }
            if (!HasCenter(facts))
            {
                views.Problem = "no disc center stored";
                return views;
            }

            int center = facts.DiscOffsetY.Value;
            int discColumn = facts.DiscOffsetX.Value;

            // The ring's places, computed once.
            var ringColumn = new int[CircleSamples];
            var ringRow = new int[CircleSamples];
            for (int k = 0; k < CircleSamples; k++)
            {
                CirclePoint(facts, eye, k, out ringColumn[k], out ringRow[k]);
            }

            // Each image is depth rows tall, stored at index z * width + position.
            var horizontal = new byte[depth * grid];
            var vertical = new byte[depth * grid];
            var circular = new byte[depth * CircleSamples];
            var enFace = makeEnFace ? new float[grid * grid] : null;

            for (int w = 0; w < frames; w++)
            {
                // The token is checked before each frame is read, so cancellation stops the loop
                // between frames.
                ct.ThrowIfCancellationRequested();
                var frame = storedFrame(w);
                if (frame == null || frame.Length != aScans * depth)
                {
                    views.Problem = "stored frame " + w + " could not be read";
                    return views;
                }
                int row = frames - 1 - w;   // stored frames run in the opposite order to the grid's rows

                // Only the frame whose row is the centre row fills the horizontal image.
                if (row == center)
                {
                    for (int x = 0; x < aScans; x++)
                    {
                        for (int z = 0; z < depth; z++)
                        {
                            horizontal[z * grid + x] = frame[x * depth + z];
                        }
                    }
                }

                // Each frame fills one vertical column at the disc column, and that column equals
                // w. For example, w = 0 gives row 199 and column 0.
                int column = grid - 1 - row;
                for (int z = 0; z < depth; z++)
                {
                    vertical[z * grid + column] = frame[discColumn * depth + z];
                }

                for (int k = 0; k < CircleSamples; k++)
                {
                    // A ring sample is written by the frame whose row matches it. Samples off the
                    // grid stay at the array's default of zero.
                    if (ringRow[k] == row && OnGrid(ringColumn[k], ringRow[k]))
                    {
                        for (int z = 0; z < depth; z++)
                        {
                            circular[z * CircleSamples + k] = frame[ringColumn[k] * depth + z];
                        }
                    }
                }

                if (enFace != null)
                {
                    for (int x = 0; x < aScans; x++)
                    {
                        // IlmMain is indexed per grid cell. With no surface, or one outside 1 to
                        // depth - 1, the whole depth is averaged. A surface at 100 with a depth of
                        // 1024 averages indices 100 to 399.
                        int surface = facts.IlmMain != null ? facts.IlmMain[row * grid + x] : 0;
                        int top = surface > 0 && surface < depth ? surface : 0;
                        int end = surface > 0 && surface < depth ? Math.Min(depth, surface + EnFaceBandDepth) : depth;
                        long sum = 0;
                        for (int z = top; z < end; z++)
                        {
                            sum += frame[x * depth + z];
                        }
                        enFace[row * grid + x] = end > top ? (float)sum / (end - top) : 0;
                    }
                }
            }

            views.Horizontal = horizontal;
            views.HorizontalWidth = grid;
            views.Vertical = vertical;
            views.VerticalWidth = grid;
            views.Circular = circular;
            views.CircularWidth = CircleSamples;
            if (enFace != null)
            {
                // Stretch converts the float averages to bytes.
                views.EnFace = Stretch(enFace);
                views.EnFaceFromZenlelio = false;
            }
            return views;
        }

        /// <summary>
        /// 1 % and 99 % stretch, clamped: the contrast these images are
        /// read at.
        /// </summary>
        public static byte[] Stretch(float[] values)
        {
            // The sort works on a copy so that values keeps its grid order. For 40000 values the
            // bounds are sorted[400] and sorted[39600].
            var sorted = (float[])values.Clone();
            Array.Sort(sorted);
            float low = sorted[(int)(sorted.Length * 0.01)];
            float high = sorted[(int)(sorted.Length * 0.99)];
            var bytes = new byte[values.Length];
            // When the image is flat, a span of 1 avoids dividing by zero.
            float span = high > low ? high - low : 1;
            for (int i = 0; i < values.Length; i++)
            {
                double v = (values[i] - low) * 255.0 / span;
                // Out-of-range values are clamped to 0 or 255 first. Math.Round rounds halves to
                // even: with low 20 and high 120, the value 70 maps to 127.5, which becomes 128.
                bytes[i] = (byte)(v < 0 ? 0 : v > 255 ? 255 : Math.Round(v));
            }
            return bytes;
        }
    }
}
