using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FellowOakDicom;
using LORVIDEX.Core.Scheduling;
using Microsoft.Data.Sqlite;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>One cached worklist row served to modalities (times are ISO 8601, dates yyyyMMdd, as DICOM sends them).</summary>
    public sealed class LocalDicomModalityWorklistEntry
    {
        public string WorklistItemId { get; set; }
        public string LocationId { get; set; }
        public string SourceItemId { get; set; }
        public string SourceKind { get; set; }
        public string SourcePayloadJson { get; set; }
        public string PatientId { get; set; }
        public string PatientName { get; set; }
        public string PatientBirthDate { get; set; }
        public string PatientSex { get; set; }
        public string AccessionNumber { get; set; }
        public string StudyInstanceUid { get; set; }
        public string RequestedProcedureId { get; set; }
        public string RequestedProcedureDescription { get; set; }
        public string ScheduledProcedureStepId { get; set; }
        public string ScheduledProcedureStepDescription { get; set; }
        public string ScheduledStationAETitle { get; set; }
        public string ScheduledStationName { get; set; }
        public string ScheduledPerformingPhysicianName { get; set; }
        public string Modality { get; set; }
        public string ScheduledStartUtc { get; set; }
        public string ScheduledStartDate { get; set; }
        public string ScheduledStartTime { get; set; }
        public string LastSyncedUtc { get; set; }
    }

    /// <summary>The state of the worklist cache: where it came from and how the last refresh went.</summary>
    public sealed class LocalDicomModalityWorklistSyncState
    {
        public string ActiveLocationId { get; set; }
        public string SourceMode { get; set; }
        public string SourceDetail { get; set; }
        public int CachedEntryCount { get; set; }
        public string LastAttemptUtc { get; set; }
        public string LastSuccessUtc { get; set; }
        public string LastFailureDetail { get; set; }
        public string LastResultStatus { get; set; }
        public string LastClearedUtc { get; set; }
    }

    public sealed class LocalDicomModalityWorklistSyncResult
    {
        public bool Attempted { get; set; }
        public bool Succeeded { get; set; }
        public string FailureDetail { get; set; }
        public int EntryCount { get; set; }
        public LocalDicomModalityWorklistSyncState SyncState { get; set; }
    }

    /// <summary>The answer of a worklist C-FIND: the pending response datasets, and what the cache held.</summary>
    public sealed class LocalDicomModalityWorklistQueryResult
    {
        public bool Success { get; set; }
        public string FailureDetail { get; set; }
        public IReadOnlyList<DicomDataset> ResponseDatasets { get; set; }
        public LocalDicomModalityWorklistSyncState SyncState { get; set; }
        public int CachedEntryCount { get; set; }
        public int ScheduledEntryCount { get; set; }
        public int FeedEntryCount { get; set; }
        public int DroppedShallowCount { get; set; }
        public int RowsMissingRequiredKeys { get; set; }
        public string FirstRowMissingKeys { get; set; }
        public string RequestedStepKeys { get; set; }
        public string IssuerOfPatientIdSent { get; set; }
    }

    /// <summary>The matching keys of a worklist C-FIND request.</summary>
    public sealed class LocalDicomModalityWorklistCriteria
    {
        public string PatientId { get; set; }
        public string PatientName { get; set; }
        public string AccessionNumber { get; set; }
        public string Modality { get; set; }
        public string ScheduledStationAETitle { get; set; }
        public string ScheduledStationName { get; set; }
        /// <summary>Scheduled Procedure Step Start Date range (yyyyMMdd), either end open.</summary>
        public string ScheduledDateFrom { get; set; }
        public string ScheduledDateTo { get; set; }
        /// <summary>The same range as ISO dates (yyyy-MM-dd), for the logs.</summary>
        public string ScheduledDateFromIso { get; set; }
        public string ScheduledDateToIso { get; set; }
        public int MaxResults { get; set; }
    }

    public sealed class LocalDicomModalityWorklistCacheMutationResult
    {
        public int RemovedCount { get; set; }
        public int RemainingCount { get; set; }
        public LocalDicomModalityWorklistSyncState SyncState { get; set; }
    }

    /// <summary>
    /// The worklist cache: an SQLite file beside the local DICOM index holding the served rows, the sync state, the
    /// schedule entries made in the app, and the instruments that asked.
    /// </summary>
    internal sealed class LocalDicomModalityWorklistStore
    {
        private const string DatabaseFileName = "modality-worklist.db";
        private static readonly Lazy<LocalDicomModalityWorklistStore> sInstance = new Lazy<LocalDicomModalityWorklistStore>(() => new LocalDicomModalityWorklistStore());
        private readonly SemaphoreSlim mInitializeLock = new SemaphoreSlim(1, 1);
        private string mDatabasePath;

        public static LocalDicomModalityWorklistStore Instance => sInstance.Value;

        private static readonly string[] EntryColumns =
        {
            "worklist_item_id", "location_id", "source_item_id", "source_kind", "source_payload_json", "patient_id", "patient_name",
            "patient_birth_date", "patient_sex", "accession_number", "study_instance_uid", "requested_procedure_id",
            "requested_procedure_description", "scheduled_procedure_step_id", "scheduled_procedure_step_description",
            "scheduled_station_ae_title", "scheduled_station_name", "scheduled_performing_physician_name", "modality",
            "scheduled_start_utc", "scheduled_start_date", "scheduled_start_time", "last_synced_utc"
        };

        private LocalDicomModalityWorklistStore()
        {
        }

        public async Task InitializeAsync()
        {
            if (mDatabasePath != null)
            {
                return;
            }

            await mInitializeLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (mDatabasePath != null)
                {
                    return;
                }

                StorageFile file = await LocalDicomIndexStore.EnsureDatabaseFileAsync(DatabaseFileName);
                using (var connection = Open(file.Path))
                using (var command = connection.CreateCommand())
                {
                    command.CommandText =
                        "CREATE TABLE IF NOT EXISTS mwl_entries (" + string.Join(" TEXT, ", EntryColumns) + " TEXT, PRIMARY KEY (location_id, worklist_item_id));" +
                        "CREATE TABLE IF NOT EXISTS mwl_sync_state (id INTEGER PRIMARY KEY CHECK (id = 1), active_location_id TEXT, source_mode TEXT, " +
                        "source_detail TEXT, cached_entry_count INTEGER, last_attempt_utc TEXT, last_success_utc TEXT, last_failure_detail TEXT, " +
                        "last_result_status TEXT, last_cleared_utc TEXT);" +
                        "CREATE TABLE IF NOT EXISTS mwl_schedule_entries (entry_id TEXT PRIMARY KEY NOT NULL, location_id TEXT, patient_source_id TEXT, " +
                        "scheduled_date TEXT, scheduled_time TEXT, source TEXT, created_utc TEXT, created_by TEXT, patient_snapshot_json TEXT, removed_utc TEXT);" +
                        "CREATE TABLE IF NOT EXISTS mwl_callers (ae_title TEXT PRIMARY KEY NOT NULL, remote_host TEXT, modality TEXT, station_name TEXT, " +
                        "last_result_count INTEGER, query_count INTEGER, first_seen_utc TEXT, last_seen_utc TEXT);";
                    command.ExecuteNonQuery();
                }

                mDatabasePath = file.Path;
            }
            finally
            {
                mInitializeLock.Release();
            }
        }

        /// <summary>Opens a plain read-write connection (also used by the storage commitment store).</summary>
        internal static SqliteConnection Open(string path)
        {
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadWriteCreate, DefaultTimeout = 30 }.ToString());
            connection.Open();
            return connection;
        }

        private async Task<SqliteConnection> OpenAsync()
        {
            await InitializeAsync().ConfigureAwait(false);
            return Open(mDatabasePath);
        }

        private static string Text(SqliteDataReader reader, int ordinal) => reader.IsDBNull(ordinal) ? null : Convert.ToString(reader.GetValue(ordinal), System.Globalization.CultureInfo.InvariantCulture);

        public async Task<LocalDicomModalityWorklistSyncState> GetSyncStateAsync()
        {
            using (var connection = await OpenAsync().ConfigureAwait(false))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT active_location_id, source_mode, source_detail, cached_entry_count, last_attempt_utc, last_success_utc, " +
                    "last_failure_detail, last_result_status, last_cleared_utc FROM mwl_sync_state WHERE id = 1;";
                using (var reader = command.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        return new LocalDicomModalityWorklistSyncState { ActiveLocationId = NormalizeText(App.aLocationId) };
                    }

                    return new LocalDicomModalityWorklistSyncState
                    {
                        ActiveLocationId = Text(reader, 0),
                        SourceMode = Text(reader, 1),
                        SourceDetail = Text(reader, 2),
                        CachedEntryCount = reader.IsDBNull(3) ? 0 : reader.GetInt32(3),
                        LastAttemptUtc = Text(reader, 4),
                        LastSuccessUtc = Text(reader, 5),
                        LastFailureDetail = Text(reader, 6),
                        LastResultStatus = Text(reader, 7),
                        LastClearedUtc = Text(reader, 8)
                    };
                }
            }
        }

        private static void WriteSyncState(SqliteConnection connection, SqliteTransaction transaction, LocalDicomModalityWorklistSyncState state)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "INSERT OR REPLACE INTO mwl_sync_state (id, active_location_id, source_mode, source_detail, cached_entry_count, " +
                    "last_attempt_utc, last_success_utc, last_failure_detail, last_result_status, last_cleared_utc) VALUES " +
                    "(1, $0, $1, $2, $3, $4, $5, $6, $7, $8);";
                object[] values = { state.ActiveLocationId, state.SourceMode, state.SourceDetail, state.CachedEntryCount, state.LastAttemptUtc, state.LastSuccessUtc, state.LastFailureDetail, state.LastResultStatus, state.LastClearedUtc };
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("$" + i, values[i] ?? DBNull.Value);
                }

                command.ExecuteNonQuery();
            }
        }

        /// <summary>The cached rows (of one location when given).</summary>
        public async Task<IReadOnlyList<LocalDicomModalityWorklistEntry>> GetEntriesAsync(string locationId = null)
        {
            var entries = new List<LocalDicomModalityWorklistEntry>();
            using (var connection = await OpenAsync().ConfigureAwait(false))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT " + string.Join(", ", EntryColumns) + " FROM mwl_entries" +
                    (string.IsNullOrWhiteSpace(locationId) ? string.Empty : " WHERE location_id = $location") +
                    " ORDER BY scheduled_start_date, scheduled_start_time, patient_name;";
                if (!string.IsNullOrWhiteSpace(locationId))
                {
                    command.Parameters.AddWithValue("$location", locationId.Trim());
                }

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        entries.Add(new LocalDicomModalityWorklistEntry
                        {
                            WorklistItemId = Text(reader, 0), LocationId = Text(reader, 1), SourceItemId = Text(reader, 2), SourceKind = Text(reader, 3),
                            SourcePayloadJson = Text(reader, 4), PatientId = Text(reader, 5), PatientName = Text(reader, 6), PatientBirthDate = Text(reader, 7),
                            PatientSex = Text(reader, 8), AccessionNumber = Text(reader, 9), StudyInstanceUid = Text(reader, 10), RequestedProcedureId = Text(reader, 11),
                            RequestedProcedureDescription = Text(reader, 12), ScheduledProcedureStepId = Text(reader, 13), ScheduledProcedureStepDescription = Text(reader, 14),
                            ScheduledStationAETitle = Text(reader, 15), ScheduledStationName = Text(reader, 16), ScheduledPerformingPhysicianName = Text(reader, 17),
                            Modality = Text(reader, 18), ScheduledStartUtc = Text(reader, 19), ScheduledStartDate = Text(reader, 20), ScheduledStartTime = Text(reader, 21),
                            LastSyncedUtc = Text(reader, 22)
                        });
                    }
                }
            }

            return entries;
        }

        /// <summary>Replaces the cached rows of a location and records how the refresh went, in one transaction.</summary>
        public async Task<LocalDicomModalityWorklistSyncState> ReplaceEntriesAsync(
            string locationId,
            string sourceMode,
            string sourceDetail,
            IReadOnlyList<LocalDicomModalityWorklistEntry> entries,
            string lastAttemptUtc,
            string lastSuccessUtc,
            string failureDetail,
            string resultStatus,
            string lastClearedUtc)
        {
            var rows = entries ?? Array.Empty<LocalDicomModalityWorklistEntry>();
            using (var connection = await OpenAsync().ConfigureAwait(false))
            using (var transaction = connection.BeginTransaction())
            {
                using (var delete = connection.CreateCommand())
                {
                    delete.Transaction = transaction;
                    delete.CommandText = "DELETE FROM mwl_entries WHERE location_id = $location OR $location IS NULL;";
                    delete.Parameters.AddWithValue("$location", (object)NormalizeText(locationId) ?? DBNull.Value);
                    delete.ExecuteNonQuery();
                }

                foreach (var entry in rows)
                {
                    using (var insert = connection.CreateCommand())
                    {
                        insert.Transaction = transaction;
                        insert.CommandText = "INSERT OR REPLACE INTO mwl_entries (" + string.Join(", ", EntryColumns) + ") VALUES (" +
                            string.Join(", ", EntryColumns.Select((_, i) => "$" + i)) + ");";
                        object[] values =
                        {
                            entry.WorklistItemId, NormalizeText(entry.LocationId) ?? NormalizeText(locationId), entry.SourceItemId, entry.SourceKind, entry.SourcePayloadJson,
                            entry.PatientId, entry.PatientName, entry.PatientBirthDate, entry.PatientSex, entry.AccessionNumber, entry.StudyInstanceUid,
                            entry.RequestedProcedureId, entry.RequestedProcedureDescription, entry.ScheduledProcedureStepId, entry.ScheduledProcedureStepDescription,
                            entry.ScheduledStationAETitle, entry.ScheduledStationName, entry.ScheduledPerformingPhysicianName, entry.Modality, entry.ScheduledStartUtc,
                            entry.ScheduledStartDate, entry.ScheduledStartTime, entry.LastSyncedUtc ?? lastAttemptUtc
                        };
                        for (int i = 0; i < values.Length; i++)
                        {
                            insert.Parameters.AddWithValue("$" + i, values[i] ?? DBNull.Value);
                        }

                        insert.ExecuteNonQuery();
                    }
                }

                var state = new LocalDicomModalityWorklistSyncState
                {
                    ActiveLocationId = NormalizeText(locationId),
                    SourceMode = sourceMode,
                    SourceDetail = sourceDetail,
                    CachedEntryCount = rows.Count,
                    LastAttemptUtc = lastAttemptUtc,
                    LastSuccessUtc = lastSuccessUtc,
                    LastFailureDetail = failureDetail,
                    LastResultStatus = resultStatus,
                    LastClearedUtc = lastClearedUtc
                };
                WriteSyncState(connection, transaction, state);
                transaction.Commit();
                return state;
            }
        }

        /// <summary>Removes the given rows of a location; answers how many were removed.</summary>
        public async Task<int> DeleteEntriesAsync(string locationId, IEnumerable<string> worklistItemIds)
        {
            int removed = 0;
            using (var connection = await OpenAsync().ConfigureAwait(false))
            using (var transaction = connection.BeginTransaction())
            {
                foreach (string id in (worklistItemIds ?? Array.Empty<string>()).Where(id => !string.IsNullOrWhiteSpace(id)))
                {
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = transaction;
                        command.CommandText = "DELETE FROM mwl_entries WHERE location_id = $location AND worklist_item_id = $id;";
                        command.Parameters.AddWithValue("$location", locationId?.Trim() ?? string.Empty);
                        command.Parameters.AddWithValue("$id", id.Trim());
                        removed += command.ExecuteNonQuery();
                    }
                }

                using (var count = connection.CreateCommand())
                {
                    count.Transaction = transaction;
                    count.CommandText = "UPDATE mwl_sync_state SET cached_entry_count = (SELECT COUNT(*) FROM mwl_entries) WHERE id = 1;";
                    count.ExecuteNonQuery();
                }

                transaction.Commit();
            }

            return removed;
        }

        /// <summary>Schedule entries of a location that are not removed and not yet expired on the given day (yyyyMMdd).</summary>
        public async Task<IReadOnlyList<WorklistScheduleEntry>> GetActiveScheduleEntriesAsync(string locationId, string localToday)
        {
            var entries = new List<WorklistScheduleEntry>();
            using (var connection = await OpenAsync().ConfigureAwait(false))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT entry_id, location_id, patient_source_id, scheduled_date, scheduled_time, source, created_utc, created_by, " +
                    "patient_snapshot_json FROM mwl_schedule_entries WHERE location_id = $location AND removed_utc IS NULL ORDER BY scheduled_date, scheduled_time;";
                command.Parameters.AddWithValue("$location", locationId?.Trim() ?? string.Empty);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var entry = new WorklistScheduleEntry
                        {
                            EntryId = Text(reader, 0), LocationId = Text(reader, 1), PatientSourceId = Text(reader, 2), ScheduledDate = Text(reader, 3),
                            ScheduledTime = Text(reader, 4), Source = Text(reader, 5), CreatedUtc = Text(reader, 6), CreatedBy = Text(reader, 7),
                            PatientSnapshotJson = Text(reader, 8)
                        };
                        if (!WorklistScheduleRules.IsExpired(entry, localToday))
                        {
                            entries.Add(entry);
                        }
                    }
                }
            }

            return entries;
        }

        /// <summary>Removes (marks) the expired schedule entries of a location, purges those removed long ago; answers the expired.</summary>
        public async Task<IReadOnlyList<WorklistScheduleEntry>> ExpireScheduleEntriesAsync(string locationId, string localToday, int purgeAfterDays)
        {
            var expired = new List<WorklistScheduleEntry>();
            using (var connection = await OpenAsync().ConfigureAwait(false))
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT entry_id, location_id, patient_source_id, scheduled_date, scheduled_time, source FROM mwl_schedule_entries " +
                        "WHERE location_id = $location AND removed_utc IS NULL;";
                    command.Parameters.AddWithValue("$location", locationId?.Trim() ?? string.Empty);
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var entry = new WorklistScheduleEntry { EntryId = Text(reader, 0), LocationId = Text(reader, 1), PatientSourceId = Text(reader, 2), ScheduledDate = Text(reader, 3), ScheduledTime = Text(reader, 4), Source = Text(reader, 5) };
                            if (WorklistScheduleRules.IsExpired(entry, localToday))
                            {
                                expired.Add(entry);
                            }
                        }
                    }
                }

                string now = DateTimeOffset.UtcNow.ToString("O");
                foreach (var entry in expired)
                {
                    using (var mark = connection.CreateCommand())
                    {
                        mark.CommandText = "UPDATE mwl_schedule_entries SET removed_utc = $now WHERE entry_id = $id;";
                        mark.Parameters.AddWithValue("$now", now);
                        mark.Parameters.AddWithValue("$id", entry.EntryId);
                        mark.ExecuteNonQuery();
                    }
                }

                using (var purge = connection.CreateCommand())
                {
                    purge.CommandText = "DELETE FROM mwl_schedule_entries WHERE removed_utc IS NOT NULL AND removed_utc < $cutoff;";
                    purge.Parameters.AddWithValue("$cutoff", DateTimeOffset.UtcNow.AddDays(-Math.Max(1, purgeAfterDays)).ToString("O"));
                    purge.ExecuteNonQuery();
                }
            }

            return expired;
        }

        /// <summary>Adds a schedule entry, or re-activates the one for the same patient and day.</summary>
        public async Task<LocalDicomScheduleUpsertResult> UpsertScheduleEntryAsync(WorklistScheduleEntry entry)
        {
            using (var connection = await OpenAsync().ConfigureAwait(false))
            {
                string existingId = null;
                bool wasActive = false;
                using (var find = connection.CreateCommand())
                {
                    find.CommandText = "SELECT entry_id, removed_utc FROM mwl_schedule_entries WHERE location_id = $location AND patient_source_id = $patient AND scheduled_date = $date LIMIT 1;";
                    find.Parameters.AddWithValue("$location", entry.LocationId ?? string.Empty);
                    find.Parameters.AddWithValue("$patient", entry.PatientSourceId ?? string.Empty);
                    find.Parameters.AddWithValue("$date", entry.ScheduledDate ?? string.Empty);
                    using (var reader = find.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            existingId = Text(reader, 0);
                            wasActive = reader.IsDBNull(1);
                        }
                    }
                }

                string entryId = existingId ?? (string.IsNullOrWhiteSpace(entry.EntryId) ? Guid.NewGuid().ToString("N") : entry.EntryId);
                using (var upsert = connection.CreateCommand())
                {
                    upsert.CommandText = "INSERT OR REPLACE INTO mwl_schedule_entries (entry_id, location_id, patient_source_id, scheduled_date, scheduled_time, source, " +
                        "created_utc, created_by, patient_snapshot_json, removed_utc) VALUES ($id, $location, $patient, $date, $time, $source, $created, $by, $snapshot, NULL);";
                    upsert.Parameters.AddWithValue("$id", entryId);
                    upsert.Parameters.AddWithValue("$location", (object)entry.LocationId ?? DBNull.Value);
                    upsert.Parameters.AddWithValue("$patient", (object)entry.PatientSourceId ?? DBNull.Value);
                    upsert.Parameters.AddWithValue("$date", (object)entry.ScheduledDate ?? DBNull.Value);
                    upsert.Parameters.AddWithValue("$time", (object)entry.ScheduledTime ?? DBNull.Value);
                    upsert.Parameters.AddWithValue("$source", (object)entry.Source ?? DBNull.Value);
                    upsert.Parameters.AddWithValue("$created", entry.CreatedUtc ?? DateTimeOffset.UtcNow.ToString("O"));
                    upsert.Parameters.AddWithValue("$by", (object)entry.CreatedBy ?? DBNull.Value);
                    upsert.Parameters.AddWithValue("$snapshot", (object)entry.PatientSnapshotJson ?? DBNull.Value);
                    upsert.ExecuteNonQuery();
                }

                return new LocalDicomScheduleUpsertResult(!wasActive, entryId);
            }
        }

        /// <summary>Marks the patient's active entry for the day as removed; answers it (null when there was none).</summary>
        public async Task<WorklistScheduleEntry> MarkScheduleEntryRemovedAsync(string locationId, string patientSourceId, string scheduledDate)
        {
            var active = (await GetActiveScheduleEntriesAsync(locationId, scheduledDate).ConfigureAwait(false))
                .FirstOrDefault(entry => string.Equals(entry.PatientSourceId, patientSourceId, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(entry.ScheduledDate, scheduledDate, StringComparison.Ordinal));
            if (active == null)
            {
                return null;
            }

            using (var connection = await OpenAsync().ConfigureAwait(false))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "UPDATE mwl_schedule_entries SET removed_utc = $now WHERE entry_id = $id;";
                command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
                command.Parameters.AddWithValue("$id", active.EntryId);
                command.ExecuteNonQuery();
            }

            return active;
        }

        /// <summary>Marks every active schedule entry of a patient as removed.</summary>
        public async Task<int> MarkScheduleEntriesRemovedForPatientAsync(string patientSourceId)
        {
            using (var connection = await OpenAsync().ConfigureAwait(false))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "UPDATE mwl_schedule_entries SET removed_utc = $now WHERE patient_source_id = $patient AND removed_utc IS NULL;";
                command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
                command.Parameters.AddWithValue("$patient", patientSourceId?.Trim() ?? string.Empty);
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>Stores the latest patient snapshot on the patient's active schedule entries.</summary>
        public async Task<int> UpdateScheduleSnapshotForPatientAsync(string patientSourceId, string patientSnapshotJson)
        {
            using (var connection = await OpenAsync().ConfigureAwait(false))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "UPDATE mwl_schedule_entries SET patient_snapshot_json = $snapshot WHERE patient_source_id = $patient AND removed_utc IS NULL;";
                command.Parameters.AddWithValue("$snapshot", (object)patientSnapshotJson ?? DBNull.Value);
                command.Parameters.AddWithValue("$patient", patientSourceId?.Trim() ?? string.Empty);
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>Records a worklist query of an instrument (by calling AE).</summary>
        public async Task RecordCallerAsync(string aeTitle, string remoteHost, string modality, string stationName, int resultCount)
        {
            if (string.IsNullOrWhiteSpace(aeTitle))
            {
                return;
            }

            string now = DateTimeOffset.UtcNow.ToString("O");
            using (var connection = await OpenAsync().ConfigureAwait(false))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "INSERT INTO mwl_callers (ae_title, remote_host, modality, station_name, last_result_count, query_count, first_seen_utc, last_seen_utc) " +
                    "VALUES ($ae, $host, $modality, $station, $count, 1, $now, $now) ON CONFLICT(ae_title) DO UPDATE SET remote_host = COALESCE($host, remote_host), " +
                    "modality = COALESCE($modality, modality), station_name = COALESCE($station, station_name), last_result_count = $count, " +
                    "query_count = query_count + 1, last_seen_utc = $now;";
                command.Parameters.AddWithValue("$ae", aeTitle.Trim());
                command.Parameters.AddWithValue("$host", (object)NormalizeText(remoteHost) ?? DBNull.Value);
                command.Parameters.AddWithValue("$modality", (object)NormalizeText(modality) ?? DBNull.Value);
                command.Parameters.AddWithValue("$station", (object)NormalizeText(stationName) ?? DBNull.Value);
                command.Parameters.AddWithValue("$count", resultCount);
                command.Parameters.AddWithValue("$now", now);
                command.ExecuteNonQuery();
            }
        }

        public Task TouchInstrumentLastSeenAsync(string aeTitle, string remoteHost)
        {
            return RecordCallerAsync(aeTitle, remoteHost, null, null, 0);
        }

        /// <summary>The instruments that asked, most recent first.</summary>
        public async Task<IReadOnlyList<LocalDicomModalityWorklistCaller>> GetCallersAsync()
        {
            var callers = new List<LocalDicomModalityWorklistCaller>();
            using (var connection = await OpenAsync().ConfigureAwait(false))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT ae_title, remote_host, modality, station_name, last_result_count, query_count, first_seen_utc, last_seen_utc FROM mwl_callers ORDER BY last_seen_utc DESC;";
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        callers.Add(new LocalDicomModalityWorklistCaller
                        {
                            AETitle = Text(reader, 0), RemoteHost = Text(reader, 1), Modality = Text(reader, 2), StationName = Text(reader, 3),
                            LastResultCount = reader.IsDBNull(4) ? 0 : reader.GetInt32(4), QueryCount = reader.IsDBNull(5) ? 0 : reader.GetInt32(5),
                            FirstSeenUtc = Text(reader, 6), LastSeenUtc = Text(reader, 7)
                        });
                    }
                }
            }

            return callers;
        }

        private static string NormalizeText(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>One instrument that queried the worklist.</summary>
    public sealed class LocalDicomModalityWorklistCaller
    {
        public string AETitle { get; set; }
        public string RemoteHost { get; set; }
        public string Modality { get; set; }
        public string StationName { get; set; }
        public int LastResultCount { get; set; }
        public int QueryCount { get; set; }
        public string FirstSeenUtc { get; set; }
        public string LastSeenUtc { get; set; }
        public string DisplayName => !string.IsNullOrWhiteSpace(StationName) ? StationName.Trim() : AETitle ?? RemoteHost ?? string.Empty;
        public bool HasAnyIdentity => !string.IsNullOrWhiteSpace(AETitle) || !string.IsNullOrWhiteSpace(RemoteHost) || !string.IsNullOrWhiteSpace(StationName);
    }
}
