using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using AlbeRo.Entities;
using FellowOakDicom;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>A DICOM file made (or found already made) from a cloud image that has no DICOM original.</summary>
    internal sealed class GeneratedDicomMaterialization
    {
        public string SopInstanceUid { get; set; }
        public string StudyInstanceUid { get; set; }
        public string SeriesInstanceUid { get; set; }
        public string SopClassUid { get; set; }
        public string TransferSyntaxUid { get; set; }
        public string FilePath { get; set; }
        public int InstanceNumber { get; set; }
        public string Detail { get; set; }
        public bool IsVirtualEncapsulatedPdf { get; set; }
        public bool IsVirtualGenerated { get; set; }
        public bool IsTiff { get; set; }
        public bool ImplicitTiffMetadataApplied { get; set; }
        public StorageFile File { get; set; }
        public long FileSizeBytes { get; set; }
        public bool FromExistingApplicationFile { get; set; }
        public string SourceLayoutKind { get; set; }
    }

    /// <summary>A generated file, or why none could be made.</summary>
    internal sealed class GeneratedDicomMaterializationResult
    {
        public GeneratedDicomMaterialization Materialization { get; set; }
        public ulong SourceFileLength { get; set; }
        public ulong SourceBytesRead { get; set; }
        public string SourceUrlKind { get; set; }
        public string FailureCode { get; set; }
        public string FailureDetail { get; set; }

        /// <summary>How the source payload was laid out (e.g. the PDF layout), when known.</summary>
        public string LayoutKind { get; set; }
        public bool ReadSucceeded => Materialization != null;
    }

    /// <summary>One image made into a DICOM file for a directory export, or why it could not be.</summary>
    internal sealed class LocalDicomDirectoryExportMaterializationResult
    {
        public LocalDicomRetrieveInstance Instance { get; set; }
        public string FailureCode { get; set; }
        public string FailureDetail { get; set; }
        public bool Succeeded => Instance != null;
    }

    /// <summary>A cloud document (PDF) read for wrapping as Encapsulated PDF.</summary>
    internal sealed class GeneratedDicomSourceDocument
    {
        public byte[] DocumentBytes { get; set; }
        public string SourceUrlKind { get; set; }
        public string SourceUrlState { get; set; }
        public string SourceFileType { get; set; }
        public ulong SourceFileLength { get; set; }
        public ulong SourceBytesRead { get; set; }
        public string SourceContentSha256 { get; set; }
        public string SourceKind { get; set; }
    }

    internal sealed class GeneratedDicomSourceDocumentResult
    {
        public GeneratedDicomSourceDocument Source { get; set; }
        public string FailureCode { get; set; }
        public string FailureDetail { get; set; }
        public bool ReadSucceeded => Source != null;
    }

    /// <summary>A cloud image decoded to 8-bit RGB pixels for wrapping as a secondary capture.</summary>
    internal sealed class GeneratedDicomSourceImage
    {
        public ushort Rows { get; set; }
        public ushort Columns { get; set; }
        public byte[] RgbPixels { get; set; }
        public string SourceUrlKind { get; set; }
        public string SourceUrlState { get; set; }
        public string SourceFileType { get; set; }
        public ulong SourceFileLength { get; set; }
        public ulong SourceBytesRead { get; set; }
        public string SourceContentSha256 { get; set; }
        public string SourceKind { get; set; }
    }

    internal sealed class GeneratedDicomSourceImageResult
    {
        public GeneratedDicomSourceImage Source { get; set; }
        public string FailureCode { get; set; }
        public string FailureDetail { get; set; }
        public bool ReadSucceeded => Source != null;
    }

    /// <summary>The identity a materialised DICOM file carries (read back from the file).</summary>
    internal sealed class MaterializedDicomIdentity
    {
        public string SopInstanceUid { get; set; }
        public string StudyInstanceUid { get; set; }
        public string SeriesInstanceUid { get; set; }
        public string SopClassUid { get; set; }
        public string TransferSyntaxUid { get; set; }
        public int InstanceNumber { get; set; }
    }

    /// <summary>The small helpers the materialisation pieces share: URLs, files, hashes and identity checks.</summary>
    internal sealed partial class CloudDicomRetrieveMaterializationService
    {
        private const string SecondaryCaptureImageStorageUid = "1.2.840.10008.5.1.4.1.1.7";
        private const string EncapsulatedPdfStorageUid = "1.2.840.10008.5.1.4.1.1.104.1";

        /// <summary>A URL the cloud image can be downloaded from (durable or signed http/https); its state either way.</summary>
        private static bool IsDownloadableCloudImageUrl(string url, out string urlState)
        {
            urlState = LocalDicomRepositoryService.DescribeCloudHdUrlDiagnosticState(url);
            return IsDownloadableCloudOriginal(urlState);
        }

        private static bool IsDownloadableCloudOriginal(string hdUrlState)
        {
            return string.Equals(hdUrlState, "durable-http", StringComparison.Ordinal)
                || string.Equals(hdUrlState, "query-token-canonicalizable", StringComparison.Ordinal);
        }

        /// <summary>The image's cloud original in the local cache (downloaded when missing); null when it cannot be had.</summary>
        private static async Task<StorageFile> TryEnsureLocalOriginalAsync(Img image, LocalDicomRetrieveCriteria criteria, string hdUrlState)
        {
            try
            {
                return await new ImgLoadMgr().EnsureLocalCacheFileAsync(image?.HdImgUrl, false).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                await AppendRetrieveDiagnosticAsync("error", criteria, image, "original-download-exception hdUrlState=" + hdUrlState, ex).ConfigureAwait(false);
                return null;
            }
        }

        private static async Task<ulong> GetStorageFileLengthAsync(StorageFile file)
        {
            return file == null ? 0UL : (await file.GetBasicPropertiesAsync()).Size;
        }

        private static async Task<byte[]> ReadStorageFileBytesAsync(StorageFile file)
        {
            using (Stream stream = await file.OpenStreamForReadAsync().ConfigureAwait(false))
            using (var memory = new MemoryStream())
            {
                await stream.CopyToAsync(memory).ConfigureAwait(false);
                return memory.ToArray();
            }
        }

        private static async Task<string> TryComputeStorageFileSha256Async(StorageFile file)
        {
            try
            {
                return ComputeSha256Hex(await ReadStorageFileBytesAsync(file).ConfigureAwait(false));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>A PDF starts with "%PDF-".</summary>
        private static bool HasPdfHeader(byte[] bytes)
        {
            return bytes != null && bytes.Length >= 5 && bytes[0] == 0x25 && bytes[1] == 0x50 && bytes[2] == 0x44 && bytes[3] == 0x46 && bytes[4] == 0x2D;
        }

        private static string ComputeSha256Hex(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return ToHex(sha.ComputeHash(bytes ?? Array.Empty<byte>()));
            }
        }

        private static string ToHex(byte[] bytes)
        {
            var builder = new StringBuilder((bytes?.Length ?? 0) * 2);
            foreach (byte b in bytes ?? Array.Empty<byte>())
            {
                builder.Append(b.ToString("x2"));
            }

            return builder.ToString();
        }

        /// <summary>BGRA8 pixels (as the WinRT decoder gives them) to packed RGB, alpha dropped.</summary>
        private static byte[] ConvertBgraToRgb(byte[] bgra, int rows, int columns)
        {
            int pixels = checked(rows * columns);
            if (bgra == null || bgra.Length < pixels * 4)
            {
                return null;
            }

            var rgb = new byte[pixels * 3];
            for (int i = 0; i < pixels; i++)
            {
                rgb[i * 3] = bgra[i * 4 + 2];
                rgb[i * 3 + 1] = bgra[i * 4 + 1];
                rgb[i * 3 + 2] = bgra[i * 4];
            }

            return rgb;
        }

        /// <summary>An asked UID matches when none was asked or it is the same.</summary>
        private static bool MatchesRequestedUid(string value, string requested)
        {
            string asked = NormalizeText(requested);
            return asked == null || string.Equals(NormalizeText(value), asked, StringComparison.Ordinal);
        }

        private static bool MatchesRequestedIdentity(LocalDicomRetrieveCriteria criteria, CloudImageDicomIdentity identity)
        {
            return identity != null
                && NormalizeText(identity.SopInstanceUid) != null
                && MatchesRequestedUid(identity.StudyInstanceUid, criteria?.StudyInstanceUid)
                && MatchesRequestedUid(identity.SeriesInstanceUid, criteria?.SeriesInstanceUid)
                && MatchesRequestedUid(identity.SopInstanceUid, criteria?.SopInstanceUid);
        }

        /// <summary>The downloaded file is the object the cloud named (study and SOP, and series when the cloud gave one) and the one asked.</summary>
        private static bool MatchesVerifiedFileIdentity(LocalDicomRetrieveCriteria criteria, CloudImageDicomIdentity identity, MaterializedDicomIdentity fileIdentity)
        {
            return identity != null && fileIdentity != null
                && string.Equals(NormalizeText(identity.StudyInstanceUid), fileIdentity.StudyInstanceUid, StringComparison.Ordinal)
                && string.Equals(NormalizeText(identity.SopInstanceUid), fileIdentity.SopInstanceUid, StringComparison.Ordinal)
                && (NormalizeText(identity.SeriesInstanceUid) == null
                    || string.Equals(NormalizeText(identity.SeriesInstanceUid), fileIdentity.SeriesInstanceUid, StringComparison.Ordinal))
                && MatchesRequestedUid(fileIdentity.SeriesInstanceUid, criteria?.SeriesInstanceUid)
                && MatchesRequestedUid(fileIdentity.SopClassUid, criteria?.SopClassUid);
        }

        /// <summary>The identity a DICOM file carries; null when the file is not DICOM or lacks study, series or SOP.</summary>
        private static MaterializedDicomIdentity TryReadMaterializedDicomIdentity(string path)
        {
            try
            {
                DicomFile file = DicomFile.Open(path);
                DicomDataset dataset = file.Dataset;
                var identity = new MaterializedDicomIdentity
                {
                    SopInstanceUid = NormalizeText(dataset.GetSingleValueOrDefault<string>(DicomTag.SOPInstanceUID, null)),
                    StudyInstanceUid = NormalizeText(dataset.GetSingleValueOrDefault<string>(DicomTag.StudyInstanceUID, null)),
                    SeriesInstanceUid = NormalizeText(dataset.GetSingleValueOrDefault<string>(DicomTag.SeriesInstanceUID, null)),
                    SopClassUid = NormalizeText(dataset.GetSingleValueOrDefault<string>(DicomTag.SOPClassUID, null)),
                    TransferSyntaxUid = NormalizeText(file.FileMetaInfo?.GetSingleValueOrDefault<string>(DicomTag.TransferSyntaxUID, null)),
                    InstanceNumber = int.TryParse(dataset.GetSingleValueOrDefault<string>(DicomTag.InstanceNumber, null)?.Trim(), out int number) ? number : 1
                };
                return identity.SopInstanceUid == null || identity.StudyInstanceUid == null || identity.SeriesInstanceUid == null ? null : identity;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>The SOP class of a generated object: the cloud's when it gave one, else Encapsulated PDF or Secondary Capture.</summary>
        private static string ResolveGeneratedSopClassUid(CloudImageDicomIdentity identity)
        {
            return NormalizeText(identity?.SopClassUid)
                ?? (identity != null && identity.IsVirtualEncapsulatedPdf ? EncapsulatedPdfStorageUid : SecondaryCaptureImageStorageUid);
        }

        /// <summary>Where a generated object's identity came from, for the support log.</summary>
        private static string BuildGeneratedIdentityKind(CloudImageDicomIdentity identity)
        {
            if (identity == null)
            {
                return "none";
            }

            return identity.IsVirtualEncapsulatedPdf ? "virtual-encapsulated-pdf"
                : identity.IsVirtualGenerated ? "virtual-generated"
                : "cloud-assigned";
        }

        /// <summary>Document Title of a wrapped PDF: the image's modality or file name kind, and its capture date when known.</summary>
        private static string BuildPdfDocumentTitle(Img image)
        {
            string kind = NormalizeText(image?.ModalityName) ?? "DradeZa document";
            DateTimeOffset? taken = image != null && image.CaptureDate != 0
                ? new DateTimeOffset(DateTimeUtils.ConvertMillisToDateTime(image.CaptureDate))
                : null;
            return TrimDicomText(kind + (taken.HasValue ? " " + taken.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : string.Empty), 64);
        }

        /// <summary>The file name a generated object of an image is written under.</summary>
        private static string BuildGeneratedDicomFileName(Guid imageId)
        {
            return "generated-" + imageId.ToString("N") + ".dcm";
        }

        /// <summary>A cloud PDF (or an identity the cloud marks as a virtual Encapsulated PDF) can be wrapped as Encapsulated PDF.</summary>
        private static bool CanGenerateEncapsulatedPdfDicom(Img image, CloudImageDicomIdentity identity)
        {
            return image != null && identity != null
                && (identity.IsVirtualEncapsulatedPdf || string.Equals(NormalizeText(image.FileType), "PDF", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>A cloud TIFF can be wrapped as a DICOM image.</summary>
        private static bool CanGenerateTiffDicom(Img image, CloudImageDicomIdentity identity)
        {
            string fileType = NormalizeText(image?.FileType);
            return identity != null
                && (string.Equals(fileType, "TIF", StringComparison.OrdinalIgnoreCase) || string.Equals(fileType, "TIFF", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The written file holds the whole document: Encapsulated Document of at least the source's length, starting "%PDF-".</summary>
        private static bool EncapsulatedPdfPayloadLooksValid(string path, int expectedLength)
        {
            try
            {
                byte[] payload = DicomFile.Open(path).Dataset.GetValues<byte>(DicomTag.EncapsulatedDocument);
                return payload != null && payload.Length >= expectedLength && HasPdfHeader(payload);
            }
            catch
            {
                return false;
            }
        }

        private static string BuildGeneratedDicomSourceFingerprintFileName(Guid imageId)
        {
            return "generated-dicom-source-" + imageId.ToString("N") + ".txt";
        }

        /// <summary>What a generated object was made from (image, URLs' states, file type and length), one key=value per line.</summary>
        private static string BuildGeneratedDicomSourceFingerprint(Img image, ulong sourceFileLength)
        {
            return "imageId=" + (image == null ? "(none)" : image.Id.ToString("D")) + "\n"
                + "fileType=" + (NormalizeText(image?.FileType) ?? "(none)") + "\n"
                + "hdUrlState=" + LocalDicomRepositoryService.DescribeCloudHdUrlDiagnosticState(image?.HdImgUrl) + "\n"
                + "imgUrlState=" + LocalDicomRepositoryService.DescribeCloudHdUrlDiagnosticState(image?.ImgUrl) + "\n"
                + "sourceFileLength=" + sourceFileLength.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n";
        }
    }
}
