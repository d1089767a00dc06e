using LORVIDEX.Core.OptosLocal;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace LORVIDEX.Core.Garvilia
{
    /// <summary>
    /// CellChek wiring over the shared seen-files ledger: zero-length rows record
    /// files handled without a send, and identical copies carry a copy-marker sha
    /// naming their keeper.
    /// </summary>
    public static class CellChekLedger
    {
        private const string CopyMarkerPrefix = "c0b1ed00";
        private static readonly string CopyMarkerZeros = new string('0', 48);

        /// <summary>
        /// A zero-length ledger row is a file handled without a send.
        /// </summary>
        public static bool IsHandledWithoutSend(long sizeBytes)
        {
            return sizeBytes == 0L;
        }

        /// <summary>
        /// A lowercase-hex sha-256 of the key itself, so each handled key gets its
        /// own distinct sha.
        /// </summary>
        public static string PseudoShaOf(string key)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(key ?? string.Empty));
                StringBuilder hex = new StringBuilder(digest.Length * 2);
                foreach (byte b in digest) hex.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return hex.ToString();
            }
        }

        /// <summary>
        /// "c0b1ed00" + the keeper's number as 8 hex chars + 48 zeroes; the result is
        /// 64 hex chars, like a real sha-256.
        /// </summary>
        public static string CopyMarkerSha(int keeperNumber)
        {
            return CopyMarkerPrefix + keeperNumber.ToString("x8", CultureInfo.InvariantCulture) + CopyMarkerZeros;
        }

        public static bool TryReadCopyMarker(string sha, out int keeperNumber)
        {
            keeperNumber = 0;
            if (sha == null || sha.Length != 64 || !sha.StartsWith(CopyMarkerPrefix, StringComparison.OrdinalIgnoreCase) ||
                !sha.EndsWith(CopyMarkerZeros, StringComparison.Ordinal)) return false;
            return int.TryParse(sha.Substring(CopyMarkerPrefix.Length, 8),
                       NumberStyles.HexNumber, CultureInfo.InvariantCulture, out keeperNumber) && keeperNumber > 0;
        }

        /// <summary>
        /// Writes the zero-length copy fact, first-fact-only: false when a fact
        /// already exists for key.
        /// </summary>
        public static bool RememberIdenticalCopy(OptosLocalSeenLedger ledger, string key, int keeperNumber, long nowUtcTicks)
        {
            OptosLocalSeenLedgerRow existing;
            if (ledger == null || string.IsNullOrWhiteSpace(key) || keeperNumber <= 0 || ledger.TryGet(key, out existing)) return false;
            ledger.Add(key, 0L, Math.Max(0L, nowUtcTicks), CopyMarkerSha(keeperNumber), Math.Max(0L, nowUtcTicks));
            return true;
        }

        /// <summary>
        /// Writes the zero-length handled fact, first-fact-only like the copy fact.
        /// </summary>
        public static bool RememberHandledWithoutSend(OptosLocalSeenLedger ledger, string key, long nowUtcTicks)
        {
            OptosLocalSeenLedgerRow existing;
            if (ledger == null || string.IsNullOrWhiteSpace(key) || ledger.TryGet(key, out existing)) return false;
            ledger.Add(key, 0L, Math.Max(0L, nowUtcTicks), PseudoShaOf(key), Math.Max(0L, nowUtcTicks));
            return true;
        }

        /// <summary>
        /// Records a send: MarkRevision updates an existing key; a fresh key adds.
        /// </summary>
        public static void RecordSend(OptosLocalSeenLedger ledger, string key, long sizeBytes, long lastWriteUtcTicks,
            string sha256, long nowUtcTicks)
        {
            if (ledger == null) throw new ArgumentNullException(nameof(ledger));
            if (!ledger.MarkRevision(key, sizeBytes, Math.Max(0L, lastWriteUtcTicks), sha256, nowUtcTicks))
                ledger.Add(key, sizeBytes, Math.Max(0L, lastWriteUtcTicks), sha256, nowUtcTicks);
        }

        /// <summary>
        /// The file-name -> fact projection of the ledger. The projection is
        /// OrdinalIgnoreCase.
        /// </summary>
        public static Dictionary<string, CellChekLedgerFact> Snapshot(OptosLocalSeenLedger ledger)
        {
            Dictionary<string, CellChekLedgerFact> result = new Dictionary<string, CellChekLedgerFact>(StringComparer.OrdinalIgnoreCase);
            if (ledger == null) return result;
            foreach (OptosLocalSeenLedgerRow row in ledger.Rows)
            {
                bool handled = IsHandledWithoutSend(row.SizeBytes);
                int keeper;
                result[row.FileName] = new CellChekLedgerFact(row.IngestedUtcTicks, handled,
                    handled && TryReadCopyMarker(row.ContentSha256, out keeper) ? keeper : null);
            }
            return result;
        }
    }

    public sealed class CellChekLedgerFact
    {
        public CellChekLedgerFact(long ingestedUtcTicks, bool handledWithoutSend) : this(ingestedUtcTicks, handledWithoutSend, null) { }

        public CellChekLedgerFact(long ingestedUtcTicks, bool handledWithoutSend, int? copyOfExam)
        {
            IngestedUtcTicks = ingestedUtcTicks;
            HandledWithoutSend = handledWithoutSend;
            CopyOfExam = handledWithoutSend ? copyOfExam : null;
        }

        public long IngestedUtcTicks { get; }
        public bool HandledWithoutSend { get; }
        public int? CopyOfExam { get; }
    }
}
