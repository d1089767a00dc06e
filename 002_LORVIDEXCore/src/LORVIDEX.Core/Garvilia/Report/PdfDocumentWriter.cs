/*
 * Collects PDF objects as byte arrays whose object number is their list index plus one, then
 * serialises them with a cross-reference table of byte offsets. The constructor reserves objects 1
 * and 2 and stores the two Helvetica fonts as objects 3 and 4. AddJpeg and AddImageMask append
 * image streams and record their resource names. AddPage appends a content stream and a page
 * object. Build fills the reserved catalog and page tree slots, appends an Info object, and writes
 * the header, objects, xref table and trailer. Images must be added before the AddPage that draws
 * them, because each page lists only the images known when it is added.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace LORVIDEX.Core.Garvilia.Report
{
    /// <summary>
    /// A minimal PDF writer: a cross-reference table with byte offsets, one page
    /// tree, and two base-14 fonts so nothing has to be embedded.
    /// </summary>
    internal sealed class PdfDocumentWriter
    {
        /// <summary>
        /// These numbers must match the "2 0 R", "3 0 R" and "4 0 R" text written in AddPage and
        /// Build, and the order in which the constructor fills the list.
        /// </summary>
        private const int CatalogObject = 1;
        private const int PagesObject = 2;
        private const int RegularFontObject = 3;
        private const int BoldFontObject = 4;

        // Slots 0 and 1 are reserved for the catalog and the page tree, which are
        // written in Build.
        private readonly List<byte[]> mObjects = new List<byte[]>();
        /// <summary>
        /// Pairs each resource name (Im1, Im2 and so on) with its object number, in the order the
        /// images were added.
        /// </summary>
        private readonly List<KeyValuePair<string, int>> mXObjects =
            new List<KeyValuePair<string, int>>();
        /// <summary>
        /// Holds page object numbers in page order. Build turns them into the /Kids array.
        /// </summary>
        private readonly List<int> mPages = new List<int>();

        internal PdfDocumentWriter()
        {
            // The null placeholders push the fonts to indexes 2 and 3, which are objects 3 and 4.
            // Build replaces the placeholders later.
            mObjects.Add(null);
            mObjects.Add(null);
            mObjects.Add(Ascii(
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"));
            mObjects.Add(Ascii(
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>"));
        }

        /// <summary>
        /// Embeds a JPEG exactly as it was encoded: /DCTDecode passes the original
        /// codestream through unchanged, so the decoded image keeps the source
        /// resolution instead of being recompressed.
        /// </summary>
        internal PdfImage AddJpeg(byte[] jpeg, out string problem)
        {
            // On failure this returns null with problem set by JpegInfo, and nothing is added to
            // the document.
            JpegInfo info = JpegInfo.Read(jpeg, out problem);
            if (info == null)
            {
                return null;
            }
            // Names come from the count of images so far, shared with masks. The first image of
            // either kind is Im1.
            string name = "Im" + (mXObjects.Count + 1).ToString(
                CultureInfo.InvariantCulture);
            // One component means greyscale and anything else is declared RGB. Length is the raw
            // JPEG size, because the bytes are stored unchanged.
            string dictionary = "<< /Type /XObject /Subtype /Image /Width " +
                Int(info.Width) + " /Height " + Int(info.Height) +
                " /ColorSpace " +
                (info.Components == 1 ? "/DeviceGray" : "/DeviceRGB") +
                " /BitsPerComponent 8 /Filter /DCTDecode /Length " +
                Int(jpeg.Length) + " >>";
            int objectNumber = AddStream(dictionary, jpeg);
            mXObjects.Add(new KeyValuePair<string, int>(name, objectNumber));
            return new PdfImage(name, info.Width, info.Height, false);
        }

        /// <summary>
        /// A one-bit mask drawn in the current fill colour, one bit per pixel,
        /// MSB first, with /Decode [1 0] so 1 bits paint. Run-length coded so a
        /// mostly-blank stroke map does not cost a page of zeros.
        /// </summary>
        internal PdfImage AddImageMask(bool[] paint, int width, int height)
        {
            // The array must hold exactly one value per pixel, row by row. For example, width 3
            // and height 2 needs 6 values.
            if (paint == null || width <= 0 || height <= 0 ||
                paint.Length != width * height)
            {
                throw new ArgumentException(
                    "The mask must have width x height values.", "paint");
            }
            // Each row is padded to whole bytes because PDF image rows start on byte boundaries.
            // Width 10 gives 2 bytes per row, with 6 unused bits left at zero.
            int rowBytes = (width + 7) / 8;
            byte[] bits = new byte[rowBytes * height];
            for (int row = 0; row < height; row++)
            {
                for (int col = 0; col < width; col++)
                {
                    if (paint[row * width + col])
                    {
                        // Column col goes to byte col / 8 of its row, counting bits from the most
                        // significant. Column 9 sets 0x40 in byte 1.
                        bits[row * rowBytes + (col >> 3)] |=
                            (byte)(0x80 >> (col & 7));
                    }
                }
            }
            // The dictionary's Length must be the encoded size, not the size of the raw bits.
            byte[] coded = RunLength.Encode(bits);
            string name = "Im" + (mXObjects.Count + 1).ToString(
                CultureInfo.InvariantCulture);
            string dictionary = "<< /Type /XObject /Subtype /Image /Width " +
                Int(width) + " /Height " + Int(height) + " /ImageMask true" +
                " /BitsPerComponent 1 /Decode [1 0]" +
                " /Filter /RunLengthDecode /Length " + Int(coded.Length) + " >>";
            int objectNumber = AddStream(dictionary, coded);
            mXObjects.Add(new KeyValuePair<string, int>(name, objectNumber));
            return new PdfImage(name, width, height, true);
        }

        internal void AddPage(double width, double height, PdfCanvas canvas)
        {
            // The content stream is added first so the page object can name its number. Text
            // operators pass through PdfStrings.Literal, which emits only ASCII, so the '?'
            // replacement in Ascii does not alter drawn text.
            byte[] content = Ascii(canvas.Operators);
            int contentObject = AddStream("<< /Length " + Int(content.Length) + " >>",
                content);
            StringBuilder resources = new StringBuilder(
                "<< /Font << /F1 3 0 R /F2 4 0 R >>");
            // Every image added so far is listed on this page, whether or not its canvas draws it.
            if (mXObjects.Count > 0)
            {
                resources.Append(" /XObject <<");
                foreach (KeyValuePair<string, int> xobject in mXObjects)
                {
                    resources.Append(" /").Append(xobject.Key).Append(' ')
                        .Append(Int(xobject.Value)).Append(" 0 R");
                }
                resources.Append(" >>");
            }
            resources.Append(" /ProcSet [/PDF /Text /ImageB /ImageC /ImageI] >>");
            // /Parent 2 0 R names the page tree that Build writes into the reserved slot.
            int pageObject = AddObject(
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " +
                PdfCanvas.Num(width) + " " + PdfCanvas.Num(height) +
                "] /Resources " + resources + " /Contents " + Int(contentObject) +
                " 0 R >>");
            mPages.Add(pageObject);
        }

        /// <summary>
        /// Assembles the finished file.
        /// </summary>
        internal byte[] Build(string title, DateTime created)
        {
            // Without this check the page tree would have an empty /Kids array.
            if (mPages.Count == 0)
            {
                throw new InvalidOperationException("A PDF needs at least one page.");
            }
            // The catalog fills slot 0, which is object 1, the /Root named in the trailer.
            mObjects[0] = Ascii("<< /Type /Catalog /Pages 2 0 R >>");
            StringBuilder kids = new StringBuilder();
            foreach (int page in mPages)
            {
                kids.Append(kids.Length == 0 ? string.Empty : " ")
                    .Append(Int(page)).Append(" 0 R");
            }
            // Built directly rather than through AddObject: the page tree must keep
            // number 2, which every page names as its parent.
            mObjects[PagesObject - 1] = Ascii("<< /Type /Pages /Kids [" + kids +
                "] /Count " + Int(mPages.Count) + " >>");
            // The timestamp uses created exactly as passed in, with no time zone offset appended.
            string stamp = "D:" + created.ToString("yyyyMMddHHmmss",
                CultureInfo.InvariantCulture);
            // The Info object is appended after all others, so its number is the final object
            // count. A null title is written as an empty string.
            int infoObject = AddObject("<< /Title " + PdfStrings.Literal(title ?? string.Empty) +
                " /Creator (DradeZa) /Producer (DradeZa CellChek report)" +
                " /CreationDate (" + stamp + ") /ModDate (" + stamp + ") >>");

            using (MemoryStream output = new MemoryStream())
            {
                Write(output, Ascii("%PDF-1.4\n"));
                // A comment of high bytes keeps the file detectable as binary.
                Write(output, new byte[] { 0x25, 0xE2, 0xE3, 0xCF, 0xD3, 0x0A });
                // offsets[i] is the byte position of object i + 1's header. Every byte written is
                // one stream byte, so Position is the byte count.
                long[] offsets = new long[mObjects.Count];
                for (int i = 0; i < mObjects.Count; i++)
                {
                    offsets[i] = output.Position;
                    Write(output, Ascii((i + 1).ToString(CultureInfo.InvariantCulture) +
                        " 0 obj\n"));
                    Write(output, mObjects[i]);
                    Write(output, Ascii("\nendobj\n"));
                }
                // The hash covers only the header and objects, not the xref table or trailer that
                // follow.
                byte[] body = output.ToArray();
                // The file id is taken from a hash of the body.
                string id;
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] digest = sha.ComputeHash(body);
                    StringBuilder hex = new StringBuilder();
                    // The first 16 digest bytes become 32 hex characters. Identical bodies get
                    // identical ids, and both /ID entries use the same value.
                    for (int i = 0; i < 16; i++)
                    {
                        hex.Append(digest[i].ToString(
                            "x2", CultureInfo.InvariantCulture));
                    }
                    id = hex.ToString();
                }
                long xrefOffset = output.Position;
                StringBuilder table = new StringBuilder();
                // The count includes object 0, the free-list head. Each entry is exactly 20 bytes:
                // a 10-digit offset, a 5-digit generation, a type letter, then a space and a
                // newline.
                table.Append("xref\n0 ").Append(Int(mObjects.Count + 1)).Append('\n');
                table.Append("0000000000 65535 f \n");
                foreach (long offset in offsets)
                {
                    table.Append(offset.ToString("0000000000",
                        CultureInfo.InvariantCulture)).Append(" 00000 n \n");
                }
                table.Append("trailer\n<< /Size ").Append(Int(mObjects.Count + 1))
                    .Append(" /Root 1 0 R /Info ").Append(Int(infoObject))
                    .Append(" 0 R /ID [<").Append(id).Append("> <")
                    .Append(id).Append(">] >>\n");
                // startxref gives the byte offset of the xref keyword, recorded before the table
                // was written.
                table.Append("startxref\n").Append(xrefOffset.ToString(
                    CultureInfo.InvariantCulture)).Append("\n%%EOF\n");
                Write(output, Ascii(table.ToString()));
                return output.ToArray();
            }
        }

        private int AddObject(string body)
        {
            mObjects.Add(Ascii(body));
            // The new count is the 1-based number of the object just added.
            return mObjects.Count;
        }

        private int AddStream(string dictionary, byte[] data)
        {
            // The dictionary's Length counts only data. The newlines around the data are framing
            // and are not counted.
            byte[] head = Ascii(dictionary + "\nstream\n");
            byte[] tail = Ascii("\nendstream");
            byte[] whole = new byte[head.Length + data.Length + tail.Length];
            Buffer.BlockCopy(head, 0, whole, 0, head.Length);
            Buffer.BlockCopy(data, 0, whole, head.Length, data.Length);
            Buffer.BlockCopy(tail, 0, whole, head.Length + data.Length, tail.Length);
            mObjects.Add(whole);
            return mObjects.Count;
        }

        private static void Write(Stream stream, byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
        }

        private static string Int(long value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>ASCII bytes; any other character becomes '?'.</summary>
        internal static byte[] Ascii(string text)
        {
            // Produces one byte per UTF-16 unit, so "é" becomes "?". JPEG and mask bytes are
            // copied raw by AddStream and never pass through here.
            byte[] bytes = new byte[text.Length];
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                bytes[i] = ch < 128 ? (byte)ch : (byte)'?';
            }
            return bytes;
        }
    }
}
