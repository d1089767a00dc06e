using System;
using System.Collections.Generic;
using LORVIDEX.Core.ImageNet5;
using LORVIDEX.Core.Queueing;
using LORVIDEX.Core.Ingest;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage;
using LORVIDEX.Core.Connectors;
using LORVIDEX.Core.OptosLocal;
using Windows.System.Threading;

namespace AlbeRo.Classes
{
    public sealed partial class ImageNet5ConnectorService
    {
        // The recent-activity list (newest first, at most 50), kept in the local folder.
        private const string ActivityFileName = "imagenet5-activity.tsv";
        private const string ActivityTempFileName = "imagenet5-activity.tmp";
        private const string ActivityHeader = "IMAGENET5_ACTIVITY\t1";
        private bool mActivityLoaded;

        // Totals of the operator's manual imports since the app started.
        private long mManualImportedCount;
        private long mManualSkippedCount;
        private long mManualFailedCount;

        /// <summary>The poll timer's callback: one tick runs the connector's poll.</summary>
        private void OnTimerElapsed(ThreadPoolTimer timer)
        {
            OnPollTimer(timer);
        }

        /// <summary>The settings page's and the coordinator's stop: records who stopped it, then stops and
        /// waits for a pass in flight.</summary>
        public Task StopAsync(string source)
        {
            _ = RecordStageAsync("imagenet5-watch-stop", "source=" + (source ?? "(none)"));
            return StopAsync();
        }

        /// <summary>Whether <see cref="Instance"/> exists and its timer is armed; never creates it.</summary>
        public static bool IsRunningIfCreated
        {
            get { return sInstance.IsValueCreated && sInstance.Value.IsRunning; }
        }

        /// <summary>Loads the photo lane's seen ledger once; see LoadSeenLedgerAsync.</summary>
        private async Task EnsurePhotoLedgerLoadedAsync()
        {
            if (mPhotoLedgerLoaded)
                return;
            mPhotoLedger = await LoadSeenLedgerAsync(PhotoLedgerFileName);
            mPhotoLedgerLoaded = true;
        }

        /// <summary>Loads the OCT lane's seen ledger once; see LoadSeenLedgerAsync.</summary>
        private async Task EnsureOctLedgerLoadedAsync()
        {
            if (mOctLedgerLoaded)
                return;
            mOctLedger = await LoadSeenLedgerAsync(OctLedgerFileName);
            mOctLedgerLoaded = true;
        }

        /// <summary>Loads the owed list once: empty when there is none; one that no longer reads
        /// stops the pass rather than forgetting what is owed.</summary>
        private async Task EnsureOwedLoadedAsync()
        {
            if (mOwedLoaded)
                return;
            string text = await ReadLocalTextAsync(OwedFileName);
            ConnectorOwedList owed;
            if (text == null)
                owed = new ConnectorOwedList();
            else if (!ConnectorOwedList.TryParse(text, out owed))
                throw new System.IO.InvalidDataException("The IMAGEnet owed list could not be read.");
            mOwed = owed;
            mOwedLoaded = true;
        }

        /// <summary>A file of the app's local folder as text, or null when there is none.</summary>
        private static async Task<string> ReadLocalTextAsync(string fileName)
        {
            var item = await ApplicationData.Current.LocalFolder.TryGetItemAsync(fileName);
            var file = item as StorageFile;
            return file == null ? null : await FileIO.ReadTextAsync(file);
        }

        /// <summary>Drops a finished or abandoned handoff from the journal and saves the journal.</summary>
        private async Task RemoveHandoffReservationAsync(string workingDisplayName)
        {
            if (workingDisplayName != null && mHandoffReservations.Remove(workingDisplayName))
                await PersistHandoffReservationsAsync();
        }
        /// <summary>A new server/database target: forget what was read of the old one, so the next pass reads
        /// the new database's diagnostics and attempts it at once.</summary>
        private void ResetDatabaseState()
        {
            lock (mStateLock)
            {
                mDiagnostics = null;
                mFingerprint = null;
                mHealthMaxCursor = null;
            }
            mLastDiagnosticsRefreshUtcTicks = 0L;
            mNextDatabaseAttemptUtcTicks = 0L;
            Volatile.Write(ref mOctArchiveColumns, 0);
            Volatile.Write(ref mOctArchiveRoot, null);
            mDbRefreshPolicy = new OptosLocalDbRefreshPolicy();
        }

