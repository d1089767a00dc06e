using System;

namespace LORVIDEX.Core.Ingest
{
    // The rules that decide whether one run may happen, may look beyond one
    // bounded page, may reclaim orphans, or may resolve a use marker.
    public static class DicomStoreEvictionRunRules
    {
        public const int MaxOrphansPerRun = 50;

        // During a working pass only a low drive or an over-cap store lets
        // the run go ahead.
        public static bool MayRunDuringWorkingPass(DiskSpaceLevel diskLevel)
        {
            return MayRunDuringWorkingPass(diskLevel, false);
        }

        public static bool MayRunDuringWorkingPass(
            DiskSpaceLevel diskLevel, bool storeOverCap)
        {
            return diskLevel == DiskSpaceLevel.Low || storeOverCap;
        }

        // The store may be over cap when a pass is continuing, the last
        // trigger was over-cap, or the last measurement is missing or stale;
        // otherwise the last measurement decides.
        public static bool MayBeOverCap(
            bool continuingOverCap,
            bool lastTriggerWasOverCap,
            long lastRetainedBytes,
            TimeSpan? statsAge,
            TimeSpan staleAfter,
            long capBytes)
        {
            if (continuingOverCap || lastTriggerWasOverCap)
            {
                return true;
            }
            if (lastRetainedBytes < 0L || !statsAge.HasValue || statsAge.Value > staleAfter)
            {
                return true;
            }
            return DicomStoreEviction.IsOverCap(lastRetainedBytes, capBytes);
        }

        // Orphan reclaim is bounded full-library maintenance, not local-pressure
        // recovery: it waits until the estate is not doing other work, unless
        // the drive is low. Deferral is NOT deletion.

        public static bool MayReclaimOrphans(bool workingPassBusy, DiskSpaceLevel diskLevel)
        {
            return !workingPassBusy || diskLevel == DiskSpaceLevel.Low;
        }

        // Deleting during a working pass is allowed for the disk-low and
        // over-cap triggers only.

        public static bool MayDeleteDuringWorkingPass(DicomStoreEvictionTrigger trigger)
        {
            return DicomStoreEviction.IsBehind(trigger);
        }

        // Keep the run stamp unless the pass stopped for a working pass
        // before freeing anything.

        public static bool KeepsRunStamp(bool stoppedForWorkingPass, int filesFreed)
        {
            return !stoppedForWorkingPass || filesFreed != 0;
        }

        // Any local result counts as a served copy.

        public static bool CountsAsServed(int localResults)
        {
            return localResults > 0;
        }

        // Reads the served-marker stamp as UTC; when it cannot be read, the
        // marker file's last write time stands in.

        public static DateTimeOffset? ParseServedMarker(string text, DateTimeOffset? lastWriteUtc)
        {
            DateTimeOffset stamp;
            return DicomStoreEviction.TryParseUtc(text, out stamp) ? stamp : lastWriteUtc;
        }

        // One row's disposition when a sweep meets a file: only an evicted
        // row's file inside the store's own tree is ever deleted.

        public static DicomStoreOrphanAction OrphanAction(
            string rowRetentionState, bool fileExists, bool storeOwnedPath)
        {
            // Rows that are not evicted are not orphan candidates.
            if (!DicomStoreEviction.IsEvictedState(rowRetentionState)) return DicomStoreOrphanAction.Forget;
            // A path outside the store's own tree keeps its file.
            if (!storeOwnedPath) return DicomStoreOrphanAction.KeepFile;
            if (!fileExists) return DicomStoreOrphanAction.RecordDeleted;
            return DicomStoreOrphanAction.DeleteFile;
        }
    }
}
