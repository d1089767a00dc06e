/*
 * Writes state changes to the local SQLite index of DICOM instances: quarantined conflicts,
 * deletion and restoration stamps for evicted files, patient merge aliases, removal of image save
 * links, and a lookup of one instance. Each public method first awaits InitializeAsync and
 * resolves the database file through EnsureDatabaseFileAsync. It then opens its own connection for
 * one command, or for one transaction in the merge case, and disposes it before returning.
 * Timestamps are stored as round-trip "O" strings of the current UTC time. A null conflict record
 * throws, while blank or empty identifiers make every other method return early without opening
 * the database.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Windows.Storage;
using Windows.Storage.Search;

namespace AlbeRo.Classes;

internal sealed partial class LocalDicomIndexStore
{
    /// <summary>
    /// Adds a conflict row marked "quarantined" that pairs the hash already stored with the
    /// incoming record's hash and its temporary file path. Missing values are written as empty
    /// strings, never as SQL NULL.
    /// </summary>
    public async Task SaveConflictAsync(
        LocalDicomIndexRecord? record,
        string? existingContentSha256,
        string? incomingTempPath)
    {
        if (record == null)
            throw new ArgumentNullException(nameof(record));

        await InitializeAsync();

        StorageFile databaseFile = await EnsureDatabaseFileAsync();
        using SqliteConnection connection = OpenConnection(databaseFile.Path);

        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = @"
INSERT INTO dicom_instance_conflicts (
    sop_instance_uid,
    existing_content_sha256,
    incoming_content_sha256,
    incoming_temp_path,
    detected_utc,
    resolution_state
) VALUES (
    $sopInstanceUid,
    $existingContentSha256,
    $incomingContentSha256,
    $incomingTempPath,
    $detectedUtc,
    $resolutionState
);";

        command.Parameters.AddWithValue("$sopInstanceUid", record.SopInstanceUid ?? string.Empty);
        command.Parameters.AddWithValue("$existingContentSha256", existingContentSha256 ?? string.Empty);
        command.Parameters.AddWithValue("$incomingContentSha256", record.ContentSha256 ?? string.Empty);
        command.Parameters.AddWithValue("$incomingTempPath", incomingTempPath ?? string.Empty);
        command.Parameters.AddWithValue("$detectedUtc", DateTimeOffset.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$resolutionState", "quarantined");

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Stamps the deletion time on an evicted-file row. The IS NULL guard keeps the first stamp, so
    /// a second call changes nothing. An id with no row updates nothing and raises no error.
    /// </summary>
    public async Task MarkFileDeletedForCommitAsync(string? internalInstanceId)
    {
        if (string.IsNullOrWhiteSpace(internalInstanceId))
            return;

        await InitializeAsync();

        StorageFile databaseFile = await EnsureDatabaseFileAsync();
        using SqliteConnection connection = OpenConnection(databaseFile.Path);

        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = @"
UPDATE dicom_evicted_files
SET file_deleted_utc = $deletedUtc
WHERE internal_instance_id = $internalInstanceId
  AND file_deleted_utc IS NULL;";

        command.Parameters.AddWithValue("$deletedUtc", DateTimeOffset.UtcNow.ToString("O"));
        // Trimmed so that an id with surrounding whitespace still matches the stored id.
        command.Parameters.AddWithValue("$internalInstanceId", internalInstanceId.Trim());
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Moves a patient merge from source to destination inside one transaction and returns how many
    /// reconciliation rows were repointed. A non-positive tenant, an empty Guid or a self-merge
    /// returns 0 before any database work.
    /// </summary>
    public async Task<int> ApplyPatientMergeAsync(
        int tenantId,
        Guid sourcePatientId,
        Guid destinationPatientId,
        string? evidenceSource)
    {
        if (tenantId <= 0 || sourcePatientId == Guid.Empty || destinationPatientId == Guid.Empty ||
            sourcePatientId == destinationPatientId)
        {
            return 0;
        }

        await InitializeAsync();

        StorageFile databaseFile = await EnsureDatabaseFileAsync();
        using SqliteConnection connection = OpenConnection(databaseFile.Path);
        using SqliteTransaction transaction = connection.BeginTransaction();

        // Flattens alias chains within the tenant. After an earlier merge A→B, merging B→C
        // rewrites that alias to A→C, so lookups never have to follow more than one hop.
        using (SqliteCommand updateStaleAlias = connection.CreateCommand())
        {
            updateStaleAlias.Transaction = transaction;
            updateStaleAlias.CommandText = @"
UPDATE patient_merge_aliases
SET destination_patient_id = $destinationPatientId,
    observed_utc = $observedUtc
WHERE tenant_id = $tenantId
  AND destination_patient_id = $sourcePatientId;";
            updateStaleAlias.Parameters.AddWithValue("$destinationPatientId", destinationPatientId.ToString("D"));
            updateStaleAlias.Parameters.AddWithValue("$observedUtc", DateTimeOffset.UtcNow.ToString("O"));
            updateStaleAlias.Parameters.AddWithValue("$tenantId", tenantId);
            updateStaleAlias.Parameters.AddWithValue("$sourcePatientId", sourcePatientId.ToString("D"));
            updateStaleAlias.ExecuteNonQuery();
        }

        using (SqliteCommand upsertAlias = connection.CreateCommand())
        {
            upsertAlias.Transaction = transaction;
            // INSERT OR REPLACE lets a repeated merge overwrite a conflicting row instead of
            // failing. Evidence defaults to "exact-merge" when the caller gives none.
            upsertAlias.CommandText = @"
INSERT OR REPLACE INTO patient_merge_aliases (
    tenant_id,
    source_patient_id,
    destination_patient_id,
    evidence_source,
    observed_utc
) VALUES (
    $tenantId,
    $sourcePatientId,
    $destinationPatientId,
    $evidenceSource,
    $observedUtc
);";
            upsertAlias.Parameters.AddWithValue("$tenantId", tenantId);
            upsertAlias.Parameters.AddWithValue("$sourcePatientId", sourcePatientId.ToString("D"));
            upsertAlias.Parameters.AddWithValue("$destinationPatientId", destinationPatientId.ToString("D"));
            upsertAlias.Parameters.AddWithValue("$evidenceSource", evidenceSource ?? "exact-merge");
            upsertAlias.Parameters.AddWithValue("$observedUtc", DateTimeOffset.UtcNow.ToString("O"));
            upsertAlias.ExecuteNonQuery();
        }

        int rowsUpdated;
        using (SqliteCommand updateCurrentReconciledRows = connection.CreateCommand())
        {
            updateCurrentReconciledRows.Transaction = transaction;
            // Matches on the patient id alone. The affected-row count from this step becomes the
            // method's return value.
            updateCurrentReconciledRows.CommandText = @"
UPDATE dicom_patient_reconciliation
SET matched_unified_patient_id = $destinationPatientId
WHERE matched_unified_patient_id = $sourcePatientId;";
            updateCurrentReconciledRows.Parameters.AddWithValue("$destinationPatientId", destinationPatientId.ToString("D"));
            updateCurrentReconciledRows.Parameters.AddWithValue("$sourcePatientId", sourcePatientId.ToString("D"));
            rowsUpdated = updateCurrentReconciledRows.ExecuteNonQuery();
        }

        // Nothing is committed until all three steps succeed. If any step throws, disposing the
        // uncommitted transaction rolls all of them back.
        transaction.Commit();
        return rowsUpdated;
    }

    /// <summary>
    /// Makes sure an evicted-file row exists for the id, then marks it as restored for commitment.
    /// One shared nowUtc string is used, so a freshly inserted row carries identical evicted,
    /// deleted and restored times.
    /// </summary>
    public async Task MarkEvictedFileRestoredForCommitAsync(string? internalInstanceId, string? filePath)
    {
        if (string.IsNullOrWhiteSpace(internalInstanceId))
            return;

        await InitializeAsync();

        string nowUtc = DateTimeOffset.UtcNow.ToString("O");
        StorageFile databaseFile = await EnsureDatabaseFileAsync();
        using SqliteConnection connection = OpenConnection(databaseFile.Path);

        using SqliteCommand command = connection.CreateCommand();
        // Both statements run in a single ExecuteNonQuery. INSERT OR IGNORE leaves a conflicting
        // row untouched, and the UPDATE then sets the restore time. COALESCE keeps an earlier
        // deletion stamp: a row deleted at T1 and restored at T2 ends with deleted T1 and restored
        // T2.
        command.CommandText = @"
INSERT OR IGNORE INTO dicom_evicted_files (
    internal_instance_id,
    file_path,
    normalized_dataset_sha256,
    evicted_utc,
    file_deleted_utc,
    restored_for_commitment_utc
) VALUES (
    $internalInstanceId,
    $filePath,
    NULL,
    $nowUtc,
    $nowUtc,
    $nowUtc
);
UPDATE dicom_evicted_files
SET restored_for_commitment_utc = $nowUtc,
    file_deleted_utc = COALESCE(file_deleted_utc, $nowUtc)
WHERE internal_instance_id = $internalInstanceId;";
        command.Parameters.AddWithValue("$internalInstanceId", internalInstanceId.Trim());
        command.Parameters.AddWithValue("$filePath", filePath ?? string.Empty);
        command.Parameters.AddWithValue("$nowUtc", nowUtc);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Deletes the unsent-save rows for the image and returns true if at least one row went. The
    /// Guid is written in "D" form to match how ids are stored as text. An empty Guid returns
    /// false.
    /// </summary>
    public async Task<bool> ClearDurableSaveAuthorityAsync(Guid appImageId)
    {
        if (appImageId == Guid.Empty)
            return false;

        await InitializeAsync();
        StorageFile databaseFile = await EnsureDatabaseFileAsync();
        using SqliteConnection connection = OpenConnection(databaseFile.Path);
        using SqliteCommand deleteUnsent = connection.CreateCommand();
        deleteUnsent.CommandText = "DELETE FROM dicom_unsent_saves WHERE app_image_id = $appImageId;";
        deleteUnsent.Parameters.AddWithValue("$appImageId", appImageId.ToString("D"));
        return deleteUnsent.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// Detaches the app image link and the cloud mapping from an instance, but only while it still
    /// points at the expected image id and came in through DICOM C-STORE. The last-seen time is
    /// refreshed at the same moment.
    /// </summary>
    public async Task<bool> ClearCommittedStoreSaveAuthorityAsync(
        string? internalInstanceId,
        string expectedAppImageId)
    {
        if (string.IsNullOrWhiteSpace(internalInstanceId) || string.IsNullOrWhiteSpace(expectedAppImageId))
            return false;

        await InitializeAsync();
        StorageFile databaseFile = await EnsureDatabaseFileAsync();
        using SqliteConnection connection = OpenConnection(databaseFile.Path);
        using SqliteCommand clearCommitted = connection.CreateCommand();
        clearCommitted.CommandText = @"
UPDATE dicom_instances
SET app_image_id = NULL,
    cloud_hd_img_url = NULL,
    cloud_mapping_last_seen_utc = NULL,
    cloud_original_state = NULL,
    last_seen_utc = $lastSeenUtc
WHERE internal_instance_id = $internalInstanceId
  AND app_image_id = $expectedAppImageId
  AND source_kind = $cStore;";
        clearCommitted.Parameters.AddWithValue("$lastSeenUtc", DateTimeOffset.UtcNow.ToString("O"));
        clearCommitted.Parameters.AddWithValue("$internalInstanceId", internalInstanceId.Trim());
        clearCommitted.Parameters.AddWithValue("$expectedAppImageId", expectedAppImageId.Trim());
        clearCommitted.Parameters.AddWithValue("$cStore", "dicom-c-store");
        // True only when exactly one row changed. A wrong image id, another source kind or a
        // missing instance all give false.
        return clearCommitted.ExecuteNonQuery() == 1;
    }

    /// <summary>
    /// Loads the instance with the trimmed id. Returns null for a blank id or when no row matches.
    /// Only the first row read is mapped through ReadRecord.
    /// </summary>
    public async Task<LocalDicomIndexRecord?> GetByInternalInstanceIdAsync(string? internalInstanceId)
    {
        if (string.IsNullOrWhiteSpace(internalInstanceId))
            return null;

        await InitializeAsync();

        StorageFile databaseFile = await EnsureDatabaseFileAsync();
        using SqliteConnection connection = OpenConnection(databaseFile.Path);

        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = @"
SELECT
    internal_instance_id,
    sop_instance_uid,
    study_instance_uid,
    series_instance_uid,
    sop_class_uid,
    transfer_syntax_uid,
    modality,
    patient_id,
    patient_name,
    study_date,
    series_number,
    instance_number,
    received_utc,
    last_seen_utc,
    file_path,
    file_size_bytes,
    content_sha256,
    source_kind,
    source_working_name,
    app_image_id,
    cloud_hd_img_url,
    cloud_mapping_last_seen_utc,
    cloud_original_state,
    retention_state
FROM dicom_instances
WHERE internal_instance_id = $internalInstanceId;";
        command.Parameters.AddWithValue("$internalInstanceId", internalInstanceId.Trim());

        using SqliteDataReader reader = command.ExecuteReader();
        return reader.Read() ? ReadRecord(reader) : null;
    }
}
