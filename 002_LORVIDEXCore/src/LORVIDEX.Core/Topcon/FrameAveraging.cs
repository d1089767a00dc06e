using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.Topcon
{
    /// <summary>
    /// Frame averaging: each output frame is the mean of a window of neighbouring
    /// frames, clamped at the edges of the stack.
    /// </summary>
    public static class FrameAveraging
    {
        /// <summary>True for the supported modes: 0 (off), 2 and 3.</summary>
        public static bool IsAllowed(int frameAveraging)
        {
            switch (frameAveraging)
            {
                case 0:
                case 2:
                case 3:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Computes the bounds-clamped window [start, end) around one frame; for
        /// frame_averaging &lt;= 1 this always degenerates to just the frame itself.
        /// </summary>
        /// <param name="index">Zero-based center frame index.</param>
        /// <param name="count">Total frames available.</param>
        /// <param name="frameAveraging">0 (off), 2 or 3.</param>
        /// <param name="start">Window start index, inclusive.</param>
        /// <param name="endExclusive">Window end index, exclusive.</param>
        public static void Window(int index, int count, int frameAveraging, out int start, out int endExclusive)
        {
            if (frameAveraging <= 1)
            {
                start = index;
                endExclusive = index + 1;
                return;
            }

            start = index - (frameAveraging - 1) / 2;
            endExclusive = (index + frameAveraging / 2) + 1;

            if (start < 0)
            {
                start = 0;
            }

            if (endExclusive > count)
            {
                endExclusive = count;
            }
        }

        /// <summary>
        /// Averages a full frame stack into one pixel buffer per output frame, in source
        /// order — straight per-pixel arithmetic mean over <see cref="Window"/>, rounded
        /// to nearest. A degenerate window size (0 or 1) returns the frames unchanged.
        /// </summary>
        public static DecodedFrame[] Average(IReadOnlyList<DecodedFrame> frames, int frameAveraging)
        {
            if (frames == null)
            {
                throw new ArgumentNullException("frames");
            }

            if (frameAveraging < 0)
            {
                throw new ArgumentOutOfRangeException("frameAveraging", frameAveraging, "Frame averaging must be 0 (off) or a positive window size.");
            }

            int count = frames.Count;
            DecodedFrame[] result = new DecodedFrame[count];
            if (count == 0)
            {
                return result;
            }

            DecodedFrame template = frames[0];
            if (template == null)
            {
                throw new ArgumentException("Frame 0 is null.", "frames");
            }

            for (int i = 1; i < count; i++)
            {
                DecodedFrame frame = frames[i];
                if (frame == null)
                {
                    throw new ArgumentException("Frame " + i + " is null.", "frames");
                }

                if (frame.Width != template.Width || frame.Height != template.Height ||
                    frame.Channels != template.Channels || frame.BitsPerSample != template.BitsPerSample)
                {
                    throw new ArgumentException(
                        "Frame " + i + " is " + frame.Width + "x" + frame.Height + "x" + frame.Channels + "@" + frame.BitsPerSample +
                        " but frame 0 is " + template.Width + "x" + template.Height + "x" + template.Channels + "@" + template.BitsPerSample + ".",
                        "frames");
                }
            }

            if (frameAveraging <= 1)
            {
                for (int i = 0; i < count; i++)
                {
                    result[i] = frames[i];
                }

                return result;
            }

            int sampleCount = template.Width * template.Height * template.Channels;
            bool wide = template.BitsPerSample == 16;
            int[] accumulator = new int[sampleCount];

            for (int i = 0; i < count; i++)
            {
                int start, end;
                Window(i, count, frameAveraging, out start, out end);
                int windowSize = end - start;

                Array.Clear(accumulator, 0, sampleCount);
                for (int f = start; f < end; f++)
                {
                    byte[] pixels = frames[f].Pixels;
                    if (wide)
                    {
                        for (int s = 0; s < sampleCount; s++)
                        {
                            accumulator[s] += pixels[2 * s] | (pixels[2 * s + 1] << 8);
                        }
                    }
                    else
                    {
                        for (int s = 0; s < sampleCount; s++)
                        {
                            accumulator[s] += pixels[s];
                        }
                    }
                }

                byte[] mean = new byte[template.Pixels.Length];
                int half = windowSize / 2;
                if (wide)
                {
                    for (int s = 0; s < sampleCount; s++)
                    {
                        int value = (accumulator[s] + half) / windowSize;
                        mean[2 * s] = (byte)(value & 0xFF);
                        mean[2 * s + 1] = (byte)((value >> 8) & 0xFF);
                    }
                }
                else
                {
                    for (int s = 0; s < sampleCount; s++)
                    {
                        mean[s] = (byte)((accumulator[s] + half) / windowSize);
                    }
                }

                result[i] = new DecodedFrame(template.Width, template.Height, template.Channels, template.BitsPerSample, mean);
            }

            return result;
        }
    }
}
