using FellowOakDicom;
using FellowOakDicom.Imaging;
using LORVIDEX.Core.Topcon;
using System;
using System.Collections.Generic;

namespace LORVIDEX.Dicom
{
    /// <summary>
    /// A freshly rendered display frame: BGRA, row-major, <c>Width * Height * 4</c> bytes.
    /// </summary>
    public sealed class Jpeg2000PreviewImage
    {
        public Jpeg2000PreviewImage(int width, int height, byte[] bgra)
        {
            Width = width;
            Height = height;
            Bgra = bgra;
        }

        public int Width { get; }
        public int Height { get; }
        public byte[] Bgra { get; }
    }

    /// <summary>
    /// Draws one representative frame of JPEG 2000 pixel data for preview, using an
    /// <see cref="IFrameDecoder"/>. The dataset is only read, never changed.
    /// </summary>
    public static class Jpeg2000Preview
    {
        /// <summary>
        /// Frames larger than this are not drawn to the screen.
        /// </summary>
        public const long MaxPreviewPixels = 4194304L; // 2048 * 2048

        public static bool IsJpeg2000(DicomTransferSyntax syntax)
        {
            if (syntax == null)
            {
                return false;
            }
            return syntax == DicomTransferSyntax.JPEG2000Lossless
                || syntax == DicomTransferSyntax.JPEG2000Lossy;
        }

        /// <summary>
        /// Renders the middle frame. Returns null (and a reason to log) when the file is
        /// something this viewer is not meant to draw here.
        /// </summary>
        public static Jpeg2000PreviewImage RenderMiddleFrame(DicomDataset dataset, IFrameDecoder decoder, out string skipReason)
        {
            if (dataset == null)
            {
                throw new ArgumentNullException(nameof(dataset));
            }
            if (decoder == null)
            {
                throw new ArgumentNullException(nameof(decoder));
            }
            skipReason = null;

            if (!IsJpeg2000(dataset.InternalTransferSyntax))
            {
                skipReason = "not-jpeg2000";
                return null;
            }
            if (!dataset.Contains(DicomTag.PixelData))
            {
                skipReason = "no-pixel-data";
                return null;
            }
            if (dataset.GetSingleValueOrDefault(DicomTag.PixelRepresentation, (ushort)0) != 0)
            {
                // Signed pixel data is not drawn.
                skipReason = "signed-pixel-data";
                return null;
            }

            long rows = dataset.GetSingleValueOrDefault(DicomTag.Rows, (ushort)0);
            long columns = dataset.GetSingleValueOrDefault(DicomTag.Columns, (ushort)0);
            if (rows == 0 || columns == 0)
            {
                skipReason = "no-dimensions";
                return null;
            }
            if (rows * columns > MaxPreviewPixels)
            {
                skipReason = "too-large " + columns + "x" + rows;
                return null;
            }

            var pixelData = DicomPixelData.Create(dataset);
            int frameCount = pixelData.NumberOfFrames;
            if (frameCount <= 0)
            {
                skipReason = "no-frames";
                return null;
            }

            // Trailing zero padding of the fragment is not part of the codestream.
            byte[] codestream = TrimTrailingPadding(pixelData.GetFrame(frameCount / 2).Data);
            DecodedFrame decoded = decoder.Decode(codestream);
            if ((long)decoded.Width * decoded.Height > MaxPreviewPixels)
            {
                skipReason = "too-large " + decoded.Width + "x" + decoded.Height;
                return null;
            }

            return decoded.Channels == 1
                ? Gray(dataset, decoded)
                : Rgb(dataset, decoded);
        }

        /// <summary>
        /// Removes trailing 0x00 padding bytes, but only when what remains ends in a JPEG
        /// EOI marker (FF D9); otherwise the data is returned unchanged.
        /// </summary>
        public static byte[] TrimTrailingPadding(byte[] data)
        {
            if (data == null)
            {
                return new byte[0];
            }
            int length = data.Length;
            while (length > 2 && data[length - 1] == 0)
            {
                length--;
            }
            if (length == data.Length || data[length - 2] != 0xFF || data[length - 1] != 0xD9)
            {
                return data;
            }
            byte[] trimmed = new byte[length];
            Buffer.BlockCopy(data, 0, trimmed, 0, length);
            return trimmed;
        }

