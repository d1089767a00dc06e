// Stand-in for fo-dicom 5 (FellowOakDicom), which no registry here serves: data set encoding and decoding (PS3.5 §7, §A.4) for the uncompressed transfer syntaxes.
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using FellowOakDicom.IO.Buffer;

namespace FellowOakDicom.IO
{
    internal static class DicomDatasetCodec
    {
        private const uint Undefined = 0xFFFFFFFF;

        // Encodes a data set (no preamble, no meta header) in the given transfer syntax (implicit LE, explicit LE, explicit BE).
        internal static byte[] Encode(DicomDataset dataset, DicomTransferSyntax syntax)
        {
            var ms = new MemoryStream();
            Write(ms, dataset, syntax);
            return ms.ToArray();
        }

        internal static void Write(Stream output, DicomDataset dataset, DicomTransferSyntax syntax)
        {
            if (syntax.IsDeflate)
            {
                // Deflated explicit VR little endian: the whole encoding through raw deflate (PS3.5 §A.5).
                using (var z = new DeflateStream(output, CompressionLevel.Optimal, true))
                    new Encoder(z, true, false).WriteDataset(dataset, null);
                return;
            }
            new Encoder(output, syntax.IsExplicitVR, syntax.Endian == Endian.Big).WriteDataset(dataset, null);
        }

        internal static DicomDataset Decode(byte[] data, DicomTransferSyntax syntax) => Decode(data, 0, data.Length, syntax, null);

        internal static DicomDataset Decode(byte[] data, int offset, int count, DicomTransferSyntax syntax, Encoding fallback)
        {
            if (syntax.IsDeflate)
            {
                var inflated = new MemoryStream();
                using (var z = new DeflateStream(new MemoryStream(data, offset, count), CompressionMode.Decompress)) z.CopyTo(inflated);
                data = inflated.ToArray(); offset = 0; count = data.Length;
            }
            var decoder = new Decoder(data, offset, syntax.IsExplicitVR, syntax.Endian == Endian.Big);
            DicomDataset ds = decoder.ReadDataset(offset + count, fallback, false);
            ds.InternalTransferSyntax = syntax;
            return ds;
        }

        // Encodes element values in little endian order (as kept) or swaps them for big endian.
        internal static byte[] Swap(byte[] le, int unit)
        {
            if (unit <= 1) return le;
            var b = (byte[])le.Clone();
            for (int i = 0; i + unit <= b.Length; i += unit) Array.Reverse(b, i, unit);
            return b;
        }

        private static int SwapUnit(DicomVR vr) => vr == DicomVR.AT ? 2 : vr.UnitSize;

        internal sealed class Encoder
        {
            private readonly Stream s;
            private readonly bool explicitVR, big;

            internal Encoder(Stream s, bool explicitVR, bool big) { this.s = s; this.explicitVR = explicitVR; this.big = big; }

            private void U16(ushort v) { Span<byte> b = stackalloc byte[2]; if (big) BinaryPrimitives.WriteUInt16BigEndian(b, v); else BinaryPrimitives.WriteUInt16LittleEndian(b, v); s.Write(b); }
            private void U32(uint v) { Span<byte> b = stackalloc byte[4]; if (big) BinaryPrimitives.WriteUInt32BigEndian(b, v); else BinaryPrimitives.WriteUInt32LittleEndian(b, v); s.Write(b); }
            private void Tag(DicomTag t) { U16(t.Group); U16(t.Element); }

            private void Header(DicomTag tag, DicomVR vr, uint length)
            {
                Tag(tag);
                if (!explicitVR) { U32(length); return; }
                s.WriteByte((byte)vr.Code[0]); s.WriteByte((byte)vr.Code[1]);
                if (vr.LongLength) { U16(0); U32(length); }
                else if (length > 0xFFFF) throw new DicomDataException($"Value of {tag} ({length} bytes) is too long for VR {vr}");
                else U16((ushort)length);
            }

