using System;
using System.Text;

namespace LORVIDEX.Core.Imaging
{
    /// <summary>
    /// A plain 24-bit RGB raster for drawn pages. Colors are 0xRRGGBB; pixel (x, y) covers
    /// [x, x+1) x [y, y+1), so a shape covers the pixels whose centers fall inside it; whatever
    /// falls outside the canvas is clipped. No anti-aliasing.
    /// Text uses the classic 5x7 dot-matrix font, scaled so that <c>size</c> is the em in pixels
    /// (capitals are 0.7 em tall); <c>y</c> is the top of the line and <c>align</c> is -1 left,
    /// 0 centered, 1 right of <c>x</c>.
    /// </summary>
    public sealed class RgbCanvas
    {
        public RgbCanvas(int width, int height)
        {
            if (width <= 0)
            {
                throw new ArgumentOutOfRangeException("width");
            }
            if (height <= 0)
            {
                throw new ArgumentOutOfRangeException("height");
            }
            Width = width;
            Height = height;
            Pixels = new byte[width * height * 3];
        }

        public int Width { get; }

        public int Height { get; }

        /// <summary>Row-major R, G, B bytes, top row first.</summary>
        public byte[] Pixels { get; }

        public void Fill(int color)
        {
            FillRect(0, 0, Width, Height, color);
        }

        public void SetPixel(int x, int y, int color)
        {
            if (x < 0 || y < 0 || x >= Width || y >= Height)
            {
                return;
            }
            int at = (y * Width + x) * 3;
            Pixels[at] = (byte)(color >> 16);
            Pixels[at + 1] = (byte)(color >> 8);
            Pixels[at + 2] = (byte)color;
        }

        public void FillRect(int x, int y, int width, int height, int color)
        {
            int x0 = Math.Max(0, x);
            int y0 = Math.Max(0, y);
            int x1 = Math.Min(Width, x + width);
            int y1 = Math.Min(Height, y + height);
            for (int py = y0; py < y1; py++)
            {
                for (int px = x0; px < x1; px++)
                {
                    SetPixel(px, py, color);
                }
            }
        }

        public void FillDisc(double cx, double cy, double radius, int color)
        {
            Cover(cx - radius, cy - radius, cx + radius, cy + radius, color,
                (x, y) => (x - cx) * (x - cx) + (y - cy) * (y - cy) <= radius * radius);
        }

        public void DrawRing(double cx, double cy, double radius, double lineWidth, int color)
        {
            double half = lineWidth / 2.0;
            double outer = radius + half;
            Cover(cx - outer, cy - outer, cx + outer, cy + outer, color,
                (x, y) => Math.Abs(Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) - radius) <= half);
        }

        public void DrawLine(double x0, double y0, double x1, double y1, double lineWidth, int color)
        {
            double half = lineWidth / 2.0;
            double dx = x1 - x0;
            double dy = y1 - y0;
            double lengthSquared = dx * dx + dy * dy;
            Cover(Math.Min(x0, x1) - half, Math.Min(y0, y1) - half, Math.Max(x0, x1) + half, Math.Max(y0, y1) + half, color,
                (x, y) =>
                {
                    double t = lengthSquared > 0 ? ((x - x0) * dx + (y - y0) * dy) / lengthSquared : 0;
                    t = t < 0 ? 0 : (t > 1 ? 1 : t);
                    double ex = x - (x0 + t * dx);
                    double ey = y - (y0 + t * dy);
                    return ex * ex + ey * ey <= half * half;
                });
        }

        public void DrawText(string text, int x, int y, int size, int color, int align, bool bold)
        {
            if (string.IsNullOrEmpty(text) || size <= 0)
            {
                return;
            }
            double scale = size / 10.0;
            int width = MeasureText(text, size);
            double left = align < 0 ? x : (align == 0 ? x - width / 2.0 : x - width);
            double top = y + size * 0.25;
            int boldExtra = bold ? Math.Max(1, (int)Math.Round(scale * 0.6)) : 0;
            for (int i = 0; i < text.Length; i++)
            {
                byte[] glyph = Glyph(text[i]);
                double glyphLeft = left + i * 6 * scale;
                for (int column = 0; column < 5; column++)
                {
                    int bits = glyph[column];
                    for (int row = 0; row < 8; row++)
                    {
                        if ((bits & (1 << row)) == 0)
                        {
                            continue;
                        }
                        int px0 = (int)Math.Round(glyphLeft + column * scale);
                        int px1 = (int)Math.Round(glyphLeft + (column + 1) * scale) + boldExtra;
                        int py0 = (int)Math.Round(top + row * scale);
                        int py1 = (int)Math.Round(top + (row + 1) * scale);
                        FillRect(px0, py0, Math.Max(1, px1 - px0), Math.Max(1, py1 - py0), color);
                    }
                }
            }
        }

