/*
 * Turns cloud-held PDF and TIFF images into generated DICOM files in the app's image inbox folder,
 * and separately fetches a cloud-backed local cache file for an image. Both materializers follow
 * the same order: check eligibility, skip instances outside the requested series, reuse an
 * existing generated file if one is found, load the source, build and save a dataset, record a
 * source fingerprint, then read the saved file back to verify its UIDs and payload before
 * reporting success. Expected failures are written to the retrieve diagnostics and returned as
 * failure results carrying a code and a detail string. Exceptions inside each method's try block
 * become failure results too, but the PDF source load sits outside its try block.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;
using BitMiracle.LibTiff.Classic;
using FellowOakDicom;
using FellowOakDicom.IO.Writer;
using FellowOakDicom.Imaging;
using FellowOakDicom.Imaging.Codec;
using Windows.Storage;

namespace AlbeRo.Classes
{
    internal sealed partial class CloudDicomRetrieveMaterializationService
    {
        /// <summary>
        /// Gives callers a single null check. A null file from the load manager and an exception
        /// are both logged and turned into null. hdUrlState is used only in the diagnostic text.
        /// </summary>
        private static async Task<StorageFile> TryDownloadCloudBackedLocalCacheFileAsync(
            AlbeRo.Entities.Img image,
            LocalDicomRetrieveCriteria criteria,
            string hdUrlState)
        {
            try
            {
                var cachedFile = await new ImgLoadMgr().EnsureLocalCacheFileAsync(image.HdImgUrl, false).ConfigureAwait(false);
                if (cachedFile == null)
                {
                    // Logged as "unavailable", while the catch below logs "error", so a download
                    // that returned nothing can be told apart from one that threw.
                    await AppendRetrieveDiagnosticAsync(
                        "unavailable",
                        criteria,
                        image,
                        "cloud-download-failed hdUrlState=" + hdUrlState);
                    return null;
                }

                return cachedFile;
            }
            catch (Exception ex)
            {
                await AppendRetrieveDiagnosticAsync(
                    "error",
                    criteria,
                    image,
                    "cloud-download-exception hdUrlState=" + hdUrlState,
                    ex);
                return null;
            }
        }

        /// <summary>
        /// Returns a success result built either from an existing generated file or from a newly
        /// written one. The existing-file branch reports zero for both byte counts and
        /// "generated-cache-existing" as the source kind. A new file reports the source file length
        /// for both counts and the source URL kind.
        /// </summary>
        private static async Task<GeneratedDicomMaterializationResult> TryMaterializeEncapsulatedPdfAsync(
            AlbeRo.Entities.Patient patient,
            AlbeRo.Entities.Img image,
            CloudImageDicomIdentity identity,
            LocalDicomRetrieveCriteria criteria,
            string hdUrlState)
        {
            // Ineligible images are logged as "unavailable", while a series mismatch below is
            // logged as "skip".
            if (!CanGenerateEncapsulatedPdfDicom(image, identity))
            {
                var skipDetail = "virtual-pdf-not-eligible fileType=" + NormalizeText(image?.FileType);
                await AppendRetrieveDiagnosticAsync("unavailable", criteria, image, skipDetail);
                return CreateGeneratedMaterializationFailure("virtual-pdf-not-eligible", skipDetail);
            }

            // Generation happens only for an instance in the requested series. Criteria may be
            // null, and the requested UID passed in is then null; how that compares is left to
            // MatchesRequestedUid.
            if (!MatchesRequestedUid(identity.SeriesInstanceUid, criteria?.SeriesInstanceUid))
            {
                var skipDetail = "virtual-pdf-series-does-not-match-requested-series seriesInstanceUid=" + identity.SeriesInstanceUid;
                await AppendRetrieveDiagnosticAsync("skip", criteria, image, skipDetail);
                return CreateGeneratedMaterializationFailure("virtual-pdf-series-does-not-match-requested-series", skipDetail);
            }

            // A file found here short-circuits generation. Its result is filled from the cloud
            // identity rather than read back from disk, and it assumes Explicit VR Little Endian
            // and instance number 1.
            var existingFile = await TryGetExistingGeneratedDicomAsync(patient, image, identity, criteria);
            if (existingFile != null)
            {
                var existingMaterialization = new GeneratedDicomMaterialization
                {
                    SopInstanceUid = identity.SopInstanceUid,
                    StudyInstanceUid = identity.StudyInstanceUid,
                    SeriesInstanceUid = identity.SeriesInstanceUid,
                    SopClassUid = ResolveGeneratedSopClassUid(identity),
                    TransferSyntaxUid = DicomTransferSyntax.ExplicitVRLittleEndian.UID.UID,
                    FilePath = existingFile.Path,
                    InstanceNumber = 1,
                    Detail = "imageId=" + image.Id + " generatedCache=existing identity=" + BuildGeneratedIdentityKind(identity),
                    IsVirtualEncapsulatedPdf = true
                };
                return CreateGeneratedMaterializationSuccess(
                    existingMaterialization,
                    0,
                    0,
                    "generated-cache-existing");
            }

            // The source is loaded before any target file is created, so a missing source leaves
            // no new file in the inbox.
            var sourceDocumentResult = await TryLoadEncapsulatedPdfSourceAsync(image, criteria, hdUrlState);
            if (sourceDocumentResult == null || sourceDocumentResult.Source == null)
            {
                // When the loader gave no result, or a blank code or detail, generic PDF fallback
                // text is used instead.
                return CreateGeneratedMaterializationFailure(
                    sourceDocumentResult == null || string.IsNullOrWhiteSpace(sourceDocumentResult.FailureCode)
                        ? "virtual-pdf-source-unavailable"
                        : sourceDocumentResult.FailureCode,
                    sourceDocumentResult == null || string.IsNullOrWhiteSpace(sourceDocumentResult.FailureDetail)
                        ? "Virtual PDF source was unavailable."
                        : sourceDocumentResult.FailureDetail);
            }
            var sourceDocument = sourceDocumentResult.Source;

            StorageFile targetFile = null;
            try
            {
                var generatedFileName = BuildGeneratedDicomFileName(image.Id);
                var imagingPartition = App.aImgInboxFolder;
                // ReplaceExisting overwrites whatever file already has this name rather than
                // failing on the collision.
                targetFile = await imagingPartition.CreateFileAsync(
                    generatedFileName,
                    CreationCollisionOption.ReplaceExisting);

                var dataset = BuildEncapsulatedPdfDicomDataset(
                    patient,
                    image,
                    identity,
                    sourceDocument);

                var dicomFile = new DicomFile(dataset);
                // The save is synchronous, and it must finish before the file is read back for
                // verification below.
                dicomFile.Save(targetFile.Path);
                // The fingerprint is recorded before verification, using the document byte length,
                // or 0 when DocumentBytes is null. A file that then fails verification keeps its
                // fingerprint entry.
                await AppendGeneratedDicomSourceFingerprintAsync(
                    image,
                    (ulong)(sourceDocument.DocumentBytes?.Length ?? 0));

                // Reads back the saved file. It requires the study, series and SOP instance UIDs
                // to equal the requested identity ignoring case, and the SOP class to equal the
                // resolved one. It also checks that the encapsulated payload fits the source byte
                // length. Any mismatch returns a failure, and the written file is left on disk.
                var materializedIdentity = TryReadMaterializedDicomIdentity(targetFile.Path);
                if (materializedIdentity == null ||
                    !string.Equals(materializedIdentity.StudyInstanceUid, identity.StudyInstanceUid, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(materializedIdentity.SeriesInstanceUid, identity.SeriesInstanceUid, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(materializedIdentity.SopInstanceUid, identity.SopInstanceUid, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(materializedIdentity.SopClassUid, ResolveGeneratedSopClassUid(identity), StringComparison.OrdinalIgnoreCase) ||
                    !EncapsulatedPdfPayloadLooksValid(targetFile.Path, sourceDocument.DocumentBytes.Length))
                {
                    await AppendRetrieveDiagnosticAsync(
                        "unavailable",
                        criteria,
                        image,
                        "virtual-pdf-identity-verification-failed path=" + (targetFile == null ? "" : targetFile.Path));
                    return CreateGeneratedMaterializationFailure(
                        "virtual-pdf-identity-verification-failed",
                        "virtual-pdf-identity-verification-failed path=" + (targetFile == null ? "" : targetFile.Path));
                }

                // Success values come from the file as read back, not from the requested identity,
                // so the transfer syntax and instance number reflect what was actually saved.
                var materialization = new GeneratedDicomMaterialization
                {
                    SopInstanceUid = materializedIdentity.SopInstanceUid,
                    StudyInstanceUid = materializedIdentity.StudyInstanceUid,
                    SeriesInstanceUid = materializedIdentity.SeriesInstanceUid,
                    SopClassUid = materializedIdentity.SopClassUid,
                    TransferSyntaxUid = materializedIdentity.TransferSyntaxUid,
                    FilePath = targetFile.Path,
                    InstanceNumber = materializedIdentity.InstanceNumber,
                    Detail = "imageId=" + image.Id +
                        " generatedCache=new" +
                        " sourceUrl=" + sourceDocument.SourceUrlKind +
                        " identity=" + BuildGeneratedIdentityKind(identity) +
                        " sourceFileType=" + sourceDocument.SourceFileType +
                        " bytes=" + sourceDocument.DocumentBytes.Length,
                    IsVirtualEncapsulatedPdf = true
                };
                return CreateGeneratedMaterializationSuccess(
                    materialization,
                    sourceDocument.SourceFileLength,
                    sourceDocument.SourceFileLength,
                    sourceDocument.SourceUrlKind);
            }
            catch (Exception ex)
            {
                // Covers file creation, dataset building, saving, fingerprinting and verification.
                // The exception message becomes the failure detail.
                await AppendRetrieveDiagnosticAsync(
                    "error",
                    criteria,
                    image,
                    "virtual-pdf-exception",
                    ex);
                return CreateGeneratedMaterializationFailure("virtual-pdf-exception", ex.Message);
            }
        }

        /// <summary>
        /// Follows the same sequence as the PDF path, with these differences: loading the source
        /// runs inside the try block, so a loader exception becomes "tiff-exception". The
        /// fingerprint and payload check use the encoded frame length. The success result reports
        /// the frame length and the source TIFF length separately.
        /// </summary>
        private static async Task<GeneratedDicomMaterializationResult> TryMaterializeTiffAsync(
            AlbeRo.Entities.Patient patient,
            AlbeRo.Entities.Img image,
            CloudImageDicomIdentity identity,
            LocalDicomRetrieveCriteria criteria,
            string hdUrlState)
        {
            // Ineligible images are logged as "unavailable". A series mismatch is logged as
            // "skip", as in the PDF path.
            if (!CanGenerateTiffDicom(image, identity))
            {
                var skipDetail = "tiff-not-eligible fileType=" + NormalizeText(image?.FileType);
                await AppendRetrieveDiagnosticAsync("unavailable", criteria, image, skipDetail);
                return CreateGeneratedMaterializationFailure("tiff-not-eligible", skipDetail);
            }

            if (!MatchesRequestedUid(identity.SeriesInstanceUid, criteria?.SeriesInstanceUid))
            {
                var skipDetail = "tiff-series-does-not-match-requested-series seriesInstanceUid=" + identity.SeriesInstanceUid;
                await AppendRetrieveDiagnosticAsync("skip", criteria, image, skipDetail);
                return CreateGeneratedMaterializationFailure("tiff-series-does-not-match-requested-series", skipDetail);
            }

            // An existing generated file is reused unverified, with Explicit VR Little Endian,
            // instance number 1 and IsTiff set. Both byte counts are zero in this case.
            var existingFile = await TryGetExistingGeneratedDicomAsync(patient, image, identity, criteria);
            if (existingFile != null)
            {
                var existingMaterialization = new GeneratedDicomMaterialization
                {
                    SopInstanceUid = identity.SopInstanceUid,
                    StudyInstanceUid = identity.StudyInstanceUid,
                    SeriesInstanceUid = identity.SeriesInstanceUid,
                    SopClassUid = ResolveGeneratedSopClassUid(identity),
                    TransferSyntaxUid = DicomTransferSyntax.ExplicitVRLittleEndian.UID.UID,
                    FilePath = existingFile.Path,
                    InstanceNumber = 1,
                    Detail = "imageId=" + image.Id + " generatedCache=existing identity=" + BuildGeneratedIdentityKind(identity),
                    IsTiff = true
                };
                return CreateGeneratedMaterializationSuccess(
                    existingMaterialization,
                    0,
                    0,
                    "generated-cache-existing");
            }

            StorageFile targetFile = null;
            try
            {
                // Loading happens before the target file is created, so an unavailable TIFF source
                // leaves no new file in the inbox.
                var sourceImageResult = await TryLoadTiffSourceImageAsync(image, criteria, hdUrlState);
                if (sourceImageResult == null || sourceImageResult.Source == null)
                {
                    // When the loader gave no result, or a blank code or detail, generic TIFF
                    // fallback text is used.
                    return CreateGeneratedMaterializationFailure(
                        sourceImageResult == null || string.IsNullOrWhiteSpace(sourceImageResult.FailureCode)
                            ? "tiff-source-unavailable"
                            : sourceImageResult.FailureCode,
                        sourceImageResult == null || string.IsNullOrWhiteSpace(sourceImageResult.FailureDetail)
                            ? "TIFF source was unavailable."
                            : sourceImageResult.FailureDetail);
                }
                var sourceImage = sourceImageResult.Source;

                var generatedFileName = BuildGeneratedDicomFileName(image.Id);
                var imagingPartition = App.aImgInboxFolder;
                // ReplaceExisting lets a regeneration overwrite a file of the same name.
                targetFile = await imagingPartition.CreateFileAsync(
                    generatedFileName,
                    CreationCollisionOption.ReplaceExisting);

                var dataset = BuildTiffDicomDataset(
                    patient,
                    image,
                    identity,
                    sourceImage);

                var dicomFile = new DicomFile(dataset);
                dicomFile.Save(targetFile.Path);
                // The fingerprint value is the encoded frame length, cast to ulong, rather than
                // the source file size.
                await AppendGeneratedDicomSourceFingerprintAsync(
                    image,
                    (ulong)sourceImage.EncodedFrameLength);

                // Uses the same UID checks as the PDF path. The payload check here compares
                // against the encoded frame length that was written into the dataset.
                var materializedIdentity = TryReadMaterializedDicomIdentity(targetFile.Path);
                if (materializedIdentity == null ||
                    !string.Equals(materializedIdentity.StudyInstanceUid, identity.StudyInstanceUid, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(materializedIdentity.SeriesInstanceUid, identity.SeriesInstanceUid, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(materializedIdentity.SopInstanceUid, identity.SopInstanceUid, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(materializedIdentity.SopClassUid, ResolveGeneratedSopClassUid(identity), StringComparison.OrdinalIgnoreCase) ||
                    !TiffPayloadLooksValid(targetFile.Path, sourceImage.EncodedFrameLength))
                {
                    await AppendRetrieveDiagnosticAsync(
                        "unavailable",
                        criteria,
                        image,
                        "tiff-identity-verification-failed path=" + (targetFile == null ? "" : targetFile.Path));
                    return CreateGeneratedMaterializationFailure(
                        "tiff-identity-verification-failed",
                        "tiff-identity-verification-failed path=" + (targetFile == null ? "" : targetFile.Path));
                }

                // Detail records the photometric interpretation, the source series and SOP UIDs,
                // and the frame size, for example "frameSize=512x512" for a 512 by 512 frame.
                // ImplicitTiffMetadataApplied passes on whether the loader filled in metadata
                // implicitly.
                var materialization = new GeneratedDicomMaterialization
                {
                    SopInstanceUid = materializedIdentity.SopInstanceUid,
                    StudyInstanceUid = materializedIdentity.StudyInstanceUid,
                    SeriesInstanceUid = materializedIdentity.SeriesInstanceUid,
                    SopClassUid = materializedIdentity.SopClassUid,
                    TransferSyntaxUid = materializedIdentity.TransferSyntaxUid,
                    FilePath = targetFile.Path,
                    InstanceNumber = materializedIdentity.InstanceNumber,
                    Detail = "imageId=" + image.Id +
                        " generatedCache=new" +
                        " photometricInterpretation=" + sourceImage.PhotometricInterpretation +
                        " identity=" + BuildGeneratedIdentityKind(identity) +
                        " sourceSeriesInstanceUid=" + sourceImage.SourceSeriesInstanceUid +
                        " sourceSopInstanceUid=" + sourceImage.SourceSopInstanceUid +
                        " frameSize=" + sourceImage.PixelWidth + "x" + sourceImage.PixelHeight,
                    IsTiff = true,
                    ImplicitTiffMetadataApplied = sourceImage.ImplicitMetadataApplied
                };
                // The first byte count is the encoded frame length and the second is the original
                // TIFF file length. These can differ, because the frame is stored in its encoded
                // form rather than as the whole source file.
                return CreateGeneratedMaterializationSuccess(
                    materialization,
                    (ulong)sourceImage.EncodedFrameLength,
                    (ulong)sourceImage.SourceTiffFileLength,
                    sourceImage.SourceDocumentUrlKind);
            }
            catch (Exception ex)
            {
                // Any failure after the series check, from loading through verification, ends here
                // and is reported with the exception message as its detail.
                await AppendRetrieveDiagnosticAsync(
                    "error",
                    criteria,
                    image,
                    "tiff-exception",
                    ex);
                return CreateGeneratedMaterializationFailure("tiff-exception", ex.Message);
            }
        }
    }
}