        /// <summary>Reads the database's health, schema and storage roots when they are due (first pass, then every
        /// DiagnosticsRefreshInterval); false, with the failure set, when this database cannot be read as IMAGEnet 5.</summary>
        private async Task<bool> EnsureDiagnosticsAsync(ImageNet5SqlReader reader, long nowTicks)
        {
            ImageNet5DatabaseDiagnostics current;
            lock (mStateLock) { current = mDiagnostics; }
            if (current != null && nowTicks - mLastDiagnosticsRefreshUtcTicks < DiagnosticsRefreshInterval.Ticks)
                return current.CanIngest;

            HealthRow health = await reader.ReadHealthAsync();
            if (health == null)
            {
                await SetFailureAsync("schema not recognized", "imagenet5-schema", "phase=health reason=no-health-row", false);
                return false;
            }
            List<SchemaColumnRow> columns = await reader.ReadSchemaColumnsAsync();
            List<StoragePathRow> roots = await reader.ReadStorageRootsAsync();
            OctPresenceRow octPresence = await reader.ReadOctPresenceAsync();
            ImageNet5DatabaseDiagnostics diagnostics = ImageNet5DatabaseDiagnostics.From(health, columns, roots, octPresence);
            if (diagnostics.OctArchiveColumnsPresent)
                diagnostics = ImageNet5DatabaseDiagnostics.From(health, columns, roots, octPresence, await reader.ReadOctArchivedCountAsync());

            lock (mStateLock)
            {
                mDiagnostics = diagnostics;
                mFingerprint = diagnostics.Fingerprint;
                mHealthMaxCursor = health.MaxCursor;
            }
            mLastDiagnosticsRefreshUtcTicks = nowTicks;
            Volatile.Write(ref mOctArchiveColumns, diagnostics.OctArchiveColumnsPresent ? 1 : 0);
            if (!diagnostics.CanIngest)
            {
                await SetFailureAsync("schema not recognized", "imagenet5-schema",
                    "errors=" + string.Join(" | ", diagnostics.Errors) + " missing=" + string.Join(",", diagnostics.MissingColumns), false);
                return false;
            }
            return true;
        }

        /// <summary>After a restart: a Working item this connector handed over before the stop gets its
        /// identity handoff registered again (same database, same tenant and location); a journal entry whose
        /// item is no longer in Working is dropped.</summary>
        private async Task RecoverPendingWorkingHandoffsAsync(int generation)
        {
            if (App.aWorkingFolder == null || !IsRunActive(generation) || mHandoffReservations.Count == 0)
                return;

            var workingFiles = await App.aWorkingFolder.GetFilesAsync();
            var workingNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (StorageFile file in workingFiles)
                workingNames.Add(WorkingFileKey.Of(file.Name));

            bool changed = false;
            foreach (string stale in new List<string>(mHandoffReservations.Keys))
            {
                if (!workingNames.Contains(stale))
                {
                    mHandoffReservations.Remove(stale);
                    changed = true;
                }
            }

            int recovered = 0;
            foreach (KeyValuePair<string, DurableHandoffReservation> entry in mHandoffReservations)
            {
                if (!IsRunActive(generation) || !StorageMgr.CheckIfAuthenticated())
                    break;
                DurableHandoffReservation reservation = entry.Value;
                if (ConnectorHandoffRegistry.Has(entry.Key)
                    || !string.Equals(reservation.StoreFingerprintSha256, mFingerprint, StringComparison.Ordinal)
                    || !StorageMgr.Instance.TrySnapshotCurrentLocalQueueOwnership(out LocalQueueOwnershipStamp ownership)
                    || ownership.TenantId != reservation.TenantId || ownership.LocationId != reservation.LocationId)
                    continue;
                ConnectorHandoffRegistry.Register(entry.Key, reservation.ExtractedData, ownership);
                recovered++;
            }

            if (changed)
                await PersistHandoffReservationsAsync();
            if (recovered > 0 && IsRunActive(generation))
            {
                await RecordStageAsync("imagenet5-handoff-recovered",
                    "Recovered identity handoffs for retained Working items. count=" + recovered.ToString(System.Globalization.CultureInfo.InvariantCulture));
                CaptureMgr.StartWorkingFolderPass();
            }
        }
    }
}
