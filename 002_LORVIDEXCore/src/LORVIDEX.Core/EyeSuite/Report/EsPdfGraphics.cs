/*
 * Records drawing calls as PDF content-stream text, keeping its own affine transform, font, paint
 * and stroke width, and writing state operators only when a value has changed since it was last
 * written. Callers set state such as colour, texture, font, width or transform, then draw text,
 * lines, rectangles, paths or images. Each coordinate goes through the transform and the y flip,
 * and fonts, images and texture patterns are named by the owning document. The finished text is
 * read from Operators.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace LORVIDEX.Core.EyeSuite.Report
{
    /// <summary>
    /// The slice of a 2D graphics context that the printout pages draw with,
    /// emitted as PDF content operators. User-space coordinates are transformed
    /// first and then flipped to PDF device space (y' = pageHeight - y), because
    /// the PDF MediaBox origin is the lower left.
    /// </summary>
    internal sealed class EsPdfGraphics
    {
        /// <summary>
        /// Content-stream text built up by every drawing call; nothing here clears it.
        /// </summary>
        private readonly StringBuilder ops = new StringBuilder();
        /// <summary>
        /// Transform snapshots in the order tx, ty, m00, m10, m01, m11; popping with none saved
        /// throws from Stack.
        /// </summary>
        private readonly Stack<double[]> saved = new Stack<double[]>();
        private readonly EsPdfDocument document;

        /// <summary>
        /// Translation part: a point (x, y) maps to (m00*x + m01*y + tx, m10*x + m11*y + ty) before
        /// the y flip.
        /// </summary>
        private double tx;
        private double ty;
        /// <summary>
        /// Linear part, starting as identity; Scale and Rotate multiply it on the right, so each
        /// call works in the coordinate system left by earlier calls.
        /// </summary>
        private double m00 = 1, m11 = 1;
        private double m01, m10;
        private JavaFont font = JavaFont.Plain(12);
        private int paintRgb;             // fill/stroke/text colour
        private EsRgbImage paintTexture;  // non-null -> current paint is a pattern
        /// <summary>
        /// Identity of the current paint: a new object on each real change, so SetFillPaint and
        /// SetStrokePaint can tell by reference whether they already wrote it.
        /// </summary>
        private object paintToken = new object();
        /// <summary>
        /// The paintToken last written as fill and as stroke; null at first, so the first fill and
        /// the first stroke both write.
        /// </summary>
        private object fillToken, strokeToken;
        /// <summary>
        /// Colour last written with rg and RG; -1 matches no 0xRRGGBB value built from 0-255
        /// components, so the first colour is always written.
        /// </summary>
        private int fillRgb = -1, strokeRgb = -1;
        /// <summary>
        /// Width asked for by callers and width last written with w, compared in SetStrokeDiff.
        /// </summary>
        private float strokeWidth = 1, writtenStrokeWidth = float.NaN;
        private readonly float pageHeight;

        public EsPdfGraphics(EsPdfDocument document, float pageWidth, float pageHeight)
        {
            this.document = document;
            this.PageWidth = pageWidth;
            this.pageHeight = pageHeight;
            // Defaults for the content stream: 1 pt line width, caps/joins,
            // miter limit and a solid dash pattern.
            ops.Append("1 w\n2 J\n0 j\n10 M\n[]0 d\n");
            // Matches the 1 w just written, so a first stroke at the default width adds no second
            // w.
            writtenStrokeWidth = 1;
        }

        public float PageWidth { get; }
        public float PageHeight { get { return pageHeight; } }
        internal String Operators { get { return ops.ToString(); } }

        public JavaFont Font { get { return font; } set { font = value; } }
        public float StrokeWidth { get { return strokeWidth; } set { strokeWidth = value; } }

        public double TranslateX { get { return tx; } }
        public double TranslateY { get { return ty; } }

        /// <summary>
        /// The offset goes through the linear part before it is added, e.g. after Scale(2, 2),
        /// Translate(10, 0) adds 20 to tx.
        /// </summary>
        public void Translate(double dx, double dy)
        {
            if (IsIdentityLinear)
            {
                // With an identity linear part only the two addends move.
                tx += dx;
                ty += dy;
            }
            else
            {
                tx = dx * m00 + dy * m01 + tx; // the exact affine product, both terms always computed
                ty = dx * m10 + dy * m11 + ty;
            }
        }
        /// <summary>
        /// Scales the first column by sx and the second by sy, acting on coordinates before the
        /// existing transform; tx and ty stay unchanged.
        /// </summary>
        public void Scale(double sx, double sy)
        {
            m00 *= sx; m10 *= sx;
            m01 *= sy; m11 *= sy;
        }

        /// <summary>
        /// Exact comparison picks the translate-only branches in Translate, DrawString, X and Y;
        /// any rounding left by Rotate keeps the general branch.
        /// </summary>
        private bool IsIdentityLinear { get { return m00 == 1 && m11 == 1 && m01 == 0 && m10 == 0; } }

        public void Rotate(double theta)
        {
            // Quarter turns and half turns are applied as exact swaps and
            // negations of the matrix entries, which keeps signed zeros intact.
            // Any other angle runs the general product.
            double s = Math.Sin(theta);
            // For s of exactly 1 the rotation is [0 -1; 1 0]: the new first column is the old
            // second, and the new second is the negated old first.
            if (s == 1.0)
            {
                double mA = m00; m00 = m01; m01 = -mA;
                mA = m10; m10 = m11; m11 = -mA;
            }
            else if (s == -1.0)
            {
                // For s of exactly -1 the rotation is [0 1; -1 0]: the first column becomes the
                // negated old second, the second the old first.
                double mA = m00; m00 = -m01; m01 = mA;
                mA = m10; m10 = -m11; m11 = mA;
            }
            else
            {
                double c = Math.Cos(theta);
                // A cosine of exactly -1 is a half turn, which negates all four entries.
                if (c == -1.0) { m00 = -m00; m11 = -m11; m01 = -m01; m10 = -m10; }
                else if (c != 1.0)
                {
                    // General case M times [c -s; s c]; the old entries are copied first because
                    // each new entry needs both values of its row.
                    double M00 = m00, M01 = m01;
                    m00 = c * M00 + s * M01; m01 = -s * M00 + c * M01;
                    double M10 = m10, M11 = m11;
                    m10 = c * M10 + s * M11; m11 = -s * M10 + c * M11;
                }
                // else: rotate by 0 - identity multiplication on every entry.
            }
        }

        public void PushTransform()
        {
            // Only the transform is saved; font, paint and stroke width are not restored by
            // PopTransform.
            saved.Push(new double[] { tx, ty, m00, m10, m01, m11 });
        }

        public void PopTransform()
        {
            double[] s = saved.Pop();
            tx = s[0]; ty = s[1]; m00 = s[2]; m10 = s[3]; m01 = s[4]; m11 = s[5];
        }

        public void SetColor(int r, int g, int b)
        {
            // Packs the components as 0xRRGGBB, e.g. (255, 128, 0) gives 0xFF8000.
            int rgb = (r << 16) | (g << 8) | b;
            // A new token is made only on a real change, leaving a texture or a new colour, so
            // repeating one colour writes nothing more.
            if (paintTexture != null || rgb != paintRgb || paintToken == null)
            {
                paintRgb = rgb;
                paintTexture = null;
                paintToken = new object();
            }
        }

        public void SetColor(int rgb)
        {
            // Bits above the low 24, such as an alpha byte, are masked away.
            SetColor((rgb >> 16) & 0xff, (rgb >> 8) & 0xff, rgb & 0xff);
        }

        public void SetTexture(EsRgbImage image)
        {
            // Always a new token, even for the same image, so the next fill asks the document for
            // the pattern again.
            paintTexture = image;
            paintToken = new object();
        }

        /// <summary>
        /// Writes the current paint as the fill: an ordinary rg colour, or the
        /// Pattern colour space for a texture. Nothing is written when the paint
        /// has not changed since the last fill.
        /// </summary>
        private void SetFillPaint()
        {
            if (fillToken == paintToken)
            {
                return;
            }
            if (paintTexture == null)
            {
                fillToken = paintToken;
                // Tokens can differ while the colour matches, e.g. red, then blue, then red again
                // with no fill between, and then no rg is needed.
                if (fillRgb != paintRgb)
                {
                    fillRgb = paintRgb;
                    ops.Append(Rgb(paintRgb)).Append(" rg\n");
                }
            }
            else
            {
                fillToken = paintToken;
                // A pattern leaves the fill colour space at Pattern; the sentinel forces the next
                // plain colour out with rg, which sets DeviceRGB again.
                fillRgb = -1;
                // The pattern is anchored at the current translation flipped to page space; the
                // linear part is not passed.
                String pattern = document.PatternResource(paintTexture, (float)tx, (float)(pageHeight - ty));
                ops.Append("/Pattern cs /").Append(pattern).Append(" scn\n");
            }
        }

        private void SetStrokePaint()
        {
            if (strokeToken == paintToken)
            {
                return;
            }
            strokeToken = paintToken;
            // A texture gets no stroke form: the token is marked handled and the previous RG
            // colour stays in effect for strokes.
            if (paintTexture != null)
            {
                return;
            }
            if (strokeRgb != paintRgb)
            {
                strokeRgb = paintRgb;
                ops.Append(Rgb(paintRgb)).Append(" RG\n");
            }
        }

        public void DrawString(String s, float x, float y)
        {
            if (s == null || s.Length == 0)
            {
                return;
            }
            SetFillPaint();
            String resource = document.FontResource(font.PdfBaseFont);
            ops.Append("BT\n/").Append(resource).Append(' ').Append(Num(font.Size)).Append(" Tf\n");
            if (IsIdentityLinear)
            {
                // Translate-only: the baseline start with y flipped, e.g. pageHeight 842, ty 100
                // and y 20 give oy 722.
                double ox = tx + x;
                double oy = pageHeight - (ty + y);
                ops.Append("1 0 0 1 ")
                    .Append(Num((float)ox)).Append(' ')
                    .Append(Num((float)oy)).Append(" Tm\n");
            }
            else
            {
                // The origin goes through the full transform, and the linear part has b and c
                // negated so the y flip on both sides keeps glyphs upright and unmirrored.
                double ox = x * m00 + y * m01 + tx;
                double oy = x * m10 + y * m11 + ty;
                ops.Append(Num((float)m00)).Append(' ').Append(Num((float)(-m10))).Append(' ')
                    .Append(Num((float)(-m01))).Append(' ').Append(Num((float)m11)).Append(' ')
                    .Append(Num((float)ox)).Append(' ')
                    .Append(Num((float)(pageHeight - oy))).Append(" Tm\n");
            }
            // The difference between the measured advance and the PDF font's
            // own width is spread over the gaps between the characters.
            if (s.Length > 1)
            {
                // scale cancels inside TextWidthForCharacterSpacing, which yields the Arial
                // advance in points; measured is the PDF font's advance from its 1000-unit widths.
                float scale = 1000f / font.Size;
                double reported = TextWidthForCharacterSpacing(s, scale);
                float measured = EyeSuiteFontTables.HelveticaWidth(font.PdfBaseFont, s) * 0.001f * font.Size;
                // Example: size 10, Arial units summing to 2048 give 10 pt, a PDF width of 900
                // gives 9 pt, so two characters get a Tc of 1.
                float charSpace = ((float)reported - measured) / (s.Length - 1);
                ops.Append(Num(charSpace)).Append(" Tc\n");
            }
            // The closing parenthesis ends the string token, so Tj needs no space before it.
            ops.Append(PdfString(s)).Append("Tj\n");
            if (s.Length > 1)
            {
                // Resets character spacing so later text is not spread.
                ops.Append("0 Tc\n");
            }
            ops.Append("ET\n");
        }

        /// <summary>
        /// The string's advance width from the Arial glyph units, skipping
        /// control characters, divided by the given scale.
        /// </summary>
        private double TextWidthForCharacterSpacing(String s, float scale)
        {
            float w = 0;
            foreach (char glyph in s)
            {
                if (glyph < 32)
                {
                    continue;
                }
                int units = EyeSuiteFontTables.ArialUnits(font.Style, glyph);
                // Per glyph units * size * scale / 2048, and the sum is divided by scale again, so
                // a 12 pt glyph of 1024 units adds 6 pt.
                float unit = (float)((double)units * font.Size * scale / 2048d);
                w += unit;
            }
            return (double)w / scale;
        }

        public void DrawLine(int x1, int y1, int x2, int y2)
        {
            EsPath p = new EsPath();
            p.MoveTo(x1, y1);
            p.LineTo(x2, y2);
            Stroke(p);
        }

        public void DrawRect(int x, int y, int w, int h)
        {
            // moveTo (x,y), lineTo the other corners and back to (x,y), closePath.
            Stroke(RectanglePath(x, y, w, h));
        }

        public void FillRect(int x, int y, int w, int h)
        {
            Fill(RectanglePath(x, y, w, h));
        }

        public void Stroke(EsPath path)
        {
            // Width and colour must come before the painting operator; they are written even when
            // the path proves empty.
            SetStrokeDiff();
            SetStrokePaint();
            // An empty path gets no S, since there would be no current path to paint.
            if (WritePath(path))
            {
                ops.Append("S\n");
            }
        }

        public void Fill(EsPath path)
        {
            SetFillPaint();
            if (WritePath(path))
            {
                // f fills with the nonzero winding rule.
                ops.Append("f\n");
            }
        }

        public void DrawImage(EsRgbImage image, int x, int y, int w, int h)
        {
            String resource = document.ImageResource(image);
            // The image is placed by its lower-left corner in page space,
            // translation only.
            double left = tx + x;
            // The bottom edge is y + h in user space, e.g. pageHeight 842, ty 0, y 100 and h 50
            // put the lower left at 692 and the top at 742.
            double top = pageHeight - (ty + y + h);
            // q and Q keep the cm, which stretches the unit image square to w by h, from reaching
            // later operators.
            ops.Append("q ").Append(Num(w)).Append(" 0 0 ").Append(Num(h)).Append(' ')
                .Append(Num((float)left)).Append(' ').Append(Num((float)top)).Append(" cm /")
                .Append(resource).Append(" Do Q\n");
        }

        private static EsPath RectanglePath(int x, int y, int w, int h)
        {
            EsPath p = new EsPath();
            p.MoveTo(x, y);
            p.LineTo(x + w, y);
            p.LineTo(x + w, y + h);
            p.LineTo(x, y + h);
            p.LineTo(x, y);
            p.ClosePath();
            return p;
        }

        private bool WritePath(EsPath path)
        {
            // Counted so callers can skip the painting operator for an empty path.
            int segments = 0;
            // Current point and subpath start in user space, needed to turn quadratics into
            // cubics.
            float curX = 0, curY = 0, startX = 0, startY = 0;
            foreach (KeyValuePair<char, float[]> pair in path.Segments)
            {
                segments++;
                float[] c = pair.Value;
                switch (pair.Key)
                {
                    case 'm':
                        ops.Append(Num(X(c[0], c[1]))).Append(' ').Append(Num(Y(c[0], c[1]))).Append(" m\n");
                        curX = startX = c[0]; curY = startY = c[1];
                        break;
                    case 'l':
                        ops.Append(Num(X(c[0], c[1]))).Append(' ').Append(Num(Y(c[0], c[1]))).Append(" l\n");
                        curX = c[0]; curY = c[1];
                        break;
                    case 'c':
                        ops.Append(Num(X(c[0], c[1]))).Append(' ').Append(Num(Y(c[0], c[1]))).Append(' ')
                            .Append(Num(X(c[2], c[3]))).Append(' ').Append(Num(Y(c[2], c[3]))).Append(' ')
                            .Append(Num(X(c[4], c[5]))).Append(' ').Append(Num(Y(c[4], c[5]))).Append(" c\n");
                        curX = c[4]; curY = c[5];
                        break;
                    case 'q':
                        // Each cubic control lies two thirds of the way from an end point to the
                        // quadratic control, e.g. (0,0), control (3,3), end (6,0) give (2,2) and
                        // (4,2); affine maps keep this, so user space works.
                        float qx1 = curX + 2f / 3f * (c[0] - curX), qy1 = curY + 2f / 3f * (c[1] - curY);
                        float qx2 = c[2] + 2f / 3f * (c[0] - c[2]), qy2 = c[3] + 2f / 3f * (c[1] - c[3]);
                        ops.Append(Num(X(qx1, qy1))).Append(' ').Append(Num(Y(qx1, qy1))).Append(' ')
                            .Append(Num(X(qx2, qy2))).Append(' ').Append(Num(Y(qx2, qy2))).Append(' ')
                            .Append(Num(X(c[2], c[3]))).Append(' ').Append(Num(Y(c[2], c[3]))).Append(" c\n");
                        curX = c[2]; curY = c[3];
                        break;
                    default:
                        // Any other key closes the subpath and returns the current point to its
                        // start.
                        ops.Append("h\n");
                        curX = startX; curY = startY;
                        break;
                }
            }
            return segments > 0;
        }

        private float X(float x, float y)
        {
            return (float)(IsIdentityLinear ? x + tx : m00 * x + m01 * y + tx);
        }
        private float Y(float x, float y)
        {
            // Same mapping as X for y, then flipped; the translate-only branch ignores x.
            return pageHeight - (float)(IsIdentityLinear ? y + ty : m10 * x + m11 * y + ty);
        }

        private void SetStrokeDiff()
        {
            if (strokeWidth != writtenStrokeWidth)
            {
                ops.Append(Num(strokeWidth)).Append(" w\n");
                writtenStrokeWidth = strokeWidth;
            }
        }

        // The PDF colour operands: the 0-255 components divided by 255f.
        private static String Rgb(int rgb)
        {
            // Example: 0xFF8000 gives "1 0.50196 0".
            return Num(((rgb >> 16) & 0xff) / 255f) + " " + Num(((rgb >> 8) & 0xff) / 255f)
                + " " + Num((rgb & 0xff) / 255f);
        }

        /// <summary>
        /// A string as a PDF string, filtered through WinAnsiEncoding bytes;
        /// control characters, parentheses and backslashes are escaped so the
        /// string can never be unbalanced.
        /// </summary>
        private static String PdfString(String s)
        {
            StringBuilder sb = new StringBuilder("(");
            foreach (char c in s)
            {
                // Characters without a WinAnsi byte come back as 0 and are dropped.
                int code = EyeSuiteFontTables.WinAnsiByte(c);
                if (code == 0)
                {
                    continue;
                }
                switch (code)
                {
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    // Unescaped, these would end or unbalance the string literal.
                    case '(': case ')': case '\\':
                        sb.Append('\\').Append((char)code);
                        break;
                    default:
                        // Any other byte goes in as the char with that code.
                        sb.Append((char)code);
                        break;
                }
            }
            return sb.Append(')').ToString();
        }

        /// <summary>PDF number formatting, never scientific.</summary>
        internal static String Num(float value)
        {
            // The float is widened to double before formatting.
            return FormatDouble(value);
        }

        internal static String FormatDouble(double d)
        {
            // Tiny magnitudes print as 0, which also avoids a "-0".
            if (Math.Abs(d) < 0.000015)
            {
                return "0";
            }
            bool negative = false;
            if (d < 0)
            {
                negative = true;
                d = -d;
            }
            StringBuilder o = new StringBuilder();
            // Below 1: rounded half up to five decimals with trailing zeros dropped, e.g. 0.05
            // prints 0.05 and 0.999996 rounds to 1.
            if (d < 1.0)
            {
                d += 0.000005;
                if (d >= 1)
                {
                    return negative ? "-1" : "1";
                }
                int frac = (int)(d * 100000);
                if (negative)
                {
                    o.Append('-');
                }
                o.Append("0.");
                o.Append((char)('0' + frac / 10000));
                if (frac % 10000 != 0)
                {
                    o.Append((char)('0' + (frac / 1000) % 10));
                    if (frac % 1000 != 0)
                    {
                        o.Append((char)('0' + (frac / 100) % 10));
                        if (frac % 100 != 0)
                        {
                            o.Append((char)('0' + (frac / 10) % 10));
                            if (frac % 10 != 0)
                            {
                                o.Append((char)('0' + frac % 10));
                            }
                        }
                    }
                }
            }
            else if (d <= 32767)
            {
                // From 1 to 32767: two decimals, rounded half up, e.g. 2.5 prints 2.5 and 612
                // prints 612.
                d += 0.005;
                int intPortion = (int)(d * 100);
                if (negative)
                {
                    o.Append('-');
                }
                o.Append((intPortion / 100).ToString(CultureInfo.InvariantCulture));
                int frac = intPortion % 100;
                if (frac != 0)
                {
                    o.Append('.');
                    o.Append((char)('0' + frac / 10));
                    if (frac % 10 != 0)
                    {
                        o.Append((char)('0' + frac % 10));
                    }
                }
            }
            else
            {
                // Larger values round to a whole number.
                long acc = (long)(d + 0.5);
                return (negative ? "-" : String.Empty) + acc.ToString(CultureInfo.InvariantCulture);
            }
            return o.ToString();
        }
    }
}
