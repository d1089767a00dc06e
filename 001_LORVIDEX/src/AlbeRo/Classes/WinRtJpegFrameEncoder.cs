/*
 * Turns a decoded frame into JPEG bytes through the WinRT bitmap encoder. The public method checks
 * its arguments and blocks on the async path. That path reduces samples to 8 bits, encodes
 * one-channel frames as Gray8 with a single retry as RGBA on the listed errors, and expands all
 * other frames from RGB to RGBA. Each attempt writes into a fresh in-memory stream, which is
 * copied out to a byte array.
 */
using System;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using LORVIDEX.Core.Topcon;

namespace AlbeRo.Classes
{
    /// <summary>
    /// WinRT-side JPEG encoder for the Topcon frame decoder (LORVIDEX.Core).
    /// </summary>
    public sealed class WinRtJpegFrameEncoder : IFrameEncoder
    {
        // Bitmaps are written at 96 dpi.
        private const double DotsPerInch = 96.0;

        /// <summary>
        /// Waits synchronously on EncodeAsync, so the caller's thread is held until encoding
        /// finishes and exceptions come out unwrapped.
        /// </summary>
        public byte[] EncodeJpegBaseline(DecodedFrame frame, int quality)
        {
            if (frame == null) throw new ArgumentNullException("frame");
            if (quality < 1 || quality > 100) throw new ArgumentOutOfRangeException("quality", quality, "JPEG quality is 1..100.");
            return EncodeAsync(frame, quality).GetAwaiter().GetResult();
        }

        private static async Task<byte[]> EncodeAsync(DecodedFrame frame, int quality)
        {
            byte[] eight = ToEightBit(frame);
            // Any channel count other than 1 takes the RGB path, which reads three samples per
            // pixel.
            if (frame.Channels == 1)
            {
                // Prefer native Gray8; rejected on some machines -> RGBA fallback.
                try { return await EncodeOnceAsync(eight, BitmapPixelFormat.Gray8, frame.Width, frame.Height, quality); }
                catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex.HResult == unchecked((int)0x80070057) || ex.HResult == unchecked((int)0x88982F0C))
                {
                    // The retry copies each gray value into R, G and B with alpha 255.
                    return await EncodeOnceAsync(ExpandGrayToRgba(eight), BitmapPixelFormat.Rgba8, frame.Width, frame.Height, quality);
                }
            }
            return await EncodeOnceAsync(ExpandRgbToRgba(eight), BitmapPixelFormat.Rgba8, frame.Width, frame.Height, quality);
        }

        private static async Task<byte[]> EncodeOnceAsync(byte[] pixels, BitmapPixelFormat format, int width, int height, int quality)
        {
            using (var stream = new InMemoryRandomAccessStream())
            {
                var properties = new BitmapPropertySet();
                // Float division maps quality to the encoder's 0..1 scale, so 85 becomes 0.85,
                // where integer division would give 0.
                properties.Add("ImageQuality", new BitmapTypedValue(quality / 100f, Windows.Foundation.PropertyType.Single));
                BitmapEncoder encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, stream, properties);
                // Alpha is ignored, so the 255 filler bytes from the expand helpers do not affect
                // the image.
                encoder.SetPixelData(format, BitmapAlphaMode.Ignore, (uint)width, (uint)height, DotsPerInch, DotsPerInch, pixels);
                await encoder.FlushAsync();

                // Stream size is unsigned 64-bit, and this check keeps the int cast and array
                // length valid.
                if (stream.Size > int.MaxValue) throw new InvalidOperationException("The encoded JPEG exceeds the supported size.");
                var bytes = new byte[(int)stream.Size];
                stream.Seek(0);
                using (var reader = new DataReader(stream.GetInputStreamAt(0)))
                {
                    await reader.LoadAsync((uint)bytes.Length);
                    reader.ReadBytes(bytes);
                }
                return bytes;
            }
        }

        private static byte[] ToEightBit(DecodedFrame frame)
        {
            // 8-bit frames return the frame's own pixel array without a copy.
            if (frame.BitsPerSample == 8) return frame.Pixels;
            int n = frame.Width * frame.Height * frame.Channels;
            var eight = new byte[n];
            byte[] sixteen = frame.Pixels;
            // The stored pair 34 12 (sample 0x1234) becomes 0x12, so Pixels must hold at least 2n
            // bytes.
            for (int i = 0; i < n; i++) eight[i] = sixteen[i * 2 + 1]; // little-endian high byte
            return eight;
        }

        private static byte[] ExpandGrayToRgba(byte[] gray)
        {
            var rgba = new byte[gray.Length * 4];
            for (int i = 0, o = 0; i < gray.Length; i++, o += 4)
            {
                byte v = gray[i];
                rgba[o] = v; rgba[o + 1] = v; rgba[o + 2] = v; rgba[o + 3] = 255;
            }
            return rgba;
        }

        private static byte[] ExpandRgbToRgba(byte[] rgb)
        {
            // Leftover bytes past a multiple of three are dropped, so 10 bytes give 3 pixels.
            int n = rgb.Length / 3;
            var rgba = new byte[n * 4];
            for (int i = 0, o = 0; i < n; i++, o += 4)
            {
                rgba[o] = rgb[i * 3]; rgba[o + 1] = rgb[i * 3 + 1]; rgba[o + 2] = rgb[i * 3 + 2]; rgba[o + 3] = 255;
            }
            return rgba;
        }
    }
}
