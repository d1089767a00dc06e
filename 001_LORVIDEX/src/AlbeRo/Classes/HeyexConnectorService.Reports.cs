/*
 * Reports the HEYEX connector's state as telemetry events and stage lines, and applies a newly
 * chosen HEYEX root. State shared with the rest of the class is read or replaced under mStateLock,
 * and reporting happens after the lock is released. Owed transitions are drained from the ledger,
 * paired with their index entries, then reported one by one behind a rate limiter, while counters
 * build up toward a summary line written at most every ten minutes. ApplyRootAsync resets the
 * per-root state and records the old and new baselines. ReportRepickGapAsync later uses those two
 * values once and then clears them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Heidelberg;

namespace AlbeRo.Classes
{
    public sealed partial class HeyexConnectorService
    {
        /// <summary>Drains the ledger's owed transitions, refreshes the owed count, reports each transition (rate limited) and, at most every ten minutes, writes a summary stage line.</summary>
        private async Task ReportOwedTransitionsAsync()
        {
            try
            {
                IReadOnlyList<HeyexOwedTransition> transitions;
                // Index entries are copied here while the lock is held, so the reporting loop
                // below can look them up without touching mIndex.
                var entries = new Dictionary<int, HeyexSeriesIndexEntry>();
                long baseline = BaselineUtcTicks;
                // While history lanes are paused, the owed count is computed as for NewOnly,
                // whatever mode is configured.
                HeyexBackfillMode mode = ParseBackfillMode(App.aHeyexBackfillMode);
                if (CaptureMgr.HistoryLanesPaused)
                {
                    mode = HeyexBackfillMode.NewOnly;
                }
                lock (mStateLock)
                {
                    // With no ledger there is nothing to drain, and the owed count is left as it
                    // was.
                    if (mLedger == null)
                    {
                        return;
                    }
                    // Draining hands each transition to this call only. The index lookup and the
                    // recount happen under the same lock, so they match the drained ledger.
                    transitions = mLedger.DrainOwedTransitions();
                    foreach (var transition in transitions)
                    {
                        if (mIndex != null && mIndex.TryGet(transition.Sid, out HeyexSeriesIndexEntry entry))
                        {
                            entries[transition.Sid] = entry;
                        }
                    }
                    // The recount is published with Volatile.Write so readers of OwedCount outside
                    // the lock see it.
                    Volatile.Write(ref mOwedCount, HeyexCursorPolicy.OwedCount(mIndex, mLedger, mode, baseline));
                }
                // Read once, so every event in this batch carries the same owed figure.
                int owedNow = OwedCount;
                foreach (var transition in transitions)
                {
                    entries.TryGetValue(transition.Sid, out HeyexSeriesIndexEntry entry);
                    string sid = transition.Sid.ToString(CultureInfo.InvariantCulture);
                    // A transition with no index entry counts as live. Only entries that
                    // IsBaseline places against the baseline are reported as history.
                    string lane = entry != null && HeyexCursorPolicy.IsBaseline(entry, baseline) ? "history" : "live";
                    // A limiter token is taken for every transition. The counters below still grow
                    // when no token is given, so the summary line counts every transition,
                    // including those not sent as events.
                    bool emit = mOwedEventLimiter.TryTake(DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                    if (transition.Change == HeyexOwedChange.BecameOwed)
                    {
                        if (emit)
                        {
                            // An exam time of zero or less is treated as unknown and sent as null.
                            DateTime? examLocal = entry == null || entry.ExamUtcTicks <= 0
                                ? null
                                : new DateTime(entry.ExamUtcTicks, DateTimeKind.Utc).ToLocalTime();
                            ConnectorOwedTelemetry.Owed("heyex", lane, sid, transition.Reason, examLocal, owedNow);
                        }
                        Interlocked.Increment(ref mOwedBecameSinceLine);
                    }
                    else
                    {
                        if (emit)
                        {
                            // Any change other than BecameOwed lands here. Saved is labelled
                            // "retry", and every other change is labelled "already-in".
                            ConnectorOwedTelemetry.Saved("heyex", lane, sid, transition.Reason, transition.OwedSinceUtcTicks, transition.Attempts,
                                transition.Change == HeyexOwedChange.Saved ? "retry" : "already-in", owedNow);
                        }
                        Interlocked.Increment(ref mOwedClearedSinceLine);
                    }
                }
                long nowTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                int became = Volatile.Read(ref mOwedBecameSinceLine);
                int cleared = Volatile.Read(ref mOwedClearedSinceLine);
                // A line is written only if something changed and ten minutes have passed since
                // the last one. For example, with the last line at 09:00 and a check at 09:07, it
                // returns and the counters keep building.
                if ((became <= 0 && cleared <= 0) || nowTicks - Interlocked.Read(ref mOwedLineUtcTicks) < TimeSpan.FromMinutes(10).Ticks)
                {
                    return;
                }
                // The counters are reduced by the amounts read, not set to zero. Increments made
                // by other threads between the read and this point survive into the next line.
                Interlocked.Exchange(ref mOwedLineUtcTicks, nowTicks);
                Interlocked.Add(ref mOwedBecameSinceLine, -became);
                Interlocked.Add(ref mOwedClearedSinceLine, -cleared);
                await RecordStageAsync("heyex-owed",
                    "Scans that did not come in are retried (at most an hour apart) until they do. becameOwed="
                    + became.ToString(CultureInfo.InvariantCulture)
                    + " cameIn=" + cleared.ToString(CultureInfo.InvariantCulture)
                    + " owedNow=" + OwedCount.ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>One pool-service restat report: listing and stat timings, a probe of the active pool and the delay a plain task waits. Throttled unless the restat failed or was slow.</summary>
        private async Task ReportPoolRestatAsync(HeyexRootLayout layout, string activeName, PoolListTiming timing, bool failed, CancellationToken ct)
        {
            try
            {
                long nowTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                // The report is skipped only when the restat succeeded, was faster than
                // PoolRestatSlowMs, and the last report is younger than PoolRestatReportInterval.
                if (!failed && timing.TotalMs < PoolRestatSlowMs
                    && nowTicks - mLastPoolRestatReportUtcTicks < PoolRestatReportInterval.Ticks)
                {
                    return;
                }
                // The time is stamped before the probe, so a slow probe cannot cause a second
                // report in quick succession.
                mLastPoolRestatReportUtcTicks = nowTicks;
                long restatMs = timing.TotalMs;
                // probeMs stays -1 when the restat failed and no probe is made. It becomes -2 when
                // the probe times out, and otherwise holds the measured milliseconds.
                long probeMs = -1;
                var watch = Stopwatch.StartNew();
                if (!failed)
                {
                    try
                    {
                        await GuardAsync(layout.ActivePool.GetBasicPropertiesAsync(), PoolRestatProbeTimeout, ct, "pool probe " + activeName);
                        probeMs = watch.ElapsedMilliseconds;
                    }
                    catch (HeyexStoreTimeoutException)
                    {
                        probeMs = -2;
                    }
                }
                watch.Restart();
                // Awaiting an empty Task.Run measures how long work queued to the thread pool
                // waits before it runs.
                await Task.Run(() => { });
                long poolDelayMs = watch.ElapsedMilliseconds;
                var metrics = new Dictionary<string, double>
                {
                    { "restatMs", restatMs },
                    { "children", timing.Children },
                    { "listMs", timing.ListMs },
                    { "statMs", timing.StatMs },
                    { "slowestStatMs", timing.SlowestStatMs },
                    { "probeMs", probeMs },
                    { "poolDelayMs", poolDelayMs },
                    { "uptimeMin", Math.Round(sPoolServiceClock.Elapsed.TotalMinutes, 1) }
                };
                // Memory metrics are merged in, and any key that repeats replaces the value set
                // above.
                foreach (var pair in App.ReadMemoryMetrics(null))
                {
                    metrics[pair.Key] = pair.Value;
                }
                App.LogTelemetry("HeyexPoolRestat", null,
                    new Dictionary<string, string>
                    {
                        { "pool", activeName ?? string.Empty },
                        { "failed", failed ? "true" : "false" },
                        { "restatMs", restatMs.ToString(CultureInfo.InvariantCulture) },
                        { "children", timing.Children.ToString(CultureInfo.InvariantCulture) },
                        { "statSource", timing.StatSource ?? "listing" }
                    },
                    metrics);
            }
            catch (OperationCanceledException)
            {
                // Cancellation reaches the caller, while every other exception ends the report
                // silently.
                throw;
            }
            catch
            {
            }
        }

        /// <summary>After a re-pick moved the baseline, reports how many series saved in the gap between the two baselines were not converted. Diagnostic only.</summary>
        private async Task ReportRepickGapAsync()
        {
            // mRepickGapPrevious is non-zero only after ApplyRootAsync moved the baseline later
            // than a previous positive one.
            long previous = mRepickGapPrevious;
            if (previous <= 0)
            {
                return;
            }
            try
            {
                int indexedSeries;
                int unconverted;
                lock (mStateLock)
                {
                    // Returning here leaves mRepickGapPrevious set, so a later call can report
                    // once the index has series.
                    if (mIndex == null || mIndex.Count == 0 || mLedger == null)
                    {
                        return;
                    }
                    indexedSeries = mIndex.Count;
                    unconverted = HeyexCursorPolicy.CountRepickGap(mIndex, mLedger, previous, mRepickGapNew);
                }
                // It is cleared only after counting, so each re-pick is reported at most once.
                mRepickGapPrevious = 0;
                // Ticks are turned into hours. For example, a gap of 36,000,000,000 ticks gives
                // 1.0.
                double gapHours = (mRepickGapNew - previous) / (double)TimeSpan.TicksPerHour;
                App.LogTelemetry("HeyexRepickBaselineGap", null,
                    new Dictionary<string, string>
                    {
                        { "previousBaselineUtc", new DateTime(previous, DateTimeKind.Utc).ToString("o", CultureInfo.InvariantCulture) },
                        { "newBaselineUtc", new DateTime(mRepickGapNew, DateTimeKind.Utc).ToString("o", CultureInfo.InvariantCulture) },
                        { "keptOnRepick", HeyexCursorPolicy.KeepBaselineOnRepick ? "true" : "false" },
                        { "backfillMode", App.aHeyexBackfillMode ?? string.Empty }
                    },
                    new Dictionary<string, double>
                    {
                        { "unconvertedMadeBaseline", unconverted },
                        { "gapHours", gapHours },
                        { "indexedSeries", indexedSeries }
                    });
                await RecordStageAsync("heyex-repick-baseline-gap",
                    "Picking the HEYEX folder again moved the baseline moment; scans saved in between that were not converted: "
                    + unconverted.ToString(CultureInfo.InvariantCulture)
                    + " (gapHours=" + gapHours.ToString("0.0", CultureInfo.InvariantCulture)
                    + " indexedSeries=" + indexedSeries.ToString(CultureInfo.InvariantCulture)
                    + " backfill=" + (App.aHeyexBackfillMode ?? string.Empty) + ")");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Reports that a history-lane listing found known folders whose date moved recently, and what the direct date reads knew about them.</summary>
        private async Task ReportPoolSweepFoundAsync(string listedFolder, int listedDepth, bool bySlowSweep, List<string> found)
        {
            // The checks are taken in order, and the first that holds names the route. A missing
            // route outranks refusal, refusal outranks a sweep in flight, and that outranks a
            // completed report.
            string directRoute = DirectFolderStamp.RouteMissing ? "missing"
                : mPoolDirectRefused ? "refused"
                : mPoolDirectSweepInFlight != null ? "inflight"
                : mPoolDirectReported ? "fromapp"
                : "not-yet";
            // Only the first eight folder names are listed, while "found" carries the full count.
            App.LogTelemetry("HeyexPoolSweepFound", null,
                new Dictionary<string, string>
                {
                    { "listed", listedFolder ?? string.Empty },
                    { "listedDepth", listedDepth.ToString(CultureInfo.InvariantCulture) },
                    { "bySlowSweep", bySlowSweep.ToString() },
                    { "found", found.Count.ToString(CultureInfo.InvariantCulture) },
                    { "folders", string.Join(",", found.Count <= 8 ? found : found.GetRange(0, 8)) },
                    { "directRoute", directRoute }
                },
                new Dictionary<string, double>
                {
                    { "found", found.Count }
                });
            await RecordThrottledStageAsync("heyex-pool-sweep-found",
                "A history-lane listing found a known HEYEX 2 folder whose date moved recently (promoted to the live lane now)"
                + (directRoute == "fromapp" ? "; the direct date sweep had not seen it" : "; the direct date reads are " + directRoute)
                + ". listed=" + SafeDiagnosticText(listedFolder, 80)
                + " listedDepth=" + listedDepth.ToString(CultureInfo.InvariantCulture)
                + " bySlowSweep=" + bySlowSweep.ToString()
                + " found=" + found.Count.ToString(CultureInfo.InvariantCulture)
                + " folders=" + string.Join(",", found.Count <= 8 ? found : found.GetRange(0, 8)));
        }

        /// <summary>Applies a new HEYEX root: the index and database figures start over, the ledger and the baseline moment are kept where the cursor policy allows, and the pool walk restarts on the new root.</summary>
        private async Task ApplyRootAsync(string rootPath)
        {
            // Cleared card counts stop figures from the old root from being shown.
            Volatile.Write(ref mCardCounts, null);
            lock (mStateLock)
            {
                // A new index with a fresh generation id replaces the old one. The ledger, saved
                // scans and upload sizes are created only when absent, so existing ones carry over
                // to the new root.
                mIndex = new HeyexIndex { Generation = Guid.NewGuid().ToString("N") };
                if (mLedger == null)
                {
                    mLedger = new HeyexLedger { CurrentBuild = AppBuild };
                }
                if (mSavedScans == null)
                {
                    mSavedScans = new HeyexSavedScans();
                }
                if (mUploadSizes == null)
                {
                    mUploadSizes = new HeyexUploadSizes();
                }
                // The database figures belong to the old root and start again from zero, as does
                // the read time below.
                mDbSizeBytes = 0;
                mDbLastWriteUtcTicks = 0;
                mDbPatients = 0;
                mDbOctSeries = 0;
            }
            Volatile.Write(ref mDbReadUtcTicks, 0L);
            // Pending and held work from the old root is dropped.
            mPending.Clear();
            mHeldNow.Clear();
            long previousBaseline = Volatile.Read(ref mBaselineUtcTicks);
            // BaselineForNewRoot decides from the previous baseline and the current time whether
            // the baseline moment is kept or moved.
            mBaselineUtcTicks = HeyexCursorPolicy.BaselineForNewRoot(previousBaseline, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
            // A gap is recorded only when a positive previous baseline is earlier than the new
            // one. For example, a previous value of 100 and a new one of 150 store 100, while
            // equal values store 0 and nothing is reported.
            mRepickGapPrevious = previousBaseline > 0 && previousBaseline < mBaselineUtcTicks ? previousBaseline : 0;
            mRepickGapNew = mBaselineUtcTicks;
            mAppliedRootPath = rootPath;
            // The persisted settings mirror the new state. The two legacy settings and the
            // database figures are removed, and the baseline and root are written.
            App.mAppSettings.Values.Remove(LegacyHighWaterSetting);
            App.mAppSettings.Values.Remove(LegacyBaselineDoneSetting);
            App.mAppSettings.Values[BaselineUtcSetting] = mBaselineUtcTicks.ToString(CultureInfo.InvariantCulture);
            App.mAppSettings.Values[AppliedRootSetting] = rootPath ?? string.Empty;
            App.mAppSettings.Values.Remove(DbSizeSetting);
            App.mAppSettings.Values.Remove(DbWriteSetting);
            App.mAppSettings.Values.Remove(DbPatientsSetting);
            App.mAppSettings.Values.Remove(DbReadUtcSetting);
            ResetImagePoolScanState();
            ClearImagePoolWalkDone();
            lock (mStateLock)
            {
                // The pool walk is rebuilt for the new root under the lock and marked dirty so it
                // runs again.
                mPoolWalk = new HeyexPoolWalkState(rootPath);
                mPoolWalk.MarkDirty();
            }
            // The index is flagged dirty, and cloud presence is invalidated for every series,
            // because both were based on the old root.
            mIndexDirty = true;
            InvalidateAllCloudPresence();
            // baselineKept is true only when a positive previous baseline came through
            // BaselineForNewRoot unchanged.
            await RecordStageAsync("heyex-root-applied",
                "The HEYEX root changed; the index starts over, the ledger and the moment watching began are kept. root="
                + SafeDiagnosticText(rootPath, PoolListingsPerForcedRefresh)
                + " baselineUtc=" + new DateTime(mBaselineUtcTicks, DateTimeKind.Utc).ToString("o", CultureInfo.InvariantCulture)
                + " baselineKept=" + (previousBaseline > 0 && previousBaseline == mBaselineUtcTicks ? "true" : "false"));
        }
    }
}
