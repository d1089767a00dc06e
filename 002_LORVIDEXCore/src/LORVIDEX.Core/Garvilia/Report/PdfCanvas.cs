/*
 * Accumulates PDF page-description operators as text in one StringBuilder. Each drawing call
 * appends complete operator lines, with every number passed through Num, and Operators returns
 * everything appended so far. Calls take effect in the order they are made, so colour, line width,
 * dash and clip settings must come before the shapes they should affect. Rounded rectangles and
 * circles are built from four cubic Bezier quarter-arcs. Text and images refer to resources by
 * name (F1, F2, Im1 and so on), which PdfDocumentWriter.AddPage declares in each page's resources.
 */
using System;
using System.Globalization;
using System.Text;

namespace LORVIDEX.Core.Garvilia.Report
{
    /// <summary>
    /// An append-only PDF content stream.
    /// </summary>
    internal sealed class PdfCanvas
    {
        /// <summary>Bezier circle-arc factor: 4 * (sqrt(2) - 1) / 3.</summary>
        private const double Kappa = 0.5522847498;
        /// <summary>
        /// Nothing removes or clears text from this builder, so drawing on a canvas again after
        /// reading Operators repeats the earlier operators in front of the new ones.
        /// </summary>
        private readonly StringBuilder mOps = new StringBuilder();

        internal string Operators
        {
            get { return mOps.ToString(); }
        }

        /// <summary>
        /// Components are DeviceRGB values in the 0 to 1 range, rounded to thousandths by Num. rg
        /// sets the colour used by fills, text and one-bit image masks.
        /// </summary>
        internal void FillColor(double r, double g, double b)
        {
            mOps.Append(Num(r)).Append(' ').Append(Num(g))
                .Append(' ').Append(Num(b)).Append(" rg\n");
        }

        /// <summary>
        /// RG sets the colour that later S, s, b and Line strokes use.
        /// </summary>
        internal void StrokeColor(double r, double g, double b)
        {
            mOps.Append(Num(r)).Append(' ').Append(Num(g))
                .Append(' ').Append(Num(b)).Append(" RG\n");
        }

        internal void LineWidth(double width)
        {
            mOps.Append(Num(width)).Append(" w\n");
        }

        /// <summary>Dash pattern in points; zero or less turns it off.</summary>
        internal void Dash(double on, double off)
        {
            // An empty dash array with phase 0 restores solid lines. Only on is tested, so off is
            // written exactly as given.
            if (on <= 0) { mOps.Append("[] 0 d\n"); return; }
            mOps.Append('[').Append(Num(on)).Append(' ').Append(Num(off))
                .Append("] 0 d\n");
        }

        /// <summary>
        /// re makes a rectangle path from its lower-left corner, since PDF y grows upward. f then
        /// fills it with the nonzero winding rule.
        /// </summary>
        internal void FillRect(double x, double y, double width, double height)
        {
            mOps.Append(Num(x)).Append(' ').Append(Num(y)).Append(' ')
                .Append(Num(width)).Append(' ').Append(Num(height)).Append(" re f\n");
        }

        internal void StrokeRect(double x, double y, double width, double height)
        {
            mOps.Append(Num(x)).Append(' ').Append(Num(y)).Append(' ')
                .Append(Num(width)).Append(' ').Append(Num(height)).Append(" re S\n");
        }

        internal void Line(double x1, double y1, double x2, double y2)
        {
            // m starts the path and l adds the segment. S strokes it with the current stroke
            // colour, width and dash.
            mOps.Append(Num(x1)).Append(' ').Append(Num(y1)).Append(" m ")
                .Append(Num(x2)).Append(' ').Append(Num(y2)).Append(" l S\n");
        }

        /// <summary>Rounded rectangle filled and/or stroked (card chrome).</summary>
        internal void RoundRect(double x, double y, double width, double height,
            double radius, bool fill, bool stroke)
        {
            // The radius is clamped to between 0 and half the shorter side. For example, 100 x 40
            // with radius 30 gives r = 20 and k = 11.046, so the two short sides become full
            // semicircles.
            double r = Math.Max(0, Math.Min(radius, Math.Min(width, height) / 2));
            double k = r * Kappa;
            // Counter-clockwise in PDF (y up), starting on the bottom edge.
            mOps.Append(Num(x + r)).Append(' ').Append(Num(y)).Append(" m\n");
            mOps.Append(Num(x + width - r)).Append(' ').Append(Num(y)).Append(" l\n");
            // Each corner curve's first control point continues the edge just drawn and its second
            // arrives along the next edge. The curve ends r along that next edge.
            Curve(x + width - r + k, y, x + width, y + r - k, x + width, y + r);
            mOps.Append(Num(x + width)).Append(' ').Append(Num(y + height - r)).Append(" l\n");
            Curve(x + width, y + height - r + k, x + width - r + k, y + height,
                x + width - r, y + height);
            mOps.Append(Num(x + r)).Append(' ').Append(Num(y + height)).Append(" l\n");
            Curve(x + r - k, y + height, x, y + height - r + k, x, y + height - r);
            mOps.Append(Num(x)).Append(' ').Append(Num(y + r)).Append(" l\n");
            Curve(x, y + r - k, x + r - k, y, x + r, y);
            // b closes, fills and strokes the path, f fills it, and s closes it and strokes it.
            mOps.Append(fill && stroke ? "b\n" : fill ? "f\n" : "s\n");
        }

