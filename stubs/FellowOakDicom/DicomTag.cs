// Stand-in for fo-dicom 5 (FellowOakDicom), which no registry here serves: data element tags and their dictionary entries.
using System;
using System.Collections.Generic;

namespace FellowOakDicom
{
    public sealed partial class DicomTag : IEquatable<DicomTag>, IComparable<DicomTag>
    {
        public DicomTag(ushort group, ushort element) { Group = group; Element = element; }

        public ushort Group { get; }
        public ushort Element { get; }
        public bool IsPrivate => (Group & 1) == 1;
        public DicomDictionaryEntry DictionaryEntry => DicomDictionary.Find(this);

        internal uint Value => ((uint)Group << 16) | Element;
        internal static readonly DicomTag Item = new DicomTag(0xFFFE, 0xE000);
        internal static readonly DicomTag ItemDelimitationItem = new DicomTag(0xFFFE, 0xE00D);
        internal static readonly DicomTag SequenceDelimitationItem = new DicomTag(0xFFFE, 0xE0DD);

        public bool Equals(DicomTag other) => other is not null && other.Group == Group && other.Element == Element;
        public override bool Equals(object obj) => Equals(obj as DicomTag);
        public override int GetHashCode() => (int)Value;
        public int CompareTo(DicomTag other) => Value.CompareTo(other.Value);
        public static implicit operator DicomTag(uint tag) => new DicomTag((ushort)(tag >> 16), (ushort)tag);
        public static bool operator ==(DicomTag a, DicomTag b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(DicomTag a, DicomTag b) => !(a == b);
        public override string ToString() => $"({Group:X4},{Element:X4})";
    }

    public sealed class DicomDictionaryEntry
    {
        internal DicomDictionaryEntry(DicomTag tag, string keyword, DicomVR vr)
        {
            Tag = tag; Keyword = keyword; Name = keyword; ValueRepresentations = vr == null ? new DicomVR[0] : new[] { vr };
        }

        public DicomTag Tag { get; }
        public string Keyword { get; }
        public string Name { get; }
        public DicomVR[] ValueRepresentations { get; }
    }

    internal static partial class DicomDictionary
    {
        private static Dictionary<uint, DicomDictionaryEntry> byTag;

        private static Dictionary<uint, DicomDictionaryEntry> Entries
        {
            get
            {
                if (byTag == null)
                {
                    var d = new Dictionary<uint, DicomDictionaryEntry>();
                    foreach (var (tag, keyword, vr) in Table)
                        d[tag] = new DicomDictionaryEntry(new DicomTag((ushort)(tag >> 16), (ushort)tag), keyword, DicomVR.Lookup(vr));
                    byTag = d;
                }
                return byTag;
            }
        }

        internal static DicomDictionaryEntry Find(DicomTag tag)
        {
            if (Entries.TryGetValue(tag.Value, out DicomDictionaryEntry e)) return e;
            if (tag.Element == 0) return new DicomDictionaryEntry(tag, "GroupLength", DicomVR.UL);
            return new DicomDictionaryEntry(tag, tag.IsPrivate ? "Private" : "Unknown", null);
        }

        // The VR for a tag when the encoding does not carry it (implicit VR); UN when not known.
        internal static DicomVR VrOf(DicomTag tag)
        {
            if (Entries.TryGetValue(tag.Value, out DicomDictionaryEntry e)) return e.ValueRepresentations[0];
            if (tag.Element == 0) return DicomVR.UL;
            if (tag.IsPrivate && tag.Element >= 0x10 && tag.Element <= 0xFF) return DicomVR.LO;   // private creator
            return DicomVR.UN;
        }
    }
}
