using System;

namespace LORVIDEX.Core.Zenlelio
{
    /// Everything <see cref="CirrusJp2.TryParse"/> learned from a capsule's JP2:
    /// the codestream window inside the file, and the SIZ, COD and ihdr facts.
    public sealed class CirrusJp2Info
    {
        /// Start of the raw codestream inside the input buffer.
        public int CodestreamOffset { get; internal set; }
        public int CodestreamLength { get; internal set; }
        /// Bytes between a verified EOC and the end of the jp2c box, 0..3.
        /// The codestream window excludes them.
        public int TrailingPadBytes { get; internal set; }
        /// False: no EOC within 3 bytes of the box end; the window then runs to
        /// the box end.
        public bool HasEndOfCodestream { get; internal set; }
        public int Width { get; internal set; }
        public int Height { get; internal set; }
        public int Components { get; internal set; }
        public int BitDepth { get; internal set; }
        public bool IsSigned { get; internal set; }
        /// All components share the first component's Ssiz.
        public bool ComponentsAgree { get; internal set; }
        /// From COD. null when the main header carries no COD or the segment is
        /// too short — unknown, not false.
        public bool? Reversible { get; internal set; }
        /// jp2h ihdr, when present.
        public bool HasIhdr { get; internal set; }
        public int IhdrWidth { get; internal set; }
        public int IhdrHeight { get; internal set; }
        public int IhdrComponents { get; internal set; }
        /// 0 when the ihdr itself declares mixed per-component depths.
        public int IhdrBitDepth { get; internal set; }
        /// components == 1, bit_depth == 8, unsigned, components agree.
        public bool IsGray8 { get { return Components == 1 && BitDepth == 8 && !IsSigned && ComponentsAgree; } }

        public byte[] CopyCodestream(byte[] jp2)
        {
            var result = new byte[CodestreamLength];
            Buffer.BlockCopy(jp2, CodestreamOffset, result, 0, CodestreamLength);
            return result;
        }
    }

    /// A minimal, read-only ISOBMFF walk over a capsule's `jp2` field. It finds
    /// the codestream window — through its `EOC`, with up to 3 trailing bytes
    /// after it stripped — and reads the main header's SIZ facts.
    ///
    /// A structure this walk cannot prove is a refusal with a reason, never a
    /// guess.
    public static class CirrusJp2
    {
        private const uint BoxJp2Signature = 0x6A502020; // 'jP  '
        private const uint BoxJp2Header = 0x6A703268;    // 'jp2h'
        private const uint BoxImageHeader = 0x69686472;  // 'ihdr'
        private const uint BoxCodestream = 0x6A703263;   // 'jp2c'

        /// At most this many bytes after EOC are accepted as trailing pad.
        public const int MaxTrailingPadBytes = 3;

        /// Succeeds only when a `jp2c` codestream with a readable SIZ is
        /// present. On failure returns false and says why; nothing here mutates
        /// its input.
        public static bool TryParse(byte[] jp2, out CirrusJp2Info info, out string error)
        {
            info = null;
            error = null;
            if (jp2 == null || jp2.Length < 12)
            {
                error = "JP2 shorter than its signature box";
                return false;
            }
            if (!CirrusFrameUnscrambler.StartsWithSignature(jp2, 0, jp2.Length, false))
            {
                error = "JP2 signature box missing";
                return false;
            }

            var result = new CirrusJp2Info();
            int codestreamStart = -1;
            int codestreamEnd = -1;
            long offset = 0;
            while (offset + 8 <= jp2.Length)
            {
                long length = ReadUInt32BE(jp2, (int)offset);
                uint type = ReadUInt32BE(jp2, (int)offset + 4);
                int headerSize = 8;
                if (length == 1)
                {
                    if (offset + 16 > jp2.Length)
                    {
                        error = "XL box header cut at " + offset;
                        return false;
                    }
                    var xl = ((ulong)ReadUInt32BE(jp2, (int)offset + 8) << 32)
                        | ReadUInt32BE(jp2, (int)offset + 12);
                    if (xl > (ulong)jp2.Length)
                    {
                        error = "box at " + offset + " longer than the file";
                        return false;
                    }
                    length = (long)xl;
                    headerSize = 16;
                }
                else if (length == 0)
                {
                    //--- To end of file (T.800 I.4); only legal for the last box,
                    //    so the next loop check ends the walk.
                    length = jp2.Length - offset;
                }
                if (length < headerSize || offset + length > jp2.Length)
                {
                    error = "box at " + offset + " has length " + length
                        + " (file " + jp2.Length + ")";
                    return false;
                }
                int contentStart = (int)offset + headerSize;
                int contentEnd = (int)(offset + length);
                if (type == BoxJp2Header)
                {
                    ReadImageHeader(jp2, contentStart, contentEnd, result);
                }
                else if (type == BoxCodestream && codestreamStart < 0)
                {
                    codestreamStart = contentStart;
                    codestreamEnd = contentEnd;
                }
                offset += length;
            }
            if (codestreamStart < 0)
            {
                error = "no jp2c box";
                return false;
            }

            //--- The window: through a verified EOC, else the box end, with up to
            //    MaxTrailingPadBytes trailing bytes stripped.
            int trailing = 0;
            int cutoff = codestreamEnd;
            bool eoc = false;
            for (int pad = 0; pad <= MaxTrailingPadBytes; pad++)
            {
                int end = codestreamEnd - pad;
                if (end - codestreamStart < 2)
                {
                    break;
                }
                if (jp2[end - 2] == 0xFF && jp2[end - 1] == 0xD9)
                {
                    cutoff = end;
                    trailing = pad;
                    eoc = true;
                    break;
                }
            }

            result.CodestreamOffset = codestreamStart;
            result.CodestreamLength = cutoff - codestreamStart;
            result.TrailingPadBytes = trailing;
            result.HasEndOfCodestream = eoc;

            string siz;
            if (!TryReadMainHeader(jp2, codestreamStart, codestreamEnd, result, out siz))
            {
                error = siz;
                return false;
            }
            info = result;
            return true;
        }

