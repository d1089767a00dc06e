namespace LORVIDEX.Core.OptosLocal
{
    /// <summary>
    /// One look at a file in the Optos store: its name, size and last write, and, where the
    /// listing gave it, its creation time (as a Windows file time and as UTC ticks).
    /// </summary>
    public sealed class OptosLocalFileObservation
    {
        public string FileName { get; set; }

        public long SizeBytes { get; set; }

        public long LastWriteUtcTicks { get; set; }

        /// <summary>The creation time as a Windows file time; 0 when not listed.</summary>
        public long CreationFileTime { get; set; }

        /// <summary>The creation time in UTC ticks; 0 when not listed.</summary>
        public long CreatedUtcTicks { get; set; }
    }
}
