/*
 * Reads CellChek's database file and recovers handoff identity for files kept in the Working
 * folder, sharing the partial class's reservation map, exam list, indexes and change-tracking
 * fields. The handoff routine drops reservations whose files are gone from the Working folder. It
 * registers a handoff for each marked image or report whose reservation still matches the current
 * queue owner's tenant and location. It then rewrites the journal or starts a Working-folder pass
 * as needed. The database routine stats the file, skips it when unchanged and recent, and reads
 * the bytes. A second stat catches a concurrent write, and the parse runs on the thread pool. Both
 * routines recheck IsRunActive(generation) after awaits, so a superseded run stops before touching
 * shared state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;
using LORVIDEX.Core.Garvilia;
using LORVIDEX.Core.Garvilia.Report;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.Queueing;

namespace AlbeRo.Classes
{
    public sealed partial class CellChekConnectorService
    {
        /// <summary>
        /// Returns at once when there is no Working folder, the run for this generation is no
        /// longer active, or no reservations are pending.
        /// </summary>
        private async Task TryCompleteHandoffsFromDurableImagesAsync(int generation)
        {
            if (App.aWorkingFolder == null || !IsRunActive(generation)
                || mHandoffReservations.Count == 0) return;
            var workingItems =
                (await App.aWorkingFolder.GetFilesAsync()).ToList();
            // Names are normalised with WorkingFileKey.Of and compared case-insensitively, so
            // reservation keys match file names regardless of letter case.
            var workingNames = new HashSet<string>(
                workingItems.Select(
                    (Windows.Storage.StorageFile file) =>
                        WorkingFileKey.Of(file.Name)),
                StringComparer.OrdinalIgnoreCase);
            bool expired = false;
            // Keys are copied to a list before removal, because removing entries while enumerating
            // the dictionary's Keys would throw.
            foreach (var stale in mHandoffReservations.Keys
                .Where(key => !workingNames.Contains(key))
                .ToList())
            {
                mHandoffReservations.Remove(stale);
                expired = true;
            }
            int recovered = 0;
            foreach (var file in workingItems)
            {
                string displayName = WorkingFileKey.Of(file.Name);
                // Checked for every file: if the run ends or authentication is lost mid-loop, the
                // method returns before the journal write and stage record below.
                if (!IsRunActive(generation)
                    || !StorageMgr.CheckIfAuthenticated()) return;
                // Only picture-stage files, and report-stage files whose name starts with the
                // report prefix, are candidates.
                bool image = string.Equals(file.FileType,
                    PictureStageSuffix,
                    StringComparison.OrdinalIgnoreCase);
                bool report = string.Equals(file.FileType,
                    ReportStageSuffix,
                    StringComparison.OrdinalIgnoreCase)
                    && displayName.StartsWith(ReportWorkingNamePrefix,
                        StringComparison.OrdinalIgnoreCase);
                if (!image && !report) continue;
                // A file is registered only if its name carries the marker, it is not already
                // registered, a reservation exists for it, an ownership snapshot can be taken, and
                // that owner's tenant and location equal the reservation's; any failed test skips
                // the file.
                if (!ConnectorHandoffRegistry.HasMarker(displayName,
                        WorkingNameMarker)
                    || ConnectorHandoffRegistry.Has(displayName)
                    || !mHandoffReservations.TryGetValue(displayName,
                        out DurableHandoffReservation reservation)
                    || !StorageMgr.Instance
                        .TrySnapshotCurrentLocalQueueOwnership(
                            out LocalQueueOwnershipStamp owner)
                    || owner.TenantId != reservation.TenantId
                    || owner.LocationId != reservation.LocationId) continue;
                ConnectorHandoffRegistry.Register(
                    displayName,
                    reservation.ExtractedData,
                    owner);
                // Splits the reservation's original path into folder and name. For example,
                // "in\a.jpg" gives "in" and "a.jpg".
                CaptureMgr.TrackWorkingFileOrigin(file, file.Name,
                    System.IO.Path.GetDirectoryName(
                        reservation.OriginalFileName),
                    System.IO.Path.GetFileName(reservation.OriginalFileName));
                recovered++;
            }
            // The journal is rewritten only when reservations were removed; recoveries alone do
            // not rewrite it.
            if (expired)
            {
                TouchSnapshot();
                await WriteHandoffJournalAsync()
                    .ConfigureAwait(false);
            }
            // Run state and authentication are rechecked because the loop may have taken time.
            if (recovered > 0 && IsRunActive(generation)
                && StorageMgr.CheckIfAuthenticated())
            {
                await RecordStageAsync("cellchek-handoff-recovered",
                        "Recovered scoped identity handoffs for "
                        + "retained Working items. count="
                        + recovered.ToString(
                            System.Globalization.CultureInfo
                                .InvariantCulture))
                    .ConfigureAwait(false);
                CaptureMgr.StartWorkingFolderPass();
            }
        }

        /// <summary>
        /// Performs one poll of the database: returns early on backoff, no change or failure, and
        /// publishes new exams and indexes only when the read and parse succeed and the run and
        /// layout are unchanged.
        /// </summary>
        private async Task ReadCellChekAsync(CellChekLayout layout,
            CancellationToken ct, PollTelemetrySample telemetry,
            int generation)
        {
            // After a failed attempt the database is left alone until the
            // retry time has passed.
            long nowUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            // Any failure below sets mNextDatabaseAttemptUtcTicks, so polls before that time do
            // nothing.
            if (nowUtcTicks < mNextDatabaseAttemptUtcTicks) return;

            BasicProperties properties;
            try
            {
                // GuardAsync bounds the stat by FolderLookupTimeout and reports expiry as
                // CellChekFolderTimeoutException.
                properties = await GuardAsync(layout.Database
                        .GetBasicPropertiesAsync(),
                    FolderLookupTimeout,
                    ct, "database stat").ConfigureAwait(false);
            }
            catch (CellChekFolderTimeoutException timeout)
            {
                // The stat did not answer; holding off before the next
                // attempt keeps further stats from queueing behind it.
                mNextDatabaseAttemptUtcTicks = nowUtcTicks
                    + DatabaseRetryAfterFailure.Ticks;
                await SetFailureAsync(
                    "folder not answering",
                    "cellchek-folder-not-answering",
                    "what=" + timeout.What).ConfigureAwait(false);
                return;
            }
            long size = CheckedSize(properties.Size);
            long lastWriteUtcTicks =
                properties.DateModified.UtcDateTime.Ticks;
            // Size and last-write time together form the change key compared with the previous
            // successful read.
            bool changed = size != mDbSizeBytes
                || lastWriteUtcTicks != mDbLastWriteUtcTicks;
            // An unchanged file is still re-read once DatabaseMaxAge has passed since the last
            // successful read.
            if (!changed && nowUtcTicks
                    - mDbReadUtcTicks < DatabaseMaxAge.Ticks) return;
            // An empty file or one above MaxDatabaseBytes is rejected before any bytes are read.
            if (size <= 0 || size > MaxDatabaseBytes)
            {
                mNextDatabaseAttemptUtcTicks =
                    nowUtcTicks
                        + DatabaseRetryAfterFailure.Ticks;
                await SetFailureAsync(
                    "database unreadable",
                    "cellchek-database-unreadable",
                    "phase=size bytes=" + size.ToString(
                        CultureInfo.InvariantCulture)).ConfigureAwait(false);
                return;
            }

            // The timer spans both read and parse; parse time is later derived by subtraction.
            var readTimer = Stopwatch.StartNew();
            byte[] bytes;
            try
            {
                var buffer = await GuardAsync(
                        FileIO.ReadBufferAsync(layout.Database),
                    DatabaseReadTimeout,
                    ct, "database read").ConfigureAwait(false);
                CryptographicBuffer.CopyToByteArray(buffer, out bytes);
                // A read that raced the writer is discarded here.
                var verify = await GuardAsync(
                        layout.Database.GetBasicPropertiesAsync(),
                    FolderLookupTimeout, ct,
                    "database stat").ConfigureAwait(false);
                // The read is kept only if the byte count equals the pre-read size and a second
                // stat shows the same size and write time. No backoff is set here, so the next
                // poll tries again.
                if (bytes == null || bytes.Length != size
                    || CheckedSize(verify.Size) != size
                    || verify.DateModified.UtcDateTime.Ticks
                        != lastWriteUtcTicks)
                {
                    await RecordStageThrottledAsync(
                        "cellchek-database-busy",
                        "CellChek's database changed while it was being read; "
                        + "the previous exam list is kept.").ConfigureAwait(false);
                    return;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so it reaches the caller instead of being recorded as a
                // database failure.
                throw;
            }
            catch (CellChekFolderTimeoutException timeout)
            {
                mNextDatabaseAttemptUtcTicks =
                    nowUtcTicks
                        + DatabaseRetryAfterFailure.Ticks;
                await SetFailureAsync(
                    "folder not answering",
                    "cellchek-folder-not-answering",
                    "what=" + timeout.What).ConfigureAwait(false);
                return;
            }
            catch (Exception ex)
            {
                // Any other exception is recorded with its type name and HRESULT as eight hex
                // digits.
                mNextDatabaseAttemptUtcTicks =
                    nowUtcTicks
                        + DatabaseRetryAfterFailure.Ticks;
                await SetFailureAsync(
                    "database unreadable",
                    "cellchek-database-unreadable",
                    "phase=read exceptionType=" + ex.GetType().Name
                    + " hresult=0x"
                    + ex.HResult.ToString("X8",
                        CultureInfo.InvariantCulture)).ConfigureAwait(false);
                return;
            }

            telemetry.DbReadMs = readTimer.ElapsedMilliseconds;
            ct.ThrowIfCancellationRequested();
            IReadOnlyList<CellChekExam> exams;
            IReadOnlyDictionary<int, CellChekReportRowFacts> rowFacts;
            try
            {
                // The lambda does not receive the token, so ct can only stop the parse before it
                // starts.
                CellChekDatabaseRead read = await Task.Run(
                    () => new DatabaseParse { bytes = bytes }.Parse(), ct).ConfigureAwait(false);
                exams = read.Exams;
                rowFacts = read.RowFacts;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                mNextDatabaseAttemptUtcTicks =
                    nowUtcTicks
                        + DatabaseRetryAfterFailure.Ticks;
                // A CellChekFormatException is reported as an unrecognised database, and every
                // other parse error as unreadable.
                bool unsupported = ex is CellChekFormatException;
                await SetFailureAsync(
                    unsupported
                        ? "database not recognized" : "database unreadable",
                    unsupported ? "cellchek-database-not-recognized"
                        : "cellchek-database-unreadable",
                    "phase=parse exceptionType=" + ex.GetType().Name
                    + " message=" + SafeText(ex.Message, 160))
                    .ConfigureAwait(false);
                return;
            }

            // If the run was superseded or the configured database path changed during the awaits,
            // the parsed result is dropped and shared state is left as it was.
            if (!IsRunActive(generation)
                || !string.Equals(layout.Database.Path, mLayoutDatabasePath,
                    StringComparison.OrdinalIgnoreCase)) return;
            // A first read, or a change in the number of exams, also moves
            // the snapshot even when the file itself looks unchanged.
            bool countChanged = mExamsDatabasePath == null
                || exams.Count != mExams.Count;
            mExams = exams;
            // A null row-facts result is replaced by EmptyRowFacts, so readers never see null.
            mRowFacts = rowFacts ?? EmptyRowFacts;
            mExamIndex = CellChekExamEye.IndexOf(exams);
            mReportIndex = ReportIndexOf(exams);
            mExamsDatabasePath = layout.Database.Path;
            // Only a change in the file or in the exam count moves the snapshot. A max-age re-read
            // with identical results does not.
            if (changed || countChanged) TouchSnapshot();
            // The change key is stored only after a successful publish, so a failed read is
            // retried as changed on the next poll.
            mDbSizeBytes = size;
            mDbLastWriteUtcTicks = lastWriteUtcTicks;
            mDbReadUtcTicks = nowUtcTicks;
            // The fingerprint hashes only the path and size, for example "path|4096", so a rewrite
            // that keeps the same size yields the same fingerprint.
            mDatabaseFingerprint = CellChekConnectorService.Sha256Hex(
                System.Text.Encoding.UTF8.GetBytes(layout.Database.Path + "|"
                    + size.ToString(CultureInfo.InvariantCulture)));
            telemetry.Exams = exams.Count;
            // For example, 120 ms elapsed in total with DbReadMs at 40 gives DbParseMs of 80.
            telemetry.DbParseMs = readTimer.ElapsedMilliseconds
                - telemetry.DbReadMs;
            // The read stage is logged only for real file changes, not for max-age re-reads.
            if (changed)
                await RecordStageThrottledAsync(
                    "cellchek-database-read",
                    "exams=" + exams.Count.ToString(
                        CultureInfo.InvariantCulture)
                    + " bytes=" + size.ToString(
                        CultureInfo.InvariantCulture)
                    + " ms=" + readTimer.ElapsedMilliseconds.ToString(
                        CultureInfo.InvariantCulture)).ConfigureAwait(false);
        }
    }
}