        /// The main header: SOC, SIZ (Annex A.5.1), COD if declared (A.6.1).
        /// Read-only; the bytes never change.
        public static bool TryReadMainHeader(byte[] buffer, int start, int end,
            CirrusJp2Info into, out string error)
        {
            error = null;
            if (buffer == null || start < 0 || end > buffer.Length || end - start < 4)
            {
                error = "codestream too short";
                return false;
            }
            if (buffer[start] != 0xFF || buffer[start + 1] != 0x4F)
            {
                error = "codestream does not start with SOC (FF 4F)";
                return false;
            }
            //--- SIZ is required by Table A-8 to follow SOC immediately.
            if (buffer[start + 2] != 0xFF || buffer[start + 3] != 0x51)
            {
                error = "SIZ (FF 51) does not follow SOC";
                return false;
            }

            int p = start + 2;
            bool sawSiz = false;
            while (p + 4 <= end)
            {
                if (buffer[p] != 0xFF)
                {
                    error = "marker expected at codestream offset " + (p - start);
                    return false;
                }
                int code = buffer[p + 1];
                if (code == 0x90 || code == 0x93 || code == 0xD9)
                {
                    break;
                }
                int length = (buffer[p + 2] << 8) | buffer[p + 3];
                if (length < 2 || p + 2 + length > end)
                {
                    error = "marker FF" + code.ToString("X2") + " segment runs past the codestream";
                    return false;
                }
                int content = p + 4;
                if (code == 0x51)
                {
                    //--- Lsiz(2) Rsiz(2) Xsiz(4) Ysiz(4) XOsiz(4) YOsiz(4) XTsiz(4)
                    //    YTsiz(4) XTOsiz(4) YTOsiz(4) Csiz(2) = 38 fixed bytes.
                    if (length < 41)
                    {
                        error = "SIZ segment too short";
                        return false;
                    }
                    long xsiz = ReadUInt32BE(buffer, content + 2);
                    long ysiz = ReadUInt32BE(buffer, content + 6);
                    long xosiz = ReadUInt32BE(buffer, content + 10);
                    long yosiz = ReadUInt32BE(buffer, content + 14);
                    int csiz = (buffer[content + 34] << 8) | buffer[content + 35];
                    if (csiz < 1 || length < 38 + 3 * csiz)
                    {
                        error = "SIZ component count " + csiz + " does not fit the segment";
                        return false;
                    }
                    into.Width = (int)(xsiz - xosiz);
                    into.Height = (int)(ysiz - yosiz);
                    into.Components = csiz;
                    int ssiz0 = buffer[content + 36];
                    into.BitDepth = (ssiz0 & 0x7F) + 1;
                    into.IsSigned = (ssiz0 & 0x80) != 0;
                    bool agree = true;
                    for (int c = 1; c < csiz; c++)
                    {
                        if (buffer[content + 36 + 3 * c] != ssiz0)
                        {
                            agree = false;
                        }
                    }
                    into.ComponentsAgree = agree;
                    sawSiz = true;
                }
                else if (code == 0x52 && length >= 12)
                {
                    //--- Table A-14: Scod(1) SGcod(4: prog, layers(2), MCT) then
                    //    SPcod = levels, xcb, ycb, code-block style, transform.
                    into.Reversible = buffer[content + 9] == 1;
                }
                p += 2 + length;
            }
            if (!sawSiz)
            {
                error = "no SIZ marker";
                return false;
            }
            return true;
        }

        /// Reads the ihdr box inside jp2h; a malformed child box ends the walk.
        private static void ReadImageHeader(byte[] jp2, int start, int end, CirrusJp2Info into)
        {
            int o = start;
            while (o + 8 <= end)
            {
                long length = ReadUInt32BE(jp2, o);
                uint type = ReadUInt32BE(jp2, o + 4);
                if (length < 8 || o + length > end)
                {
                    return;
                }
                if (type == BoxImageHeader && length >= 8 + 14)
                {
                    into.HasIhdr = true;
                    into.IhdrHeight = (int)ReadUInt32BE(jp2, o + 8);
                    into.IhdrWidth = (int)ReadUInt32BE(jp2, o + 12);
                    into.IhdrComponents = (jp2[o + 16] << 8) | jp2[o + 17];
                    int bpc = jp2[o + 18];
                    into.IhdrBitDepth = bpc == 0xFF ? 0 : (bpc & 0x7F) + 1;
                }
                o += (int)length;
            }
        }

        private static uint ReadUInt32BE(byte[] b, int offset)
        {
            return ((uint)b[offset] << 24) | ((uint)b[offset + 1] << 16)
                | ((uint)b[offset + 2] << 8) | b[offset + 3];
        }
    }
}
