using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>
    /// Reads the identifying header of a Heidelberg ImagePool scan file (a DICOM Part-10 file)
    /// and locates or strips the private group (0x0051) that carries the private blob.
    ///
    /// <para>The header walk stops at the private blob element, at the pixel data, at an
    /// encapsulated document or at the first even group from 0x2000 on, so a scan file is
    /// never crossed as a whole to read its header.</para>
    /// </summary>
    public static class HeyexImagePoolDicom
    {
        /// <summary>
        /// The size of the first read a header attempt starts with: 16 KB. When the header
        /// does not fit, the walker asks for more bytes.
        /// </summary>
        public const int FirstReadBytes = 16 * 1024;

        /// <summary>
        /// The private group that carries the private blob - the group
        /// <see cref="StripPrivateGroup"/> is used to remove.
        /// </summary>
        public const ushort AshvinsPrivateGroup = 0x0051;

        // The Part 10 preamble length; "DICM" follows it.
        private const int PreambleLength = 128;

        // Copies each byte into one char (ISO 8859-1).
        private static string Latin1String(byte[] b, int offset, int count)
        {
            var ch = new char[count];
            for (int i = 0; i < count; i++) { ch[i] = (char)b[offset + i]; }
            return new string(ch);
        }

        /// <summary>
        /// Reads the header out of <paramref name="bytes"/>[0..<paramref name="count"/>) - a
        /// prefix of the file. Pass <paramref name="isWholeFile"/> when the buffer holds the
        /// whole file.
        /// <para>When <paramref name="isWholeFile"/> is false, a buffer too small to be decided
        /// sets <paramref name="needMoreBytes"/>: feed it more bytes. Returns null when the
        /// bytes are not a Part-10 file or the dataset is big-endian.</para>
        /// </summary>
        public static HeyexImagePoolDicomHeader TryReadHeader(
            byte[] bytes, int count, bool isWholeFile, out bool needMoreBytes)
        {
            needMoreBytes = false;
            if (bytes == null) { throw new ArgumentNullException("bytes"); }
            if (count < 0 || count > bytes.Length) { throw new ArgumentOutOfRangeException("count"); }

            // The preamble, "DICM" and one element header.
            if (count < PreambleLength + 4 + 8)
            {
                needMoreBytes = !isWholeFile;
                return null;
            }
            if (bytes[PreambleLength] != (byte)'D' || bytes[129] != (byte)'I'
                || bytes[130] != (byte)'C' || bytes[131] != (byte)'M')
            { return null; }   // Not a Part 10 file.

            var h = new HeyexImagePoolDicomHeader { PrivateBlobOffset = -1 };

            // The file meta group is always explicit VR.
            var walker = new ElementWalker(bytes, count, PreambleLength + 4, explicitVr: true);
            bool metaExplicit = true;
            bool metaEnded = false;

            ElementSpan e;
            // Set when the walk ran out of bytes cleanly at the end of the buffer.
            bool runEnded = false;

            while (true)
            {
                // Pixel data and the groups after the header end it before they are crossed.
                if (metaEnded && walker.PeekHeader(out ElementSpan head) == WalkStatus.Ok
                    && EndsTheHead(head))
                {
                    h.ParsedBytes = (int)head.Offset;
                    h.Complete = true;
                    return h;
                }

                WalkStatus st = walker.Next(out e);
                if (st == WalkStatus.End) { runEnded = true; break; }
                if (st == WalkStatus.Truncated)
                {
                    if (isWholeFile) { break; }
                    needMoreBytes = true;
                    break;
                }

                if (!metaEnded && e.Group != 0x0002)
                {
                    // The dataset follows in the transfer syntax the meta group declared.
                    metaEnded = true;
                    string tsUid = h.TransferSyntaxUid ?? "1.2.840.10008.1.2.1";
                    // Explicit VR big endian is not read.
                    if (tsUid == "1.2.840.10008.1.2.2") { return null; }
                    metaExplicit = tsUid != "1.2.840.10008.1.2";
                    walker = new ElementWalker(bytes, count, e.Offset, metaExplicit);
                    continue;
                }

                // (0051,1013) holds the private blob; the header ends there.
                if (e.Group == AshvinsPrivateGroup && e.Element == 0x1013)
                {
                    h.PrivateBlobOffset = e.ValueOffset;
                    h.PrivateBlobLength = e.ValueLength;
                    h.ParsedBytes = (int)e.Offset;
                    h.Complete = true;
                    return h;
                }

                if (e.ValueTruncated)
                {
                    if (isWholeFile) { break; }   // A real element cut by EOF.
                    needMoreBytes = true;           // Cut by the read size: the value is not here
                    break;                          // yet.
                }

                if (e.ValueLength != HeyexImagePoolDicom.ElementWalker.UndefinedLength
                    && !e.IsSequence)
                {
                    Capture(h, e, bytes, metaExplicit);
                }
            }

            h.ParsedBytes = walker.Position;
            h.Complete = runEnded && !needMoreBytes
                && !string.IsNullOrEmpty(h.SopClassUid);

            return h;
        }

        // Pixel data, an encapsulated document and the even groups from 0x2000 on end the header.
        private static bool EndsTheHead(ElementSpan e)
        {
            if (e.Group == 0x7FE0 /* Pixel data */ && e.Element == 0x0010) { return true; }
            if (e.Group == 0x0042 && e.Element == 0x0011 /* Encapsulated Document */) { return true; }
            return e.Group >= 0x2000 && e.Group != 0x7FE0 && (e.Group & 1) == 0;
        }

        // Copies the header elements this type keeps into the header.
        private static void Capture(HeyexImagePoolDicomHeader h, ElementSpan e,
            byte[] b, bool explicitVr)
        {
            switch (((uint)e.Group << 16) | e.Element)
            {
                case 0x00080005: h.SpecificCharacterSet = Latin1String(b, (int)e.ValueOffset, (int)e.ValueLength).Trim(' ', '\0'); break;
                case 0x00020002: h.MediaStorageSopClassUid = Text(b, e); break;
                case 0x00020010: h.TransferSyntaxUid = Text(b, e); break;
                case 0x00080016: h.SopClassUid = Text(b, e); break;
                case 0x00080018: h.SopInstanceUid = Text(b, e); break;
                case 0x00080020: h.StudyDate = Text(b, e); break;
                case 0x00080021: h.SeriesDate = Text(b, e); break;
                case 0x00080023: h.ContentDate = Text(b, e); break;
                case 0x00080030: h.StudyTime = Text(b, e); break;
                case 0x00080031: h.SeriesTime = Text(b, e); break;
                case 0x00080033: h.ContentTime = Text(b, e); break;
                case 0x0008002A: h.AcquisitionDateTime = Text(b, e); break;
                case 0x00080060: h.Modality = Text(b, e); break;
                case 0x00080070: h.Manufacturer = Text(b, e); break;
                case 0x00081030: h.StudyDescription = Text(h, b, e); break;
                case 0x0008103E: h.SeriesDescription = Text(h, b, e); break;
                case 0x00081090: h.ManufacturerModelName = Text(h, b, e); break;
                case 0x00100010: h.PatientName = Text(h, b, e); SplitPersonName(h.PatientName, h); break;
                case 0x00100020: h.PatientId = Text(h, b, e); break;
                case 0x00100030: h.BirthDate = IsoDate(Text(b, e)); break;
                case 0x00100040: h.Sex = Text(b, e); break;
                case 0x0020000D: h.StudyInstanceUid = Text(b, e); break;
                case 0x0020000E: h.SeriesInstanceUid = Text(b, e); break;
                case 0x00200011: h.SeriesNumber = IntText(b, e); break;
                case 0x00200013: h.InstanceNumber = IntText(b, e); break;
                case 0x00200052: h.FrameOfReferenceUid = Text(b, e); break;
                // (0020,0060) only while no laterality is set; (0020,0062) always.
                case 0x00200060: if (string.IsNullOrEmpty(h.Laterality)) { h.Laterality = NormalizeLaterality(Text(b, e)); } break;
                case 0x00200062: h.Laterality = NormalizeLaterality(Text(b, e)); break;
                case 0x00280008: h.NumberOfFrames = IntText(b, e); break;
                case 0x00280010: h.Rows = UShort(b, e, explicitVr); break;
                case 0x00280011: h.Columns = UShort(b, e, explicitVr); break;
                case 0x00280100: h.BitsAllocated = UShort(b, e, explicitVr); break;
                case 0x00420012: h.MimeType = Text(b, e); break;   // encapsulated documents
            }
        }

        private static string Text(byte[] b, ElementSpan e)
        {
            int n = (int)e.ValueLength;
            return n <= 0 ? string.Empty : Latin1String(b, (int)e.ValueOffset, n).Trim(' ', '\0');
        }

        // Text decodes as the header declared it: (0008,0005) naming ISO_IR 192 -> utf-8,
        // everything else latin-1.
        private static string Text(HeyexImagePoolDicomHeader h, byte[] b, ElementSpan e)
        {
            int n = (int)e.ValueLength;
            if (n <= 0) { return string.Empty; }
            if (h.SpecificCharacterSet != null && h.SpecificCharacterSet.IndexOf("192", StringComparison.Ordinal) >= 0)
            {
                try { return Encoding.UTF8.GetString(b, (int)e.ValueOffset, n).Trim(' ', '\0'); }
                catch (ArgumentException) { /* not utf-8: keep the raw tag */ }
            }
            return Latin1String(b, (int)e.ValueOffset, n).Trim(' ', '\0');
        }

        private static int IntText(byte[] b, ElementSpan e)
        {
            string s = Text(b, e);
            int cut = s.IndexOf('\\');
            if (cut >= 0) { s = s.Substring(0, cut); }
            int v;
            return int.TryParse(s.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out v)
                ? v : 0;
        }

        private static int UShort(byte[] b, ElementSpan e, bool explicitVr)
        {
            return e.ValueLength >= 2 ? (b[e.ValueOffset] | (b[e.ValueOffset + 1] << 8)) : 0;
        }

        private static string NormalizeLaterality(string value)
        {
            if (string.IsNullOrEmpty(value)) { return null; }
            string v = value.Trim().ToUpperInvariant();
            return v == "R" || v == "L" || v == "B" ? v : null;
        }

        private static string IsoDate(string da)
        {
            if (string.IsNullOrEmpty(da) || da.Length < 8) { return string.Empty; }
            string s = da.Trim();
            int y, m, d;
            if (!int.TryParse(s.Substring(0, 4), NumberStyles.None, CultureInfo.InvariantCulture, out y)) return string.Empty;
            if (!int.TryParse(s.Substring(4, 2), NumberStyles.None, CultureInfo.InvariantCulture, out m)) return string.Empty;
            if (!int.TryParse(s.Substring(6, 2), NumberStyles.None, CultureInfo.InvariantCulture, out d)) return string.Empty;
            if (m < 1 || m > 12 || d < 1 || d > 31) { return string.Empty; }
            return y.ToString("D4", CultureInfo.InvariantCulture) + "-"
                + m.ToString("D2", CultureInfo.InvariantCulture) + "-"
                + d.ToString("D2", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Splits a DICOM person name ("^"-separated components) into the header's surname
        /// and given-name strings. Components are trimmed.
        /// </summary>
        public static void SplitPersonName(string pn, HeyexImagePoolDicomHeader into)
        {
            into.Surname = string.Empty;
            into.GivenName = string.Empty;
            if (string.IsNullOrEmpty(pn)) { return; }

            // Component groups are separated by '='; components within a group by '^'.
            // Components: family^given^middle^prefix^suffix - the middle name joins the given name.
            string[] parts = pn.Split('=')[0].Split('^');
            into.Surname = parts[0].Trim();
            if (parts.Length > 1)
            {
                string given = parts[1].Trim();
                if (parts.Length > 2 && parts[2].Trim().Length > 0)
                {
                    given = (given + " " + parts[2].Trim()).Trim();
                }
                into.GivenName = given;
            }
        }

        /// <summary>
        /// Removes every top-level element of <paramref name="group"/> ahead of the pixel data
        /// from a complete Part-10 file and returns the result; everything else is copied
        /// verbatim.
        /// <para>A file with no elements in the group comes back as the same array.</para>
        /// </summary>
        public static byte[] StripPrivateGroup(byte[] file, ushort group)
        {
            if (file == null) { throw new ArgumentNullException("file"); }
            if (file.Length < PreambleLength + 4
                || file[PreambleLength] != (byte)'D' || file[129] != (byte)'I'
                || file[130] != (byte)'C' || file[131] != (byte)'M')
            {
                throw new InvalidDataException(
                    "Not a DICOM Part-10 file.");
            }

            var drop = new List<KeyValuePair<long, long>>();
            string tsUid = null;
            var walker = new ElementWalker(file, file.Length, PreambleLength + 4, true);
            bool metaDone = false;

            // A whole file is walked: running out inside an element is an error.
            while (true)
            {
                WalkStatus s = walker.Next(out ElementSpan e);
                if (s != WalkStatus.Ok || e.ValueTruncated)
                {
                    if (s != WalkStatus.Truncated && !e.ValueTruncated) { break; }
                    throw new InvalidDataException(
                        "DICOM file ends inside an element at " + e.Offset + ".");
                }

                if (!metaDone && e.Group != 0x0002)
                {
                    metaDone = true;
                    if (tsUid == "1.2.840.10008.1.2.2")
                    { throw new InvalidDataException("Big-endian DICOM is not supported."); }
                    walker = new ElementWalker(file, file.Length, e.Offset,
                        tsUid != "1.2.840.10008.1.2");
                    continue;
                }

                if (!metaDone && e.Group == 0x0002 && e.Element == 0x0010
                    && e.ValueLength != HeyexImagePoolDicom.ElementWalker.UndefinedLength)
                { tsUid = Latin1String(file, (int)e.ValueOffset, (int)e.ValueLength).Trim(' ', '\0'); }

                if (e.Group == group) { drop.Add(new KeyValuePair<long, long>(e.Offset, e.End)); }
                else if (e.Group == 0x7FE0 && e.Element == 0x0010) { break; }
            }

            if (drop.Count == 0) { return file; }

            long dropped = 0;
            foreach (KeyValuePair<long, long> d in drop) { dropped += d.Value - d.Key; }
            var result = new byte[file.Length - dropped];
            long src = 0;
            int dst = 0;
            foreach (KeyValuePair<long, long> d in drop)
            {
                int keep = (int)(d.Key - src);
                Buffer.BlockCopy(file, (int)src, result, dst, keep);
                dst += keep;
                src = d.Value;
            }
            Buffer.BlockCopy(
                file, (int)src, result, dst, file.Length - (int)src);

            return result;
        }

        /// <summary>
        /// Reads the header of a whole file and hands back the value bytes of the private blob
        /// element. Returns null when the file has none or its value does not fit in the file.
        /// </summary>
        public static byte[] TryExtractPrivateBlob(byte[] file)
        {
            HeyexImagePoolDicomHeader h = TryReadHeader(file, file.Length, true, out _);
            if (h == null || h.PrivateBlobOffset < 0 || h.PrivateBlobLength <= 0)
            { return null; }
            if (h.PrivateBlobOffset + h.PrivateBlobLength > file.Length) { return null; }

            var blob = new byte[h.PrivateBlobLength];
            Buffer.BlockCopy(file, (int)h.PrivateBlobOffset, blob, 0, blob.Length);
            return blob;
        }

        #region Transfer-syntax-aware element walking

        /// <summary>
        /// One top-level element located or stepped over. An undefined-length value is
        /// stepped over by its item structure and delimiters.
        /// </summary>
        internal struct ElementSpan
        {
            public long Offset;          // The span opens at the element header.
            public ushort Group;
            public ushort ElementNumber;
            public string Vr;            // Two chars in explicit VR; null in implicit.
            public long ValueOffset;     // Where the value starts.
            public uint ValueLength;     // 0xFFFFFFFF for an undefined-length value.
            public long End;             // ValueOffset + length, or the delimiter's end.
            public bool IsSequence;
            public bool ValueTruncated;  // Value cut off by the buffer.

            public ushort Element { get { return ElementNumber; } }
        }

        /// <summary>
        /// Walks one dataset and hands out its top-level elements one at a time.
        /// Sequences are stepped over whole.
        /// </summary>
        internal sealed class ElementWalker
        {
            public const uint UndefinedLength = 0xFFFFFFFF;

            private readonly byte[] mBytes;
            private readonly int mCount;
            private readonly bool mExplicit;
            private long mPos;

            public ElementWalker(byte[] bytes, int count, long start, bool explicitVr)
            {
                mBytes = bytes; mCount = count; mPos = start; mExplicit = explicitVr;
            }

            public int Position { get { return (int)Math.Min(mPos, mCount); } }

            public WalkStatus Next(out ElementSpan e)
            {
                WalkStatus st = PeekHeader(out e);
                if (st != WalkStatus.Ok) { return st; }
                // Group 0002 is explicit VR whatever the dataset's transfer syntax.
                bool exp = mExplicit || e.Group == 0x0002;
                uint len = e.ValueLength;
                if (len == UndefinedLength)   // undefined: sequence, or undefined-length item
                {
                    long end;
                    st = SkipUndefined(e.ValueOffset, e.IsSequence || !exp || e.Vr == "SQ", out end);
                    if (st != WalkStatus.Ok) { return st; }
                    e.End = end;
                }
                else
                {
                    e.End = e.ValueOffset + len;
                    if (e.End > mCount)       // Value cut off by the end of the buffer.
                    {
                        e.ValueTruncated = true;
                        mPos = e.End;
                        return e.ValueOffset <= mCount ? WalkStatus.Ok : WalkStatus.Truncated;
                    }
                }
                mPos = e.End;
                return WalkStatus.Ok;
            }

            /// <summary>Reads the element header at the position without moving past it.</summary>
            public WalkStatus PeekHeader(out ElementSpan e)
            {
                e = new ElementSpan();
                if (mPos >= mCount) { return WalkStatus.End; }
                if (mPos + 8 > mCount) { e.Offset = mPos; return WalkStatus.Truncated; }

                e.Offset = mPos;
                e.Group = (ushort)(mBytes[mPos] | (mBytes[mPos + 1] << 8));
                e.ElementNumber = (ushort)(mBytes[mPos + 2] | (mBytes[mPos + 3] << 8));
                uint len;
                int hdr;
                if (mExplicit || e.Group == 0x0002)
                {
                    string vr = HeyexImagePoolDicom.Latin1String(mBytes, (int)mPos + 4, 2);
                    e.Vr = vr;
                    if (IsLongVr(vr))
                    {
                        if (mPos + 12 > mCount) { return WalkStatus.Truncated; }
                        len = ReadU32(mPos + 8); hdr = 12;
                    }
                    else { len = (uint)(mBytes[mPos + 6] | (mBytes[mPos + 7] << 8)); hdr = 8; }
                    e.IsSequence = vr == "SQ";
                }
                else
                {
                    len = ReadU32(mPos + 4); hdr = 8;
                    e.Vr = null;
                    e.IsSequence = len == UndefinedLength;
                }
                e.ValueOffset = mPos + hdr;
                e.ValueLength = len;
                return WalkStatus.Ok;
            }

            /// <summary>
            /// Steps over an undefined-length value: item by item up to the sequence
            /// delimitation item. Anything else is reported as truncated.
            /// </summary>
            private WalkStatus SkipUndefined(long pos, bool isSequence, out long end)
            {
                end = pos;
                while (true)
                {
                    if (pos + 8 > mCount) { return WalkStatus.Truncated; }
                    ushort g = (ushort)(mBytes[pos] | (mBytes[pos + 1] << 8));
                    ushort el = (ushort)(mBytes[pos + 2] | (mBytes[pos + 3] << 8));
                    uint len = ReadU32(pos + 4);
                    if (g != 0xFFFE)
                    {
                        // Not an item tag.
                        return WalkStatus.Truncated;
                    }
                    if (el == 0xE0DD) { end = pos + 8; return WalkStatus.Ok; }   // Sequence delimitation item.
                    if (el != 0xE000) { return WalkStatus.Truncated; }         // Not an item.
                    pos += 8;
                    if (len == UndefinedLength)
                    {
                        var inner = new ElementWalker(mBytes, mCount, pos, mExplicit);
                        while (true)
                        {
                            if (inner.mPos + 8 > mCount) { return WalkStatus.Truncated; }
                            ushort g2 = (ushort)(mBytes[inner.mPos] | (mBytes[inner.mPos + 1] << 8));
                            ushort e2 = (ushort)(mBytes[inner.mPos + 2] | (mBytes[inner.mPos + 3] << 8));
                            if (g2 == 0xFFFE && e2 == 0xE00D)
                            {
                                pos = inner.mPos + 8;   // Item delimitation item.
                                break;
                            }
                            // A nested violation ends the item walk - which is where
                            // it ends the skip too.
                            if (inner.Next(out ElementSpan ignored) != WalkStatus.Ok)
                            { return WalkStatus.Truncated; }
                        }
                        continue;
                    }
                    pos += len;
                    if (pos > mCount) { return WalkStatus.Truncated; }
                }
            }

            private uint ReadU32(long pos)
            {
                return (uint)(mBytes[pos] | (mBytes[pos + 1] << 8)
                    | (mBytes[pos + 2] << 16) | (mBytes[pos + 3] << 24));
            }

            private static bool IsLongVr(string vr)
            {
                switch (vr)
                {
                    case "OB": case "OW": case "OF": case "OD": case "OL": case "OV":
                    case "SV": case "UV": case "SQ": case "UT": case "UN": case "UC": case "UR":
                        return true;
                    default:
                        return false;
                }
            }
        }

        internal enum WalkStatus { Ok = 0, End = 1, Truncated = 2 }

        #endregion
    }
}
