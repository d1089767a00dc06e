/*
 * Turns a JPEG 2000 payload into a packed pixel buffer in two stages. First, Locate and
 * ParseCodestream find the codestream, either at the start of the data or inside the jp2c box of a
 * JP2 wrapper. They read width, height, component count and maximum precision from its SIZ marker,
 * rejecting anything malformed, oversized or lacking an end marker. Only then does CSJ2K decode
 * the image. Its output is cross-checked against the SIZ values and its planes are interleaved
 * pixel by pixel, at one byte per sample for precision up to 8 and two little-endian bytes above
 * that. Every failure after the null check surfaces as Jp2DecodeException with a message from
 * Describe.
 */
using System;
using CSJ2K;
using CSJ2K.Util;

namespace LORVIDEX.Core.Topcon
{
    /// <summary>
    /// Decodes a JPEG 2000 codestream (raw or JP2-wrapped) into a plain
    /// <see cref="DecodedFrame"/> via CSJ2K. Geometry, component count and precision
    /// come from the codestream's own SIZ marker, checked against the decoder's output.
    /// </summary>
    public sealed class Jp2FrameDecoder : IFrameDecoder
    {
        // Highest sample precision this adapter decodes.
        private const int MaxSupportedPrecision = 16;

        /// <summary>
        /// Decodes one JPEG 2000 codestream into a packed, little-endian <see cref="DecodedFrame"/>.
        /// </summary>
        /// <exception cref="Jp2DecodeException">The codestream is unusable (envelope failure,
        /// truncated, or a shape outside the supported precision/component range) — raised for
        /// every failure path rather than returning a partial frame.</exception>
        public DecodedFrame Decode(byte[] encoded)
        {
            if (encoded == null)
            {
                throw new ArgumentNullException("encoded");
            }

            // Parsing the header before decoding rejects bad envelopes with a specific message and
            // supplies the reference geometry used to check CSJ2K's output.
            CodestreamInfo info = Locate(encoded);

            PortableImage image;
            try
            {
                // Any library exception is wrapped, so Jp2DecodeException stays the only failure
                // type besides the null-argument check.
                image = J2kImage.FromBytes(encoded, null);
            }
            catch (Exception ex)
            {
                throw new Jp2DecodeException(Describe("CSJ2K failed to decode the payload: " + ex.Message, encoded), ex);
            }

            if (image == null)
            {
                throw new Jp2DecodeException(Describe("CSJ2K returned no image", encoded));
            }

            int components = image.NumberOfComponents;
            if (components != info.Components)
            {
                throw new Jp2DecodeException(Describe("component count mismatch: SIZ says " + info.Components + ", decoder produced " + components, encoded));
            }

            int channels;
            if (components == 1)
            {
                channels = 1;
            }
            else if (components == 3)
            {
                channels = 3;
            }
            else
            {
                throw new Jp2DecodeException(Describe("unsupported component count " + components + " (expected 1 or 3)", encoded));
            }

            // Example: 12-bit samples give 16-bit output, while 1- to 8-bit samples give 8-bit
            // output.
            int outputBits = info.Precision <= 8 ? 8 : MaxSupportedPrecision;

            // Computed in long so width times height cannot overflow int; ParseCodestream has
            // already capped the product.
            long pixelCount = (long)info.Width * info.Height;

            int[][] planes = new int[channels][];
            for (int c = 0; c < channels; c++)
            {
                // For three components the order is reversed: output channel 0 takes component 2,
                // and channel 2 takes component 0. Single-component input maps straight through.
                int sourceIndex = channels == 3 ? (channels - 1 - c) : c;
                int[] source;
                try
                {
                    source = image.GetComponent(sourceIndex);
                }
                catch (Exception ex)
                {
                    throw new Jp2DecodeException(Describe("CSJ2K component " + sourceIndex + " unavailable: " + ex.Message, encoded), ex);
                }

                // A plane of the wrong length would make the interleaving loop read past its end
                // or leave pixels unfilled, so it is rejected here.
                if (source == null || source.Length != pixelCount)
                {
                    throw new Jp2DecodeException(
                        Describe("decoded plane " + sourceIndex + " has " + (source == null ? 0 : source.Length) + " samples, SIZ promises " + info.Width + "x" + info.Height + " = " + pixelCount, encoded));
                }

                planes[c] = source;
            }

            // Example: a 512x496 single-channel frame needs 253952 bytes at 8 bits and 507904 at
            // 16 bits.
            byte[] packed = new byte[pixelCount * channels * (outputBits / 8)];
            if (outputBits == 8)
            {
                int o = 0;
                for (long p = 0; p < pixelCount; p++)
                {
                    for (int c = 0; c < channels; c++)
                    {
                        // Samples are clamped to 0-255, so negative or overlarge decoder values
                        // saturate instead of wrapping.
                        packed[o++] = ClampToByte(planes[c][p]);
                    }
                }
            }
            else
            {
                // Little-endian output.
                int ceiling = (1 << info.Precision) - 1;
                // Values are clamped to the SIZ precision, not to 16 bits. For 12-bit data the
                // ceiling is 4095, so 5000 becomes 4095 and is written as 0xFF then 0x0F.
                int o = 0;
                for (long p = 0; p < pixelCount; p++)
                {
                    for (int c = 0; c < channels; c++)
                    {
                        int v = planes[c][p];
                        if (v < 0)
                        {
                            v = 0;
                        }
                        else if (v > ceiling)
                        {
                            v = ceiling;
                        }

                        packed[o++] = (byte)(v & 0xFF);
                        packed[o++] = (byte)((v >> 8) & 0xFF);
                    }
                }
            }

            return new DecodedFrame(info.Width, info.Height, channels, outputBits, packed);
        }

