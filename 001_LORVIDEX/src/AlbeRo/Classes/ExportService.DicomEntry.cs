/*
 * Builds one manifest entry for a DICOM directory export package. It resolves patient metadata,
 * asks the cloud materialization service for a local DICOM file, then either reuses a package file
 * already exported for the same SOP Instance UID or copies the file into a newly allocated patient
 * folder. It then records length, SHA-256 and source details on the entry. Optional original and
 * compatibility sidecars follow a successful export. Failures inside the main try block come back
 * as entries marked recorded-in-manifest, not as thrown errors, so the caller can still write them
 * to the manifest.
 */
using AlbeRo.Entities;
using Newtonsoft.Json;
using System;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Windows.Storage;

namespace AlbeRo.Classes
{
    public partial class ExportService
    {
        /// <summary>
        /// Returns a filled manifest entry for one image. The three include flags only take effect
        /// when the matching folder is non-null. The media allocator, when given, is used both to
        /// look up earlier exports by SOP Instance UID and to hand out new package paths.
        /// </summary>
        private async Task<VirtualDicomDirectoryManifestEntry> BuildDicomExportEntryAsync(
            StorageFolder packageFolder,
            StorageFolder dicomFolder,
            StorageFolder originalsFolder,
            StorageFolder compatibilityFolder,
            Patient patient,
            Img img,
            bool includeOriginals,
            bool includePatientInfoInOriginalFilenames,
            bool includeDicomCompatibilityCopies,
            VirtualDicomPackageMediaAllocator mediaAllocator)
        {
            // With no patient, a stub carrying only the image's PatientId lets hydration try to
            // load the rest; with both patient and image null, the metadata stays null.
            var patientMetadata = patient != null
                ? patient
                : (img == null ? null : new Patient { Id = img.PatientId });
            patientMetadata = await DicomPatientMetadata.TryHydratePatientAsync(
                patientMetadata,
                "DicomDirectoryExport",
                "manifest-patient-metadata-error").ConfigureAwait(false);
            // Created before the try block so the catch below always has an entry to mark as
            // failed.
            var entry = BuildBaseManifestEntry(patientMetadata, img);

            try
            {
                // A null result and an instance without a file path are both treated as
                // unavailable below.
                var materialized = await CloudDicomRetrieveMaterializationService.Instance
                    .MaterializeImageForDirectoryExportAsync(patientMetadata, img)
                    .ConfigureAwait(false);
                var localInstance = materialized == null ? null : materialized.Instance;
                if (localInstance == null || string.IsNullOrWhiteSpace(localInstance.FilePath))
                {
                    // The fallback codes apply only when NormalizeText yields null for the
                    // service's own failure text.
                    var materializationFailureCode = NormalizeText(materialized?.FailureCode)
                        ?? "materialization-failed";
                    var materializationFailureDetail = NormalizeText(materialized?.FailureDetail)
                        ?? "DICOM materialization failed before a package file could be written.";
                    // Error and SkipReason hold one fixed code, while the service's specific cause
                    // goes into the MaterializationFailure fields.
                    entry.Status = "skipped";
                    entry.Error = "dicom-materialization-unavailable";
                    entry.Disposition = "skipped";
                    entry.SkipReason = entry.Error;
                    entry.MaterializationFailureCode = materializationFailureCode;
                    entry.MaterializationFailureDetail = materializationFailureDetail;
                    entry.LedgerStatus = "recorded-in-manifest";

                    // The original sidecar is still attempted for a skipped image, and its
                    // exception is caught here so the entry stays skipped with a failed original
                    // instead of reaching the outer catch.
                    if (includeOriginals && originalsFolder != null)
                    {
                        try
                        {
                            entry.Original = await TryExportOriginalSidecarAsync(
                                originalsFolder,
                                patientMetadata,
                                img,
                                includePatientInfoInOriginalFilenames)
                                    .ConfigureAwait(false);
                        }
                        catch (Exception originalEx)
                        {
                            entry.Original = new VirtualDicomDirectoryOriginalEntry
                            {
                                Status = "failed",
                                Detail = originalEx.Message,
                                FileNameMode = BuildOriginalSidecarFileNameMode(includePatientInfoInOriginalFilenames)
                            };
                        }
                    }

                    entry.LastUpdatedAtLocal = DateTimeOffset.Now;
                    return entry;
                }

                // Runs before the duplicate checks, so entries skipped by those checks have also
                // passed through it.
                BackfillExpectedIdentity(entry, localInstance);

                var sourceFile = await StorageFile.GetFileFromPathAsync(localInstance.FilePath);
                var sourceLength = await GetFileLengthAsync(sourceFile).ConfigureAwait(false);
                // Source length and hash are needed up front because a duplicate's existing file
                // is compared against them.
                var sourceHash = await ComputeSha256Async(sourceFile).ConfigureAwait(false);
                // Without an allocator there is no duplicate lookup, and every image goes down the
                // allocation path.
                var existingEntry = mediaAllocator != null
                    ? mediaAllocator.FindExportedBySop(localInstance.SopInstanceUid)
                    : null;
                StorageFile targetFile = null;
                // These default to the source values for a fresh copy; the reuse branch replaces
                // them with the existing file's values.
                ulong writtenLength = sourceLength;
                string writtenHash = sourceHash;
                string materializationDetail = localInstance.MaterializationDetail;
                VirtualDicomPackageFileAllocation filePolicy = null;

                // A match whose Dicom part is null is treated as no match and gets a fresh
                // allocation.
                if (existingEntry != null && existingEntry.Dicom != null)
                {
                    var existingFile = await TryGetPackageRelativeFileAsync(packageFolder, existingEntry.Dicom.RelativePath)
                        .ConfigureAwait(false);

                    if (existingFile != null)
                    {
                        var existingLength = await GetFileLengthAsync(existingFile).ConfigureAwait(false);
                        var existingHash = await ComputeSha256Async(existingFile).ConfigureAwait(false);
                        // Both the length and the case-insensitive hash must match. For example,
                        // equal lengths of 5000 with differing hashes still count as a conflict.
                        if (existingLength != sourceLength ||
                            !string.Equals(existingHash, sourceHash, StringComparison.OrdinalIgnoreCase))
                        {
                            // A same-SOP file with different bytes is never overwritten; this
                            // image is skipped and logged instead.
                            entry.Status = "skipped";
                            entry.Error = "duplicate-sop-instance-conflict";
                            entry.Disposition = "skipped";
                            entry.SkipReason = entry.Error;
                            entry.MaterializationFailureCode = "duplicate-sop-instance-conflict";
                            entry.MaterializationFailureDetail =
                                "Existing package file has the same SOP Instance UID but different bytes. " +
                                $"existingLength={existingLength} sourceLength={sourceLength}";
                            entry.LedgerStatus = "recorded-in-manifest";
                            entry.LastUpdatedAtLocal = DateTimeOffset.Now;
                            await App.AppendSupportDiagnosticAsync(
                                "DicomDirectoryExport",
                                "stage=duplicate-sop-instance-conflict " +
                                "imageId=" + entry.ImageId + " " +
                                "sopInstanceUid=" + localInstance.SopInstanceUid + " " +
                                "existingLength=" + existingLength + " " +
                                "sourceLength=" + sourceLength);
                            return entry;
                        }

                        // Reuse copies nothing. The existing relative path and DICOMDIR referenced
                        // file id are carried over, so both entries point at one file. A null
                        // detail simply becomes the suffix alone.
                        targetFile = existingFile;
                        writtenLength = existingLength;
                        writtenHash = existingHash;
                        materializationDetail = materializationDetail + " duplicateSop=existing-file";
                        filePolicy = new VirtualDicomPackageFileAllocation
                        {
                            RelativePath = existingEntry.Dicom.RelativePath,
                            ReferencedFileId = existingEntry.Dicom.DicomDirReferencedFileId
                        };
                    }
                    else
                    {
                        // The manifest names a file for this SOP that is not in the package, so
                        // the image is skipped rather than written again.
                        entry.Status = "skipped";
                        entry.Error = "duplicate-sop-instance-conflict";
                        entry.Disposition = "skipped";
                        entry.SkipReason = entry.Error;
                        entry.MaterializationFailureCode = "duplicate-sop-instance-conflict";
                        entry.MaterializationFailureDetail =
                            "Existing manifest entry has the same SOP Instance UID, but the referenced package file is missing. " +
                            "existingRelativePath=" + existingEntry.Dicom.RelativePath;
                        entry.LedgerStatus = "recorded-in-manifest";
                        entry.LastUpdatedAtLocal = DateTimeOffset.Now;
                        await App.AppendSupportDiagnosticAsync(
                            "DicomDirectoryExport",
                            "stage=duplicate-sop-instance-conflict " +
                            "imageId=" + entry.ImageId + " " +
                            "sopInstanceUid=" + localInstance.SopInstanceUid + " " +
                            "existingRelativePath=" + existingEntry.Dicom.RelativePath + " " +
                            "reason=existing-manifest-file-missing");
                        return entry;
                    }
                }
                else
                {
                    // Falls back to a policy built without state when no allocator was supplied.
                    filePolicy = mediaAllocator != null
                        ? mediaAllocator.Allocate(patientMetadata, img)
                        : VirtualDicomPackageMediaAllocator.AllocateFallback();
                    // OpenIfExists lets several images for one patient share the same folder.
                    var patientFolder = await dicomFolder.CreateFolderAsync(
                        filePolicy.PatientFolderName,
                        CreationCollisionOption.OpenIfExists);
                    // FailIfExists means a name clash throws, and the outer catch then records the
                    // entry as failed rather than overwriting.
                    targetFile = await sourceFile.CopyAsync(
                        patientFolder,
                        filePolicy.FileName,
                        NameCollisionOption.FailIfExists);
                }

                // ExportedAtLocal and LastUpdatedAtLocal are set from one captured instant, so
                // they are equal.
                entry.Status = "exported";
                entry.Disposition = "exported";
                entry.LedgerStatus = "recorded-in-manifest";
                entry.ExportedAtLocal = DateTimeOffset.Now;
                entry.LastUpdatedAtLocal = entry.ExportedAtLocal;
                // FileLength and FileSha256 describe the package file, new or reused, while the
                // Source fields and UIDs come from the materialized instance.
                entry.Dicom = new VirtualDicomDirectoryDicomEntry
                {
                    RelativePath = filePolicy != null ? filePolicy.RelativePath : null,
                    DicomDirReferencedFileId = filePolicy != null ? filePolicy.ReferencedFileId : null,
                    FileLength = writtenLength,
                    FileSha256 = writtenHash,
                    SourceMaterializationPath = localInstance.FilePath,
                    MaterializationType = localInstance.RetrieveAvailability,
                    MaterializationDetail = materializationDetail,
                    SourceFileLength = localInstance.SourceFileLength,
                    SourceBytesRead = localInstance.SourceBytesRead,
                    SourceUrlKind = localInstance.SourceUrlKind,
                    SourceAccessTier = localInstance.SourceAccessTier,
                    SourceArchiveStatus = localInstance.SourceArchiveStatus,
                    StudyInstanceUid = localInstance.StudyInstanceUid,
                    SeriesInstanceUid = localInstance.SeriesInstanceUid,
                    SopInstanceUid = localInstance.SopInstanceUid,
                    SopClassUid = localInstance.SopClassUid,
                    TransferSyntaxUid = localInstance.TransferSyntaxUid,
                    InstanceNumber = localInstance.InstanceNumber
                };

                // Unlike the skip path, an exception here reaches the outer catch and turns an
                // already exported entry into a failed one.
                if (includeOriginals && originalsFolder != null)
                {
                    entry.Original = await TryExportOriginalSidecarAsync(
                        originalsFolder,
                        patientMetadata,
                        img,
                        includePatientInfoInOriginalFilenames)
                            .ConfigureAwait(false);
                }

                // Receives the finished entry and the package file, which is the reused file in
                // the duplicate case.
                if (includeDicomCompatibilityCopies && compatibilityFolder != null)
                {
                    entry.CompatibilityCopy = await TryExportDicomCompatibilityCopyAsync(
                        compatibilityFolder,
                        entry,
                        targetFile)
                            .ConfigureAwait(false);
                }

                return entry;
            }
            catch (Exception ex)
            {
                // SkipReason is left unset here. Fields such as Dicom keep whatever an earlier
                // step already assigned before the exception.
                entry.Status = "failed";
                entry.Error = ex.Message;
                entry.Disposition = "failed";
                entry.LedgerStatus = "recorded-in-manifest";
                entry.MaterializationFailureCode = "export-entry-exception";
                entry.MaterializationFailureDetail = ex.Message;
                entry.LastUpdatedAtLocal = DateTimeOffset.Now;
                return entry;
            }
        }
    }
}
