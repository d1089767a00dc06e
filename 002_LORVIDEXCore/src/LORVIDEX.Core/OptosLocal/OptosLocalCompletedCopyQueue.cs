using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.OptosLocal
{
    /// <summary>
    /// In-memory hand-off from the copy finalizer to the runner's ledger persistence: a
    /// finished copy waits here until the next persist writes its row.
    /// </summary>
    public sealed class OptosLocalCompletedCopyQueue
    {
        private readonly object mLock = new object();
        private readonly List<OptosLocalCompletedCopy> mItems = new List<OptosLocalCompletedCopy>();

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

        public void Enqueue(OptosLocalCompletedCopy copy)
        {
            if (copy == null)
                throw new ArgumentNullException("copy");
            lock (mLock)
            {
                mItems.Add(copy);
            }
        }

        public void Clear()
        {
            lock (mLock)
            {
                mItems.Clear();
            }
        }

        /// <summary>
        /// Same-store drain for the runner: entries filed under a different store root are
        /// dropped and counted in <paramref name="droppedOtherStore"/>.
        /// </summary>
        public int DrainInto(
            OptosLocalSeenLedger ledger,
            long nowUtcTicks,
            string currentStorePath,
            out int droppedOtherStore)
        {
            if (ledger == null)
                throw new ArgumentNullException("ledger");

            int dropped = 0;
            int written = Drain(delegate(OptosLocalCompletedCopy copy)
            {
                if (!copy.IsFromStore(currentStorePath))
                {
                    dropped++;
                    return false;
                }
                return WriteRow(ledger, copy, nowUtcTicks);
            });
            droppedOtherStore = dropped;
            return written;
        }

        /// <summary>
        /// Processes the batch and returns how many rows were written. When
        /// <paramref name="write"/> throws, that item is dropped and the unprocessed rest goes
        /// back to the front of the queue before the exception is rethrown.
        /// </summary>
        public int Drain(Func<OptosLocalCompletedCopy, bool> write)
        {
            if (write == null)
                throw new ArgumentNullException("write");

            List<OptosLocalCompletedCopy> batch;
            lock (mLock)
            {
                if (mItems.Count == 0)
                    return 0;
                batch = new List<OptosLocalCompletedCopy>(mItems);
                mItems.Clear();
            }

            int written = 0;
            int processed = 0;
            try
            {
                while (processed < batch.Count)
                {
                    OptosLocalCompletedCopy copy = batch[processed];
                    processed++;
                    if (write(copy))
                        written++;
                }
            }
            catch
            {
                // Put the unprocessed work back so one failing copy does not strand the rest.
                lock (mLock)
                {
                    mItems.InsertRange(0, batch.GetRange(processed, batch.Count - processed));
                }
                throw;
            }
            return written;
        }

        private static bool WriteRow(
            OptosLocalSeenLedger ledger,
            OptosLocalCompletedCopy copy,
            long nowUtcTicks)
        {
            OptosLocalSeenLedgerRow existing;
            if (ledger.TryGet(copy.FileName, out existing))
            {
                if (string.Equals(existing.ContentSha256, copy.ContentSha256, StringComparison.Ordinal))
                    return false;
                return ledger.MarkRevision(
                    copy.FileName,
                    copy.SizeBytes,
                    copy.LastWriteUtcTicks,
                    copy.ContentSha256,
                    nowUtcTicks);
            }
            ledger.Add(
                copy.FileName,
                copy.SizeBytes,
                copy.LastWriteUtcTicks,
                copy.ContentSha256,
                nowUtcTicks);
            return true;
        }
    }
}
