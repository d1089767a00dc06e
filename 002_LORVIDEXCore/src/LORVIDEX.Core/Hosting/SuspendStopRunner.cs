using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Diagnostics;

namespace LORVIDEX.Core.Hosting
{
    /// <summary>
    /// One thing that must stop when the PC suspends: a connector's poll loop, or a
    /// service that holds its own unmanaged work.
    /// </summary>
    public sealed class SuspendStop
    {
        public SuspendStop(string name, Func<bool> isRunning, Action stopNow, Func<bool, Task> stopRest, Action restart)
        {
            Name = name ?? string.Empty;
            IsRunning = isRunning;
            StopNow = stopNow;
            StopRest = stopRest;
            Restart = restart;
        }

        public string Name { get; private set; }
        public Func<bool> IsRunning { get; private set; }
        public Action StopNow { get; private set; }
        public Func<bool, Task> StopRest { get; private set; }
        public Action Restart { get; private set; }

        public bool WasRunning { get { return Volatile.Read(ref mWasRunning) == 1; } }
        internal void NoteRunning() { Volatile.Write(ref mWasRunning, 1); }

        public bool RestBegun { get { return Volatile.Read(ref mRestBegun) == 1; } }
        internal void NoteRestBegun() { Volatile.Write(ref mRestBegun, 1); }

        private int mRestBegun;
        private int mWasRunning;
    }

    /// <summary>
    /// What a suspend's stops achieved.
    /// </summary>
    public sealed class SuspendStopResult
    {
        public bool LockTaken { get; internal set; }
        public string LockState { get; internal set; }
        public int Started { get; internal set; }
        public int Ended { get; internal set; }
        public bool Done { get; internal set; }
        public TimeSpan Elapsed { get; internal set; }
        public Task All { get; internal set; }

        /// <summary>
        /// The stops that went ahead without the lifecycle lock.
        /// </summary>
        public IReadOnlyList<SuspendStop> StoppedWithoutLock { get; internal set; }
    }

    /// <summary>
    /// The stop sequence a connector gives a suspend: at most a bounded wait for the
    /// lifecycle lock, then the stops begin, and the lock is released once they are done,
    /// or once the release cap has passed when the budget ran out first.
    /// </summary>
    public static class SuspendStopRunner
    {
        public static readonly TimeSpan LockWait = TimeSpan.FromMilliseconds(250);

        /// <summary>
        /// How long the lock may stay held after the budget has passed while the stops
        /// have not ended.
        /// </summary>
        public static readonly TimeSpan ReleaseCap = TimeSpan.FromSeconds(30);

