using System;
using System.Threading;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>
    /// Whether a working pass may start now, and what was asked of it while
    /// it ran. Pure bookkeeping, so the verdicts can be pinned without a
    /// worker, a folder, or a clock.
    /// </summary>
    public sealed class WorkingPassGate
    {
        private bool isWorkerWorking;
        private DateTimeOffset lastPassCompletedUtc = DateTimeOffset.MinValue;

        // Per-pass globals, written from worker/background threads.
        // Volatile for visibility; interlocked where races matter.
        private int workingRescanRequested;
        private int todayArrivalWaiting;
        private int watchStartsInFlight;
        private int watchStartRequested;

        /// <summary>True while a pass or a direct ingest holds the folder.</summary>
        public bool IsWorkerWorking { get { return isWorkerWorking; } }

        /// <summary>When the last worker pass was marked complete.</summary>
        public DateTimeOffset LastPassCompletedUtc
        {
            get { return lastPassCompletedUtc; }
        }

        /// <summary>
        /// When the last real work happened, as reported through
        /// NoteProductiveWork — not merely when a pass ran.
        /// </summary>
        public DateTimeOffset LastProductiveWorkUtc { get; private set; }
        private DateTimeOffset workerFlagRaisedUtc = DateTimeOffset.MinValue;
        private DateTimeOffset lastProgressUtc = DateTimeOffset.MinValue;

        public void NoteProductiveWork(DateTimeOffset utcNow) { LastProductiveWorkUtc = utcNow; }

        /// <summary>
        /// Asks that a pass which found the worker busy rescan once it is free,
        /// and reports whether the worker was busy so the request was recorded.
        /// </summary>
        /// <remarks>
        /// The request itself is interlocked, so callers that hold no lock may
        /// make it.
        /// </remarks>
        public bool TryLatchRescanIfBusy()
        {
            if (!isWorkerWorking)
                return false;

            Interlocked.Exchange(ref workingRescanRequested, 1);
            return true;
        }

        /// <summary>
        /// How long the current pass has gone without movement as of utcNow,
        /// measured from the later of when the flag was raised and the last
        /// progress note. Zero when the flag is down or was never stamped.
        /// </summary>
        public TimeSpan HeldFor(DateTimeOffset utcNow)
        {
            if (!isWorkerWorking || workerFlagRaisedUtc == DateTimeOffset.MinValue)
                return TimeSpan.Zero;

            var lastMovement = lastProgressUtc > workerFlagRaisedUtc ? lastProgressUtc : workerFlagRaisedUtc;
            var held = utcNow - lastMovement;
            return held < TimeSpan.Zero ? TimeSpan.Zero : held;
        }

        /// <summary>
        /// Resets the HeldFor baseline so a pass that keeps moving is never
        /// called stuck.
        /// </summary>
        public void NoteProgress(DateTimeOffset utcNow) { lastProgressUtc = utcNow; }

        /// <summary>Marks a pass as running: raises the flag and resets the progress baseline.</summary>
        public void BeginPass()
        {
            isWorkerWorking = true;
            // Stamp the flag so HeldFor measures from now.
            workerFlagRaisedUtc = DateTimeOffset.UtcNow;
            lastProgressUtc = DateTimeOffset.MinValue;
        }

        /// <summary>
        /// Reads and clears the rescan request together — a request that landed
        /// between a separate read and clear would be lost.
        /// </summary>
        public bool TryConsumeRescanRequest()
        {
            return Interlocked.Exchange(ref workingRescanRequested, 0) == 1;
        }

        /// <summary>Whether a rescan is queued to run after the current pass.</summary>
        public bool IsRescanRequested { get { return Volatile.Read(ref workingRescanRequested) == 1; } }

        /// <summary>Whether a today arrival is waiting to be fetched.</summary>
        public bool IsTodayArrivalWaiting { get { return Volatile.Read(ref todayArrivalWaiting) == 1; } }

        /// <summary>Marks that a today arrival awaits fetch.</summary>
        public void NoteTodayArrival() { Interlocked.Exchange(ref todayArrivalWaiting, 1); }

        /// <summary>Reads and clears the today-arrival flag the same way TryConsumeRescanRequest does.</summary>
        public bool TryConsumeTodayArrival()
        {
            return Interlocked.Exchange(ref todayArrivalWaiting, 0) == 1;
        }

        /// <summary>
        /// Marks a pass as finished: lowers the flag and stamps the completion
        /// time.
        /// </summary>
        public void CompletePass(DateTimeOffset utcNow)
        {
            isWorkerWorking = false;
            lastPassCompletedUtc = utcNow;
        }

        /// <summary>
        /// Clears the flag without stamping a completed pass — for a pass that
        /// never actually started, so the next trigger is not refused.
        /// </summary>
        public void AbandonPass()
        {
            isWorkerWorking = false;
        }

        /// <summary>
        /// Tries to own the folder for a direct ingest. Refuses while a pass
        /// or another direct ingest holds it.
        /// </summary>
        public bool TryAcquireForDirectIngest()
        {
            if (isWorkerWorking)
                return false;
            isWorkerWorking = true;
            return true;
        }

        /// <summary>
        /// Hands the folder back once a direct ingest drains. Stamps no pass
        /// completion.
        /// </summary>
        public void ReleaseDirectIngest()
        {
            isWorkerWorking = false;
        }

        /// <summary>
        /// Clears the busy flag after a fault, stamping no pass, so the flag
        /// cannot stay raised and refuse every later trigger.
        /// </summary>
        public void ResetAfterFault()
        {
            isWorkerWorking = false;
        }

        /// <summary>Whether at least one watch start is still in flight.</summary>
        public bool IsWatchStartInFlight
        {
            get { return Volatile.Read(ref watchStartsInFlight) > 0; }
        }

        public bool HasWatchStartBeenRequested
        {
            get { return Volatile.Read(ref watchStartRequested) != 0; }
        }

        /// <summary>Records a watch-start request and counts one start in flight.</summary>
        public void BeginWatchStart()
        {
            Interlocked.Exchange(ref watchStartRequested, 1);
            Interlocked.Increment(ref watchStartsInFlight);
        }

        /// <summary>Forgets a recorded watch-start request.</summary>
        public void ForgetWatchStarts()
        {
            Interlocked.Exchange(ref watchStartRequested, 0);
        }

        /// <summary>
        /// Balances one BeginWatchStart, clamping the count at zero so a stray
        /// end can never leave it negative.
        /// </summary>
        public void EndWatchStart()
        {
            if (Interlocked.Decrement(ref watchStartsInFlight) < 0)
                Interlocked.Exchange(ref watchStartsInFlight, 0);
        }
    }
}
