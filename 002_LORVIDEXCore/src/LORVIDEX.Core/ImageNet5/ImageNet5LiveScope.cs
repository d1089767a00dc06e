using System;

using LORVIDEX.Core.OptosLocal;

namespace LORVIDEX.Core.ImageNet5
{
    /// <summary>
    /// Which ImageNet5 rows a live acquisition should pick up.
    ///
    /// A row captured after acquisition started watching is always in scope; anything older
    /// has to fall inside the backfill window.
    /// </summary>
    public static class ImageNet5LiveScope
    {
        /// <summary>
        /// Slack for clock granularity and skew between the capture time and the time
        /// watching started.
        /// </summary>
        public static readonly TimeSpan NewRowSlack = TimeSpan.FromHours(1);

        /// <summary>
        /// How far from now a row's capture time may lie for a missing file to still be
        /// checked for.
        /// </summary>
        public static readonly TimeSpan RecentRowAge = TimeSpan.FromHours(24);

        /// <summary>
        /// True when ImageNet5 captured this scan after acquisition had started watching,
        /// allowing for <see cref="NewRowSlack"/>.
        /// </summary>
        public static bool IsNewSinceWatching(DateTime? capturedLocal, DateTime? watchingSinceLocal)
        {
            if (!capturedLocal.HasValue || !watchingSinceLocal.HasValue)
            {
                return false;
            }

            var fromTicks = watchingSinceLocal.Value.Ticks - NewRowSlack.Ticks;
            return fromTicks <= DateTime.MinValue.Ticks
                ? true
                : capturedLocal.Value.Ticks >= fromTicks;
        }

        /// <param name="isBackfill">A backfill pass re-examines history and must stay inside
        /// the window even for rows this acquisition has never seen.</param>
        public static bool InScope(
            bool isBackfill,
            DateTime? capturedLocal,
            OptosLocalBackfillWindow window,
            long nowLocalTicks,
            DateTime? watchingSinceLocal)
        {
            if (!capturedLocal.HasValue)
            {
                return false;
            }

            if (!isBackfill && IsNewSinceWatching(capturedLocal, watchingSinceLocal))
            {
                return true;
            }

            return window != null && window.Includes(capturedLocal.Value, nowLocalTicks);
        }

        /// <summary>
        /// True when a row whose file is still absent is owed another file check: it is new
        /// since watching started, or it was captured within <see cref="RecentRowAge"/> of now.
        /// </summary>
        public static bool MissingFileIsOwed(
            bool isBackfill,
            DateTime? capturedLocal,
            DateTime nowLocal,
            DateTime? watchingSinceLocal)
        {
            if (!capturedLocal.HasValue)
            {
                return false;
            }

            if (!isBackfill && IsNewSinceWatching(capturedLocal, watchingSinceLocal))
            {
                return true;
            }

            var age = nowLocal - capturedLocal.Value;
            return age >= -RecentRowAge && age <= RecentRowAge;
        }

        /// <summary>
        /// As above, but a row whose file was already saved is never owed a check.
        /// </summary>
        public static bool MissingFileIsOwed(
            bool isBackfill,
            DateTime? capturedLocal,
            DateTime nowLocal,
            DateTime? watchingSinceLocal,
            bool alreadySaved)
        {
            return !alreadySaved && MissingFileIsOwed(isBackfill, capturedLocal, nowLocal, watchingSinceLocal);
        }

        /// <summary>
        /// The time watching is taken to have started on a handler upgrade: the earliest
        /// recorded walk start, or now when no walk start was recorded.
        /// </summary>
        /// <param name="photoWalkStartedUtcTicks">The photo walk's recorded start, or null when
        /// none was ever recorded.</param>
        /// <param name="octWalkStartedUtcTicks">The oct walk's, likewise.</param>
        public static long WatchingSinceForUpgrade(
            long? photoWalkStartedUtcTicks,
            long? octWalkStartedUtcTicks,
            long nowUtcTicks)
        {
            var watchingSince = nowUtcTicks;
            if (photoWalkStartedUtcTicks.HasValue && photoWalkStartedUtcTicks.Value > 0)
            {
                watchingSince = Math.Min(watchingSince, photoWalkStartedUtcTicks.Value);
            }

            if (octWalkStartedUtcTicks.HasValue && octWalkStartedUtcTicks.Value > 0)
            {
                watchingSince = Math.Min(watchingSince, octWalkStartedUtcTicks.Value);
            }

            return watchingSince;
        }
    }
}
