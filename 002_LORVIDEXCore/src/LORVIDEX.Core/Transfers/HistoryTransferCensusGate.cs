using System;

namespace LORVIDEX.Core.Transfers
{
    /// <summary>
    /// When a connector counts its history transfer (the census that reads the source's whole list): one census
    /// at a time, at most every <see cref="Every"/>, sooner when the caller says it must (a walk starting or
    /// just ended) or when the number of owed rows holding the end changed since the last census.
    /// </summary>
    public sealed class HistoryTransferCensusGate
    {
        /// <summary>The shortest time between two censuses nobody asked for.</summary>
        public static readonly TimeSpan Every = TimeSpan.FromMinutes(10);

        private readonly object mLock = new object();
        private bool mRunning;
        private long mNextDueUtcTicks;
        private int mHoldsEndCount = -1;

        /// <summary>The numbers of the last census that finished, or null.</summary>
        public HistoryTransferRecord LastNumbers { get { lock (mLock) return mLastNumbers; } }
        private HistoryTransferRecord mLastNumbers;

        /// <summary>True while a census runs.</summary>
        public bool IsRunning { get { lock (mLock) return mRunning; } }

        /// <summary>Starts a census when none runs and one is due; the caller then ends it with <see cref="End"/>.</summary>
        /// <param name="force">A census is wanted now (a walk starts or has just ended).</param>
        /// <param name="holdsEndCount">Owed rows holding the end of the walk, or -1 when not counted.</param>
        public bool TryBegin(bool force, long nowUtcTicks, int holdsEndCount)
        {
            lock (mLock)
            {
                if (mRunning)
                    return false;
                bool endMoved = holdsEndCount >= 0 && holdsEndCount != mHoldsEndCount;
                if (!force && !endMoved && nowUtcTicks < mNextDueUtcTicks)
                    return false;
                mRunning = true;
                if (holdsEndCount >= 0)
                    mHoldsEndCount = holdsEndCount;
                mNextDueUtcTicks = nowUtcTicks + Every.Ticks;
                return true;
            }
        }

        /// <summary>The census counted these numbers.</summary>
        public void NoteNumbers(HistoryTransferRecord record)
        {
            lock (mLock)
                mLastNumbers = record;
        }

        /// <summary>The census failed: the numbers are not known, and the owed count is asked again next time.</summary>
        public void NoteFailed()
        {
            lock (mLock)
                mHoldsEndCount = -1;
        }

        /// <summary>The census is over (counted or failed).</summary>
        public void End()
        {
            lock (mLock)
                mRunning = false;
        }
    }
}
