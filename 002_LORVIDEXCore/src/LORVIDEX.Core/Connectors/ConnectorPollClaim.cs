using System;
using System.Threading;

namespace LORVIDEX.Core.Connectors {

    /// <summary>Single-flight guard around work whose result writes engine-wide receive/source/export state. This is process-local
    ///        ownership for a slow (or, during shutdown, possibly stuck) ordinary poll/sweep; it deliberately replaces every supervisor
    ///        prompt and holds no other lane's lock or state.</summary>
    public sealed class ConnectorPollClaim {
        public const int NoClaim = 0;

        int mOwner;
        int mLastToken;
        public bool IsHeld { get { return Volatile.Read(ref mOwner) != NoClaim; } }
        public int TryClaim() {
            int token = Interlocked.Increment(ref mLastToken);
            while (token == NoClaim) { token = Interlocked.Increment(ref mLastToken); }
            return Interlocked.CompareExchange(ref mOwner, token, NoClaim) == NoClaim ? token : NoClaim;
        }
        public bool IsCurrent(int token) { return token != NoClaim && Volatile.Read(ref mOwner) == token; }
        public bool Release(int token) {
            return token != NoClaim && Interlocked.CompareExchange(
                ref mOwner, NoClaim, token) == token;
        }

        /// <summary>Clear a leaked claim after stop/capture detach has ordered late writes away. The caller owns that isolation.</summary>
        public int Evict() { return Interlocked.Exchange(ref mOwner, NoClaim); }

        /// <summary>The wedge clock is start time or any already-published ordinary progress, whichever is newer; wrapped in 64-bit ticks.</summary>
        public static long ActivityUtcTicks(long startedUtcTicks, long lastPollStartUtcTicks,
                                            long lastProgressUtcTicks) {
            return Math.Max(startedUtcTicks, Math.Max(lastPollStartUtcTicks, lastProgressUtcTicks));
        }
    }
}