        internal void Circle(double cx, double cy, double radius, bool fill, bool stroke)
        {
            // The path starts at the rightmost point and runs counter-clockwise through the top,
            // left and bottom points, with one quarter-arc each.
            double k = radius * Kappa;
            mOps.Append(Num(cx + radius)).Append(' ').Append(Num(cy)).Append(" m\n");
            Curve(cx + radius, cy + k, cx + k, cy + radius, cx, cy + radius);
            Curve(cx - k, cy + radius, cx - radius, cy + k, cx - radius, cy);
            Curve(cx - radius, cy - k, cx - k, cy - radius, cx, cy - radius);
            Curve(cx + k, cy - radius, cx + radius, cy - k, cx + radius, cy);
            mOps.Append(fill && stroke ? "b\n" : fill ? "f\n" : "s\n");
        }

        internal void DrawImage(PdfImage image, double x, double y,
            double width, double height)
        {
            // An image XObject fills a unit square. cm scales that square to width x height and
            // moves it to (x, y). The surrounding q and Q keep this transform from reaching later
            // operators.
            mOps.Append("q ").Append(Num(width)).Append(" 0 0 ")
                .Append(Num(height)).Append(' ').Append(Num(x)).Append(' ')
                .Append(Num(y)).Append(" cm /").Append(image.Name).Append(" Do Q\n");
        }

        internal void Save()
        {
            mOps.Append("q\n");
        }

        internal void Restore()
        {
            mOps.Append("Q\n");
        }

        internal void ClipRect(double x, double y, double width, double height)
        {
            // W intersects the current clip with the rectangle and n ends the path without
            // painting it. The clip lasts until the matching Restore, so call Save first.
            mOps.Append(Num(x)).Append(' ').Append(Num(y)).Append(' ')
                .Append(Num(width)).Append(' ').Append(Num(height))
                .Append(" re W n\n");
        }

        /// <summary>
        /// Draws one line of text on the baseline <paramref name="baselineY"/>,
        /// aligned to <paramref name="x"/>. Each line is placed absolutely.
        /// </summary>
        internal void Text(string text, PdfFont font, double size, double x,
            double baselineY, PdfAlign align = PdfAlign.Left)
        {
            // Null or empty text appends nothing, not even an empty BT/ET block.
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            // The measured width drives alignment. With width 50 at x 200, Center starts at 175,
            // Left starts at 200, and any other value, such as right alignment, starts at 150.
            double width = PdfFontMetrics.Width(text, font, size);
            double left;
            switch (align)
            {
                case PdfAlign.Center:
                    left = x - width / 2;
                    break;
                case PdfAlign.Left:
                    left = x;
                    break;
                default:
                    left = x - width;
                    break;
            }
            // F1 and F2 match the names AddPage declares for font objects 3 and 4. BT resets the
            // text matrix, so Td from there places the line at absolute coordinates. Literal
            // escapes the text into ASCII.
            mOps.Append("BT /").Append(font == PdfFont.Bold ? "F2" : "F1").Append(' ')
                .Append(Num(size)).Append(" Tf ").Append(Num(left)).Append(' ')
                .Append(Num(baselineY)).Append(" Td ")
                .Append(PdfStrings.Literal(text)).Append(" Tj ET\n");
        }

        private void Curve(double x1, double y1, double x2, double y2,
            double x3, double y3)
        {
            mOps.Append(Num(x1)).Append(' ').Append(Num(y1)).Append(' ')
                .Append(Num(x2)).Append(' ').Append(Num(y2)).Append(' ')
                .Append(Num(x3)).Append(' ').Append(Num(y3)).Append(" c\n");
        }

        /// <summary>
        /// Formats a coordinate: invariant culture (a comma decimal separator is
        /// not a number) and no exponent notation, which PDF does not parse.
        /// </summary>
        internal static string Num(double value)
        {
            // Rounds to thousandths with halves going away from zero, so 0.0625 becomes 0.063.
            double rounded = Math.Round(value, 3, MidpointRounding.AwayFromZero);
            // Anything that rounds to zero, including tiny negatives such as -0.0004, is written
            // as a plain 0.
            if (rounded == 0)
            {
                return "0";
            }
            // The "0.###" format drops trailing zeros and never uses an exponent, so 12.5 stays
            // "12.5" and 3.0 becomes "3".
            return rounded.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }
}