        private static byte ClampToByte(int v)
        {
            if (v < 0)
            {
                return 0;
            }

            if (v > 255)
            {
                return 255;
            }

            return (byte)v;
        }

        // --- envelope location: raw codestream or JP2 box. ---------------------------

        private static readonly byte[] CodestreamMagic = { 0xFF, 0x4F, 0xFF, 0x51 };
        /// <summary>
        /// Locate compares the data against this fixed prefix only after the raw codestream prefix
        /// has failed to match.
        /// </summary>
        private static readonly byte[] Jp2Signature = { 0x00, 0x00, 0x00, 0x0C, 0x6A, 0x50, 0x20, 0x20 };

        /// <summary>
        /// Holds the geometry of component 0, the component count, and the largest precision across
        /// all components.
        /// </summary>
        private struct CodestreamInfo
        {
            public int Width;
            public int Height;
            public int Components;
            public int Precision;
        }

        private static CodestreamInfo Locate(byte[] data)
        {
            if (StartsWith(data, CodestreamMagic))
            {
                return ParseCodestream(data, 0, data.Length);
            }

            if (StartsWith(data, Jp2Signature))
            {
                long offset = 0;
                // Each box header needs at least 8 bytes (length, then type tag), so the loop
                // stops when fewer remain. Reaching the end without a jp2c box falls through to
                // the exception below.
                while (offset + 8 <= data.Length)
                {
                    long boxLength = ReadUInt32BE(data, (int)offset);
                    string type = ReadFourCc(data, (int)offset + 4);
                    int headerSize = 8;
                    if (boxLength == 1)
                    {
                        // XLBox: 64-bit length follows the type tag.
                        if (offset + 16 > data.Length)
                        {
                            throw new Jp2DecodeException(Describe("truncated JP2: extended box header runs past the end", data));
                        }

                        // A 64-bit length with its top bit set reads as negative here and is
                        // rejected by the length check below.
                        boxLength = ReadInt64BE(data, (int)offset + 8);
                        headerSize = 16;
                    }
                    else if (boxLength == 0)
                    {
                        boxLength = data.Length - offset; // L=0: extends to end of file
                    }

                    // A length shorter than its own header would leave offset stuck or moving
                    // backwards, so it is rejected.
                    if (boxLength < headerSize)
                    {
                        throw new Jp2DecodeException(Describe("malformed JP2: box " + type + " has length " + boxLength, data));
                    }

                    long next = offset + boxLength;
                    if (next > data.Length)
                    {
                        throw new Jp2DecodeException(Describe("truncated JP2: box " + type + " claims " + boxLength + " bytes but only " + (data.Length - offset) + " remain", data));
                    }

                    if (type == "jp2c")
                    {
                        int start = (int)(offset + headerSize);
                        // The range excludes the box header, so the SOC check and the EOC check in
                        // ParseCodestream apply to the codestream's own first and last bytes.
                        return ParseCodestream(data, start, (int)(next - start));
                    }

                    offset = next;
                }

                throw new Jp2DecodeException(Describe("JP2 file has no jp2c codestream box", data));
            }

            throw new Jp2DecodeException(Describe("not a JPEG 2000 codestream or JP2 file", data));
        }

