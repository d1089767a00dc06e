using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FellowOakDicom;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>The pieces of registering a cached DICOM file in the local repository (record, store folder, quarantine).</summary>
    internal sealed partial class LocalDicomRepositoryService
    {
        private Task<LocalDicomIndexRecord> BuildRecordAsync(StorageFile cachedDicomFile, string sourceWorkingName, Guid appImageId, string sourceKind)
        {
            return CreateIndexRecordAsync(cachedDicomFile, sourceKind, sourceWorkingName, appImageId);
        }

        private static int? GetNullableInt(DicomDataset dataset, DicomTag tag)
        {
            string text = dataset?.GetSingleValueOrDefault<string>(tag, null);
            return int.TryParse(text?.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int value) ? value : null;
        }

        private Task<StorageFolder> GetInstanceBucketFolderAsync(string contentSha256)
        {
            return EnsureInstancesFoldersAsync(contentSha256);
        }

        private static Task<string> ComputeSha256Async(StorageFile file)
        {
            return ComputeContentSha256Async(file);
        }

        private static bool HasExistingRetainedFile(LocalDicomIndexRecord record)
        {
            return !string.IsNullOrWhiteSpace(record?.FilePath) && File.Exists(record.FilePath);
        }

        private Task DeleteRetainedCopyIfPresentAsync(StorageFolder folder, string fileName, bool copiedIntoRepository)
        {
            return DeleteStoredFileIfNotReferencedAsync(copiedIntoRepository, folder, fileName);
        }

        /// <summary>A kept row of the same SOP Instance UID whose content differs from the incoming one.</summary>
        private static LocalDicomIndexRecord FindDifferentContentSibling(IEnumerable<LocalDicomIndexRecord> rows, string contentSha256)
        {
            return (rows ?? Array.Empty<LocalDicomIndexRecord>()).FirstOrDefault(row => row != null
                && !string.Equals(row.ContentSha256, contentSha256, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Keeps a copy of an incoming object that conflicts with a kept one; answers the quarantine path.</summary>
        private async Task<string> QuarantineConflictAsync(StorageFile cachedDicomFile, LocalDicomIndexRecord record)
        {
            StorageFolder quarantine = await EnsureFoldersAsync();
            string name = "conflict-" + (record?.InternalInstanceId ?? Guid.NewGuid().ToString("N")) + ".dcm";
            StorageFile copy = await cachedDicomFile.CopyAsync(quarantine, name, NameCollisionOption.GenerateUniqueName);
            return copy.Path;
        }

        /// <summary>Keeps a copy of a file that cannot be registered (not DICOM, identity missing); answers the quarantine path.</summary>
        private async Task<string> QuarantineInvalidFileAsync(StorageFile cachedDicomFile, string reason)
        {
            StorageFolder quarantine = await EnsureFoldersAsync();
            string name = "invalid-" + (string.IsNullOrWhiteSpace(reason) ? "unknown" : reason.Trim()) + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".dcm";
            StorageFile copy = await cachedDicomFile.CopyAsync(quarantine, name, NameCollisionOption.GenerateUniqueName);
            await App.AppendSupportDiagnosticAsync("LocalDicomRepository", "stage=quarantined-invalid reason=" + (reason ?? "(none)") + " path=" + copy.Path);
            return copy.Path;
        }

        private static string BuildConflictDiagnosticMessage(string sopInstanceUid, string existingContentSha256, string incomingContentSha256, string quarantinePath)
        {
            return "stage=retained-conflict-quarantined sopInstanceUid=" + (sopInstanceUid ?? "(none)")
                + " existingHash=" + (existingContentSha256 ?? "(none)") + " incomingHash=" + (incomingContentSha256 ?? "(none)")
                + " quarantine=" + (quarantinePath ?? "(none)");
        }

        private static string BuildRegistrationStalePathDiagnosticMessage(string sopInstanceUid, string stalePath, string retainedPath, string contentSha256)
        {
            return "stage=retained-stale-path-replaced sopInstanceUid=" + (sopInstanceUid ?? "(none)")
                + " stalePath=" + (stalePath ?? "(none)") + " retainedPath=" + (retainedPath ?? "(none)") + " hash=" + (contentSha256 ?? "(none)");
        }

        /// <summary>Upper bound of app images checked for one incoming object's presence in DradeZa.</summary>
        private const int MaxDradeZaPresenceCandidateImages = 50;

        private Task<StorageFolder> EnsureQuarantineFolderAsync()
        {
            return EnsureFoldersAsync();
        }

        private Task<RequeueOutcome> CopyRetainedToWorkingAsync(LocalDicomIndexRecord record, StorageFolder workingFolder)
        {
            return RequeueToWorkingAsync(record, workingFolder);
        }

        /// <summary>Rewrites the shared-SOP recovery journal (one internal instance id a line); an empty journal is removed.</summary>
        private static async Task WriteSharedSopRecoveryJournalAsync(StorageFolder indexFolder, List<string> journal)
        {
            var lines = (journal ?? new List<string>()).Where(line => !string.IsNullOrWhiteSpace(line)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (lines.Count == 0)
            {
                if (await indexFolder.TryGetItemAsync(SharedSopRecoveryJournalName) is StorageFile existing)
                {
                    await existing.DeleteAsync(StorageDeleteOption.PermanentDelete);
                }

                return;
            }

            StorageFile file = await indexFolder.CreateFileAsync(SharedSopRecoveryJournalName, CreationCollisionOption.ReplaceExisting);
            await FileIO.WriteLinesAsync(file, lines);
        }

        /// <summary>A DICOM date (yyyyMMdd) as Unix epoch milliseconds (UTC midnight); 0 when absent or malformed.</summary>
        private static long ParseDicomDateToMillis(string dicomDate)
        {
            return DateTime.TryParseExact(dicomDate?.Trim(), "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out DateTime date)
                ? new DateTimeOffset(date, TimeSpan.Zero).ToUnixTimeMilliseconds()
                : 0;
        }

        // ---- receive preflight ----

        private static LocalDicomRepositoryReceivePreflightResult CreateContinuePreflightResult(LocalDicomIndexRecord incoming, string outcome, LocalDicomIndexRecord existing = null)
        {
            return new LocalDicomRepositoryReceivePreflightResult
            {
                ContinueProcessing = true,
                Outcome = outcome,
                SopInstanceUid = incoming?.SopInstanceUid,
                InternalInstanceId = incoming?.InternalInstanceId,
                IncomingContentHash = incoming?.ContentSha256,
                ExistingContentHash = existing?.ContentSha256,
                ExistingFilePath = existing?.FilePath,
                ExistingAppImageId = existing?.AppImageId,
                ExistingRecord = existing,
                IncomingRecord = incoming
            };
        }

        /// <summary>The object is saved (it maps to an app image) but its local copy was evicted: not imported again.</summary>
        private static LocalDicomRepositoryReceivePreflightResult CreateAlreadySavedWithoutLocalCopyResult(LocalDicomIndexRecord incoming, LocalDicomIndexRecord existing, string restoredFilePath)
        {
            return new LocalDicomRepositoryReceivePreflightResult
            {
                ContinueProcessing = false,
                Outcome = "retained-saved-without-local-copy",
                SopInstanceUid = incoming?.SopInstanceUid,
                InternalInstanceId = incoming?.InternalInstanceId,
                IncomingContentHash = incoming?.ContentSha256,
                ExistingContentHash = existing?.ContentSha256,
                ExistingFilePath = restoredFilePath,
                ExistingAppImageId = existing?.AppImageId,
                ExistingRecord = existing,
                IncomingRecord = incoming
            };
        }

        /// <summary>The incoming file holds the same dataset as the kept one (they differ in file meta only).</summary>
        private static Task<bool> IsMetaOnlyEquivalentAsync(StorageFile cachedDicomFile, LocalDicomIndexRecord existing)
        {
            return IsCachedFileDuplicateOfExistingRecordAsync(cachedDicomFile, existing);
        }

        private static string ComputeNormalizedDatasetSha256(DicomFile file)
        {
            try
            {
                return file?.Dataset == null ? null : LORVIDEX.Dicom.DicomDatasetHash.ComputeSha256(file.Dataset);
            }
            catch
            {
                return null;
            }
        }

        private static string ExistingFileOrNull(string path)
        {
            return !string.IsNullOrWhiteSpace(path) && File.Exists(path) ? path : null;
        }

        private static bool HasAppImageIdentity(LocalDicomIndexRecord record)
        {
            return Guid.TryParse(record?.AppImageId, out Guid id) && id != Guid.Empty;
        }

        /// <summary>The row maps to an app image whose cloud original is confirmed.</summary>
        internal static bool IsCloudOriginalDurable(LocalDicomIndexRecord record)
        {
            return HasAppImageIdentity(record)
                && string.Equals(NormalizeText(record.CloudOriginalState), LORVIDEX.Core.Ingest.DicomStoreEviction.ConfirmedCloudOriginalState, StringComparison.OrdinalIgnoreCase);
        }

        private static string DescribeCloudOriginalDurability(LocalDicomIndexRecord record)
        {
            if (record == null) return "no-row";
            if (!HasAppImageIdentity(record)) return "no-app-image";
            return IsCloudOriginalDurable(record) ? "cloud-original-confirmed" : "cloud-original-" + (NormalizeText(record.CloudOriginalState) ?? "unknown");
        }

        /// <summary>A kept duplicate that never reached the cloud (no app image) continues, so the import completes.</summary>
        private static bool ShouldContinueRetainedDuplicateForCloudImport(string sourceKind, LocalDicomIndexRecord existing)
        {
            return existing != null && !HasAppImageIdentity(existing);
        }

        private Task<LocalDicomRepositoryReceivePreflightResult> TryRestoreStaleRetainedDuplicateAsync(
            StorageFile cachedDicomFile, string sourceWorkingName, string sourceKind, LocalDicomIndexRecord incoming, LocalDicomIndexRecord existing)
        {
            return CheckReceiveForStaleRetainedDuplicate(incoming, existing, cachedDicomFile, sourceKind, sourceWorkingName);
        }

        private static Task<LocalDicomRepositoryReceivePreflightResult> TryResolveUnsentRetainedImageAsync(
            string sourceKind, LocalDicomIndexRecord existing, LocalDicomIndexRecord incoming, StorageFile cachedDicomFile, string branch)
        {
            return CheckReceiveForUnsentImage(existing, sourceKind, branch, cachedDicomFile, incoming);
        }

        private Task<LocalDicomRepositoryReceivePreflightResult> TrySkipExistingDradeZaDuplicateAsync(
            StorageFile cachedDicomFile, string sourceWorkingName, string sourceKind, LocalDicomIndexRecord incoming, LocalDicomPresenceCheckStats stats)
        {
            return CheckReceiveForDradeZaDuplicate(sourceKind, incoming, stats, cachedDicomFile, sourceWorkingName);
        }

        /// <summary>Puts the incoming copy back as the local file of a saved (evicted) row, keeping its app image mapping.</summary>
        private Task<LocalDicomRepositoryRegistrationResult> RestoreSavedCopyWithoutImportAsync(StorageFile cachedDicomFile, LocalDicomIndexRecord incoming, LocalDicomIndexRecord existing)
        {
            Guid.TryParse(existing?.AppImageId, out Guid appImageId);
            if (incoming != null)
            {
                incoming.CloudHdImgUrl = incoming.CloudHdImgUrl ?? existing?.CloudHdImgUrl;
                incoming.CloudOriginalState = existing?.CloudOriginalState ?? incoming.CloudOriginalState;
            }

            return MoveCachedDicomIntoRepositoryAsync(cachedDicomFile, existing?.SourceWorkingName ?? incoming?.SourceWorkingName, appImageId, existing?.SourceKind ?? incoming?.SourceKind, incoming);
        }

        private static string BuildNonConformantSiblingDiagnosticMessage(string sopInstanceUid, string existingContentSha256, string incomingContentSha256, string internalInstanceId)
        {
            return "stage=receive-preflight outcome=new-nonconformant-sop-sibling sopInstanceUid=" + (sopInstanceUid ?? "(none)")
                + " existingHash=" + (existingContentSha256 ?? "(none)") + " incomingHash=" + (incomingContentSha256 ?? "(none)")
                + " internalInstanceId=" + (internalInstanceId ?? "(none)");
        }

        private static string BuildEvictedDuplicateDiagnosticMessage(string sopInstanceUid, LocalDicomIndexRecord existing, string incomingContentSha256, string sourceKind)
        {
            return "stage=receive-preflight outcome=retained-saved-without-local-copy sopInstanceUid=" + (sopInstanceUid ?? "(none)")
                + " internalInstanceId=" + (existing?.InternalInstanceId ?? "(none)") + " appImageId=" + (existing?.AppImageId ?? "(none)")
                + " retention=" + (existing?.RetentionState ?? "(none)") + " incomingHash=" + (incomingContentSha256 ?? "(none)")
                + " sourceKind=" + (sourceKind ?? "(none)") + " cloudDurability=" + DescribeCloudOriginalDurability(existing);
        }

        private static string BuildDuplicateNeedsCloudImportDiagnosticMessage(string sopInstanceUid, string existingFilePath, string contentSha256, string durability)
        {
            return "stage=receive-preflight outcome=retained-duplicate-needs-cloud-import sopInstanceUid=" + (sopInstanceUid ?? "(none)")
                + " existingFile=" + (existingFilePath ?? "(none)") + " hash=" + (contentSha256 ?? "(none)") + " cloudDurability=" + (durability ?? "(none)");
        }

        private static string BuildDuplicateDiagnosticMessage(string sopInstanceUid, string existingFilePath, string contentSha256)
        {
            return "stage=receive-preflight outcome=retained-duplicate-skipped sopInstanceUid=" + (sopInstanceUid ?? "(none)")
                + " existingFile=" + (existingFilePath ?? "(none)") + " hash=" + (contentSha256 ?? "(none)");
        }

        private static string BuildStaleRetainedDuplicateDiagnosticMessage(string sopInstanceUid, string staleFilePath, string contentSha256)
        {
            return "stage=receive-preflight outcome=retained-duplicate-file-missing sopInstanceUid=" + (sopInstanceUid ?? "(none)")
                + " staleFile=" + (staleFilePath ?? "(none)") + " hash=" + (contentSha256 ?? "(none)");
        }

        private static string BuildRestoredRetainedDuplicateDiagnosticMessage(string sopInstanceUid, string staleFilePath, string restoredFilePath, string contentSha256)
        {
            return "stage=receive-preflight outcome=retained-duplicate-restored sopInstanceUid=" + (sopInstanceUid ?? "(none)")
                + " staleFile=" + (staleFilePath ?? "(none)") + " restoredFile=" + (restoredFilePath ?? "(none)") + " hash=" + (contentSha256 ?? "(none)");
        }

        private static string BuildStaleRetainedRestoreFailedDiagnosticMessage(string sopInstanceUid, string staleFilePath, string contentSha256, string failureDetail)
        {
            return "stage=receive-preflight outcome=retained-duplicate-restore-failed sopInstanceUid=" + (sopInstanceUid ?? "(none)")
                + " staleFile=" + (staleFilePath ?? "(none)") + " hash=" + (contentSha256 ?? "(none)") + " failure=" + (failureDetail ?? "(none)");
        }
    }

    internal sealed partial class LocalDicomIndexStore
    {
        /// <summary>Every retained row of a SOP Instance UID (several when different objects share it).</summary>
        public async Task<IReadOnlyList<LocalDicomIndexRecord>> TryGetInstancesBySopAsync(string sopInstanceUid)
        {
            if (string.IsNullOrWhiteSpace(sopInstanceUid))
            {
                return Array.Empty<LocalDicomIndexRecord>();
            }

            return await QueryAsync(new LocalDicomQueryCriteria { SopInstanceUid = sopInstanceUid.Trim(), MaxResults = 100 }).ConfigureAwait(false);
        }

        // ---- unsent saves, cloud mapping, shared-SOP links ----

        public Task<bool> TryMarkUnsentSaveAsync(Guid appImageId, string workingName)
        {
            return TryMarkSaveUnsentByWorkingNameAsync(appImageId, workingName);
        }

        /// <summary>True when the app image was saved locally but is marked as not yet sent.</summary>
        public async Task<bool> IsUnsentSaveAsync(Guid appImageId)
        {
            if (appImageId == Guid.Empty)
            {
                return false;
            }

            await InitializeAsync().ConfigureAwait(false);
            StorageFile databaseFile = await EnsureDatabaseFileAsync().ConfigureAwait(false);
            using (var connection = OpenConnection(databaseFile.Path))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT 1 FROM dicom_unsent_saves WHERE app_image_id = $appImageId LIMIT 1;";
                command.Parameters.AddWithValue("$appImageId", appImageId.ToString("D"));
                return command.ExecuteScalar() != null;
            }
        }

        public async Task<bool> TryClearUnsentSaveAsync(Guid appImageId)
        {
            if (appImageId == Guid.Empty)
            {
                return false;
            }

            await InitializeAsync().ConfigureAwait(false);
            StorageFile databaseFile = await EnsureDatabaseFileAsync().ConfigureAwait(false);
            using (var connection = OpenConnection(databaseFile.Path))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "DELETE FROM dicom_unsent_saves WHERE app_image_id = $appImageId;";
                command.Parameters.AddWithValue("$appImageId", appImageId.ToString("D"));
                return command.ExecuteNonQuery() > 0;
            }
        }

        /// <summary>Records the cloud HD URL of the app image's rows and marks their cloud original confirmed.</summary>
        public Task<bool> TryUpdateCloudMappingAsync(string appImageId, string cloudHdImgUrl)
        {
            return UpdateCloudHdImgUrlIfMissingAsync(appImageId, cloudHdImgUrl);
        }

        /// <summary>
        /// Pairs of rows that share a SOP Instance UID and an app image but hold different content (each pair in both
        /// orders: the caller decides which one is the dropped sibling).
        /// </summary>
        public async Task<IReadOnlyList<KeyValuePair<LocalDicomIndexRecord, LocalDicomIndexRecord>>> QuerySharedSopLinkedSiblingsAsync()
        {
            await InitializeAsync().ConfigureAwait(false);
            StorageFile databaseFile = await EnsureDatabaseFileAsync().ConfigureAwait(false);
            var ids = new List<KeyValuePair<string, string>>();
            using (var connection = OpenConnection(databaseFile.Path))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT s.internal_instance_id, o.internal_instance_id FROM dicom_instances s " +
                    "JOIN dicom_instances o ON o.sop_instance_uid = s.sop_instance_uid AND o.app_image_id = s.app_image_id " +
                    "AND o.internal_instance_id <> s.internal_instance_id AND o.content_sha256 <> s.content_sha256 " +
                    "WHERE s.app_image_id IS NOT NULL AND TRIM(s.app_image_id) <> '' ORDER BY s.received_utc, s.internal_instance_id;";
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        ids.Add(new KeyValuePair<string, string>(reader.GetString(0), reader.GetString(1)));
                    }
                }
            }

            var pairs = new List<KeyValuePair<LocalDicomIndexRecord, LocalDicomIndexRecord>>();
            foreach (var pair in ids)
            {
                var sibling = await GetByInternalInstanceIdAsync(pair.Key).ConfigureAwait(false);
                var owner = await GetByInternalInstanceIdAsync(pair.Value).ConfigureAwait(false);
                if (sibling != null && owner != null)
                {
                    pairs.Add(new KeyValuePair<LocalDicomIndexRecord, LocalDicomIndexRecord>(sibling, owner));
                }
            }

            return pairs;
        }

        /// <summary>Removes a row's link to an app image (and its cloud mapping) when it still points at that image.</summary>
        public async Task<bool> TryClearWrongAppImageLinkAsync(string internalInstanceId, string appImageId)
        {
            if (string.IsNullOrWhiteSpace(internalInstanceId) || string.IsNullOrWhiteSpace(appImageId))
            {
                return false;
            }

            await InitializeAsync().ConfigureAwait(false);
            StorageFile databaseFile = await EnsureDatabaseFileAsync().ConfigureAwait(false);
            using (var connection = OpenConnection(databaseFile.Path))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "UPDATE dicom_instances SET app_image_id = NULL, cloud_hd_img_url = NULL, cloud_mapping_last_seen_utc = NULL, " +
                    "cloud_original_state = $localNonCloud, last_seen_utc = $now WHERE internal_instance_id = $id AND app_image_id = $appImageId;";
                command.Parameters.AddWithValue("$localNonCloud", LocalDicomIndexSchema.CloudOriginalStateLocalNonCloud);
                command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
                command.Parameters.AddWithValue("$id", internalInstanceId.Trim());
                command.Parameters.AddWithValue("$appImageId", appImageId.Trim());
                return command.ExecuteNonQuery() == 1;
            }
        }

        /// <summary>The reconciliation verdict kept for a study (null when none).</summary>
        public async Task<LocalDicomPatientReconciliationRecord> TryGetPatientReconciliationAsync(string studyInstanceUid)
        {
            if (string.IsNullOrWhiteSpace(studyInstanceUid))
            {
                return null;
            }

            return (await QueryPatientReconciliationAsync(null, 5000).ConfigureAwait(false))
                .FirstOrDefault(record => string.Equals(record.StudyInstanceUid, studyInstanceUid.Trim(), StringComparison.Ordinal));
        }

        public Task<IReadOnlyList<LocalDicomPatientReconciliationRecord>> QueryPatientReconciliationsAsync(string verdict, int maxResults)
        {
            return QueryPatientReconciliationAsync(verdict, maxResults);
        }

        public Task<IReadOnlyList<LocalDicomIndexRecord>> QueryInstancesAsync(LocalDicomQueryCriteria criteria)
        {
            return QueryAsync(criteria);
        }

        public Task<IReadOnlyList<LocalDicomIndexRecord>> QueryInstancesByAppImageIdAsync(string appImageId)
        {
            return QueryByAppImageIdAsync(appImageId);
        }

        public Task<LocalDicomIndexUpsertResult> UpsertInstanceAsync(LocalDicomIndexRecord record)
        {
            return UpsertAsync(record);
        }

        /// <summary>The normalized dataset hash kept when the row's file was evicted (null when none).</summary>
        public async Task<string> TryGetEvictedDatasetHashAsync(string internalInstanceId)
        {
            if (string.IsNullOrWhiteSpace(internalInstanceId))
            {
                return null;
            }

            await InitializeAsync().ConfigureAwait(false);
            StorageFile databaseFile = await EnsureDatabaseFileAsync().ConfigureAwait(false);
            using (var connection = OpenConnection(databaseFile.Path))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT normalized_dataset_sha256 FROM dicom_evicted_files WHERE internal_instance_id = $id;";
                command.Parameters.AddWithValue("$id", internalInstanceId.Trim());
                object value = command.ExecuteScalar();
                return value == null || value is DBNull ? null : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        public Task RecordRestoredForCommitmentAsync(string internalInstanceId, string filePath)
        {
            return MarkEvictedFileRestoredForCommitAsync(internalInstanceId, filePath);
        }

        public Task RecordConflictAsync(LocalDicomIndexRecord record, string existingContentSha256, string quarantinePath)
        {
            return SaveConflictAsync(record, existingContentSha256, quarantinePath);
        }
    }
}
