using System;
using System.Collections.Generic;
using System.Linq;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>
    /// One image of the patient's range, as the walk is built: its id, the patient it is filed
    /// under and its capture time. A structure of naked longs hides the one mistake the walk
    /// must not make: passing ticks where the id goes.
    /// </summary>
    public struct HistoryWalkEntry
    {
        public HistoryWalkEntry(long id, string patientKey, DateTime capturedAt)
        {
            Id = id;
            PatientKey = patientKey;
            CapturedAt = capturedAt;
        }

        public long Id { get; }

        /// <summary>The patient this image is filed under; empty when it has none.</summary>
        public string PatientKey { get; }

        public DateTime CapturedAt { get; }
    }

    /// <summary>Where one image stands in a walk: its patient's latest capture, its patient's group, its own capture and its id.</summary>
    public struct HistoryWalkKey
    {
        public HistoryWalkKey(long patientLatestTicks, long patientGroup, long capturedTicks, long id)
        {
            PatientLatestTicks = patientLatestTicks;
            PatientGroup = patientGroup;
            CapturedTicks = capturedTicks;
            Id = id;
        }

        public long PatientLatestTicks { get; }

        public long PatientGroup { get; }

        public long CapturedTicks { get; }

        public long Id { get; }
    }

    /// <summary>
    /// The order the current screen will speak in: patients by their latest capture, then by
    /// patient group, then each patient's images by capture time and id. The sort key is part
    /// of the row's data: it does not depend on where the walk has read up to, so a resumed
    /// walk puts each surviving row back at exactly the place a straight-through walk would
    /// have put it.
    /// </summary>
    public sealed class HistoryWalk
    {
        /// <summary>The rows of the walk, sorted in walk order.</summary>
        private readonly Item[] mItems;
        private int mPosition;

        private HistoryWalk(Item[] items, bool newestFirst, int position)
        {
            mItems = items;
            NewestFirst = newestFirst;
            mPosition = position;
        }

        private struct Item
        {
            internal Item(HistoryWalkKey key)
            {
                Key = key;
            }

            internal HistoryWalkKey Key { get; }
        }

        /// <summary>Builds the walk for a newest-first or oldest-first stretch, resuming after the given key when there is one. Rows repeated by the provider's paging are one image, ordered once; images sharing a capture stamp are ordered by id.</summary>
        public static HistoryWalk Create(IEnumerable<HistoryWalkEntry> entries, bool newestFirst, HistoryWalkKey? resumeAfter)
        {
            if (entries == null)
            {
                throw new ArgumentNullException(nameof(entries));
            }

            var rows = entries.GroupBy(entry => entry.Id).Select(group => group.First()).ToList();
            var patientLatest = HistoryOrder.LatestByPatient(rows, entry => entry.PatientKey, entry => entry.CapturedAt.Ticks);
            var groups = new Dictionary<string, long>(StringComparer.Ordinal);
            var items = new Item[rows.Count];
            for (int i = 0; i < rows.Count; i++)
            {
                var entry = rows[i];
                string key = entry.PatientKey ?? string.Empty;
                if (!groups.TryGetValue(key, out long group))
                {
                    group = HistoryOrder.GroupOf(key);
                    groups[key] = group;
                }

                items[i] = new Item(new HistoryWalkKey(patientLatest[key], group, entry.CapturedAt.Ticks, entry.Id));
            }

            var comparer = new ItemComparer(newestFirst);
            Array.Sort(items, comparer);
            int position = resumeAfter.HasValue ? FirstAfter(items, new Item(resumeAfter.Value), comparer) : 0;
            return new HistoryWalk(items, newestFirst, position);
        }

        private sealed class ItemComparer : IComparer<Item>
        {
            private readonly bool mNewestFirst;

            internal ItemComparer(bool newestFirst)
            {
                mNewestFirst = newestFirst;
            }

            public int Compare(Item x, Item y)
            {
                int by = y.Key.PatientLatestTicks.CompareTo(x.Key.PatientLatestTicks);
                if (by == 0)
                {
                    by = x.Key.PatientGroup.CompareTo(y.Key.PatientGroup);
                }

                if (by == 0)
                {
                    by = y.Key.CapturedTicks.CompareTo(x.Key.CapturedTicks);
                }

                if (by == 0)
                {
                    by = y.Key.Id.CompareTo(x.Key.Id);
                }

                return mNewestFirst ? by : -by;
            }
        }

        public bool NewestFirst { get; }

        public int Count => mItems.Length;

        public int Position => mPosition;

        public bool IsDone => mPosition >= mItems.Length;

        /// <summary>Every image the walk was built from, in the order it is to be shown, each with whether it has already been walked.</summary>
        public void VisitInOrder(Action<long, bool> visit)
        {
            for (int i = 0; i < mItems.Length; i++)
            {
                visit(mItems[i].Key.Id, i < mPosition);
            }
        }

        /// <summary>The capture time of the next unwalked image, or none when the walk is through.</summary>
        public DateTime? NextCaptured => IsDone ? null : new DateTime(mItems[mPosition].Key.CapturedTicks);

        /// <summary>The ids of the next unwalked images, in walk order but without advancing.</summary>
        public IReadOnlyList<long> Peek(int count)
        {
            int take = Math.Max(0, Math.Min(count, mItems.Length - mPosition));
            var ids = new long[take];
            for (int i = 0; i < take; i++)
            {
                ids[i] = mItems[mPosition + i].Key.Id;
            }

            return ids;
        }

        /// <summary>Advances the walk past the given image when it is found within <paramref name="lookahead"/> images of the current position. Returns the sort key the image landed on, or none when it was not found.</summary>
        public HistoryWalkKey? AdvancePast(long id, int lookahead)
        {
            int limit = Math.Min(mItems.Length, mPosition + Math.Max(0, lookahead));
            for (int i = mPosition; i < limit; i++)
            {
                if (mItems[i].Key.Id == id)
                {
                    mPosition = i + 1;
                    return mItems[i].Key;
                }
            }

            return null;
        }

        /// <summary>Walks past up to <paramref name="count"/> images. Returns the key the walk last reached, or none when nothing was skipped.</summary>
        public HistoryWalkKey? Skip(int count)
        {
            int more = Math.Max(0, Math.Min(count, mItems.Length - mPosition));
            if (more == 0)
            {
                return null;
            }

            mPosition += more;
            return mItems[mPosition - 1].Key;
        }

        /// <summary>Steps the walk back to an earlier position, and says where that lands: the key of the last walked image, or none at the start. A position that is not behind the current one leaves the walk where it is.</summary>
        public HistoryWalkKey? RewindTo(int position)
        {
            if (position < 0 || position >= mPosition)
            {
                return mPosition == 0 ? null : mItems[mPosition - 1].Key;
            }

            mPosition = position;
            return position == 0 ? null : mItems[position - 1].Key;
        }

        /// <summary>A new walk of the rows not yet walked whose capture stamp falls in [fromTicks, toTicks), in this walk's order, minus the ids <paramref name="leaveOut"/> rejects. This walk's own state is never touched.</summary>
        public HistoryWalk AheadCapturedIn(long fromTicks, long toTicks, Func<long, bool> leaveOut)
        {
            var kept = new List<Item>();
            for (int i = mPosition; i < mItems.Length; i++)
            {
                var key = mItems[i].Key;
                if (key.CapturedTicks >= fromTicks && key.CapturedTicks < toTicks && leaveOut?.Invoke(key.Id) != true)
                {
                    kept.Add(mItems[i]);
                }
            }

            return new HistoryWalk(kept.ToArray(), NewestFirst, 0);
        }

        /// <summary>The rows put in the order of <paramref name="ids"/>, matched by id: each id yields at most one row, repeated rows are kept once, and ids with no row are skipped.</summary>
        public static List<T> InWalkOrder<T>(IEnumerable<T> rows, Func<T, long> idOf, IReadOnlyList<long> ids)
        {
            if (idOf == null)
            {
                throw new ArgumentNullException(nameof(idOf));
            }

            var byId = new Dictionary<long, T>();
            foreach (T row in rows ?? Enumerable.Empty<T>())
            {
                if (row != null && !byId.ContainsKey(idOf(row)))
                {
                    byId[idOf(row)] = row;
                }
            }

            var ordered = new List<T>(byId.Count);
            foreach (long id in ids ?? Array.Empty<long>())
            {
                if (byId.TryGetValue(id, out T row))
                {
                    ordered.Add(row);
                    byId.Remove(id);
                }
            }

            return ordered;
        }

        /// <summary>The first entry that sorts after the key under the walk's own order: any below it were walked before.</summary>
        private static int FirstAfter(Item[] items, Item key, IComparer<Item> comparer)
        {
            int low = 0;
            int high = items.Length;
            while (low < high)
            {
                int mid = low + ((high - low) / 2);
                if (comparer.Compare(items[mid], key) <= 0)
                {
                    low = mid + 1;
                }
                else
                {
                    high = mid;
                }
            }

            return low;
        }
    }
}
