using System;

namespace AlbeRo.Classes
{
    /// <summary>
    /// What one direct sweep of the HEYEX ImagePool folders did: where its answer came from ("off", "missing",
    /// "refused", "inflight", "abandoned", "faulted", or the sweep that ran), how long it took, how many folders it
    /// read, how many series changed or were promoted, and whether the active pool moved (with the active pool's stamp).
    /// </summary>
    internal struct PoolDirectSweepOutcome
    {
        public string Source;
        /// <summary>The sweep's own measured time in milliseconds; -1 when no sweep was measured.</summary>
        public long Ms;
        /// <summary>The time the tick spent on the sweep (waiting included).</summary>
        public TimeSpan Elapsed;
        public int Folders;
        public int Changed;
        public int Promoted;
        public bool PoolMoved;
        /// <summary>The active pool folder's stamp when <see cref="PoolMoved"/>.</summary>
        public long ActivePoolStamp;
    }
}
