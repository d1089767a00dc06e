using System;

namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>
    /// Decides whether a HEYEX study is settled, held, or still being saved - and when a hold
    /// stops being a hold.
    ///
    /// Pure: clock readings and sizes arrive as parameters.
    /// </summary>
    public static partial class HeyexSettlePolicy
    {
        /// <summary>An .sdb of this size or smaller holds only a placeholder header.</summary>
        public const long PlaceholderSdbBytes = 88;

        /// <summary>ERROR_SHARING_VIOLATION as an HRESULT.</summary>
        private const int SharingViolation = unchecked((int)0x80070020);

        /// <summary>ERROR_LOCK_VIOLATION as an HRESULT.</summary>
        private const int LockViolation = unchecked((int)0x80070021);

        /// <summary>How long a study may stay held while its header never leaves the
        /// placeholder state, before the hold is allowed to expire.</summary>
        public static readonly TimeSpan BusyHoldWindow = TimeSpan.FromHours(12);

    	public static readonly TimeSpan EdbQuietWindow = TimeSpan.FromSeconds(10);

        public static readonly TimeSpan HoldWindow = TimeSpan.FromMinutes(10);

		/// <summary>
		/// True when the HRESULT is a sharing or lock violation: another process holds the file.
		/// </summary>
		public static bool IsInUseByAnotherProcess(int hresult)
        {
            return hresult == SharingViolation || hresult == LockViolation;
        }

        /// <summary>True once a scan has been continuously busy longer than the busy hold
        /// window. A study exactly at the boundary is still allowed to finish.</summary>
        public static bool HasBusyHoldExpired(DateTime firstSeenUtc, DateTime nowUtc)
        {
            return nowUtc - firstSeenUtc > BusyHoldWindow;
        }

        /// <summary>How often a study that is still held gets a telemetry row while the hold is
        /// within the hold window.</summary>
        public static readonly TimeSpan ShortHoldTelemetryInterval = TimeSpan.FromMinutes(1);

        /// <summary>The cadence once the hold is longer than the hold window.</summary>
        public static readonly TimeSpan LongHoldTelemetryInterval = TimeSpan.FromMinutes(15);

        /// <summary>The telemetry cadence for a study that has been held this long.</summary>
        public static TimeSpan HoldTelemetryInterval(TimeSpan held)
        {
            return held <= HoldWindow ? ShortHoldTelemetryInterval : LongHoldTelemetryInterval;
        }

		/// <summary>
		/// After this many consecutive store timeouts a series is given up.
		/// </summary>
		public const int MaxStoreTimeoutsPerSeries = 3;

		public static bool GiveUpAfterStoreTimeouts(int consecutiveTimeouts)
		{
			return consecutiveTimeouts >= HeyexSettlePolicy.MaxStoreTimeoutsPerSeries;
		}

		/// <summary>Time limits for looking up and reading from the store.</summary>
		public static readonly TimeSpan StoreLookupTimeout = TimeSpan.FromSeconds(30);
		public static readonly TimeSpan StoreReadTimeout = TimeSpan.FromSeconds(120);

		public static HeyexSettleState Decide(long sdbSizeNow, long? sdbSizePreviousPoll, DateTime edbLastWriteUtc, DateTime firstSeenUtc, DateTime nowUtc)
        {
            TimeSpan heldFor = nowUtc - firstSeenUtc;
            if (sdbSizeNow > 0L && sdbSizeNow <= PlaceholderSdbBytes)
            {
                if (heldFor <= BusyHoldWindow)
                {
                    return HeyexSettleState.WaitingForContent;
                }
                return HeyexSettleState.Expired;
            }
            bool sizeStable = sdbSizePreviousPoll.HasValue && sdbSizePreviousPoll.Value == sdbSizeNow && sdbSizeNow > 0L;
            bool edbQuiet = nowUtc - edbLastWriteUtc >= EdbQuietWindow;
            if (sizeStable && edbQuiet)
            {
                return HeyexSettleState.Ready;
            }
            if (heldFor > HoldWindow)
            {
                return HeyexSettleState.Expired;
            }
            if (!sizeStable)
            {
                return HeyexSettleState.WaitingForSizeStable;
            }
            return HeyexSettleState.WaitingForEdbQuiet;
        }
    }
}
