// Stand-in for fo-dicom 5 (FellowOakDicom), which no registry here serves: data elements, sequences and value conversion (PS3.5 §6-7).
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FellowOakDicom.IO.Buffer;

namespace FellowOakDicom
{
    public abstract class DicomItem : IComparable<DicomItem>
    {
        protected DicomItem(DicomTag tag) { Tag = tag; }

        public DicomTag Tag { get; }
        public abstract DicomVR ValueRepresentation { get; }
        public int CompareTo(DicomItem other) => Tag.CompareTo(other.Tag);
        public override string ToString() => $"{Tag} {ValueRepresentation}";
    }

    public abstract class DicomElement : DicomItem
    {
        protected DicomElement(DicomTag tag) : base(tag) { }

        public abstract int Count { get; }
        public abstract IByteBuffer Buffer { get; }

        // Value number `item` converted to T (item -1: the whole value for strings and arrays, else the first value).
        public abstract T Get<T>(int item = -1);
    }

    public abstract class DicomStringElement : DicomElement
    {
        private readonly DicomVR vr;

        internal DicomStringElement(DicomTag tag, DicomVR vr, string value) : base(tag) { this.vr = vr; StringValue = value ?? string.Empty; }

        internal string StringValue { get; }
        public override DicomVR ValueRepresentation => vr;
        public override IByteBuffer Buffer => new MemoryByteBuffer(DicomEncoding.Default.GetBytes(StringValue));

        internal string[] Values
        {
            get
            {
                string v = vr.IsMultiValued ? StringValue : StringValue.TrimEnd(' ', '\0');
                if (v.Length == 0) return new string[0];
                string[] parts = vr.IsMultiValued ? v.Split('\\') : new[] { v };
                for (int i = 0; i < parts.Length; i++)
                    parts[i] = vr == DicomVR.LT || vr == DicomVR.ST || vr == DicomVR.UT ? parts[i].TrimEnd(' ', '\0') : parts[i].Trim(' ', '\0');
                return parts;
            }
        }

        public override int Count => Values.Length;

        public override T Get<T>(int item = -1)
        {
            if (typeof(T) == typeof(string) && item == -1) return (T)(object)StringValue.TrimEnd(' ', '\0');
            string[] values = Values;
            if (typeof(T).IsArray)
            {
                Type et = typeof(T).GetElementType();
                Array a = Array.CreateInstance(et, values.Length);
                for (int i = 0; i < values.Length; i++) a.SetValue(DicomValue.FromString(values[i], et, vr), i);
                return (T)(object)a;
            }
            if (item < 0) item = 0;
            if (item >= values.Length) throw new DicomDataException($"{Tag} has no value {item}");
            return (T)DicomValue.FromString(values[item], typeof(T), vr);
        }
    }

    internal sealed class DicomStringItem : DicomStringElement
    {
        internal DicomStringItem(DicomTag tag, DicomVR vr, string value) : base(tag, vr, value) { }
    }

    public class DicomLongString : DicomStringElement
    {
        public DicomLongString(DicomTag tag, params string[] values) : base(tag, DicomVR.LO, string.Join("\\", values)) { }
    }

    public class DicomUnlimitedText : DicomStringElement
    {
        public DicomUnlimitedText(DicomTag tag, string value) : base(tag, DicomVR.UT, value) { }
    }

    public class DicomPersonName : DicomStringElement
    {
        public DicomPersonName(DicomTag tag, params string[] values) : base(tag, DicomVR.PN, string.Join("\\", values)) { }

        // Components of the first name's alphabetic group (PS3.5 §6.2.1): family^given^middle^prefix^suffix.
        private string Component(int i)
        {
            string[] v = Values;
            string[] parts = v.Length == 0 ? new string[0] : v[0].Split('=')[0].Split('^');
            return i < parts.Length ? parts[i] : string.Empty;
        }

        public string Last => Component(0);
        public string First => Component(1);
    }

    // Binary values, kept as their little endian bytes.
    public abstract class DicomBinaryElement : DicomElement
    {
        private readonly DicomVR vr;

        internal DicomBinaryElement(DicomTag tag, DicomVR vr, IByteBuffer data) : base(tag) { this.vr = vr; Data = data ?? new MemoryByteBuffer(new byte[0]); }

        internal IByteBuffer Data { get; }
        public override DicomVR ValueRepresentation => vr;
        public override IByteBuffer Buffer => Data;
        public override int Count => vr == DicomVR.AT ? Data.Data.Length / 4 : Data.Data.Length / vr.UnitSize;

