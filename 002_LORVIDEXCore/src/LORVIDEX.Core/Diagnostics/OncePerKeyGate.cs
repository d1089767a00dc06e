using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.Diagnostics
{
    /// <summary>
    /// The outcome of <see cref="OncePerKeyGate.Offer"/>.
    /// </summary>
    public enum OncePerKeyOffer
    {
        First,
        Held,
        Refused,
    }

    public sealed class OncePerKeyGate
    {
        public const int DefaultCapacity = 2000;

        private readonly HashSet<string> mSeen;
        private readonly object mLock = new object();
        private bool mRefusedWhileFull;
        private bool mFullSignalTaken;

        public OncePerKeyGate()
            : this(DefaultCapacity, StringComparer.OrdinalIgnoreCase)
        {
        }

        public OncePerKeyGate(int capacity)
            : this(capacity, StringComparer.OrdinalIgnoreCase)
        {
        }

        public OncePerKeyGate(int capacity, IEqualityComparer<string> comparer)
        {
            if (capacity < 1) throw new ArgumentOutOfRangeException("capacity");

            Capacity = capacity;
            mSeen = new HashSet<string>(comparer ?? StringComparer.OrdinalIgnoreCase);
        }

        public int Capacity { get; private set; }

        /// <summary>
        /// True the first time a key is seen, false on every later call, and for every key refused once
        /// the gate is full. Callers that must distinguish a held key from a refused one use <see cref="Offer"/>.
        /// </summary>
        public bool First(string key)
        {
            string Key = key ?? string.Empty;

            lock (mLock)
            {
                if (mSeen.Contains(Key)) return false;

                if (mSeen.Count >= Capacity)
                {
                    mRefusedWhileFull = true;
                    return false;
                }

                mSeen.Add(Key);
                return true;
            }
        }

        /// <summary>
        /// Like <see cref="First"/>, but tells a key that is already held apart from one that a full gate refused.
        /// </summary>
        public OncePerKeyOffer Offer(string key)
        {
            string Key = key ?? string.Empty;

            lock (mLock)
            {
                if (mSeen.Contains(Key)) return OncePerKeyOffer.Held;

                if (mSeen.Count >= Capacity)
                {
                    mRefusedWhileFull = true;
                    return OncePerKeyOffer.Refused;
                }

                mSeen.Add(Key);
                return OncePerKeyOffer.First;
            }
        }

        public bool Contains(string key)
        {
            lock (mLock) return mSeen.Contains(key ?? string.Empty);
        }

        public void Release(string key)
        {
            lock (mLock) mSeen.Remove(key ?? string.Empty);
        }

        public bool IsFull
        {
            get { lock (mLock) return mSeen.Count >= Capacity; }
        }

        /// <summary>
        /// Returns true once, after a key has been refused while the gate was full. This tells the caller that the
        /// once-per-key guarantee no longer holds.
        /// </summary>
        public bool TryTakeFullSignal()
        {
            lock (mLock)
            {
                if (!mRefusedWhileFull || mFullSignalTaken) return false;

                mFullSignalTaken = true;

                return true;
            }
        }

        public int Count
        {
            get { lock (mLock) return mSeen.Count; }
        }
    }
}