            internal void WriteDataset(DicomDataset ds, Encoding inherited)
            {
                Encoding enc = ds.TextEncoding(inherited);
                foreach (var group in ds.GroupBy(i => i.Tag.Group))
                {
                    DicomItem length = group.FirstOrDefault(i => i.Tag.Element == 0);
                    if (length == null) { foreach (DicomItem item in group) WriteItem(item, enc); continue; }
                    // Group length (gggg,0000) is the byte count of the rest of the group (PS3.5 §7.2).
                    var rest = new MemoryStream();
                    var inner = new Encoder(rest, explicitVR, big);
                    foreach (DicomItem item in group) if (item.Tag.Element != 0) inner.WriteItem(item, enc);
                    WriteItem(new DicomBinaryItem(length.Tag, DicomVR.UL, DicomValue.ToBytes(DicomVR.UL, new object[] { (uint)rest.Length })), enc);
                    rest.Position = 0; rest.CopyTo(s);
                }
            }

            internal void WriteItem(DicomItem item, Encoding enc)
            {
                switch (item)
                {
                    case DicomSequence sq:
                        Header(sq.Tag, DicomVR.SQ, Undefined);
                        foreach (DicomDataset d in sq.Items)
                        {
                            Tag(DicomTag.Item); U32(Undefined);
                            WriteDataset(d, enc);
                            Tag(DicomTag.ItemDelimitationItem); U32(0);
                        }
                        Tag(DicomTag.SequenceDelimitationItem); U32(0);
                        break;
                    case DicomFragmentSequence fs:
                        Header(fs.Tag, fs.ValueRepresentation, Undefined);
                        Tag(DicomTag.Item); U32((uint)(fs.OffsetTable.Count * 4));
                        foreach (uint o in fs.OffsetTable) U32(o);
                        foreach (IByteBuffer f in fs.Fragments)
                        {
                            byte[] d = f.Data;
                            Tag(DicomTag.Item); U32((uint)(d.Length + (d.Length & 1)));
                            s.Write(d); if ((d.Length & 1) == 1) s.WriteByte(0);
                        }
                        Tag(DicomTag.SequenceDelimitationItem); U32(0);
                        break;
                    case DicomStringElement se:
                        WriteValue(se.Tag, se.ValueRepresentation, enc.GetBytes(se.StringValue));
                        break;
                    case DicomBinaryElement be:
                        byte[] v = be.Data.Data;
                        WriteValue(be.Tag, be.ValueRepresentation, big ? Swap(v, SwapUnit(be.ValueRepresentation)) : v);
                        break;
                }
            }

            private void WriteValue(DicomTag tag, DicomVR vr, byte[] value)
            {
                bool pad = (value.Length & 1) == 1;
                Header(tag, vr, (uint)(value.Length + (pad ? 1 : 0)));
                s.Write(value);
                if (pad) s.WriteByte(vr.Padding);
            }
        }

        private sealed class Decoder
        {
            private readonly byte[] b;
            private int pos;
            private bool explicitVR;
            private readonly bool big;

            internal Decoder(byte[] data, int offset, bool explicitVR, bool big) { b = data; pos = offset; this.explicitVR = explicitVR; this.big = big; }

