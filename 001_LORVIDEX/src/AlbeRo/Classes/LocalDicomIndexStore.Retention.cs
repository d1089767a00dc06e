using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>The index side of retention: sizes by state, eviction candidates, marks, reverts and the evicted-file ledger.</summary>
    internal sealed partial class LocalDicomIndexStore
    {
        /// <summary>How many retained/evicted rows (and bytes) the index holds.</summary>
        public async Task<LocalDicomRetentionStats> GetRetentionStatsAsync()
        {
            await InitializeAsync().ConfigureAwait(false);
            StorageFile databaseFile = await EnsureDatabaseFileAsync().ConfigureAwait(false);
            var stats = new LocalDicomRetentionStats();
            using (SqliteConnection connection = OpenConnection(databaseFile.Path))
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT retention_state, COUNT(*), COALESCE(SUM(file_size_bytes), 0) FROM dicom_instances GROUP BY retention_state;";
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string state = GetNullableString(reader, 0);
                        long count = reader.GetInt64(1);
                        long bytes = reader.GetInt64(2);
                        if (string.Equals(state, RetainedState, StringComparison.OrdinalIgnoreCase))
                        {
                            stats.RetainedCount += count;
                            stats.RetainedBytes += bytes;
                        }
                        else if (string.Equals(state, "evicted", StringComparison.OrdinalIgnoreCase))
                        {
                            stats.EvictedCount += count;
                            stats.EvictedBytes += bytes;
                        }
                        else
                        {
                            stats.OtherCount += count;
                        }
                    }
                }
            }

            return stats;
        }

        public async Task EnsureEvictionIndexesAsync()
        {
            await InitializeAsync().ConfigureAwait(false);
            StorageFile databaseFile = await EnsureDatabaseFileAsync().ConfigureAwait(false);
            using (SqliteConnection connection = OpenConnection(databaseFile.Path))
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText =
                    "CREATE INDEX IF NOT EXISTS ix_dicom_instances_eviction ON dicom_instances (retention_state, received_utc, internal_instance_id);" +
                    "CREATE INDEX IF NOT EXISTS ix_dicom_evicted_files_pending ON dicom_evicted_files (file_deleted_utc, evicted_utc);";
                command.ExecuteNonQuery();
            }
        }

        /// <summary>Retained rows received before the cut-off, oldest first, after the keyset cursor.</summary>
        public async Task<IReadOnlyList<LocalDicomEvictionRow>> QueryEvictionCandidatesAsync(string receivedBefore, string cursorReceivedUtc, string cursorInternalInstanceId, int limit)
        {
            await InitializeAsync().ConfigureAwait(false);
            StorageFile databaseFile = await EnsureDatabaseFileAsync().ConfigureAwait(false);
            var rows = new List<LocalDicomEvictionRow>();
            using (SqliteConnection connection = OpenConnection(databaseFile.Path))
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT " + string.Join(", ", InstanceColumns.Split(',').Select(column => "d." + column.Trim())) + ", f.restored_for_commitment_utc " +
                    "FROM dicom_instances d LEFT JOIN dicom_evicted_files f ON f.internal_instance_id = d.internal_instance_id " +
                    "WHERE d.retention_state = $retained AND d.received_utc < $receivedBefore " +
                    (cursorReceivedUtc == null ? string.Empty : "AND (d.received_utc > $cursorReceived OR (d.received_utc = $cursorReceived AND d.internal_instance_id > $cursorId)) ") +
                    "ORDER BY d.received_utc, d.internal_instance_id LIMIT $limit;";
                command.Parameters.AddWithValue("$retained", RetainedState);
                command.Parameters.AddWithValue("$receivedBefore", receivedBefore ?? DateTimeOffset.UtcNow.ToString("O"));
                if (cursorReceivedUtc != null)
                {
                    command.Parameters.AddWithValue("$cursorReceived", cursorReceivedUtc);
                    command.Parameters.AddWithValue("$cursorId", cursorInternalInstanceId ?? string.Empty);
                }

                command.Parameters.AddWithValue("$limit", limit <= 0 ? 100 : limit);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        rows.Add(new LocalDicomEvictionRow { Record = ReadRecord(reader), RestoredForCommitmentUtc = GetNullableString(reader, 24) });
                    }
                }
            }

            return rows;
        }

        /// <summary>Marks the rows evicted (only those still retained at the marked path); answers the SOP UIDs changed.</summary>
        public Task<HashSet<string>> TryMarkEvictedBatchAsync(IEnumerable<LocalDicomEvictionMark> marks)
        {
            return CommitLocalCacheEvictionMarksAsync((marks ?? Array.Empty<LocalDicomEvictionMark>()).ToList());
        }

        public Task<bool> TryRevertEvictionAsync(string internalInstanceId, string filePath)
        {
            return RestoreRetainedStateAsync(internalInstanceId, filePath);
        }

        public Task<int> TryRevertEvictionsAsync(IEnumerable<KeyValuePair<string, string>> internalIdAndPath)
        {
            return RestoreRetainedStatesAsync(internalIdAndPath);
        }

        public Task<IReadOnlyList<LocalDicomPendingEvictedFile>> QueryPendingEvictedFileDeletesAsync(int maxResults)
        {
            return QueryPendingEvictedFilesAsync(maxResults);
        }

        /// <summary>Drops an evicted-file ledger row (its file is gone or no longer the store's to delete).</summary>
        public async Task ForgetPendingEvictedFileAsync(string internalInstanceId)
        {
            await ExecuteLedgerAsync("DELETE FROM dicom_evicted_files WHERE internal_instance_id = $id;", internalInstanceId).ConfigureAwait(false);
        }

        /// <summary>Records that an evicted row's file was deleted.</summary>
        public async Task RecordEvictedFileDeletedAsync(string internalInstanceId)
        {
            await ExecuteLedgerAsync("UPDATE dicom_evicted_files SET file_deleted_utc = COALESCE(file_deleted_utc, $now) WHERE internal_instance_id = $id;", internalInstanceId).ConfigureAwait(false);
        }

        private async Task ExecuteLedgerAsync(string sql, string internalInstanceId)
        {
            if (string.IsNullOrWhiteSpace(internalInstanceId))
            {
                return;
            }

            await InitializeAsync().ConfigureAwait(false);
            StorageFile databaseFile = await EnsureDatabaseFileAsync().ConfigureAwait(false);
            using (SqliteConnection connection = OpenConnection(databaseFile.Path))
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                command.Parameters.AddWithValue("$id", internalInstanceId.Trim());
                command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
                command.ExecuteNonQuery();
            }
        }
    }
}
