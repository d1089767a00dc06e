using System;
using System.Collections.Generic;
using System.Threading;

namespace LORVIDEX.Core.Updates
{
    /// <summary>
    /// Reference-counted registry of the image uploads currently in flight, keyed by the uploaded
    /// image's id rather than a single slot. The running queue-drain loop counts as one in-flight
    /// upload even between per-image calls, so the installer's active-upload gate cannot open while
    /// the loop still holds a claimed record. Read concurrently by the installer's gate polls, so
    /// the in-flight count is volatile; the per-image entries are guarded by a lock.
    ///
    /// The registry also carries the destination's progress signal: the UTC tick of the newest
    /// observed uploader progress. It is volatile and reset to "nothing observed" whenever the
    /// in-flight count leaves zero, so a new destination instance never inherits a previous run's
    /// motion.
    /// </summary>
    public sealed class UploadInFlightRegistry
    {
        #region Fields

        private readonly object mLock = new object();
        private readonly Dictionary<Guid, Entry> mEntries = new Dictionary<Guid, Entry>();
        private int mInFlight;
        private long mNewestProgressUtcTicks;           // 0 = no movement observed this run

        private sealed class Entry
        {
            public int Count;
            public int Preparing;                       // calls that have not reached send start
            public DateTimeOffset BeganUtc;
            public DateTimeOffset LastBeganUtc;
            public DateTimeOffset SendStartedUtc = DateTimeOffset.MinValue;
        }

        /// <summary>How long the registry stays hands-off after the last call began, while that
        /// call's send has still not started - the owner's progress tracker is not polled during
        /// the whole preparation phase, so this caps how long a wedged preparation can starve the
        /// stall clock. Generous for a real, slow-disk preparation.</summary>
        public static readonly TimeSpan PrepareHoldLimit = TimeSpan.FromMinutes(30);

        #endregion

        #region Properties

        public int InFlight => Volatile.Read(ref mInFlight);

        #endregion

        #region Public Methods

        /// <summary>
        /// Registers one entry when a per-image upload call begins and returns the token the call
        /// passes back to <see cref="End"/>; several calls may be in flight for the same image id.
        /// </summary>
        public Call Begin(Guid imageId, DateTimeOffset utcNow)
        {
            lock (mLock)
            {
                if (mEntries.TryGetValue(imageId, out Entry entry))
                {
                    ++entry.Count;
                    ++entry.Preparing;
                    if (utcNow > entry.LastBeganUtc)
                        entry.LastBeganUtc = utcNow;
                }
                else
                {
                    mEntries[imageId] = new Entry
                    {
                        Count = 1,
                        Preparing = 1,
                        BeganUtc = utcNow,
                        LastBeganUtc = utcNow
                    };
                }

                if (mInFlight == 0)
                    Volatile.Write(ref mNewestProgressUtcTicks, 0);    // new session - forget old runs
                Volatile.Write(ref mInFlight, mInFlight + 1);
            }

            return new Call(imageId);
        }

        /// <summary>
        /// The call's preparation has finished and the send is now underway. Old owners never
        /// called this, so their calls simply stay preparing until the call ends - the destination's
        /// own stall clock remains their liveness mechanism. Idempotent per call.
        /// </summary>
        public void NoteSendStarting(Call call, DateTimeOffset utcNow)
        {
            if (call == null)
                return;

            lock (mLock)
            {
                if (call.Ended || call.SendStarted)
                    return;

                call.SendStarted = true;

                if (mEntries.TryGetValue(call.ImageId, out Entry entry))
                {
                    if (entry.Preparing > 0)
                        --entry.Preparing;
                    if (utcNow > entry.SendStartedUtc)
                        entry.SendStartedUtc = utcNow;
                }
            }
        }

        /// <summary>
        /// Releases one reference for a call's image id; the entry is removed when its count
        /// reaches zero and the total in-flight count is decremented. Calling it twice for the same
        /// token (a finally-block guarding an already-ended call) releases nothing.
        /// </summary>
        public void End(Call call)
        {
            if (call == null)
                return;

            lock (mLock)
            {
                if (call.Ended)
                    return;
                call.Ended = true;

                if (mEntries.TryGetValue(call.ImageId, out Entry entry))
                {
                    if (!call.SendStarted && entry.Preparing > 0)
                        --entry.Preparing;      // a call that ended without ever sending
                    if (--entry.Count <= 0)
                        mEntries.Remove(call.ImageId);
                }

                Volatile.Write(ref mInFlight, mInFlight - 1);
            }
        }

