/*
 * Runs one polling pass for a given run generation. It checks the autosave flag and the working
 * folder, then resolves the source root, waiting for a retry deadline after root errors. Next it
 * loads saved state, applies the root and ledger store kind, refreshes the index and runs the tail
 * step. Generation checks stop a pass once its run is no longer active. Only a clean pass clears
 * the retry deadline and reports "watching".
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core;
using LORVIDEX.Core.Heidelberg;

namespace AlbeRo.Classes
{
    public sealed partial class HeyexConnectorService
    {
        /// <summary>
        /// telemetry receives the database read time and the series row count for the caller.
        /// </summary>
        private async Task RunPassAsync(int generation, CancellationToken ct, PollTelemetrySample telemetry)
        {
            if (!IsRunActive(generation))
            {
                return;
            }
            App.WorkSection = "heyex:pass";
            if (!App.aAutoSave)
            {
                SetHealthState("autosave disabled");
                return;
            }
            SetLastPollUtc(DateTimeOffset.UtcNow);
            if (App.aWorkingFolder == null)
            {
                await SetFailureAsync("copy failed", "heyex-copy-failed", "phase=working-folder-missing", false);
                return;
            }

            long nowTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            // A deadline of 0 means try now; after an error at tick T the next attempt waits until
            // T + RootRetryInterval.Ticks.
            if (nowTicks < mNextRootAttemptUtcTicks)
            {
                return;
            }
            App.WorkSection = "heyex:root";
            RootResolution root = await ResolveRootAsync(ct);
            if (!root.Ok)
            {
                // Only a result carrying an exception delays the next attempt; other not-ok
                // results are retried on the next pass.
                if (root.Error != null)
                {
                    mNextRootAttemptUtcTicks = nowTicks + RootRetryInterval.Ticks;
                    LogRootUnavailable(root.Error);
                }
                await SetFailureAsync(root.HealthState, root.Stage, root.Detail, false);
                return;
            }

            try
            {
                await EnsureStateLoadedAsync();
            }
            catch (Exception ex)
            {
                await SetFailureAsync("copy failed", "heyex-copy-failed", "phase=state-load exceptionType=" + ex.GetType().Name + " hresult=0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture), false);
                return;
            }

            // The root is reapplied only when the granted path changes, compared
            // case-insensitively.
            if (!string.Equals(mAppliedRootPath, root.Layout.Granted.Path, StringComparison.OrdinalIgnoreCase))
            {
                await ApplyRootAsync(root.Layout.Granted.Path);
            }
            await EnsureLedgerStoreKindAsync(root.Layout);
            // Checked again because the awaits above may have outlasted the run.
            if (!IsRunActive(generation))
            {
                return;
            }

            bool failed = false;
            try
            {
                try
                {
                    DbRefreshOutcome result = await RefreshIndexAsync(root.Layout, false, generation, ct);
                    if (result.ReadMeasured)
                    {
                        telemetry.DbReadMs = result.ReadMs;
                    }
                    telemetry.Rows = result.SeriesRows;
                    if (result.Failed)
                    {
                        failed = true;
                        await SetFailureAsync(result.HealthState, result.Stage, result.Detail, false);
                    }
                    // The tail runs only after a successful refresh, and its result is ORed into
                    // failed.
                    if (!failed && IsRunActive(generation))
                    {
                        failed |= await RunTailAsync(root.Layout, generation, ct);
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    // Access-denied or missing files mid-pass count as the root being unavailable,
                    // so they share the root retry delay and failure record.
                    mNextRootAttemptUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks + RootRetryInterval.Ticks;
                    LogRootUnavailable(ex);
                    await RecordSourceRootFailureAsync(ex);
                    failed = true;
                }
                catch (FileNotFoundException ex)
                {
                    mNextRootAttemptUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks + RootRetryInterval.Ticks;
                    LogRootUnavailable(ex);
                    await RecordSourceRootFailureAsync(ex);
                    failed = true;
                }
            }
            finally
            {
                // These steps run whether the pass succeeds, fails or throws an uncaught
                // exception.
                await FlushTwinSkippedLineAsync();
                await ReportOwedTransitionsAsync();
                await PersistStateIfDirtyAsync(false);
            }

            if (!failed && IsRunActive(generation))
            {
                // Clearing the deadline lets the next pass resolve the root at once.
                mNextRootAttemptUtcTicks = 0L;
                SetHealthState("watching");
                Volatile.Write(ref mBrowseRefreshNote, null);
            }
        }
    }
}
