/*
 * Collects fonts, images and tiling patterns as named resources while pages are drawn, then turns
 * one or more pages into a complete PDF byte array. Callers get resource names from FontResource,
 * ImageResource and PatternResource during drawing and call Build or BuildPages afterwards,
 * because a build writes only the resources registered so far. BuildPages numbers objects in the
 * order it adds them, reserving 1 for the catalog and 2 for the page tree, then writes every
 * object, an xref table of byte offsets and a trailer. Content streams and image data are
 * compressed through Zlib, and all text is turned into bytes by Latin1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace LORVIDEX.Core.EyeSuite.Report
{
    // A PDF 1.4 file: catalog, page tree, pages with Flate content streams,
    // font resources, image XObjects with optional SMasks, tiling patterns
    // and a document information dictionary; plain-text xref and trailer
    // /Size /Root /Info.
    internal sealed class EsPdfDocument
    {
        /// <summary>
        /// Base fonts in first-use order; BuildPages writes the font objects in this order.
        /// </summary>
        private readonly List<string> fontOrder = new List<string>();
        /// <summary>
        /// Maps each base font to its resource name.
        /// </summary>
        private readonly Dictionary<string, string> fontNames =
            new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly List<EsRgbImage> images = new List<EsRgbImage>();
        /// <summary>
        /// Keyed by image Key, so two images with equal keys share one resource name and one
        /// XObject, and the first image's data is the one written.
        /// </summary>
        private readonly Dictionary<string, string> imageNames =
            new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Per pattern, the image resource name and the pattern origin (e, f); patternImages holds
        /// the matching image at the same index.
        /// </summary>
        private readonly List<KeyValuePair<string, float[]>> patterns =
            new List<KeyValuePair<string, float[]>>();
        private readonly List<EsRgbImage> patternImages = new List<EsRgbImage>();

        // Assigns F1, F2 … per distinct base font in first-use order.
        internal string FontResource(string baseFont)
        {
            string name;
            // A repeated request returns the stored name: base fonts A, B, A give F1, F2, F1.
            if (!fontNames.TryGetValue(baseFont, out name))
            {
                name = "F" + (fontOrder.Count + 1).ToString(CultureInfo.InvariantCulture);
                fontNames[baseFont] = name;
                fontOrder.Add(baseFont);
            }
            return name;
        }

        internal string ImageResource(EsRgbImage image)
        {
            string name;
            if (!imageNames.TryGetValue(image.Key, out name))
            {
                // Image names start at img0, while F and P names start at 1.
                name = "img" + images.Count.ToString(CultureInfo.InvariantCulture);
                imageNames[image.Key] = name;
                images.Add(image);
            }
            return name;
        }

        internal string PatternResource(EsRgbImage image, float e, float f)
        {
            string xobject = ImageResource(image);
            // Patterns are not reused: each call adds a new P name even for the same image and
            // origin, while the image itself is registered once through ImageResource.
            string name = "P" + (patterns.Count + 1).ToString(CultureInfo.InvariantCulture);
            patterns.Add(new KeyValuePair<string, float[]>(xobject, new[] { e, f }));
            patternImages.Add(image);
            return name;
        }

        internal byte[] Build(EsPdfGraphics page, DateTime created, string producer)
        {
            // With a single page, BuildPages keeps the resource dictionary inline in the page
            // object.
            return BuildPages(new[] { page }, created, producer);
        }

        // All pages share one set of resources; objects are numbered in
        // the order they are written.
        internal byte[] BuildPages(IReadOnlyList<EsPdfGraphics> pageList,
                                   DateTime created, string producer)
        {
            var objects = new List<byte[]>();
            // add stores a body and returns its object number, which is its 1-based position in
            // the list.
            Func<byte[], int> add = body => { objects.Add(body); return objects.Count; };
            // Numbers 1 and 2 are reserved with null bodies and filled in after the pages are
            // built, because the page tree needs the page object numbers.
            add(null);   // 1 catalog
            add(null);   // 2 pages
            var fontRefs = new StringBuilder();
            foreach (string baseFont in fontOrder)
            {
                // Each font is a standard Type 1 reference with no embedded font data.
                int number = add(Latin1("<</BaseFont/" + baseFont + "/Type/Font/Encoding/WinAnsiEncoding/Subtype/Type1>>"));
                fontRefs.Append('/').Append(fontNames[baseFont]).Append(' ').Append(Int(number)).Append(" 0 R");
            }
            // An image with alpha carries its own DeviceGray SMask.
            var imageRefs = new StringBuilder();
            var xObjectBody = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (EsRgbImage image in images)
            {
                byte[] rgb = Zlib(image.Rgb);
                string smask = string.Empty;
                if (image.Alpha != null)
                {
                    // The mask is added before its image, so the image can name the mask's object
                    // number in /SMask.
                    byte[] alphaData = Zlib(image.Alpha);
                    int alpha = add(Stream("<</Type/XObject/Subtype/Image/Width " + Int(image.Width) + "/Height " + Int(image.Height) + "/ColorSpace/DeviceGray/BitsPerComponent 8/Filter/FlateDecode/Length " + Int(alphaData.Length) + ">>", alphaData));
                    smask = "/SMask " + Int(alpha) + " 0 R";
                }
                // Length is the compressed size, since /Filter/FlateDecode declares the data as
                // compressed.
                int xobject = add(Stream("<</Type/XObject/Subtype/Image/Width " + Int(image.Width) + "/Height " + Int(image.Height) + "/ColorSpace/DeviceRGB" + smask + "/BitsPerComponent 8/Filter/FlateDecode/Length " + Int(rgb.Length) + ">>", rgb));
                string resource = imageNames[image.Key];
                // Stored so that each tiling pattern below can reference its image XObject in its
                // own resources.
                xObjectBody[resource] = xobject;
                imageRefs.Append('/').Append(resource).Append(' ').Append(Int(xobject)).Append(" 0 R");
            }
            var patternRefs = new StringBuilder();
            for (int i = 0; i < patterns.Count; i++)
            {
                EsRgbImage tile = patternImages[i];
                string xobject = patterns[i].Key;
                float[] origin = patterns[i].Value;
                // The tile content scales the unit image square to the tile's width and height in
                // pattern space and paints it once.
                byte[] tileContent = Latin1("q " + Int(tile.Width) + " 0 0 " + Int(tile.Height)
                    + " 0 0 cm /" + xobject + " Do Q");
                // Cell size and step equal the tile size, so copies sit edge to edge; the matrix
                // shifts the grid by the origin given to PatternResource.
                int pattern = add(Stream("<</Type/Pattern/PatternType 1/PaintType 1/TilingType 1"
                    + "/BBox[0 0 " + Int(tile.Width) + " " + Int(tile.Height) + "]"
                    + "/XStep " + Int(tile.Width) + "/YStep " + Int(tile.Height)
                    + "/Matrix[1 0 0 1 " + EsPdfGraphics.Num(origin[0]) + " " + EsPdfGraphics.Num(origin[1]) + "]"
                    + "/Resources<</XObject<</" + xobject + " " + Int(xObjectBody[xobject]) + " 0 R>>"
                    + "/ProcSet [/PDF /ImageC]>>/Length " + Int(tileContent.Length) + ">>", tileContent));
                // P numbering uses the list index plus 1, which matches the names PatternResource
                // handed out.
                patternRefs.Append("/P").Append(Int(i + 1)).Append(' ').Append(Int(pattern)).Append(" 0 R");
            }
            var resources = new StringBuilder("<<");
            if (fontRefs.Length > 0) resources.Append("/Font<<").Append(fontRefs).Append(">>");
            if (imageRefs.Length > 0) resources.Append("/XObject<<").Append(imageRefs).Append(">>");
            if (patternRefs.Length > 0) resources.Append("/Pattern<<").Append(patternRefs).Append(">>");
            // ProcSet is always appended, so the dictionary is never empty, even with no fonts,
            // images or patterns.
            resources.Append("/ProcSet [/PDF /Text /ImageB /ImageC /ImageI]>>");
            string resourceDict = resources.ToString();
            // With more than one page the resources become one shared object
            // that every page references.
            if (pageList.Count > 1)
                resourceDict = Int(add(Latin1(resourceDict))) + " 0 R";

            var pageRefs = new StringBuilder();
            foreach (EsPdfGraphics page in pageList)
            {
                // Page operators are turned into bytes with Latin1 and compressed the same way as
                // images.
                byte[] content = Zlib(Latin1(page.Operators));
                int contentRef = add(Stream("<</Length " + Int(content.Length) + "/Filter/FlateDecode>>", content));
                // A space follows /Resources only for the "n 0 R" reference form; the inline
                // dictionary starts with << and needs none.
                int pageRef = add(Latin1("<</Type/Page/Parent 2 0 R" + "/MediaBox[0 0 "
                    + EsPdfGraphics.Num(page.PageWidth) + " " + EsPdfGraphics.Num(page.PageHeight) + "]"
                    + "/Resources" + (pageList.Count > 1 ? " " : "") + resourceDict
                    + "/Contents " + Int(contentRef) + " 0 R>>"));
                if (pageRefs.Length > 0) pageRefs.Append(' ');
                pageRefs.Append(Int(pageRef)).Append(" 0 R");
            }
            // Filled in now that every page object number is known.
            objects[0] = Latin1("<</Type/Catalog/Pages 2 0 R>>");
            objects[1] = Latin1("<</Type/Pages/Count " + Int(pageList.Count) + "/Kids[" + pageRefs + "]>>");
            // Formats the given DateTime as fourteen digits with no offset suffix; the same value
            // serves as both creation and modification date.
            string date = "D:" + created.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            // The Info object is added last, after all pages, and the trailer points to it by
            // number.
            int info = add(Latin1("<</Producer(" + producer + ")/CreationDate(" + date + ")/ModDate(" + date + ")>>"));

            using (var stream = new MemoryStream())
            {
                Write(stream, Latin1("%PDF-1.4\n"));
                Write(stream, new byte[] { 0x25, 0xE2, 0xE3, 0xCF, 0xD3, 0x0A });
                var offsets = new long[objects.Count];
                for (int i = 0; i < objects.Count; i++)
                {
                    // Each offset is taken before the object header, which is where its xref entry
                    // must point.
                    offsets[i] = stream.Position;
                    Write(stream, Latin1(Int(i + 1) + " 0 obj\n"));
                    Write(stream, objects[i]);
                    Write(stream, Latin1("\nendobj\n"));
                }
                long xref = stream.Position;
                var file = new StringBuilder();
                // One subsection starting at object 0; the count includes free entry 0 ahead of
                // the numbered objects.
                file.Append("xref\n0 ").Append(Int(objects.Count + 1)).Append('\n');
                // Each entry, this one included, is exactly 20 bytes: 10 digits, space, 5 digits,
                // space, type letter, space, newline, as the xref format requires.
                file.Append("0000000000 65535 f \n");
                foreach (long offset in offsets)
                    file.Append(offset.ToString("0000000000", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
                file.Append("trailer\n<</Size ").Append(Int(objects.Count + 1))
                    .Append("/Root 1 0 R/Info ").Append(Int(info)).Append(" 0 R>>\n");
                // startxref gives the byte offset of the "xref" keyword, which was taken before
                // the table was built.
                file.Append("startxref\n").Append(xref.ToString(CultureInfo.InvariantCulture)).Append("\n%%EOF\n");
                Write(stream, Latin1(file.ToString()));
                return stream.ToArray();
            }
        }

        // Stream object: dictionary, the encoded data and "endstream" directly adjacent.
        private static byte[] Stream(string dictionary, byte[] data)
        {
            // Callers pass a /Length equal to data.Length; the newline before endstream falls
            // outside that count.
            byte[] head = Latin1(dictionary + "\nstream\n");
            byte[] tail = Latin1("\nendstream");
            var result = new byte[head.Length + data.Length + tail.Length];
            Buffer.BlockCopy(head, 0, result, 0, head.Length);
            Buffer.BlockCopy(data, 0, result, head.Length, data.Length);
            Buffer.BlockCopy(tail, 0, result, head.Length + data.Length, tail.Length);
            return result;
        }

        // Zlib wrapping: 0x78 0x9C header, raw deflate data and the
        // big-endian Adler-32. The compression level is always set explicitly.
        internal static byte[] Zlib(byte[] data)
        {
            using (var result = new MemoryStream())
            {
                result.WriteByte(0x78);
                result.WriteByte(0x9C);
                // DeflateStream writes raw deflate with no zlib framing, so the header and
                // checksum are written by hand; leaveOpen keeps result usable, and the using block
                // has to end before the checksum so that the final compressed block is flushed
                // first.
                using (var deflate = new System.IO.Compression.DeflateStream(
                           result, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
                    deflate.Write(data, 0, data.Length);
                // Adler-32 of the uncompressed data: both sums are taken modulo 65521 after every
                // byte, which keeps them below 2^16 so the shift below loses no bits; the single
                // byte 1 gives s1 2, s2 2 and the bytes 00 02 00 02, and empty data gives 00 00 00
                // 01.
                uint s1 = 1, s2 = 0;
                foreach (byte b in data)
                {
                    s1 = (s1 + b) % 65521;
                    s2 = (s2 + s1) % 65521;
                }
                uint adler = (s2 << 16) | s1;
                result.WriteByte((byte)(adler >> 24));
                result.WriteByte((byte)(adler >> 16));
                result.WriteByte((byte)(adler >> 8));
                result.WriteByte((byte)adler);
                return result.ToArray();
            }
        }

        private static void Write(Stream stream, byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Invariant culture keeps numbers as plain ASCII digits whatever the current culture is.
        /// </summary>
        private static string Int(long value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        // Characters up to U+00FF map to their own byte; anything beyond
        // becomes "?".
        internal static byte[] Latin1(string text)
        {
            // Uses one byte per UTF-16 unit, so a character outside the BMP becomes two "?" and
            // the byte count always equals text.Length.
            var bytes = new byte[text.Length];
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                bytes[i] = c <= 0xFF ? (byte)c : (byte)'?';
            }
            return bytes;
        }
    }
}
