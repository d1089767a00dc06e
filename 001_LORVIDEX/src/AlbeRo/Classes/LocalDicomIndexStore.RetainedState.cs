/*
 * Moves locally cached DICOM instance rows in a SQLite index between a "retained" and an "evicted"
 * retention state, and records cloud identifiers and preview links on retained rows. Eviction
 * commits a batch of marks in one transaction: a row is flipped only when it is an imginbox-cache
 * copy whose cloud mapping is confirmed and complete, and the evicted file is then logged in
 * dicom_evicted_files. Restoring flips a row back and deletes its log entries. Each method that
 * opens a connection first awaits InitializeAsync and EnsureDatabaseFileAsync. The app image id is
 * stored by SOP instance UID and content hash, and preview URLs are matched by that id, so a URL
 * only lands after the id is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Windows.Storage;

namespace AlbeRo.Classes
{
	internal sealed partial class LocalDicomIndexStore
	{
		/// <summary>
		/// Returns the trimmed ids of rows that were actually evicted; null or empty input returns
		/// an empty set without touching the database. The set ignores case, so "ABC" and "abc"
		/// count once.
		/// </summary>
		private async Task<HashSet<string>> CommitLocalCacheEvictionMarksAsync(IReadOnlyList<LocalDicomEvictionMark> marks)
		{
			var changedSopInstanceUids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			if (marks == null || marks.Count == 0)
			{
				return changedSopInstanceUids;
			}

			await InitializeAsync().ConfigureAwait(false);
			var databaseFile = await EnsureDatabaseFileAsync().ConfigureAwait(false);
			using (var connection = OpenConnection(databaseFile.Path))
			using (var transaction = connection.BeginTransaction())
			{
				// One ISO 8601 round-trip timestamp is shared by every mark in the batch.
				var evictedUtc = DateTimeOffset.UtcNow.ToString("O");
				foreach (var mark in marks)
				{
					// Unusable marks are skipped silently rather than failing the batch.
					if (mark == null || string.IsNullOrWhiteSpace(mark.InternalInstanceId) || string.IsNullOrWhiteSpace(mark.FilePath))
					{
						continue;
					}

					using (var command = connection.CreateCommand())
					{
						command.Transaction = transaction;
						// The row changes only if it is still retained, has exactly this file
						// path, comes from the imginbox-cache source, and has a non-blank app
						// image id, a cloud original state of "confirmed" (case and spaces
						// ignored), an HD image URL and a mapping timestamp. The local copy is
						// therefore marked evicted only when its cloud copy is recorded.
						command.CommandText =
							"UPDATE dicom_instances SET retention_state = $evicted " +
							"WHERE internal_instance_id = $internalInstanceId AND retention_state = $retained AND file_path = $filePath AND source_kind = $sourceKind AND " +
							"app_image_id IS NOT NULL AND TRIM(app_image_id) <> '' AND LOWER(TRIM(cloud_original_state)) = $confirmed AND " +
							"cloud_hd_img_url IS NOT NULL AND TRIM(cloud_hd_img_url) <> '' AND cloud_mapping_last_seen_utc IS NOT NULL AND TRIM(cloud_mapping_last_seen_utc) <> '';";
						command.Parameters.AddWithValue("$evicted", "evicted");
						command.Parameters.AddWithValue("$internalInstanceId", mark.InternalInstanceId.Trim());
						command.Parameters.AddWithValue("$retained", "retained");
						command.Parameters.AddWithValue("$filePath", mark.FilePath);
						command.Parameters.AddWithValue("$sourceKind", "imginbox-cache");
						command.Parameters.AddWithValue("$confirmed", "confirmed");
						// Any count other than one means a precondition failed. The mark then adds
						// no evicted-files row and is left out of the result.
						if (command.ExecuteNonQuery() != 1)
						{
							continue;
						}
					}

					using (var command = connection.CreateCommand())
					{
						command.Transaction = transaction;
						// INSERT OR REPLACE overwrites any earlier entry that conflicts on the
						// table's key, and file_deleted_utc starts as NULL.
						command.CommandText =
							"INSERT OR REPLACE INTO dicom_evicted_files (internal_instance_id, file_path, normalized_dataset_sha256, evicted_utc, file_deleted_utc) " +
							"VALUES ($internalInstanceId, $filePath, $datasetHash, $evictedUtc, NULL);";
						command.Parameters.AddWithValue("$internalInstanceId", mark.InternalInstanceId.Trim());
						command.Parameters.AddWithValue("$filePath", mark.FilePath);
						// When NormalizeText returns null, the hash column is stored as NULL.
						command.Parameters.AddWithValue("$datasetHash", NormalizeText(mark.NormalizedDatasetSha256) ?? (object)DBNull.Value);
						command.Parameters.AddWithValue("$evictedUtc", evictedUtc);
						command.ExecuteNonQuery();
					}

					changedSopInstanceUids.Add(mark.InternalInstanceId.Trim());
				}

				// The commit comes only after all marks are done. An exception earlier leaves the
				// transaction uncommitted, and disposing it rolls back the whole batch.
				transaction.Commit();
			}

			return changedSopInstanceUids;
		}

		/// <summary>
		/// Returns true only when exactly one evicted row with this id and path became retained.
		/// The id is trimmed, but the path must match exactly as given.
		/// </summary>
		public async Task<bool> RestoreRetainedStateAsync(string internalInstanceId, string filePath)
		{
			if (string.IsNullOrWhiteSpace(internalInstanceId) || string.IsNullOrWhiteSpace(filePath))
			{
				return false;
			}

			await InitializeAsync().ConfigureAwait(false);
			var databaseFile = await EnsureDatabaseFileAsync().ConfigureAwait(false);
			using (var connection = OpenConnection(databaseFile.Path))
			using (var transaction = connection.BeginTransaction())
			{
				int updated;
				using (var command = connection.CreateCommand())
				{
					command.Transaction = transaction;
					command.CommandText =
						"UPDATE dicom_instances SET retention_state = $retained " +
						"WHERE internal_instance_id = $internalInstanceId AND retention_state = $evicted AND file_path = $filePath;";
					command.Parameters.AddWithValue("$retained", "retained");
					command.Parameters.AddWithValue("$internalInstanceId", internalInstanceId.Trim());
					command.Parameters.AddWithValue("$evicted", "evicted");
					command.Parameters.AddWithValue("$filePath", filePath);
					updated = command.ExecuteNonQuery();
				}

				// The log is cleared only after a successful flip, so a path mismatch leaves the
				// entry in place. The delete is keyed by id alone and removes every entry for that
				// id, whatever its path.
				if (updated == 1)
				{
					using (var command = connection.CreateCommand())
					{
						command.Transaction = transaction;
						command.CommandText = "DELETE FROM dicom_evicted_files WHERE internal_instance_id = $internalInstanceId;";
						command.Parameters.AddWithValue("$internalInstanceId", internalInstanceId.Trim());
						command.ExecuteNonQuery();
					}
				}

				// The commit runs even when nothing was updated; in that case the method returns
				// false.
				transaction.Commit();
				return updated == 1;
			}
		}

		/// <summary>
		/// Batch form of RestoreRetainedStateAsync. A null input counts as empty, and pairs with a
		/// blank id or path are dropped. For example, three pairs where one has a blank id and one
		/// row is not evicted return 1.
		/// </summary>
		public async Task<int> RestoreRetainedStatesAsync(IEnumerable<KeyValuePair<string, string>> internalIdAndPath)
		{
			var entries = (internalIdAndPath ?? new KeyValuePair<string, string>[0])
				.Where((pair) => !string.IsNullOrWhiteSpace(pair.Key) && !string.IsNullOrWhiteSpace(pair.Value))
				.ToList();
			if (entries.Count == 0)
			{
				return 0;
			}

			await InitializeAsync().ConfigureAwait(false);
			int restored = 0;
			var databaseFile = await EnsureDatabaseFileAsync().ConfigureAwait(false);
			using (var connection = OpenConnection(databaseFile.Path))
			using (var transaction = connection.BeginTransaction())
			{
				foreach (var entry in entries)
				{
					int updated;
					using (var command = connection.CreateCommand())
					{
						command.Transaction = transaction;
						command.CommandText =
							"UPDATE dicom_instances SET retention_state = $retained " +
							"WHERE internal_instance_id = $internalInstanceId AND retention_state = $evicted AND file_path = $filePath;";
						command.Parameters.AddWithValue("$retained", "retained");
						command.Parameters.AddWithValue("$internalInstanceId", entry.Key.Trim());
						command.Parameters.AddWithValue("$evicted", "evicted");
						command.Parameters.AddWithValue("$filePath", entry.Value);
						updated = command.ExecuteNonQuery();
					}

					if (updated == 1)
					{
						using (var command = connection.CreateCommand())
						{
							command.Transaction = transaction;
							command.CommandText = "DELETE FROM dicom_evicted_files WHERE internal_instance_id = $internalInstanceId;";
							command.Parameters.AddWithValue("$internalInstanceId", entry.Key.Trim());
							command.ExecuteNonQuery();
						}

						restored++;
					}
				}

				transaction.Commit();
			}

			return restored;
		}

		/// <summary>
		/// Sets the app image id only on a retained row with a matching UID and hash, and refreshes
		/// last_seen_utc. It returns true only when exactly one row changed.
		/// </summary>
		public async Task<bool> TryUpdateAppImageIdAsync(string sopInstanceUid, string contentSha256, string appImageId)
		{
			if (string.IsNullOrWhiteSpace(sopInstanceUid) || string.IsNullOrWhiteSpace(contentSha256) || string.IsNullOrWhiteSpace(appImageId))
			{
				return false;
			}

			await InitializeAsync().ConfigureAwait(false);
			var databaseFile = await EnsureDatabaseFileAsync().ConfigureAwait(false);
			using (var connection = OpenConnection(databaseFile.Path))
			using (var command = connection.CreateCommand())
			{
				command.CommandText =
					"UPDATE dicom_instances SET app_image_id = $appImageId, last_seen_utc = $lastSeenUtc " +
					"WHERE sop_instance_uid = $sopInstanceUid AND content_sha256 = $contentSha256 AND retention_state = $retentionState;";
				command.Parameters.AddWithValue("$appImageId", appImageId);
				command.Parameters.AddWithValue("$lastSeenUtc", DateTimeOffset.UtcNow.ToString("O"));
				command.Parameters.AddWithValue("$sopInstanceUid", sopInstanceUid);
				// The hash passes through NormalizeContentSha256 before the comparison, while the
				// UID is matched untrimmed, as given.
				command.Parameters.AddWithValue("$contentSha256", NormalizeContentSha256(contentSha256));
				command.Parameters.AddWithValue("$retentionState", "retained");
				return command.ExecuteNonQuery() == 1;
			}
		}

		public async Task<bool> TryStoreResolvedPreviewImageAsync(string appImageId, string cloudHdImgUrl)
		{
			if (string.IsNullOrWhiteSpace(appImageId) || string.IsNullOrWhiteSpace(cloudHdImgUrl))
			{
				return false;
			}

			await InitializeAsync().ConfigureAwait(false);
			var databaseFile = await EnsureDatabaseFileAsync().ConfigureAwait(false);
			using (var connection = OpenConnection(databaseFile.Path))
			using (var command = connection.CreateCommand())
			{
				// Also stamps cloud_mapping_last_seen_utc, which the eviction update requires to
				// be non-blank. Only retained rows carrying this app image id are updated.
				command.CommandText =
					"UPDATE dicom_instances SET cloud_hd_img_url = $cloudHdImgUrl, cloud_mapping_last_seen_utc = $lastSeenUtc " +
					"WHERE app_image_id = $appImageId AND retention_state = $retentionState;";
				command.Parameters.AddWithValue("$cloudHdImgUrl", cloudHdImgUrl);
				command.Parameters.AddWithValue("$lastSeenUtc", DateTimeOffset.UtcNow.ToString("O"));
				command.Parameters.AddWithValue("$appImageId", appImageId);
				command.Parameters.AddWithValue("$retentionState", "retained");
				return command.ExecuteNonQuery() == 1;
			}
		}

		/// <summary>
		/// Records an unsent save keyed by the Guid in "D" form, e.g. 36 characters with hyphens.
		/// Marking the same id again replaces its name and time. An empty Guid returns false with
		/// no database access.
		/// </summary>
		public async Task<bool> TryMarkSaveUnsentByWorkingNameAsync(Guid appImageId, string workingName)
		{
			if (appImageId == Guid.Empty)
			{
				return false;
			}

			await InitializeAsync().ConfigureAwait(false);
			var databaseFile = await EnsureDatabaseFileAsync().ConfigureAwait(false);
			using (var connection = OpenConnection(databaseFile.Path))
			using (var command = connection.CreateCommand())
			{
				command.CommandText =
					"INSERT OR REPLACE INTO dicom_unsent_saves (app_image_id, working_name, marked_utc) VALUES ($appImageId, $workingName, $markedUtc);";
				command.Parameters.AddWithValue("$appImageId", appImageId.ToString("D"));
				// When NormalizeText returns null, working_name is stored as NULL.
				command.Parameters.AddWithValue("$workingName", NormalizeText(workingName) ?? (object)DBNull.Value);
				command.Parameters.AddWithValue("$markedUtc", DateTimeOffset.UtcNow.ToString("O"));
				return command.ExecuteNonQuery() > 0;
			}
		}

		/// <summary>
		/// Reads the current row's content hash and passes it to TryUpdateAppImageIdAsync, so the
		/// id attaches only to the content now indexed. When no row is found, it returns false.
		/// </summary>
		public async Task<bool> ResolveSaveMarkerForCurrentLocalImageAsync(string sopInstanceUid, string appImageId)
		{
			var record = await TryGetInstanceAsync(sopInstanceUid).ConfigureAwait(false);
			bool didResolve = record != null
				? await TryUpdateAppImageIdAsync(sopInstanceUid, record.ContentSha256, appImageId).ConfigureAwait(false)
				: false;
			return didResolve;
		}

	}
}
