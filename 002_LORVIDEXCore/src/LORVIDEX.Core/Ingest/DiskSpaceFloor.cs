using System;
using System.Globalization;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>
    /// The fixed disk-space floor for OS-helper nodes, shared by the Windows service and virtual
    /// node. 10 GiB floor (10% of capacity above 100 GiB, at most 30 GiB) + 5 GiB resume margin.
    /// Pure.
    /// </summary>
    public static class DiskSpaceFloor
    {
        public const long GiB = 1024L * 1024 * 1024;

        // Floor = max(MinFloorBytes, min(MaxFloorBytes, capacity/10)). Shared by the Windows service and
        // the virtual node: 10 GiB for disks up to 100 GiB, 10% of capacity above that, 30 GiB
        // above 300 GiB.
        public const long MinFloorBytes = 10 * GiB;
        public const long MaxFloorBytes = 30 * GiB;

        public const long ResumeMarginBytes = 5 * GiB;
        public const long DiskFullWaitEndBytes = 2 * GiB;

        // ERROR_DISK_FULL 0x80070070, ERROR_HANDLE_DISK_FULL 0x80070027 as HRESULTs.
        public const int DiskFullHResult = unchecked((int)0x80070070);
        public const int HandleDiskFullHResult = unchecked((int)0x80070027);

        // Pure: the floor for a volume of this capacity, after the /10 rule and both clamps.
        public static long FloorBytes(long capacityBytes)
        {
            long tenth = capacityBytes / 10;
            if (tenth < MinFloorBytes) return MinFloorBytes;
            if (tenth > MaxFloorBytes) return MaxFloorBytes;
            return tenth;
        }

        // Pure: free-bytes level once free clears the floor plus the 5 GiB resume margin.
        public static long ResumeBytes(long capacityBytes)
        {
            return FloorBytes(capacityBytes) + ResumeMarginBytes;
        }

        // Pure hysteresis: OK drops to LOW strictly under the floor; LOW returns to OK at or above floor
        // + ResumeMarginBytes. Unreadable or nonsense volume data is UNKNOWN; UNKNOWN while LOW holds
        // LOW until a readable sample shows space is clear.
        public static DiskSpaceLevel Next(DiskSpaceLevel current, long? freeBytes, long? capacityBytes)
        {
            return Next(current, freeBytes, capacityBytes, null);
        }

        // Pure, with the per-node override: floorOverrideBytes when set (> 0), else the /10
        // rule. The returned LOW->OK boundary is floor + 5 GiB as always.
        public static DiskSpaceLevel Next(DiskSpaceLevel current, long? freeBytes, long? capacityBytes,
            long? floorOverrideBytes)
        {
            if (!freeBytes.HasValue || !capacityBytes.HasValue || freeBytes.Value < 0
                || capacityBytes.Value <= 0 || freeBytes.Value > capacityBytes.Value)
                return current == DiskSpaceLevel.Low ? DiskSpaceLevel.Low : DiskSpaceLevel.Unknown;
            long floor = EffectiveFloorBytes(capacityBytes.Value, floorOverrideBytes);
            long free = freeBytes.Value;
            if (free < floor) return DiskSpaceLevel.Low;
            if (current == DiskSpaceLevel.Low && free < floor + ResumeMarginBytes) return DiskSpaceLevel.Low;
            return DiskSpaceLevel.Ok;
        }

        // Pure: the effective floor: the override when set (> 0), else the /10 rule.
        public static long EffectiveFloorBytes(long capacityBytes, long? floorOverrideBytes)
        {
            return floorOverrideBytes.HasValue && floorOverrideBytes.Value > 0
                ? floorOverrideBytes.Value
                : FloorBytes(capacityBytes);
        }

        // Pure: parse a per-node disk-floor override in GiB, 1 through 1,000,000. Blank,
        // invalid, or out of range is null (the /10 rule applies); callers never mutate the spec.
        public static long? ParseFloorOverrideGiB(string text)
        {
            double value;
            if (string.IsNullOrWhiteSpace(text)
                || !double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                || double.IsNaN(value) || value < 1 || value > 1000000) return null;
            return (long)(value * 1073741824D);
        }

        // Pure: is this HRESULT a disk-full error?
        public static bool IsDiskFullHResult(int hresult)
        {
            return hresult == DiskFullHResult || hresult == HandleDiskFullHResult;
        }

        // Pure: does this exception chain indicate a disk-full write failure (disk-full HRESULT at any
        // level, unwrapping aggregates)?
        public static bool IsDiskFull(Exception ex)
        {
            for (int depth = 0; ex != null && depth++ < 8; ex = ex.InnerException)
            {
                if (IsDiskFullHResult(ex.HResult)) return true;
                var agg = ex as AggregateException;
                if (agg != null)
                {
                    foreach (var inner in agg.InnerExceptions)
                        if (IsDiskFull(inner)) return true;
                    return false;
                }
            }
            return false;
        }

        // Pure: bytes to GiB for messages.
        public static double ToGiB(long bytes)
        {
            return Math.Round(bytes / (double)(1L << 30), 1);
        }
    }

    /// <summary>
    /// Pure disk-full wait schedule for OS-helper nodes: when a helper's transfer hits a
    /// disk-full write error, it flips out of OK, logs once in its own log, and waits before retrying
    /// the item that hit the error. The wait doubles from 1 minute to a 10-minute cap on consecutive
    /// disk-full hits. Space recovering above the resume level ends the wait and resets the cadence.
    /// No wall-clock reads here; the adapter supplies UTC ticks.
    /// </summary>
    public sealed class DiskFullBackoff
    {
        // Wait per consecutive disk-full transfer error: 1, 2, 4, 8, 10, then 10 minutes.
        static readonly long[] StepMinutes = { 1, 2, 4, 8, 10 };

        private long mUntilUtcTicks;

        public int Consecutive { get; private set; }
        public long UntilUtcTicks { get { return mUntilUtcTicks; } }

        // Pure transition: a transfer error that looks like disk-full. Returns true on the first such
        // error after being OK (caller logs once); repeat errors while already waiting return false so
        // the node stays quiet. Advances the Consecutive when the wait-ending retry fails again.
        public bool OnDiskFull(long nowUtcTicks)
        {
            if (IsWaiting(nowUtcTicks)) return false;
            bool first = Consecutive == 0;
            long minutes = StepMinutes[Math.Min(Consecutive, StepMinutes.Length - 1)];
            Consecutive++;
            mUntilUtcTicks = nowUtcTicks + TimeSpan.FromMinutes(minutes).Ticks;
            return first;
        }

        // Pure: end the current wait so one held transfer may be retried once before rescanning the
        // volume. A new disk-full error after that retry uses the next step.
        public void EndWait()
        {
            mUntilUtcTicks = 0;
        }

        // Pure: still inside the wait window at this UTC tick.
        public bool IsWaiting(long nowUtcTicks)
        {
            return mUntilUtcTicks != 0 && nowUtcTicks < mUntilUtcTicks;
        }

        // Pure transition: space is back above the resume level. Returns true when it changed anything
        // (so the caller can log once); no-op (false) when nothing was in backoff.
        public bool OnSpaceRecovered()
        {
            bool changed = Consecutive > 0 || mUntilUtcTicks != 0;
            Consecutive = 0;
            mUntilUtcTicks = 0;
            return changed;
        }
    }
}