        /// <summary>The text in <paramref name="color"/> over an outline of <paramref name="haloColor"/>, readable on any background.</summary>
        public void DrawTextHalo(string text, int x, int y, int size, int color, int haloColor, int align, bool bold)
        {
            int reach = Math.Max(1, (int)Math.Round(size / 10.0));
            for (int dy = -reach; dy <= reach; dy++)
            {
                for (int dx = -reach; dx <= reach; dx++)
                {
                    if (dx != 0 || dy != 0)
                    {
                        DrawText(text, x + dx, y + dy, size, haloColor, align, bold);
                    }
                }
            }
            DrawText(text, x, y, size, color, align, bold);
        }

        /// <summary>The drawn width of <paramref name="text"/> in pixels: six dot columns a character, less the last gap.</summary>
        public static int MeasureText(string text, int size)
        {
            if (string.IsNullOrEmpty(text) || size <= 0)
            {
                return 0;
            }
            return (int)Math.Round((text.Length * 6 - 1) * size / 10.0);
        }

        // Sets every pixel in the box whose center passes the test.
        private void Cover(double minX, double minY, double maxX, double maxY, int color, Func<double, double, bool> inside)
        {
            int x0 = Math.Max(0, (int)Math.Floor(minX));
            int y0 = Math.Max(0, (int)Math.Floor(minY));
            int x1 = Math.Min(Width - 1, (int)Math.Ceiling(maxX));
            int y1 = Math.Min(Height - 1, (int)Math.Ceiling(maxY));
            for (int py = y0; py <= y1; py++)
            {
                for (int px = x0; px <= x1; px++)
                {
                    if (inside(px + 0.5, py + 0.5))
                    {
                        SetPixel(px, py, color);
                    }
                }
            }
        }

        private static byte[] Glyph(char c)
        {
            if (c == '\u00B5')
            {
                return Micro;
            }
            if (c > '~')
            {
                // An accented letter is drawn as its base letter.
                string decomposed = c.ToString().Normalize(NormalizationForm.FormD);
                c = decomposed.Length > 0 ? decomposed[0] : '?';
            }
            if (c < ' ' || c > '~')
            {
                c = '?';
            }
            byte[] glyph = new byte[5];
            Buffer.BlockCopy(Font, (c - ' ') * 5, glyph, 0, 5);
            return glyph;
        }

        // 'µ': a 'u' whose left stem runs down into the descender row.
        private static readonly byte[] Micro = { 0xFC, 0x20, 0x20, 0x10, 0x3C };

