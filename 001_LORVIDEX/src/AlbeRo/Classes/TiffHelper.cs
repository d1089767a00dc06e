/*
 * Decodes a TIFF read from a stream with LibTiff.Net into a WinRT SoftwareBitmap. It reads the
 * image size, has LibTiff fill an int raster with top-left-oriented RGBA pixels, then copies the
 * raster's bytes into an Rgba8 bitmap. It returns null when LibTiff cannot read the image.
 */
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using BitMiracle.LibTiff.Classic;
using Windows.Graphics.Imaging;

namespace AlbeRo.Classes
{
    public class TiffHelper
    {
        public static SoftwareBitmap OpenTiff(Stream tiffStream)
        {
            using (Tiff tiff = Tiff.ClientOpen(
                       "in-memory",
                       "r",
                       tiffStream,
                       new TiffStream()))
            {
                // GetField returns an array of values, and its first element holds the tag's
                // number.
                int width = tiff.GetField(TiffTag.IMAGEWIDTH)[0].ToInt();
                int height = tiff.GetField(TiffTag.IMAGELENGTH)[0].ToInt();

                SoftwareBitmap bitmap = new SoftwareBitmap(
                    BitmapPixelFormat.Rgba8,
                    width,
                    height,
                    BitmapAlphaMode.Ignore);

                // The raster holds one packed 32-bit pixel per element, so a 100x50 image gives
                // 5000 ints.
                int[] raster = new int[width * height];

                System.Runtime.InteropServices.GCHandle pinnedRaster =
                    System.Runtime.InteropServices.GCHandle.Alloc(
                        raster,
                        System.Runtime.InteropServices.GCHandleType.Pinned);

                try
                {
                    // TOPLEFT orientation puts the first raster row at the top of the image,
                    // matching the bitmap's row order.
                    bool readOk = tiff.ReadRGBAImageOriented(
                        width,
                        height,
                        raster,
                        Orientation.TOPLEFT);

                    if (!readOk)
                    {
                        return null;
                    }

                    // Each int is four bytes, so 5000 ints give 20000 bytes, and BlockCopy copies
                    // them in memory order.
                    byte[] pixels = new byte[raster.Length * sizeof(int)];
                    System.Buffer.BlockCopy(raster, 0, pixels, 0, pixels.Length);
                    bitmap.CopyFromBuffer(pixels.AsBuffer());
                    return bitmap;
                }
                finally
                {
                    // Runs on success, on a failed read and on an exception, so the pin is always
                    // released.
                    pinnedRaster.Free();
                }
            }
        }
    }
}
