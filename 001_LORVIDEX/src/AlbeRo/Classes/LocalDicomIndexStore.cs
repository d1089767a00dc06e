/*
 * Keeps a local SQLite record of DICOM instances and of the patient reconciliation verdicts for
 * studies. Each public method awaits InitializeAsync and then EnsureDatabaseFileAsync, then opens
 * its own connection on the returned file's path and disposes it before returning. UpsertAsync
 * identifies a row by an internal id derived from the SOP Instance UID and the normalized content
 * hash. It fills blank incoming fields from the stored row before it writes, so callers can send
 * partial records without erasing known cloud mappings.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using LORVIDEX.Core.Ingest;
using Microsoft.Data.Sqlite;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>
    /// SQLite index of locally registered DICOM instances.
    /// </summary>
    internal sealed partial class LocalDicomIndexStore
    {

        /// <summary>
        /// Sets the cloud HD URL on the row with the given app image id.
        /// Returns <c>true</c> when a row was updated.
        /// </summary>
        public async Task<bool> UpdateCloudHdImgUrlIfMissingAsync(
            string appImageId,
            string cloudHdImgUrl)
        {
            // Blank or whitespace input returns false without touching the database.
            if (string.IsNullOrWhiteSpace(appImageId) ||
                string.IsNullOrWhiteSpace(cloudHdImgUrl))
            {
                return false;
            }

            await InitializeAsync().ConfigureAwait(false);
            StorageFile databaseFile = await EnsureDatabaseFileAsync()
                .ConfigureAwait(false);

            using (SqliteConnection connection = OpenConnection(databaseFile.Path))
            using (SqliteCommand command = connection.CreateCommand())
            {
                // The WHERE clause matches on app_image_id alone, so every row with that id is
                // overwritten whatever its current URL. The returned flag is true if at least one
                // row changed.
                command.CommandText =
                    "UPDATE dicom_instances " +
                    "SET cloud_hd_img_url = $cloudHdImgUrl, " +
                    "cloud_mapping_last_seen_utc = $cloudMappingLastSeenUtc, " +
                    "cloud_original_state = $cloudOriginalState " +
                    "WHERE app_image_id = $appImageId;";
                command.Parameters.AddWithValue("$cloudHdImgUrl", cloudHdImgUrl);
                command.Parameters.AddWithValue(
                    "$cloudMappingLastSeenUtc",
                    DateTimeOffset.UtcNow.ToString("O"));
                command.Parameters.AddWithValue(
                    "$cloudOriginalState",
                    "confirmed");
                command.Parameters.AddWithValue("$appImageId", appImageId);
                // ExecuteNonQuery reports affected rows; zero means no row carries this app image
                // id.
                return command.ExecuteNonQuery() > 0;
            }
        }

        /// <summary>
        /// Inserts a new registration row, or updates the existing row when the
        /// same <c>SOPInstanceUID</c> and content hash are already present.
        /// </summary>
        public async Task<LocalDicomIndexUpsertResult> UpsertAsync(
            LocalDicomIndexRecord record)
        {
            if (record == null)
            {
                throw new ArgumentNullException(nameof(record));
            }

            if (string.IsNullOrWhiteSpace(record.SopInstanceUid))
            {
                throw new ArgumentException(
                    "SOP Instance UID is required.",
                    nameof(record));
            }

            if (string.IsNullOrWhiteSpace(record.ContentSha256))
            {
                throw new ArgumentException(
                    "Content SHA-256 is required.",
                    nameof(record));
            }

            // The hash is normalized before the id is derived, so the id and the later comparison
            // both use the same form of the hash as the stored row.
            record.ContentSha256 = NormalizeContentSha256(record.ContentSha256);
            record.InternalInstanceId = RetainedRegistration.ComputeInternalInstanceId(
                record.SopInstanceUid,
                record.ContentSha256);

            await InitializeAsync().ConfigureAwait(false);
            StorageFile databaseFile = await EnsureDatabaseFileAsync()
                .ConfigureAwait(false);

            // One transaction covers the lookup and the write, so the existence check and the
            // insert or update are committed together or not at all.
            using (SqliteConnection connection = OpenConnection(databaseFile.Path))
            using (SqliteTransaction transaction = connection.BeginTransaction())
            {
                // The flag is needed after the reader is disposed, because the write below must
                // not run while the reader is still open on this connection.
                bool exists;

                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText =
                        "SELECT sop_instance_uid, content_sha256, app_image_id, " +
                        "cloud_hd_img_url, cloud_mapping_last_seen_utc, cloud_original_state " +
                        "FROM dicom_instances WHERE internal_instance_id = $internalInstanceId;";
                    command.Parameters.AddWithValue(
                        "$internalInstanceId",
                        record.InternalInstanceId);

                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        exists = reader.Read();

                        if (exists)
                        {
                            string storedSopUid = reader.IsDBNull(0)
                                ? null
                                : reader.GetString(0);
                            string storedHash = reader.IsDBNull(1)
                                ? null
                                : reader.GetString(1);

                            // The internal id is derived from the UID and hash, so a stored row
                            // whose UID or hash differs means two inputs mapped to the same id.
                            // The UID must match exactly, while the hash is compared ignoring
                            // case.
                            if (!string.Equals(
                                storedSopUid,
                                record.SopInstanceUid,
                                StringComparison.Ordinal) ||
                                !string.Equals(
                                    storedHash,
                                    record.ContentSha256,
                                    StringComparison.OrdinalIgnoreCase))
                            {
                                // Nothing has been written yet. The rollback just ends the
                                // transaction before Conflict is returned.
                                transaction.Rollback();
                                return LocalDicomIndexUpsertResult.Conflict;
                            }

                            string storedAppImageId = reader.IsDBNull(2)
                                ? null
                                : reader.GetString(2);

                            // Incoming values win when present. For example, a blank AppImageId
                            // with a stored "X" becomes "X", while a supplied "Y" stays "Y" and is
                            // written over "X".
                            if (string.IsNullOrWhiteSpace(record.AppImageId) &&
                                storedAppImageId != null)
                            {
                                record.AppImageId = storedAppImageId;
                            }

                            // The same fill-from-stored rule applies to the HD URL and the
                            // last-seen time, so a partial record never clears them.
                            if (string.IsNullOrWhiteSpace(record.CloudHdImgUrl) &&
                                !reader.IsDBNull(3))
                            {
                                record.CloudHdImgUrl = reader.GetString(3);
                            }

                            if (string.IsNullOrWhiteSpace(
                                    record.CloudMappingLastSeenUtc) &&
                                !reader.IsDBNull(4))
                            {
                                record.CloudMappingLastSeenUtc = reader.GetString(4);
                            }

                            string storedCloudOriginalState = reader.IsDBNull(5)
                                ? null
                                : reader.GetString(5);

                            // The merge sees the stored app image id as it was read and the
                            // record's app image id after the fill above, so the state decision
                            // reflects both rows.
                            record.CloudOriginalState =
                                RetainedRegistration.MergeCloudOriginalState(
                                    storedAppImageId,
                                    storedCloudOriginalState,
                                    record.AppImageId,
                                    record.CloudOriginalState);
                        }
                    }
                }

                // The record passed in has been changed in place: the hash is normalized, the
                // internal id is set and, on update, blank fields are filled. The caller observes
                // these changes.
                if (exists)
                {
                    UpdateRecord(connection, transaction, record);
                    transaction.Commit();
                    return LocalDicomIndexUpsertResult.Updated;
                }

                InsertRecord(connection, transaction, record);
                transaction.Commit();
                return LocalDicomIndexUpsertResult.Inserted;
            }
        }

        /// <summary>
        /// Persists the device patient reconciliation verdict for a study,
        /// replacing any existing row for the same study.
        /// </summary>
        public async Task UpsertPatientReconciliationAsync(
            LocalDicomPatientReconciliationRecord record)
        {
            // Unlike UpsertAsync, missing input here is ignored silently rather than raising an
            // exception.
            if (record == null ||
                string.IsNullOrWhiteSpace(record.StudyInstanceUid))
            {
                return;
            }

            await InitializeAsync().ConfigureAwait(false);
            StorageFile databaseFile = await EnsureDatabaseFileAsync()
                .ConfigureAwait(false);

            using (SqliteConnection connection =
                OpenConnection(databaseFile.Path))
            using (SqliteCommand command = connection.CreateCommand())
            {
                // INSERT OR REPLACE removes any row that conflicts on a unique key of the table
                // and inserts this one. Columns not supplied from the record are therefore not
                // kept from the old row.
                command.CommandText =
                    "INSERT OR REPLACE INTO dicom_patient_reconciliation " +
                    "(study_instance_uid, source_kind, device_patient_id, " +
                    "device_patient_name, device_patient_birth_date, " +
                    "device_patient_sex, verdict, matched_unified_patient_id, " +
                    "match_tier, evidence_json, decided_by, decided_utc, " +
                    "created_utc) VALUES ($studyInstanceUid, $sourceKind, " +
                    "$devicePatientId, $devicePatientName, " +
                    "$devicePatientBirthDate, $devicePatientSex, $verdict, " +
                    "$matchedUnifiedPatientId, $matchTier, $evidenceJson, " +
                    "$decidedBy, $decidedUtc, $createdUtc);";
                command.Parameters.AddWithValue(
                    "$studyInstanceUid", record.StudyInstanceUid);
                command.Parameters.AddWithValue(
                    "$sourceKind",
                    (object)record.SourceKind ?? DBNull.Value);
                command.Parameters.AddWithValue(
                    "$devicePatientId",
                    (object)record.DevicePatientId ?? DBNull.Value);
                command.Parameters.AddWithValue(
                    "$devicePatientName",
                    (object)record.DevicePatientName ?? DBNull.Value);
                command.Parameters.AddWithValue(
                    "$devicePatientBirthDate",
                    (object)record.DevicePatientBirthDate ?? DBNull.Value);
                command.Parameters.AddWithValue(
                    "$devicePatientSex",
                    (object)record.DevicePatientSex ?? DBNull.Value);
                command.Parameters.AddWithValue(
                    "$verdict",
                    record.Verdict ?? "unmatched");
                command.Parameters.AddWithValue(
                    "$matchedUnifiedPatientId",
                    (object)record.MatchedUnifiedPatientId ?? DBNull.Value);
                command.Parameters.AddWithValue(
                    "$matchTier",
                    (object)record.MatchTier ?? DBNull.Value);
                command.Parameters.AddWithValue(
                    "$evidenceJson",
                    (object)record.EvidenceJson ?? DBNull.Value);
                command.Parameters.AddWithValue(
                    "$decidedBy",
                    (object)record.DecidedBy ?? DBNull.Value);
                command.Parameters.AddWithValue(
                    "$decidedUtc",
                    (object)record.DecidedUtc ?? DBNull.Value);
                command.Parameters.AddWithValue(
                    "$createdUtc",
                    record.CreatedUtc ?? DateTime.UtcNow.ToString("o"));

                command.ExecuteNonQuery();
            }
        }
    }
}
