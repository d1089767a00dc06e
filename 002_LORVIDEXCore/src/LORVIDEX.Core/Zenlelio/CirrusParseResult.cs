namespace LORVIDEX.Core.Zenlelio
{
    using System.Collections.Generic;

    /// <summary>What one DICOM walk found, and what it cost. A failure is stated, never thrown.</summary>
    public sealed class CirrusParseResult
    {
        public CirrusReadFailure Failure { get; internal set; }
        public string Detail { get; internal set; }
        public long FileLength { get; internal set; }
        public string TransferSyntaxUid { get; internal set; }
        public CirrusDicomDataset FileMeta { get; internal set; }
        public CirrusDicomDataset Dataset { get; internal set; }
        public CirrusPixelDataLocation PixelData { get; internal set; }

        /// <summary>True when the walk stopped at encapsulated pixel data without walking it.</summary>
        public bool StoppedAtPixelData { get; internal set; }

        public int ElementsAfterPixelData { get; internal set; }
        public int OddLengthPadsSkipped { get; internal set; }
        public long BytesRead { get; internal set; }
        public int ReadCalls { get; internal set; }
    }

    /// <summary>Where the pixel data value sits in the file.</summary>
    public sealed class CirrusPixelDataLocation
    {
        public CirrusPixelDataLocation(long valueOffset, long length, bool isEncapsulated)
        {
            ValueOffset = valueOffset;
            Length = length;
            IsEncapsulated = isEncapsulated;
        }

        public long ValueOffset { get; private set; }

        /// <summary>The value length; -1 for encapsulated (undefined length) pixel data.</summary>
        public long Length { get; private set; }

        public bool IsEncapsulated { get; private set; }

        /// <summary>The frame fragments, basic offset table left out; null until they are walked.</summary>
        public IReadOnlyList<CirrusFrameLocation> Fragments { get; internal set; }
    }

    /// <summary>One frame's bytes: where they start and how many there are.</summary>
    public sealed class CirrusFrameLocation
    {
        public CirrusFrameLocation(int index, long offset, int length)
        {
            Index = index;
            Offset = offset;
            Length = length;
        }

        public int Index { get; private set; }
        public long Offset { get; private set; }
        public int Length { get; private set; }
    }
}
