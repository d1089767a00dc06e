using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AlbeRo.Models;
using FellowOakDicom;
using Windows.Storage;

namespace AlbeRo.Classes
{
    internal sealed partial class LocalDicomFilesystemImportResult
    {
        /// <summary>The schema this result is written with (support bundles keep it).</summary>
        public const string SchemaValue = "lorvidex-filesystem-import-v1";

        public LocalDicomFilesystemImportResult()
        {
        }

        public LocalDicomFilesystemImportResult(
            bool succeeded,
            string schema,
            string sourceFolderPath,
            LocalDicomFilesystemImportMode importMode,
            bool dryRun,
            string sourceLabel,
            string destinationName,
            int importedInstanceCount,
            string dicomdirPath,
            string failureDetail)
        {
            Attempted = succeeded;
            Succeeded = succeeded;
            Schema = schema;
            SourceFolderPath = sourceFolderPath;
            ImportMode = importMode;
            DryRun = dryRun;
            SourceLabel = sourceLabel;
            DestinationName = destinationName;
            ImportedInstanceCount = importedInstanceCount;
            DicomdirPath = dicomdirPath;
            FailureDetail = failureDetail;
        }

        public string Schema { get; set; } = SchemaValue;

        /// <summary>Where the imported instances were kept.</summary>
        public string DestinationName { get; set; }
    }

    /// <summary>
    /// The Import Center: reads a picked folder of DICOM files (every DICOM file under it, or only the files its DICOMDIR
    /// names), takes stock of what it holds, and on a real run registers each instance in the local DICOM store.
    /// A dry run only counts.
    /// </summary>
    internal sealed class LocalDicomFilesystemImportService
    {
        private static readonly DicomTag DirectoryRecordSequenceTag = new DicomTag(0x0004, 0x1220);
        private static readonly DicomTag ReferencedFileIdTag = new DicomTag(0x0004, 0x1500);

        public static LocalDicomFilesystemImportService Instance { get; } = new LocalDicomFilesystemImportService();

        public async Task<LocalDicomFilesystemImportResult> ImportLooseFolderAsync(LocalDicomFilesystemImportRequest request)
        {
            StorageFolder root = request?.SourceFolder;
            var result = new LocalDicomFilesystemImportResult
            {
                Attempted = root != null,
                DryRun = request?.DryRun ?? true,
                ImportMode = request?.ImportMode ?? LocalDicomFilesystemImportMode.LooseDicomFolder,
                Recursive = request?.Recursive ?? true,
                SourceFolderPath = root?.Path,
                SourceLabel = request?.SourceLabel ?? root?.Name,
            };
            if (root == null)
            {
                result.FailureDetail = "folder-not-selected";
                return result;
            }

            int maxCandidates = request.MaxFileCandidates > 0 ? request.MaxFileCandidates : 1000;
            var files = new List<KeyValuePair<string, StorageFile>>();
            result.CandidateLimitReached = !await CollectFilesAsync(root, string.Empty, request.Recursive, maxCandidates * 4, files, result);
            result.ScannedFileCount = files.Count;

            IList<StorageFile> candidates;
            bool mediaOnly = request.ImportDicomdirReferencedFiles && !request.IncludeLooseDicomCandidates;
            KeyValuePair<string, StorageFile> dicomdir = files.FirstOrDefault(pair => string.Equals(Path.GetFileName(pair.Key), "DICOMDIR", StringComparison.OrdinalIgnoreCase));
            if (dicomdir.Value != null)
            {
                result.DicomdirFound = true;
                result.DicomdirPath = dicomdir.Value.Path;
            }

            if (request.RequireDicomdir && dicomdir.Value == null)
            {
                result.FailureDetail = "No DICOMDIR was found in the folder; choose the loose DICOM folder import instead.";
                return result;
            }

            if (mediaOnly || (request.ImportDicomdirReferencedFiles && dicomdir.Value != null && request.RequireDicomdir))
            {
                candidates = await ReadDicomdirReferencesAsync(dicomdir, files, result);
                if (candidates == null)
                {
                    return result;
                }
            }
            else
            {
                candidates = files
                    .Where(pair => pair.Value != dicomdir.Value && IsCandidate(pair.Value, request))
                    .Select(pair => pair.Value)
                    .ToList();
                result.SkippedFileCount = files.Count - candidates.Count - (dicomdir.Value == null ? 0 : 1);
            }

            if (candidates.Count > maxCandidates)
            {
                result.CandidateLimitReached = true;
                candidates = candidates.Take(maxCandidates).ToList();
            }

            result.CandidateFileCount = candidates.Count;
            await InventoryAndRegisterAsync(candidates, request, result);
            result.Succeeded = true;
            return result;
        }

