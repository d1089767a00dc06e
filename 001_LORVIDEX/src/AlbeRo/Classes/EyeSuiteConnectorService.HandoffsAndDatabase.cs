/*
 * Keeps the connector's hand-off reservations and its cached EyeSuite database view in line with
 * what is on disk and in the database. Reconciliation sorts each reservation by whether its file
 * is still in Working, whether it was copied and whether it is ledgered. It then drops or keeps
 * the reservation, and re-registers marked Working files whose registry entry is gone when the
 * current queue ownership matches the reservation. The database fetch reads a cheap stamp first
 * and re-reads the exam list only when the stamp changed, the data is too old or nothing is
 * cached. Both paths check the run generation so a superseded run stores nothing.
 */
using LORVIDEX.Core.EyeSuite;
using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.EyeSuite.Imaging;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.Queueing;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;

namespace AlbeRo.Classes
{
    #region "Classes"
    #region EyeSuiteConnectorService
    public sealed partial class EyeSuiteConnectorService
    {
        // Records a stage at most once per throttle interval for the same stage name.
        public async Task RecordThrottledStageAsync(String stage, String detail)
        {
            var ticks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            // Test and update happen under one lock so two concurrent callers for the same stage
            // cannot both pass. The recording itself runs after the lock, since C# does not allow
            // await inside a lock.
            lock (this.mLastStageUtcTicks)
            {
                // A repeat inside the throttle interval returns silently; the stored time is only
                // advanced when a record actually goes out.
                if (this.mLastStageUtcTicks.TryGetValue(stage, out var stageLastUtcTicks) && ticks - stageLastUtcTicks < StageThrottle.Ticks) return;
                this.mLastStageUtcTicks[stage] = ticks;
            }
            await EyeSuiteConnectorService.RecordStageAsync(stage, detail).ConfigureAwait(false);
        }

