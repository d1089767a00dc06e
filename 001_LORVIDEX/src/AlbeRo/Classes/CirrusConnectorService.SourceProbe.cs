/*
 * Checks a chosen scan data folder by listing its two most recent bucket folders and finding the
 * newest file in them. It times that listing and turns a stale, empty or failed listing into user
 * warnings rather than errors. It also reads a patient identity from a scan header for a numbers
 * entry, and throttles support-log stage lines per stage. Finally it runs one step of the numbers
 * lane: under mNumbersLock it repairs the ledger if needed, gives up expired entries and picks one
 * due entry, then reports and sends outside the lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Zenlelio;

namespace AlbeRo.Classes
{
    public sealed partial class CirrusConnectorService
    {
        /// <summary>
        /// Lists the two most recent scan folders of the selected CIRRUS data
        /// folder, records how long that took, and warns when the newest scan
        /// file is old or when none was found.
        /// </summary>
        private static async Task ProbeSourceReadyAsync(
            CirrusProbeResult result, List<string> warnings, Windows.Storage.StorageFolder dataFiles)
        {
            // The method is static, so it roots its own adapter at the folder passed in instead of
            // using the service's file system.
            var probeFs = new CirrusFileSystemAdapter();
            probeFs.SetRoot(dataFiles);
            // Started before any listing, so ListingMs covers the bucket list, the per-bucket
            // listings and the clock probe, and also the time spent before a failure.
            var stopwatch = Stopwatch.StartNew();
            try
            {
                // Only the two newest bucket folders: the newest by write time and
                // the last by name, compared CULTURE-INDEPENDENTLY.
                var stamps = await CirrusGuard.RunAsync(
                    ct => CirrusPachyScanner.EnumerateVisibleFolderStampsAsync(probeFs, ct),
                    LookupTimeout, "probe bucket list", CancellationToken.None)
                    .ConfigureAwait(false);
                // A null listing counts as empty: nothing is picked and the no-scan-file warning
                // is added.
                var ordinals = stamps ?? Array.Empty<CirrusFolderStamp>();
                var newest = ordinals.Where(b => b != null)
                    .OrderByDescending(b => b.LastWriteUtcTicks)
                    .FirstOrDefault();
                var lexical = ordinals.Where(b => b != null)
                    .OrderByDescending(b => b.Name, StringComparer.OrdinalIgnoreCase)
                    .FirstOrDefault();
                // If folder A was written most recently but folder B sorts last by name, both are
                // listed; if one folder wins both orders, the case-insensitive check keeps it to
                // one entry.
                var picked = new List<string>();
                if (newest != null) picked.Add(newest.Name);
                if (lexical != null && !picked.Contains(lexical.Name, StringComparer.OrdinalIgnoreCase))
                    picked.Add(lexical.Name);

                // Zero means nothing was found, so a file with zero or negative ticks never counts
                // as newest.
                long newestTicks = 0;
                string newestBucket = null;
                string newestName = null;
                foreach (var bucket in picked)
                {
                    var stamp = await CirrusGuard.RunAsync(
                        ct => CirrusPachyScanner.GetNewestFileStampAsync(probeFs, bucket, ct),
                        ProbeListingTimeout, "probe bucket listing", CancellationToken.None)
                        .ConfigureAwait(false);
                    // Counted for every bucket, even when its listing comes back null.
                    result.BucketsListed++;
                    foreach (var file in stamp ?? Array.Empty<CirrusFileStamp>())
                    {
                        // Null entries are counted as listed too, but they are skipped for the
                        // newest-file check.
                        result.FilesListed++;
                        // The comparison is strict, so on a tie the first file seen is kept, and
                        // that file comes from the newest-by-write bucket because it is listed
                        // first.
                        if (file != null && file.LastWriteUtcTicks > newestTicks)
                        {
                            newestTicks = file.LastWriteUtcTicks;
                            newestBucket = bucket;
                            newestName = file.Name;
                        }
                    }
                }

                if (newestTicks > 0)
                {
                    // Runs before ListingMs is set, so its time is included in the listing time.
                    await ProbeClockAsync(
                        probeFs, newestBucket, newestName, newestTicks, result, warnings)
                        .ConfigureAwait(false);
                }

                result.ListingMs = stopwatch.ElapsedMilliseconds;
                if (newestTicks > 0)
                {
                    // Ticks are read as UTC with a zero offset.
                    result.NewestFileUtc = new DateTimeOffset(newestTicks, TimeSpan.Zero);
                    // Age is now minus file time, so a future-dated file gives a negative age and
                    // no warning.
                    if (DateTimeOffset.UtcNow - result.NewestFileUtc.Value > ProbeStaleAfter)
                    {
                        warnings.Add("The newest scan file here is from " +
                            result.NewestFileUtc.Value.ToLocalTime().ToString("d", CultureInfo.CurrentCulture) +
                            ". Is this the folder the CIRRUS writes to now? If not, press" +
                            " 'Choose CIRRUS folder' and pick the one it saves to today.");
                    }
                }
                else
                {
                    warnings.Add(
                        "No scan file was found in the most recent scan folders. Is this" +
                        " the folder the CIRRUS writes to now?");
                }
            }
            catch (Exception listFailure)
            {
                // A slow listing must not turn an otherwise good connection into a
                // failure; it only adds a warning.
                result.ListingMs = stopwatch.ElapsedMilliseconds;
                // Appended so any earlier detail text is kept.
                result.Detail += " newest=failed " + CirrusIoFailure.Describe(listFailure);
                // Whole seconds by integer division: 2500 ms shows as 2 s.
                warnings.Add(string.Format(CultureInfo.CurrentCulture,
                    "The folder opens, but listing its most recent scan folder did not" +
                    " finish ({0:N0} s). New scans may be found late on this share;" +
                    " send support log.",
                    stopwatch.ElapsedMilliseconds / 1000));
            }
        }

        /// <summary>
        /// Reads the patient identity from the header of the scan a numbers entry
        /// points at. Returns null when the entry has no address, no data folder is
        /// set, or the header cannot be read; only a requested cancellation throws.
        /// </summary>
        private async Task<CirrusPatientIdentity> ReadNumbersIdentityAsync(
            CirrusNumbersEntry entry, CancellationToken ct)
        {
            if (string.IsNullOrEmpty(entry.AnalysisBucket) ||
                string.IsNullOrEmpty(entry.AnalysisName) ||
                string.IsNullOrEmpty(mFs.RootPath))
            {
                return null;
            }
            try
            {
                // The using disposes the stream even when the header read times out or throws.
                using (var stream = await CirrusGuard.RunAsync(
                    token => OpenNumbersSourceAsync(entry, token),
                    NumbersHeaderTimeout, "numbers open", ct).ConfigureAwait(false))
                {
                    if (stream == null)
                    {
                        return null;
                    }
                    var read = await CirrusGuard.RunAsync(
                        token => ReadNumbersHeaderAsync(stream, entry, token),
                        NumbersHeaderTimeout, "numbers header read", ct).ConfigureAwait(false);
                    // A null result or a result without an object both yield a null identity.
                    var header = read?.Object;
                    return header == null
                        ? null
                        : new CirrusPatientIdentity(header.PatientId, header.PatientName,
                            header.PatientBirthDate, header.PatientSex);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only the caller's own cancellation escapes; an OperationCanceledException from a
                // guard timeout while ct is not cancelled falls to the next catch and returns
                // null.
                throw;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Writes one connector stage line to the support log; never throws.</summary>
        private static async Task RecordStageAsync(string stage, string detail)
        {
            // Failures are swallowed so support logging can never break a connector stage.
            try
            {
                await App.AppendSupportDiagnosticAsync(
                    "CirrusConnector", "stage=" + stage + " detail=" + detail, null)
                    .ConfigureAwait(false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes a stage line at most once per <see cref="StageThrottle"/> for each stage.
        /// </summary>
        private async Task RecordDiagnosticStageAsync(string stage, string detail)
        {
            var nowTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            // The check and the update happen under one lock, so two concurrent calls for the same
            // stage write at most one line.
            lock (mLastStageUtcTicks)
            {
                // A stage written at time t drops further calls for that stage until t plus
                // StageThrottle; a stage with no entry yet is always written.
                if (mLastStageUtcTicks.TryGetValue(stage, out var lastTicks) &&
                    nowTicks - lastTicks < StageThrottle.Ticks)
                {
                    return;
                }
                // Stored before the write, so a failed write still starts the throttle window.
                mLastStageUtcTicks[stage] = nowTicks;
            }
            // Awaited outside the lock, because await is not allowed inside a lock block.
            await RecordStageAsync(stage, detail).ConfigureAwait(false);
        }

        /// <summary>
        /// One step of the numbers lane: gives up expired ledger entries and reports
        /// them, then sends the next due entry when the lane is not waiting, the run
        /// is still current and the user is signed in.
        /// </summary>
        private async Task DrainNumbersLaneAsync(int generation, CancellationToken ct)
        {
            // One timestamp is used for both expiry and due checks, so an entry cannot be judged
            // expired and not due at different instants.
            var now = DateTime.UtcNow;
            List<CirrusNumbersEntry> gaveUp;
            CirrusNumbersEntry next = null;
            CirrusPatientIdentity identity = null;
            lock (mNumbersLock)
            {
                var ledger = EnsureNumbersLedgerLocked();
                // After a failed read the ledger is reloaded once; if it still fails, this step
                // neither reports nor sends, and a successful reload is saved straight away.
                if (ledger.ReadFailed)
                {
                    LoadNumbersLedgerLocked();
                    if (ledger.ReadFailed)
                    {
                        return;
                    }
                    ledger.Save();
                }
                // Cached identities of given-up entries are dropped so the cache does not keep
                // them.
                gaveUp = ledger.GiveUpExpired(now);
                foreach (var expired in gaveUp)
                {
                    mNumbersIdentity.Remove(expired.MapSop);
                }
                if (gaveUp.Count > 0)
                {
                    ledger.Save();
                }
                // Read with Interlocked because the wait-until value is a shared 64-bit field; no
                // entry is picked until that time has passed.
                if (now.Ticks >= Interlocked.Read(ref mNumbersLaneWaitUntilUtcTicks))
                {
                    // Asks for at most one due entry, passing both UTC and local time.
                    next = ledger.Due(now, DateTime.Now, 1).FirstOrDefault();
                    if (next != null)
                    {
                        mNumbersIdentity.TryGetValue(next.MapSop, out identity);
                        // The value returned by Copy is what gets sent, not the ledger's own
                        // entry.
                        next = Copy(next);
                    }
                }
            }

            foreach (var expired in gaveUp)
            {
                Interlocked.Increment(ref mNumbersNotLanded);
                // The day count is truncated: a GiveUpAfter of 13.9 days reads as 13.
                ReportNumbers(expired, "gave-up",
                    "not in Unified after " +
                    ((int)CirrusPachymetryNumbersLedger.GiveUpAfter.TotalDays).ToString(CultureInfo.InvariantCulture) +
                    " days; last: " + (expired.LastOutcome ?? string.Empty),
                    0, null);
            }

            // Given-up entries above are reported even when the run is stale or the user is signed
            // out; only the send waits on those checks.
            if (next == null || !IsRunActive(generation) || !StorageMgr.CheckIfAuthenticated())
            {
                return;
            }
            var attempt = await TrySendNumbersAsync(next, identity, ct).ConfigureAwait(false);
            // The attempt is applied to the copied entry that was sent.
            ApplyNumbersAttempt(next, attempt);
        }
    }
}
