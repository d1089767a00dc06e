/*
 * Runs one tick's background stat sweep over the pool folders, records deduplicated health
 * failures, and stages DICOM bytes into the working folder. Sweep state lives in instance fields
 * that each tick hands to the next: the in-flight task, its running sweep object, its token
 * source, and a progress mark with its timestamp. A tick first follows, abandons or collects the
 * previous sweep, then builds a folder batch under mStateLock and starts a new sweep. It waits for
 * that sweep only when the last comparable sweep was fast enough. Pacing fields decide whether a
 * sweep covers folders plus pools or pools only.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using LORVIDEX.Core.Heidelberg;

namespace AlbeRo.Classes
{
    public sealed partial class HeyexConnectorService
    {
        /// <summary>
        /// The pool-direct stat sweep for one tick. A sweep still in flight is followed while it keeps
        /// making progress and abandoned once it stalls past the abandon window; a finished one is applied
        /// first. The next sweep gets a bounded batch of active-pool folders (rotated) plus older-pool
        /// folders (sorted, rotated), and the tick waits for it only when the last measured sweep fit the wait.
        /// </summary>
        private async Task<PoolDirectSweepOutcome> RunPoolDirectSweepAsync(long nowUtcTicks, HeyexRootLayout layout, string activeName, CancellationToken ct)
        {
            // Source "off" and Ms -1 mean no sweep was measured; this value is returned unchanged
            // when the direct route is off.
            var outcome = default(PoolDirectSweepOutcome);
            outcome.Source = "off";
            outcome.Ms = -1;
            if (!DirectRouteOn(nowUtcTicks, layout))
            {
                // The most specific reason wins: a missing route over a refusal over plain off.
                outcome.Source = DirectFolderStamp.RouteMissing ? "missing" : mPoolDirectRefused ? "refused" : "off";
                return outcome;
            }

            var watch = Stopwatch.StartNew();
            var inFlight = mPoolDirectSweepInFlight;
            var abandoned = false;
            if (inFlight != null && !inFlight.IsCompleted)
            {
                var running = mPoolDirectSweepRunning;
                // Progress is written by the running sweep on another task, hence Volatile.Read.
                // Any change from the stored mark restarts the stall clock at now.
                var progress = running != null ? Volatile.Read(ref running.Progress) : 0;
                if (progress != mPoolDirectSweepProgressMark)
                {
                    mPoolDirectSweepProgressMark = progress;
                    mPoolDirectSweepProgressAtUtcTicks = nowUtcTicks;
                }
                // The window counts from the last progress change, not from the start. A sweep
                // that advances every tick is followed indefinitely; one that stops moving is
                // dropped once AbandonAfter passes with no change.
                if (nowUtcTicks - mPoolDirectSweepProgressAtUtcTicks < HeyexPoolDirectStatPolicy.AbandonAfter.Ticks)
                {
                    outcome.Source = "inflight";
                    outcome.Elapsed = watch.Elapsed;
                    return outcome;
                }
                DropPoolDirectSweep();
                inFlight = null;
                abandoned = true;
                // Resetting both measured durations to -1 makes the next started sweep be waited
                // for. The abandon window, in milliseconds, becomes the pacing input for the next
                // full sweep. No new sweep starts on this tick.
                mPoolDirectLastSweepMs = -1;
                mPoolDirectLastPoolsMs = -1;
                mPoolDirectNextSweepUtcTicks = HeyexPoolDirectStatPolicy.NextSweepUtcTicks(nowUtcTicks, (long)HeyexPoolDirectStatPolicy.AbandonAfter.TotalMilliseconds);
                outcome.Source = "abandoned";
                outcome.Elapsed = watch.Elapsed;
                return outcome;
            }

            var late = false;
            if (inFlight != null)
            {
                // The fields are cleared and the linked source disposed before the result is
                // taken, so no later tick sees this task again.
                mPoolDirectSweepInFlight = null;
                var previousStop = mPoolDirectSweepStop;
                mPoolDirectSweepStop = null;
                previousStop?.Dispose();
                var previous = TakeSweepResult(inFlight);
                if (previous != null)
                {
                    late = true;
                    // Only a result that carried folders updates full-sweep timing and pacing; a
                    // pools-only result has an empty folder list and leaves them alone.
                    if (previous.Folders.Length != 0)
                    {
                        mPoolDirectLastSweepMs = previous.ElapsedMs;
                        mPoolDirectNextSweepUtcTicks = HeyexPoolDirectStatPolicy.NextSweepUtcTicks(nowUtcTicks, previous.ElapsedMs);
                    }
                    outcome = await ApplyPoolDirectSweepAsync(layout, previous, true, outcome);
                    outcome.Ms = previous.ElapsedMs;
                    // A refusal raised while applying ends the tick without starting another
                    // sweep.
                    if (mPoolDirectRefused)
                    {
                        outcome.Source = "refused";
                        outcome.Elapsed = watch.Elapsed;
                        return outcome;
                    }
                }
            }

            // Before the scheduled full sweep, the new sweep gets an empty folder list and so
            // covers pools only.
            var pacedPools = nowUtcTicks < mPoolDirectNextSweepUtcTicks;
            var folders = new string[0];
            if (!pacedPools)
            {
                lock (mStateLock)
                {
                    var active = new List<string>();
                    // The case-insensitive set counts a folder found both in mPoolFolderStamps and
                    // in the walk's DirectStamps once.
                    var older = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    var activePrefix = activeName + "\\";
                    foreach (var relative in mPoolFolderStamps.Keys)
                    {
                        // Only depth-2 relative paths are candidates; active ones start with
                        // activeName plus a backslash.
                        if (HeyexPoolWalkState.DepthOf(relative) != 2) continue;
                        if (relative.StartsWith(activePrefix, StringComparison.OrdinalIgnoreCase)) active.Add(relative);
                        else older.Add(relative);
                    }
                    foreach (var relative in PoolWalkLocked().DirectStamps.Keys)
                    {
                        if (HeyexPoolWalkState.DepthOf(relative) == 2 && !relative.StartsWith(activePrefix, StringComparison.OrdinalIgnoreCase))
                            older.Add(relative);
                    }

                    var batch = new List<string>();
                    // Up to 2500 active folders are taken from the cursor, wrapping around. The
                    // cursor advances by an eighth of the take (at least 1), so consecutive
                    // batches overlap. With 3000 active and cursor 0, the batch is 0..2499, the
                    // cursor moves to 312, and the next batch starts at 312.
                    var activeTake = Math.Min(2500, active.Count);
                    if (activeTake > 0)
                    {
                        // The cursor restarts at 0 when the list has shrunk below it.
                        if (mPoolDirectActiveCursor >= active.Count) mPoolDirectActiveCursor = 0;
                        for (var offset = 0; offset < activeTake; offset++)
                            batch.Add(active[(mPoolDirectActiveCursor + offset) % active.Count]);
                        mPoolDirectActiveCursor = (mPoolDirectActiveCursor + Math.Max(1, activeTake / 8)) % active.Count;
                    }

                    var olderSorted = new List<string>(older);
                    // Sorting gives the set a stable order, so the cursor means the same position
                    // across ticks. This cursor advances by the whole take, so batches tile. With
                    // 250 older and cursor 200, the batch is 200..249 then 0..49, and the cursor
                    // becomes 50.
                    olderSorted.Sort(StringComparer.OrdinalIgnoreCase);
                    var olderTake = Math.Min(100, olderSorted.Count);
                    if (olderTake > 0)
                    {
                        if (mPoolDirectOlderCursor >= olderSorted.Count) mPoolDirectOlderCursor = 0;
                        for (var offset = 0; offset < olderTake; offset++)
                            batch.Add(olderSorted[(mPoolDirectOlderCursor + offset) % olderSorted.Count]);
                        mPoolDirectOlderCursor = (mPoolDirectOlderCursor + olderTake) % olderSorted.Count;
                    }
                    folders = batch.ToArray();
                }
            }

            var poolNames = new string[layout.Pools.Count];
            for (var index = 0; index < poolNames.Length; index++)
                poolNames[index] = layout.Pools[index].Name;

            // The sweep's own source is linked to ct and kept in mPoolDirectSweepStop so a later
            // tick can dispose it.
            var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var sweepTask = StartPoolDirectSweep(layout.Granted.Path, activeName, poolNames, folders, nowUtcTicks, stop.Token, out var sweep);
            mPoolDirectSweepInFlight = sweepTask;
            mPoolDirectSweepRunning = sweep;
            mPoolDirectSweepStop = stop;
            mPoolDirectSweepStartedUtcTicks = nowUtcTicks;
            // A fresh progress mark and stall time start the abandon window from this start.
            mPoolDirectSweepProgressMark = 0;
            mPoolDirectSweepProgressAtUtcTicks = nowUtcTicks;

            bool waitForSweep;
            // The tick waits only when the last duration of the same kind is unknown (-1) or below
            // Wait. A full sweep that last took longer than Wait is left running and reported as
            // "deferred".
            if (!pacedPools)
                waitForSweep = mPoolDirectLastSweepMs < 0 || mPoolDirectLastSweepMs < HeyexPoolDirectStatPolicy.Wait.TotalMilliseconds;
            else
                waitForSweep = mPoolDirectLastPoolsMs < 0 || mPoolDirectLastPoolsMs < HeyexPoolDirectStatPolicy.Wait.TotalMilliseconds;

            var completed = sweepTask.IsCompleted;
            if (!completed && waitForSweep)
            {
                using (var delayStop = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // The sweep races the Wait delay; when the sweep wins, the delay is cancelled
                    // so its timer does not linger.
                    var first = await Task.WhenAny(sweepTask, Task.Delay(HeyexPoolDirectStatPolicy.Wait, delayStop.Token));
                    completed = ReferenceEquals(first, sweepTask);
                    if (completed) delayStop.Cancel();
                }
            }
            // Caller cancellation surfaces here, after the new sweep is already recorded in the
            // fields.
            ct.ThrowIfCancellationRequested();

            if (completed)
            {
                // The fields are cleared before applying, so the next tick does not collect this
                // task again.
                mPoolDirectSweepInFlight = null;
                mPoolDirectSweepRunning = null;
                mPoolDirectSweepStop = null;
                stop.Dispose();
                var finished = TakeSweepResult(sweepTask);
                if (finished != null)
                {
                    if (!pacedPools)
                    {
                        mPoolDirectLastSweepMs = finished.ElapsedMs;
                        // Pacing uses the current clock rather than nowUtcTicks, because the wait
                        // and earlier work have taken time.
                        mPoolDirectNextSweepUtcTicks = HeyexPoolDirectStatPolicy.NextSweepUtcTicks(DateTimeOffset.UtcNow.UtcDateTime.Ticks, finished.ElapsedMs);
                    }
                    else
                    {
                        mPoolDirectLastPoolsMs = finished.ElapsedMs;
                    }
                    outcome = await ApplyPoolDirectSweepAsync(layout, finished, false, outcome);
                    // For example, a late result followed by a full sweep that finished within the
                    // wait gives "late+fromapp"; a pools-only sweep whose Aborted flag is set
                    // gives "paced+pools-aborted".
                    outcome.Source = mPoolDirectRefused
                        ? "refused"
                        : string.Concat(
                            abandoned ? "abandoned+" : late ? "late+" : string.Empty,
                            pacedPools ? "paced+pools" : "fromapp",
                            Volatile.Read(ref finished.Aborted) != 0 ? "-aborted" : string.Empty);
                    outcome.Ms = finished.ElapsedMs;
                }
                else
                {
                    // With no result, a full sweep backs off by AbortRest; a pools-only sweep
                    // leaves pacing as it was.
                    outcome.Source = pacedPools ? "pools-faulted" : "faulted";
                    if (!pacedPools)
                        mPoolDirectNextSweepUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks + HeyexPoolDirectStatPolicy.AbortRest.Ticks;
                }
            }
            else
            {
                // For example "pools-inflight" when waiting timed out, or "deferred" when the tick
                // did not wait.
                outcome.Source = string.Concat(
                    abandoned ? "abandoned+" : late ? "late+" : string.Empty,
                    pacedPools ? "pools-" : string.Empty,
                    waitForSweep ? "inflight" : "deferred");
            }
            outcome.Elapsed = watch.Elapsed;
            return outcome;
        }

        private async Task RecordHealthFailureAsync(string healthState, string stage, string detail, bool forceRecord = false)
        {
            var generation = mActivePollGeneration;
            // Generation 0 means no poll run is tracked; otherwise failures from a run that is no
            // longer active are dropped.
            if (generation != 0 && !IsRunActive(generation)) return;
            bool changed;
            lock (mStateLock)
            {
                // State and stage are always stored, but a failure counts as new only when either
                // one changed or forceRecord is set.
                changed = forceRecord
                    || !string.Equals(mCurrentHealthState, healthState, StringComparison.Ordinal)
                    || !string.Equals(mLastFailureStage, stage, StringComparison.Ordinal);
                mCurrentHealthState = healthState;
                mLastFailureStage = stage;
            }
            if (!changed) return;
            // The error count, telemetry and the stage record are touched only for a changed
            // failure.
            Interlocked.Increment(ref mErrorCount);
            ConnectorHealthTelemetry.Report("heyex", healthState, stage, detail);
            await RecordStageAsync(stage, detail);
        }

        /// <summary>Reports a source-root failure as access denied or a missing store root, with only its type and HRESULT.</summary>
        private async Task RecordSourceRootFailureAsync(Exception ex)
        {
            var accessDenied = IsAccessDenied(ex);
            await SetFailureAsync(
                accessDenied ? "access denied" : "store root missing",
                accessDenied ? "heyex-access-denied" : "heyex-store-root-missing",
                "exceptionType=" + ex.GetType().Name + " hresult=0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture),
                false);
        }

        /// <summary>
        /// Writes the bytes to an app-owned staging file, checks its size, then copies it into the
        /// working folder. The staging file is always emptied and deleted afterwards.
        /// </summary>
        private static async Task StageWorkingCopyAsync(byte[] bytes, string workingName, string sourceFolderPath, string sourceFileName, string stageSuffix)
        {
            // The file name comes from sStaging.Next(stageSuffix); FailIfExists makes a name
            // collision throw instead of overwriting.
            var staged = await ApplicationData.Current.TemporaryFolder.CreateFileAsync(sStaging.Next(stageSuffix), CreationCollisionOption.FailIfExists);
            try
            {
                await FileIO.WriteBytesAsync(staged, bytes);
                var properties = await staged.GetBasicPropertiesAsync();
                // The size the file reports must equal the array length as converted by
                // CheckedSize; otherwise nothing is copied.
                if (CheckedSize(properties.Size) != bytes.Length)
                    throw new IOException("The app-owned DICOM staging copy size did not match the written object.");
                // The working name is tied to its source folder and file before the copy is made.
                CaptureMgr.TrackWorkingFileOrigin(null, workingName, sourceFolderPath, sourceFileName, null);
                try
                {
                    // FailIfExists makes an existing working file throw; the filter below swallows
                    // only that HRESULT, and then no arrival is noted.
                    var copy = await staged.CopyAsync(App.aWorkingFolder, workingName, NameCollisionOption.FailIfExists);
                    await CaptureMgr.NoteWorkingArrivalAsync(copy);
                }
                // The working copy already exists.
                catch (Exception exception) when (exception.HResult == unchecked((int)0x800700B7))
                {
                }
            }
            finally
            {
                // The contents are overwritten with nothing before deletion. Each step swallows
                // its own errors, so one failure neither skips the other step nor replaces an
                // exception thrown from the try.
                try { await FileIO.WriteBytesAsync(staged, new byte[0]); } catch { }
                try { await staged.DeleteAsync(StorageDeleteOption.PermanentDelete); } catch { }
            }
        }
    }
}
