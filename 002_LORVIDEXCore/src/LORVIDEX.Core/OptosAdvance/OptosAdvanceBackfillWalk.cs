using System;
using System.Collections.Generic;
using System.Linq;

namespace LORVIDEX.Core.OptosAdvance
{
    /// <summary>
    /// One entry of a backfill walk, reduced to the ordering fields.
    /// </summary>
    public readonly struct OptosAdvanceBackfillEntry
    {
        public OptosAdvanceBackfillEntry(long id, DateTime capturedAt)
        {
            Id = id;
            CapturedAt = capturedAt;
        }

        public long Id { get; }

        public DateTime CapturedAt { get; }
    }

    /// <summary>
    /// A backfill walk's cursor, so an interrupted walk can resume instead of restarting. The walk order is the
    /// capture time with the entry id as a tiebreaker, so it is total even when several entries share a timestamp.
    /// </summary>
    public readonly struct OptosAdvanceBackfillKey
    {
        public OptosAdvanceBackfillKey(long capturedTicks, long id)
        {
            CapturedTicks = capturedTicks;
            Id = id;
        }

        public long CapturedTicks { get; }

        public long Id { get; }
    }

    /// <summary>
    /// The backfill's history walk, detached from any reader or device. The walk is an ordered list copied up
    /// front; everything after that is in-memory work.
    /// </summary>
    public sealed class OptosAdvanceBackfillWalk
    {
        private readonly OptosAdvanceBackfillEntry[] mEntries;
        private int mPosition;

        private OptosAdvanceBackfillWalk(OptosAdvanceBackfillEntry[] entries, bool newestFirst, int position)
        {
            mEntries = entries;
            NewestFirst = newestFirst;
            mPosition = position;
        }

        /// <summary>
        /// The walk over `entries`, ordered by capture time with the id as a tiebreaker, optionally resuming
        /// strictly after `resumeAfter`.
        /// <para>
        /// Resuming binary-searches for the first entry strictly after `resumeAfter`, so the result is the
        /// remainder of this ordering whatever order `entries` happened to arrive in.
        /// </para>
        /// </summary>
        public static OptosAdvanceBackfillWalk Create(
            IEnumerable<OptosAdvanceBackfillEntry> entries,
            bool newestFirst,
            OptosAdvanceBackfillKey? resumeAfter)
        {
            if (entries == null)
            {
                throw new ArgumentNullException(nameof(entries));
            }
            var comparer = new WalkComparer(newestFirst);
            // Dedupe by Id before sorting, keeping the first entry seen for each id.
            var ordered = entries.GroupBy(entry => entry.Id).Select(group => group.First()).ToArray();
            Array.Sort(ordered, comparer);
            var position = 0;
            if (resumeAfter is OptosAdvanceBackfillKey resume)
            {
                var key = new OptosAdvanceBackfillEntry(resume.Id, new DateTime(resume.CapturedTicks));
                position = FirstAfter(ordered, key, comparer);
            }
            return new OptosAdvanceBackfillWalk(ordered, newestFirst, position);
        }

        /// <summary>True if the walk is newest-first; false for oldest-first.</summary>
        public bool NewestFirst { get; }

        /// <summary>All ids, in walk order.</summary>
        public int Count => mEntries.Length;

        /// <summary>How many ids sit behind the cursor — the index of the next unconsumed id.</summary>
        public int Position => mPosition;

        public bool IsDone => mPosition >= mEntries.Length;

        /// <summary>
        /// The next `count` ids in walk order, without moving the cursor.
        /// </summary>
        public IReadOnlyList<long> Peek(int count)
        {
            int take = Math.Max(0, Math.Min(count, mEntries.Length - mPosition));
            var result = new long[take];
            for (int i = 0; i < take; i++)
            {
                result[i] = mEntries[mPosition + i].Id;
            }
            return result;
        }

        /// <summary>
        /// Moves the cursor just past `id` if it is among the next `lookahead` entries.
        /// </summary>
        /// <returns>The key of the entry moved past, or null when `id` is not within the lookahead.</returns>
        public OptosAdvanceBackfillKey? AdvancePast(long id, int lookahead)
        {
            var end = Math.Min(mEntries.Length, mPosition + Math.Max(0, lookahead));
            for (var i = mPosition; i < end; i++)
            {
                if (mEntries[i].Id != id)
                {
                    continue;
                }
                mPosition = i + 1;
                return KeyOf(mEntries[i]);
            }
            return default;
        }

        /// <summary>Moves past the next `count` ids unsent.</summary>
        /// <returns>The last skipped entry's key, or null when there were none.</returns>
        public OptosAdvanceBackfillKey? Skip(int count)
        {
            int take = Math.Max(0, Math.Min(count, mEntries.Length - mPosition));
            if (take == 0)
            {
                return default;
            }
            mPosition += take;
            return KeyOf(mEntries[mPosition - 1]);
        }

        /// <summary>
        /// The given ids' rows, one each in `ids`'s own order, dropping any id with no matching row. Null rows are
        /// ignored; when several rows share an id, the first one wins.
        /// </summary>
        public static List<OptosAdvanceIndexRow> InWalkOrder(IEnumerable<OptosAdvanceIndexRow> rows, IReadOnlyList<long> ids)
        {
            var byId = new Dictionary<long, OptosAdvanceIndexRow>();
            foreach (var row in rows ?? Enumerable.Empty<OptosAdvanceIndexRow>())
            {
                if (row == null)
                {
                    continue;
                }
                if (!byId.ContainsKey(row.Id))
                {
                    byId[row.Id] = row;
                }
            }
            var ordered = new List<OptosAdvanceIndexRow>(byId.Count);
            foreach (var id in ids ?? new long[0])
            {
                if (byId.TryGetValue(id, out var row))
                {
                    ordered.Add(row);
                    byId.Remove(id);
                }
            }
            return ordered;
        }

        private static OptosAdvanceBackfillKey KeyOf(OptosAdvanceBackfillEntry entry)
        {
            return new OptosAdvanceBackfillKey(entry.CapturedAt.Ticks, entry.Id);
        }

        /// <summary>
        /// The index of the first element that sorts strictly after `key` — the walk's remainder
        /// `ordered[position..]`.
        /// </summary>
        private static int FirstAfter(OptosAdvanceBackfillEntry[] ordered, OptosAdvanceBackfillEntry key, WalkComparer comparer)
        {
            var lo = 0;
            var hi = ordered.Length;
            while (lo < hi)
            {
                var mid = lo + (hi - lo) / 2;
                if (comparer.Compare(ordered[mid], key) <= 0)
                {
                    lo = mid + 1;
                }
                else
                {
                    hi = mid;
                }
            }
            return lo;
        }

        /// <summary>
        /// The walk's total order: `CapturedAt` ascending with ties broken by ascending `Id`, the whole order
        /// reversed when newest-first.
        /// </summary>
        private sealed class WalkComparer : IComparer<OptosAdvanceBackfillEntry>
        {
            private readonly bool mNewestFirst;

            internal WalkComparer(bool newestFirst)
            {
                mNewestFirst = newestFirst;
            }

            public int Compare(OptosAdvanceBackfillEntry x, OptosAdvanceBackfillEntry y)
            {
                var byTime = x.CapturedAt.Ticks.CompareTo(y.CapturedAt.Ticks);
                var byId = x.Id.CompareTo(y.Id);
                var result = byTime != 0 ? byTime : byId;
                return mNewestFirst ? -result : result;
            }
        }
    }
}