        internal object ValueAt(int i)
        {
            ReadOnlySpan<byte> b = Data.Data;
            switch (vr.Code)
            {
                case "US": case "OW": return BinaryPrimitives.ReadUInt16LittleEndian(b.Slice(i * 2));
                case "SS": return BinaryPrimitives.ReadInt16LittleEndian(b.Slice(i * 2));
                case "UL": case "OL": return BinaryPrimitives.ReadUInt32LittleEndian(b.Slice(i * 4));
                case "SL": return BinaryPrimitives.ReadInt32LittleEndian(b.Slice(i * 4));
                case "FL": case "OF": return BinaryPrimitives.ReadSingleLittleEndian(b.Slice(i * 4));
                case "FD": case "OD": return BinaryPrimitives.ReadDoubleLittleEndian(b.Slice(i * 8));
                case "SV": return BinaryPrimitives.ReadInt64LittleEndian(b.Slice(i * 8));
                case "UV": case "OV": return BinaryPrimitives.ReadUInt64LittleEndian(b.Slice(i * 8));
                case "AT": return new DicomTag(BinaryPrimitives.ReadUInt16LittleEndian(b.Slice(i * 4)), BinaryPrimitives.ReadUInt16LittleEndian(b.Slice(i * 4 + 2)));
                default: return b[i];
            }
        }

        public override T Get<T>(int item = -1)
        {
            if (typeof(T) == typeof(IByteBuffer)) return (T)(object)Data;
            if (typeof(T) == typeof(byte[])) return (T)(object)Data.Data;
            int n = Count;
            if (typeof(T).IsArray)
            {
                Type et = typeof(T).GetElementType();
                Array a = Array.CreateInstance(et, n);
                for (int i = 0; i < n; i++) a.SetValue(DicomValue.Convert(ValueAt(i), et), i);
                return (T)(object)a;
            }
            if (typeof(T) == typeof(string) && item == -1)
                return (T)(object)string.Join("\\", Enumerable.Range(0, n).Select(i => DicomValue.Convert(ValueAt(i), typeof(string))));
            if (item < 0) item = 0;
            if (item >= n) throw new DicomDataException($"{Tag} has no value {item}");
            return (T)DicomValue.Convert(ValueAt(item), typeof(T));
        }
    }

    internal sealed class DicomBinaryItem : DicomBinaryElement
    {
        internal DicomBinaryItem(DicomTag tag, DicomVR vr, IByteBuffer data) : base(tag, vr, data) { }
    }

    public class DicomOtherByte : DicomBinaryElement
    {
        public DicomOtherByte(DicomTag tag, params byte[] values) : base(tag, DicomVR.OB, new MemoryByteBuffer(values)) { }
        public DicomOtherByte(DicomTag tag, IByteBuffer data) : base(tag, DicomVR.OB, data) { }
    }

    public class DicomOtherFloat : DicomBinaryElement
    {
        public DicomOtherFloat(DicomTag tag, params float[] values) : base(tag, DicomVR.OF, DicomValue.ToBytes(DicomVR.OF, values.Cast<object>().ToArray())) { }
        public DicomOtherFloat(DicomTag tag, IByteBuffer data) : base(tag, DicomVR.OF, data) { }
    }

    public class DicomUnsignedShort : DicomBinaryElement
    {
        public DicomUnsignedShort(DicomTag tag, params ushort[] values) : base(tag, DicomVR.US, DicomValue.ToBytes(DicomVR.US, values.Cast<object>().ToArray())) { }
    }

    public class DicomFloatingPointDouble : DicomBinaryElement
    {
        public DicomFloatingPointDouble(DicomTag tag, params double[] values) : base(tag, DicomVR.FD, DicomValue.ToBytes(DicomVR.FD, values.Cast<object>().ToArray())) { }
    }

    public class DicomSequence : DicomItem
    {
        public DicomSequence(DicomTag tag, params DicomDataset[] items) : this(tag, (IEnumerable<DicomDataset>)items) { }
        public DicomSequence(DicomTag tag, IEnumerable<DicomDataset> items) : base(tag) { Items = new List<DicomDataset>(items ?? new DicomDataset[0]); }

        public IList<DicomDataset> Items { get; }
        public override DicomVR ValueRepresentation => DicomVR.SQ;
    }

    // Encapsulated pixel data (PS3.5 §A.4): the basic offset table and the fragments, kept as they are.
    public class DicomFragmentSequence : DicomItem
    {
        internal DicomFragmentSequence(DicomTag tag, DicomVR vr) : base(tag) { ValueRepresentation = vr; }

