using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using LORVIDEX.Core.OptosLocal;

namespace LORVIDEX.Core.Oculus
{
    /// <summary>
    /// Keratograph wiring over the shared seen-files ledger: exam keys, zero-length rows for exams
    /// handled without a send, and pseudo-hashes for rows with no content.
    /// </summary>
    public static class KeratographLedger
    {
        /// <summary>The ledger name prefix of an exam row.</summary>
        public const string ExamKeyPrefix = "keratograph|";

        public static bool IsExamKey(string key)
        {
            return key != null && key.Length > ExamKeyPrefix.Length
                && key.StartsWith(ExamKeyPrefix, StringComparison.Ordinal);
        }

        /// <summary>The part of an exam key after its prefix, shared by the arrival, map and picture rows.</summary>
        public static string TailOf(string examKey)
        {
            if (examKey == null) return string.Empty;
            return examKey.StartsWith(ExamKeyPrefix, StringComparison.Ordinal)
                ? examKey.Substring(ExamKeyPrefix.Length)
                : examKey;
        }

        /// <summary>Whether the ledger holds the exam's own row, written once the exam was handled.</summary>
        public static bool IsExamDone(OptosLocalSeenLedger ledger, string examKey)
        {
            OptosLocalSeenLedgerRow row;
            return ledger != null && IsExamKey(examKey) && ledger.TryGet(examKey, out row);
        }

        /// <summary>A zero-length ledger row is an exam handled without a send.</summary>
        public static bool IsHandledWithoutSend(long sizeBytes)
        {
            return sizeBytes == 0L;
        }

        /// <summary>A lowercase-hex sha-256 of the key itself, so each handled key gets its own distinct sha.</summary>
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
    }
}
