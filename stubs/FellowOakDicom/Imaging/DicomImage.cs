// Stand-in for fo-dicom 5 (FellowOakDicom), which no registry here serves: rendering uncompressed frames (PS3.3 §C.7.6.3, §C.11.2) to ImageSharp images.
using System;
using FellowOakDicom.IO.Buffer;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace FellowOakDicom.Imaging
{
    public interface IImage : IDisposable
    {
        int Width { get; }
        int Height { get; }
    }

    internal sealed class BgraImage : IImage
    {
        internal BgraImage(int width, int height, byte[] bgra) { Width = width; Height = height; Pixels = bgra; }

        public int Width { get; }
        public int Height { get; }
        internal byte[] Pixels { get; private set; }
        public void Dispose() => Pixels = null;
    }

    public static class ImageSharpImageExtensions
    {
        public static Image<Bgra32> AsSharpImage(this IImage image)
        {
            var bgra = (BgraImage)image;
            if (bgra.Pixels == null) throw new ObjectDisposedException(nameof(IImage));
            return Image.LoadPixelData<Bgra32>(bgra.Pixels, bgra.Width, bgra.Height);
        }
    }

    public class DicomImage
    {
        public DicomImage(DicomDataset dataset, int frame = 0) { Dataset = dataset; PixelData = DicomPixelData.Create(dataset); }

        public DicomDataset Dataset { get; }
        public DicomPixelData PixelData { get; }
        public int Width => PixelData.Width;
        public int Height => PixelData.Height;
        public int NumberOfFrames => PixelData.NumberOfFrames;

        // Window from the data set (first pair), else the frame's range after the modality rescale.
        public double WindowCenter { get; set; } = double.NaN;
        public double WindowWidth { get; set; } = double.NaN;

        public IImage RenderImage(int frame = 0)
        {
            if (Dataset.InternalTransferSyntax.IsEncapsulated) throw new NotSupportedException("No codec for " + Dataset.InternalTransferSyntax);
            byte[] src = PixelData.GetFrame(frame).Data;
            int w = Width, h = Height, n = w * h, bits = PixelData.BitsAllocated;
            var bgra = new byte[n * 4];
            string photo = PixelData.PhotometricInterpretation?.Value ?? "MONOCHROME2";
            if (PixelData.SamplesPerPixel == 1)
            {
                double[] v = Samples(src, n, bits);
                double slope = Dataset.GetSingleValueOrDefault(DicomTag.RescaleSlope, 1.0), intercept = Dataset.GetSingleValueOrDefault(DicomTag.RescaleIntercept, 0.0);
                double min = double.MaxValue, max = double.MinValue;
                for (int i = 0; i < n; i++) { v[i] = v[i] * slope + intercept; min = Math.Min(min, v[i]); max = Math.Max(max, v[i]); }
                double c = WindowCenter, ww = WindowWidth;
                if (double.IsNaN(c) || double.IsNaN(ww))
                {
                    c = Dataset.GetValueOrDefault(DicomTag.WindowCenter, 0, double.NaN);
                    ww = Dataset.GetValueOrDefault(DicomTag.WindowWidth, 0, double.NaN);
                }
                if (double.IsNaN(c) || double.IsNaN(ww) || ww < 1) { c = (max + min + 1) / 2; ww = Math.Max(max - min + 1, 1); }
                bool invert = photo == "MONOCHROME1";
                for (int i = 0; i < n; i++)
                {
                    // Linear VOI function, PS3.3 §C.11.2.1.2.1.
                    double x = v[i], y;
                    if (x <= c - 0.5 - (ww - 1) / 2) y = 0;
                    else if (x > c - 0.5 + (ww - 1) / 2) y = 255;
                    else y = ((x - (c - 0.5)) / Math.Max(ww - 1, 1) + 0.5) * 255;
                    byte g = (byte)Math.Round(Math.Clamp(invert ? 255 - y : y, 0, 255));
                    bgra[i * 4] = g; bgra[i * 4 + 1] = g; bgra[i * 4 + 2] = g; bgra[i * 4 + 3] = 255;
                }
            }
            else if (PixelData.SamplesPerPixel == 3 && (photo == "RGB" || photo == "YBR_FULL"))
            {
                double[] v = Samples(src, n * 3, bits);
                double scale = 255.0 / ((1 << Math.Min((int)PixelData.BitsStored, 16)) - 1);
                bool planar = PixelData.PlanarConfiguration == PlanarConfiguration.Planar;
                for (int i = 0; i < n; i++)
                {
                    double a = planar ? v[i] : v[i * 3], b = planar ? v[n + i] : v[i * 3 + 1], d = planar ? v[2 * n + i] : v[i * 3 + 2];
                    a *= scale; b *= scale; d *= scale;
                    if (photo == "YBR_FULL")
                    {
                        // YCbCr full range to RGB, PS3.3 §C.7.6.3.1.2.
                        double y = a, cb = b - 128, cr = d - 128;
                        a = y + 1.402 * cr; b = y - 0.344136 * cb - 0.714136 * cr; d = y + 1.772 * cb;
                    }
                    bgra[i * 4] = Clamp(d); bgra[i * 4 + 1] = Clamp(b); bgra[i * 4 + 2] = Clamp(a); bgra[i * 4 + 3] = 255;
                }
            }
            else throw new NotSupportedException($"Rendering of {PixelData.SamplesPerPixel} samples per pixel, {photo}");
            return new BgraImage(w, h, bgra);
        }

        private static byte Clamp(double x) => (byte)Math.Round(Math.Clamp(x, 0, 255));

        // Stored values, masked to Bits Stored and sign-extended when Pixel Representation is 1 (PS3.5 §8.1.1).
        private double[] Samples(byte[] src, int count, int bits)
        {
            int stored = PixelData.BitsStored, shift = Math.Max(PixelData.HighBit + 1 - stored, 0);
            bool signed = PixelData.PixelRepresentation == 1;
            var v = new double[count];
            for (int i = 0; i < count; i++)
            {
                int raw = bits == 8 ? src[i] : bits == 16 ? src[i * 2] | (src[i * 2 + 1] << 8) : throw new NotSupportedException($"Bits Allocated {bits}");
                raw = (raw >> shift) & ((1 << stored) - 1);
                if (signed && (raw & (1 << (stored - 1))) != 0) raw -= 1 << stored;
                v[i] = raw;
            }
            return v;
        }
    }
}
