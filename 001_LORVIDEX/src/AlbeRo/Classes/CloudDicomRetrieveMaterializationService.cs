/*
 * Turns a cloud image's HD URL into the bytes of a PDF source document for DICOM retrieval.
 * LoadHdPdfSourceDocumentAsync runs a fixed chain of steps: URL check, local cache download, byte
 * read, then empty, size and header checks. Each failing step writes a retrieve diagnostic and
 * returns a failure result with a reason code. Only a payload that passes every step becomes a
 * success carrying the bytes, source metadata and a SHA-256 hex digest.
 */
using System;
using System.Threading.Tasks;
using AlbeRo.Entities;
using Windows.Storage;

namespace AlbeRo.Classes
{
    internal sealed partial class CloudDicomRetrieveMaterializationService
    {
        /// <summary>
        /// Download and read exceptions become failure results rather than propagating; hdUrlState
        /// appears only in the unavailable detail, as "unknown" when blank.
        /// </summary>
        private static async Task<GeneratedDicomSourceDocumentResult> LoadHdPdfSourceDocumentAsync(
            Img image,
            LocalDicomRetrieveCriteria criteria,
            string hdUrlState)
        {
            // The null-conditional keeps a null image from being dereferenced at this check;
            // sourceUrlState is reused later in the download-failed detail and the success
            // metadata.
            if (!IsDownloadableCloudImageUrl(image?.HdImgUrl, out string sourceUrlState))
            {
                string unavailableDetail = "virtual-pdf-source-unavailable hdUrlState=" +
                    (string.IsNullOrWhiteSpace(hdUrlState) ? "unknown" : hdUrlState);
                await AppendRetrieveDiagnosticAsync("unavailable", criteria, image, unavailableDetail, null);
                return CreateGeneratedSourceDocumentFailure("virtual-pdf-source-unavailable", unavailableDetail);
            }

            StorageFile sourceFile;
            try
            {
                // A thrown download error is logged with its exception and reported through its
                // message, so callers always get a result object.
                sourceFile = await new ImgLoadMgr().EnsureLocalCacheFileAsync(image.HdImgUrl, false).ConfigureAwait(false);
            }
            catch (Exception downloadException)
            {
                await AppendRetrieveDiagnosticAsync(
                    "error",
                    criteria,
                    image,
                    "virtual-pdf-source-download-exception",
                    downloadException);
                return CreateGeneratedSourceDocumentFailure(
                    "virtual-pdf-source-download-exception",
                    downloadException.Message);
            }

            // A null file without an exception is a separate download-failed case, told apart from
            // the exception case by its reason code.
            if (sourceFile == null)
            {
                string downloadFailedDetail = "virtual-pdf-source-download-failed sourceUrlState=" + sourceUrlState;
                await AppendRetrieveDiagnosticAsync("unavailable", criteria, image, downloadFailedDetail, null);
                return CreateGeneratedSourceDocumentFailure("virtual-pdf-source-download-failed", downloadFailedDetail);
            }

            // The length is taken from the file and kept only as metadata; the size limit below is
            // checked against the byte array instead.
            ulong sourceFileLength = await GetStorageFileLengthAsync(sourceFile).ConfigureAwait(false);

            byte[] documentBytes;
            try
            {
                documentBytes = await ReadStorageFileBytesAsync(sourceFile).ConfigureAwait(false);
            }
            catch (Exception readException)
            {
                await AppendRetrieveDiagnosticAsync(
                    "error",
                    criteria,
                    image,
                    "virtual-pdf-source-read-exception sourceFileType=" + NormalizeText(sourceFile.FileType),
                    readException);
                return CreateGeneratedSourceDocumentFailure(
                    "virtual-pdf-source-read-exception",
                    readException.Message);
            }

            if (documentBytes == null || documentBytes.Length == 0)
            {
                string emptyDetail = "virtual-pdf-empty-payload sourceFileType=" + NormalizeText(sourceFile.FileType);
                await AppendRetrieveDiagnosticAsync("unavailable", criteria, image, emptyDetail, null);
                return CreateGeneratedSourceDocumentFailure("virtual-pdf-empty-payload", emptyDetail);
            }

            // The test is strictly greater than, so a payload of exactly 83886080 bytes passes.
            if (documentBytes.Length > 83886080L)
            {
                string tooLargeDetail = "virtual-pdf-payload-too-large bytes=" + documentBytes.Length.ToString();
                await AppendRetrieveDiagnosticAsync("unavailable", criteria, image, tooLargeDetail, null);
                return CreateGeneratedSourceDocumentFailure("virtual-pdf-payload-too-large", tooLargeDetail);
            }

            // Runs after the empty check, so HasPdfHeader is only called with at least one byte.
            if (!HasPdfHeader(documentBytes))
            {
                string invalidHeaderDetail = "virtual-pdf-invalid-payload-header bytes=" + documentBytes.Length.ToString();
                await AppendRetrieveDiagnosticAsync("unavailable", criteria, image, invalidHeaderDetail, null);
                return CreateGeneratedSourceDocumentFailure("virtual-pdf-invalid-payload-header", invalidHeaderDetail);
            }

            // The digest is computed from the same array that is returned, so hash and payload
            // always match; a null normalized file type is recorded as "(none)".
            return CreateGeneratedSourceDocumentSuccess(
                new GeneratedDicomSourceDocument
                {
                    DocumentBytes = documentBytes,
                    SourceUrlKind = "hd",
                    SourceUrlState = sourceUrlState,
                    SourceFileType = NormalizeText(sourceFile.FileType) ?? "(none)",
                    SourceFileLength = sourceFileLength,
                    SourceContentSha256 = ComputeSha256Hex(documentBytes)
                });
        }
    }
}
