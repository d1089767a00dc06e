using System;

namespace LORVIDEX.Core.OptosLocal
{
    /// <summary>
    /// One finished local-store copy awaiting its ledger row. <see cref="StorePath"/> records
    /// the store root the copy came from, so a copy from another store is not written under
    /// the current store's ledger.
    /// </summary>
    public sealed class OptosLocalCompletedCopy
    {
        public OptosLocalCompletedCopy(
            string fileName,
            long sizeBytes,
            long lastWriteUtcTicks,
            string contentSha256,
            bool isRevision,
            string storePath)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                throw new ArgumentException("A completed copy needs its Secondary file name.", "fileName");
            if (string.IsNullOrWhiteSpace(contentSha256))
                throw new ArgumentException("A completed copy needs its content hash.", "contentSha256");

            FileName = fileName;
            SizeBytes = sizeBytes;
            LastWriteUtcTicks = lastWriteUtcTicks;
            ContentSha256 = contentSha256;
            IsRevision = isRevision;
            StorePath = storePath ?? string.Empty;
        }

        public string FileName { get; }

        public long SizeBytes { get; }

        public long LastWriteUtcTicks { get; }

        public string ContentSha256 { get; }

        public bool IsRevision { get; }

        public string StorePath { get; }

        public bool IsFromStore(string storePath)
        {
            return string.Equals(StorePath, storePath ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }
    }
}
