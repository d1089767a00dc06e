using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace LORVIDEX.Core.Identity
{
    /// <summary>
    /// A small keyed pacer for diagnostic output. Nothing is suppressed by volume,
    /// only by repetition: a key that asks again before its window has elapsed is
    /// declined, and the next line for that key carries how many were declined.
    ///
    /// The store is bounded: slots are recycled from one shared pool, least recently
    /// used first, so an entry can be lost and its line printed again, but the memory
    /// cost stays fixed. Thread-safe.
    /// </summary>
    public sealed class LogSlotThrottle
    {
        public const int DefaultCapacity = 256;

        /// <summary>
        /// How many distinct source peers one host may claim a window for. Per
        /// (peer, context) keying alone grows without bound: a peer that opens a
        /// fresh source port per request makes a fresh key each time.
        /// </summary>
        public const int DefaultPeersPerHostWindow = 6;

        public const string HostKeyPrefix = "host|";

        private readonly int mCapacity;
        private readonly int mPeersPerHostWindow;
        private readonly Func<TimeSpan> mNow;
        private readonly object mLock = new object();

        private readonly Dictionary<string, LinkedListNode<Slot>> mSlots =
            new Dictionary<string, LinkedListNode<Slot>>(StringComparer.Ordinal);
        private readonly LinkedList<Slot> mOrder = new LinkedList<Slot>();

        public LogSlotThrottle()
            : this(DefaultCapacity, null)
        {
        }

        public LogSlotThrottle(int capacity, Func<TimeSpan> now, int peersPerHostWindow = DefaultPeersPerHostWindow)
        {
            if (capacity < 1)
                throw new ArgumentOutOfRangeException("capacity");
            if (peersPerHostWindow < 1)
                throw new ArgumentOutOfRangeException("peersPerHostWindow");
            mCapacity = capacity;
            mPeersPerHostWindow = peersPerHostWindow;
            mNow = now ?? (() => TimeSpan.FromSeconds(Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency));
        }

        public int Count
        {
            get
            {
                lock (mLock)
                {
                    return mSlots.Count;
                }
            }
        }

        /// <summary>
        /// Claims the slot for this key. Returns false while the key is cooling down;
        /// otherwise stamps it now, hands back how many decisions its last printed
        /// line declined, and resets that count.
        /// </summary>
        public bool TryClaim(string key, TimeSpan window, out int suppressedSinceLastLine)
        {
            suppressedSinceLastLine = 0;
            string safeKey = key ?? string.Empty;
            TimeSpan now = mNow();

            lock (mLock)
            {
                LinkedListNode<Slot> node;
                if (mSlots.TryGetValue(safeKey, out node))
                {
                    if (now - node.Value.LastClaim < window)
                    {
                        node.Value.Suppressed++;
                        return false;
                    }
                    suppressedSinceLastLine = node.Value.Suppressed;
                    Touch(node);
                }
                else
                {
                    node = AddLocked(new Slot { Key = safeKey });
                }

                node.Value.LastClaim = now;
                node.Value.Suppressed = 0;
                return true;
            }
        }

        /// <summary>
        /// The whole "printed once per host" answer in one place. A fresh host window
        /// and a new peer inside an open one both print.
        ///
        /// Once the distinct-peer cap is reached the host window stops admitting and
        /// its declined decisions accrue to the host key; the next line there says how
        /// many.
        /// </summary>
        public bool TryClaimHost(string remoteHost, string peer, TimeSpan hostWindow, out int newAesFromHostSuppressed)
        {
            return TryClaimHost(remoteHost, peer, hostWindow, 0, out newAesFromHostSuppressed);
        }

        /// <summary>
        /// A per-key suppression from the caller is folded into the host key when the
        /// host declines, so that count is reported with the next host line.
        /// </summary>
        public bool TryClaimHost(string remoteHost, string peer, TimeSpan hostWindow, int keySuppressed, out int newAesFromHostSuppressed)
        {
            newAesFromHostSuppressed = 0;
            if (string.IsNullOrWhiteSpace(remoteHost))
                return true; // no host to require once per

            string key = HostKeyPrefix + remoteHost.Trim();
            string safePeer = peer ?? string.Empty;
            TimeSpan now = mNow();

            lock (mLock)
            {
                LinkedListNode<Slot> node;
                if (mSlots.TryGetValue(key, out node) && now - node.Value.LastClaim < hostWindow)
                {
                    HashSet<string> seen = node.Value.Peers;
                    if (seen.Contains(safePeer))
                        return true;

                    if (seen.Count < mPeersPerHostWindow)
                    {
                        seen.Add(safePeer);
                        return true;
                    }

                    node.Value.Suppressed += 1 + Math.Max(0, keySuppressed);
                    return false;
                }

                if (node == null)
                {
                    node = AddLocked(new Slot { Key = key });
                }
                else
                {
                    newAesFromHostSuppressed = node.Value.Suppressed;
                    Touch(node);
                }

                node.Value.LastClaim = now;
                node.Value.Suppressed = 0;
                node.Value.Peers = new HashSet<string>(StringComparer.Ordinal) { safePeer };
                return true;
            }
        }

        /// <summary>Caller holds <see cref="mLock"/>. Drops the least recently used key when full.</summary>
        private LinkedListNode<Slot> AddLocked(Slot slot)
        {
            while (mSlots.Count >= mCapacity && mOrder.First != null)
            {
                mSlots.Remove(mOrder.First.Value.Key);
                mOrder.RemoveFirst();
            }

            LinkedListNode<Slot> node = mOrder.AddLast(slot);
            mSlots[slot.Key] = node;
            return node;
        }

        /// <summary>Caller holds <see cref="mLock"/>. A keyed update counts as use; shedding is LRU, not insertion order.</summary>
        private void Touch(LinkedListNode<Slot> node)
        {
            mOrder.Remove(node);
            mOrder.AddLast(node);
        }

        private sealed class Slot
        {
            public string Key;
            public TimeSpan LastClaim;
            public int Suppressed;
            public HashSet<string> Peers;
        }
    }
}