        public override DicomVR ValueRepresentation { get; }
        public IList<uint> OffsetTable { get; } = new List<uint>();
        public IList<IByteBuffer> Fragments { get; } = new List<IByteBuffer>();
    }

    public class DicomDataException : Exception
    {
        public DicomDataException(string message) : base(message) { }
    }

    // Conversions between .NET values and DICOM values.
    internal static class DicomValue
    {
        internal static object FromString(string s, Type t, DicomVR vr)
        {
            if (t == typeof(string) || t == typeof(object)) return s;
            Type u = Nullable.GetUnderlyingType(t) ?? t;
            if (s.Length == 0 && u != t) return null;
            if (u == typeof(DateTime)) return ParseDateTime(s, vr);
            if (u == typeof(DicomUID)) return DicomUID.Parse(s);
            if (u == typeof(DicomTransferSyntax)) return DicomTransferSyntax.Parse(s);
            if (u.IsEnum) return Enum.Parse(u, s.Replace(" ", string.Empty), true);
            if (u == typeof(float) || u == typeof(double) || u == typeof(decimal))
                return System.Convert.ChangeType(decimal.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture), u, CultureInfo.InvariantCulture);
            if (u.IsPrimitive)
                return System.Convert.ChangeType(decimal.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture), u, CultureInfo.InvariantCulture);
            throw new DicomDataException($"Cannot convert {vr} value to {t.Name}");
        }

        private static DateTime ParseDateTime(string s, DicomVR vr)
        {
            string f = s.Replace(":", string.Empty);   // ACR-NEMA style times
            int plus = Math.Max(f.IndexOf('+'), f.IndexOf('-', Math.Min(f.Length, 1)));
            if (vr == DicomVR.DT && plus > 0) f = f.Substring(0, plus);
            string[] formats = vr == DicomVR.DA ? new[] { "yyyyMMdd", "yyyy.MM.dd" }
                : vr == DicomVR.TM ? new[] { "HHmmss.FFFFFF", "HHmmss", "HHmm", "HH" }
                : new[] { "yyyyMMddHHmmss.FFFFFF", "yyyyMMddHHmmss", "yyyyMMddHHmm", "yyyyMMddHH", "yyyyMMdd", "yyyyMM", "yyyy" };
            return DateTime.ParseExact(f, formats, CultureInfo.InvariantCulture, DateTimeStyles.None);
        }

        internal static object Convert(object v, Type t)
        {
            if (t == typeof(object) || t.IsInstanceOfType(v)) return v;
            Type u = Nullable.GetUnderlyingType(t) ?? t;
            if (t == typeof(string)) return v is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : v.ToString();
            if (u.IsEnum) return Enum.ToObject(u, v);
            return System.Convert.ChangeType(v, u, CultureInfo.InvariantCulture);
        }

        internal static string ToText(object v, DicomVR vr)
        {
            switch (v)
            {
                case null: return string.Empty;
                case string s: return s;
                case DicomUID uid: return uid.UID;
                case DicomTransferSyntax ts: return ts.UID.UID;
                case DateTime d:
                    string frac = d.Ticks % TimeSpan.TicksPerSecond == 0 ? string.Empty : d.ToString(".ffffff", CultureInfo.InvariantCulture);
                    if (vr == DicomVR.DA) return d.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                    if (vr == DicomVR.TM) return d.ToString("HHmmss", CultureInfo.InvariantCulture) + frac;
                    return d.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + frac;
                case Enum e: return vr == DicomVR.CS ? e.ToString().ToUpperInvariant() : System.Convert.ToInt64(e).ToString(CultureInfo.InvariantCulture);
                case double dbl: return vr == DicomVR.DS ? DecimalString(dbl, dbl.ToString("R", CultureInfo.InvariantCulture)) : dbl.ToString("R", CultureInfo.InvariantCulture);
                case float fl: return vr == DicomVR.DS ? DecimalString(fl, fl.ToString("R", CultureInfo.InvariantCulture)) : fl.ToString("R", CultureInfo.InvariantCulture);
                case decimal m: return vr == DicomVR.DS ? DecimalString((double)m, m.ToString(CultureInfo.InvariantCulture)) : m.ToString(CultureInfo.InvariantCulture);
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return v.ToString();
            }
        }

        // DS holds at most 16 characters (PS3.5 §6.2).
        private static string DecimalString(double d, string s)
        {
            for (int p = 15; s.Length > 16 && p > 0; p--) s = d.ToString("G" + p, CultureInfo.InvariantCulture);
            return s;
        }

        internal static IByteBuffer ToBytes(DicomVR vr, object[] values)
        {
            // An empty string gives no value to a binary VR (the element is kept with zero length).
            values = values.Where(v => !(v is string e && e.Trim().Length == 0)).ToArray();
            if (vr == DicomVR.OB || vr == DicomVR.UN)
                return new MemoryByteBuffer(values.Select(v => System.Convert.ToByte(v is string s ? decimal.Parse(s, CultureInfo.InvariantCulture) : v, CultureInfo.InvariantCulture)).ToArray());
            int size = vr == DicomVR.AT ? 4 : vr.UnitSize;
            var b = new byte[values.Length * size];
            for (int i = 0; i < values.Length; i++)
            {
                Span<byte> d = b.AsSpan(i * size);
                object v = values[i];
                if (vr == DicomVR.AT)
                {
                    DicomTag tag = v as DicomTag ?? new DicomTag((ushort)(System.Convert.ToUInt32(v) >> 16), (ushort)System.Convert.ToUInt32(v));
                    BinaryPrimitives.WriteUInt16LittleEndian(d, tag.Group);
                    BinaryPrimitives.WriteUInt16LittleEndian(d.Slice(2), tag.Element);
                    continue;
                }
                if (v is string s) v = decimal.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
                if (v is Enum) v = System.Convert.ToInt64(v);
                IFormatProvider ic = CultureInfo.InvariantCulture;
                switch (vr.Code)
                {
                    case "US": case "OW": BinaryPrimitives.WriteUInt16LittleEndian(d, System.Convert.ToUInt16(v, ic)); break;
                    case "SS": BinaryPrimitives.WriteInt16LittleEndian(d, System.Convert.ToInt16(v, ic)); break;
                    case "UL": case "OL": BinaryPrimitives.WriteUInt32LittleEndian(d, System.Convert.ToUInt32(v, ic)); break;
                    case "SL": BinaryPrimitives.WriteInt32LittleEndian(d, System.Convert.ToInt32(v, ic)); break;
                    case "FL": case "OF": BinaryPrimitives.WriteSingleLittleEndian(d, System.Convert.ToSingle(v, ic)); break;
                    case "FD": case "OD": BinaryPrimitives.WriteDoubleLittleEndian(d, System.Convert.ToDouble(v, ic)); break;
                    case "SV": BinaryPrimitives.WriteInt64LittleEndian(d, System.Convert.ToInt64(v, ic)); break;
                    default: BinaryPrimitives.WriteUInt64LittleEndian(d, System.Convert.ToUInt64(v, ic)); break;
                }
            }
            return new MemoryByteBuffer(b);
        }

        // The VR for values of type t when the dictionary does not know the tag.
        internal static DicomVR VrFor(Type t)
        {
            if (t == typeof(ushort)) return DicomVR.US;
            if (t == typeof(short)) return DicomVR.SS;
            if (t == typeof(uint)) return DicomVR.UL;
            if (t == typeof(int)) return DicomVR.SL;
            if (t == typeof(float)) return DicomVR.FL;
            if (t == typeof(double)) return DicomVR.FD;
            if (t == typeof(byte)) return DicomVR.OB;
            if (t == typeof(DicomTag)) return DicomVR.AT;
            if (t == typeof(DicomDataset)) return DicomVR.SQ;
            if (t == typeof(DicomUID)) return DicomVR.UI;
            return DicomVR.LO;
        }

        // An element of the given VR from values.
        internal static DicomItem Create(DicomTag tag, DicomVR vr, object[] values)
        {
            if (vr == DicomVR.SQ) return new DicomSequence(tag, values.Cast<DicomDataset>());
            if (vr.IsString)
            {
                string text = string.Join("\\", values.Select(v => ToText(v, vr)));
                return vr == DicomVR.PN ? new DicomPersonName(tag, text) : new DicomStringItem(tag, vr, text);
            }
            if (values.Length == 1 && values[0] is IByteBuffer buffer) return new DicomBinaryItem(tag, vr, buffer);
            if (values.Length == 1 && values[0] is byte[] bytes && vr.LongLength) return new DicomBinaryItem(tag, vr, new MemoryByteBuffer(bytes));
            return new DicomBinaryItem(tag, vr, ToBytes(vr, values));
        }
    }
}
