namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>
    /// One file's content stamp: the size in bytes and the modification time in
    /// UTC ticks.
    /// </summary>
    public struct HeyexFileStamp
    {
        public HeyexFileStamp(long sizeBytes, long lastWriteUtcTicks)
        { SizeBytes = sizeBytes; LastWriteUtcTicks = lastWriteUtcTicks; }

        public long SizeBytes { get; private set; }

        /// <summary>
        /// UTC DateTime ticks of the last write.
        /// </summary>
        public long LastWriteUtcTicks { get; private set; }
    }
}