        // Settles the pending hand-off reservations against the files now in the Working folder,
        // then re-registers the marked Working files whose registry entry went missing.
        async Task ReconcileHandoffReservationsAsync(Int32 generation)
        {
            // With no reservations there is nothing to settle, and the recovery pass below needs a
            // reservation too, so both are skipped.
            if (App.aWorkingFolder == null || !this.IsRunActive(generation) || this.mHandoffReservations.Count == 0)
                return;

            IReadOnlyList<StorageFile> workingFiles = (await App.aWorkingFolder.GetFilesAsync()).ToList();
            // Keys are normalised with WorkingFileKey.Of and compared ignoring case, so a
            // reservation matches its file whatever the casing of the name on disk.
            HashSet<String> presentKeys = new HashSet<String>(workingFiles.Select(file => WorkingFileKey.Of(file.Name)), StringComparer.OrdinalIgnoreCase);
            Boolean changed = false;
            Int32 rememberedWithoutLedgerRow = 0;
            Int32 notCopiedReoffered = 0;

            // Iterates over a copy because entries are removed from the dictionary inside the
            // loop.
            foreach (KeyValuePair<String, EyeSuiteHandoffReservation> pair in this.mHandoffReservations.ToList())
            {
                EyeSuiteHandoffReservation reservation = pair.Value;
                Boolean inWorking = presentKeys.Contains(pair.Key);
                // A hand-off counts as copied if either the persisted flag or the in-memory copied
                // set says so.
                Boolean copied = reservation.Copied || this.mCopiedHandoffs.Contains(pair.Key);
                switch (EyeSuiteHandoffJournal.Decide(inWorking, copied, this.IsLedgered(reservation.ItemKey)))
                {
                    case EyeSuiteHandoffRecovery.Keep:
                        // Writing the flag onto the reservation keeps the copied state in the
                        // persisted journal; continue skips the removal below.
                        if (!reservation.Copied)
                        {
                            reservation.Copied = true;
                            changed = true;
                        }
                        continue;
                    case EyeSuiteHandoffRecovery.DropAndRememberHandled:
                        // Only a successful remember, with a ledger present, marks the ledger
                        // dirty and is counted.
                        if (this.mLedger != null && EyeSuiteLedger.RememberHandledWithoutSend(this.mLedger, reservation.ItemKey, DateTimeOffset.UtcNow.UtcDateTime.Ticks))
                        {
                            this.mLedgerDirty = true;
                            rememberedWithoutLedgerRow++;
                        }
                        // Only keys that parse as image keys note the first photo as sent for
                        // their database.
                        if (EyeSuiteImageKeys.TryParse(reservation.ItemKey, out EyeSuiteImageKeyParts sentParts))
                            this.NoteFirstPhotoSent(sentParts.DatabaseId, reservation.ItemKey);
                        break;
                    // Nothing is remembered, so once the reservation is removed the item is free
                    // to be offered again.
                    case EyeSuiteHandoffRecovery.DropAndReoffer:
                        notCopiedReoffered++;
                        break;
                }
                // Shared removal for both drop outcomes: reservation, copied mark and registry
                // entry all go, and changed forces the journal to be saved.
                this.mHandoffReservations.Remove(pair.Key);
                this.mCopiedHandoffs.Remove(pair.Key);
                this.NotePrintoutSaved(reservation.ItemKey);
                ConnectorHandoffRegistry.Discard(pair.Key);
                changed = true;
            }

            if (rememberedWithoutLedgerRow > 0 || notCopiedReoffered > 0)
                await EyeSuiteConnectorService.RecordStageAsync(
                    "eyesuite-handoff-journal-dropped",
                    "Hand-off journal rows whose file is no longer in Working were dropped. rememberedWithoutLedgerRow=" + rememberedWithoutLedgerRow.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        + " notCopiedReoffered=" + notCopiedReoffered.ToString(System.Globalization.CultureInfo.InvariantCulture)).ConfigureAwait(false);

            Int32 recovered = 0;
            foreach (StorageFile file in workingFiles)
            {
                String fileKey = WorkingFileKey.Of(file.Name);
                // Checked on every file so a stopped run or a signed-out user halts recovery
                // immediately.
                if (!this.IsRunActive(generation) || !StorageMgr.CheckIfAuthenticated())
                    return;
                // A file is re-registered only if it is a hand-off type, still carries the Working
                // marker, has lost its registry entry and still has a reservation. The current
                // queue ownership must also match the reservation's tenant and location, so
                // identity data is not attached under another office.
                if (EyeSuiteConnectorService.IsHandoffFileType(file.FileType)
                    && ConnectorHandoffRegistry.HasMarker(fileKey, WorkingNameMarker)
                    && !ConnectorHandoffRegistry.Has(fileKey)
                    && this.mHandoffReservations.TryGetValue(fileKey, out EyeSuiteHandoffReservation reservation)
                    && StorageMgr.Instance.TrySnapshotCurrentLocalQueueOwnership(out LocalQueueOwnershipStamp ownership)
                    && ownership.TenantId == reservation.TenantId
                    && ownership.LocationId == reservation.LocationId)
                {
                    MultiPageHandoff.Mark(reservation.ExtractedData);
                    ConnectorHandoffRegistry.Register(fileKey, reservation.ExtractedData, ownership);
                    if (EyeSuiteImageKeys.TryParse(reservation.ItemKey, out EyeSuiteImageKeyParts parts))
                        this.WatchPhotoHandoff(fileKey, reservation.ItemKey, parts.DatabaseId);
                    // Restores the origin from the reservation's original path, split into folder
                    // and file name.
                    CaptureMgr.TrackWorkingFileOrigin(file, file.Name, Path.GetDirectoryName(reservation.OriginalFileName), Path.GetFileName(reservation.OriginalFileName), null);
                    recovered++;
                }
            }

            // The journal is written once, after both passes, and only if a reservation was
            // dropped or newly flagged as copied.
            if (changed)
            {
                this.TouchSnapshot();
                await this.PersistHandoffJournalAsync().ConfigureAwait(false);
            }

            if (recovered > 0 && this.IsRunActive(generation) && StorageMgr.CheckIfAuthenticated())
            {
                await EyeSuiteConnectorService.RecordStageAsync(
                    "eyesuite-handoff-recovered",
                    "Recovered scoped identity handoffs for retained Working items. count=" + recovered.ToString(System.Globalization.CultureInfo.InvariantCulture)).ConfigureAwait(false);
                // Starts a Working folder pass so the newly registered files get picked up.
                CaptureMgr.StartWorkingFolderPass();
            }
        }

