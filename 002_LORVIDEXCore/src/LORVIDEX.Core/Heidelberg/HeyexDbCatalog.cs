/*
 * Decides whether a catalog row still describes the image a work ticket was issued for, and if so
 * where its DICOM file lies in the image pool. HeyexDbCatalogRow holds one row's text fields and
 * yields its identity key and an observation. HeyexDbCatalogVersion reduces the file-related
 * fields to a short hash, so a later read can tell whether the row changed. HeyexDbPoolLocation
 * checks DocumentPath and DocumentName and classifies the SOP class. HeyexDbHandOff.Resolve runs
 * all of these checks in order against a ticket and returns an outcome. When the row is routable,
 * it also returns a request whose expected UIDs HeadMatches compares with the file's header.
 */
using System;
using System.Globalization;
using System.Text;
using System.Security.Cryptography;
using LORVIDEX.Core.OptosLocal;

namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>
    /// Fields are kept exactly as read. Nothing is checked until TryKey, HeyexDbCatalogVersion or
    /// HeyexDbPoolLocation looks at them.
    /// </summary>
    public sealed class HeyexDbCatalogRow
    {
        public long GeneralImageId { get; set; }
        public long ReceiveStamp { get; set; }
        public string CommonPatientId { get; set; }
        public string StudyInstanceUid { get; set; }
        public string SeriesInstanceUid { get; set; }
        public string ImageInstanceUid { get; set; }
        public string GeneralStudyId { get; set; }
        public string ImagePoolIndex { get; set; }
        public string DocumentPath { get; set; }
        public string DocumentName { get; set; }
        public string FileSizeKb { get; set; }
        public string CompressionState { get; set; }
        public string SopClassUid { get; set; }
        public string NumberOfFrames { get; set; }
        public string ImageWidth { get; set; }
        public string ImageHeight { get; set; }

        /// <summary>
        /// Returns null instead of throwing when any identity part is null or empty. These are the
        /// same conditions that HeyexDbObjectKey's constructor rejects.
        /// </summary>
        public HeyexDbObjectKey TryKey()
        {
            if (string.IsNullOrEmpty(CommonPatientId)
                || string.IsNullOrEmpty(StudyInstanceUid)
                || string.IsNullOrEmpty(SeriesInstanceUid)
                || string.IsNullOrEmpty(ImageInstanceUid))
            {
                return null;
            }
            return new HeyexDbObjectKey(
                CommonPatientId, StudyInstanceUid, SeriesInstanceUid, ImageInstanceUid);
        }

        /// <summary>
        /// A row without full identity throws InvalidOperationException. The version can still be
        /// null when the file fields are missing, and the observation then stores null.
        /// </summary>
        public HeyexDbObservation ToObservation()
        {
            HeyexDbObjectKey key = TryKey();
            if (key == null)
            {
                throw new InvalidOperationException(
                    "A catalog row without its full identity cannot be observed.");
            }
            return new HeyexDbObservation(key, GeneralImageId, ReceiveStamp, HeyexDbCatalogVersion.Of(this));
        }
    }

    public static class HeyexDbCatalogVersion
    {
        /// <summary>
        /// Both the canonical and the compact form start with this tag, and Compact rejects
        /// canonical text that lacks it.
        /// </summary>
        public const string Scheme = "cat1";

        public const string CompactPrefix = Scheme + ":";

        /// <summary>
        /// Five characters for "cat1:" plus 32 hex digits taken from the first 16 hash bytes.
        /// </summary>
        public const int CompactLength = 5 + 32;

        /// <summary>
        /// Returns null when DocumentPath, DocumentName or FileSizeKb is null or empty, so such a
        /// row has no version. Otherwise it writes "cat1|" and then nine fields in fixed order,
        /// each escaped and followed by '|'. For example, path "A", name "b.dcm", size "12" and all
        /// else null gives "cat1|%N|A|b.dcm|12|%N|%N|%N|%N|%N|". Identity UIDs and stamps are not
        /// included.
        /// </summary>
        public static string Canonical(HeyexDbCatalogRow row)
        {
            if (row == null)
            {
                throw new ArgumentNullException("row");
            }
            if (string.IsNullOrEmpty(row.DocumentPath)
                || string.IsNullOrEmpty(row.DocumentName)
                || string.IsNullOrEmpty(row.FileSizeKb))
            {
                return null;
            }
            StringBuilder sb = new StringBuilder(160);
            sb.Append(Scheme).Append('|');
            Part(sb, row.ImagePoolIndex);
            Part(sb, row.DocumentPath);
            Part(sb, row.DocumentName);
            Part(sb, row.FileSizeKb);
            Part(sb, row.CompressionState);
            Part(sb, row.SopClassUid);
            Part(sb, row.NumberOfFrames);
            Part(sb, row.ImageWidth);
            Part(sb, row.ImageHeight);
            return sb.ToString();
        }

        /// <summary>
        /// Null passes through as null. The canonical text is hashed as UTF-8 with SHA-256, and
        /// only the first 16 bytes are kept, written as lowercase hex.
        /// </summary>
        public static string Compact(string canonical)
        {
            if (canonical == null)
            {
                return null;
            }
            if (!canonical.StartsWith(Scheme + "|", StringComparison.Ordinal))
            {
                throw new ArgumentException("Not a " + Scheme + " catalog version.", "canonical");
            }
            byte[] hash;
            using (SHA256 sha = SHA256.Create())
            {
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes(canonical));
            }
            StringBuilder sb = new StringBuilder(CompactLength);
            sb.Append(CompactPrefix);
            for (int i = 0; i < 16; i++)
            {
                sb.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Null when Canonical returns null. A null row throws ArgumentNullException.
        /// </summary>
        public static string Of(HeyexDbCatalogRow row)
        {
            return Compact(Canonical(row));
        }

        /// <summary>
        /// Null is written as "%N" while an empty string writes nothing, so the two stay distinct.
        /// </summary>
        private static void Part(StringBuilder sb, string value)
        {
            sb.Append(value == null ? "%N" : Escape(value)).Append('|');
        }

        /// <summary>
        /// Escaping '%' first keeps a literal "%N" value, which becomes "%25N", apart from the null
        /// marker. Escaping '|' keeps the field boundaries unambiguous.
        /// </summary>
        private static string Escape(string value)
        {
            return value.Replace("%", "%25").Replace("|", "%7C");
        }
    }

    public sealed class HeyexDbPoolLocation
    {
        private HeyexDbPoolLocation(
            string pool, int patientFolderId, int studyFolderId, int imageFolderId,
            string fileName, string sopClassUid)
        {
            Pool = pool;
            PatientFolderId = patientFolderId;
            StudyFolderId = studyFolderId;
            ImageFolderId = imageFolderId;
            FileName = fileName;
            SopClassUid = sopClassUid;
            Kind = KindOf(sopClassUid);
        }

        public string Pool { get; }
        public int PatientFolderId { get; }
        public int StudyFolderId { get; }
        public int ImageFolderId { get; }

        /// <summary>
        /// Rebuilt from the parsed parts through HeyexImagePoolLayout on each read rather than
        /// stored.
        /// </summary>
        public string FolderName
        {
            get { return HeyexImagePoolLayout.ImageFolderName(Pool, PatientFolderId, StudyFolderId, ImageFolderId); }
        }

        public string FileName { get; }
        public string SopClassUid { get; }
        public HeyexImagePoolObjectKind Kind { get; }

        /// <summary>
        /// Only a non-blank SOP class that KindOf does not recognise gives "notImage". A blank or
        /// missing SOP class gives null, so that object is not skipped.
        /// </summary>
        public string SkipReason
        {
            get
            {
                if (Kind != HeyexImagePoolObjectKind.Unknown || string.IsNullOrWhiteSpace(SopClassUid))
                {
                    return null;
                }
                return "notImage";
            }
        }

        /// <summary>
        /// Checks run in order, and the first failure sets the message: path present, path splits
        /// into pool, patient, study and folder parts, name present, then name is a bare file
        /// ending in ".dcm" in any case. Forward slashes become backslashes and trailing separators
        /// are removed first, so "MC1/5/6/7/" and "MC1\5\6\7" are split identically.
        /// </summary>
        public static HeyexDbPoolLocation TryParse(
            string documentPath, string documentName, string sopClassUid, out string failure)
        {
            failure = null;
            if (string.IsNullOrEmpty(documentPath))
            {
                failure = "no DocumentPath";
                return null;
            }
            string normalized = documentPath.Replace('/', '\\').TrimEnd('\\');
            string pool;
            int patientId;
            int studyId;
            int folderId;
            if (!HeyexImagePoolLayout.TrySplitImageFolderName(normalized, out pool, out patientId, out studyId, out folderId))
            {
                failure = "DocumentPath is not MC<n>\\patient\\study\\folder";
                return null;
            }
            if (string.IsNullOrEmpty(documentName))
            {
                failure = "no DocumentName";
                return null;
            }
            if (documentName.IndexOfAny(new char[] { '\\', '/' }) >= 0
                || !documentName.EndsWith(".dcm", StringComparison.OrdinalIgnoreCase))
            {
                failure = "DocumentName is not a bare .dcm file name";
                return null;
            }
            return new HeyexDbPoolLocation(pool, patientId, studyId, folderId, documentName, sopClassUid);
        }

        /// <summary>
        /// Exact ordinal match against three SOP class UIDs. Any other value, including null or a
        /// UID with surrounding spaces, is Unknown.
        /// </summary>
        public static HeyexImagePoolObjectKind KindOf(string sopClassUid)
        {
            if (sopClassUid == "1.2.840.10008.5.1.4.1.1.77.1.5.4")
            {
                return HeyexImagePoolObjectKind.Opt;
            }
            if (sopClassUid == "1.2.840.10008.5.1.4.1.1.77.1.5.1")
            {
                return HeyexImagePoolObjectKind.Op;
            }
            if (sopClassUid == "1.2.840.10008.5.1.4.1.1.104.1")
            {
                return HeyexImagePoolObjectKind.Pdf;
            }
            return HeyexImagePoolObjectKind.Unknown;
        }
    }

    public sealed class HeyexDbImportRequest
    {
        /// <summary>
        /// Internal, so callers outside this assembly cannot build a request themselves.
        /// </summary>
        internal HeyexDbImportRequest(HeyexDbWorkTicket ticket, HeyexDbPoolLocation location)
        {
            Ticket = ticket;
            Location = location;
        }

        public HeyexDbWorkTicket Ticket { get; }
        public HeyexDbPoolLocation Location { get; }

        public string ExpectedSopInstanceUid
        {
            get { return Ticket.Key.ImageInstanceUid; }
        }

        public string ExpectedStudyInstanceUid
        {
            get { return Ticket.Key.StudyInstanceUid; }
        }

        public string ExpectedSeriesInstanceUid
        {
            get { return Ticket.Key.SeriesInstanceUid; }
        }

        /// <summary>
        /// Compares only the three UIDs, by exact ordinal match; the patient key is not checked
        /// here. A null header never matches.
        /// </summary>
        public bool HeadMatches(HeyexImagePoolDicomHeader head)
        {
            if (head == null)
            {
                return false;
            }
            return string.Equals(head.SopInstanceUid, ExpectedSopInstanceUid, StringComparison.Ordinal)
                && string.Equals(head.StudyInstanceUid, ExpectedStudyInstanceUid, StringComparison.Ordinal)
                && string.Equals(head.SeriesInstanceUid, ExpectedSeriesInstanceUid, StringComparison.Ordinal);
        }
    }

    public static class HeyexDbHandOff
    {
        /// <summary>
        /// The order of checks decides the outcome. No row gives RowMissing. An incomplete or
        /// different key gives OtherObject. A different catalog version gives Changed. An
        /// unparsable path or name, or folder numbers that differ from the row's IDs, give
        /// NotRoutable with detail. Otherwise the result is Import, or Settled when the location
        /// has a skip reason.
        /// </summary>
        public static HeyexDbHandOffResult Resolve(
            HeyexDbWorkTicket ticket, HeyexDbCatalogRow currentRow,
            out HeyexDbImportRequest request, out string detail)
        {
            if (ticket == null)
            {
                throw new ArgumentNullException("ticket");
            }
            request = null;
            detail = null;
            if (currentRow == null)
            {
                return HeyexDbHandOffResult.RowMissing;
            }
            HeyexDbObjectKey key = currentRow.TryKey();
            // detail is set only for an incomplete key. A complete but different key leaves it
            // null.
            if (key == null || !key.Equals(ticket.Key))
            {
                detail = key == null ? "row without its full identity" : null;
                return HeyexDbHandOffResult.OtherObject;
            }
            // Of returns null when the row lacks file fields, and string.Equals treats two nulls
            // as equal. Such a row therefore passes this check when the ticket's version is also
            // null.
            if (!string.Equals(HeyexDbCatalogVersion.Of(currentRow), ticket.Version, StringComparison.Ordinal))
            {
                return HeyexDbHandOffResult.Changed;
            }
            string failure;
            HeyexDbPoolLocation location = HeyexDbPoolLocation.TryParse(
                currentRow.DocumentPath, currentRow.DocumentName, currentRow.SopClassUid, out failure);
            if (location == null)
            {
                detail = failure;
                return HeyexDbHandOffResult.NotRoutable;
            }
            // The folder number is formatted with the invariant culture and compared exactly, so
            // folder 42 matches "42" but not "042" or " 42".
            if (!string.Equals(
                    location.PatientFolderId.ToString(CultureInfo.InvariantCulture),
                    currentRow.CommonPatientId, StringComparison.Ordinal))
            {
                detail = "the patient folder is not the row's CommonPatientID";
                return HeyexDbHandOffResult.NotRoutable;
            }
            if (string.IsNullOrEmpty(currentRow.GeneralStudyId))
            {
                detail = "no GeneralStudyID to check the study folder against";
                return HeyexDbHandOffResult.NotRoutable;
            }
            if (!string.Equals(
                    location.StudyFolderId.ToString(CultureInfo.InvariantCulture),
                    currentRow.GeneralStudyId, StringComparison.Ordinal))
            {
                detail = "the study folder is not the row's GeneralStudyID";
                return HeyexDbHandOffResult.NotRoutable;
            }
            // The request is filled for Settled as well as Import. Every earlier outcome leaves it
            // null.
            request = new HeyexDbImportRequest(ticket, location);
            if (location.SkipReason != null)
            {
                return HeyexDbHandOffResult.Settled;
            }
            return HeyexDbHandOffResult.Import;
        }
    }
}
