/*
 * Builds a fixed OCT volume of 96 frames, each 128 depth rows of 256 lateral bytes, without any
 * input data. Each column has a bright layer centred on a surface height that waves across frames
 * and lateral positions. The layer holds three dark bands, and low noise fills everything else.
 * Noise is a pure hash of the sample indices, so every call yields the same bytes.
 */
using System;

namespace LORVIDEX.Core.Imaging
{
    public static class SyntheticOctVolume
    {
        private const int FrameCount = 96;
        private const int LateralSampleCount = 256;
        private const int DepthSampleCount = 128;
        private const uint NoiseSeed = 1801u;

        public static OctVolume Build()
        {
            // The layout is frame-major, then depth row, then lateral position. It must match the
            // index formula used when storing samples below.
            var samples = new byte[FrameCount * DepthSampleCount * LateralSampleCount];
            for (var frame = 0; frame < FrameCount; frame++)
            {
                // Slow and fast each cover one full sine period across frames and across lateral
                // positions. This keeps the surface within 64 ± 16, and with the ±12 layer it
                // stays inside the 128-sample depth.
                var slow = Math.PI * 2d * frame / (FrameCount - 1d);
                for (var lateral = 0; lateral < LateralSampleCount; lateral++)
                {
                    var fast = Math.PI * 2d * lateral / (LateralSampleCount - 1d);
                    var surface = 64d + 9d * Math.Sin(slow) + 7d * Math.Cos(fast);
                    for (var depth = 0; depth < DepthSampleCount; depth++)
                    {
                        var offset = depth - surface;
                        var distance = Math.Abs(offset);
                        var value = Noise(frame, lateral, depth, 0, 3);
                        // Brightness rises toward the surface. At a distance of 0 it is 148 + 84 =
                        // 232 plus or minus 5 of noise, and at a distance of 12 it is 148 plus or
                        // minus 5. Outside the layer only noise from 0 to 3 remains.
                        if (distance <= 12d)
                        {
                            value = 148 + (int)Math.Round((12d - distance) * 7d)
                                + Noise(frame, lateral, depth, -5, 5);
                            /* Three dark bands inside the bright layer. */
                            if (Math.Abs(offset + 5d) < 1.25
                                || Math.Abs(offset - 1d) < 1d
                                || Math.Abs(offset - 6d) < 1.25)
                            {
                                value -= 62;
                            }
                        }
                        samples[(frame * DepthSampleCount + depth)
                            * LateralSampleCount + lateral] = (byte)Clamp(value, 0, 255);
                    }
                }
            }
            return new OctVolume(
                FrameCount,
                LateralSampleCount,
                DepthSampleCount,
                samples);
        }

        private static int Noise(
            int frame,
            int lateral,
            int depth,
            int minimum,
            int maximum)
        {
            // unchecked lets the 32-bit multiplications wrap instead of throwing when the build
            // checks overflow.
            unchecked
            {
                var value = NoiseSeed;
                value ^= (uint)(frame * 0x9E3779B9u);
                value ^= (uint)(lateral * 0x85EBCA6Bu);
                value ^= (uint)(depth * 0xC2B2AE35u);
                value ^= value >> 16;
                value *= 0x7FEB352Du;
                value ^= value >> 15;
                value *= 0x846CA68Bu;
                value ^= value >> 16;
                // The modulo maps the hash into the inclusive range. A range of -5..5 has 11
                // outcomes.
                return minimum + (int)(value % (uint)(maximum - minimum + 1));
            }
        }

        private static int Clamp(int value, int minimum, int maximum)
        {
            return value < minimum ? minimum : value > maximum ? maximum : value;
        }
    }
}
