using System;

namespace LORVIDEX.Core.Imaging
{
    /// <summary>
    /// Deterministic GPU-independent OCT volume projections. All limits are
    /// inclusive. A cut is an axis coordinate and a zero-thickness slab returns
    /// exactly that one position. Ranges are never wrapped at an edge.
    /// </summary>
    public static class OctVolumeProjections
    {
        /// <summary>
        /// Exact integer mean over the inclusive depth range. The returned
        /// width-by-frame map has frame-major, lateral-minor ordering.
        /// </summary>
        public static byte[] EnfaceMean(OctVolume volume, int depthStart, int depthEnd)
        {
            ValidateProjectionArguments(volume, depthStart, depthEnd);

            var output = new byte[volume.Frames * volume.Width];
            var sampleCount = depthEnd - depthStart + 1;

            for (var frame = 0; frame < volume.Frames; frame++)
            {
                var outputFrameBase = frame * volume.Width;
                for (var lateral = 0; lateral < volume.Width; lateral++)
                {
                    long sum = 0;
                    for (var depth = depthStart; depth <= depthEnd; depth++)
                    {
                        sum += volume.Voxels[
                            (frame * volume.Height + depth) * volume.Width + lateral];
                    }

                    output[outputFrameBase + lateral] = (byte)(sum / sampleCount);
                }
            }

            return output;
        }

        /// <summary>
        /// Exact unsigned byte maximum over the inclusive depth range. The
        /// returned width-by-frame map has frame-major, lateral-minor ordering.
        /// </summary>
        public static byte[] EnfaceMax(OctVolume volume, int depthStart, int depthEnd)
        {
            ValidateProjectionArguments(volume, depthStart, depthEnd);

            var output = new byte[volume.Frames * volume.Width];

            for (var frame = 0; frame < volume.Frames; frame++)
            {
                var outputFrameBase = frame * volume.Width;
                for (var lateral = 0; lateral < volume.Width; lateral++)
                {
                    byte maximum = 0;
                    for (var depth = depthStart; depth <= depthEnd; depth++)
                    {
                        var value = volume.Voxels[
                            (frame * volume.Height + depth) * volume.Width + lateral];
                        if (value > maximum)
                        {
                            maximum = value;
                        }
                    }

                    output[outputFrameBase + lateral] = maximum;
                }
            }

            return output;
        }

        /// <summary>
        /// Returns the inclusive source interval selected by clamping a cut to
        /// the source axis and spanning back by slab positions. The start is
        /// clamped at zero; the end is the clamped cut.
        /// </summary>
        public static (int Start, int End) VisibleInterval(int axisLength, int cut, int slab)
        {
            if (axisLength <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(axisLength));
            }
            if (slab < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(slab));
            }

            var clampedCut = Clamp(cut, 0, axisLength - 1);
            return (Math.Max(0, clampedCut - slab), clampedCut);
        }

        private static void ValidateProjectionArguments(
            OctVolume volume, int depthStart, int depthEnd)
        {
            if (volume == null)
            {
                throw new ArgumentNullException(nameof(volume));
            }
            if (depthStart < 0 || depthStart >= volume.Height)
            {
                throw new ArgumentOutOfRangeException(nameof(depthStart));
            }
            if (depthEnd < 0 || depthEnd >= volume.Height || depthEnd < depthStart)
            {
                throw new ArgumentOutOfRangeException(nameof(depthEnd));
            }
        }

        private static int Clamp(int value, int minimum, int maximum)
        {
            if (value < minimum)
            {
                return minimum;
            }
            return value <= maximum ? value : maximum;
        }
    }
}
