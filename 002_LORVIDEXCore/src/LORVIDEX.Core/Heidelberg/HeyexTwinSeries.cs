/*
 * Decides whether a Heyex scan duplicates one already converted under another SID. A fingerprint
 * gathers the scan's identity: index IDs, a hashed patient key, eye, type, frame count, SDB size
 * and write time, scan time truncated to the second, and a hash of the first B-scan's pixels.
 * Decide first checks the candidate for missing facts. It then takes saved scans with a matching
 * fingerprint and confirms each against the ledger, and the lane chooses between skipping and
 * saving a named twin. TwinReason and TryParseTwinReason carry the saved SID in a twin: reason
 * string.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>
    /// Twin-series policy: a scan whose fingerprint matches an already converted scan under another SID is a twin.
    /// Ordinary polling skips twins; the manual lane still saves them and names the saved twin.
    /// </summary>
    public static class HeyexTwinSeriesPolicy
    {
        public const string TwinReasonPrefix = "twin:";

        /// <summary>
        /// Only times read from the exam-time chunk or from B-scan acquisition count as scan times.
        /// Any other source makes ScanSecondTicks return 0.
        /// </summary>
        public static bool IsScanTimeSource(HeyexExamTimeSource source)
        {
            return source == HeyexExamTimeSource.ExamTimeChunk || source == HeyexExamTimeSource.BscanAcquisition;
        }

        /// <summary>
        /// Returns the scan time in UTC ticks cut down to a whole second. It returns 0 when the
        /// time is absent, does not come from a scan-time source, or is not positive. SpecifyKind
        /// relabels the value without converting it. Example: 12,345,678 ticks becomes 10,000,000.
        /// </summary>
        public static long ScanSecondTicks(DateTime? scanUtc, HeyexExamTimeSource source)
        {
            if (!scanUtc.HasValue || !IsScanTimeSource(source))
                return 0;
            long ticks = DateTime.SpecifyKind(scanUtc.Value, DateTimeKind.Utc).Ticks;
            if (ticks <= 0)
                return 0;
            return ticks - (ticks % TimeSpan.TicksPerSecond);
        }

        /// <summary>
        /// Builds a stable key for a patient: SHA-256 of the labelled, trimmed ID, surname, given
        /// name and birth date, as 64 lowercase hex characters. Returns null when the ID and both
        /// names are blank, so a birth date alone does not make a key. The labels and newlines keep
        /// fields apart, so moving text from one field to another changes the key.
        /// </summary>
        public static string PatientKeyFor(
            string patientId,
            string surname,
            string givenName,
            DateTime? birthDate)
        {
            string id = Clean(patientId);
            string last = Clean(surname);
            string first = Clean(givenName);
            if (id.Length == 0 && last.Length == 0 && first.Length == 0)
                return null;
            string dob = birthDate.HasValue ? birthDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : string.Empty;
            string material = "id=" + id + "\nlast=" + last + "\nfirst=" + first + "\ndob=" + dob;
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(material));
                var sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                    sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        public static HeyexScanFingerprint Fingerprint(
            int sid,
            int pid,
            int eid,
            string patientKey,
            string eye,
            int typeId,
            int frames,
            long sdbSizeBytes,
            long sdbLastWriteUtcTicks,
            DateTime? scanUtc,
            HeyexExamTimeSource scanTimeSource,
            string pixelHash,
            long nowUtcTicks)
        {
            // Nulls become empty strings and the eye is trimmed, so SameScan's ordinal comparisons
            // do not trip over null versus empty or stray spaces.
            return new HeyexScanFingerprint
            {
                Sid = sid,
                Pid = pid,
                Eid = eid,
                PatientKey = patientKey ?? string.Empty,
                Eye = string.IsNullOrWhiteSpace(eye) ? string.Empty : eye.Trim(),
                TypeId = typeId,
                Frames = frames,
                SdbSizeBytes = sdbSizeBytes,
                SdbLastWriteUtcTicks = sdbLastWriteUtcTicks,
                ScanUtcTicks = ScanSecondTicks(scanUtc, scanTimeSource),
                ScanTimeSource = scanTimeSource,
                PixelHash = pixelHash ?? string.Empty,
                RecordedUtcTicks = nowUtcTicks
            };
        }

        /// <summary>
        /// Builds the fingerprint from an index entry, its parsed series and the SDB file stamp. It
        /// throws ArgumentNullException for a null entry or series. A missing patient yields an
        /// empty key, and the patient ID is used only when HasPatientId is set.
        /// </summary>
        public static HeyexScanFingerprint FingerprintOf(
            HeyexSeriesIndexEntry entry,
            HeyexSeries series,
            HeyexFileStamp sdbStamp,
            long nowUtcTicks)
        {
            if (entry == null)
                throw new ArgumentNullException("entry");
            if (series == null)
                throw new ArgumentNullException("series");
            HeyexPatient patient = series.Patient;
            string key = patient == null
                ? null
                : PatientKeyFor(
                    patient.HasPatientId ? patient.PatientId : null,
                    patient.Surname,
                    patient.GivenName,
                    patient.BirthDate);
            // The frame count is the number of B-scans, or 0 when the list is null.
            int frames = series.Bscans == null ? 0 : series.Bscans.Count;
            return Fingerprint(
                entry.Sid,
                entry.Pid,
                entry.Eid,
                key,
                series.Eye,
                entry.TypeId,
                frames,
                sdbStamp.SizeBytes,
                sdbStamp.LastWriteUtcTicks,
                series.ExamUtc,
                series.Meta.ExamTimeSource,
                PixelHashOf(series),
                nowUtcTicks);
        }

        /// <summary>
        /// Hashes only the first B-scan's image, and returns null when there is no first B-scan.
        /// </summary>
        public static string PixelHashOf(HeyexSeries series)
        {
            if (series == null || series.Bscans == null || series.Bscans.Count == 0 || series.Bscans[0] == null)
                return null;
            return PixelHashOf(series.Bscans[0].Image);
        }

        /// <summary>
        /// Returns null unless the image is UFloat16 with codes. The hashed bytes are width and
        /// height, 4 bytes each in machine byte order from BitConverter, followed by the raw 2-byte
        /// codes, so the same pixels at another shape hash differently. Only the first 16 digest
        /// bytes are kept, giving 32 hex characters.
        /// </summary>
        public static string PixelHashOf(HeyexImage image)
        {
            if (image == null || image.Kind != HeyexImageKind.UFloat16 || image.Codes16 == null || image.Codes16.Length == 0)
                return null;
            var material = new byte[8 + image.Codes16.Length * 2];
            Buffer.BlockCopy(BitConverter.GetBytes(image.Width), 0, material, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(image.Height), 0, material, 4, 4);
            Buffer.BlockCopy(image.Codes16, 0, material, 8, image.Codes16.Length * 2);
            using (SHA256 sha = SHA256.Create())
            {
                byte[] digest = sha.ComputeHash(material);
                var sb = new StringBuilder(32);
                for (int i = 0; i < 16; i++)
                    sb.Append(digest[i].ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        /// <summary>
        /// A fingerprint with the same SID is never a twin of itself, and both fingerprints must
        /// report complete. Every identity field must then match. SDB last-write time and recorded
        /// time are not compared, so a copy written at another moment can still match.
        /// </summary>
        public static bool SameScan(HeyexScanFingerprint a, HeyexScanFingerprint b)
        {
            if (a == null || b == null)
                return false;
            if (a.Sid == b.Sid)
                return false;
            if (!a.IsComplete || !b.IsComplete)
                return false;
            return a.Pid == b.Pid
                && a.Eid == b.Eid
                && string.Equals(a.PatientKey, b.PatientKey, StringComparison.Ordinal)
                && string.Equals(a.Eye, b.Eye, StringComparison.Ordinal)
                && a.TypeId == b.TypeId
                && a.Frames == b.Frames
                && a.SdbSizeBytes == b.SdbSizeBytes
                && a.ScanUtcTicks == b.ScanUtcTicks
                && a.ScanTimeSource == b.ScanTimeSource
                && string.Equals(a.PixelHash, b.PixelHash, StringComparison.Ordinal);
        }

        /// <summary>
        /// True when the ledger row for the saved SID says Converted and its SDB size and
        /// last-write time equal the fingerprint's, meaning the ledger's conversion is of the same
        /// file revision the fingerprint describes. A row from a later rewrite of the SDB does not
        /// count.
        /// </summary>
        public static bool IsSavedRevision(HeyexLedgerRow row, HeyexScanFingerprint saved)
        {
            return row != null
                && saved != null
                && row.Sid == saved.Sid
                && row.Outcome == HeyexLedgerOutcome.Converted
                && row.SdbSizeBytes == saved.SdbSizeBytes
                && row.SdbLastWriteUtcTicks == saved.SdbLastWriteUtcTicks;
        }

        /// <summary>
        /// Returns the first outcome that applies, in this order. A null candidate or a missing
        /// fact means Save with a missing: reason, and no saved set or no ledger means Save.
        /// Otherwise the first matching scan whose ledger row is a saved revision decides:
        /// SaveManualTwin on the manual lane or SkipAsTwin on any other, carrying the twin's SID.
        /// With no confirmed match the result is Save with noTwin.
        /// </summary>
        public static HeyexTwinDecision Decide(
            HeyexScanFingerprint candidate,
            HeyexSavedScans saved,
            HeyexLedger ledger,
            HeyexTwinLane lane)
        {
            if (candidate == null)
                return new HeyexTwinDecision(HeyexTwinOutcome.Save, 0, "missing:all");
            string missing = candidate.MissingFact;
            if (missing != null)
                return new HeyexTwinDecision(HeyexTwinOutcome.Save, 0, "missing:" + missing);
            if (saved == null || ledger == null)
                return new HeyexTwinDecision(HeyexTwinOutcome.Save, 0, "noTwin");

            foreach (HeyexScanFingerprint twin in saved.WithSameScan(candidate))
            {
                HeyexLedgerRow row;
                // A fingerprint match alone is not enough. The twin's conversion must be confirmed
                // for that same revision, otherwise the loop moves on to the next possible twin.
                if (ledger.TryGet(twin.Sid, out row) && IsSavedRevision(row, twin))
                {
                    return lane == HeyexTwinLane.Manual
                        ? new HeyexTwinDecision(HeyexTwinOutcome.SaveManualTwin, twin.Sid, "manual")
                        : new HeyexTwinDecision(HeyexTwinOutcome.SkipAsTwin, twin.Sid, "twin");
                }
            }
            return new HeyexTwinDecision(HeyexTwinOutcome.Save, 0, "noTwin");
        }

        /// <summary>
        /// Example: 42 gives twin:42.
        /// </summary>
        public static string TwinReason(int savedSid)
        {
            return TwinReasonPrefix + savedSid.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns true whenever the reason starts with twin:, even if the rest is not digits, and
        /// in that case savedSid stays 0. NumberStyles.None accepts only plain digits, so twin:42
        /// gives 42 while twin: 42 gives 0.
        /// </summary>
        public static bool TryParseTwinReason(string reason, out int savedSid)
        {
            savedSid = 0;
            if (reason == null || !reason.StartsWith(TwinReasonPrefix, StringComparison.Ordinal))
                return false;
            int.TryParse(reason.Substring(TwinReasonPrefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out savedSid);
            return true;
        }

        private static string Clean(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        }
    }
}