        /// <summary>Gathers the folder's files (with their path below it), up to the limit; false when the limit stopped the walk.</summary>
        private static async Task<bool> CollectFilesAsync(StorageFolder folder, string relative, bool recursive, int limit, List<KeyValuePair<string, StorageFile>> files, LocalDicomFilesystemImportResult result)
        {
            try
            {
                foreach (StorageFile file in await folder.GetFilesAsync())
                {
                    if (files.Count >= limit)
                    {
                        return false;
                    }

                    files.Add(new KeyValuePair<string, StorageFile>(Path.Combine(relative, file.Name), file));
                }

                if (recursive)
                {
                    foreach (StorageFolder child in await folder.GetFoldersAsync())
                    {
                        if (!await CollectFilesAsync(child, Path.Combine(relative, child.Name), true, limit, files, result))
                        {
                            return false;
                        }
                    }
                }
            }
            catch (Exception)
            {
                result.FolderErrorCount++;
            }

            return true;
        }

        private static bool IsCandidate(StorageFile file, LocalDicomFilesystemImportRequest request)
        {
            string extension = Path.GetExtension(file.Name);
            if (string.Equals(extension, ".dcm", StringComparison.OrdinalIgnoreCase) || string.Equals(extension, ".dicom", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (request.AdditionalFileExtensions != null && request.AdditionalFileExtensions.Any(ext => string.Equals(ext, extension, StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }

            return string.IsNullOrEmpty(extension) ? request.ProbeFilesWithoutDicomExtension : request.ProbeUnknownFileTypes;
        }

        /// <summary>The files the DICOMDIR names (its directory records' Referenced File IDs); null when it cannot be read.</summary>
        private static async Task<IList<StorageFile>> ReadDicomdirReferencesAsync(KeyValuePair<string, StorageFile> dicomdir, List<KeyValuePair<string, StorageFile>> files, LocalDicomFilesystemImportResult result)
        {
            DicomDataset dataset;
            try
            {
                using (Stream stream = await dicomdir.Value.OpenStreamForReadAsync())
                {
                    dataset = DicomFile.Open(stream).Dataset;
                }
            }
            catch (Exception ex)
            {
                result.DicomdirParseFailureDetail = ex.Message;
                result.FailureDetail = "The DICOMDIR could not be read: " + ex.Message;
                return null;
            }

            string baseFolder = Path.GetDirectoryName(dicomdir.Key) ?? string.Empty;
            var byPath = files.ToDictionary(pair => pair.Key.Replace('/', '\\'), pair => pair.Value, StringComparer.OrdinalIgnoreCase);
            var referenced = new List<StorageFile>();
            if (dataset.TryGetSequence(DirectoryRecordSequenceTag, out DicomSequence records))
            {
                foreach (DicomDataset record in records.Items)
                {
                    result.DicomdirRecordCount++;
                    if (!record.TryGetValues(ReferencedFileIdTag, out string[] parts) || parts == null || parts.Length == 0)
                    {
                        continue;
                    }

                    result.DicomdirReferencedFileCount++;
                    string path = Path.Combine(baseFolder, string.Join("\\", parts.Select(part => part.Trim())));
                    if (byPath.TryGetValue(path, out StorageFile file))
                    {
                        referenced.Add(file);
                    }
                    else
                    {
                        result.DicomdirMissingReferencedFileCount++;
                    }
                }
            }

            result.OrphanLooseFileCount = Math.Max(0, files.Count - 1 - referenced.Count);
            result.SkippedFileCount = result.OrphanLooseFileCount;
            return referenced;
        }

        /// <summary>Reads each candidate: counts what is valid DICOM and what it holds, and (unless a dry run) registers it.</summary>
        private static async Task InventoryAndRegisterAsync(IList<StorageFile> candidates, LocalDicomFilesystemImportRequest request, LocalDicomFilesystemImportResult result)
        {
            var patients = new HashSet<string>(StringComparer.Ordinal);
            var studies = new HashSet<string>(StringComparer.Ordinal);
            var series = new HashSet<string>(StringComparer.Ordinal);
            var instances = new HashSet<string>(StringComparer.Ordinal);
            var sopClasses = new Dictionary<string, int>(StringComparer.Ordinal);
            var syntaxes = new Dictionary<string, int>(StringComparer.Ordinal);
            int maxRegistered = request.MaxRegisteredInstances > 0 ? request.MaxRegisteredInstances : 500;

            foreach (StorageFile file in candidates)
            {
                DicomFile dicom;
                try
                {
                    using (Stream stream = await file.OpenStreamForReadAsync())
                    {
                        dicom = DicomFile.Open(stream);
                    }
                }
                catch (Exception)
                {
                    result.InvalidCandidateCount++;
                    continue;
                }

                DicomDataset dataset = dicom?.Dataset;
                string sop = dataset?.GetSingleValueOrDefault(DicomTag.SOPInstanceUID, string.Empty);
                if (string.IsNullOrWhiteSpace(sop))
                {
                    result.InvalidCandidateCount++;
                    continue;
                }

                result.ValidDicomFileCount++;
                if (!instances.Add(sop))
                {
                    result.ExactDuplicateCount++;
                    continue;
                }

                patients.Add(dataset.GetSingleValueOrDefault(DicomTag.PatientID, string.Empty) + "|" + dataset.GetSingleValueOrDefault(DicomTag.PatientName, string.Empty));
                studies.Add(dataset.GetSingleValueOrDefault(DicomTag.StudyInstanceUID, string.Empty));
                series.Add(dataset.GetSingleValueOrDefault(DicomTag.SeriesInstanceUID, string.Empty));
                Count(sopClasses, dataset.GetSingleValueOrDefault(DicomTag.SOPClassUID, "(none)"));
                Count(syntaxes, dicom.FileMetaInfo?.GetSingleValueOrDefault(DicomTag.TransferSyntaxUID, "(none)") ?? "(none)");
                string studyDate = dataset.GetSingleValueOrDefault(DicomTag.StudyDate, string.Empty);
                if (!string.IsNullOrWhiteSpace(studyDate))
                {
                    result.EarliestStudyDate = result.EarliestStudyDate == null || string.CompareOrdinal(studyDate, result.EarliestStudyDate) < 0 ? studyDate : result.EarliestStudyDate;
                    result.LatestStudyDate = result.LatestStudyDate == null || string.CompareOrdinal(studyDate, result.LatestStudyDate) > 0 ? studyDate : result.LatestStudyDate;
                }

                if (request.DryRun)
                {
                    result.WouldImportCount++;
                    continue;
                }

                if (result.RegisteredInstanceCount + result.RegistrationFailureCount >= maxRegistered)
                {
                    result.RegistrationLimitReached = true;
                    continue;
                }

                if (await LocalDicomRepositoryService.Instance.TryRegisterFileAsync(file))
                {
                    result.RegisteredInstanceCount++;
                    result.ImportedInstanceCount++;
                }
                else
                {
                    result.RegistrationFailureCount++;
                }
            }

            result.PatientCount = patients.Count;
            result.StudyCount = studies.Count;
            result.SeriesCount = series.Count;
            result.SopInstanceCount = instances.Count;
            result.SopClassDistribution = sopClasses;
            result.TransferSyntaxDistribution = syntaxes;
        }

        private static void Count(Dictionary<string, int> counts, string key)
        {
            counts.TryGetValue(key ?? string.Empty, out int count);
            counts[key ?? string.Empty] = count + 1;
        }
    }

    /// <summary>The Import Center as the dashboard calls it: a folder, where it lands, and how it is read.</summary>
    internal static class LocalDicomFilesystemImportClient
    {
        public static async Task<LocalDicomFilesystemImportResult> ApplyAsync(
            StorageFolder folder,
            ConnectionDashboardConnectionSummary destination,
            string destinationName,
            bool dryRun,
            LocalDicomFilesystemImportMode importMode)
        {
            bool mediaOnly = importMode == LocalDicomFilesystemImportMode.DicomdirMediaOnly;
            LocalDicomFilesystemImportResult result = await LocalDicomFilesystemImportService.Instance.ImportLooseFolderAsync(new LocalDicomFilesystemImportRequest
            {
                SourceFolder = folder,
                SourceLabel = folder?.Name,
                ImportMode = importMode,
                Recursive = true,
                DryRun = dryRun,
                ImportDicomdirReferencedFiles = mediaOnly,
                IncludeLooseDicomCandidates = !mediaOnly,
                RequireDicomdir = mediaOnly,
            });
            result.DestinationName = destinationName ?? destination?.Name;
            return result;
        }
    }
}