            private void Need(int n) { if (pos + n > b.Length) throw new DicomDataException($"Data set ends early at byte {pos}"); }
            private ushort U16() { Need(2); ushort v = big ? BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(pos)) : BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(pos)); pos += 2; return v; }
            private uint U32() { Need(4); uint v = big ? BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(pos)) : BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(pos)); pos += 4; return v; }
            private DicomTag Tag() { ushort g = U16(); return new DicomTag(g, U16()); }

            private byte[] Bytes(uint n)
            {
                Need(checked((int)n));
                byte[] v = new byte[n];
                System.Buffer.BlockCopy(b, pos, v, 0, (int)n);
                pos += (int)n;
                return v;
            }

            // Reads elements up to `end`, or up to an item delimiter when the item has undefined length.
            internal DicomDataset ReadDataset(int end, Encoding inherited, bool inItem)
            {
                var ds = new DicomDataset();
                Encoding enc = inherited ?? DicomEncoding.Default;
                while (pos < end)
                {
                    DicomTag tag = Tag();
                    if (tag == DicomTag.ItemDelimitationItem) { U32(); if (inItem) return ds; continue; }
                    if (tag.Group == 0xFFFE) throw new DicomDataException($"Unexpected delimiter {tag} at byte {pos - 4}");
                    DicomVR vr;
                    uint length;
                    if (explicitVR)
                    {
                        Need(2);
                        string code = Encoding.ASCII.GetString(b, pos, 2);
                        pos += 2;
                        vr = DicomVR.Lookup(code) ?? throw new DicomDataException($"Unknown VR '{code}' for {tag}");
                        if (vr.LongLength) { U16(); length = U32(); } else length = U16();
                    }
                    else
                    {
                        vr = DicomDictionary.VrOf(tag);
                        length = U32();
                    }
                    // A UN value whose VR the dictionary knows is read as that VR (little endian only, PS3.5 §6.2.2).
                    if (vr == DicomVR.UN && explicitVR && !big && length != Undefined && DicomDictionary.VrOf(tag) != DicomVR.UN) vr = DicomDictionary.VrOf(tag);
                    DicomItem item = ReadValue(tag, vr, length, enc);
                    ds.AddOrUpdate(item);
                    if (tag == DicomTag.SpecificCharacterSet) enc = ds.TextEncoding(inherited);
                }
                return ds;
            }

            private DicomItem ReadValue(DicomTag tag, DicomVR vr, uint length, Encoding enc)
            {
                if (length == Undefined)
                {
                    if (tag == DicomTag.PixelData || (vr != DicomVR.SQ && vr != DicomVR.UN && vr.LongLength)) return ReadFragments(tag, vr == DicomVR.UN ? DicomVR.OB : vr);
                    // UN with undefined length is a sequence encoded in implicit VR little endian (PS3.5 §6.2.2).
                    if (vr == DicomVR.UN && explicitVR)
                    {
                        explicitVR = false;
                        try { return ReadSequence(tag, length, enc); } finally { explicitVR = true; }
                    }
                    return ReadSequence(tag, length, enc);
                }
                if (vr == DicomVR.SQ) return ReadSequence(tag, length, enc);
                byte[] v = Bytes(length);
                if (vr.IsString)
                {
                    // Specific Character Set and UIDs are ASCII whatever the data set's character set.
                    string text = (vr == DicomVR.UI || vr == DicomVR.CS || vr == DicomVR.DA || vr == DicomVR.TM || vr == DicomVR.DS || vr == DicomVR.IS ? DicomEncoding.Default : enc).GetString(v);
                    return vr == DicomVR.PN ? new DicomPersonName(tag, text) : new DicomStringItem(tag, vr, text);
                }
                return new DicomBinaryItem(tag, vr, new MemoryByteBuffer(big ? Swap(v, SwapUnit(vr)) : v));
            }

            private DicomSequence ReadSequence(DicomTag tag, uint length, Encoding enc)
            {
                var sq = new DicomSequence(tag);
                int end = length == Undefined ? int.MaxValue : checked(pos + (int)length);
                while (pos < end)
                {
                    DicomTag t = Tag();
                    uint len = U32();
                    if (t == DicomTag.SequenceDelimitationItem) break;
                    if (t != DicomTag.Item) throw new DicomDataException($"Expected an item in sequence {tag}, found {t}");
                    int itemEnd = len == Undefined ? b.Length : checked(pos + (int)len);
                    sq.Items.Add(ReadDataset(itemEnd, enc, true));
                }
                return sq;
            }

            private DicomFragmentSequence ReadFragments(DicomTag tag, DicomVR vr)
            {
                var fs = new DicomFragmentSequence(tag, vr);
                bool first = true;
                while (true)
                {
                    DicomTag t = Tag();
                    uint len = U32();
                    if (t == DicomTag.SequenceDelimitationItem) break;
                    if (t != DicomTag.Item) throw new DicomDataException($"Expected a fragment in {tag}, found {t}");
                    byte[] v = Bytes(len);
                    if (first)
                    {
                        for (int i = 0; i + 4 <= v.Length; i += 4)
                            fs.OffsetTable.Add(BinaryPrimitives.ReadUInt32LittleEndian(v.AsSpan(i)));
                        first = false;
                    }
                    else fs.Fragments.Add(new MemoryByteBuffer(v));
                }
                return fs;
            }
        }
    }
}
