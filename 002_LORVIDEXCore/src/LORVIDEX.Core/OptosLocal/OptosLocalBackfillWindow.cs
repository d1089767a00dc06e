using System;

namespace LORVIDEX.Core.OptosLocal
{
    /// <summary>
    /// How far back the history lane reaches, in whole local days: nothing, today, the trailing days, or everything.
    /// </summary>
    public sealed class OptosLocalBackfillWindow
    {
        public static readonly OptosLocalBackfillWindow Off = new OptosLocalBackfillWindow(-1);
        public static readonly OptosLocalBackfillWindow Today = new OptosLocalBackfillWindow(0);
        public static readonly OptosLocalBackfillWindow AllHistory = new OptosLocalBackfillWindow(int.MaxValue);

        private readonly int mDays;

        private OptosLocalBackfillWindow(int days)
        {
            mDays = days;
        }

        /// <summary>Today and the <paramref name="days"/> days before it.</summary>
        public static OptosLocalBackfillWindow TrailingDays(int days)
        {
            return new OptosLocalBackfillWindow(Math.Max(0, days));
        }

        /// <summary>Whether a capture on <paramref name="capturedLocal"/> falls inside the window as of <paramref name="nowLocalTicks"/>.</summary>
        public bool Includes(DateTime capturedLocal, long nowLocalTicks)
        {
            if (mDays < 0) return false;
            if (mDays == int.MaxValue) return true;
            DateTime today = new DateTime(nowLocalTicks).Date;
            return capturedLocal.Date >= today.AddDays(-mDays);
        }
    }
}
