using System; using System.Collections.Generic; using System.Collections.Concurrent; using System.IO; using System.Text; using System.Linq;
using System.Globalization; using System.Threading; using System.Threading.Tasks;

namespace LORVIDEX.Core.Ingest {

    /// <summary>When the Inbox is worth listing again: every <see cref="SweepInterval"/> at
    /// most, or sooner when a retry is due. A sweep is not due while a move is running or a
    /// watcher start is still in progress.</summary>
    public static class InboxSweepCheck {
        public static readonly TimeSpan SweepInterval=TimeSpan.FromSeconds(60);

        /// <summary>How long a watcher start counts as "still in progress".</summary>
        public static readonly TimeSpan WatchStartGrace=TimeSpan.FromSeconds(60);

        /// <summary>Whether a start is still unfinished at the given moment.</summary>
        public static bool StartHoldsSweep(bool watchStartInFlight,DateTimeOffset lastWatchStartUtc,DateTimeOffset utcNow){
            return watchStartInFlight&&utcNow-lastWatchStartUtc<WatchStartGrace;
        }

        public static bool IsDue(
                bool watchQueryPresent,
                bool moveRunning,
                bool watchStartInFlight,
                DateTimeOffset lastInboxListingUtc,
                bool retryDue,
                DateTimeOffset utcNow){
            if(!watchQueryPresent||moveRunning||watchStartInFlight)return false;
            return retryDue||(utcNow-lastInboxListingUtc)>=SweepInterval;
        }
    }
}
