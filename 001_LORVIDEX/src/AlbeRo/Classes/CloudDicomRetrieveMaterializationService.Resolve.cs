using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AlbeRo.Entities;
using FellowOakDicom;
using FellowOakDicom.Imaging;
using FellowOakDicom.IO.Buffer;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The members the cloud materialisation's pieces call (TryMaterializeAsync, the PDF/TIFF/bitmap wrappers and the directory
    /// export): the instance, the candidate patients of a study, the cloud identity of an image, the wrapper dispatch, the reuse
    /// of a file already generated and the datasets of the generated objects. The DradeZa.WinRT piece held them for another
    /// version (a local SQLite copy of the cloud); the sound ones are carried here onto this version's ApiService reads.
    /// </summary>
    internal sealed partial class CloudDicomRetrieveMaterializationService
    {
        private const int MaxCandidatePatients = 12;
        private const int MaxCandidateImagesPerPatient = 80;

        public static CloudDicomRetrieveMaterializationService Instance => sInstance.Value;

        private CloudDicomRetrieveMaterializationService()
        {
        }

        /// <summary>One image made into a DICOM file for a directory export (its DICOM original when the cloud has one, else a generated wrapper).</summary>
        public async Task<LocalDicomDirectoryExportMaterializationResult> MaterializeImageForDirectoryExportAsync(Patient patient, Img image)
        {
            if (patient == null || image == null || image.Id == Guid.Empty)
            {
                return CreateDirectoryMaterializationFailure("input-missing", "patient-and-image-are-required");
            }

            CloudImageDicomIdentity identity = await TryLoadCloudImageIdentityAsync(patient, image, null).ConfigureAwait(false);
            if (identity == null || NormalizeText(identity.SopInstanceUid) == null)
            {
                return CreateDirectoryMaterializationFailure("study-identity-missing", null);
            }

            string hdUrlState = LocalDicomRepositoryService.DescribeCloudHdUrlDiagnosticState(image.HdImgUrl);
            if (string.Equals(NormalizeText(image.FileType), "DCM", StringComparison.OrdinalIgnoreCase) && IsDownloadableCloudOriginal(hdUrlState))
            {
                StorageFile original = await TryEnsureLocalOriginalAsync(image, null, hdUrlState).ConfigureAwait(false);
                MaterializedDicomIdentity fileIdentity = original == null ? null : TryReadMaterializedDicomIdentity(original.Path);
                if (fileIdentity != null && MatchesVerifiedFileIdentity(null, identity, fileIdentity))
                {
                    return CreateDirectoryMaterializationSuccess(new LocalDicomRetrieveInstance
                    {
                        StudyInstanceUid = fileIdentity.StudyInstanceUid,
                        SeriesInstanceUid = fileIdentity.SeriesInstanceUid,
                        SopInstanceUid = fileIdentity.SopInstanceUid,
                        SopClassUid = fileIdentity.SopClassUid,
                        TransferSyntaxUid = fileIdentity.TransferSyntaxUid,
                        InstanceNumber = fileIdentity.InstanceNumber,
                        FilePath = original.Path,
                        ResultSource = "unified-cloud",
                        RetrieveAvailability = "cloud-materialized",
                        MaterializationDetail = "imageId=" + image.Id + " hdUrlState=" + hdUrlState
                    });
                }
            }

            GeneratedDicomMaterializationResult generated = await TryGenerateWrappedDicomAsync(patient, image, identity, null, hdUrlState).ConfigureAwait(false);
            GeneratedDicomMaterialization materialization = generated?.Materialization;
            if (materialization == null)
            {
                return CreateDirectoryMaterializationFailure(
                    generated?.FailureCode ?? "materialization-failed",
                    generated?.FailureDetail);
            }

            return CreateDirectoryMaterializationSuccess(new LocalDicomRetrieveInstance
            {
                StudyInstanceUid = materialization.StudyInstanceUid,
                SeriesInstanceUid = materialization.SeriesInstanceUid,
                SopInstanceUid = materialization.SopInstanceUid,
                SopClassUid = materialization.SopClassUid,
                TransferSyntaxUid = materialization.TransferSyntaxUid,
                InstanceNumber = materialization.InstanceNumber,
                FilePath = materialization.FilePath,
                ResultSource = "unified-cloud",
                RetrieveAvailability = materialization.IsVirtualEncapsulatedPdf
                    ? "virtual-encapsulated-pdf-dicom"
                    : materialization.IsVirtualGenerated ? "virtual-generated-dicom" : "generated-dicom",
                MaterializationDetail = materialization.Detail
            });
        }

        private static LocalDicomDirectoryExportMaterializationResult CreateDirectoryMaterializationSuccess(LocalDicomRetrieveInstance instance)
        {
            return new LocalDicomDirectoryExportMaterializationResult { Instance = instance };
        }

        private static LocalDicomDirectoryExportMaterializationResult CreateDirectoryMaterializationFailure(string failureCode, string failureDetail)
        {
            return new LocalDicomDirectoryExportMaterializationResult
            {
                FailureCode = NormalizeText(failureCode) ?? "materialization-failed",
                FailureDetail = NormalizeText(failureDetail)
            };
        }

        /// <summary>The cloud patients a study was found for by the cloud C-FIND (CloudDicomQueryService remembers them per study).</summary>
        private Task<IReadOnlyList<Guid>> LoadCandidatePatientIdsAsync(string studyInstanceUid)
        {
            return Task.FromResult(CloudDicomQueryService.Instance.GetRememberedPatientIdsForStudy(studyInstanceUid));
        }

        private static bool IsCandidateCloudImage(Img image)
        {
            return image != null && image.Id != Guid.Empty && !image.IsHidden && !image.IsDirty;
        }

        /// <summary>
        /// The DICOM identity of a cloud image: the cloud's (dicomtags) for a DICOM original, else the stable virtual identity
        /// of a picture or PDF that can be wrapped; null when the image cannot be offered as DICOM.
        /// </summary>
        private static async Task<CloudImageDicomIdentity> TryLoadCloudImageIdentityAsync(Patient patient, Img image, LocalDicomRetrieveCriteria criteria)
        {
            if (patient == null || image == null || image.Id == Guid.Empty)
            {
                return null;
            }

            if (string.Equals(NormalizeText(image.FileType), "DCM", StringComparison.OrdinalIgnoreCase))
            {
                DicomImageIdentity cloud = LocalDicomRepositoryService.TryGetCachedCloudIdentity(image.Id, allowNegative: false);
                if (cloud == null)
                {
                    try
                    {
                        cloud = await ApiService.Instance.GetDicomImageIdentityAsync(image.Id).ConfigureAwait(false);
                        LocalDicomRepositoryService.RememberCloudIdentityAnswer(image.Id, cloud, "DicomRetrieve");
                    }
                    catch (Exception ex)
                    {
                        await AppendRetrieveDiagnosticAsync("error", criteria, image, "dicomtags-exception", ex).ConfigureAwait(false);
                        return null;
                    }
                }

                if (NormalizeText(cloud?.StudyInstanceUid) == null || NormalizeText(cloud?.SopInstanceUid) == null)
                {
                    await AppendRetrieveDiagnosticAsync("unavailable", criteria, image, "dicomtags-missing-uids", null).ConfigureAwait(false);
                    return null;
                }

                return new CloudImageDicomIdentity
                {
                    StudyInstanceUid = NormalizeText(cloud.StudyInstanceUid),
                    SeriesInstanceUid = NormalizeText(cloud.SeriesInstanceUid),
                    SopInstanceUid = NormalizeText(cloud.SopInstanceUid),
                    SopClassUid = NormalizeText(cloud.SopClassUid),
                    SourceFileType = "DCM"
                };
            }

            return await TryResolveVirtualDicomIdentityAsync(patient, image, criteria).ConfigureAwait(false);
        }

        /// <summary>Wraps a cloud image that has no DICOM original: a PDF as Encapsulated PDF, a TIFF or a picture as a secondary capture.</summary>
        private static async Task<GeneratedDicomMaterializationResult> TryGenerateWrappedDicomAsync(
            Patient patient, Img image, CloudImageDicomIdentity identity, LocalDicomRetrieveCriteria criteria, string hdUrlState)
        {
            if (patient == null || image == null || identity == null)
            {
                return CreateGeneratedMaterializationFailure("input-missing", "patient-image-and-identity-are-required");
            }

            if (CanGenerateEncapsulatedPdfDicom(image, identity))
            {
                return await TryMaterializeEncapsulatedPdfAsync(patient, image, identity, criteria, hdUrlState).ConfigureAwait(false);
            }

            if (CanGenerateTiffDicom(image, identity))
            {
                return await TryMaterializeTiffAsync(patient, image, identity, criteria, hdUrlState).ConfigureAwait(false);
            }

            if (!MatchesRequestedUid(identity.SeriesInstanceUid, criteria?.SeriesInstanceUid))
            {
                string skipDetail = "generated-series-does-not-match-requested-series seriesInstanceUid=" + identity.SeriesInstanceUid;
                await AppendRetrieveDiagnosticAsync("skip", criteria, image, skipDetail, null).ConfigureAwait(false);
                return CreateGeneratedMaterializationFailure("generated-series-does-not-match-requested-series", skipDetail);
            }

            StorageFile existingFile = await TryGetExistingGeneratedDicomAsync(patient, image, identity, criteria).ConfigureAwait(false);
            if (existingFile != null)
            {
                return CreateGeneratedMaterializationSuccess(
                    new GeneratedDicomMaterialization
                    {
                        SopInstanceUid = identity.SopInstanceUid,
                        StudyInstanceUid = identity.StudyInstanceUid,
                        SeriesInstanceUid = identity.SeriesInstanceUid,
                        SopClassUid = ResolveGeneratedSopClassUid(identity),
                        TransferSyntaxUid = DicomTransferSyntax.ExplicitVRLittleEndian.UID.UID,
                        FilePath = existingFile.Path,
                        InstanceNumber = 1,
                        Detail = "imageId=" + image.Id + " generatedCache=existing identity=" + BuildGeneratedIdentityKind(identity),
                        IsVirtualGenerated = identity.IsVirtualGenerated
                    },
                    0,
                    0,
                    "generated-cache-existing");
            }

            GeneratedDicomSourceImageResult sourceResult = await TryExtractGeneratedBitmapSourceAsync(image, criteria, hdUrlState).ConfigureAwait(false);
            if (sourceResult?.Source == null)
            {
                return CreateGeneratedMaterializationFailure(
                    sourceResult?.FailureCode ?? "generated-wrapper-source-unavailable",
                    sourceResult?.FailureDetail);
            }

            GeneratedDicomSourceImage source = sourceResult.Source;
            StorageFile targetFile = null;
            try
            {
                targetFile = await App.aImgInboxFolder.CreateFileAsync(BuildGeneratedDicomFileName(image.Id), CreationCollisionOption.ReplaceExisting);
                new DicomFile(BuildGeneratedDicomDataset(patient, image, identity, source)).Save(targetFile.Path);
                await AppendGeneratedDicomSourceFingerprintAsync(image, source.SourceFileLength).ConfigureAwait(false);

                MaterializedDicomIdentity written = TryReadMaterializedDicomIdentity(targetFile.Path);
                if (written == null
                    || !string.Equals(written.StudyInstanceUid, identity.StudyInstanceUid, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(written.SeriesInstanceUid, identity.SeriesInstanceUid, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(written.SopInstanceUid, identity.SopInstanceUid, StringComparison.OrdinalIgnoreCase))
                {
                    string failed = "generated-identity-verification-failed path=" + targetFile.Path;
                    await AppendRetrieveDiagnosticAsync("unavailable", criteria, image, failed, null).ConfigureAwait(false);
                    return CreateGeneratedMaterializationFailure("generated-identity-verification-failed", failed);
                }

                return CreateGeneratedMaterializationSuccess(
                    new GeneratedDicomMaterialization
                    {
                        SopInstanceUid = written.SopInstanceUid,
                        StudyInstanceUid = written.StudyInstanceUid,
                        SeriesInstanceUid = written.SeriesInstanceUid,
                        SopClassUid = written.SopClassUid,
                        TransferSyntaxUid = written.TransferSyntaxUid,
                        FilePath = targetFile.Path,
                        InstanceNumber = written.InstanceNumber,
                        Detail = "imageId=" + image.Id + " generatedCache=new sourceUrl=" + source.SourceUrlKind
                            + " identity=" + BuildGeneratedIdentityKind(identity) + " sourceFileType=" + source.SourceFileType
                            + " frameSize=" + source.Columns + "x" + source.Rows,
                        IsVirtualGenerated = identity.IsVirtualGenerated
                    },
                    source.SourceFileLength,
                    source.SourceFileLength,
                    source.SourceUrlKind);
            }
            catch (Exception ex)
            {
                await AppendRetrieveDiagnosticAsync("error", criteria, image, "generated-wrapper-exception path=" + targetFile?.Path, ex).ConfigureAwait(false);
                return CreateGeneratedMaterializationFailure("generated-wrapper-exception", ex.Message);
            }
        }

        private static Task<GeneratedDicomSourceDocumentResult> TryLoadEncapsulatedPdfSourceAsync(Img image, LocalDicomRetrieveCriteria criteria, string hdUrlState)
        {
            return LoadHdPdfSourceDocumentAsync(image, criteria, hdUrlState);
        }

        /// <summary>
        /// The object generated earlier for this image, when it is still this image's (its identity, DradeZa provenance and
        /// patient/time elements match); null otherwise.
        /// </summary>
        private static async Task<StorageFile> TryGetExistingGeneratedDicomAsync(Patient patient, Img image, CloudImageDicomIdentity identity, LocalDicomRetrieveCriteria criteria)
        {
            try
            {
                IStorageItem item = await App.aImgInboxFolder.TryGetItemAsync(BuildGeneratedDicomFileName(image.Id));
                if (!(item is StorageFile file))
                {
                    return null;
                }

                MaterializedDicomIdentity existing = TryReadMaterializedDicomIdentity(file.Path);
                if (existing != null
                    && string.Equals(existing.StudyInstanceUid, identity.StudyInstanceUid, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(existing.SeriesInstanceUid, identity.SeriesInstanceUid, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(existing.SopInstanceUid, identity.SopInstanceUid, StringComparison.OrdinalIgnoreCase)
                    && ExistingGeneratedProvenanceMatches(file.Path, image)
                    && ExistingGeneratedMetadataMatches(file.Path, patient, image))
                {
                    await AppendRetrieveDiagnosticAsync("generated-cache", criteria, image, "existing-generated-dicom-reused path=" + file.Path, null).ConfigureAwait(false);
                    return file;
                }
            }
            catch (Exception ex)
            {
                await AppendRetrieveDiagnosticAsync("error", criteria, image, "existing-generated-dicom-check-exception", ex).ConfigureAwait(false);
            }

            return null;
        }

        /// <summary>The file carries this app's provenance block for this image with a SHA-256 source fingerprint.</summary>
        private static bool ExistingGeneratedProvenanceMatches(string filePath, Img image)
        {
            try
            {
                DicomDataset dataset = DicomFile.Open(filePath, Encoding.UTF8).Dataset;
                return DicomStringTagMatches(dataset, BuildDradeZaProvenanceTag(LocalDicomDradeZaProvenance.CreatorElement), LocalDicomDradeZaProvenance.PrivateCreator)
                    && DicomStringTagMatches(dataset, BuildDradeZaProvenanceTag(LocalDicomDradeZaProvenance.SchemaVersionElement), LocalDicomDradeZaProvenance.SchemaVersionValue)
                    && DicomStringTagMatches(dataset, BuildDradeZaProvenanceTag(LocalDicomDradeZaProvenance.SourceSystemElement), LocalDicomDradeZaProvenance.SourceSystemValue)
                    && DicomStringTagMatches(dataset, BuildDradeZaProvenanceTag(LocalDicomDradeZaProvenance.UnifiedImageIdElement), image.Id.ToString())
                    && DicomStringTagMatches(dataset, BuildDradeZaProvenanceTag(LocalDicomDradeZaProvenance.SourceFingerprintAlgorithmElement), LocalDicomDradeZaProvenance.SourceFingerprintAlgorithmValue)
                    && IsSha256Hex(GetDicomString(dataset, BuildDradeZaProvenanceTag(LocalDicomDradeZaProvenance.SourceFingerprintValueElement)));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>The file's patient and date/time elements are what the image and patient give now.</summary>
        private static bool ExistingGeneratedMetadataMatches(string filePath, Patient patient, Img image)
        {
            try
            {
                DicomDataset dataset = DicomFile.Open(filePath, Encoding.UTF8).Dataset;
                DateTimeOffset? imageTime = GetImageDateTime(image);
                string imageDate = imageTime?.ToString("yyyyMMdd") ?? string.Empty;
                string imageTimeText = imageTime?.ToString("HHmmss") ?? string.Empty;
                return DicomStringTagMatches(dataset, DicomTag.PatientID, TrimDicomText(BuildPatientId(patient, image), 64))
                    && DicomStringTagMatches(dataset, DicomTag.PatientName, TrimDicomText(BuildPatientName(patient, image), 64))
                    && DicomOptionalStringTagMatches(dataset, DicomTag.PatientBirthDate, BuildPatientBirthDate(patient, image))
                    && DicomOptionalStringTagMatches(dataset, DicomTag.PatientSex, BuildPatientSex(patient, image))
                    && DicomStringTagMatches(dataset, DicomTag.StudyDate, imageDate)
                    && DicomStringTagMatches(dataset, DicomTag.StudyTime, imageTimeText)
                    && DicomStringTagMatches(dataset, DicomTag.ContentDate, imageDate)
                    && DicomStringTagMatches(dataset, DicomTag.ContentTime, imageTimeText);
            }
            catch
            {
                return false;
            }
        }

        private static bool DicomStringTagMatches(DicomDataset dataset, DicomTag tag, string expectedValue)
        {
            return string.Equals(GetDicomString(dataset, tag) ?? string.Empty, NormalizeText(expectedValue) ?? string.Empty, StringComparison.Ordinal);
        }

        private static bool DicomOptionalStringTagMatches(DicomDataset dataset, DicomTag tag, string expectedValue)
        {
            string expected = NormalizeText(expectedValue);
            string actual = GetDicomString(dataset, tag);
            return expected == null ? actual == null : string.Equals(actual, expected, StringComparison.Ordinal);
        }

        private static string GetDicomString(DicomDataset dataset, DicomTag tag)
        {
            if (dataset == null || !dataset.Contains(tag))
            {
                return null;
            }

            try
            {
                return NormalizeText(dataset.GetSingleValueOrDefault<string>(tag, null));
            }
            catch
            {
                return null;
            }
        }

        private static bool IsSha256Hex(string value)
        {
            return value != null && value.Length == 64 && value.All(Uri.IsHexDigit);
        }

        private static GeneratedDicomMaterializationResult CreateGeneratedMaterializationSuccess(
            GeneratedDicomMaterialization materialization, ulong sourceFileLength, ulong sourceBytesRead, string sourceUrlKind)
        {
            return new GeneratedDicomMaterializationResult
            {
                Materialization = materialization,
                SourceFileLength = sourceFileLength,
                SourceBytesRead = sourceBytesRead,
                SourceUrlKind = NormalizeText(sourceUrlKind)
            };
        }

        private static GeneratedDicomMaterializationResult CreateGeneratedMaterializationFailure(string failureCode, string failureDetail)
        {
            return new GeneratedDicomMaterializationResult
            {
                FailureCode = NormalizeText(failureCode) ?? "materialization-failed",
                FailureDetail = NormalizeText(failureDetail)
            };
        }

        private static GeneratedDicomSourceImageResult CreateGeneratedSourceImageSuccess(GeneratedDicomSourceImage source)
        {
            return new GeneratedDicomSourceImageResult { Source = source };
        }

        private static GeneratedDicomSourceImageResult CreateGeneratedSourceImageFailure(string failureCode, string failureDetail)
        {
            return new GeneratedDicomSourceImageResult
            {
                FailureCode = NormalizeText(failureCode) ?? "generated-wrapper-source-unavailable",
                FailureDetail = NormalizeText(failureDetail)
            };
        }

        private static GeneratedDicomSourceDocumentResult CreateGeneratedSourceDocumentSuccess(GeneratedDicomSourceDocument source)
        {
            return new GeneratedDicomSourceDocumentResult { Source = source };
        }

        private static GeneratedDicomSourceDocumentResult CreateGeneratedSourceDocumentFailure(string failureCode, string failureDetail)
        {
            return new GeneratedDicomSourceDocumentResult
            {
                FailureCode = NormalizeText(failureCode) ?? "virtual-pdf-source-unavailable",
                FailureDetail = NormalizeText(failureDetail)
            };
        }

        /// <summary>The elements every generated object carries: identity, patient, dates and times, series/instance numbers, origin.</summary>
        private static DicomDataset BuildGeneratedDicomBaseDataset(Patient patient, Img image, CloudImageDicomIdentity identity, string modality)
        {
            DateTimeOffset? imageTime = GetImageDateTime(image);
            string imageDate = imageTime?.ToString("yyyyMMdd") ?? string.Empty;
            string imageTimeText = imageTime?.ToString("HHmmss") ?? string.Empty;
            var dataset = new DicomDataset(DicomTransferSyntax.ExplicitVRLittleEndian);
            dataset.Add(DicomTag.SOPClassUID, ResolveGeneratedSopClassUid(identity));
            dataset.Add(DicomTag.SOPInstanceUID, identity.SopInstanceUid);
            dataset.Add(DicomTag.StudyInstanceUID, identity.StudyInstanceUid);
            dataset.Add(DicomTag.SeriesInstanceUID, identity.SeriesInstanceUid);
            dataset.Add(DicomTag.PatientID, TrimDicomText(BuildPatientId(patient, image), 64) ?? string.Empty);
            dataset.Add(DicomTag.PatientName, TrimDicomText(BuildPatientName(patient, image), 64) ?? string.Empty);
            dataset.Add(DicomTag.StudyDate, imageDate);
            dataset.Add(DicomTag.StudyTime, imageTimeText);
            dataset.Add(DicomTag.SeriesDate, imageDate);
            dataset.Add(DicomTag.SeriesTime, imageTimeText);
            dataset.Add(DicomTag.ContentDate, imageDate);
            dataset.Add(DicomTag.ContentTime, imageTimeText);
            dataset.Add(DicomTag.Modality, modality);
            dataset.Add(DicomTag.ConversionType, "WSD");
            dataset.Add(DicomTag.SeriesNumber, 1);
            dataset.Add(DicomTag.InstanceNumber, 1);
            dataset.Add(DicomTag.Manufacturer, "DradeZa");

            string birthDate = BuildPatientBirthDate(patient, image);
            if (!string.IsNullOrWhiteSpace(birthDate))
            {
                dataset.Add(DicomTag.PatientBirthDate, birthDate);
            }

            string sex = BuildPatientSex(patient, image);
            if (!string.IsNullOrWhiteSpace(sex))
            {
                dataset.Add(DicomTag.PatientSex, sex);
            }

            string laterality = NormalizeLaterality(image?.Eye);
            if (laterality != null)
            {
                dataset.Add(DicomTag.Laterality, laterality);
            }

            string description = TrimDicomText(image?.ModalityName, 64);
            if (description != null)
            {
                dataset.Add(DicomTag.SeriesDescription, description);
            }

            return dataset;
        }

        /// <summary>A secondary capture of the image's 8-bit RGB pixels, marked as generated from a cloud image.</summary>
        private static DicomDataset BuildGeneratedDicomDataset(Patient patient, Img image, CloudImageDicomIdentity identity, GeneratedDicomSourceImage source)
        {
            DicomDataset dataset = BuildGeneratedDicomBaseDataset(patient, image, identity, NormalizeGeneratedDicomModality(image?.ModalityName));
            dataset.Add(DicomTag.ImageType, "DERIVED", "SECONDARY");
            dataset.Add(DicomTag.Rows, source.Rows);
            dataset.Add(DicomTag.Columns, source.Columns);
            dataset.Add(DicomTag.SamplesPerPixel, (ushort)3);
            dataset.Add(DicomTag.PhotometricInterpretation, PhotometricInterpretation.Rgb.Value);
            dataset.Add(DicomTag.PlanarConfiguration, (ushort)0);
            dataset.Add(DicomTag.BitsAllocated, (ushort)8);
            dataset.Add(DicomTag.BitsStored, (ushort)8);
            dataset.Add(DicomTag.HighBit, (ushort)7);
            dataset.Add(DicomTag.PixelRepresentation, (ushort)0);
            dataset.Add(DicomTag.DerivationDescription, "Generated from a DradeZa cloud image; not an original acquisition DICOM object.");
            string laterality = NormalizeLaterality(image?.Eye);
            if (laterality != null)
            {
                dataset.Add(DicomTag.ImageLaterality, laterality);
            }

            AddGeneratedDicomProvenance(dataset, image, identity, "virtual-generated-dicom",
                NormalizeText(image?.FileType) ?? source.SourceFileType, source.SourceContentSha256, source.SourceFileLength);
            DicomPixelData pixelData = DicomPixelData.Create(dataset, true);
            pixelData.AddFrame(new MemoryByteBuffer(source.RgbPixels));
            return dataset;
        }

        /// <summary>An Encapsulated PDF of the cloud document, marked as generated from a cloud PDF.</summary>
        private static DicomDataset BuildEncapsulatedPdfDicomDataset(Patient patient, Img image, CloudImageDicomIdentity identity, GeneratedDicomSourceDocument source)
        {
            DicomDataset dataset = BuildGeneratedDicomBaseDataset(patient, image, identity, "DOC");
            dataset.Add(DicomTag.DocumentTitle, BuildPdfDocumentTitle(image) ?? string.Empty);
            dataset.Add(DicomTag.MIMETypeOfEncapsulatedDocument, "application/pdf");
            dataset.Add(DicomTag.BurnedInAnnotation, "YES");
            AddGeneratedDicomProvenance(dataset, image, identity, "virtual-encapsulated-pdf-dicom",
                NormalizeText(image?.FileType) ?? source.SourceFileType, source.SourceContentSha256, source.SourceFileLength);
            dataset.Add(DicomTag.EncapsulatedDocumentLength, (uint)source.DocumentBytes.Length);
            dataset.Add(new DicomOtherByte(DicomTag.EncapsulatedDocument, source.DocumentBytes));
            return dataset;
        }
    }
}
