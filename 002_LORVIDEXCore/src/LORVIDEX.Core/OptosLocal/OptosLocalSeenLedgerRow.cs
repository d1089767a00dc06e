namespace LORVIDEX.Core.OptosLocal
{
    /// <summary>
    /// One row of the <see cref="OptosLocalSeenLedger"/>. The file name is the row's identity; the
    /// ledger alone updates the rest.
    /// </summary>
    public sealed class OptosLocalSeenLedgerRow
    {
        public OptosLocalSeenLedgerRow(string fileName, long sizeBytes, long lastWriteUtcTicks,
            string contentSha256, long ingestedUtcTicks)
        {
            FileName = fileName;
            SizeBytes = sizeBytes;
            LastWriteUtcTicks = lastWriteUtcTicks;
            ContentSha256 = contentSha256;
            IngestedUtcTicks = ingestedUtcTicks;
        }

        public string FileName { get; }

        public long SizeBytes { get; internal set; }

        public long LastWriteUtcTicks { get; internal set; }

        public string ContentSha256 { get; internal set; }

        public long IngestedUtcTicks { get; internal set; }
    }
}