        /// <summary>
        /// Returns true when exam rows are available to serve and false after a failed read or when
        /// the run was superseded; caller cancellation is rethrown.
        /// </summary>
        async Task<Boolean> FetchDatabaseAsync(MySqlWireClient client, CancellationToken ct, EyeSuiteConnectionSettings settings, PollTelemetrySample telemetry, Int32 generation)
        {
            Int64 nowUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            // While a database retry is on hold, keep serving the rows already read.
            if (nowUtcTicks < this.mNextDatabaseAttemptUtcTicks)
                return this.mExamRows != null;

            Stopwatch watch = Stopwatch.StartNew();
            EyeSuiteDatabaseStamp stamp;
            try
            {
                // The blocking stamp read runs on the thread pool. A cancellation not caused by ct
                // falls through to the general failure path.
                stamp = await Task.Run(() => EyeSuiteDatabaseStamp.Read(client, ct), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw; // the UI asked us to stop — not the database's fault
            }
            catch (Exception ex)
            {
                await this.NoteDatabaseFailureAsync(ex, "stamp", settings).ConfigureAwait(false);
                return false;
            }

            // The first read, with no stored stamp, always counts as changed.
            Boolean changed = this.mStamp == null || !this.mStamp.Equals(stamp);
            Boolean stale = (nowUtcTicks - this.mDbReadUtcTicks) >= DatabaseMaxAge.Ticks;
            // Unchanged stamp, fresh data and rows in memory: the cached list is kept as is.
            if (!changed && !stale && this.mExamRows != null)
                return true;

            EyeSuiteExamListRead list;
            try
            {
                list = await Task.Run(() => EyeSuiteExamList.Read(new EyeSuiteDatabase(client), settings, ct), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                await this.NoteDatabaseFailureAsync(ex, "list", settings).ConfigureAwait(false);
                return false;
            }

            telemetry.DbReadMs = watch.ElapsedMilliseconds;
            // Checked after the slow read so a superseded run does not overwrite the state.
            if (!this.IsRunActive(generation))
                return false;

            // A different database: anything derived from the old one must not be served against the new one.
            if (this.mDatabaseId != null && !String.Equals(this.mDatabaseId, list.DatabaseId, StringComparison.Ordinal))
            {
                // The old id is kept for the log, because mDatabaseId is overwritten below.
                String oldDb = this.mDatabaseId;
                this.mRecordCache.Clear();
                this.mNotes.Clear();
                this.mFailuresInARow.Clear();
                this.mUnsupportedKeys.Clear();
                this.mIncompleteSinceUtcTicks.Clear();
                this.ResetImageList();
                this.DropSnapshot("Reading the EyeSuite database (it is not the one read before)…");
                // Ids are cut to at most 8 characters; a 5-character id gives Math.Min(8, 5) = 5,
                // so Substring stays in range.
                await EyeSuiteConnectorService.RecordStageAsync(
                    "eyesuite-database-changed",
                    "The EyeSuite database behind these settings is another one now; its history waits for Send from this office. fromServerIdentity=" + list.DatabaseIdFromServer.ToString() + " oldId=" + oldDb.Substring(0, Math.Min(8, oldDb.Length)) + " newId=" + list.DatabaseId.Substring(0, Math.Min(8, list.DatabaseId.Length))).ConfigureAwait(false);
            }

            // A stale re-read with an unchanged stamp and the same row count sets listChanged to
            // false, so the snapshot is not touched.
            Boolean listChanged = changed || this.mExamRows == null || list.Exams.Count != this.mExamRows.Count;
            this.mExamRows = list.Exams;
            this.mPatientRows = list.Patients;
            this.mDatabaseId = list.DatabaseId;
            this.mDatabaseIdFromServer = list.DatabaseIdFromServer;
            this.LinkDatabaseIfFirst(settings, list.DatabaseId);
            this.mRecords = EyeSuiteExamList.Records(this.mExamRows, this.mPatientRows, this.mRecordCache);
            this.mRecordsDirty = false;
            this.mStamp = stamp;
            // The read time is the tick value taken before the stamp read, so the age check in
            // later calls counts from the start of this fetch.
            this.mDbReadUtcTicks = nowUtcTicks;
            telemetry.Exams = list.Exams.Count;

            if (listChanged)
            {
                this.TouchSnapshot();
                // Throttled so frequent list changes do not flood the stage log.
                await this.RecordThrottledStageAsync(
                    "eyesuite-database-read",
                    stamp?.ToString() + " listed=" + list.Exams.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        + " ms=" + watch.ElapsedMilliseconds.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        + " databaseIdFromServer=" + list.DatabaseIdFromServer.ToString()).ConfigureAwait(false);
            }
            return true;
        }
    }
    #endregion
    #endregion
}
