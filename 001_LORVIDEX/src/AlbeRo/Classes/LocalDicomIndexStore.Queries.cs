/*
 * Reads and merges rows in a local SQLite index of DICOM instances. Every public method first
 * awaits InitializeAsync and EnsureDatabaseFileAsync, then opens its own connection on the
 * database file's path and disposes it when it returns, so no connection is shared between calls.
 * The query methods build parameterized SQL and copy each row into a list before returning, using
 * ReadRecord or GetNullableString. GetInboundSavedMergeRowsAsync pairs each "dicom-c-store" row
 * with an "imginbox-cache" row that has the same app image id and SOP instance UID.
 * MergeInboundSavedDuplicatesAsync then folds one such pair into a single row inside one
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

using Microsoft.Data.Sqlite;

using Windows.Storage;

#nullable enable

namespace AlbeRo.Classes
{
	internal sealed partial class LocalDicomIndexStore
	{
		public async Task<IReadOnlyList<LocalDicomIndexRecord>> QueryAsync(LocalDicomQueryCriteria criteria)
		{
			// A null criteria object throws instead of being treated as "match everything".
			if (criteria == null)
				throw new ArgumentNullException(nameof(criteria));

			await InitializeAsync();
			StorageFile database = await EnsureDatabaseFileAsync();
			using SqliteConnection connection = OpenConnection(database.Path);
			using SqliteCommand command = connection.CreateCommand();
			// The predicates are joined with AND. Only column names and placeholders go into the
			// SQL text, and every criterion value is bound as a parameter.
			var predicates = new List<string>();

			// Retained rows always qualify. Evicted rows qualify only when IncludeEvicted is set,
			// and rows in any other retention state are never returned.
			predicates.Add(criteria.IncludeEvicted
				? "retention_state IN ($retentionState, $evictedState)"
				: "retention_state = $retentionState");
			command.Parameters.AddWithValue("$retentionState", "retained");
			if (criteria.IncludeEvicted)
				command.Parameters.AddWithValue("$evictedState", "evicted");

			// Rows without a usable file are excluded. The IS NOT NULL check drops missing paths,
			// and the TRIM comparison below drops empty or whitespace-only paths.
			predicates.Add("file_path IS NOT NULL");
			predicates.Add("TRIM(file_path) <> ''");

			// Each criterion is passed with its column name and parameter stem. How a null or
			// blank criterion is handled is decided inside AddTextFilter.
			AddTextFilter(command, predicates, "patient_id", "patientId", criteria.PatientId);
			AddTextFilter(command, predicates, "patient_name", "patientName", criteria.PatientName);
			AddTextFilter(command, predicates, "study_instance_uid", "studyInstanceUid", criteria.StudyInstanceUid);
			AddTextFilter(command, predicates, "series_instance_uid", "seriesInstanceUid", criteria.SeriesInstanceUid);
			AddTextFilter(command, predicates, "sop_instance_uid", "sopInstanceUid", criteria.SopInstanceUid);
			AddTextFilter(command, predicates, "sop_class_uid", "sopClassUid", criteria.SopClassUid);
			AddTextFilter(command, predicates, "study_date", "studyDate", criteria.StudyDate);
			AddTextFilter(command, predicates, "modality", "modality", criteria.Modality);
			AddTextFilter(command, predicates, "source_working_name", "sourceWorkingName", criteria.SourceWorkingName);

			// A zero or negative MaxResults falls back to 200. For example, MaxResults = 0 gives
			// LIMIT 200, while MaxResults = 50 gives LIMIT 50.
			int limit = criteria.MaxResults <= 0 ? 200 : criteria.MaxResults;
			command.Parameters.AddWithValue("$limit", limit);
			// QueryByAppImageIdAsync selects the same columns in the same order, and both feed
			// ReadRecord. The ORDER BY walks from patient down to instance and ends with
			// internal_instance_id as the final tie-breaker.
			command.CommandText =
				"SELECT " +
				"internal_instance_id, " +
				"sop_instance_uid, " +
				"study_instance_uid, " +
				"series_instance_uid, " +
				"sop_class_uid, " +
				"transfer_syntax_uid, " +
				"modality, " +
				"patient_id, " +
				"patient_name, " +
				"study_date, " +
				"series_number, " +
				"instance_number, " +
				"received_utc, " +
				"last_seen_utc, " +
				"file_path, " +
				"file_size_bytes, " +
				"content_sha256, " +
				"source_kind, " +
				"source_working_name, " +
				"app_image_id, " +
				"cloud_hd_img_url, " +
				"cloud_mapping_last_seen_utc, " +
				"cloud_original_state, " +
				"retention_state " +
				$"FROM dicom_instances WHERE {string.Join(" AND ", predicates)} " +
				"ORDER BY patient_id, patient_name, study_date, " +
				"study_instance_uid, series_number, series_instance_uid, " +
				"instance_number, sop_instance_uid, content_sha256, " +
				"internal_instance_id LIMIT $limit;";

			var records = new List<LocalDicomIndexRecord>();
			using SqliteDataReader reader = command.ExecuteReader();
			// All rows are read into the list here, before the reader and connection are disposed
			// on return.
			while (reader.Read())
			{
				records.Add(ReadRecord(reader));
			}

			return records;
		}

		public async Task<IReadOnlyList<LocalDicomIndexRecord>> QueryByAppImageIdAsync(string appImageId)
		{
			// A null, empty or whitespace id returns an empty array at once, without initializing
			// or opening the database.
			if (string.IsNullOrWhiteSpace(appImageId))
				return Array.Empty<LocalDicomIndexRecord>();

			await InitializeAsync();
			StorageFile database = await EnsureDatabaseFileAsync();
			using SqliteConnection connection = OpenConnection(database.Path);
			using SqliteCommand command = connection.CreateCommand();

			// Unlike QueryAsync, this query has no retention or file path filter, so evicted rows
			// and rows without a path are returned too. It also has no ORDER BY or LIMIT, so row
			// order is whatever SQLite produces.
			command.CommandText =
				"SELECT " +
				"internal_instance_id, " +
				"sop_instance_uid, " +
				"study_instance_uid, " +
				"series_instance_uid, " +
				"sop_class_uid, " +
				"transfer_syntax_uid, " +
				"modality, " +
				"patient_id, " +
				"patient_name, " +
				"study_date, " +
				"series_number, " +
				"instance_number, " +
				"received_utc, " +
				"last_seen_utc, " +
				"file_path, " +
				"file_size_bytes, " +
				"content_sha256, " +
				"source_kind, " +
				"source_working_name, " +
				"app_image_id, " +
				"cloud_hd_img_url, " +
				"cloud_mapping_last_seen_utc, " +
				"cloud_original_state, " +
				"retention_state " +
				"FROM dicom_instances " +
				"WHERE app_image_id = $appImageId;";

			// Only the argument is trimmed. For example, " A1 " matches a stored "A1", but a
			// stored " A1" would not match.
			command.Parameters.AddWithValue("$appImageId", appImageId.Trim());

			var records = new List<LocalDicomIndexRecord>();
			using SqliteDataReader reader = command.ExecuteReader();
			while (reader.Read())
			{
				records.Add(ReadRecord(reader));
			}

			return records;
		}

		public async Task<IReadOnlyList<LocalDicomPatientReconciliationRecord>> QueryPatientReconciliationAsync(
			string? verdict = null,
			int maxResults = 200)
		{
			await InitializeAsync();
			// Zero or negative limits fall back to 200, the same as in QueryAsync.
			int resultLimit = maxResults <= 0 ? 200 : maxResults;
			var records = new List<LocalDicomPatientReconciliationRecord>();

			StorageFile database = await EnsureDatabaseFileAsync();
			using SqliteConnection connection = OpenConnection(database.Path);
			using SqliteCommand command = connection.CreateCommand();

			// A null or whitespace verdict means no verdict filter. Any other verdict is matched
			// exactly and untrimmed, so " x" does not match "x". Both branches return the newest
			// rows first.
			if (string.IsNullOrWhiteSpace(verdict))
			{
				command.CommandText =
					"SELECT study_instance_uid, source_kind, " +
					"device_patient_id, device_patient_name, " +
					"device_patient_birth_date, device_patient_sex, " +
					"verdict, matched_unified_patient_id, " +
					"match_tier, evidence_json, " +
					"decided_by, decided_utc, " +
					"created_utc " +
					"FROM dicom_patient_reconciliation ORDER BY created_utc DESC LIMIT $limit;";
			}
			else
			{
				command.CommandText =
					"SELECT study_instance_uid, source_kind, " +
					"device_patient_id, device_patient_name, " +
					"device_patient_birth_date, device_patient_sex, " +
					"verdict, matched_unified_patient_id, " +
					"match_tier, evidence_json, " +
					"decided_by, decided_utc, " +
					"created_utc " +
					"FROM dicom_patient_reconciliation WHERE verdict = $verdict ORDER BY created_utc DESC LIMIT $limit;";
				command.Parameters.AddWithValue("$verdict", verdict);
			}

			command.Parameters.AddWithValue("$limit", resultLimit);
			using SqliteDataReader reader = command.ExecuteReader();
			while (reader.Read())
			{
				// The columns are read by ordinal, so indices 0 to 12 must stay in step with the
				// SELECT list above.
				records.Add(new LocalDicomPatientReconciliationRecord
				{
					StudyInstanceUid = GetNullableString(reader, 0),
					SourceKind = GetNullableString(reader, 1),
					DevicePatientId = GetNullableString(reader, 2),
					DevicePatientName = GetNullableString(reader, 3),
					DevicePatientBirthDate = GetNullableString(reader, 4),
					DevicePatientSex = GetNullableString(reader, 5),
					Verdict = GetNullableString(reader, 6),
					MatchedUnifiedPatientId = GetNullableString(reader, 7),
					MatchTier = GetNullableString(reader, 8),
					EvidenceJson = GetNullableString(reader, 9),
					DecidedBy = GetNullableString(reader, 10),
					DecidedUtc = GetNullableString(reader, 11),
					CreatedUtc = GetNullableString(reader, 12)
				});
			}

			return records;
		}

		public async Task<IReadOnlyList<LocalDicomPendingEvictedFile>> QueryPendingEvictedFilesAsync(int maxResults)
		{
			await InitializeAsync();
			var records = new List<LocalDicomPendingEvictedFile>();

			StorageFile database = await EnsureDatabaseFileAsync();
			using SqliteConnection connection = OpenConnection(database.Path);
			using SqliteCommand command = connection.CreateCommand();
			// The LEFT JOIN keeps eviction entries whose instance row no longer exists, and for
			// those entries the Row fields come back null. Only entries with no file_deleted_utc
			// are returned, with the oldest eviction first.
			command.CommandText =
				"SELECT f.internal_instance_id, f.file_path, " +
				"d.retention_state, d.file_path, d.sop_instance_uid " +
				"FROM dicom_evicted_files f LEFT JOIN dicom_instances d ON d.internal_instance_id = f.internal_instance_id " +
				"WHERE f.file_deleted_utc IS NULL ORDER BY f.evicted_utc, f.internal_instance_id LIMIT $limit;";
			// A zero or negative maxResults becomes 1 here, not 200 as in the other queries.
			command.Parameters.AddWithValue("$limit", maxResults <= 0 ? 1 : maxResults);

			using SqliteDataReader reader = command.ExecuteReader();
			while (reader.Read())
			{
				// The id is read with GetString rather than GetNullableString, so this column is
				// expected never to be NULL.
				records.Add(new LocalDicomPendingEvictedFile
				{
					InternalInstanceId = reader.GetString(0),
					FilePath = GetNullableString(reader, 1),
					RowRetentionState = GetNullableString(reader, 2),
					RowFilePath = GetNullableString(reader, 3),
					RowSopInstanceUid = GetNullableString(reader, 4)
				});
			}

			return records;
		}

		public async Task<IReadOnlyList<KeyValuePair<LocalDicomIndexRecord, LocalDicomIndexRecord>>> GetInboundSavedMergeRowsAsync()
		{
			await InitializeAsync();
			// Only the id pairs are collected while the first connection is open. That connection
			// is disposed at the end of its using block, before the per-id lookups below run.
			var pairs = new List<KeyValuePair<string, string>>();

			StorageFile database = await EnsureDatabaseFileAsync();
			using (SqliteConnection connection = OpenConnection(database.Path))
			using (SqliteCommand command = connection.CreateCommand())
			{
				// This is a self-join. Row r is the "dicom-c-store" row with a non-empty app image
				// id, and row s is an "imginbox-cache" row with the same app image id and SOP
				// instance UID but a different id. An r row matching two s rows yields two pairs.
				command.CommandText =
					"SELECT r.internal_instance_id, s.internal_instance_id " +
					"FROM dicom_instances r " +
					"JOIN dicom_instances s ON s.app_image_id = r.app_image_id " +
					"AND s.sop_instance_uid = r.sop_instance_uid " +
					"AND s.internal_instance_id <> r.internal_instance_id " +
					"WHERE r.source_kind = $cStore AND r.app_image_id IS NOT NULL " +
					"AND r.app_image_id <> '' AND s.source_kind = $saved " +
					"ORDER BY r.received_utc, r.internal_instance_id;";
				command.Parameters.AddWithValue("$cStore", "dicom-c-store");
				command.Parameters.AddWithValue("$saved", "imginbox-cache");

				using (SqliteDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						pairs.Add(new KeyValuePair<string, string>(reader.GetString(0), reader.GetString(1)));
					}
				}
			}

			var matched = new List<KeyValuePair<LocalDicomIndexRecord, LocalDicomIndexRecord>>(pairs.Count);
			// Each pair costs two sequential lookups. A pair is dropped if either lookup returns
			// null, for example when a row was deleted after the id query ran.
			foreach (KeyValuePair<string, string> pair in pairs)
			{
				LocalDicomIndexRecord? incoming = await TryGetByInternalInstanceIdAsync(pair.Key);
				LocalDicomIndexRecord? existing = await TryGetByInternalInstanceIdAsync(pair.Value);
				if (incoming != null && existing != null)
					matched.Add(new KeyValuePair<LocalDicomIndexRecord, LocalDicomIndexRecord>(incoming, existing));
			}

			return matched;
		}

		public async Task MergeInboundSavedDuplicatesAsync(
			LocalDicomIndexRecord record,
			LocalDicomIndexRecord existing,
			string incomingTempPath,
			string existingContentSha256,
			string retainedDocumentPath)
		{
			// The update, the dedup upsert and the delete all run in one transaction that is
			// committed only at the end. If any step throws, the transaction is disposed
			// uncommitted and Microsoft.Data.Sqlite rolls it back, leaving both rows as they were.
			await InitializeAsync();
			StorageFile database = await EnsureDatabaseFileAsync();
			using SqliteConnection connection = OpenConnection(database.Path);
			using SqliteTransaction transaction = connection.BeginTransaction();

			using (SqliteCommand update = connection.CreateCommand())
			{
				update.Transaction = transaction;
				// The existing row takes the retained path, the file size, the C-STORE source kind
				// and the incoming receive time, which also becomes last seen. Working name and
				// cloud URL keep their non-empty values and are otherwise filled from the incoming
				// record. If the row has an app image id, the cloud original state keeps its
				// non-empty value or becomes the absent state; without an id, it becomes the local
				// non-cloud state.
				update.CommandText =
					$"UPDATE {LocalDicomIndexSchema.DicomInstancesTable} SET " +
					$"{LocalDicomIndexSchema.ColumnFilePath} = $filePath, " +
					$"{LocalDicomIndexSchema.ColumnFileSizeBytes} = $fileSizeBytes, " +
					$"{LocalDicomIndexSchema.ColumnSourceKind} = $cStore, " +
					$"{LocalDicomIndexSchema.ColumnReceivedUtc} = $receivedUtc, " +
					$"{LocalDicomIndexSchema.ColumnLastSeenUtc} = $receivedUtc, " +
					$"{LocalDicomIndexSchema.ColumnSourceWorkingName} = CASE WHEN {LocalDicomIndexSchema.ColumnSourceWorkingName} IS NULL OR {LocalDicomIndexSchema.ColumnSourceWorkingName} = '' THEN $sourceWorkingName ELSE {LocalDicomIndexSchema.ColumnSourceWorkingName} END, " +
					$"{LocalDicomIndexSchema.ColumnCloudHdImgUrl} = CASE WHEN {LocalDicomIndexSchema.ColumnCloudHdImgUrl} IS NULL OR {LocalDicomIndexSchema.ColumnCloudHdImgUrl} = '' THEN $cloudHdImgUrl ELSE {LocalDicomIndexSchema.ColumnCloudHdImgUrl} END, " +
					$"{LocalDicomIndexSchema.ColumnCloudOriginalState} = CASE WHEN {LocalDicomIndexSchema.ColumnAppImageId} IS NOT NULL AND {LocalDicomIndexSchema.ColumnAppImageId} <> '' THEN COALESCE(NULLIF({LocalDicomIndexSchema.ColumnCloudOriginalState}, ''), $cloudOriginalStateAbsent) ELSE $localNonCloudState END " +
					$"WHERE {LocalDicomIndexSchema.ColumnInternalInstanceId} = $existingId;";
				update.Parameters.AddWithValue("$filePath", retainedDocumentPath);
				// The size comes from incomingTempPath on disk, while the stored path is
				// retainedDocumentPath. FileInfo.Length throws if the temp file is missing, and
				// that happens before any statement in the transaction runs.
				update.Parameters.AddWithValue("$fileSizeBytes", new FileInfo(incomingTempPath).Length);
				update.Parameters.AddWithValue("$cStore", LocalDicomIndexSchema.SourceKindDicomCStore);
				// A missing ReceivedUtc becomes the current UTC time in round-trip "O" format.
				update.Parameters.AddWithValue("$receivedUtc", record.ReceivedUtc ?? DateTimeOffset.UtcNow.ToString("O"));
				update.Parameters.AddWithValue("$sourceWorkingName", record.SourceWorkingName ?? (object)DBNull.Value);
				update.Parameters.AddWithValue("$cloudHdImgUrl", record.CloudHdImgUrl ?? (object)DBNull.Value);
				update.Parameters.AddWithValue("$cloudOriginalStateAbsent", LocalDicomIndexSchema.CloudOriginalStateAbsent);
				update.Parameters.AddWithValue("$localNonCloudState", LocalDicomIndexSchema.CloudOriginalStateLocalNonCloud);
				update.Parameters.AddWithValue("$existingId", existing.InternalInstanceId);
				update.ExecuteNonQuery();
			}

			using SqliteCommand gate = connection.CreateCommand();
			gate.Transaction = transaction;
			// The upsert is keyed on content SHA-256. On a repeat hash, only source kind,
			// decision, reason and resolved time are replaced. SOP UID, image id, internal id,
			// path and received time stay as first inserted.
			gate.CommandText =
				$"INSERT INTO {LocalDicomIndexSchema.DicomStoreDedupCandidatesTable} (" +
				$"{LocalDicomIndexSchema.ColumnDedupSopInstanceUid}, {LocalDicomIndexSchema.ColumnDedupTransferSyntaxUid}, {LocalDicomIndexSchema.ColumnDedupContentSha256}, {LocalDicomIndexSchema.ColumnDedupAppImageId}, " +
				$"{LocalDicomIndexSchema.ColumnDedupInternalInstanceId}, {LocalDicomIndexSchema.ColumnDedupFilePath}, {LocalDicomIndexSchema.ColumnDedupSourceKind}, " +
				$"{LocalDicomIndexSchema.ColumnDedupDecision}, {LocalDicomIndexSchema.ColumnDedupReason}, {LocalDicomIndexSchema.ColumnDedupReceivedUtc}, {LocalDicomIndexSchema.ColumnDedupResolvedUtc}" +
				") VALUES (" +
				$"$sopInstanceUid, $transferSyntaxUid, $sha256, $imageId, $existingId, $filePath, $sourceKind, $decision, $reason, $receivedUtc, $resolvedUtc) " +
				$"ON CONFLICT({LocalDicomIndexSchema.ColumnDedupContentSha256}) DO UPDATE SET " +
				$"{LocalDicomIndexSchema.ColumnDedupSourceKind} = excluded.{LocalDicomIndexSchema.ColumnDedupSourceKind}, " +
				$"{LocalDicomIndexSchema.ColumnDedupDecision} = excluded.{LocalDicomIndexSchema.ColumnDedupDecision}, " +
				$"{LocalDicomIndexSchema.ColumnDedupReason} = excluded.{LocalDicomIndexSchema.ColumnDedupReason}, " +
				$"{LocalDicomIndexSchema.ColumnDedupResolvedUtc} = excluded.{LocalDicomIndexSchema.ColumnDedupResolvedUtc};";
			gate.Parameters.AddWithValue("$sopInstanceUid", (object?)record.SopInstanceUid ?? DBNull.Value);
			gate.Parameters.AddWithValue("$transferSyntaxUid", (object?)record.TransferSyntaxUid ?? DBNull.Value);
			// The hash is the caller-supplied one for the existing row, not a value taken from the
			// incoming record.
			gate.Parameters.AddWithValue("$sha256", existingContentSha256);
			gate.Parameters.AddWithValue("$imageId", record.AppImageId ?? (object)DBNull.Value);
			gate.Parameters.AddWithValue("$existingId", existing.InternalInstanceId);
			gate.Parameters.AddWithValue("$filePath", retainedDocumentPath);
			gate.Parameters.AddWithValue("$sourceKind", LocalDicomIndexSchema.SourceKindDicomCStore);
			gate.Parameters.AddWithValue("$decision", LocalDicomIndexSchema.DedupeDecisionDuplicateSaved);
			gate.Parameters.AddWithValue("$reason", LocalDicomIndexSchema.StoreDedupeReasonSopImgIdMatch);
			// This falls back to its own UtcNow call, separate from the update's, so with a null
			// ReceivedUtc the two stored receive times can differ slightly.
			gate.Parameters.AddWithValue("$receivedUtc", record.ReceivedUtc ?? DateTimeOffset.UtcNow.ToString("O"));
			gate.Parameters.AddWithValue("$resolvedUtc", DateTimeOffset.UtcNow.ToString("O"));
			gate.ExecuteNonQuery();

			using SqliteCommand delete = connection.CreateCommand();
			delete.Transaction = transaction;
			// The incoming row is removed by its own id only after the existing row and the dedup
			// entry have been written.
			delete.CommandText = $"DELETE FROM {LocalDicomIndexSchema.DicomInstancesTable} WHERE {LocalDicomIndexSchema.ColumnInternalInstanceId} = $id;";
			delete.Parameters.AddWithValue("$id", record.InternalInstanceId);
			delete.ExecuteNonQuery();

			// Nothing is visible to other connections until this commit succeeds.
			transaction.Commit();
		}
	}
}