        /// <summary>
        /// Applies rescale slope/intercept to the raw unsigned samples (little-endian
        /// 16-bit or 8-bit) and maps them through a window lookup table.
        /// </summary>
        private static Jpeg2000PreviewImage Gray(DicomDataset dataset, DecodedFrame frame)
        {
            int pixelCount = frame.Width * frame.Height;
            bool sixteen = frame.BitsPerSample == 16;
            byte[] raw = frame.Pixels;

            double slope = ReadDouble(dataset, DicomTag.RescaleSlope, 1.0);
            double intercept = ReadDouble(dataset, DicomTag.RescaleIntercept, 0.0);
            if (double.IsNaN(slope) || slope == 0.0)
            {
                slope = 1.0;
            }
            if (double.IsNaN(intercept))
            {
                intercept = 0.0;
            }

            // Missing or invalid center/width: use the full observed range of the frame.
            double center = ReadDouble(dataset, DicomTag.WindowCenter, double.NaN);
            double width = ReadDouble(dataset, DicomTag.WindowWidth, double.NaN);
            bool defaulted = double.IsNaN(center) || double.IsNaN(width) || width < 1.0;
            if (defaulted)
            {
                int minValue = int.MaxValue;
                int maxValue = int.MinValue;
                for (int i = 0; i < pixelCount; i++)
                {
                    int raw16 = sixteen
                        ? raw[2 * i] | (raw[2 * i + 1] << 8)
                        : raw[i];
                    if (raw16 < minValue) minValue = raw16;
                    if (raw16 > maxValue) maxValue = raw16;
                }
                double lo = minValue * slope + intercept;
                double hi = maxValue * slope + intercept;
                if (lo > hi)
                {
                    double tmp = lo; lo = hi; hi = tmp;
                }
                center = (lo + hi) / 2.0 + 0.5;
                width = Math.Max(1.0, hi - lo + 1.0);
            }

            bool monochrome1 = string.Equals(
                dataset.GetSingleValueOrDefault(DicomTag.PhotometricInterpretation, "MONOCHROME2").Trim(),
                "MONOCHROME1",
                StringComparison.OrdinalIgnoreCase);

            // One entry per possible raw value keeps the per-pixel loop a single lookup.
            var lut = new byte[sixteen ? 65536 : 256];
            for (int v = 0; v < lut.Length; v++)
            {
                byte shade = Window(v * slope + intercept, center, width);
                lut[v] = monochrome1 ? (byte)(255 - shade) : shade;
            }

            var bgra = new byte[pixelCount * 4];
            int src = 0;
            int dst = 0;
            for (int i = 0; i < pixelCount; i++)
            {
                int raw16 = sixteen ? raw[src] | (raw[src + 1] << 8) : raw[src];
                byte shade = lut[raw16];
                bgra[dst] = shade;
                bgra[dst + 1] = shade;
                bgra[dst + 2] = shade;
                bgra[dst + 3] = 255;
                src += sixteen ? 2 : 1;
                dst += 4;
            }
            return new Jpeg2000PreviewImage(frame.Width, frame.Height, bgra);
        }

        private static double ReadDouble(DicomDataset ds, DicomTag tag, double fallback)
        {
            try
            {
                return ds.GetValueOrDefault(tag, 0, fallback);
            }
            catch (Exception)
            {
                return fallback;
            }
        }

        /// <summary>
        /// The linear DICOM window function, mapping a value to an 8-bit shade.
        /// </summary>
        private static byte Window(double x, double center, double width)
        {
            if (width <= 1.0)
            {
                return x <= center - 0.5 ? (byte)0 : (byte)255;
            }
            double low = center - 0.5 - (width - 1) / 2.0;
            double high = center - 0.5 + (width - 1) / 2.0;
            if (x <= low)
            {
                return 0;
            }
            if (x > high)
            {
                return 255;
            }
            double shade = ((x - (center - 0.5)) / (width - 1) + 0.5) * 255.0;
            if (shade <= 0)
            {
                return 0;
            }
            return shade >= 255 ? (byte)255 : (byte)Math.Round(shade);
        }

        /// <summary>
        /// Converts interleaved RGB samples to BGRA. Samples deeper than 8 bits are read as
        /// little-endian 16-bit values and shifted down by <c>Bits Stored - 8</c>.
        /// </summary>
        private static Jpeg2000PreviewImage Rgb(DicomDataset dataset, DecodedFrame frame)
        {
            int pixelCount = frame.Width * frame.Height;
            byte[] planes = frame.Pixels;
            var bgra = new byte[pixelCount * 4];

            if (frame.BitsPerSample == 8)
            {
                int src = 0;
                int dst = 0;
                for (int i = 0; i < pixelCount; i++)
                {
                    bgra[dst] = planes[src + 2];
                    bgra[dst + 1] = planes[src + 1];
                    bgra[dst + 2] = planes[src];
                    bgra[dst + 3] = 255;
                    src += 3;
                    dst += 4;
                }
                return new Jpeg2000PreviewImage(frame.Width, frame.Height, bgra);
            }

            ushort storedBits = dataset.GetSingleValueOrDefault(DicomTag.BitsStored, (ushort)16);
            int shift = Math.Max(0, Math.Min(8, storedBits - 8));
            int plane = 0;
            int out_ = 0;
            for (int i = 0; i < pixelCount; i++)
            {
                bgra[out_] = Shift(planes, plane + 4, shift);
                bgra[out_ + 1] = Shift(planes, plane + 2, shift);
                bgra[out_ + 2] = Shift(planes, plane, shift);
                bgra[out_ + 3] = 255;
                plane += 6;
                out_ += 4;
            }
            return new Jpeg2000PreviewImage(frame.Width, frame.Height, bgra);
        }

        /// <summary>One little-endian 16-bit sample, shifted down and clamped to 255.</summary>
        private static byte Shift(byte[] src, int offset, int shift)
        {
            int value = (src[offset] | (src[offset + 1] << 8)) >> shift;
            return value > 255 ? (byte)255 : (byte)value;
        }
    }
}
