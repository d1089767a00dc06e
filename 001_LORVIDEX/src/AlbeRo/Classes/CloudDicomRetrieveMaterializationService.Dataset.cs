using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using AlbeRo.Entities;
using FellowOakDicom;
using LORVIDEX.Core.ImageNet5;

namespace AlbeRo.Classes
{
    /// <summary>The patient, time and provenance elements of the DICOM objects the service generates from cloud images.</summary>
    internal sealed partial class CloudDicomRetrieveMaterializationService
    {
        private static string BuildPatientId(Patient patient, Img image)
        {
            return DicomPatientMetadata.BuildPatientId(patient, image, null);
        }

        private static string BuildPatientName(Patient patient, Img image)
        {
            return DicomPatientMetadata.BuildPersonName(patient, image, true);
        }

        private static string BuildPatientBirthDate(Patient patient, Img image)
        {
            return DicomPatientMetadata.BuildPatientBirthDate(patient, image);
        }

        private static string BuildPatientSex(Patient patient, Img image)
        {
            return DicomPatientMetadata.BuildPatientSex(patient, image);
        }

        /// <summary>When the image was taken (its capture time, else when it was created); null when neither is known.</summary>
        private static DateTimeOffset? GetImageDateTime(Img image)
        {
            if (image != null && image.CaptureDate != 0)
            {
                try
                {
                    return new DateTimeOffset(DateTimeUtils.ConvertMillisToDateTime(image.CaptureDate).ToLocalTime());
                }
                catch
                {
                }
            }

            return image != null && image.CreatedAt > DateTimeOffset.MinValue.AddYears(1) ? image.CreatedAt.ToLocalTime() : null;
        }

        /// <summary>Image Laterality (R or L) from the image's eye (OD/OS, right/left); null when unknown or both.</summary>
        private static string NormalizeLaterality(string eye)
        {
            switch (NormalizeText(eye)?.ToUpperInvariant())
            {
                case "OD":
                case "R":
                case "RIGHT":
                    return "R";
                case "OS":
                case "L":
                case "LEFT":
                    return "L";
                default:
                    return null;
            }
        }

        /// <summary>The Modality of a generated wrapper: OPT for tomography, else OT (other).</summary>
        private static string NormalizeGeneratedDicomModality(string modalityName)
        {
            return ImageNet5CloudMatch.IsOctModality(modalityName) ? "OPT" : "OT";
        }

        /// <summary>An element of the DRADEZA_PROVENANCE private block (LocalDicomDradeZaProvenance).</summary>
        private static DicomTag BuildDradeZaProvenanceTag(ushort element)
        {
            return new DicomTag(LocalDicomDradeZaProvenance.PrivateGroup, element);
        }

        /// <summary>
        /// Marks a generated object with its provenance (the private block LocalDicomDradeZaProvenance reads): schema, source
        /// system, image id, wrapper kind, source file type and the SHA-256 fingerprint of the source (its content when known,
        /// else its URL and length).
        /// </summary>
        private static void AddGeneratedDicomProvenance(
            DicomDataset dataset,
            Img image,
            CloudImageDicomIdentity identity,
            string wrapperKind,
            string sourceFileType,
            string sourceContentSha256,
            ulong sourceFileLength)
        {
            string contentSha = NormalizeText(sourceContentSha256);
            string fingerprintKind = contentSha != null
                ? LocalDicomDradeZaProvenance.SourceContentFingerprintKind
                : LocalDicomDradeZaProvenance.SourceUrlLengthFingerprintKind;
            string fingerprint = contentSha;
            if (fingerprint == null)
            {
                using (SHA256 sha = SHA256.Create())
                {
                    fingerprint = ToHex(sha.ComputeHash(Encoding.UTF8.GetBytes(
                        (NormalizeText(image?.HdImgUrl) ?? NormalizeText(image?.ImgUrl) ?? string.Empty) + "|" + sourceFileLength.ToString(CultureInfo.InvariantCulture))));
                }
            }

            dataset.AddOrUpdate(DicomVR.LO, BuildDradeZaProvenanceTag(LocalDicomDradeZaProvenance.CreatorElement), LocalDicomDradeZaProvenance.PrivateCreator);
            dataset.AddOrUpdate(DicomVR.LO, BuildDradeZaProvenanceTag(LocalDicomDradeZaProvenance.SchemaVersionElement), LocalDicomDradeZaProvenance.SchemaVersionValue);
            dataset.AddOrUpdate(DicomVR.LO, BuildDradeZaProvenanceTag(LocalDicomDradeZaProvenance.SourceSystemElement), LocalDicomDradeZaProvenance.SourceSystemValue);
            dataset.AddOrUpdate(DicomVR.LO, BuildDradeZaProvenanceTag(LocalDicomDradeZaProvenance.UnifiedImageIdElement), image == null ? string.Empty : image.Id.ToString());
            dataset.AddOrUpdate(DicomVR.LO, BuildDradeZaProvenanceTag(LocalDicomDradeZaProvenance.WrapperIdentityKindElement), NormalizeText(wrapperKind) ?? string.Empty);
            dataset.AddOrUpdate(DicomVR.LO, BuildDradeZaProvenanceTag(LocalDicomDradeZaProvenance.GeneratedUidNamespaceElement), "lorvidex-virtual-dicom-export-v1");
            dataset.AddOrUpdate(DicomVR.LO, BuildDradeZaProvenanceTag(LocalDicomDradeZaProvenance.SourceFileTypeElement), NormalizeText(sourceFileType) ?? string.Empty);
            dataset.AddOrUpdate(DicomVR.LO, BuildDradeZaProvenanceTag(LocalDicomDradeZaProvenance.SourceFingerprintAlgorithmElement), LocalDicomDradeZaProvenance.SourceFingerprintAlgorithmValue);
            dataset.AddOrUpdate(DicomVR.LO, BuildDradeZaProvenanceTag(LocalDicomDradeZaProvenance.SourceFingerprintKindElement), fingerprintKind);
            dataset.AddOrUpdate(DicomVR.LO, BuildDradeZaProvenanceTag(LocalDicomDradeZaProvenance.SourceFingerprintValueElement), fingerprint);
            dataset.AddOrUpdate(DicomVR.LO, BuildDradeZaProvenanceTag(LocalDicomDradeZaProvenance.SourceFileLengthElement), sourceFileLength.ToString(CultureInfo.InvariantCulture));
            if (!string.IsNullOrWhiteSpace(image?.ModalityName))
            {
                dataset.AddOrUpdate(DicomVR.LO, BuildDradeZaProvenanceTag(LocalDicomDradeZaProvenance.SourceModalityHintElement), TrimDicomText(image.ModalityName, 64));
            }
        }
    }
}
