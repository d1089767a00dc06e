// Stand-in for fo-dicom 5 (FellowOakDicom), which no registry here serves: the data set (ordered data elements) and typed access to values.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace FellowOakDicom
{
    public class DicomDataset : IEnumerable<DicomItem>
    {
        private readonly SortedDictionary<DicomTag, DicomItem> items = new SortedDictionary<DicomTag, DicomItem>();

        public DicomDataset() { }
        public DicomDataset(DicomTransferSyntax internalTransferSyntax) { InternalTransferSyntax = internalTransferSyntax; }
        public DicomDataset(params DicomItem[] items) : this((IEnumerable<DicomItem>)items) { }
        public DicomDataset(IEnumerable<DicomItem> items) { if (items != null) Set(items, true); }

        public DicomTransferSyntax InternalTransferSyntax { get; set; } = DicomTransferSyntax.ExplicitVRLittleEndian;

        // ----- adding -----

        public DicomDataset Add(params DicomItem[] items) => Set(items, false);
        public DicomDataset Add(IEnumerable<DicomItem> items) => Set(items, false);
        public DicomDataset Add<T>(DicomTag tag, params T[] values) => Set(Make(null, tag, values), false);
        public DicomDataset Add<T>(DicomVR vr, DicomTag tag, params T[] values) => Set(Make(vr, tag, values), false);

        public DicomDataset AddOrUpdate(params DicomItem[] items) => Set(items, true);
        public DicomDataset AddOrUpdate(IEnumerable<DicomItem> items) => Set(items, true);
        public DicomDataset AddOrUpdate<T>(DicomTag tag, params T[] values) => Set(Make(null, tag, values), true);
        public DicomDataset AddOrUpdate<T>(DicomVR vr, DicomTag tag, params T[] values) => Set(Make(vr, tag, values), true);

        private DicomDataset Set(IEnumerable<DicomItem> newItems, bool replace)
        {
            foreach (DicomItem item in newItems)
            {
                if (item == null) continue;
                if (!replace && items.ContainsKey(item.Tag)) throw new DicomDataException($"A data element with tag {item.Tag} already exists in the data set");
                items[item.Tag] = item;
            }
            return this;
        }

        private static DicomItem[] Make<T>(DicomVR vr, DicomTag tag, T[] values)
        {
            object[] v = values == null ? new object[0] : values.Where(x => x != null).Cast<object>().ToArray();
            if (vr == null)
            {
                vr = DicomDictionary.VrOf(tag);
                if (vr == DicomVR.UN) vr = DicomValue.VrFor(typeof(T));
                if (tag == DicomTag.PixelData && typeof(T) == typeof(byte)) vr = DicomVR.OB;
            }
            return new[] { DicomValue.Create(tag, vr, v) };
        }

        // ----- queries -----

        public bool Contains(DicomTag tag) => items.ContainsKey(tag);

        public DicomDataset Remove(params DicomTag[] tags)
        {
            foreach (DicomTag t in tags) items.Remove(t);
            return this;
        }

        public DicomDataset Clear() { items.Clear(); return this; }

        public T GetDicomItem<T>(DicomTag tag) where T : DicomItem => items.TryGetValue(tag, out DicomItem i) ? i as T : null;

        private DicomElement Element(DicomTag tag)
        {
            if (!items.TryGetValue(tag, out DicomItem i)) throw new DicomDataException($"Tag {tag} not found in data set");
            return i as DicomElement ?? throw new DicomDataException($"Tag {tag} is not a data element with values");
        }

        public T GetSingleValue<T>(DicomTag tag)
        {
            DicomElement e = Element(tag);
            if (e.Count != 1) throw new DicomDataException($"Tag {tag} holds {e.Count} values, not one");
            return e.Get<T>(0);
        }

        public T GetSingleValueOrDefault<T>(DicomTag tag, T defaultValue)
        {
            if (!items.TryGetValue(tag, out DicomItem i) || !(i is DicomElement e) || e.Count == 0) return defaultValue;
            return e.Get<T>(0);
        }

        public bool TryGetSingleValue<T>(DicomTag tag, out T value)
        {
            value = default;
            if (!items.TryGetValue(tag, out DicomItem i) || !(i is DicomElement e) || e.Count != 1) return false;
            try { value = e.Get<T>(0); return true; } catch (Exception) { return false; }
        }

        public T GetValue<T>(DicomTag tag, int index) => Element(tag).Get<T>(index);

        public T GetValueOrDefault<T>(DicomTag tag, int index, T defaultValue)
        {
            if (!items.TryGetValue(tag, out DicomItem i) || !(i is DicomElement e) || index >= e.Count) return defaultValue;
            return e.Get<T>(index);
        }

        public T[] GetValues<T>(DicomTag tag) => Element(tag).Get<T[]>();

        public bool TryGetValues<T>(DicomTag tag, out T[] values)
        {
            values = null;
            if (!items.TryGetValue(tag, out DicomItem i) || !(i is DicomElement e)) return false;
            try { values = e.Get<T[]>(); return true; } catch (Exception) { return false; }
        }

        public string GetString(DicomTag tag) => Element(tag).Get<string>();

        public DicomSequence GetSequence(DicomTag tag) =>
            items.TryGetValue(tag, out DicomItem i) && i is DicomSequence s ? s : throw new DicomDataException($"Sequence {tag} not found in data set");

        public bool TryGetSequence(DicomTag tag, out DicomSequence sequence)
        {
            sequence = items.TryGetValue(tag, out DicomItem i) ? i as DicomSequence : null;
            return sequence != null;
        }

        // A copy whose items and nested sequences can change without touching this data set (element values are not changed in place).
        public DicomDataset Clone()
        {
            var copy = new DicomDataset(InternalTransferSyntax);
            foreach (DicomItem item in items.Values)
                copy.items[item.Tag] = item is DicomSequence s ? new DicomSequence(s.Tag, s.Items.Select(d => d.Clone())) : item;
            return copy;
        }

        public IEnumerator<DicomItem> GetEnumerator() => items.Values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public override string ToString() => $"DicomDataset ({items.Count} items)";

        // The text encoding of this data set's Specific Character Set (0008,0005), or the inherited one.
        internal Encoding TextEncoding(Encoding inherited)
        {
            if (!items.TryGetValue(DicomTag.SpecificCharacterSet, out DicomItem i) || !(i is DicomStringElement s)) return inherited ?? DicomEncoding.Default;
            return DicomEncoding.For(s.Values);
        }
    }

    internal static class DicomEncoding
    {
        // Without Specific Character Set the repertoire is ASCII (PS3.5 §6.1.2.2); Latin-1 reads it and keeps stray 8-bit bytes.
        internal static readonly Encoding Default = Encoding.Latin1;

        internal static Encoding For(string[] terms)
        {
            foreach (string term in terms.Reverse())
            {
                switch (term.Trim().ToUpperInvariant())
                {
                    case "ISO_IR 192": return Encoding.UTF8;
                    case "ISO_IR 100": case "ISO 2022 IR 100": return Encoding.Latin1;
                    case "GB18030": case "GBK":
                        try { return Encoding.GetEncoding(54936); } catch (Exception) { return Encoding.UTF8; }
                }
            }
            return Default;
        }
    }
}
