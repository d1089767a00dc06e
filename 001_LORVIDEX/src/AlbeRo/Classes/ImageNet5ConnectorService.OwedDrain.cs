/*
 * Resolves a storage root for a declared location, and drains the owed-work ledger mOwed for the
 * OCT and photo lanes. Each drain takes the lane's due entries and asks GoneOwedAsync which uids
 * to read. It reads those rows in one page and walks the entries in order. Entries whose rows are
 * missing, hidden or owned by the other lane are forgotten; the rest run through the normal page
 * processor and are rescheduled. A drain stops early when the run generation goes inactive or a
 * page fails, and returns the summed PageOutcome.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LORVIDEX.Core.Connectors;
using LORVIDEX.Core.ImageNet5;
using LORVIDEX.Core.OptosLocal;
using Windows.Storage;

namespace AlbeRo.Classes
{
    public sealed partial class ImageNet5ConnectorService
    {
        /// <summary>
        /// A stored grant wins, then direct folder access; failing both, the handle carries no
        /// folder and the NeedsGrant state.
        /// </summary>
        static async Task<RootHandle> ResolveRootHandleAsync(string declaredLocation, long nowUtcTicks)
        {
            ConfigService.ImageNet5RootGrant grant = null;
            try
            {
                grant = await ConfigService.FindImageNet5RootGrantAsync(declaredLocation);
            }
            catch
            {
                // Any exception from the grant lookup is treated the same as having no grant, so
                // resolution falls through to direct access.
                grant = null;
            }
            // A grant only counts when its folder has a non-blank path.
            if (grant != null && grant.Folder != null && !string.IsNullOrWhiteSpace(grant.Folder.Path))
            {
                return new RootHandle(declaredLocation, grant.GrantedLocation, grant.Folder, ImageNet5RootState.Granted, nowUtcTicks);
            }

            StorageFolder direct = await ConfigService.TryGetDirectFolderAsync(declaredLocation);
            if (direct != null && !string.IsNullOrWhiteSpace(direct.Path))
            {
                return new RootHandle(declaredLocation, declaredLocation, direct, ImageNet5RootState.Direct, nowUtcTicks);
            }
            return new RootHandle(declaredLocation, declaredLocation, null, ImageNet5RootState.NeedsGrant, nowUtcTicks);
        }

        async Task<PageOutcome> DrainOwedOctAsync(ImageNet5SqlReader reader,
                                                  PollTelemetrySample telemetry,
                                                  int generation,
                                                  OptosLocalBackfillWindow window,
                                                  long nowLocalTicks)
        {
            var outcome = new PageOutcome();
            // Only entries due at the current UTC ticks come back; the OCT lane passes 1 here
            // where the photo lane passes 4.
            IReadOnlyList<ConnectorOwedEntry> due = mOwed.Due(OwedOctLane, DateTimeOffset.UtcNow.UtcDateTime.Ticks, 1);
            if (due.Count == 0)
            {
                return outcome;
            }

            // Keys are compared ignoring case so LedgerKey output matches entry keys regardless of
            // casing.
            var rows = new Dictionary<string, OctDatasetRow>(StringComparer.OrdinalIgnoreCase);
            List<Guid> uids = await GoneOwedAsync(due);
            if (uids.Count != 0)
            {
                foreach (var row in await ReadPollPageAsync<OctDatasetRow>(() => ReadOwedOctRowsAsync(reader, uids), telemetry))
                {
                    rows[LedgerKey(row.OctDatasetUid)] = row;
                }
            }

            foreach (var entry in due)
            {
                if (!IsRunActive(generation))
                {
                    break;
                }
                // Re-checked per entry because awaited work earlier in this loop may already have
                // removed it from mOwed.
                if (!mOwed.Contains(entry.Key))
                {
                    continue;
                }
                // When uids came back empty, rows is empty too, so every due entry is forgotten
                // here as row-deleted.
                if (!rows.TryGetValue(entry.Key, out var row))
                {
                    await ForgetOwedBesideProofAsync(entry, "row-deleted");
                    continue;
                }

                // Sends the single row through the regular OCT page path as a one-row page.
                var page = await ProcessOctPageAsync(reader, new List<OctDatasetRow> { row }, false, window, nowLocalTicks, 1, generation, true, false);
                outcome.Copies += page.Copies;
                // One pending stop on any page marks the whole outcome as stopped pending.
                outcome.StoppedPending |= page.StoppedPending;
                // Every processed entry is rescheduled, and StoppedPending is passed along with
                // its key.
                await RescheduleOwedAsync(entry.Key, page.StoppedPending);
                if (page.Failed)
                {
                    outcome.Failed = true;
                    // Entries after a failed page are left in mOwed untouched for a later drain.
                    break;
                }
            }
            return outcome;
        }

        async Task<PageOutcome> DrainOwedPhotosAsync(ImageNet5SqlReader reader,
                                                     PollTelemetrySample telemetry,
                                                     int generation,
                                                     OptosLocalBackfillWindow window,
                                                     long nowLocalTicks)
        {
            var outcome = new PageOutcome();
            IReadOnlyList<ConnectorOwedEntry> due = mOwed.Due(OwedPhotoLane, DateTimeOffset.UtcNow.UtcDateTime.Ticks, 4);
            if (due.Count == 0)
            {
                return outcome;
            }

            var rows = new Dictionary<string, MediaRow>(StringComparer.OrdinalIgnoreCase);
            List<Guid> uids = await GoneOwedAsync(due);
            if (uids.Count != 0)
            {
                foreach (var row in await ReadPollPageAsync<MediaRow>(() => reader.ReadPhotoRowsAsync(uids), telemetry))
                {
                    rows[LedgerKey(row.MediaUid)] = row;
                }
            }

            foreach (var entry in due)
            {
                if (!IsRunActive(generation))
                {
                    break;
                }
                if (!mOwed.Contains(entry.Key))
                {
                    continue;
                }
                if (!rows.TryGetValue(entry.Key, out var row))
                {
                    await ForgetOwedBesideProofAsync(entry, "row-deleted");
                    continue;
                }
                // Rows that are not live photos are dropped from the ledger rather than copied.
                if (!row.IsPhoto || !row.IsLive)
                {
                    await ForgetOwedBesideProofAsync(entry, "row-hidden");
                    continue;
                }
                // With OCT enabled, photos from an OCT session are left to the OCT lane and
                // forgotten here.
                if (App.aImageNet5OctEnabled && row.IsOctSessionPhoto)
                {
                    await ForgetOwedBesideProofAsync(entry, "oct-lane-owns");
                    continue;
                }

                var page = await ProcessPhotoPageAsync(reader, new List<MediaRow> { row }, false, window, nowLocalTicks, 1, generation, true);
                outcome.Copies += page.Copies;
                // Here StoppedPending only reaches the reschedule call; it is not added into the
                // photo outcome.
                await RescheduleOwedAsync(entry.Key, page.StoppedPending);
                if (page.Failed)
                {
                    outcome.Failed = true;
                    break;
                }
            }
            return outcome;
        }
    }
}
