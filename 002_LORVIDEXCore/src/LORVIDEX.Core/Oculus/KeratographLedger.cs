using System;
using System.Collections.Generic;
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

        /// <summary>The ledger name prefix of a picture row.</summary>
        public const string PictureKeyPrefix = "keratograph-picture|";

        /// <summary>The sha of a "this exam has no picture" row: a marker no real content hashes to.</summary>
        public const string NoPictureSha = "0000000000000000000000000000000000000000000000000000000000000000";

        /// <summary>The ledger key of an exam's picture number <paramref name="picture"/> (1-based).</summary>
        public static string PictureKeyOf(string examKey, int picture)
        {
            return PictureKeyPrefix + TailOf(examKey) + "|" + picture.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Whether the ledger holds the picture's row: sent, or remembered as already sent.</summary>
        public static bool IsPictureSent(OptosLocalSeenLedger ledger, string pictureKey)
        {
            OptosLocalSeenLedgerRow row;
            return ledger != null && !string.IsNullOrEmpty(pictureKey) && ledger.TryGet(pictureKey, out row);
        }

        /// <summary>
        /// What a sent picture is known by: the sha-256 of its content sha and the patient it was
        /// sent for, so the same picture under another patient is not taken for sent.
        /// </summary>
        public static string SentKeyOf(string contentSha256, IDictionary<string, string> extractedData)
        {
            var text = new StringBuilder(contentSha256 ?? string.Empty);
            if (extractedData != null)
            {
                var keys = new List<string>(extractedData.Keys);
                keys.Sort(StringComparer.Ordinal);
                foreach (string key in keys)
                    text.Append('\n').Append(key).Append('=').Append(extractedData[key] ?? string.Empty);
            }
            return PseudoShaOf(text.ToString());
        }

        /// <summary>Records a send under its sent key: an existing row is revised, a fresh key added.</summary>
        public static void RecordPictureSend(OptosLocalSeenLedger ledger, string key, long sizeBytes, long lastWriteUtcTicks,
            string sentKey, long nowUtcTicks)
        {
            if (ledger == null) throw new ArgumentNullException(nameof(ledger));
            if (!ledger.MarkRevision(key, sizeBytes, Math.Max(0L, lastWriteUtcTicks), sentKey, Math.Max(0L, nowUtcTicks)))
                ledger.Add(key, sizeBytes, Math.Max(0L, lastWriteUtcTicks), sentKey, Math.Max(0L, nowUtcTicks));
        }

        /// <summary>Records the exam's own row once it was handled; an existing row is revised.</summary>
        public static void RecordExamDone(OptosLocalSeenLedger ledger, string examKey, long handedBytes, long lastWriteUtcTicks,
            string fileSha256, long nowUtcTicks)
        {
            RecordPictureSend(ledger, examKey, handedBytes, lastWriteUtcTicks, fileSha256, nowUtcTicks);
        }

        /// <summary>
        /// Writes a zero-length "already sent" row for a picture the cloud already holds,
        /// first-fact-only: false when the ledger already has a row for the key.
        /// </summary>
        public static bool RememberPictureAlreadySent(OptosLocalSeenLedger ledger, string key, long lastWriteUtcTicks, long nowUtcTicks)
        {
            OptosLocalSeenLedgerRow existing;
            if (ledger == null || string.IsNullOrWhiteSpace(key) || ledger.TryGet(key, out existing)) return false;
            ledger.Add(key, 0L, Math.Max(0L, lastWriteUtcTicks), PseudoShaOf(key), Math.Max(0L, nowUtcTicks));
            return true;
        }

        /// <summary>Writes the "this exam has no picture" row, first-fact-only.</summary>
        public static bool RememberNoPicture(OptosLocalSeenLedger ledger, string key, long sizeBytes, long lastWriteUtcTicks, long nowUtcTicks)
        {
            OptosLocalSeenLedgerRow existing;
            if (ledger == null || string.IsNullOrWhiteSpace(key) || ledger.TryGet(key, out existing)) return false;
            ledger.Add(key, Math.Max(0L, sizeBytes), Math.Max(0L, lastWriteUtcTicks), NoPictureSha, Math.Max(0L, nowUtcTicks));
            return true;
        }

        /// <summary>Whether the ledger remembers the exam as having no picture.</summary>
        public static bool IsNoPicture(OptosLocalSeenLedger ledger, string key)
        {
            OptosLocalSeenLedgerRow row;
            return ledger != null && !string.IsNullOrEmpty(key) && ledger.TryGet(key, out row)
                && string.Equals(row.ContentSha256, NoPictureSha, StringComparison.Ordinal);
        }
    }
}