        /// <param name="noteHolder">Told <c>holder</c> once the lock is taken, and null
        /// when it is released.</param>
        public static async Task<SuspendStopResult> RunAsync(
            SemaphoreSlim lifecycleLock,
            Func<string> describeLock,
            Action<string> noteHolder,
            string holder,
            IReadOnlyList<SuspendStop> stops,
            TimeSpan budget,
            Action<string> mark,
            Action<SuspendStop, Exception> failed,
            TimeSpan? releaseCap = null)
        {
            var watch = Stopwatch.StartNew();
            var result = new SuspendStopResult();
            bool locked = false;
            try
            {
                var wait = budget < LockWait ? budget : LockWait;
                locked = await lifecycleLock.WaitAsync(wait < TimeSpan.Zero ? TimeSpan.Zero : wait);
            }
            catch
            {
            }

            result.LockTaken = locked;
            if (locked)
                Safe(() => noteHolder?.Invoke(holder));
            result.LockState = locked ? "taken" : Describe(describeLock);
            Safe(() => mark?.Invoke(locked
                ? "lifecycle lock taken after " + Math.Round(watch.Elapsed.TotalMilliseconds) + " ms"
                : "lifecycle lock " + result.LockState + ": the stops go ahead without it"));

            var running = new List<Task>();
            var stoppedWithoutLock = new List<SuspendStop>();
            foreach (var stop in stops ?? new SuspendStop[0])
            {
                if (stop == null)
                    continue;
                var one = stop;

                try
                {
                    // Note whether the connector was running, so the next resume
                    // knows to restart it.
                    if (one.IsRunning != null && one.IsRunning())
                        one.NoteRunning();

                    if (one.StopNow != null)
                        one.StopNow();
                }
                catch (Exception ex)
                {
                    Safe(() => failed?.Invoke(one, ex));
                }

                if (!locked)
                    stoppedWithoutLock.Add(one);
                running.Add(Task.Run(async () =>
                {
                    try
                    {
                        try
                        {
                            if (one.IsRunning != null && one.IsRunning())
                                one.NoteRunning();
                        }
                        catch
                        {
                        }

                        Task rest;
                        try
                        {
                            rest = one.StopRest != null ? one.StopRest(locked) : Task.CompletedTask;
                        }
                        finally
                        {
                            // After the call, not around the await: once the call has run,
                            // the stop has begun, whatever the await then does.
                            one.NoteRestBegun();
                        }
                        await rest.ConfigureAwait(false);

                        Safe(() => mark?.Invoke(one.Name + " stopped"));
                    }
                    catch (Exception ex)
                    {
                        Safe(() => failed?.Invoke(one, ex));
                        Safe(() => mark?.Invoke(one.Name + " stop failed: " + ex.GetType().Name));
                    }
                }));
            }
            result.Started = running.Count;
            result.StoppedWithoutLock = stoppedWithoutLock;

            var all = Task.WhenAll(running);
            result.All = all;
            var remaining = budget - watch.Elapsed;
            result.Done = await SuspendBudget.WaitAsync(all, remaining).ConfigureAwait(false);

            if (locked)
            {
                if (result.Done)
                {
                    Release(lifecycleLock, noteHolder);
                }
                else
                {
                    // The budget has passed with stops still running. The lock is released
                    // once they have all ended, or once the release cap has passed,
                    // whichever comes first - and only once.
                    int released = 0;
                    Action releaseOnce = () =>
                    {
                        if (Interlocked.Exchange(ref released, 1) == 0)
                            Release(lifecycleLock, noteHolder);
                    };
                    all.ContinueWith(t => releaseOnce(), CancellationToken.None,
                        TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

                    var cap = releaseCap ?? ReleaseCap;
                    Task.Delay(cap).ContinueWith(_ => releaseOnce(), CancellationToken.None,
                        TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                }
            }

            // Computed once: some of these may finish between two looks at them,
            // and the report must say how many ended, not how many were looked at.
            int ended = 0;
            foreach (var task in running)
                if (task.IsCompleted)
                    ended++;
            result.Ended = ended;
            result.Elapsed = watch.Elapsed;

            Safe(() => mark?.Invoke(result.Done
                ? "connector stops done: " + ended + " of " + running.Count
                : "connector stops at the bound: " + ended + " of " + running.Count + " done, the rest carry on"));
            return result;
        }

        private static void Release(SemaphoreSlim lifecycleLock, Action<string> noteHolder)
        {
            Safe(() => noteHolder?.Invoke(null));
            try { lifecycleLock.Release(); } catch { }
        }

        private static string Describe(Func<string> describeLock)
        {
            try { return describeLock != null ? describeLock() : "busy"; }
            catch { return "busy"; }
        }

        // A diagnostic delegate must never be able to change what the suspend did next.
        internal static void Safe(Action action)
        {
            try { action(); } catch { }
        }
    }

    public sealed class SuspendRestartResult
    {
        internal SuspendRestartResult(
            IReadOnlyList<string> restarted,
            IReadOnlyList<string> failed,
            IReadOnlyList<string> notBegun,
            string skipped,
            bool stopsEnded)
        {
            Restarted = restarted;
            Failed = failed;
            NotBegun = notBegun;
            Skipped = skipped;
            StopsEnded = stopsEnded;
        }

        public IReadOnlyList<string> Restarted { get; private set; }
        public IReadOnlyList<string> Failed { get; private set; }

        /// <summary>
        /// Connectors that were running but whose stop step had not begun when the wait
        /// gave up on it. They are not restarted, so the stop is not run a second time.
        /// </summary>
        public IReadOnlyList<string> NotBegun { get; private set; }

        /// <summary>
        /// Why the restart itself was not carried out, or null when it was.
        /// </summary>
        public string Skipped { get; private set; }

        /// <summary>
        /// Whether every recorded stop had ended by the time the restart ran.
        /// </summary>
        public bool StopsEnded { get; private set; }

        public bool Any { get { return Restarted.Count > 0 || Failed.Count > 0 || NotBegun.Count > 0 || Skipped != null; } }
    }

    /// <summary>
    /// What the last suspend's stops left to restart, held until the resume.
    /// </summary>
    public sealed class SuspendRestartBook
    {
        private static readonly SuspendStop[] None = new SuspendStop[0];

        private readonly object mGate = new object();
        private IReadOnlyList<SuspendStop> mStopped = None;
        private Task mStops = Task.CompletedTask;

        public void Record(SuspendStopResult result)
        {
            lock (mGate)
            {
                mStopped = result != null && result.StoppedWithoutLock != null ? result.StoppedWithoutLock : None;
                mStops = result != null && result.All != null ? result.All : Task.CompletedTask;
            }
        }

        /// <param name="skipReason">Asked before and after waiting for the stops; a
        /// non-null answer skips the restart and is reported as the reason.</param>
        public async Task<SuspendRestartResult> RestartAsync(
            TimeSpan waitForStops,
            Func<string> skipReason,
            Action<SuspendStop, Exception> failed)
        {
            // Read once, under the lock, and cleared, so a second resume does not
            // start the same connectors again.
            IReadOnlyList<SuspendStop> stopped;
            Task stops;
            lock (mGate)
            {
                stopped = mStopped;
                stops = mStops;
                mStopped = None;
                mStops = Task.CompletedTask;
            }

            var restarted = new List<string>();
            var failures = new List<string>();
            var notBegun = new List<string>();

            // Nothing to restart when none of the recorded connectors was running.
            bool anyDied = false;
            foreach (var stop in stopped)
                anyDied |= stop.WasRunning;
            if (!anyDied)
                return new SuspendRestartResult(restarted, failures, notBegun, null, true);

            var skipped = Ask(skipReason);
            if (skipped != null)
                return new SuspendRestartResult(restarted, failures, notBegun, skipped, stops.IsCompleted);

            var ended = await SuspendBudget.WaitAsync(stops, waitForStops);

            // The wait may have been long, so the question is asked again.
            skipped = Ask(skipReason);
            if (skipped != null)
                return new SuspendRestartResult(restarted, failures, notBegun, skipped, ended);

            foreach (var stop in stopped)
            {
                if (!stop.WasRunning)
                    continue;

                // A connector whose stop step had not begun when the wait gave up is still
                // inside it. Restarting it now would run that stop a second time, against
                // the same client.
                if (!stop.RestBegun)
                {
                    notBegun.Add(stop.Name);
                    continue;
                }
                try
                {
                    if (stop.Restart != null)
                        stop.Restart();
                    restarted.Add(stop.Name);
                }
                catch (Exception ex)
                {
                    failures.Add(stop.Name);
                    SuspendStopRunner.Safe(() => failed?.Invoke(stop, ex));
                }
            }

            return new SuspendRestartResult(restarted, failures, notBegun, null, ended);
        }

        private static string Ask(Func<string> skipReason)
        {
            try { return skipReason != null ? skipReason() : null; }
            catch { return null; }
        }
    }
}
