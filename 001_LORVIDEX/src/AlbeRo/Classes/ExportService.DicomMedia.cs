using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using AlbeRo.Entities;
using FellowOakDicom;
using LORVIDEX.Core.Dicom;
using Newtonsoft.Json;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The DICOM media side of a package: its file names, the DICOM files of an entry, their validation, and the DICOMDIR
    /// (written by Core's DicomDirWriter from the exported files, then frozen once every file it references is there).
    /// </summary>
    public partial class ExportService
    {
        private const string DicomDirManifestFileName = "manifest.json";
        private const string DicomDirCheckpointFileName = "checkpoint.json";
        private const string DicomDirCandidateManifestFileName = "manifest.candidate.json";
        private const string DicomDirCompatibilityCopyFolderName = DicomCompatibilityFolderName;
        private const string VirtualDicomCandidateLedgerSummaryFileName = "export-scan-summary.json";
        private const string DicomDirFrozenHashFileName = "DICOMDIR.sha256";

        /// <summary>One DICOM file of a package entry.</summary>
        private sealed class VirtualDicomDirectoryFileEntry
        {
            public string RelativePath { get; set; }
            public string FileName { get; set; }
            public long ByteLength { get; set; }
            public string Sha256 { get; set; }
            public int SliceIndex { get; set; }
            public int SliceCount { get; set; }
            public int? InstanceNumber { get; set; }
        }

        /// <summary>The DICOMDIR as published: its name, length and hash, and how many files it references.</summary>
        private sealed class VirtualDicomDirectoryPackageArtifacts
        {
            public string DicomDirFileName { get; set; }
            public long DicomDirLength { get; set; }
            public string DicomDirSha256 { get; set; }
            public int ReferencedFileCount { get; set; }
        }

        /// <summary>What a validation of the package's DICOM found.</summary>
        private sealed class VirtualDicomDirectoryDicomValidationSummary
        {
            public string Status { get; set; }
            public string Detail { get; set; }
            public bool IsAcceptableForStatus { get; set; }
            public int FileCount { get; set; }
            [JsonIgnore]
            public bool IsNotValidated => string.Equals(Status, "not-validated", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>What the check of one entry's exported files found.</summary>
        private sealed class DicomValidationResult
        {
            public string Status { get; set; }
            public string Reason { get; set; }
            public bool IsAcceptableForStatus { get; set; }
        }

        /// <summary>One DICOM file written for an entry (a slice of a multi-file image).</summary>
        private sealed class DicomSliceStorageResult
        {
            public StorageFile File { get; set; }
            public long ByteLength { get; set; }
            public string Sha256 { get; set; }
            public int SliceIndex { get; set; }
            public int SliceCount { get; set; }
            public int? InstanceNumber { get; set; }
        }

        private enum VirtualDicomDirectoryDicomDirArtifactStatus
        {
            Frozen,
            Reused,
            Failed
        }

        private sealed partial class VirtualDicomDirectoryManifest
        {
            public VirtualDicomDirectoryPackageArtifacts PackageArtifacts { get; set; }
            public VirtualDicomDirectoryDicomValidationSummary DicomValidation { get; set; }
        }

        private sealed partial class VirtualDicomDirectoryCheckpoint
        {
            public VirtualDicomDirectoryPackageArtifacts PackageArtifacts { get; set; }
            public VirtualDicomDirectoryDicomValidationSummary DicomValidation { get; set; }
        }

        private sealed partial class VirtualDicomDirectoryManifestEntry
        {
            public List<VirtualDicomDirectoryFileEntry> ExportedDicomFiles { get; set; }
        }

        private static string Sha256Hex(byte[] bytes)
        {
            return BitConverter.ToString(SHA256.HashData(bytes)).Replace("-", string.Empty);
        }

        /// <summary>Moving images (stream, cine, video) are not exported: their frame counts have no bound.</summary>
        private static bool ShouldExcludeNonStillMedia(Img img)
        {
            string type = (img?.FileType ?? string.Empty).Trim().ToUpperInvariant();
            string modality = (img?.ModalityName ?? string.Empty).ToUpperInvariant();
            return type == "MP4" || type == "AVI" || type == "MOV" || type == "WMV"
                || modality.Contains("CINE") || modality.Contains("STREAM") || modality.Contains("VIDEO");
        }

        /// <summary>Temporary copies of the image's original file (the cached copy, downloaded when there is none).</summary>
        private static async Task<IReadOnlyList<StorageFile>> HydrateSourceFilesAsync(Img img)
        {
            StorageFile cached = await new ImgLoadMgr().EnsureLocalCacheFileAsync(ChooseOriginalSourceUrl(img), false);
            if (cached == null)
            {
                return new List<StorageFile>();
            }
            return new List<StorageFile> { await cached.CopyAsync(ApplicationData.Current.TemporaryFolder, cached.Name, NameCollisionOption.GenerateUniqueName) };
        }

        private static async Task DeleteStorageFilesAsync(IReadOnlyList<StorageFile> files)
        {
            foreach (StorageFile file in files ?? new List<StorageFile>())
            {
                try
                {
                    await file.DeleteAsync(StorageDeleteOption.PermanentDelete);
                }
                catch (Exception)
                {
                    // a temporary copy left behind is cleared with the temporary folder
                }
            }
        }

        private static void ApplyDicomValidationToEntry(VirtualDicomDirectoryManifestEntry entry, DicomValidationResult validation)
        {
            if (entry == null || validation == null)
            {
                return;
            }
            entry.DicomValidationStatus = validation.Status;
            entry.DicomValidationReason = validation.Reason;
            entry.DicomValidationAcceptedForStatus = validation.IsAcceptableForStatus;
        }

        /// <summary>The published DICOMDIR's facts, read from the package folder.</summary>
        private static VirtualDicomDirectoryPackageArtifacts BuildDicomArtifactManifest(string packagePath)
        {
            byte[] bytes = File.ReadAllBytes(Path.Combine(packagePath, DicomDirFileName));
            return new VirtualDicomDirectoryPackageArtifacts
            {
                DicomDirFileName = DicomDirFileName,
                DicomDirLength = bytes.LongLength,
                DicomDirSha256 = Sha256Hex(bytes),
                ReferencedFileCount = DicomDirWriter.ReadReferencedFileIds(bytes).Count,
            };
        }

        /// <summary>Package paths as the manifest records them: '/' separated, no leading '/', no empty or "." segments, ".." applied.</summary>
        private static class DicomMediaFileNameService
        {
            public static string NormalizePackageRelativePath(string path)
            {
                var segments = new List<string>();
                foreach (string segment in (path ?? string.Empty).Replace('\\', '/').Split('/'))
                {
                    if (segment.Length == 0 || segment == ".")
                        continue;
                    if (segment == "..")
                    {
                        if (segments.Count > 0)
                            segments.RemoveAt(segments.Count - 1);
                        continue;
                    }
                    segments.Add(segment);
                }
                return string.Join("/", segments);
            }
        }

        /// <summary>Reachability and plain downloads of the image URLs (SAS URLs need no token).</summary>
        private sealed class NetworkMgr
        {
            public static readonly NetworkMgr Instance = new NetworkMgr();
            private static readonly HttpClient sHttp = new HttpClient();

            public bool IsInternetConnected()
            {
                return App.IsConnectedToInternet();
            }

            public async Task<StorageFile> DownloadFileToTempFolder(string url)
            {
                byte[] bytes = await sHttp.GetByteArrayAsync(url).ConfigureAwait(false);
                StorageFile file = await ApplicationData.Current.TemporaryFolder.CreateFileAsync(
                    Utils.GetQuerylessBlobFilename(url), CreationCollisionOption.GenerateUniqueName);
                await FileIO.WriteBytesAsync(file, bytes);
                return file;
            }
        }

        /// <summary>Reads what an earlier export scan left in a folder.</summary>
        private sealed class DataMgr
        {
            public static readonly DataMgr Instance = new DataMgr();

            public async Task<VirtualDicomCandidateLedgerDryRunResult> ReadVirtualDicomExportScanReportAsync(StorageFolder folder)
            {
                StorageFile summary = await TryGetFileAsync(folder, VirtualDicomCandidateLedgerSummaryFileName);
                return summary == null ? null : JsonConvert.DeserializeObject<VirtualDicomCandidateLedgerDryRunResult>(await FileIO.ReadTextAsync(summary));
            }
        }

        /// <summary>Makes the DICOM files of an entry: the image made DICOM (CloudDicomRetrieveMaterializationService), named by the media allocator.</summary>
        private sealed class DicomConversionService
        {
            public static readonly DicomConversionService Instance = new DicomConversionService();

            public async Task<IReadOnlyList<DicomSliceStorageResult>> BuildSliceFilesAsync(Patient patient, Img img, StorageFolder dicomFolder,
                IReadOnlyList<StorageFile> sourceFiles, VirtualDicomPackageMediaAllocator allocator)
            {
                if (sourceFiles == null || sourceFiles.Count == 0)
                {
                    throw new FileNotFoundException("The image's original file is not available: " + img?.Id);
                }
                var materialized = await CloudDicomRetrieveMaterializationService.Instance.MaterializeImageForDirectoryExportAsync(patient, img).ConfigureAwait(false);
                if (materialized?.Instance == null || string.IsNullOrWhiteSpace(materialized.Instance.FilePath))
                {
                    throw new InvalidDataException("The image could not be made DICOM: " + (materialized?.FailureCode ?? "materialization-failed"));
                }
                VirtualDicomPackageFileAllocation allocation = allocator != null ? allocator.Allocate(patient, img) : VirtualDicomPackageMediaAllocator.AllocateFallback();
                StorageFile source = await StorageFile.GetFileFromPathAsync(materialized.Instance.FilePath);
                StorageFile written = await source.CopyAsync(dicomFolder, allocation.FileName, NameCollisionOption.FailIfExists);
                byte[] bytes = File.ReadAllBytes(written.Path);
                return new List<DicomSliceStorageResult>
                {
                    new DicomSliceStorageResult
                    {
                        File = written, ByteLength = bytes.LongLength, Sha256 = Sha256Hex(bytes),
                        SliceIndex = 0, SliceCount = 1, InstanceNumber = materialized.Instance.InstanceNumber,
                    },
                };
            }

            /// <summary>Every exported file reads as DICOM with a SOP Instance UID, and no UID is used twice.</summary>
            public Task<VirtualDicomDirectoryDicomValidationSummary> ValidateExportedInstanceSetAsync(string packagePath, List<VirtualDicomDirectoryManifestEntry> entries)
            {
                var seen = new HashSet<string>(StringComparer.Ordinal);
                int files = 0;
                foreach (VirtualDicomDirectoryFileEntry file in entries.SelectMany(e => e.ExportedDicomFiles ?? new List<VirtualDicomDirectoryFileEntry>()))
                {
                    files++;
                    string problem;
                    try
                    {
                        DicomDataset dataset = DicomFile.Open(Path.Combine(packagePath, file.RelativePath.Replace('/', Path.DirectorySeparatorChar))).Dataset;
                        string sop = dataset.GetSingleValueOrDefault(DicomTag.SOPInstanceUID, string.Empty);
                        problem = string.IsNullOrWhiteSpace(sop) ? "has no SOP Instance UID" : !seen.Add(sop) ? "repeats SOP Instance UID " + sop : null;
                    }
                    catch (Exception ex)
                    {
                        problem = "cannot be read as DICOM (" + ex.Message + ")";
                    }
                    if (problem != null)
                    {
                        return Task.FromResult(new VirtualDicomDirectoryDicomValidationSummary
                        {
                            Status = "failed", Detail = file.RelativePath + " " + problem, IsAcceptableForStatus = false, FileCount = files,
                        });
                    }
                }
                return Task.FromResult(new VirtualDicomDirectoryDicomValidationSummary
                {
                    Status = "validated", Detail = files + " DICOM file(s) read back with distinct SOP Instance UIDs.", IsAcceptableForStatus = true, FileCount = files,
                });
            }
        }

        /// <summary>Checks one entry's record of its exported files: at least one, each with its length and hash, slices complete.</summary>
        private sealed class ExportDicomValidationService
        {
            public static readonly ExportDicomValidationService Instance = new ExportDicomValidationService();

            public Task<DicomValidationResult> ValidateAfterExportAsync(VirtualDicomDirectoryManifestEntry entry)
            {
                List<VirtualDicomDirectoryFileEntry> files = entry?.ExportedDicomFiles ?? new List<VirtualDicomDirectoryFileEntry>();
                string reason = files.Count == 0 ? "no-dicom-file"
                    : files.Any(f => f.ByteLength <= 0) ? "empty-dicom-file"
                    : files.Any(f => string.IsNullOrWhiteSpace(f.Sha256)) ? "dicom-file-hash-missing"
                    : !files.Select(f => f.SliceIndex).OrderBy(i => i).SequenceEqual(Enumerable.Range(0, files.Count)) ? "dicom-slices-incomplete"
                    : null;
                return Task.FromResult(new DicomValidationResult
                {
                    Status = reason == null ? "validated" : "failed",
                    Reason = reason,
                    IsAcceptableForStatus = reason == null,
                });
            }
        }

        /// <summary>Writes the package's DICOMDIR from its exported DICOM files and checks that every file it references is there.</summary>
        private sealed class DicomDirService
        {
            public static readonly DicomDirService Instance = new DicomDirService();

            public Task<VirtualDicomDirectoryDicomValidationSummary> BuildAndValidateAsync(string packagePath, List<VirtualDicomDirectoryManifestEntry> entries)
            {
                var instances = new List<DicomDirInstance>();
                foreach (VirtualDicomDirectoryFileEntry file in entries.SelectMany(e => e.ExportedDicomFiles ?? new List<VirtualDicomDirectoryFileEntry>()))
                {
                    string relative = DicomMediaFileNameService.NormalizePackageRelativePath(file.RelativePath);
                    DicomFile dicom = DicomFile.Open(Path.Combine(packagePath, relative.Replace('/', Path.DirectorySeparatorChar)));
                    DicomDataset ds = dicom.Dataset;
                    string Get(DicomTag tag) => ds.GetSingleValueOrDefault(tag, string.Empty);
                    instances.Add(new DicomDirInstance
                    {
                        PatientId = Get(DicomTag.PatientID), PatientName = Get(DicomTag.PatientName),
                        StudyInstanceUid = Get(DicomTag.StudyInstanceUID), StudyDate = Get(DicomTag.StudyDate), StudyTime = Get(DicomTag.StudyTime),
                        StudyId = Get(DicomTag.StudyID), AccessionNumber = Get(DicomTag.AccessionNumber), StudyDescription = Get(DicomTag.StudyDescription),
                        SeriesInstanceUid = Get(DicomTag.SeriesInstanceUID), Modality = Get(DicomTag.Modality), SeriesNumber = Get(DicomTag.SeriesNumber),
                        SopClassUid = Get(DicomTag.SOPClassUID), SopInstanceUid = Get(DicomTag.SOPInstanceUID),
                        TransferSyntaxUid = dicom.FileMetaInfo?.TransferSyntax?.UID?.UID, InstanceNumber = Get(DicomTag.InstanceNumber),
                        ReferencedFileId = relative.Split('/'),
                    });
                }

                byte[] bytes = DicomDirWriter.Build(instances, "LORVIDEX", "2.25." + new System.Numerics.BigInteger(Guid.NewGuid().ToByteArray().Concat(new byte[] { 0 }).ToArray()));
                File.WriteAllBytes(Path.Combine(packagePath, DicomDirFileName), bytes);
                IReadOnlyList<string> referenced = DicomDirWriter.ReadReferencedFileIds(bytes);
                string missing = referenced.FirstOrDefault(id => !File.Exists(Path.Combine(packagePath, id.Replace('\\', Path.DirectorySeparatorChar))));
                bool complete = referenced.Count == instances.Count && missing == null;
                return Task.FromResult(new VirtualDicomDirectoryDicomValidationSummary
                {
                    Status = complete ? "validated" : "failed",
                    Detail = complete ? "DICOMDIR references " + referenced.Count + " file(s), all present."
                        : missing != null ? "DICOMDIR references a missing file: " + missing : "DICOMDIR does not reference every exported file.",
                    IsAcceptableForStatus = complete,
                    FileCount = referenced.Count,
                });
            }
        }

        /// <summary>
        /// Freezes a validated DICOMDIR: its files are checked once more and its hash is kept beside it. A DICOMDIR that fails the
        /// check where an earlier one was frozen is Reused (it was to be reused and could not be); else Failed.
        /// </summary>
        private sealed class FrozenDicomDirService
        {
            public static readonly FrozenDicomDirService Instance = new FrozenDicomDirService();

            public sealed class DryRunResult
            {
                public VirtualDicomDirectoryDicomDirArtifactStatus Status { get; set; }
                public string FileName { get; set; }
            }

            public Task<DryRunResult> TryFreezeAsync(string packagePath, VirtualDicomDirectoryDicomValidationSummary validation)
            {
                string dicomDirPath = Path.Combine(packagePath, DicomDirFileName);
                string hashPath = Path.Combine(packagePath, DicomDirFrozenHashFileName);
                bool frozenBefore = File.Exists(hashPath);
                bool intact = false;
                byte[] bytes = null;
                if (validation != null && validation.IsAcceptableForStatus && File.Exists(dicomDirPath))
                {
                    bytes = File.ReadAllBytes(dicomDirPath);
                    intact = DicomDirWriter.ReadReferencedFileIds(bytes)
                        .All(id => File.Exists(Path.Combine(packagePath, id.Replace('\\', Path.DirectorySeparatorChar))));
                }
                if (intact)
                {
                    File.WriteAllText(hashPath, Sha256Hex(bytes));
                    return Task.FromResult(new DryRunResult { Status = VirtualDicomDirectoryDicomDirArtifactStatus.Frozen, FileName = DicomDirFileName });
                }
                return Task.FromResult(new DryRunResult
                {
                    Status = frozenBefore ? VirtualDicomDirectoryDicomDirArtifactStatus.Reused : VirtualDicomDirectoryDicomDirArtifactStatus.Failed,
                    FileName = DicomDirFileName,
                });
            }
        }
    }
}
