namespace LORVIDEX.Core.Zenlelio
{
    /// <summary>
    /// Limits and switches for one Cirrus DICOM parse. The default values are chosen here, not
    /// taken from the device: they bound the walk, they do not describe the files.
    /// </summary>
    public sealed class CirrusReadOptions
    {
        /// <summary>A fresh set of the defaults.</summary>
        public static CirrusReadOptions Default
        {
            get { return new CirrusReadOptions(); }
        }

        /// <summary>Bytes per buffered read.</summary>
        public int ReadChunkBytes { get; set; } = 64 * 1024;

        /// <summary>Bytes read right after a skip, before reads go back to whole chunks.</summary>
        public int ProbeBytesAfterSkip { get; set; } = 1024;

        /// <summary>Text and number values up to this length are kept; longer ones are recorded by offset only.</summary>
        public int MaxInlineValueBytes { get; set; } = 64 * 1024;

        /// <summary>Binary values (OB, OW, UN ...) up to this length are kept.</summary>
        public int MaxInlineBinaryBytes { get; set; } = 4 * 1024;

        /// <summary>Deepest sequence nesting accepted.</summary>
        public int MaxDepth { get; set; } = 16;

        /// <summary>Most elements and items accepted in one file.</summary>
        public int MaxElements { get; set; } = 100000;

        /// <summary>Whether encapsulated pixel data is walked fragment by fragment, or the parse stops at it.</summary>
        public bool WalkEncapsulatedPixelData { get; set; } = true;

        /// <summary>Whether the parsed dataset stays on the object for later reads.</summary>
        public bool KeepDataset { get; set; }
    }
}
