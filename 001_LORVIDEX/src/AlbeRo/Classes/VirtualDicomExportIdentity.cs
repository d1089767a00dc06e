/*
 * Derives stable DICOM identities (study, series and SOP instance UIDs, SOP class, study date and
 * modality) for stored non-DICOM images and PDFs, so that exporting the same record again gives
 * the same UIDs. Resolve first screens the image's file type and returns an Unsupported result for
 * missing ids, missing types, DICOM originals and unknown formats. For bitmaps and PDFs it
 * collects tenant, location, patient, date, device, modality and eye values, falling back to
 * app-level settings or fixed placeholder text. It hashes them into chained UIDs, where the series
 * UID includes the study UID. The service keeps no state; all helpers are pure functions of their
 * inputs.
 */
using FellowOakDicom;
using AlbeRo.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace AlbeRo.Classes
{
    internal sealed class VirtualDicomExportIdentityService
    {
        internal const string ProductNamespace = "lorvidex-virtual-dicom-export-v1";
        internal const string EncapsulatedPdfStorageSopClassUid = "1.2.840.10008.5.1.4.1.1.104.1";

        /// <summary>
        /// Lazy&lt;T&gt; with its default thread-safety mode builds the single instance once, on
        /// first access, even under concurrent callers.
        /// </summary>
        private static readonly Lazy<VirtualDicomExportIdentityService> sInstance = new Lazy<VirtualDicomExportIdentityService>(() => new VirtualDicomExportIdentityService());

        public static VirtualDicomExportIdentityService Instance
        {
            get { return sInstance.Value; }
        }

        private VirtualDicomExportIdentityService()
        {
        }

        /// <summary>
        /// Never throws for bad input: each rejection is returned as an Unsupported identity
        /// carrying a short reason code instead.
        /// </summary>
        public VirtualDicomExportIdentity Resolve(Patient patient, Img image)
        {
            if (image == null || image.Id == Guid.Empty)
            {
                return VirtualDicomExportIdentity.Unsupported(null, "missing-image-id");
            }

            // For example, " .jpg " becomes "JPG", so comparisons below see one canonical
            // spelling.
            string fileType = NormalizeFileType(image.FileType);
            if (string.IsNullOrWhiteSpace(fileType))
            {
                return VirtualDicomExportIdentity.Unsupported(null, "missing-file-type");
            }

            // DICOM originals already carry their own UIDs, so no virtual identity is derived for
            // them.
            if (string.Equals(fileType, "DCM", StringComparison.OrdinalIgnoreCase))
            {
                return VirtualDicomExportIdentity.Unsupported(fileType, "dicom-original-uses-api-identity");
            }

            bool generatedBitmapCandidate = IsSupportedBitmapSource(fileType);
            bool encapsulatedPdfCandidate = string.Equals(fileType, "PDF", StringComparison.OrdinalIgnoreCase);
            if (!generatedBitmapCandidate && !encapsulatedPdfCandidate)
            {
                return VirtualDicomExportIdentity.Unsupported(fileType, "unsupported-native-file-type");
            }

            string studyDate = BuildStudyDate(image);
            string stablePatient = BuildStablePatientKey(patient, image);
            // Placeholders such as "(tenant)" keep the number and order of hashed parts fixed when
            // a value is missing, so the hash input stays consistent from one export to the next.
            string tenant = image.TenantId != 0 ? image.TenantId.ToString() : App.aTenantId.HasValue ? App.aTenantId.Value.ToString() : "(tenant)";
            string location = image.LocationId != Guid.Empty ? image.LocationId.ToString("N") : NormalizeText(App.aLocationId) ?? "(location)";
            string device = image.DeviceId != Guid.Empty ? image.DeviceId.ToString("N") : "(device)";
            string modality = image.ModalityId != Guid.Empty ? image.ModalityId.ToString("N") : NormalizeText(image.ModalityName) ?? "(modality)";
            // PDF is already canonical here; for bitmaps the normalized type is kept, so "JPG" and
            // "JPEG" give different series UIDs.
            string canonicalFileType = encapsulatedPdfCandidate ? "PDF" : fileType;

            // Study UID depends only on tenant, location, patient and day, so every image of one
            // patient captured at one location on one day lands in the same study.
            string studyUid = BuildDeterministicDicomUid(
                ProductNamespace,
                "study",
                tenant,
                location,
                stablePatient,
                studyDate ?? "(study-date)");

            // Feeding the study UID into the series hash ties each series to its study; images in
            // a study split by device, modality, file type and eye.
            string seriesUid = BuildDeterministicDicomUid(
                ProductNamespace,
                "series",
                studyUid,
                device,
                modality,
                canonicalFileType,
                NormalizeText(image.Eye) ?? "(eye)");

            // The SOP instance UID depends on the image id alone, so re-exporting an image never
            // changes its instance UID.
            string sopUid = BuildDeterministicDicomUid(
                ProductNamespace,
                "sop",
                image.Id.ToString("N"));

            return new VirtualDicomExportIdentity
            {
                Status = encapsulatedPdfCandidate
                    ? VirtualDicomExportIdentityStatus.EncapsulatedPdfCandidate
                    : VirtualDicomExportIdentityStatus.GeneratedBitmapCandidate,
                FileType = fileType,
                StudyInstanceUid = studyUid,
                SeriesInstanceUid = seriesUid,
                SopInstanceUid = sopUid,
                SopClassUid = encapsulatedPdfCandidate ? EncapsulatedPdfStorageSopClassUid : DicomUID.SecondaryCaptureImageStorage.UID,
                StudyDate = studyDate,
                Modality = encapsulatedPdfCandidate ? "DOC" : NormalizeGeneratedDicomModality(image.ModalityName)
            };
        }

        /// <summary>
        /// Joins the parts with "|", hashes them with SHA-256 and keeps the first 16 bytes as a
        /// 128-bit unsigned number written in decimal under the 2.25 root that DICOM uses for UIDs
        /// built from 128-bit values.
        /// </summary>
        public static string BuildDeterministicDicomUid(params string[] parts)
        {
            string composite = string.Join("|", parts ?? Array.Empty<string>());
            byte[] hash;
            using (SHA256 sha256 = SHA256.Create())
            {
                hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(composite));
            }

            byte[] numeric = hash.Take(16).ToArray();
            // Clearing the top bit keeps the value below 2^127, at most 39 digits, so the whole
            // UID stays within DICOM's 64-character limit.
            numeric[0] = (byte)(numeric[0] & 0x7F);
            string decimalValue = ConvertUnsignedBigEndianBytesToDecimal(numeric);
            return "2.25." + (string.IsNullOrWhiteSpace(decimalValue) ? "1" : decimalValue);
        }

        /// <summary>
        /// Prefers the image's patient GUID, then the patient record's GUID, then either EMR id, so
        /// the same patient should keep the same key across calls.
        /// </summary>
        private static string BuildStablePatientKey(Patient patient, Img image)
        {
            if (image != null && image.PatientId != Guid.Empty)
            {
                return image.PatientId.ToString("N");
            }

            if (patient != null && patient.Id != Guid.Empty)
            {
                return patient.Id.ToString("N");
            }

            return NormalizeText(image?.PatientEmrId)
                ?? NormalizeText(patient?.EMRId)
                ?? "(patient)";
        }

        /// <summary>
        /// Returns a yyyyMMdd string or null; capture time wins over creation time, and any
        /// conversion failure is swallowed so Resolve falls back to the "(study-date)" placeholder.
        /// </summary>
        private static string BuildStudyDate(Img image)
        {
            if (image == null)
            {
                return null;
            }

            try
            {
                if (image.CaptureDate > 0)
                {
                    return DateTimeUtils.ConvertMillisToDateTime(image.CaptureDate).ToString("yyyyMMdd");
                }

                // MinValue marks an unset creation time; the UTC date is used, so the day can
                // differ from the local calendar day.
                if (image.CreatedAt != DateTimeOffset.MinValue)
                {
                    return image.CreatedAt.UtcDateTime.ToString("yyyyMMdd");
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Maps a free-text modality name to a short DICOM modality code, defaulting to "OT" when
        /// blank or unmatched.
        /// </summary>
        private static string NormalizeGeneratedDicomModality(string modalityName)
        {
            string value = NormalizeText(modalityName);
            if (string.IsNullOrWhiteSpace(value))
            {
                return "OT";
            }

            string upper = value.ToUpperInvariant();
            // Short alphanumeric names pass through uppercased, so "oct" becomes "OCT" and never
            // reaches the keyword checks below.
            if (upper.Length <= 16 && upper.All(character => char.IsLetterOrDigit(character) || character == '_'))
            {
                return upper;
            }

            // Only names that fail the check above get here: "Visual Field" (it has a space) gives
            // "OPV", "Spectral-domain OCT" gives "OPT", and "Fundus Photo" gives "OP".
            if (upper.IndexOf("VISUAL FIELD", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "OPV";
            }

            if (upper.IndexOf("OCT", StringComparison.OrdinalIgnoreCase) >= 0
                || upper.IndexOf("TOMOGRAPHY", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "OPT";
            }

            if (upper.IndexOf("OPHTHALMIC", StringComparison.OrdinalIgnoreCase) >= 0
                || upper.IndexOf("FUNDUS", StringComparison.OrdinalIgnoreCase) >= 0
                || upper.IndexOf("PHOTO", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "OP";
            }

            return "OT";
        }

        private static bool IsSupportedBitmapSource(string fileType)
        {
            return string.Equals(fileType, "JPG", StringComparison.OrdinalIgnoreCase)
                || string.Equals(fileType, "JPEG", StringComparison.OrdinalIgnoreCase)
                || string.Equals(fileType, "PNG", StringComparison.OrdinalIgnoreCase)
                || string.Equals(fileType, "BMP", StringComparison.OrdinalIgnoreCase)
                || string.Equals(fileType, "TIF", StringComparison.OrdinalIgnoreCase)
                || string.Equals(fileType, "TIFF", StringComparison.OrdinalIgnoreCase);
        }

        private static string NormalizeFileType(string fileType)
        {
            // Returns null for blank input, which Resolve reports as missing-file-type.
            return NormalizeText(fileType)?.TrimStart('.').ToUpperInvariant();
        }

        private static string NormalizeText(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Schoolbook base conversion: digits are stored least significant first, and each byte
        /// multiplies the running value by 256 and adds itself. For {0x01, 0x00}: the first byte
        /// gives [1]; the second gives 1*256+0 = 256, which becomes digit 6 with carry 25, then 5
        /// and 2, so the result reads "256".
        /// </summary>
        private static string ConvertUnsignedBigEndianBytesToDecimal(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
            {
                return "0";
            }

            List<int> decimalDigits = new List<int> { 0 };
            foreach (byte value in bytes)
            {
                int carry = value;
                for (int i = 0; i < decimalDigits.Count; i++)
                {
                    int next = decimalDigits[i] * 256 + carry;
                    decimalDigits[i] = next % 10;
                    carry = next / 10;
                }

                // Appends new high-order digits whenever the multiply overflows the current
                // length.
                while (carry > 0)
                {
                    decimalDigits.Add(carry % 10);
                    carry /= 10;
                }
            }

            // Leading zero bytes leave high-order zero digits; trimming them keeps one "0" for an
            // all-zero input.
            while (decimalDigits.Count > 1 && decimalDigits[decimalDigits.Count - 1] == 0)
            {
                decimalDigits.RemoveAt(decimalDigits.Count - 1);
            }

            decimalDigits.Reverse();
            return string.Join(string.Empty, decimalDigits);
        }
    }

    /// <summary>
    /// Result of Resolve; the UID, date and modality fields are filled only for the two candidate
    /// statuses and stay null for Unsupported results.
    /// </summary>
    internal sealed class VirtualDicomExportIdentity
    {
        public VirtualDicomExportIdentityStatus Status { get; set; }

        public string FileType { get; set; }

        public string StudyInstanceUid { get; set; }

        public string SeriesInstanceUid { get; set; }

        public string SopInstanceUid { get; set; }

        public string SopClassUid { get; set; }

        public string StudyDate { get; set; }

        public string Modality { get; set; }

        /// <summary>
        /// Short reason code set only by Unsupported, for example "missing-image-id" or
        /// "unsupported-native-file-type".
        /// </summary>
        public string UnsupportedReason { get; set; }

        public bool IsGeneratedBitmapCandidate
        {
            get { return Status == VirtualDicomExportIdentityStatus.GeneratedBitmapCandidate; }
        }

        public bool IsEncapsulatedPdfCandidate
        {
            get { return Status == VirtualDicomExportIdentityStatus.EncapsulatedPdfCandidate; }
        }

        public bool IsPdfDeferred
        {
            get { return Status == VirtualDicomExportIdentityStatus.PdfDeferred; }
        }

        /// <summary>
        /// Builds a result with only status, file type and reason; fileType is null when the type
        /// was absent or never read.
        /// </summary>
        public static VirtualDicomExportIdentity Unsupported(string fileType, string reason)
        {
            return new VirtualDicomExportIdentity
            {
                Status = VirtualDicomExportIdentityStatus.Unsupported,
                FileType = fileType,
                UnsupportedReason = reason
            };
        }
    }
}
