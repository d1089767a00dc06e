using System;

namespace LORVIDEX.Core.EyeSuite.Report
{
    /// <summary>
    /// A <c>java.awt.Font</c> stand-in with <c>FontMetrics</c>-style integer ascent/descent/leading.
    /// The advances come from the Arial width tables in <see cref="EyeSuiteFontTables"/>.
    /// </summary>
    internal struct JavaFont : IEquatable<JavaFont>
    {
        public JavaFont(JavaFontStyle style, int size)
        {
            Style = style;
            Size = size;
        }

        /// <summary>The style flags.</summary>
        public JavaFontStyle Style { get; }

        /// <summary>The size in points. Sizes without known metrics fall back to metrics derived from
        /// the size and rounded up.</summary>
        public int Size { get; }

        /// <summary><c>new Font("Dialog", Font.PLAIN, size)</c>.</summary>
        public static JavaFont Plain(int size) { return new JavaFont(JavaFontStyle.Plain, size); }

        /// <summary><c>new Font("Dialog", Font.BOLD, size)</c>.</summary>
        public static JavaFont Bold(int size) { return new JavaFont(JavaFontStyle.Bold, size); }

        /// <summary><c>new Font("Dialog", Font.ITALIC, size)</c>.</summary>
        public static JavaFont Italic(int size) { return new JavaFont(JavaFontStyle.Italic, size); }

        /// <summary><c>FontMetrics.getAscent()</c>.</summary>
        public int Ascent { get { return Metric(0); } }

        /// <summary><c>FontMetrics.getDescent()</c>.</summary>
        public int Descent { get { return Metric(1); } }

        /// <summary><c>FontMetrics.getLeading()</c>.</summary>
        public int Leading { get { return Metric(2); } }

        /// <summary><c>FontMetrics.getHeight()</c> = ascent + descent + leading.</summary>
        public int Height { get { return Metric(3); } }

        /// <summary>The PDF Base-14 font the replica draws this with.</summary>
        public string PdfBaseFont
        {
            get
            {
                switch (Style)
                {
                    case JavaFontStyle.Bold: return "Helvetica-Bold";
                    case JavaFontStyle.Italic: return "Helvetica-Oblique";
                    default: return "Helvetica";
                }
            }
        }

        /// <inheritdoc/>
        public bool Equals(JavaFont other) { return Style == other.Style && Size == other.Size; }

        /// <inheritdoc/>
        public override bool Equals(object obj) { return obj is JavaFont && Equals((JavaFont)obj); }

        /// <inheritdoc/>
        public override int GetHashCode() { return unchecked((int)Style * 397) ^ Size; }

        /// <summary><c>FontMetrics.stringWidth(s)</c> = <c>(int)(0.5 + sum of advances)</c>.</summary>
        public int StringWidth(string s) { return (int)(0.5f + AdvanceSum(s)); }

        /// <summary><c>FontMetrics.getStringBounds(s).getWidth()</c> (fractional, for centring).</summary>
        public double BoundsWidth(string s) { return AdvanceSum(s); }

        /// <summary>The float sum of the advances of the string's characters.</summary>
        public float AdvanceSum(string s)
        {
            float width = 0f;
            if (s == null) { return width; }
            foreach (char c in s) { width += Advance(c); }
            return width;
        }

        /// <summary>The advance of one character, in points.</summary>
        public float Advance(char c)
        {
            if (c < 32) { return 0f; }   // control characters advance nothing
            return (float)(EyeSuiteFontTables.ArialUnits(Style, c) * Size / 2048.0);
        }

        private int Metric(int index)
        {
            int[] known;
            if (!EyeSuiteFontTables.IntMetrics.TryGetValue(Size, out known))
            {
                return index == 2 ? 0
                    : index == 1 ? (int)Math.Ceiling(Size * 0.25)
                    : index == 0 ? (int)Math.Ceiling(Size * 1.06)
                    : (int)Math.Ceiling(Size * 1.31);
            }
            return known[index];
        }
    }
}
