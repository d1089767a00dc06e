/*
 * Reads a consistent byte snapshot of a database file, records database diagnostics, recovers
 * saved identity handoff reservations for retained Working-folder images, re-probes rows flagged
 * as missing, and releases reservations. Recovery and release both drop entries from
 * mHandoffReservations and call RestoreHandoffReservationsAsync only when the map actually
 * changed. Run-scoped methods take a generation and stop early once IsRunActive or StillRunning
 * reports it is no longer current. Missing-row probing handles at most five due entries per call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.FileProperties;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.OptosLocal;
using LORVIDEX.Core.Queueing;

namespace AlbeRo.Classes
{
    public sealed partial class OptosLocalConnectorService
    {
        /// <summary>
        /// Makes at most two attempts; an attempt is accepted only if size and modified time are
        /// equal before and after reading and the bytes read match the reported size, otherwise an
        /// IOException is thrown.
        /// </summary>
        private static async Task<byte[]> ReadStableSnapshotAsync(StorageFile file)
        {
            for (int attempt = 0; attempt < 2; attempt++)
            {
                BasicProperties before = await file.GetBasicPropertiesAsync();
                byte[] buffer;
                using (Stream stream = await file.OpenStreamForReadAsync())
                {
                    // The buffer is indexed by int, so a larger file is rejected instead of being
                    // truncated.
                    if (stream.Length > int.MaxValue)
                    {
                        throw new IOException("The database exceeds the supported snapshot size.");
                    }

                    buffer = new byte[(int)stream.Length];
                    int offset = 0;
                    while (offset < buffer.Length)
                    {
                        int read = await stream.ReadAsync(buffer, offset, buffer.Length - offset);
                        // A non-positive read means the stream ended before the expected length,
                        // for example when the file shrank mid-read.
                        if (read <= 0)
                        {
                            break;
                        }

                        offset += read;
                    }

                    if (offset != buffer.Length)
                    {
                        // Skips the after-check and starts the next attempt; after the second
                        // attempt this falls through to the throw.
                        continue;
                    }
                }

                BasicProperties after = await file.GetBasicPropertiesAsync();
                // Example: before size 4096, 4096 bytes read, after size 4096 with the same
                // timestamp returns the buffer; a write during the read changes size or time and
                // forces a retry.
                if (before.Size == after.Size && before.DateModified == after.DateModified && buffer.Length == (long)after.Size)
                {
                    return buffer;
                }
            }

            throw new IOException("The database changed during both read attempts.");
        }

        private static async Task RecordDatabaseDiagnosticsAsync(VantageDatabaseDiagnostics diagnostics)
        {
            if (diagnostics == null)
            {
                return;
            }

            await RecordStageAsync("optos-local-database-snapshot", BuildDatabaseDiagnosticSummary(diagnostics));
        }

        private async Task RecoverHandoffReservationsAsync(int generation, StorageFolder secondaryFolder)
        {
            if (App.aWorkingFolder == null || !IsRunActive(generation))
            {
                return;
            }

            int recovered = 0;
            // Names are normalized with WorkingFileKey.Of and compared case-insensitively so they
            // match reservation keys.
            List<StorageFile> workingFiles = (await App.aWorkingFolder.GetFilesAsync()).ToList();
            HashSet<string> workingNames = new HashSet<string>(
                workingFiles.Select(file => WorkingFileKey.Of(file.Name)),
                StringComparer.OrdinalIgnoreCase);

            bool changed = false;
            // Keys are copied with ToList first because removing from the dictionary while
            // enumerating it would throw.
            foreach (string staleName in mHandoffReservations.Keys.Where(name => !workingNames.Contains(name)).ToList())
            {
                mHandoffReservations.Remove(staleName);
                changed = true;
            }

            foreach (StorageFile file in workingFiles)
            {
                string key = WorkingFileKey.Of(file.Name);
                // Checked for every file so that a run ending or a lost sign-in stops recovery
                // partway.
                if (!IsRunActive(generation) || !StorageMgr.CheckIfAuthenticated())
                {
                    return;
                }

                // A reservation is reused only for a jpg Optos working file with no identity yet,
                // when its store fingerprint equals the hash of the current store path and the
                // current queue ownership has the same tenant and location.
                if (string.Equals(file.FileType, ".jpg", StringComparison.OrdinalIgnoreCase)
                    && IsOptosWorkingDisplayName(key)
                    && !HasPreResolvedIdentity(key)
                    && mHandoffReservations.TryGetValue(key, out DurableHandoffReservation reservation)
                    && string.Equals(reservation.StoreFingerprintSha256, HashDiagnosticText(mCurrentStorePath), StringComparison.Ordinal)
                    && StorageMgr.Instance.TrySnapshotCurrentLocalQueueOwnership(out LocalQueueOwnershipStamp ownership)
                    && ownership.TenantId == reservation.TenantId
                    && ownership.LocationId == reservation.LocationId)
                {
                    RegisterPreResolvedIdentity(key, reservation.ExtractedData, ownership);
                    CaptureMgr.TrackWorkingFileOrigin(file, file.Name, secondaryFolder.Path, reservation.OriginalFileName, null);
                    recovered++;
                }
            }

            // Persisted only when stale reservations were removed above.
            if (changed)
            {
                await RestoreHandoffReservationsAsync();
            }

            if (recovered <= 0)
            {
                return;
            }

            if (!IsRunActive(generation) || !StorageMgr.CheckIfAuthenticated())
            {
                return;
            }

            await RecordStageAsync(
                "optos-local-handoff-recovered",
                "Recovered scoped identity handoffs for retained Working items. count=" + recovered.ToString(CultureInfo.InvariantCulture));

            // A Working-folder pass is started only after at least one recovery and while the run
            // is still active.
            if (IsRunActive(generation) && StorageMgr.CheckIfAuthenticated())
            {
                CaptureMgr.StartWorkingFolderPass();
            }
        }

        private async Task ProbeMissingRowsAsync(int generation, Dictionary<string, SecondaryEntry> filesByName, StorageFolder secondaryFolder)
        {
            if (mMissingRows.Count == 0)
            {
                return;
            }

            // The same timestamp serves as the due cutoff and as the new probe time for rows still
            // missing.
            long nowUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            // Oldest probe times come first, capped at five; with eight due rows, the five oldest
            // are probed now and the rest on later calls.
            List<string> dueRows = mMissingRows
                .Where(pair => pair.Value.LastProbeUtcTicks <= nowUtcTicks)
                .OrderBy(pair => pair.Value.LastProbeUtcTicks)
                .Take(5)
                .Select(pair => pair.Key)
                .ToList();

            foreach (string name in dueRows)
            {
                if (!IsRunActive(generation))
                {
                    return;
                }

                // A name absent from the current listing no longer needs probing.
                if (!filesByName.TryGetValue(name, out SecondaryEntry entry))
                {
                    ClearMissingRow(name);
                    continue;
                }

                try
                {
                    // Failures are ignored; the outcome is judged from the entry's state
                    // afterwards.
                    await entry.EnsureStampAsync(secondaryFolder);
                }
                catch
                {
                }

                if (!StillRunning(generation))
                {
                    return;
                }

                CountProbeError(entry);
                // Only an entry that has a stamp and is not missing is cleared; any other result
                // re-marks it with the current time.
                if (entry.HasStamp && !entry.Missing)
                {
                    ClearMissingRow(name);
                }
                else
                {
                    MarkMissingRow(name, nowUtcTicks);
                }
            }
        }

        private async Task ReleaseHandoffReservationAsync(string workingDisplayName)
        {
            // Remove returns false for an unknown name, so nothing is persisted in that case.
            if (mHandoffReservations.Remove(workingDisplayName))
            {
                await RestoreHandoffReservationsAsync();
            }
        }
    }
}