        private static CodestreamInfo ParseCodestream(byte[] data, int start, int length)
        {
            int end = start + length;
            // 42 bytes is the smallest range covering every fixed SIZ field read below, up to
            // Csiz, which ends at start + 41.
            if (length < 42 || data[start] != 0xFF || data[start + 1] != 0x4F || data[start + 2] != 0xFF || data[start + 3] != 0x51)
            {
                throw new Jp2DecodeException(Describe("codestream does not start with SOC+SIZ", data));
            }

            // q points at the Rsiz field of the SIZ marker. The size and origin fields sit at q +
            // 2 through q + 17, Csiz at q + 34, and the three-byte per-component entries from q +
            // 36.
            int lsiz = ReadUInt16BE(data, start + 4);
            int q = start + 6;
            long xsiz = ReadUInt32BE(data, q + 2);
            long ysiz = ReadUInt32BE(data, q + 6);
            long x0siz = ReadUInt32BE(data, q + 10);
            long y0siz = ReadUInt32BE(data, q + 14);
            int csiz = ReadUInt16BE(data, q + 34);
            // Lsiz must equal 38 plus 3 bytes per component, and the whole marker must fit inside
            // the range, which also keeps the per-component loop in bounds.
            if (csiz < 1 || lsiz != 38 + 3 * csiz || start + 4 + lsiz > end)
            {
                throw new Jp2DecodeException(Describe("malformed SIZ marker (Lsiz " + lsiz + ", Csiz " + csiz + ")", data));
            }

            int maxPrecision = 0;
            int xrsiz = 1;
            int yrsiz = 1;
            for (int component = 0; component < csiz; component++)
            {
                int at = q + 36 + 3 * component;
                int precision = (data[at] & 0x7F) + 1; // Ssiz low 7 bits hold bit depth - 1
                if (precision > maxPrecision)
                {
                    maxPrecision = precision;
                }

                // Only component 0's subsampling factors are used; the other components contribute
                // their precision alone.
                if (component == 0)
                {
                    xrsiz = data[at + 1];
                    yrsiz = data[at + 2];
                }
            }

            if (xrsiz < 1 || yrsiz < 1)
            {
                throw new Jp2DecodeException(Describe("malformed SIZ marker: zero sub-sampling factor", data));
            }

            if (maxPrecision > MaxSupportedPrecision)
            {
                throw new Jp2DecodeException(Describe("unsupported precision " + maxPrecision + " bits (max " + MaxSupportedPrecision + ")", data));
            }

            // Integer ceiling ceil(Siz / Sub) - ceil(Off / Sub); component 0 sets the geometry.
            long width = CeilDiv(xsiz, xrsiz) - CeilDiv(x0siz, xrsiz);
            // Example: Xsiz 1001, XOsiz 1 and XRsiz 2 give ceil(1001/2) - ceil(1/2) = 501 - 1 =
            // 500 columns. The height follows the same rule with the Y fields.
            long height = CeilDiv(ysiz, yrsiz) - CeilDiv(y0siz, yrsiz);
            // The caps bound width, height and their product before any buffer is sized from them.
            // A zero or negative extent, which arises when an origin is at or beyond the size, is
            // rejected too.
            if (width <= 0 || height <= 0 || width > 0x1FFFFFFFL || height > 0x1FFFFFFFL || width * height > 0x0FFFFFFFL)
            {
                throw new Jp2DecodeException(Describe("SIZ marker describes an unusable image " + width + "x" + height, data));
            }

            // The EOC marker must occupy the last two bytes of the range, which catches truncation
            // that the header alone cannot reveal.
            if (length < 2 || data[end - 2] != 0xFF || data[end - 1] != 0xD9)
            {
                throw new Jp2DecodeException(Describe("truncated codestream: no EOC marker at the end", data));
            }

            return new CodestreamInfo { Width = (int)width, Height = (int)height, Components = csiz, Precision = maxPrecision };
        }

        private static long CeilDiv(long a, long b)
        {
            return (a + b - 1) / b; // both operands positive here, see ParseCodestream
        }

        private static bool StartsWith(byte[] data, byte[] prefix)
        {
            if (data.Length < prefix.Length)
            {
                return false;
            }

            for (int i = 0; i < prefix.Length; i++)
            {
                if (data[i] != prefix[i])
                {
                    return false;
                }
            }

            return true;
        }

        private static int ReadUInt16BE(byte[] d, int o)
        {
            return (d[o] << 8) | d[o + 1];
        }

        private static long ReadUInt32BE(byte[] d, int o)
        {
            return ((long)d[o] << 24) | ((long)d[o + 1] << 16) | ((long)d[o + 2] << 8) | d[o + 3];
        }

        private static long ReadInt64BE(byte[] d, int o)
        {
            // The high half is shifted left by 32 within a long, so a top bit of 1 produces a
            // negative result.
            return (ReadUInt32BE(d, o) << 32) | ReadUInt32BE(d, o + 4);
        }

        private static string ReadFourCc(byte[] d, int o)
        {
            return new string(new[] { (char)d[o], (char)d[o + 1], (char)d[o + 2], (char)d[o + 3] });
        }

        /// <summary>
        /// Appends the input length and up to its first four bytes in hex to each message, for
        /// example "starts FF4FFF51" for a raw codestream, or "&lt;empty&gt;" for a zero-length
        /// array.
        /// </summary>
        private static string Describe(string what, byte[] data)
        {
            int n = Math.Min(4, data.Length);
            char[] hex = new char[n * 2];
            for (int i = 0; i < n; i++)
            {
                hex[i * 2] = "0123456789ABCDEF"[data[i] >> 4];
                hex[i * 2 + 1] = "0123456789ABCDEF"[data[i] & 0xF];
            }

            return "JPEG 2000 decode failed (" + what + "); input " + data.Length + " bytes, starts " + (n == 0 ? "<empty>" : new string(hex)) + ".";
        }
    }
}