        // The classic public 5x7 dot-matrix font for ' ' to '~': five columns a character,
        // bit 0 the top row.
        private static readonly byte[] Font =
        {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x5F, 0x00, 0x00, 0x00, 0x07, 0x00, 0x07, 0x00,
            0x14, 0x7F, 0x14, 0x7F, 0x14, 0x24, 0x2A, 0x7F, 0x2A, 0x12, 0x23, 0x13, 0x08, 0x64, 0x62,
            0x36, 0x49, 0x55, 0x22, 0x50, 0x00, 0x05, 0x03, 0x00, 0x00, 0x00, 0x1C, 0x22, 0x41, 0x00,
            0x00, 0x41, 0x22, 0x1C, 0x00, 0x14, 0x08, 0x3E, 0x08, 0x14, 0x08, 0x08, 0x3E, 0x08, 0x08,
            0x00, 0x50, 0x30, 0x00, 0x00, 0x08, 0x08, 0x08, 0x08, 0x08, 0x00, 0x60, 0x60, 0x00, 0x00,
            0x20, 0x10, 0x08, 0x04, 0x02, 0x3E, 0x51, 0x49, 0x45, 0x3E, 0x00, 0x42, 0x7F, 0x40, 0x00,
            0x42, 0x61, 0x51, 0x49, 0x46, 0x21, 0x41, 0x45, 0x4B, 0x31, 0x18, 0x14, 0x12, 0x7F, 0x10,
            0x27, 0x45, 0x45, 0x45, 0x39, 0x3C, 0x4A, 0x49, 0x49, 0x30, 0x01, 0x71, 0x09, 0x05, 0x03,
            0x36, 0x49, 0x49, 0x49, 0x36, 0x06, 0x49, 0x49, 0x29, 0x1E, 0x00, 0x36, 0x36, 0x00, 0x00,
            0x00, 0x56, 0x36, 0x00, 0x00, 0x08, 0x14, 0x22, 0x41, 0x00, 0x14, 0x14, 0x14, 0x14, 0x14,
            0x00, 0x41, 0x22, 0x14, 0x08, 0x02, 0x01, 0x51, 0x09, 0x06, 0x32, 0x49, 0x79, 0x41, 0x3E,
            0x7E, 0x11, 0x11, 0x11, 0x7E, 0x7F, 0x49, 0x49, 0x49, 0x36, 0x3E, 0x41, 0x41, 0x41, 0x22,
            0x7F, 0x41, 0x41, 0x22, 0x1C, 0x7F, 0x49, 0x49, 0x49, 0x41, 0x7F, 0x09, 0x09, 0x09, 0x01,
            0x3E, 0x41, 0x49, 0x49, 0x7A, 0x7F, 0x08, 0x08, 0x08, 0x7F, 0x00, 0x41, 0x7F, 0x41, 0x00,
            0x20, 0x40, 0x41, 0x3F, 0x01, 0x7F, 0x08, 0x14, 0x22, 0x41, 0x7F, 0x40, 0x40, 0x40, 0x40,
            0x7F, 0x02, 0x0C, 0x02, 0x7F, 0x7F, 0x04, 0x08, 0x10, 0x7F, 0x3E, 0x41, 0x41, 0x41, 0x3E,
            0x7F, 0x09, 0x09, 0x09, 0x06, 0x3E, 0x41, 0x51, 0x21, 0x5E, 0x7F, 0x09, 0x19, 0x29, 0x46,
            0x46, 0x49, 0x49, 0x49, 0x31, 0x01, 0x01, 0x7F, 0x01, 0x01, 0x3F, 0x40, 0x40, 0x40, 0x3F,
            0x1F, 0x20, 0x40, 0x20, 0x1F, 0x3F, 0x40, 0x38, 0x40, 0x3F, 0x63, 0x14, 0x08, 0x14, 0x63,
            0x07, 0x08, 0x70, 0x08, 0x07, 0x61, 0x51, 0x49, 0x45, 0x43, 0x00, 0x7F, 0x41, 0x41, 0x00,
            0x02, 0x04, 0x08, 0x10, 0x20, 0x00, 0x41, 0x41, 0x7F, 0x00, 0x04, 0x02, 0x01, 0x02, 0x04,
            0x40, 0x40, 0x40, 0x40, 0x40, 0x00, 0x01, 0x02, 0x04, 0x00, 0x20, 0x54, 0x54, 0x54, 0x78,
            0x7F, 0x48, 0x44, 0x44, 0x38, 0x38, 0x44, 0x44, 0x44, 0x20, 0x38, 0x44, 0x44, 0x48, 0x7F,
            0x38, 0x54, 0x54, 0x54, 0x18, 0x08, 0x7E, 0x09, 0x01, 0x02, 0x0C, 0x52, 0x52, 0x52, 0x3E,
            0x7F, 0x08, 0x04, 0x04, 0x78, 0x00, 0x44, 0x7D, 0x40, 0x00, 0x20, 0x40, 0x44, 0x3D, 0x00,
            0x7F, 0x10, 0x28, 0x44, 0x00, 0x00, 0x41, 0x7F, 0x40, 0x00, 0x7C, 0x04, 0x18, 0x04, 0x78,
            0x7C, 0x08, 0x04, 0x04, 0x78, 0x38, 0x44, 0x44, 0x44, 0x38, 0x7C, 0x14, 0x14, 0x14, 0x08,
            0x08, 0x14, 0x14, 0x18, 0x7C, 0x7C, 0x08, 0x04, 0x04, 0x08, 0x48, 0x54, 0x54, 0x54, 0x20,
            0x04, 0x3F, 0x44, 0x40, 0x20, 0x3C, 0x40, 0x40, 0x20, 0x7C, 0x1C, 0x20, 0x40, 0x20, 0x1C,
            0x3C, 0x40, 0x30, 0x40, 0x3C, 0x44, 0x28, 0x10, 0x28, 0x44, 0x0C, 0x50, 0x50, 0x50, 0x3C,
            0x44, 0x64, 0x54, 0x4C, 0x44, 0x00, 0x08, 0x36, 0x41, 0x00, 0x00, 0x00, 0x7F, 0x00, 0x00,
            0x00, 0x41, 0x36, 0x08, 0x00, 0x08, 0x04, 0x08, 0x10, 0x08,
        };
    }
}
