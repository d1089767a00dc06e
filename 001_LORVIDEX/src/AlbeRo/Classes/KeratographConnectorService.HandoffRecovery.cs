/*
 * Keeps held printouts, per-stage diagnostics and interrupted identity handoffs in step with what
 * is on disk. The printout sweep stats at most three held printouts per call, oldest recheck stamp
 * first, and releases any whose file size or last-write time has changed. Stage records are
 * rate-limited per stage name through a shared dictionary of last-record ticks. Handoff recovery
 * drops reservations whose working file is gone. It then re-registers handoffs for the remaining
 * marked files whose current queue owner matches the reserved tenant and location, and starts a
 * working-folder pass when any were recovered.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Data.Xml.Dom;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.Oculus;
using LORVIDEX.Core.Queueing;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using SQLitePCL;
using WinSqliteConnection = Microsoft.Data.Sqlite.SqliteConnection;
using WinSqliteDataReader = Microsoft.Data.Sqlite.SqliteDataReader;

namespace AlbeRo.Classes
{
    public sealed partial class KeratographConnectorService
    {
        private async Task SweepPrintoutLooksAsync(long now, CancellationToken ct)
        {
            // Only held printouts with a known size, a file and a due recheck time qualify; ToList
            // fixes the batch before the awaits below.
            foreach (PrintoutLook look in mPrintouts.Values
                .Where(look => look.State == KeratographPrintoutState.ExamHeld && look.HeldSize >= 0 && look.File != null && now >= look.HeldCheckedUtcTicks)
                .OrderBy(look => look.HeldCheckedUtcTicks)
                .Take(3)
                .ToList())
            {
                // Stamping first sends a look whose stat fails behind older stamps in the next
                // sweep's ordering.
                look.HeldCheckedUtcTicks = now;
                BasicProperties props;
                try
                {
                    props = await GuardAsync(look.File.GetBasicPropertiesAsync(), FolderLookupTimeout, ct, "printout stat").ConfigureAwait(false);
                }
                catch (KeratographFolderTimeoutException)
                {
                    // On a timeout this look is pushed out by the give-up interval, and the rest
                    // of the batch is left for a later sweep.
                    look.HeldCheckedUtcTicks = now + PrintoutGaveUpRecheck.Ticks;
                    break;
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    // Other stat failures skip only this look; cancellation still propagates.
                    continue;
                }

                // A change in either size or modification time counts as a new print; if both
                // match, the printout stays held.
                if (CheckedSize(props.Size) != look.HeldSize
                    || props.DateModified.UtcDateTime.Ticks != look.HeldLastWriteUtcTicks)
                {
                    ReleasePrintedAgain(look, now);
                }
            }
        }

        private static async Task AppendPipelineDiagnosticAsync(string stage, string detail)
        {
            await CaptureMgr.AppendCapturePipelineDiagnosticAsync(stage, detail).ConfigureAwait(false);
        }

        private async Task RecordStageThrottledAsync(string stage, string detail)
        {
            long nowTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            // The check and update run under one lock, so only one caller per stage wins a window.
            // With a window W, calls at t and t+W both record, and a call at t+W/2 is dropped. The
            // awaited record happens outside the lock.
            lock (mLastStageUtcTicks)
            {
                if (mLastStageUtcTicks.TryGetValue(stage, out long lastTicks)
                    && nowTicks - lastTicks < StageThrottle.Ticks)
                {
                    return;
                }
                mLastStageUtcTicks[stage] = nowTicks;
            }
            await RecordStageAsync(stage, detail).ConfigureAwait(false);
        }

        private async Task RecoverHandoffReservationsAsync(int generation)
        {
            if (App.aWorkingFolder == null || !IsRunActive(generation) || mHandoffReservations.Count == 0)
            {
                return;
            }

            // Reservation keys and file names are compared through the same key function, ignoring
            // case.
            List<StorageFile> files = (await App.aWorkingFolder.GetFilesAsync()).ToList();
            var workingNames = new HashSet<string>(
                files.Select(file => WorkingFileKey.Of(file.Name)),
                StringComparer.OrdinalIgnoreCase);

            bool reservationsChanged = false;
            // The keys are copied first because entries are removed during the loop.
            foreach (string staleKey in mHandoffReservations.Keys.Where(name => !workingNames.Contains(name)).ToList())
            {
                mHandoffReservations.Remove(staleKey);
                reservationsChanged = true;
            }

            int recovered = 0;
            foreach (StorageFile file in files)
            {
                string key = WorkingFileKey.Of(file.Name);
                // Checked per file, so the pass stops as soon as the run ends or authentication is
                // lost.
                if (!IsRunActive(generation) || !StorageMgr.CheckIfAuthenticated())
                {
                    return;
                }

                if (string.Equals(file.FileType, PictureStageSuffix, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(file.FileType, PrintoutStageSuffix, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(file.FileType, ".jpg", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(file.FileType, ".bmp", StringComparison.OrdinalIgnoreCase))
                {
                    // Recovery needs a working-name marker, no existing registration, a stored
                    // reservation, and a current owner with the reservation's tenant and location.
                    if (ConnectorHandoffRegistry.HasMarker(key, WorkingNameMarker)
                        && !ConnectorHandoffRegistry.Has(key)
                        && mHandoffReservations.TryGetValue(key, out DurableHandoffReservation reservation)
                        && StorageMgr.Instance.TrySnapshotCurrentLocalQueueOwnership(out LocalQueueOwnershipStamp owner)
                        && owner.TenantId == reservation.TenantId
                        && owner.LocationId == reservation.LocationId)
                    {
                        ConnectorHandoffRegistry.Register(key, reservation.ExtractedData, owner);
                        // The origin is rebuilt from the reserved original path, split into
                        // directory and file name.
                        CaptureMgr.TrackWorkingFileOrigin(
                            file,
                            file.Name,
                            Path.GetDirectoryName(reservation.OriginalFileName),
                            Path.GetFileName(reservation.OriginalFileName),
                            null);
                        recovered++;
                    }
                }
            }

            // Only removals change the reservation set, so recoveries alone do not trigger a save.
            if (reservationsChanged)
            {
                await PersistHandoffReservationsAsync().ConfigureAwait(false);
            }

            // Run state and authentication are checked again after the awaits before the new
            // handoffs are announced and processed.
            if (recovered > 0 && IsRunActive(generation) && StorageMgr.CheckIfAuthenticated())
            {
                await RecordStageAsync(
                    "keratograph-handoff-recovered",
                    "Recovered scoped identity handoffs for retained Working items. count=" + recovered.ToString(CultureInfo.InvariantCulture)).ConfigureAwait(false);
                CaptureMgr.StartWorkingFolderPass();
            }
        }
    }
}
