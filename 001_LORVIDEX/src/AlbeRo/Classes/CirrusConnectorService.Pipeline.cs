/*
 * Runs one pass of the CIRRUS connector and stages its converted outputs. RunTickAsync checks the
 * gates first: run generation, auto-save and the Working folder. It then resolves the data root,
 * builds a tick input from app settings and the save-lane depth, runs the discovery engine and
 * publishes its progress. After that it hands work items over one at a time. StageOutputAsync
 * copies one output into the Working folder and updates shared counters through Interlocked, and
 * StopCoreAsync stops the core, waits briefly for a tick in flight and then flushes the engine.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using LORVIDEX.Core.Zenlelio;
using Microsoft.ApplicationInsights;

namespace AlbeRo.Classes
{
    public sealed partial class CirrusConnectorService
    {
        /// <summary>Copies a converted output into the Working folder for the
        /// ordinary acquisition runner — copy, never move; a name that is
        /// already staged is skipped and counted.</summary>
        /// <param name="source">The CIRRUS file the output was converted from;
        /// recorded as the working file's origin. When null, only the root
        /// folder is recorded.</param>
        private async Task<bool> StageOutputAsync(WrittenOutput output,
            LORVIDEX.Core.Zenlelio.CirrusWorkFile source)
        {
            StorageFile written = await StorageFile
                .GetFileFromPathAsync(output.LocalPath).AsTask().ConfigureAwait(false);
            // The origin is recorded before the copy, so it is also recorded when the copy fails
            // as already staged. For example, a source in bucket "b" records
            // Path.Combine(RootPath, "b") and the source name.
            CaptureMgr.TrackWorkingFileOrigin(null, output.WorkingName,
                source != null
                    ? Path.Combine(mFs.RootPath, source.Bucket) : mFs.RootPath,
                source != null ? source.Name : null);
            try
            {
                // FailIfExists makes an existing name throw instead of overwriting or renaming;
                // only HResult 0x800700B7 is caught below, so any other copy failure reaches the
                // caller.
                StorageFile copied = await written.CopyAsync(App.aWorkingFolder,
                    output.WorkingName, NameCollisionOption.FailIfExists)
                    .AsTask().ConfigureAwait(false);
                // Counters change only after a successful copy, and Interlocked keeps each update
                // atomic.
                RememberStaged(output.WorkingName);
                Interlocked.Increment(ref mFilesStaged);
                Interlocked.Add(ref mBytesStaged, output.Bytes);
                // The arrival is reported with the copied file in the Working folder, not the
                // converted original.
                await CaptureMgr.NoteWorkingArrivalAsync(copied).ConfigureAwait(false);
                return true;
            }
            catch (Exception copyEx) when (copyEx.HResult == unchecked((int)0x800700B7))
            {
                // ERROR_ALREADY_EXISTS: already staged — count it and skip.
                Interlocked.Increment(ref mFilesAlreadyInWorking);
                return false;
            }
        }
        private async Task StopCoreAsync()
        {
            StopCore(App.aCirrusConnectorEnabled ? StateStopped : StateDisabled);
            // Volatile.Read makes each poll see the latest flag, and the loop ends as soon as it
            // reads zero. After 200 polls it goes on to the flush anyway.
            for (int wait = 0; wait < 200 && Volatile.Read(ref mTickInFlight) != 0; ++wait)
                await Task.Delay(50).ConfigureAwait(false);
            // Wait up to 10 s for a tick in flight, then flush whatever the
            // engine still holds.
            await Task.Run(() => FlushEngine("stop")).ConfigureAwait(false);
        }
        private async Task RunTickAsync(int generation, CancellationToken ct)
        {
            if (!IsRunActive(generation)) return;
            App.WorkSection = "cirrus:pass";
            TouchActivity();
            // Returns before any engine work; the health state is only set while this generation
            // is still the active run.
            if (!App.aAutoSave)
            {
                // Auto-save off: CIRRUS connection scans wait until it is on.
                if (IsRunActive(generation)) SetHealthState(StateAutoSaveOff,
                    "Auto-save is off (Options > Auto save). CIRRUS scans wait until it is on.");
                return;
            }
            if (App.aWorkingFolder == null)
            {
                if (IsRunActive(generation)) SetFailure(StateWorkingMissing, "cirrus-working-missing",
                    "phase=working-folder-missing", "DradeZa's Working folder is not "
                    + "ready yet. CIRRUS scans wait; nothing is lost.");
                return;
            }
            // The flag is set before CleanTempWork runs, so cleanup is attempted at most once,
            // even if it throws.
            if (!mTempCleaned)
            {
                mTempCleaned = true;
                CleanTempWork();
            }
            StorageFolder root = await ResolveDataFilesAsync(ct, generation).ConfigureAwait(false);
            // A missing root or a run that went stale during resolution ends the pass without
            // touching engine state.
            if (root == null || !IsRunActive(generation)) return;
            if (!mAgentListingEnabled)
            {
                mAgentListingEnabled = true;
                mFs.EnableAgentListing(ApplicationData.Current.LocalFolder.Path);
            }
            mFs.KeepAgentRequest();
            // When a root switch is pending and the old engine can't be retired, the pass ends
            // here. EnsureEngine runs only after that.
            if (mRootSwitchPending && !RetireEngineForNewRoot()) return;
            CirrusDiscoveryEngine engine = EnsureEngine();
            App.WorkSection = "cirrus:save-lane";
            // How many items are already waiting in the save lane.
            int waitingInSaveLane = await CountWaitingInSaveLaneAsync(ct).ConfigureAwait(false);
            // Zero means no live hand-over has been recorded, which becomes a null
            // LastLiveIngestUtc.
            long lastLiveTicks = Interlocked.Read(ref mLastLiveHandoffUtcTicks);
            CirrusTickInput tick = new CirrusTickInput
            {
                Settings = new CirrusDiscoverySettings
                {
                    HistoryWindow = NormalizeWindow(App.aCirrusBackfillWindow),
                    NewestFirst = App.aProcessNewestFirst
                },
                WaitingInSaveLane = waitingInSaveLane,
                OtherFastLaneBusy = false,
                LastLiveIngestUtc = lastLiveTicks != 0
                    ? new DateTime(lastLiveTicks, DateTimeKind.Utc) : null,
                HistoryPaused = CaptureMgr.HistoryLanesPaused
            };
            ApplyLiveAnalysisWait(tick.Settings.HistoryWindow);
            App.WorkSection = "cirrus:engine";
            CirrusTickResult result = await engine.TickAsync(tick, ct).ConfigureAwait(false);
            TouchActivity();
            // A null or not-run result returns before any metrics, cadence or progress are
            // recorded.
            if (result == null || !result.Ran) return;
            RecordTickWindow(result.Metrics);
            // Volatile.Write publishes the engine-work figure computed from this pass's metrics.
            Volatile.Write(ref mTickEngineWork, CirrusPollCadence.EngineWork(result.Metrics));

            ReportOwedChanges(result);
            // An engine notice belongs in the support log.
            if (result.Metrics != null && !string.IsNullOrEmpty(result.Metrics.Notice))
                RecordStageAsync("cirrus-notice", SafeText(result.Metrics.Notice, 600)
                    + " cloudLookupsSkipped=" + result.Metrics.CloudLookupsSkipped.ToString(
                        System.Globalization.CultureInfo.InvariantCulture));
            // Don't repaint a panel a new run may already own.
            if (IsRunActive(generation))
            {
                PublishFromEngine(result.Progress, result.Metrics);
                ReportClockSuspect(result.Progress);
                TrackTransfer(result.Progress);
            }

            // Live work first.
            List<CirrusWorkItem> ordered = LiveFirst(result.WorkItems);
            // handoff lives outside the loop so the finally block knows where the hand-over
            // stopped. With 5 items and a break at index 2, items 2, 3 and 4 each get a NotStarted
            // row, and mAcquisitionsInterrupted grows by 3.
            int handoff = 0;
            bool historyHandledThisTick = false;
            string interruptStatus = "interrupted before hand-over";
            try
            {
                for (; handoff < ordered.Count; ++handoff)
                {
                    // These breaks keep the default interrupt status, "interrupted before
                    // hand-over".
                    if (ct.IsCancellationRequested || !IsRunActive(generation) || !App.aAutoSave
                        || !StorageMgr.CheckIfAuthenticated())
                        break;
                    // The second history item reached stops the loop, and every item after it, in
                    // any lane, is reported as a leftover.
                    if (historyHandledThisTick && ordered[handoff].Lane == CirrusLane.History)
                    {
                        // One history item per tick; the rest yield to the next tick.
                        interruptStatus = "history yields to the next tick (live scans first)";
                        break;
                    }
                    // If this throws, handoff still points at this item, so the finally block
                    // reports it and the rest as NotStarted before the exception propagates.
                    await HandleItemAsync(engine, ordered[handoff], generation, ct).ConfigureAwait(false);
                    TouchActivity();
                    // The flag is set only after the history item was handled, so the first one
                    // always runs.
                    if (ordered[handoff].Lane == CirrusLane.History) historyHandledThisTick = true;
                }
            }
            finally
            {
                // Every item not handed over gets one status row.
                for (int leftover = handoff; leftover < ordered.Count; ++leftover)
                {
                    try
                    {
                        // Each report has its own try, so one failing report doesn't stop the rows
                        // for the remaining items.
                        engine.ReportHandoff(ordered[leftover].Key,
                            CirrusHandoffStatus.NotStarted, interruptStatus);
                        Interlocked.Increment(ref mAcquisitionsInterrupted);
                    }
                    catch { /* diagnostics must never break the tick */ }
                }
            }
            // The throttled skip record is written only when either the skip count or the skipped
            // lookups is above zero.
            if (result.Metrics != null && (result.Metrics.CloudSkipped > 0
                || result.Metrics.CloudLookupsSkipped > 0))
                RecordThrottledStageAsync("cirrus-cloud-skip",
                    "Already in DradeZa, skipped this tick: " + result.Metrics.CloudSkipped.ToString(
                        CultureInfo.InvariantCulture) + " (cloud checks " + result.Metrics.CloudChecks.ToString(
                            CultureInfo.InvariantCulture) + ", cloudLookupsSkipped="
                                + result.Metrics.CloudLookupsSkipped.ToString(CultureInfo.InvariantCulture) + ")");
            // Runs after the hand-over and leftover reporting, including when the loop broke
            // early.
            ReportNewlyParked(engine);
        }
    }
}
