using System;

namespace LORVIDEX.Core.EyeSuite.Connector
{
    /// <summary>
    /// What the connector's ledger remembers about one handed-over row.
    /// </summary>
    public sealed class EyeSuiteLedgerFact
    {
        public EyeSuiteLedgerFact(long ingestedUtcTicks, bool handledWithoutSend, string contentSha256)
            : this(ingestedUtcTicks, handledWithoutSend, contentSha256, 0L, 0L)
        {
        }

        public EyeSuiteLedgerFact(long ingestedUtcTicks, bool handledWithoutSend, string contentSha256, long recordBytes, long rowFingerprint)
        {
            IngestedUtcTicks = ingestedUtcTicks;
            HandledWithoutSend = handledWithoutSend;
            ContentSha256 = handledWithoutSend || string.IsNullOrWhiteSpace(contentSha256) ? null : contentSha256.ToLowerInvariant();
            RecordBytes = handledWithoutSend ? 0L : Math.Max(0L, recordBytes);
            RowFingerprint = handledWithoutSend ? 0L : Math.Max(0L, rowFingerprint);
        }

        public long IngestedUtcTicks { get; }
        public bool HandledWithoutSend { get; }

        /// <summary>SHA-256 of the sent content, in lower case; null when handled without a send or when none was given.</summary>
        public string ContentSha256 { get; }
        public long RecordBytes { get; }
        public long RowFingerprint { get; }
    }
}
