using System;

namespace LORVIDEX.Core.Updates
{
    // The one arbiter of the host's history pause while a feed update waits or applies.
    //
    // The first yield starts a window of Cap; inside it history stays paused, and the deadline is
    // dated from that first yield only, so later ticks cannot move it. A gate reason that ends the
    // window (outside the apply window, snoozed, updater off, notify-only, no relauncher) releases
    // the pause and resets the window; apply backoff releases the pause without resetting it.
    public sealed class HistoryYieldForUpdate
    {
        public static readonly TimeSpan Cap = TimeSpan.FromMinutes(30);

        private DateTimeOffset mFirstYieldUtc = DateTimeOffset.MinValue;

        public DateTimeOffset FirstYieldUtc
        {
            get { return mFirstYieldUtc; }
        }

        public static bool PausesHistory(ScheduledUpdateBlockReason reason)
        {
            return !EndsWindow(reason) && reason != ScheduledUpdateBlockReason.ApplyBackoff;
        }

        public static bool EndsWindow(ScheduledUpdateBlockReason reason)
        {
            switch (reason)
            {
                case ScheduledUpdateBlockReason.OutsideApplyWindow:
                case ScheduledUpdateBlockReason.Snoozed:
                case ScheduledUpdateBlockReason.UpdaterOff:
                case ScheduledUpdateBlockReason.NotifyOnlyMode:
                case ScheduledUpdateBlockReason.NoRelauncher:
                    return true;
                default:
                    return false;
            }
        }

        public void Reset()
        {
            mFirstYieldUtc = DateTimeOffset.MinValue;
        }

        // One call per tick. Returns the pause deadline the tick should publish, or MinValue
        // when this machine has nothing to yield.
        public DateTimeOffset Evaluate(DateTimeOffset utcNow, ScheduledUpdateBlockReason gateReason)
        {
            if (EndsWindow(gateReason))
            {
                Reset();
                return DateTimeOffset.MinValue;
            }
            if (!PausesHistory(gateReason))
            {
                return DateTimeOffset.MinValue;
            }

            // The deadline is the first yield plus Cap and nothing else.
            if (mFirstYieldUtc == DateTimeOffset.MinValue)
            {
                mFirstYieldUtc = utcNow;
            }
            DateTimeOffset deadline = mFirstYieldUtc + Cap;
            if (utcNow >= deadline)
            {
                return DateTimeOffset.MinValue;
            }
            return deadline;
        }

        // True while either yield deadline is set and not yet reached.
        public static bool IsYielding(
            DateTimeOffset utcNow,
            DateTimeOffset nightYieldUntilUtc,
            DateTimeOffset applyYieldUntilUtc)
        {
            return (nightYieldUntilUtc != DateTimeOffset.MinValue && utcNow < nightYieldUntilUtc)
                || (applyYieldUntilUtc != DateTimeOffset.MinValue && utcNow < applyYieldUntilUtc);
        }
    }
}
