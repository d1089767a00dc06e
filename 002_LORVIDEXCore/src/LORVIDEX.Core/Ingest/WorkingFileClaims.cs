using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>
    /// Who on this PC is mid-way through pulling a file. The scan asks this before it moves a file,
    /// so a file one lane is still writing is not taken from under it.
    /// </summary>
    public sealed class WorkingFileClaims
    {
        private readonly HashSet<string> mHeld = new HashSet<string>(StringComparer.Ordinal);
        private readonly object mLock = new object();

        public bool TryClaim(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }

            lock (mLock)
            {
                return mHeld.Add(key);
            }
        }

        public void Release(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return;
            }

            lock (mLock)
            {
                mHeld.Remove(key);
            }
        }

        /// <summary>Held by anyone right now; the scan asks this before it moves a file.</summary>
        public bool IsClaimed(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }

            lock (mLock)
            {
                return mHeld.Contains(key);
            }
        }

        /// <summary>How many files are mid-way through right now.</summary>
        public int Count
        {
            get
            {
                lock (mLock)
                {
                    return mHeld.Count;
                }
            }
        }
    }
}
