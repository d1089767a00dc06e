/*
 * Holds the parsed form of a cmdb.dat container: CmDbFile keeps the container's header fields and
 * a read-only list of CmDbEntry directory records. Each entry locates its record by Start and Size
 * and tags it with patient, study, series and slice indexes. Derived properties give the payload
 * offset, whether the entry is series-scoped, and the B-scan index. OfType filters entries by
 * their Type value.
 */
using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.Heidelberg
{
    // One directory entry of an HRX cmdb.dat container, and the parsed container.
    // Patient, Study, Series and Slice carry -1 where they do not apply; series-scoped
    // records have Slice -1.
    public sealed class CmDbEntry
    {
        public const int NotApplicable = -1;

        public long Position { get; set; }
        public long Start { get; set; }
        public long Size { get; set; }
        public int Patient { get; set; }
        public int Study { get; set; }
        public int Series { get; set; }
        public int Slice { get; set; }
        public ushort Ind { get; set; }
        public ushort Unknown1 { get; set; }
        public uint Type { get; set; }
        public uint Unknown2 { get; set; }

        public long PayloadOffset
        {
            // The payload begins a fixed 60 bytes past Start, so Start 1000 gives 1060.
            get { return Start + 60; }
        }

        public bool IsSeriesScoped
        {
            // Any negative Slice counts as series-scoped, not only NotApplicable.
            get { return Slice < 0; }
        }

        // Slices come two per B-scan, so the B-scan index is half the slice index.
        public int BscanIndex
        {
            // Integer division pairs slices, so slices 4 and 5 both map to B-scan 2. Series-scoped
            // entries give -1.
            get { return Slice >= 0 ? Slice / 2 : -1; }
        }

        public override string ToString()
        {
            return "type " + Type + " pat " + Patient + " study " + Study + " series "
                + Series + " slice " + Slice + " ind " + Ind + " @" + Start + " (" + Size + " B)";
        }
    }

    public sealed class CmDbFile
    {
        /// <summary>
        /// Entries and HeaderIds start out empty rather than null, so callers can enumerate them
        /// before the parser fills them in.
        /// </summary>
        internal CmDbFile()
        {
            Entries = new List<CmDbEntry>().AsReadOnly();
            HeaderIds = new ushort[0];
        }

        public long Origin { get; internal set; }
        public bool HasE2EPrefix { get; internal set; }
        public long HeaderOffset { get; internal set; }
        public string Magic { get; internal set; }
        public uint Version { get; internal set; }
        public ushort[] HeaderIds { get; internal set; }
        public string MainDirectoryMagic { get; internal set; }
        public uint MainDirectoryVersion { get; internal set; }
        public uint DeclaredEntryCount { get; internal set; }
        public long FirstDirectoryOffset { get; internal set; }
        public int DirectoryChunkCount { get; internal set; }
        public IReadOnlyList<CmDbEntry> Entries { get; internal set; }

        public IEnumerable<CmDbEntry> OfType(uint type)
        {
            // The filter is lazy: it reads Entries in order and runs again on each enumeration.
            foreach (var e in Entries)
                if (e.Type == type)
                    yield return e;
        }
    }
}
