/*
 * Converts a stack of 16-bit frames into an 8-bit OctVolume by stretching contrast against
 * centiles of all samples pooled together. FromUShortFrames checks the dimensions and requires
 * every frame to hold exactly width × height samples. It then gets the lo/hi window from
 * ComputeWindowCore and rescales each sample linearly into 0–255. ComputeWindow returns the same
 * window for frames of any non-zero length without building a volume. The window comes from
 * copying every sample into one array and sorting it, so memory and time grow with the whole
 * stack.
 */
using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.Imaging
{
    /// <summary>
    /// Pools all voxels in an already-decoded stack and maps the 1st and 99th
    /// nearest-rank centiles to 0 and 255. Equal or reversed centiles use the
    /// observed min and max; a fully flat stack remains all zero.
    /// </summary>
    public static class OctVolumeNormalization
    {
        public static OctVolume FromUShortFrames(
            IReadOnlyList<ushort[]> frames, int width, int height)
        {
            if (width <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(width));
            }
            if (height <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(height));
            }

            var expectedFrameLength = GetExpectedFrameLength(width, height);
            var sampleCount = ValidateFrames(frames, expectedFrameLength);
            ComputeWindowCore(frames, sampleCount, out var lo, out var hi);

            var voxels = new byte[sampleCount];
            // A flat window leaves every voxel at zero instead of dividing by zero.
            if (hi == lo)
            {
                return new OctVolume(frames.Count, width, height, voxels);
            }

            var dynamicRange = hi - lo;
            var cursor = 0;
            for (var frameIndex = 0; frameIndex < frames.Count; frameIndex++)
            {
                var source = frames[frameIndex];
                for (var sourceIndex = 0; sourceIndex < source.Length; sourceIndex++)
                {
                    // Samples below lo go negative and those above hi exceed 255, and both are
                    // clamped. Midpoints round away from zero: with lo 0 and hi 510, a sample of
                    // 253 gives 126.5, stored as 127.
                    var scaled =
                        Math.Round((source[sourceIndex] - lo) * 255.0 / dynamicRange,
                        MidpointRounding.AwayFromZero);
                    voxels[cursor++] = (byte)Clamp(scaled, 0.0, 255.0);
                }
            }

            return new OctVolume(frames.Count, width, height, voxels);
        }

        /// <summary>
        /// Computes the same pooled 1st/99th nearest-rank window and reversed or
        /// flat-stack fallback as <see cref="FromUShortFrames"/>, without voxels.
        /// </summary>
        public static void ComputeWindow(
            IReadOnlyList<ushort[]> frames, out ushort lo, out ushort hi)
        {
            var sampleCount = ValidateFrames(frames, null);
            ComputeWindowCore(frames, sampleCount, out lo, out hi);
        }

        private static void ComputeWindowCore(
            IReadOnlyList<ushort[]> frames, int sampleCount,
            out ushort lo, out ushort hi)
        {
            var pooled = new ushort[sampleCount];
            var cursor = 0;
            for (var index = 0; index < frames.Count; index++)
            {
                var source = frames[index];
                Array.Copy(source, 0, pooled, cursor, source.Length);
                cursor += source.Length;
            }

            Array.Sort(pooled);
            // Nearest rank takes sorted index ceil(p × N) − 1. With N = 50 that gives indexes 0
            // and 49, so any pool under 100 samples spans its own minimum and maximum.
            lo = pooled[NearestRankIndex(sampleCount, 0.01)];
            hi = pooled[NearestRankIndex(sampleCount, 0.99)];
            // The pool is sorted and the high index is never below the low one, so this branch
            // runs only when the two samples are equal. The window then widens to the pooled
            // extremes; if those match too, FromUShortFrames takes its flat-stack path.
            if (hi <= lo)
            {
                lo = pooled[0];
                hi = pooled[pooled.Length - 1];
            }
        }

        private static int ValidateFrames(
            IReadOnlyList<ushort[]> frames, int? expectedFrameLength)
        {
            if (frames == null)
            {
                throw new ArgumentNullException(nameof(frames));
            }
            if (frames.Count == 0)
            {
                throw new ArgumentException("At least one frame is required.",
                    nameof(frames));
            }

            // Counted as a long and checked after every frame, so the pooled copy is known to fit
            // an int-sized array before it is allocated.
            long sampleCount = 0;
            for (var index = 0; index < frames.Count; index++)
            {
                var frame = frames[index];
                if (frame == null)
                {
                    throw new ArgumentException($"Frame {index} is null.",
                        nameof(frames));
                }
                if (expectedFrameLength.HasValue &&
                    frame.Length != expectedFrameLength.Value)
                {
                    throw new ArgumentException(
                        $"Frame {index} must contain exactly {expectedFrameLength.Value} samples; actual length is {frame.Length}.",
                        nameof(frames));
                }
                // Without a fixed length, empty frames are refused, which also keeps the pool
                // non-empty so the centile indexes never become −1; with a fixed length, positive
                // width and height already rule out empty frames.
                if (!expectedFrameLength.HasValue && frame.Length == 0)
                {
                    throw new ArgumentException(
                        $"Frame {index} contains no samples.", nameof(frames));
                }

                sampleCount += frame.Length;
                if (sampleCount > int.MaxValue)
                {
                    throw new ArgumentOutOfRangeException(nameof(frames),
                        "The pooled sample count exceeds the supported array length.");
                }
            }

            return (int)sampleCount;
        }

        private static int GetExpectedFrameLength(int width, int height)
        {
            // The long product stops width × height from wrapping; the error names width even when
            // height is the cause.
            var expectedFrameLength = (long)width * height;
            if (expectedFrameLength > int.MaxValue)
            {
                throw new ArgumentOutOfRangeException(nameof(width),
                    "The frame dimensions exceed the supported array length.");
            }
            return (int)expectedFrameLength;
        }

        private static int NearestRankIndex(int sampleCount, double percentile)
        {
            return (int)Math.Ceiling(percentile * sampleCount) - 1;
        }

        private static double Clamp(double value, double minimum, double maximum)
        {
            if (value < minimum)
            {
                return minimum;
            }
            return value > maximum ? maximum : value;
        }
    }
}
