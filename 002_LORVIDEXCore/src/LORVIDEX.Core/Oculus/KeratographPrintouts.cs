using System;
using System.Globalization;
using System.Linq;
using LORVIDEX.Core.OptosLocal;

namespace LORVIDEX.Core.Oculus
{
    /// <summary>
    /// The rules of Keratograph's printouts (the PDFs the software prints for an exam): their ledger keys and
    /// working names, when a file counts as whole, and how long a printout waits for its exam.
    /// </summary>
    public static partial class KeratographPrintouts
    {
        /// <summary>The ledger name prefix of a printout row.</summary>
        public const string LedgerPrefix = "keratograph-printout|";

        /// <summary>How long a printout waits for an exam of its patient, eye and time before it is held.</summary>
        public static readonly TimeSpan GiveUpAfter = TimeSpan.FromHours(4);

        /// <summary>An exam's printout of one screen: its ledger key.</summary>
        public static string KeyOf(KeratographExam exam, string screenName)
        {
            if (exam == null) throw new ArgumentNullException("exam");
            return LedgerPrefix + KeratographLedger.TailOf(KeratographTransferItem.KeyOf(exam)) + "|"
                + (screenName ?? string.Empty).Trim().ToLowerInvariant();
        }

        /// <summary>The file name a printout is filed under.</summary>
        public static string WorkingNameOf(KeratographExam exam, string sha256, string marker)
        {
            if (exam == null) throw new ArgumentNullException("exam");
            if (sha256 == null || sha256.Length < 8 || !sha256.Substring(0, 8).All(Uri.IsHexDigit))
                throw new ArgumentException("A printout needs its SHA-256 (hex).", "sha256");
            return "keratograph-printout_"
                + exam.ExamDate.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "_"
                + exam.ExamId.ToString(CultureInfo.InvariantCulture) + "_"
                + (exam.Eye ?? "NA") + "_" + sha256.Substring(0, 8).ToLowerInvariant() + (marker ?? string.Empty) + ".pdf";
        }

        /// <summary>A whole PDF: it starts with "%PDF-" and its last kilobyte holds the "%%EOF" marker.</summary>
        public static bool IsWholePdf(byte[] bytes)
        {
            if (bytes == null || bytes.Length < 16) return false;
            if (bytes[0] != '%' || bytes[1] != 'P' || bytes[2] != 'D' || bytes[3] != 'F' || bytes[4] != '-') return false;
            int from = Math.Max(0, bytes.Length - 1024);
            for (int i = bytes.Length - 5; i >= from; i--)
            {
                if (bytes[i] == '%' && bytes[i + 1] == '%' && bytes[i + 2] == 'E' && bytes[i + 3] == 'O' && bytes[i + 4] == 'F')
                    return true;
            }
            return false;
        }

        /// <summary>Whether the ledger holds the printout as sent with this content for this patient, or handled without a send.</summary>
        public static bool IsSent(OptosLocalSeenLedger ledger, string key, string sentKey)
        {
            OptosLocalSeenLedgerRow row;
            if (ledger == null || string.IsNullOrEmpty(key) || !ledger.TryGet(key, out row)) return false;
            return KeratographLedger.IsHandledWithoutSend(row.SizeBytes)
                || string.Equals(row.ContentSha256, sentKey, StringComparison.Ordinal);
        }

        /// <summary>
        /// Why a printout that has not settled is not taken: an empty file or one already found not whole at
        /// this same size and time is held once it has been quiet for QuietAge; one that never settled is held
        /// as such; anything else waits.
        /// </summary>
        public static KeratographPrintoutNotReady WhenNotReady(KeratographSettleVerdict verdict, long size, long lastWriteUtcTicks,
            long nowUtcTicks, long notWholeSize, long notWholeLastWriteUtcTicks)
        {
            if (verdict == KeratographSettleVerdict.GaveUp) return KeratographPrintoutNotReady.HoldNeverSettled;
            bool quiet = lastWriteUtcTicks > 0 && nowUtcTicks - lastWriteUtcTicks >= KeratographExamFileSettle.QuietAge.Ticks;
            if (!quiet) return KeratographPrintoutNotReady.Wait;
            if (size == 0L) return KeratographPrintoutNotReady.HoldEmpty;
            if (notWholeSize == size && notWholeLastWriteUtcTicks == lastWriteUtcTicks) return KeratographPrintoutNotReady.HoldNotWhole;
            return KeratographPrintoutNotReady.Wait;
        }
    }

    /// <summary>The rules of Keratograph's screen pictures (the pictures saved of a screen of an exam).</summary>
    public static partial class KeratographScreens
    {
        /// <summary>The ledger name prefix of a screen picture's bytes row.</summary>
        public const string BytesPrefix = "keratograph-screen-bytes|";

        /// <summary>The ledger key that remembers a picture's bytes by their SHA-256, whatever file they came in.</summary>
        public static string BytesKeyOf(string sha256)
        {
            return BytesPrefix + (sha256 ?? string.Empty).Trim().ToLowerInvariant();
        }

        /// <summary>The file name a screen picture is filed under; it keeps the picture's own extension.</summary>
        public static string WorkingNameOf(KeratographExam exam, string sha256, string marker, string extension)
        {
            if (exam == null) throw new ArgumentNullException("exam");
            if (sha256 == null || sha256.Length < 8 || !sha256.Substring(0, 8).All(Uri.IsHexDigit))
                throw new ArgumentException("A screen picture needs its SHA-256 (hex).", "sha256");
            string ext = (extension ?? string.Empty).Trim().ToLowerInvariant();
            if (ext.Length == 0) ext = ".jpg";
            else if (ext[0] != '.') ext = "." + ext;
            return "keratograph-screen_"
                + exam.ExamDate.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "_"
                + exam.ExamId.ToString(CultureInfo.InvariantCulture) + "_"
                + (exam.Eye ?? "NA") + "_" + sha256.Substring(0, 8).ToLowerInvariant() + (marker ?? string.Empty) + ext;
        }

        /// <summary>A whole picture of its kind: a JPEG from SOI to EOI, a PNG up to its IEND chunk, a BMP as long as its header says.</summary>
        public static bool IsWholePicture(byte[] bytes, string extension)
        {
            if (bytes == null || bytes.Length < 16) return false;
            string ext = (extension ?? string.Empty).Trim().TrimStart('.').ToLowerInvariant();
            if (ext == "png")
            {
                if (!KeratographExports.IsPng(bytes)) return false;
                int n = bytes.Length;
                return bytes[n - 8] == 'I' && bytes[n - 7] == 'E' && bytes[n - 6] == 'N' && bytes[n - 5] == 'D';
            }
            if (ext == "bmp")
            {
                if (bytes[0] != 'B' || bytes[1] != 'M') return false;
                long declared = BitConverter.ToUInt32(bytes, 2);
                return declared > 0 && declared <= bytes.Length;
            }
            // JPEG (.jpg, .jpeg and anything else Keratograph saves as a photo).
            if (bytes[0] != 0xFF || bytes[1] != 0xD8) return false;
            for (int i = bytes.Length - 2; i >= Math.Max(2, bytes.Length - 64); i--)
                if (bytes[i] == 0xFF && bytes[i + 1] == 0xD9) return true;
            return false;
        }
    }
}
