/*
 * Registers cached DICOM files in a local index and manages the retained-file folders on disk.
 * CreateIndexRecordAsync parses a file with fo-dicom, hashes it and builds an index record,
 * returning null when a required UID is missing. TryRegisterFileAsync builds on it and decides
 * whether to only refresh an existing record, resolve a cloud mapping, or merge and upsert into
 * LocalDicomIndexStore. RequeueToWorkingAsync copies a retained file back into a working folder
 * under its internal instance id. The folder helpers create the store, quarantine and hash-sharded
 * instances folders on demand and cache them in static fields on App, so every caller shares one
 * set of folder handles.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Storage;
using FellowOakDicom;
using LORVIDEX.Core.Ingest;

namespace AlbeRo.Classes
{
    internal sealed partial class LocalDicomRepositoryService
    {
        public async Task InitializeAsync()
        {
            await EnsureFoldersAsync();
        }

        public async Task<LocalDicomIndexRecord> CreateIndexRecordAsync(StorageFile cachedDicomFile, string sourceKind, string sourceWorkingName, Guid appImageId)
        {
            string contentSha256;
            long fileSizeBytes;
            DicomFile dicomFile;
            // One read stream serves the full DICOM parse, the byte length and the content hash,
            // so the file is opened only once.
            using (Stream stream = await cachedDicomFile.OpenStreamForReadAsync())
            {
                dicomFile = DicomFile.Open(stream, FileReadOption.ReadAll);
                fileSizeBytes = stream.Length;
                contentSha256 = RetainedRegistration.ComputeContentSha256(stream);
            }

            DicomDataset dataset = dicomFile.Dataset;
            var sopInstanceUid = dataset.GetSingleValueOrDefault<string>(DicomTag.SOPInstanceUID, null);
            var studyInstanceUid = dataset.GetSingleValueOrDefault<string>(DicomTag.StudyInstanceUID, null);
            var seriesInstanceUid = dataset.GetSingleValueOrDefault<string>(DicomTag.SeriesInstanceUID, null);

            // All three UIDs are needed to identify the instance, so a missing or blank one logs a
            // diagnostic and returns null; TryRegisterFileAsync treats that null as "not
            // registered" and returns false.
            if (string.IsNullOrWhiteSpace(sopInstanceUid) || string.IsNullOrWhiteSpace(studyInstanceUid) || string.IsNullOrWhiteSpace(seriesInstanceUid))
            {
                await App.AppendSupportDiagnosticAsync(
                    "LocalDicomRepository",
                    "Skipping retained registration because the cached DICOM is missing required identity tags.");
                return null;
            }

            // Uses the round-trip "O" format, and the same instant fills both ReceivedUtc and
            // LastSeenUtc on a fresh record.
            var nowUtc = DateTimeOffset.UtcNow.ToString("O");
            // A null or blank source kind becomes "imginbox-cache"; any other value is stored
            // trimmed.
            var normalizedSource = string.IsNullOrWhiteSpace(sourceKind) ? "imginbox-cache" : sourceKind.Trim();

            return new LocalDicomIndexRecord
            {
                SopInstanceUid = sopInstanceUid,
                InternalInstanceId = RetainedRegistration.ComputeInternalInstanceId(sopInstanceUid, contentSha256),
                StudyInstanceUid = studyInstanceUid,
                SeriesInstanceUid = seriesInstanceUid,
                SopClassUid = dataset.GetSingleValueOrDefault<string>(DicomTag.SOPClassUID, null),
                TransferSyntaxUid = dicomFile.FileMetaInfo?.GetSingleValueOrDefault<string>(DicomTag.TransferSyntaxUID, null),
                Modality = dataset.GetSingleValueOrDefault<string>(DicomTag.Modality, null),
                PatientId = dataset.GetSingleValueOrDefault<string>(DicomTag.PatientID, null),
                PatientName = dataset.GetSingleValueOrDefault<string>(DicomTag.PatientName, null),
                StudyDate = dataset.GetSingleValueOrDefault<string>(DicomTag.StudyDate, null),
                SeriesNumber = GetNullableInt(dataset, DicomTag.SeriesNumber),
                InstanceNumber = GetNullableInt(dataset, DicomTag.InstanceNumber),
                ReceivedUtc = nowUtc,
                LastSeenUtc = nowUtc,
                FilePath = null,
                FileSizeBytes = fileSizeBytes,
                ContentSha256 = contentSha256,
                SourceKind = normalizedSource,
                SourceWorkingName = sourceWorkingName,
                AppImageId = RetainedRegistration.ResolveAppImageId(appImageId),
                CloudHdImgUrl = null,
                CloudMappingLastSeenUtc = null,
                CloudOriginalState = "unknown",
                RetentionState = "retained"
            };
        }

        /// <summary>
        /// Returns true when a merged record was upserted, or when cloud-mapping resolution left a
        /// record in the store for the SOP instance UID. It returns false for a timestamp-only
        /// refresh, a file missing identity tags, or any exception.
        /// </summary>
        public async Task<bool> TryRegisterFileAsync(StorageFile incomingFile, LocalDicomIndexRecord existingRecord = null)
        {
            try
            {
                string existingContentSha256;
                // Reading the incoming file first means an unreadable file throws into the catch
                // below before any folder or index work starts.
                using (Stream stream = await incomingFile.OpenStreamForReadAsync())
                {
                    existingContentSha256 = RetainedRegistration.ComputeContentSha256(stream);
                }

                await EnsureFoldersAsync();

                var activeRecord = existingRecord != null
                    ? await LocalDicomIndexStore.Instance.TryGetInstanceAsync(existingRecord.SopInstanceUid)
                    : null;
                // When no record is supplied, a new default record becomes the base, so its source
                // kind, working name and app image id feed into CreateIndexRecordAsync.
                var baseRecord = existingRecord ?? activeRecord ?? new LocalDicomIndexRecord();
                var needsCloudMappingCheck = ShouldRevalidateCloudMapping(baseRecord);

                // The short path applies only when the record is already marked likely-original,
                // no revalidation is due, and its retained file still exists on disk. In that case
                // only the record's timestamps are refreshed, by merging it with itself at the
                // current UTC time.
                if (baseRecord.CloudOriginalState == RetainedRegistration.OriginalStateLikely
                    && !needsCloudMappingCheck
                    && !string.IsNullOrWhiteSpace(baseRecord.FilePath)
                    && await DoesFileExistAsync(baseRecord.FilePath))
                {
                    var updatedExisting = MergeRecord(baseRecord, baseRecord, DateTimeOffset.UtcNow.ToString("O"));
                    await LocalDicomIndexStore.Instance.UpsertAsync(updatedExisting);
                    return false;
                }

                // AppImageId is stored as a string. A value that does not parse as a Guid is
                // passed as Guid.Empty and left for ResolveAppImageId to handle.
                var incomingRecord = await CreateIndexRecordAsync(
                    incomingFile,
                    baseRecord.SourceKind,
                    baseRecord.SourceWorkingName,
                    Guid.TryParse(baseRecord.AppImageId, out Guid baseAppImageId) ? baseAppImageId : Guid.Empty);
                if (incomingRecord == null)
                {
                    return false;
                }

                // When revalidation is due and TryResolveCloudMappingAsync reports success, that
                // call has handled persistence. The result then only reflects whether the store
                // now holds the instance. Otherwise control falls through to the normal merge and
                // upsert.
                if (needsCloudMappingCheck
                    && await TryResolveCloudMappingAsync(baseRecord, incomingRecord, incomingFile))
                {
                    var refreshedRecord = await LocalDicomIndexStore.Instance.TryGetInstanceAsync(baseRecord.SopInstanceUid);
                    return refreshedRecord != null;
                }

                var persistedRecord = MergeRecord(baseRecord, incomingRecord);
                await LocalDicomIndexStore.Instance.UpsertAsync(persistedRecord);
                return true;
            }
            catch (Exception ex)
            {
                await App.AppendSupportDiagnosticAsync("LocalDicomRepository", "Failed to register incoming DICOM.", ex);
                return false;
            }
        }

        /// <summary>
        /// The copy is named InternalInstanceId + ".dcm" with FailIfExists, so requeuing the same
        /// row twice gives AlreadyInWorking instead of overwriting.
        /// </summary>
        public async Task<RequeueOutcome> RequeueToWorkingAsync(LocalDicomIndexRecord row, StorageFolder working)
        {
            if (!HasExistingRetainedFile(row))
            {
                return RequeueOutcome.FileMissing;
            }

            try
            {
                try
                {
                    var source = await StorageFile.GetFileFromPathAsync(row.FilePath);
                    await source.CopyAsync(working, row.InternalInstanceId + ".dcm", NameCollisionOption.FailIfExists);
                    return RequeueOutcome.Copied;
                }
                catch (Exception ex) when (ex.HResult == unchecked((int)0x800700B7))
                {
                    return RequeueOutcome.AlreadyInWorking;
                }
            }
            catch (Exception ex)
            {
                await App.AppendSupportDiagnosticAsync("LocalDicomRepository", "stage=shared-sop-recovery outcome=copy-failed internalInstanceId=" + row.InternalInstanceId, ex);
                return RequeueOutcome.Failed;
            }
        }

        /// <summary>
        /// Does nothing unless a copy was made and both a folder and a name are given. A missing
        /// item, or one that is not a file, is ignored. Deletion is permanent and skips the recycle
        /// bin, and failures are logged, not rethrown.
        /// </summary>
        private async Task DeleteStoredFileIfNotReferencedAsync(bool copiedToDestination, StorageFolder destinationFolder, string destinationName)
        {
            try
            {
                if (!copiedToDestination || destinationFolder == null || string.IsNullOrWhiteSpace(destinationName))
                {
                    return;
                }

                var destinationItem = await destinationFolder.TryGetItemAsync(destinationName);
                if (destinationItem is StorageFile destinationFile)
                {
                    await destinationFile.DeleteAsync(StorageDeleteOption.PermanentDelete);
                }
            }
            catch (Exception ex)
            {
                await App.AppendSupportDiagnosticAsync("LocalDicomRepository", "Failed to remove a copied retained DICOM after conflict detection.", ex);
            }
        }

        /// <summary>
        /// The cached quarantine folder short-circuits everything, so after the first success later
        /// calls do no I/O. Otherwise the store folder is created under LocalFolder at
        /// App.aAppDataRootPath combined with App.aDicomStorePath, then the quarantine folder
        /// inside it. OpenIfExists makes repeated or concurrent creation reuse existing folders.
        /// </summary>
        private async Task<StorageFolder> EnsureFoldersAsync()
        {
            if (App.aDicomStoreQuarantineFolder != null)
            {
                return App.aDicomStoreQuarantineFolder;
            }

            if (App.aDicomStoreFolder == null)
            {
                App.aDicomStoreFolder = await ApplicationData.Current.LocalFolder.CreateFolderAsync(Path.Combine(App.aAppDataRootPath, App.aDicomStorePath), CreationCollisionOption.OpenIfExists);
            }

            App.aDicomStoreQuarantineFolder = await App.aDicomStoreFolder.CreateFolderAsync(App.aDicomStoreQuarantinePath, CreationCollisionOption.OpenIfExists);
            return App.aDicomStoreQuarantineFolder;
        }

        /// <summary>
        /// Builds a two-level shard path from the upper-cased hash inside the instances folder,
        /// creating each level as needed. For example, a hash starting "ab12" maps to AB/12. A
        /// blank hash becomes "0000" and maps to 00/00. A three-character hash "ABC" gives AB/00,
        /// and a one-character hash gives 00/00.
        /// </summary>
        private async Task<StorageFolder> EnsureInstancesFoldersAsync(string contentSha256)
        {
            // The instances folder is cached on App like the quarantine folder and shares the same
            // store root, which is created here too if nothing has set it yet.
            if (App.aDicomStoreInstancesFolder == null)
            {
                if (App.aDicomStoreFolder == null)
                {
                    App.aDicomStoreFolder = await ApplicationData.Current.LocalFolder.CreateFolderAsync(Path.Combine(App.aAppDataRootPath, App.aDicomStorePath), CreationCollisionOption.OpenIfExists);
                }

                App.aDicomStoreInstancesFolder = await App.aDicomStoreFolder.CreateFolderAsync(App.aDicomStoreInstancesPath, CreationCollisionOption.OpenIfExists);
            }

            var normalizedHash = string.IsNullOrWhiteSpace(contentSha256) ? "0000" : contentSha256.ToUpperInvariant();
            var shard1 = normalizedHash.Length >= 2 ? normalizedHash.Substring(0, 2) : "00";
            var shard2 = normalizedHash.Length >= 4 ? normalizedHash.Substring(2, 2) : "00";
            var shardFolder = await App.aDicomStoreInstancesFolder.CreateFolderAsync(shard1, CreationCollisionOption.OpenIfExists);
            return await shardFolder.CreateFolderAsync(shard2, CreationCollisionOption.OpenIfExists);
        }

        /// <summary>
        /// Opens its own read stream and disposes it after hashing, for callers that hold only a
        /// StorageFile.
        /// </summary>
        private static async Task<string> ComputeContentSha256Async(StorageFile file)
        {
            using (Stream stream = await file.OpenStreamForReadAsync())
            {
                return RetainedRegistration.ComputeContentSha256(stream);
            }
        }
    }
}
