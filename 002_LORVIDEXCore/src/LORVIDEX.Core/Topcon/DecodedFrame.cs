using System;

namespace LORVIDEX.Core.Topcon
{
    /// <summary>
    /// One decoded 2D frame handed back by an <see cref="IFrameDecoder"/> — plain
    /// interleaved samples, no image-container framing: 8-bit grayscale, 16-bit
    /// grayscale (little-endian), RGB24, or RGB48 (little-endian).
    /// </summary>
    /// <remarks>
    /// <see cref="Stride"/> assumes no padding between rows.
    /// </remarks>
    public sealed class DecodedFrame
    {
        /// <summary>Builds a frame around an already-packed, little-endian sample buffer.</summary>
        public DecodedFrame(int width, int height, int channels, int bitsPerSample, byte[] pixels)
        {
            if (width <= 0)
            {
                throw new ArgumentOutOfRangeException("width", width, "Width must be positive.");
            }

            if (height <= 0)
            {
                throw new ArgumentOutOfRangeException("height", height, "Height must be positive.");
            }

            if (channels != 1 && channels != 3)
            {
                throw new ArgumentOutOfRangeException("channels", channels, "Channels must be 1 (gray) or 3 (RGB).");
            }

            if (bitsPerSample != 8 && bitsPerSample != 16)
            {
                throw new ArgumentOutOfRangeException("bitsPerSample", bitsPerSample, "BitsPerSample must be 8 or 16.");
            }

            if (pixels == null)
            {
                throw new ArgumentNullException("pixels");
            }

            long expected = (long)width * height * channels * (bitsPerSample / 8);
            if (pixels.Length != expected)
            {
                throw new ArgumentException(
                    "Pixel buffer length " + pixels.Length + " does not match " + width + "x" + height + "x" + channels + " @ " + bitsPerSample +
                    " bits (expected " + expected + ").",
                    "pixels");
            }

            Width = width;
            Height = height;
            Channels = channels;
            BitsPerSample = bitsPerSample;
            Pixels = pixels;
        }

        /// <summary>Columns (samples per row, before channel interleaving).</summary>
        public int Width { get; }

        /// <summary>Rows.</summary>
        public int Height { get; }

        /// <summary>Samples per pixel — 1 for gray, 3 for RGB.</summary>
        public int Channels { get; }

        /// <summary>8 or 16 per sample.</summary>
        public int BitsPerSample { get; }

        /// <summary>Packed interleaved samples, row-major, little-endian for 16-bit.</summary>
        public byte[] Pixels { get; }

        /// <summary>Bytes per packed row (no padding).</summary>
        public int Stride
        {
            get { return Width * Channels * (BitsPerSample / 8); }
        }
    }
}
