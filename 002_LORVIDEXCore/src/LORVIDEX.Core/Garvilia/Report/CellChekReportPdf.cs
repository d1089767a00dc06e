/*
 * Reads what a PDF needs to embed a picture: the PdfImage record carries a name, a size and a mask
 * flag, and JpegInfo checks a JPEG's markers and takes its width, height and component count from
 * the frame header.
 */
using System;

namespace LORVIDEX.Core.Garvilia.Report
{
    internal sealed class PdfImage
    {
        internal PdfImage(string name, int width, int height, bool isMask)
        {
            Name = name;
            Width = width;
            Height = height;
            IsMask = isMask;
        }

        internal string Name { get; }
        internal int Width { get; }
        internal int Height { get; }
        internal bool IsMask { get; }
    }

    /// <summary>
    /// The size and colour layout of a JPEG, read from its frame header,
    /// for JPEGs a PDF can show as they are: baseline or progressive,
    /// 8-bit, grey or colour.
    /// </summary>
    internal sealed class JpegInfo
    {
        private JpegInfo(int width, int height, int components)
        {
            Width = width;
            Height = height;
            Components = components;
        }

        internal int Width { get; }
        internal int Height { get; }
        internal int Components { get; }

        /// <summary>
        /// Checks the start and end markers, then walks the segments from offset 2 until the first
        /// frame header. Reaching the start of scan or the end marker first means no frame. Every
        /// failure sets problem and returns null.
        /// </summary>
        internal static JpegInfo Read(byte[] data, out string problem)
        {
            problem = null;
            if (data == null || data.Length == 0)
            {
                problem = "no bytes";
                return null;
            }
            if (data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8)
            {
                problem = "not a JPEG (no start marker)";
                return null;
            }
            // The end marker may be followed by up to 32 stray bytes.
            if (!EndsWithEoi(data))
            {
                problem = "not a whole JPEG (no end marker)";
                return null;
            }
            var position = 2;
            while (position + 3 < data.Length)
            {
                if (data[position] != 0xFF)
                {
                    problem = "JPEG marker expected but not found";
                    return null;
                }
                var marker = data[position + 1];
                // Extra 0xFF bytes before a marker are fill and are skipped one at a time.
                if (marker == 0xFF)
                {
                    position++;
                    continue;
                }
                // TEM and the restart markers carry no length field, so only their two marker
                // bytes are skipped.
                if (marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7))
                {
                    position += 2;
                    continue;
                }
                if (marker == 0xD9 || marker == 0xDA)
                {
                    break;
                }
                // The big-endian length counts its own two bytes, so a segment occupies 2 + length
                // bytes from the marker.
                var length = (data[position + 2] << 8) | data[position + 3];
                if (length < 2 || position + 2 + length > data.Length)
                {
                    problem = "JPEG segment runs past the end";
                    return null;
                }
                // C4, C8 and CC share the frame range but are not frames, so they are skipped like
                // other segments.
                var isFrame = marker >= 0xC0 && marker <= 0xCF &&
                              marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
                if (isFrame)
                {
                    // Only C0, C1 and C2 pass: baseline, extended sequential and progressive
                    // Huffman coding.
                    if (marker > 0xC2)
                    {
                        problem = "JPEG coding the PDF cannot show (lossless, hierarchical or arithmetic)";
                        return null;
                    }
                    if (length < 8)
                    {
                        problem = "JPEG frame header too short";
                        return null;
                    }
                    // After the length come precision, height, width and component count, with
                    // both dimensions big-endian.
                    var precision = data[position + 4];
                    var height = (data[position + 5] << 8) | data[position + 6];
                    var width = (data[position + 7] << 8) | data[position + 8];
                    var components = data[position + 9];
                    if (precision != 8 || width <= 0 || height <= 0 ||
                        (components != 1 && components != 3))
                    {
                        problem = "JPEG frame is not 8-bit grey or colour";
                        return null;
                    }
                    return new JpegInfo(width, height, components);
                }
                position += 2 + length;
            }
            problem = "JPEG has no frame header";
            return null;
        }

        /// <summary>
        /// Searches the last 34 bytes backwards for FF D9. With 100 bytes, i runs from 98 down to
        /// 66, so up to 32 trailing bytes are tolerated.
        /// </summary>
        private static bool EndsWithEoi(byte[] data)
        {
            var first = Math.Max(2, data.Length - 34);
            for (var i = data.Length - 2; i >= first; i--)
            {
                if (data[i] == 0xFF && data[i + 1] == 0xD9)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
