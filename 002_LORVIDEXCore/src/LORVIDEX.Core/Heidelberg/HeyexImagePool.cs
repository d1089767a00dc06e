/*
 * Holds the DICOM header fields read from one image-pool object. From them it derives the object
 * kind and whether the pixel data uses JPEG Lossless SV1. It also derives a clinic time of
 * unspecified kind, taken from the first date/time pair that parses, tried in a fixed order.
 */
using System;
using System.Globalization;

namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>Parsed DICOM header of one image pool object (.opt, .op or encapsulated PDF).</summary>
    public sealed class HeyexImagePoolDicomHeader
    {
        /// <summary>
        /// Kind compares the header's SOP class against the first three constants.
        /// IsJpegLosslessSv1 compares TransferSyntaxUid against the last constant.
        /// </summary>
        public const string OptSopClassUid = "1.2.840.10008.5.1.4.1.1.77.1.5.4";
        public const string OpSopClassUid = "1.2.840.10008.5.1.4.1.1.77.1.5.1";
        public const string PdfSopClassUid = "1.2.840.10008.5.1.4.1.1.104.1";
        public const string ImplicitVrLittleEndian = "1.2.840.10008.1.2";
        public const string ExplicitVrLittleEndian = "1.2.840.10008.1.2.1";
        public const string ExplicitVrBigEndian = "1.2.840.10008.1.2.2";
        public const string JpegLosslessSv1 = "1.2.840.10008.1.2.4.70";

        public string TransferSyntaxUid { get; set; }

        public string MediaStorageSopClassUid { get; set; }

        public string SopClassUid { get; set; }

        public string SopInstanceUid { get; set; }

        public string Modality { get; set; }

        public string PatientName { get; set; }

        public string Surname { get; set; }

        public string GivenName { get; set; }

        public string PatientId { get; set; }

        public string BirthDate { get; set; }

        public string Sex { get; set; }

        public string StudyInstanceUid { get; set; }

        public string SeriesInstanceUid { get; set; }

        public string FrameOfReferenceUid { get; set; }

        public string StudyDate { get; set; }

        public string StudyTime { get; set; }

        public string SeriesDate { get; set; }

        public string SeriesTime { get; set; }

        public string ContentDate { get; set; }

        public string ContentTime { get; set; }

        public string AcquisitionDateTime { get; set; }

        public string StudyDescription { get; set; }

        public string SeriesDescription { get; set; }

        public string Manufacturer { get; set; }

        public string ManufacturerModelName { get; set; }

        public string Laterality { get; set; }

        public string MimeType { get; set; }

        public string SpecificCharacterSet { get; set; }

        public bool Complete { get; set; }

        public int SeriesNumber { get; set; }

        public int InstanceNumber { get; set; }

        public int NumberOfFrames { get; set; }

        public int Rows { get; set; }

        public int Columns { get; set; }

        public int BitsAllocated { get; set; }

        public long PrivateBlobOffset { get; set; }

        public long PrivateBlobLength { get; set; }

        public int ParsedBytes { get; set; }

        public HeyexImagePoolObjectKind Kind
        {
            get
            {
                // SopClassUid is preferred, and MediaStorageSopClassUid is used only when it is
                // null. With both null, the empty string gives Unknown. An empty SopClassUid is
                // not null, so it gives Unknown without the other field being consulted.
                string uid = SopClassUid ?? MediaStorageSopClassUid ?? string.Empty;
                if (uid == OptSopClassUid) return HeyexImagePoolObjectKind.Opt;
                if (uid == OpSopClassUid) return HeyexImagePoolObjectKind.Op;
                if (uid == PdfSopClassUid) return HeyexImagePoolObjectKind.Pdf;
                return HeyexImagePoolObjectKind.Unknown;
            }
        }

        public bool IsJpegLosslessSv1
        {
            get { return TransferSyntaxUid == JpegLosslessSv1; }
        }

        /// <summary>
        /// Tries AcquisitionDateTime first, then the content, series and study pairs, and returns
        /// the first one TryCombine accepts. AcquisitionDateTime is split after eight characters,
        /// so a value ending in "142530.25" has the time part "142530.25", read as 14:25:30.250.
        /// </summary>
        public DateTime? ClinicTimeUnspecified
        {
            get
            {
                DateTime value;
                if (!string.IsNullOrEmpty(AcquisitionDateTime) && AcquisitionDateTime.Length >= 8)
                {
                    string datePart = AcquisitionDateTime.Substring(0, 8);
                    string timePart = AcquisitionDateTime.Length > 8 ? AcquisitionDateTime.Substring(8) : null;
                    if (TryCombine(datePart, timePart, out value)) return value;
                }
                if (TryCombine(ContentDate, ContentTime, out value)) return value;
                if (TryCombine(SeriesDate, SeriesTime, out value)) return value;
                if (TryCombine(StudyDate, StudyTime, out value)) return value;
                return null;
            }
        }

        private static bool TryCombine(string date, string time, out DateTime value)
        {
            value = new DateTime();
            // The date needs at least eight characters. Only the first eight are read, as
            // YYYYMMDD, and a sign, space or other non-digit among them fails the parse.
            if (string.IsNullOrEmpty(date) || date.Length < 8) return false;

            int year;
            int month;
            int day;
            if (!int.TryParse(date.Substring(0, 4), NumberStyles.None, CultureInfo.InvariantCulture, out year) ||
                !int.TryParse(date.Substring(4, 2), NumberStyles.None, CultureInfo.InvariantCulture, out month) ||
                !int.TryParse(date.Substring(6, 2), NumberStyles.None, CultureInfo.InvariantCulture, out day))
                return false;

            int hour = 0;
            int minute = 0;
            int second = 0;
            int millisecond = 0;
            // Time fields are optional, and one that is missing or fails to parse stays 0 because
            // a failed TryParse yields 0. So "14" gives 14:00:00 and "14xx30" gives 14:00:30.
            if (!string.IsNullOrEmpty(time))
            {
                string t = time.Trim();
                if (t.Length >= 2) int.TryParse(t.Substring(0, 2), NumberStyles.None, CultureInfo.InvariantCulture, out hour);
                if (t.Length >= 4) int.TryParse(t.Substring(2, 2), NumberStyles.None, CultureInfo.InvariantCulture, out minute);
                if (t.Length >= 6) int.TryParse(t.Substring(4, 2), NumberStyles.None, CultureInfo.InvariantCulture, out second);

                // Fraction digits are right-padded to three and cut there, so ".25" gives 250 ms
                // and ".123456" gives 123 ms.
                int dot = t.IndexOf('.');
                if (dot >= 0 && t.Length > dot + 1)
                    int.TryParse((t.Substring(dot + 1) + "000").Substring(0, 3), NumberStyles.None, CultureInfo.InvariantCulture, out millisecond);
            }

            try
            {
                // Hour, minute and second are clamped, so "246075" becomes 23:59:59. An impossible
                // date, such as month 13 or day 31 in a 30-day month, throws and yields false.
                value = new DateTime(year, month, day, Math.Min(hour, 23), Math.Min(minute, 59), Math.Min(second, 59), millisecond, DateTimeKind.Unspecified);
                return true;
            }
            catch (ArgumentOutOfRangeException)
            {
                return false;
            }
        }
    }
}