        /// <summary>True while any call for the image id is registered as in flight.</summary>
        public bool IsInFlight(Guid imageId)
        {
            lock (mLock)
                return mEntries.ContainsKey(imageId);
        }

        /// <summary>
        /// Stamps newly observed uploader progress; the registry copy lets the destination
        /// evaluate a stall without touching the store per poll.
        /// </summary>
        public void NoteBytesMoved(DateTimeOffset utcNow)
        {
            Volatile.Write(ref mNewestProgressUtcTicks, utcNow.UtcTicks);
        }

        /// <summary>The newest observed byte movement this run, or DateTimeOffset.MinValue if none.</summary>
        public DateTimeOffset NewestProgressUtc
        {
            get
            {
                long ticks = Volatile.Read(ref mNewestProgressUtcTicks);
                return ticks == 0 ? DateTimeOffset.MinValue : new DateTimeOffset(ticks, TimeSpan.Zero);
            }
        }

        /// <summary>
        /// The longest-running entry's begin time, or DateTimeOffset.MinValue when nothing is in
        /// flight. When the destination was already mid-transfer for this same drain-loop run,
        /// this is older than the current attempt's own start, so surfacing it as the attempt's
        /// start-of-window if the tracker has not ticked yet only under-reports elapsed time -
        /// never over-reports (turning a recovery into a reset).
        /// </summary>
        public DateTimeOffset OldestBeganUtc
        {
            get
            {
                lock (mLock)
                {
                    DateTimeOffset oldest = DateTimeOffset.MinValue;
                    foreach (Entry entry in mEntries.Values)
                    {
                        if (oldest == DateTimeOffset.MinValue || entry.BeganUtc < oldest)
                            oldest = entry.BeganUtc;
                    }
                    return oldest;
                }
            }
        }

        /// <summary>
        /// When preparation hand-off ended, for a drain loop that uses its own progress timeout
        /// (the dev loop): the newest send-start stamp across all in-flight entries. While an
        /// entry is still preparing (send not started), the destination is held hands-off - the
        /// owner's progress tracker is not polled during the whole preparation phase (source open,
        /// chunk verification), which can legitimately outlast that timeout on a large image and
        /// must not authorize a reset - until the preparation hand-off clock itself has no
        /// business holding out any longer. Returns DateTimeOffset.MinValue with nothing in
        /// flight.
        /// </summary>
        /// <param name="utcNow">The caller's current UTC time for this poll.</param>
        public DateTimeOffset NewestSendStartedUtc(DateTimeOffset utcNow)
        {
            lock (mLock)
            {
                DateTimeOffset newest = DateTimeOffset.MinValue;
                foreach (Entry entry in mEntries.Values)
                {
                    if (entry.Preparing > 0)
                    {
                        // Hands-off, but bounded: a preparation call can wedge without ever
                        // raising a terminal for it. Past the hold limit the preparation is
                        // treated as stalled again (the dev caller's progress-timeout watchdog
                        // then owns the case - warning, then teardown and reset).
                        if (utcNow - entry.LastBeganUtc < PrepareHoldLimit)
                            return utcNow;
                        if (entry.LastBeganUtc > newest)
                            newest = entry.LastBeganUtc;
                    }
                    if (entry.SendStartedUtc > newest)
                        newest = entry.SendStartedUtc;
                }
                return newest;
            }
        }

        /// <summary>Entries currently in preparation (send not started, call not ended).</summary>
        public int Preparing
        {
            get
            {
                lock (mLock)
                {
                    int preparing = 0;
                    foreach (Entry entry in mEntries.Values)
                        preparing += entry.Preparing;
                    return preparing;
                }
            }
        }

        #endregion

        #region Nested Types

        /// <summary>Token returned by <see cref="Begin"/>, passed back to <see cref="End"/>.</summary>
        public sealed class Call
        {
            internal bool SendStarted;
            internal bool Ended;

            internal Call(Guid imageId)
            {
                ImageId = imageId;
            }

            public Guid ImageId { get; private set; }
        }

        #endregion
    }
}
