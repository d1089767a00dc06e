using System;
using System.Globalization;
using LORVIDEX.Core.EyeSuite.Connector;

namespace LORVIDEX.Core.EyeSuite.Imaging
{
    /// <summary>The fields of one image ledger key, taken apart.</summary>
    public sealed class EyeSuiteImageKeyParts
    {
        internal EyeSuiteImageKeyParts(
            string databaseId,
            uint imageKey,
            string eye,
            DateTime? captureTime,
            uint examKey,
            uint patientKey,
            uint crc32)
        {
            DatabaseId = databaseId;
            ImageKey = imageKey;
            Eye = eye;
            CaptureTime = captureTime;
            ExamKey = examKey;
            PatientKey = patientKey;
            Crc32 = crc32;
        }

        /// <summary>The database the key was written for.</summary>
        public string DatabaseId { get; }

        /// <summary>The number of the photograph within that database.</summary>
        public uint ImageKey { get; }

        /// <summary>OD, OS or XX.</summary>
        public string Eye { get; }

        /// <summary>The capture time, to the whole second, or null when the key carries none.</summary>
        public DateTime? CaptureTime { get; }

        /// <summary>The number of the visit the photograph hangs on.</summary>
        public uint ExamKey { get; }

        /// <summary>The number of the patient.</summary>
        public uint PatientKey { get; }

        /// <summary>The checksum EyeSuite recorded for the photograph's file.</summary>
        public uint Crc32 { get; }
    }

    /// <summary>
    /// The ledger keys of EyeSuite photographs. Every key carries the database it was written for
    /// (<c>eyesuite-image|&lt;db&gt;|…</c>).
    /// </summary>
    public static class EyeSuiteImageKeys
    {
        /// <summary>The start of every image key, so the ledger can be folded.</summary>
        public const string Prefix = "eyesuite-image|";

        /// <summary>Carried by an image EyeSuite visit keeps no eye for.</summary>
        public const string NoEye = "XX";

        /// <summary>The capture timestamp as written in a ledger key.</summary>
        private const string TimestampFormat = "yyyyMMddHHmmss";

        /// <summary>The FNV-1a offset basis.</summary>
        private const ulong FnvOffset = 14695981039346656037UL;

        /// <summary>
        /// The key one receipt's event is recorded under: the database, the number of the
        /// photograph within that database, the eye the visit records (or <c>XX</c> where it
        /// records none), the photograph's capture time, the number of the visit it hangs on and
        /// of the patient, and the checksum EyeSuite recorded for the photograph's file.
        /// </summary>
        public static string Key(string databaseId, EyeSuiteImageRecord image)
        {
            if (image == null) throw new ArgumentNullException(nameof(image));

            return KeyFor(
                databaseId,
                image.ImageKey,
                EyeToken(image.Eye),
                image.CaptureTime,
                image.ExamKey,
                image.PatientKey,
                CrcOf(image));
        }

        /// <summary>
        /// The checksum a photograph row's key carries: the one EyeSuite recorded, or zero where
        /// the row is missing.
        /// </summary>
        public static uint CrcOf(EyeSuiteImageRecord image)
        {
            return image == null ? 0u : (uint)image.Crc32;
        }

        /// <summary>The key with its fields already written as text, for callers that hold parsed keys.</summary>
        public static string KeyFor(
            string databaseId,
            uint imageKey,
            string eye,
            DateTime? captureTime,
            uint examKey,
            uint patientKey,
            uint crc32)
        {
            EyeSuiteLedger.RequireDatabaseId(databaseId);

            var chart = (eye ?? NoEye).ToUpperInvariant();
            if (chart != "OD" && chart != "OS")
            {
                chart = NoEye;
            }

            return Prefix
                + databaseId + "|"
                + Number(imageKey) + "-" + chart + "@"
                + (captureTime.HasValue ? WholeSeconds(captureTime.Value).ToString(TimestampFormat, CultureInfo.InvariantCulture) : "0")
                + "e" + Number(examKey)
                + "p" + Number(patientKey)
                + "c" + Number(crc32);
        }

        /// <summary>
        /// The eye token a photograph is keyed under: the chart eye EyeSuite keeps for the image,
        /// or <c>XX</c> where it keeps none.
        /// </summary>
        public static string EyeToken(EyeSuiteImageEye eye)
        {
            return EyeSuiteImageRecord.ChartEyeOf(eye) ?? NoEye;
        }

