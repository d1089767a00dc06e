using System;

namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>
    /// When the active pool is re-listed and how often the index is persisted (TB-ING.15). The
    /// active pool is re-listed on demand, on its first poll, after a pool-folder move, or once its
    /// restat interval has passed; forced re-listings after a move are spaced out.
    /// <para>
    /// This is a passive freshness detector over the store's own directories, never a product
    /// ingest trigger and never a reason to open a database.
    /// </para>
    /// </summary>
    public static class HeyexPoolRefreshPolicy
    {
        /// <summary>
        /// Full re-stat interval for the active pool (TB-ING.15).
        /// </summary>
        public static readonly TimeSpan ActivePoolRestatInterval = TimeSpan.FromSeconds(90);

        /// <summary>
        /// Minimum spacing between the forced active-pool listings a pool-folder move earns (TB-ING.15).
        /// </summary>
        public static readonly TimeSpan PoolMovedRelistSpacing = TimeSpan.FromSeconds(30);

        /// <summary>Base index-persist interval; large indexes space out up to the cap.</summary>
        public static readonly TimeSpan BasePersistInterval = TimeSpan.FromSeconds(30);

        /// <summary>Cap on the index-persist spacing.</summary>
        public static readonly TimeSpan MaxIndexPersistInterval = TimeSpan.FromMinutes(5);

        /// <summary>Row count at which <see cref="BasePersistInterval"/> applies; spacing grows linearly above it.</summary>
        public const int IndexPersistBaseRows = 10000;

        /// <summary>
        /// Whether a poll must re-enumerate the active pool, bounding own-session scavenger load.
        /// </summary>
        public static bool ShouldRestatActivePool(bool force, bool firstForThisPool, long nowUtcTicks, long nextDueUtcTicks)
        {
            return ShouldRestatActivePool(force, firstForThisPool, nowUtcTicks, nextDueUtcTicks, false);
        }

        /// <summary>
        /// As above, plus a pool-folder move recorded since the last listing of this pool (TB-ING.15):
        /// the moved pool's next listing is due now.
        /// </summary>
        public static bool ShouldRestatActivePool(bool force, bool firstForThisPool, long nowUtcTicks,
                                                  long nextDueUtcTicks, bool poolFolderMoved)
        {
            return force || firstForThisPool || poolFolderMoved || nowUtcTicks >= nextDueUtcTicks;
        }

        /// <summary>
        /// Whether a pool-folder move (TB-ING.15) earns a forced active-pool listing now: at most one
        /// per <see cref="PoolMovedRelistSpacing"/>, and always when the pool was never listed.
        /// </summary>
        public static bool MayRelistForPoolMove(long nowUtcTicks, long lastRestatUtcTicks)
        {
            return lastRestatUtcTicks <= 0 || nowUtcTicks - lastRestatUtcTicks >= PoolMovedRelistSpacing.Ticks;
        }

        /// <summary>
        /// Index-persist spacing for an index of the given size: the base interval up to the base row
        /// count, growing linearly above it, capped at <see cref="MaxIndexPersistInterval"/>.
        /// </summary>
        public static TimeSpan IndexPersistInterval(int rows)
        {
            if (rows <= IndexPersistBaseRows) return BasePersistInterval;

            double seconds = BasePersistInterval.TotalSeconds * rows / IndexPersistBaseRows;
            return seconds >= MaxIndexPersistInterval.TotalSeconds
                ? MaxIndexPersistInterval
                : TimeSpan.FromSeconds(seconds);
        }
    }
}
