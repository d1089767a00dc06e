using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using LORVIDEX.Core.OptosLocal;

namespace LORVIDEX.Core.OptosAdvance
{
    /// <summary>
    /// The seen-ledger rows of files not copied because the cloud already held them.
    /// </summary>
    public static class OptosAdvanceCloudSkips
    {
        /// <summary>A cloud skip is recorded as a zero-length row; a copied file always has bytes.</summary>
        public static bool IsCloudSkip(OptosLocalSeenLedgerRow row)
        {
            return row != null && row.SizeBytes == 0L;
        }

        /// <summary>A copied file's row: it always has bytes.</summary>
        public static bool IsCopied(OptosLocalSeenLedgerRow row)
        {
            return row != null && row.SizeBytes > 0L;
        }

        /// <summary>
        /// The sha a cloud-skip row carries: a lowercase-hex sha-256 of the key itself, so each
        /// skipped key gets its own distinct sha.
        /// </summary>
        public static string PseudoHashFor(string ledgerKey)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(ledgerKey ?? string.Empty));
                var hex = new StringBuilder(digest.Length * 2);
                foreach (byte b in digest) hex.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return hex.ToString();
            }
        }

        /// <summary>The copied rows among <paramref name="ledgerKeys"/>, as a ledger of their own.</summary>
        public static OptosLocalSeenLedger CopiesOf(OptosLocalSeenLedger ledger, IEnumerable<string> ledgerKeys)
        {
            var copies = new OptosLocalSeenLedger(ledger != null ? ledger.Header : OptosLocalSeenLedger.VersionHeader);
            if (ledger == null || ledgerKeys == null) return copies;
            foreach (string key in ledgerKeys)
            {
                OptosLocalSeenLedgerRow row, already;
                if (key != null && ledger.TryGet(key, out row) && IsCopied(row) && !copies.TryGet(key, out already))
                    copies.Add(row.FileName, row.SizeBytes, row.LastWriteUtcTicks, row.ContentSha256, row.IngestedUtcTicks);
            }
            return copies;
        }

        /// <summary>The keys of every copied row.</summary>
        public static HashSet<string> CopiedKeys(OptosLocalSeenLedger ledger)
        {
            var keys = new HashSet<string>(StringComparer.Ordinal);
            if (ledger == null) return keys;
            foreach (OptosLocalSeenLedgerRow row in ledger.Rows)
                if (IsCopied(row)) keys.Add(row.FileName);
            return keys;
        }

        /// <summary>Drops every cloud-skip row, so those files are judged again; returns how many went.</summary>
        public static int Forget(OptosLocalSeenLedger ledger)
        {
            if (ledger == null) return 0;
            var skips = new List<string>();
            foreach (OptosLocalSeenLedgerRow row in ledger.Rows)
                if (IsCloudSkip(row)) skips.Add(row.FileName);
            int forgotten = 0;
            foreach (string key in skips)
                if (ledger.Remove(key)) forgotten++;
            return forgotten;
        }
    }
}
