/*
 * A small in-memory DICOM model. Each element keeps its tag, VR, offset, length, and either raw
 * value bytes or nested sequence datasets. A dataset keeps its elements in the order they were
 * added, and every lookup is a linear search by tag. The getters turn missing or unloaded values
 * into an empty string or null instead of throwing. Binary numbers are read as little-endian
 * whatever the host byte order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LORVIDEX.Core.Zenlelio
{
    /// <summary>
    /// Minimal DICOM model for the Zenlelio Cirrus output: an element of a dataset, with its value,
    /// or its sequence items. An element whose value was not loaded is deferred.
    /// </summary>
    public sealed class CirrusDicomElement
    {
        internal CirrusDicomElement(uint tag, string vr, long valueOffset, long length,
                                    byte[] value, IReadOnlyList<CirrusDicomDataset> items)
        {
            Tag = tag;
            Vr = vr;
            ValueOffset = valueOffset;
            Length = length;
            Value = value;
            // A null items list becomes one shared empty array, so Items is never null and callers
            // can check Count directly.
            Items = items ?? NoItems;
        }

        public uint Tag { get; }
        public string Vr { get; }
        public long ValueOffset { get; }
        public long Length { get; }
        public byte[] Value { get; }
        public IReadOnlyList<CirrusDicomDataset> Items { get; }
        /// <summary>
        /// A negative Length marks undefined length, so no value size is known.
        /// </summary>
        public bool IsUndefinedLength { get { return Length < 0; } }
        public bool IsSequence { get { return Vr == "SQ"; } }
        /// <summary>
        /// A zero-length element with no bytes counts as empty, not deferred, and sequences are
        /// never deferred.
        /// </summary>
        public bool IsDeferred { get { return Value == null && !IsSequence && Length != 0; } }

        public override string ToString()
        {
            return CirrusTags.Format(Tag) + " " + Vr + " len=" + Length + " @" + ValueOffset;
        }

        private static readonly IReadOnlyList<CirrusDicomDataset> NoItems = new CirrusDicomDataset[0];
    }

    public sealed class CirrusDicomDataset
    {
        private readonly List<CirrusDicomElement> _elements = new List<CirrusDicomElement>();

        public IReadOnlyList<CirrusDicomElement> Elements { get { return _elements; } }

        internal void Add(CirrusDicomElement element) { _elements.Add(element); }

        /// <summary>
        /// Returns the first element with the tag, so when a tag was added twice the earlier
        /// element wins.
        /// </summary>
        public CirrusDicomElement Find(uint tag)
        {
            for (int i = 0; i < _elements.Count; i++)
            {
                if (_elements[i].Tag == tag)
                {
                    return _elements[i];
                }
            }
            return null;
        }

        public bool Contains(uint tag) { return Find(tag) != null; }

        public string GetString(uint tag)
        {
            CirrusDicomElement e = Find(tag);
            // Missing and deferred elements both give an empty string, so callers cannot tell them
            // apart here.
            return e == null || e.Value == null ? string.Empty : CirrusText.Clean(e.Value);
        }

        public string GetFirstValue(uint tag) { return CirrusText.FirstValue(GetString(tag)); }

        /// <summary>
        /// Index picks the nth fixed-width slot in binary VRs. For US, index 2 reads bytes 4 and 5
        /// and needs a value at least 6 bytes long, otherwise it returns null.
        /// </summary>
        public double? GetNumber(uint tag, int index = 0)
        {
            CirrusDicomElement e = Find(tag);
            if (e == null || e.Value == null || index < 0)
            {
                return null;
            }
            byte[] b = e.Value;
            switch (e.Vr)
            {
                case "US":
                    return index * 2 + 2 <= b.Length ? ReadUInt16(b, index * 2) : null;
                case "SS":
                    return index * 2 + 2 <= b.Length ? unchecked((short)ReadUInt16(b, index * 2)) : null;
                case "UL":
                    return index * 4 + 4 <= b.Length ? ReadUInt32(b, index * 4) : null;
                case "SL":
                    return index * 4 + 4 <= b.Length ? unchecked((int)ReadUInt32(b, index * 4)) : null;
                case "FL":
                    if (index * 4 + 4 > b.Length)
                    {
                        return null;
                    }
                    float f = BitConverter.ToSingle(LittleEndianSlice(b, index * 4, 4), 0);
                    // NaN and infinities come back as null, just like an absent value.
                    return float.IsNaN(f) || float.IsInfinity(f) ? null : f;
                case "FD":
                    if (index * 8 + 8 > b.Length)
                    {
                        return null;
                    }
                    double d = BitConverter.ToDouble(LittleEndianSlice(b, index * 8, 8), 0);
                    return double.IsNaN(d) || double.IsInfinity(d) ? null : d;
                default:
                    // Text VRs are split into values. If that split gives a single value that
                    // contains a comma, it is split on commas too. For "1.5,2", index 1 gives "2",
                    // which is then parsed.
                    string[] values = CirrusText.Values(CirrusText.Clean(b));
                    if (values.Length == 1 && values[0].IndexOf(',') >= 0)
                    {
                        values = values[0].Split(',');
                    }
                    double numeric;
                    return index < values.Length && CirrusText.TryParseNumber(values[index], out numeric)
                        ? numeric
                        : null;
            }
        }

        public int? GetInt(uint tag)
        {
            double? value = GetNumber(tag);
            // Reads only the first value. It rejects out-of-range or fractional results, so 3.5
            // gives null and 3.0 gives 3.
            return !value.HasValue || value < int.MinValue || value > int.MaxValue || Math.Floor(value.Value) != value.Value
                ? null
                : (int)value.Value;
        }

        public CirrusDicomDataset FirstItem(uint sequenceTag)
        {
            CirrusDicomElement e = Find(sequenceTag);
            // Null when the tag is missing or the element has no items, including non-sequence
            // elements, whose Items is empty.
            return e != null && e.Items.Count > 0 ? e.Items[0] : null;
        }

        /// <summary>
        /// The low byte comes first, so bytes 0x34, 0x12 give 0x1234. Callers must check bounds
        /// first, since nothing is checked here.
        /// </summary>
        internal static ushort ReadUInt16(byte[] b, int offset) { return (ushort)(b[offset] | (b[offset + 1] << 8)); }

        internal static uint ReadUInt32(byte[] b, int offset)
        {
            return (uint)(b[offset] | (b[offset + 1] << 8) | (b[offset + 2] << 16) | (b[offset + 3] << 24));
        }

        // Copies the bytes and reverses only the copy on a big-endian host, so the element's own
        // value is left untouched.
        private static byte[] LittleEndianSlice(byte[] source, int offset, int count)
        {
            byte[] copy = new byte[count];
            Buffer.BlockCopy(source, offset, copy, 0, count);
            // BitConverter decodes in host order, so the reversal makes the little-endian bytes
            // come out right on a big-endian host.
            if (!BitConverter.IsLittleEndian)
            {
                Array.Reverse(copy);
            }
            return copy;
        }
    }
}
