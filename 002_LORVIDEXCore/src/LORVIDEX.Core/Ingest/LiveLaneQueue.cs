using System;
using System.Collections.Generic;
using System.Threading;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>
    /// One folder the live scanner has handed to the save lane: its path, the claim it holds,
    /// and when it was queued.
    /// </summary>
    public sealed class LiveLaneItem
    {
        public string Path { get; set; }

        public string ClaimKey { get; set; }

        /// <summary>
        /// When it was queued (UTC ticks). Lets the idle timer tell items queued since a given
        /// moment from older ones.
        /// </summary>
        public long QueuedUtcTicks { get; set; }
    }

    /// <summary>
    /// What the live save lane has agreed to save, waiting its turn: a plain first-in, first-out
    /// queue that holds each folder path at most once.
    /// </summary>
    public sealed class LiveLaneQueue
    {
        private readonly LinkedList<LiveLaneItem> mItems = new LinkedList<LiveLaneItem>();
        private readonly object mLock = new object();
        private int mRunning;

        /// <summary>Queues a folder for saving unless it is already waiting. True when queued.</summary>
        public bool Enqueue(string path, string claimKey, long queuedUtcTicks)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            lock (mLock)
            {
                foreach (LiveLaneItem item in mItems)
                {
                    if (string.Equals(item.Path, path, StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }

                mItems.AddLast(new LiveLaneItem
                {
                    Path = path,
                    ClaimKey = claimKey ?? string.Empty,
                    QueuedUtcTicks = queuedUtcTicks
                });
                return true;
            }
        }

        public bool TryDequeue(out LiveLaneItem item)
        {
            lock (mLock)
            {
                if (mItems.Count == 0)
                {
                    item = null;
                    return false;
                }

                item = mItems.First.Value;
                mItems.RemoveFirst();
                return true;
            }
        }

        /// <summary>
        /// Takes a folder out of the queue wherever it sits in it. True when it was there.
        /// </summary>
        public bool Forget(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            lock (mLock)
            {
                for (LinkedListNode<LiveLaneItem> node = mItems.First; node != null; node = node.Next)
                {
                    if (string.Equals(node.Value.Path, path, StringComparison.OrdinalIgnoreCase))
                    {
                        mItems.Remove(node);
                        return true;
                    }
                }

                return false;
            }
        }

        public void Clear()
        {
            lock (mLock)
            {
                mItems.Clear();
            }
        }

        public int Count
        {
            get
            {
                lock (mLock)
                {
                    return mItems.Count;
                }
            }
        }

        public void BeginSave()
        {
            Interlocked.Increment(ref mRunning);
        }

        public void EndSave()
        {
            if (Interlocked.Decrement(ref mRunning) < 0)
            {
                Interlocked.Exchange(ref mRunning, 0);
            }
        }

        /// <summary>
        /// The lane's save pipeline is touching a sidecar right now. The idle timer has to
        /// look at this too, not only at the queue.
        /// </summary>
        public bool IsSaving
        {
            get { return Volatile.Read(ref mRunning) > 0; }
        }

        public bool HasWork
        {
            get { return IsSaving || Count > 0; }
        }

        /// <summary>A save is running, or an item was queued at or after the given moment.</summary>
        public bool HasWorkSince(long notBeforeUtcTicks)
        {
            if (IsSaving)
            {
                return true;
            }

            lock (mLock)
            {
                foreach (LiveLaneItem item in mItems)
                {
                    if (item.QueuedUtcTicks >= notBeforeUtcTicks)
                    {
                        return true;
                    }
                }

                return false;
            }
        }
    }
}
