using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.Queueing
{
    /// <summary>
    /// Whole hours (floored) between a record's CreatedDate and "now". This shows
    /// how long an already-stored, unresolved record has been waiting.
    /// </summary>
    public static class QueueRecordAge
    {
        /// <summary>
        /// Floor of (nowUtc - created) in whole hours. Never negative: clock skew
        /// (or a record stamped slightly in the future) floors to zero rather than
        /// surfacing a nonsense negative age.
        /// </summary>
        public static int WholeHours(DateTimeOffset created, DateTimeOffset nowUtc)
        {
            var span = nowUtc - created;
            if (span <= TimeSpan.Zero)
                return 0;
            return (int)Math.Floor(span.TotalHours);
        }

        /// <summary>
        /// Whole hours for the oldest (earliest) created timestamp in the sequence, or
        /// null if the sequence is empty. Lets a caller describe a quarantined backlog
        /// by how long it has been stuck — the oldest item is the one to worry about —
        /// without committing to a pluralization or message wording here (that stays a
        /// caller concern).
        /// </summary>
        public static int? OldestWholeHours(IEnumerable<DateTimeOffset> created, DateTimeOffset nowUtc)
        {
            if (created == null)
                return null;

            DateTimeOffset? oldest = null;
            foreach (var value in created)
            {
                if (oldest == null || value < oldest.Value)
                    oldest = value;
            }

            if (oldest == null)
                return null;

            return WholeHours(oldest.Value, nowUtc);
        }
    }
}
