using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>What <see cref="LocalDicomIndexStore.UpsertAsync"/> did with a record.</summary>
    internal enum LocalDicomIndexUpsertResult
    {
        Inserted,
        Updated,
        Conflict
    }

    /// <summary>
    /// The SQLite database of the local DICOM index: one file, dicom-store/index/local-dicom-index.db, whose tables are
    /// created on first use (InitializeAsync, called at app start and before each query).
    /// </summary>
    internal sealed partial class LocalDicomIndexStore
    {
        private const string DatabaseFileName = "local-dicom-index.db";
        private const string RetainedState = "retained";

        private static readonly Lazy<LocalDicomIndexStore> sInstance = new Lazy<LocalDicomIndexStore>(() => new LocalDicomIndexStore());
        private readonly SemaphoreSlim mInitializeLock = new SemaphoreSlim(1, 1);
        private volatile bool mInitialized;

        public static LocalDicomIndexStore Instance => sInstance.Value;

        private LocalDicomIndexStore()
        {
        }

        private const string InstanceColumns =
            "internal_instance_id, sop_instance_uid, study_instance_uid, series_instance_uid, sop_class_uid, " +
            "transfer_syntax_uid, modality, patient_id, patient_name, study_date, series_number, instance_number, " +
            "received_utc, last_seen_utc, file_path, file_size_bytes, content_sha256, source_kind, source_working_name, " +
            "app_image_id, cloud_hd_img_url, cloud_mapping_last_seen_utc, cloud_original_state, retention_state";

        private static readonly string[] SchemaStatements =
        {
            "CREATE TABLE IF NOT EXISTS " + LocalDicomIndexSchema.DicomInstancesTable + " (" +
                LocalDicomIndexSchema.ColumnInternalInstanceId + " TEXT PRIMARY KEY NOT NULL, " +
                "sop_instance_uid TEXT NOT NULL, study_instance_uid TEXT, series_instance_uid TEXT, sop_class_uid TEXT, " +
                "transfer_syntax_uid TEXT, modality TEXT, patient_id TEXT, patient_name TEXT, study_date TEXT, " +
                "series_number INTEGER, instance_number INTEGER, " +
                LocalDicomIndexSchema.ColumnReceivedUtc + " TEXT, " + LocalDicomIndexSchema.ColumnLastSeenUtc + " TEXT, " +
                LocalDicomIndexSchema.ColumnFilePath + " TEXT, " + LocalDicomIndexSchema.ColumnFileSizeBytes + " INTEGER NOT NULL DEFAULT 0, " +
                "content_sha256 TEXT NOT NULL, " +
                LocalDicomIndexSchema.ColumnSourceKind + " TEXT, " + LocalDicomIndexSchema.ColumnSourceWorkingName + " TEXT, " +
                LocalDicomIndexSchema.ColumnAppImageId + " TEXT, " + LocalDicomIndexSchema.ColumnCloudHdImgUrl + " TEXT, " +
                "cloud_mapping_last_seen_utc TEXT, " + LocalDicomIndexSchema.ColumnCloudOriginalState + " TEXT, " +
                "retention_state TEXT NOT NULL DEFAULT 'retained');",
            "CREATE INDEX IF NOT EXISTS ix_dicom_instances_sop ON dicom_instances (sop_instance_uid);",
            "CREATE INDEX IF NOT EXISTS ix_dicom_instances_study ON dicom_instances (study_instance_uid);",
            "CREATE INDEX IF NOT EXISTS ix_dicom_instances_app_image ON dicom_instances (app_image_id);",
            "CREATE TABLE IF NOT EXISTS " + LocalDicomIndexSchema.DicomStoreDedupCandidatesTable + " (" +
                LocalDicomIndexSchema.ColumnDedupContentSha256 + " TEXT PRIMARY KEY NOT NULL, " +
                LocalDicomIndexSchema.ColumnDedupSopInstanceUid + " TEXT, " + LocalDicomIndexSchema.ColumnDedupTransferSyntaxUid + " TEXT, " +
                LocalDicomIndexSchema.ColumnDedupAppImageId + " TEXT, " + LocalDicomIndexSchema.ColumnDedupInternalInstanceId + " TEXT, " +
                LocalDicomIndexSchema.ColumnDedupFilePath + " TEXT, " + LocalDicomIndexSchema.ColumnDedupSourceKind + " TEXT, " +
                LocalDicomIndexSchema.ColumnDedupDecision + " TEXT, " + LocalDicomIndexSchema.ColumnDedupReason + " TEXT, " +
                LocalDicomIndexSchema.ColumnDedupReceivedUtc + " TEXT, " + LocalDicomIndexSchema.ColumnDedupResolvedUtc + " TEXT);",
            "CREATE TABLE IF NOT EXISTS dicom_instance_conflicts (id INTEGER PRIMARY KEY AUTOINCREMENT, sop_instance_uid TEXT NOT NULL, " +
                "existing_content_sha256 TEXT, incoming_content_sha256 TEXT, incoming_temp_path TEXT, detected_utc TEXT, resolution_state TEXT);",
            "CREATE TABLE IF NOT EXISTS dicom_patient_reconciliation (study_instance_uid TEXT PRIMARY KEY NOT NULL, source_kind TEXT, " +
                "device_patient_id TEXT, device_patient_name TEXT, device_patient_birth_date TEXT, device_patient_sex TEXT, verdict TEXT, " +
                "matched_unified_patient_id TEXT, match_tier TEXT, evidence_json TEXT, decided_by TEXT, decided_utc TEXT, created_utc TEXT);",
            "CREATE TABLE IF NOT EXISTS dicom_evicted_files (internal_instance_id TEXT PRIMARY KEY NOT NULL, file_path TEXT, " +
                "normalized_dataset_sha256 TEXT, evicted_utc TEXT, file_deleted_utc TEXT, restored_for_commitment_utc TEXT);",
            "CREATE TABLE IF NOT EXISTS dicom_unsent_saves (app_image_id TEXT PRIMARY KEY NOT NULL, working_name TEXT, marked_utc TEXT);",
            "CREATE TABLE IF NOT EXISTS patient_merge_aliases (tenant_id TEXT NOT NULL, source_patient_id TEXT NOT NULL, " +
                "destination_patient_id TEXT, evidence_source TEXT, observed_utc TEXT, PRIMARY KEY (tenant_id, source_patient_id));"
        };

        /// <summary>Creates the database and its tables once per run.</summary>
        public async Task InitializeAsync()
        {
            if (mInitialized)
            {
                return;
            }

            await mInitializeLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (mInitialized)
                {
                    return;
                }

                StorageFile databaseFile = await EnsureDatabaseFileAsync().ConfigureAwait(false);
                using (SqliteConnection connection = OpenConnection(databaseFile.Path))
                {
                    foreach (string statement in SchemaStatements)
                    {
                        using (SqliteCommand command = connection.CreateCommand())
                        {
                            command.CommandText = statement;
                            command.ExecuteNonQuery();
                        }
                    }
                }

                mInitialized = true;
            }
            finally
            {
                mInitializeLock.Release();
            }
        }

        /// <summary>A database file in dicom-store/index (created empty when missing); also the worklist and storage commitment stores' files.</summary>
        internal static async Task<StorageFile> EnsureDatabaseFileAsync(string fileName = DatabaseFileName)
        {
            StorageFolder indexFolder = App.aDicomStoreIndexFolder;
            if (indexFolder == null)
            {
                StorageFolder storeFolder = await ApplicationData.Current.LocalFolder
                    .CreateFolderAsync(Path.Combine(App.aAppDataRootPath, App.aDicomStorePath), CreationCollisionOption.OpenIfExists);
                indexFolder = await storeFolder.CreateFolderAsync(App.aDicomStoreIndexPath, CreationCollisionOption.OpenIfExists);
            }

            return await indexFolder.CreateFileAsync(fileName, CreationCollisionOption.OpenIfExists);
        }

        /// <summary>An open connection to the index database (WAL, so readers do not block the receiver's writes).</summary>
        private static SqliteConnection OpenConnection(string databasePath)
        {
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = databasePath,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Cache = SqliteCacheMode.Shared,
                DefaultTimeout = 30
            };
            var connection = new SqliteConnection(builder.ToString());
            connection.Open();
            using (SqliteCommand pragma = connection.CreateCommand())
            {
                pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA busy_timeout=30000;";
                pragma.ExecuteNonQuery();
            }

            return connection;
        }

        /// <summary>The retained row of a SOP instance (the one with this content hash when given), newest first.</summary>
        public async Task<LocalDicomIndexRecord> TryGetInstanceAsync(string sopInstanceUid, string contentSha256 = null)
        {
            if (string.IsNullOrWhiteSpace(sopInstanceUid))
            {
                return null;
            }

            await InitializeAsync().ConfigureAwait(false);
            StorageFile databaseFile = await EnsureDatabaseFileAsync().ConfigureAwait(false);
            using (SqliteConnection connection = OpenConnection(databaseFile.Path))
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT " + InstanceColumns + " FROM dicom_instances " +
                    "WHERE sop_instance_uid = $sopInstanceUid AND retention_state = $retained" +
                    (string.IsNullOrWhiteSpace(contentSha256) ? string.Empty : " AND content_sha256 = $contentSha256") +
                    " ORDER BY received_utc DESC LIMIT 1;";
                command.Parameters.AddWithValue("$sopInstanceUid", sopInstanceUid.Trim());
                command.Parameters.AddWithValue("$retained", RetainedState);
                if (!string.IsNullOrWhiteSpace(contentSha256))
                {
                    command.Parameters.AddWithValue("$contentSha256", NormalizeContentSha256(contentSha256));
                }

                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    return reader.Read() ? ReadRecord(reader) : null;
                }
            }
        }

        public Task<LocalDicomIndexRecord> TryGetByInternalInstanceIdAsync(string internalInstanceId)
        {
            return GetByInternalInstanceIdAsync(internalInstanceId);
        }

        /// <summary>Reads a row selected with <see cref="InstanceColumns"/>, in that order.</summary>
        private static LocalDicomIndexRecord ReadRecord(SqliteDataReader reader)
        {
            return new LocalDicomIndexRecord
            {
                InternalInstanceId = GetNullableString(reader, 0),
                SopInstanceUid = GetNullableString(reader, 1),
                StudyInstanceUid = GetNullableString(reader, 2),
                SeriesInstanceUid = GetNullableString(reader, 3),
                SopClassUid = GetNullableString(reader, 4),
                TransferSyntaxUid = GetNullableString(reader, 5),
                Modality = GetNullableString(reader, 6),
                PatientId = GetNullableString(reader, 7),
                PatientName = GetNullableString(reader, 8),
                StudyDate = GetNullableString(reader, 9),
                SeriesNumber = reader.IsDBNull(10) ? null : reader.GetInt32(10),
                InstanceNumber = reader.IsDBNull(11) ? null : reader.GetInt32(11),
                ReceivedUtc = GetNullableString(reader, 12),
                LastSeenUtc = GetNullableString(reader, 13),
                FilePath = GetNullableString(reader, 14),
                FileSizeBytes = reader.IsDBNull(15) ? 0 : reader.GetInt64(15),
                ContentSha256 = GetNullableString(reader, 16),
                SourceKind = GetNullableString(reader, 17),
                SourceWorkingName = GetNullableString(reader, 18),
                AppImageId = GetNullableString(reader, 19),
                CloudHdImgUrl = GetNullableString(reader, 20),
                CloudMappingLastSeenUtc = GetNullableString(reader, 21),
                CloudOriginalState = GetNullableString(reader, 22),
                RetentionState = GetNullableString(reader, 23)
            };
        }

        private static void InsertRecord(SqliteConnection connection, SqliteTransaction transaction, LocalDicomIndexRecord record)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "INSERT INTO dicom_instances (" + InstanceColumns + ") VALUES (" +
                    "$internalInstanceId, $sopInstanceUid, $studyInstanceUid, $seriesInstanceUid, $sopClassUid, $transferSyntaxUid, " +
                    "$modality, $patientId, $patientName, $studyDate, $seriesNumber, $instanceNumber, $receivedUtc, $lastSeenUtc, " +
                    "$filePath, $fileSizeBytes, $contentSha256, $sourceKind, $sourceWorkingName, $appImageId, $cloudHdImgUrl, " +
                    "$cloudMappingLastSeenUtc, $cloudOriginalState, $retentionState);";
                AddRecordParameters(command, record);
                command.ExecuteNonQuery();
            }
        }

        private static void UpdateRecord(SqliteConnection connection, SqliteTransaction transaction, LocalDicomIndexRecord record)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "UPDATE dicom_instances SET " +
                    "study_instance_uid = $studyInstanceUid, series_instance_uid = $seriesInstanceUid, sop_class_uid = $sopClassUid, " +
                    "transfer_syntax_uid = $transferSyntaxUid, modality = $modality, patient_id = $patientId, patient_name = $patientName, " +
                    "study_date = $studyDate, series_number = $seriesNumber, instance_number = $instanceNumber, " +
                    "received_utc = COALESCE(received_utc, $receivedUtc), last_seen_utc = $lastSeenUtc, file_path = $filePath, " +
                    "file_size_bytes = $fileSizeBytes, source_kind = $sourceKind, " +
                    "source_working_name = COALESCE($sourceWorkingName, source_working_name), app_image_id = $appImageId, " +
                    "cloud_hd_img_url = $cloudHdImgUrl, cloud_mapping_last_seen_utc = $cloudMappingLastSeenUtc, " +
                    "cloud_original_state = $cloudOriginalState, retention_state = $retentionState " +
                    "WHERE internal_instance_id = $internalInstanceId AND sop_instance_uid = $sopInstanceUid AND content_sha256 = $contentSha256;";
                AddRecordParameters(command, record);
                command.ExecuteNonQuery();
            }
        }

        private static void AddRecordParameters(SqliteCommand command, LocalDicomIndexRecord record)
        {
            string now = DateTimeOffset.UtcNow.ToString("O");
            object Db(object value) => value ?? DBNull.Value;
            command.Parameters.AddWithValue("$internalInstanceId", record.InternalInstanceId);
            command.Parameters.AddWithValue("$sopInstanceUid", record.SopInstanceUid);
            command.Parameters.AddWithValue("$studyInstanceUid", Db(NormalizeText(record.StudyInstanceUid)));
            command.Parameters.AddWithValue("$seriesInstanceUid", Db(NormalizeText(record.SeriesInstanceUid)));
            command.Parameters.AddWithValue("$sopClassUid", Db(NormalizeText(record.SopClassUid)));
            command.Parameters.AddWithValue("$transferSyntaxUid", Db(NormalizeText(record.TransferSyntaxUid)));
            command.Parameters.AddWithValue("$modality", Db(NormalizeText(record.Modality)));
            command.Parameters.AddWithValue("$patientId", Db(NormalizeText(record.PatientId)));
            command.Parameters.AddWithValue("$patientName", Db(NormalizeText(record.PatientName)));
            command.Parameters.AddWithValue("$studyDate", Db(NormalizeText(record.StudyDate)));
            command.Parameters.AddWithValue("$seriesNumber", Db(record.SeriesNumber));
            command.Parameters.AddWithValue("$instanceNumber", Db(record.InstanceNumber));
            command.Parameters.AddWithValue("$receivedUtc", NormalizeText(record.ReceivedUtc) ?? now);
            command.Parameters.AddWithValue("$lastSeenUtc", NormalizeText(record.LastSeenUtc) ?? now);
            command.Parameters.AddWithValue("$filePath", Db(NormalizeText(record.FilePath)));
            command.Parameters.AddWithValue("$fileSizeBytes", record.FileSizeBytes);
            command.Parameters.AddWithValue("$contentSha256", record.ContentSha256);
            command.Parameters.AddWithValue("$sourceKind", Db(NormalizeText(record.SourceKind)));
            command.Parameters.AddWithValue("$sourceWorkingName", Db(NormalizeText(record.SourceWorkingName)));
            command.Parameters.AddWithValue("$appImageId", Db(NormalizeText(record.AppImageId)));
            command.Parameters.AddWithValue("$cloudHdImgUrl", Db(NormalizeText(record.CloudHdImgUrl)));
            command.Parameters.AddWithValue("$cloudMappingLastSeenUtc", Db(NormalizeText(record.CloudMappingLastSeenUtc)));
            command.Parameters.AddWithValue("$cloudOriginalState", Db(NormalizeText(record.CloudOriginalState)));
            command.Parameters.AddWithValue("$retentionState", NormalizeText(record.RetentionState) ?? RetainedState);
        }

        /// <summary>Adds "column = $parameter" for a non-empty value; a value with * or ? is a DICOM wildcard match.</summary>
        private static void AddTextFilter(SqliteCommand command, List<string> predicates, string column, string parameterName, string value)
        {
            string text = NormalizeText(value);
            if (text == null || text == "*")
            {
                return;
            }

            if (text.IndexOf('*') >= 0 || text.IndexOf('?') >= 0)
            {
                predicates.Add(column + " LIKE $" + parameterName + " ESCAPE '\\'");
                string pattern = text.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_").Replace('*', '%').Replace('?', '_');
                command.Parameters.AddWithValue("$" + parameterName, pattern);
                return;
            }

            predicates.Add(column + " = $" + parameterName);
            command.Parameters.AddWithValue("$" + parameterName, text);
        }

        private static string GetNullableString(SqliteDataReader reader, int ordinal)
        {
            return reader.IsDBNull(ordinal) ? null : Convert.ToString(reader.GetValue(ordinal), System.Globalization.CultureInfo.InvariantCulture);
        }

        private static string NormalizeText(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        private static string NormalizeContentSha256(string value)
        {
            return NormalizeText(value)?.ToLowerInvariant();
        }
    }
}