        /// <summary>Whether a ledger key is one of these.</summary>
        public static bool IsImageKey(string key)
        {
            return key != null && key.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Whether a key was written for the database with the given identifier.
        /// </summary>
        public static bool BelongsTo(string key, string databaseId)
        {
            return databaseId != null
                && TryParse(key, out var parts)
                && string.Equals(parts.DatabaseId, databaseId, StringComparison.Ordinal);
        }

        /// <summary>Takes a key apart. False, with null parts, unless it is one of these keys, in this format.</summary>
        public static bool TryParse(string key, out EyeSuiteImageKeyParts parts)
        {
            parts = null;
            if (!IsImageKey(key)) return false;

            var body = key.Substring(Prefix.Length);
            int pipe = body.IndexOf('|');
            if (pipe <= 0) return false;

            var databaseId = body.Substring(0, pipe).ToLowerInvariant();
            if (!EyeSuiteLedger.IsDatabaseId(databaseId)) return false;

            var rest = body.Substring(pipe + 1);

            int dash = rest.IndexOf('-');
            int at = rest.IndexOf('@');
            if (dash <= 0 || at != dash + 3) return false;

            if (!uint.TryParse(rest.Substring(0, dash), NumberStyles.None, CultureInfo.InvariantCulture, out var imageKey))
            {
                return false;
            }

            var chart = rest.Substring(dash + 1, 2).ToUpperInvariant();
            if (chart != "OD" && chart != "OS" && chart != NoEye)
            {
                return false;
            }

            var rest2 = rest.Substring(at + 1);
            int e = rest2.IndexOf('e');
            int p = rest2.IndexOf('p');
            int c = rest2.IndexOf('c');
            if (e <= 0 || p <= e + 1 || c <= p + 1 || c == rest2.Length - 1) return false;

            var when = rest2.Substring(0, e);
            DateTime? captureTime = null;
            if (when != "0")
            {
                if (when.Length != TimestampFormat.Length ||
                    !DateTime.TryParseExact(when, TimestampFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
                {
                    return false;
                }

                captureTime = DateTime.SpecifyKind(parsed, DateTimeKind.Unspecified);
            }

            if (!uint.TryParse(rest2.Substring(e + 1, p - e - 1), NumberStyles.None, CultureInfo.InvariantCulture, out var examKey) ||
                !uint.TryParse(rest2.Substring(p + 1, c - p - 1), NumberStyles.None, CultureInfo.InvariantCulture, out var patientKey) ||
                !uint.TryParse(rest2.Substring(c + 1), NumberStyles.None, CultureInfo.InvariantCulture, out var crc32))
            {
                return false;
            }

            parts = new EyeSuiteImageKeyParts(databaseId, imageKey, chart, captureTime, examKey, patientKey, crc32);
            return true;
        }

        /// <summary>
        /// A fingerprint of what EyeSuite itself says about one photograph, so a row that changed
        /// in any of these fields changes it. The top two bits are cleared, and it is never zero.
        /// </summary>
        public static long RowFingerprint(EyeSuiteImageRecord image)
        {
            if (image == null) throw new ArgumentNullException(nameof(image));

            ulong hash = FnvOffset;
            hash = Mix(hash, image.ImageKey);
            hash = Mix(hash, (ulong)image.Crc32);
            hash = Mix(hash, image.ExamKey);
            hash = Mix(hash, image.PatientKey);
            hash = Mix(hash, (ulong)image.EyeCode);
            hash = Mix(hash, (ulong)(image.CaptureTime.HasValue ? WholeSeconds(image.CaptureTime.Value).Ticks : 0L));
            hash = Mix(hash, (ulong)image.MediumCode);
            hash = MixText(hash, image.MainPath);
            hash = MixText(hash, image.SubPath);
            hash = MixText(hash, image.ImageName);
            hash = MixText(hash, image.Extension);
            hash = Mix(hash, image.ImageDeleted ? 1UL : 0UL);

            long fingerprint = (long)(hash & 0x3FFFFFFFFFFFFFFFUL);
            return fingerprint == 0 ? 1L : fingerprint;
        }

        private static ulong Mix(ulong hash, ulong value)
        {
            for (int i = 0; i < 8; i++)
            {
                hash ^= (byte)(value >> (8 * i));
                hash *= 0x100000001b3UL;
            }

            return hash;
        }

        private static ulong MixText(ulong hash, string text)
        {
            if (text == null)
            {
                // distinct from the empty string
                return Mix(hash, ulong.MaxValue);
            }

            foreach (var b in System.Text.Encoding.UTF8.GetBytes(text))
            {
                hash ^= b;
                hash *= 0x100000001b3UL;
            }

            return Mix(hash, (ulong)text.Length);
        }

        private static DateTime WholeSeconds(DateTime value)
        {
            return new DateTime(value.Ticks - (value.Ticks % TimeSpan.TicksPerSecond), DateTimeKind.Unspecified);
        }

        private static string Number(uint value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
