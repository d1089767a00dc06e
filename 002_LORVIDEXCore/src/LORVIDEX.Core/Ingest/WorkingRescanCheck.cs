using System; using System.Collections.Generic; using System.Collections.Concurrent; using System.IO; using System.Text; using System.Linq;
using System.Globalization; using System.Threading; using System.Threading.Tasks;

namespace LORVIDEX.Core.Ingest {

    /// <summary>What a working-folder file looks like to the sweep: nothing wrong, a leftover
    /// worth verifying again, or one no completed pass has walked since it arrived.</summary>
    public static class WorkingRescanCheck {
        /// <summary>How far past the folder's last completed pass a leftover is taken back
        /// through it.</summary>
        public static readonly TimeSpan LeftoverRescanInterval=TimeSpan.FromMinutes(10);

        /// <summary>Classifies one working file. <paramref name="lastPassCompletedUtc"/> is
        /// the folder's heartbeat, stamped at the end of a completed pass.</summary>
        public static WorkingFileStaleness Classify(
                DateTime createdUtc,
                DateTime lastPassCompletedUtc,
                TimeSpan agedFileAge,
                DateTime utcNow){
            // A file younger than the aged-file age stays untouched.
            if(createdUtc>utcNow-agedFileAge)return WorkingFileStaleness.None;
            // No pass has completed since the file arrived.
            if(lastPassCompletedUtc<createdUtc)return WorkingFileStaleness.Stranded;
            // Created before the last pass: re-walk it, but not often.
            if((utcNow-lastPassCompletedUtc)<LeftoverRescanInterval)return WorkingFileStaleness.None;
            return WorkingFileStaleness.Leftover;
        }
    }
}
