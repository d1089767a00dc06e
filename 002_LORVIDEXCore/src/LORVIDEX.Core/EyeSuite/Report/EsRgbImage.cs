using System;
using System.Globalization;

namespace LORVIDEX.Core.EyeSuite.Report
{
    // An RGB bitmap drawn into a page or a tile pattern, such as logos,
    // maps and white fills.
    internal sealed class EsRgbImage
    {
        public EsRgbImage(int width, int height, byte[] rgb)
        {
            if (width <= 0 || height <= 0 || rgb == null || rgb.Length != width * height * 3)
                throw new ArgumentException("An RGB image needs width × height × 3 bytes.");
            Width = width;
            Height = height;
            Rgb = rgb;
            Key = width.ToString(CultureInfo.InvariantCulture) + "x" + height.ToString(CultureInfo.InvariantCulture)
                + ":" + Convert.ToBase64String(rgb);
        }

        // An RGBA bitmap: a DeviceGray SMask carries the alpha.
        public EsRgbImage(int width, int height, byte[] rgb, byte[] alpha)
            : this(width, height, rgb)
        {
            if (alpha == null || alpha.Length != width * height)
                throw new ArgumentException("The alpha needs width × height bytes.");
            Alpha = alpha;
            Key += ":a" + Convert.ToBase64String(alpha);
        }

        public byte[] Alpha { get; }

        public int Width { get; }
        public int Height { get; }
        public byte[] Rgb { get; }
        public string Key { get; private set; }   // XObject identity for the resource cache

        public static EsRgbImage White(int width, int height)
        {
            var rgb = new byte[width * height * 3];
            for (int i = 0; i < rgb.Length; i++)
                rgb[i] = 255;
            return new EsRgbImage(width, height, rgb);
        }

        // Bitmap literal rows: '#' is black ink, anything else is white ground.
        public static EsRgbImage FromRows(params string[] rows)
        {
            int height = rows.Length;
            int width = rows[0].Length;
            var rgb = new byte[width * height * 3];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    byte v = rows[y][x] == '#' ? (byte)0 : (byte)255;
                    int o = (y * width + x) * 3;
                    rgb[o] = rgb[o + 1] = rgb[o + 2] = v;
                }
            return new EsRgbImage(width, height, rgb);
        }
    }
}
