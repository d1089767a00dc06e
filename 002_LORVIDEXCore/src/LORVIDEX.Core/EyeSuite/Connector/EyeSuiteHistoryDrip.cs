using System;
using System.Linq;
using LORVIDEX.Core.OptosLocal;

namespace LORVIDEX.Core.EyeSuite.Connector
{
    /// <summary>
    /// What a round of the drip knows when it decides whether to hand over historical work.
    /// </summary>
    public sealed class EyeSuiteDripInput
    {
        public bool TodayBusy { get; set; }
        public bool ManualWaiting { get; set; }
        public bool HistoryLeft { get; set; }

        /// <summary>
        /// Ticks since this connector last saw live work.
        /// </summary>
        public long TicksSinceLastLive { get; set; }

        /// <summary>
        /// The depth of the service's save lane, read at the same moment.
        /// </summary>
        public int WaitingInSaveLane { get; set; }

        /// <summary>Monotonic elapsed time since the round began.</summary>
        public TimeSpan Elapsed { get; set; }

        /// <summary>The slowest synchronous send since the round began.</summary>
        public TimeSpan SlowestSend { get; set; }

        public TimeSpan PollInterval { get; set; }

        public int AttemptsLeft { get; set; }
    }

    /// <summary>
    /// What a round of the drip decided: the step and, when it stopped, why.
    /// </summary>
    public struct EyeSuiteDripDecision
    {
        public EyeSuiteDripDecision(EyeSuiteDripStep step, EyeSuiteDripStopReason reason)
        {
            Step = step;
            Reason = reason;
        }

        public EyeSuiteDripStep Step { get; }
        public EyeSuiteDripStopReason Reason { get; }

        public static EyeSuiteDripDecision StopFor(EyeSuiteDripStopReason reason) =>
            new EyeSuiteDripDecision(EyeSuiteDripStep.Stop, reason);
    }

    /// <summary>
    /// When historical PDFs are handed over: only while no live work waits and there is time left in the round.
    /// </summary>
    public static class EyeSuiteHistoryDrip
    {
        public const string OffSetting = "eyesuitedripoff";

        public static readonly TimeSpan PollEvery = TimeSpan.FromMilliseconds(250.0);
        public static readonly TimeSpan EndMargin = TimeSpan.FromMilliseconds(500.0);

        /// <summary>Never less than this for a hand-over, however quick the last send was.</summary>
        public static readonly TimeSpan MinSendReserve = TimeSpan.FromSeconds(1.0);

        public const double SendReserveFactor = 1.5;

        /// <summary>
        /// A Working file that arrived within this time counts as recent.
        /// </summary>
        public static readonly TimeSpan RecentWorkingArrival = TimeSpan.FromMinutes(10.0);
        public static readonly TimeSpan MaxWorkingListing = TimeSpan.FromMilliseconds(300.0);

        /// <summary>
        /// After other Working work was waiting, or the Working listing gave an unknown reading: do not take the
        /// next Working file for a while.
        /// </summary>
        public static readonly TimeSpan BackOffAfterWorkingStop = TimeSpan.FromMinutes(1.0);

        /// <summary>The back-off a round's stop leads to.</summary>
        public static TimeSpan BackOffAfter(EyeSuiteDripStopReason reason) =>
            reason == EyeSuiteDripStopReason.OtherWorkWaiting || reason == EyeSuiteDripStopReason.WorkingUnknown
                ? BackOffAfterWorkingStop
                : TimeSpan.Zero;

        /// <summary>
        /// Whether the service switch is off. The service writes its settings as text, so
        /// the value is accepted as a number or its written form.
        /// </summary>
        public static bool IsSwitchedOff(object stored)
        {
            var text = stored as string;
            if (text != null) return string.Equals(text.Trim(), "1", StringComparison.Ordinal);
            if (stored is int) { return (int)stored == 1; }
            return stored is long && (long)stored == 1L;
        }

        /// <summary>Whether this run may take anything right now: only when switched on, and never inside a back-off window.</summary>
        public static bool MayRun(bool switchedOff, TimeSpan monotonicNow, TimeSpan offUntil) =>
            !switchedOff && monotonicNow >= offUntil;

        /// <summary>When the next Working file may be taken, asked from the moment a round stopped with this.</summary>
        public static TimeSpan OffUntil(TimeSpan monotonicNow, EyeSuiteDripStopReason reason) =>
            monotonicNow + BackOffAfter(reason);

        /// <summary>
        /// One hand-over, a wait, or a stop with its reason, decided from <see cref="EyeSuiteDripInput"/>.
        /// </summary>
        public static EyeSuiteDripDecision Next(EyeSuiteDripInput input)
        {
            if (input == null) throw new ArgumentNullException("input");
            if (input.AttemptsLeft <= 0) return EyeSuiteDripDecision.StopFor(EyeSuiteDripStopReason.AttemptsUsed);
            if (input.TodayBusy) return EyeSuiteDripDecision.StopFor(EyeSuiteDripStopReason.TodayWaiting);
            if (input.ManualWaiting) return EyeSuiteDripDecision.StopFor(EyeSuiteDripStopReason.ManualWaiting);
            if (!input.HistoryLeft) return EyeSuiteDripDecision.StopFor(EyeSuiteDripStopReason.NoHistoryLeft);
            if (input.TicksSinceLastLive < 100000000L)
                return EyeSuiteDripDecision.StopFor(EyeSuiteDripStopReason.LiveRecently);
            if (OptosLocalBackfillPacing.AllowByQueueDepth(false, input.TicksSinceLastLive, input.WaitingInSaveLane, 3, 100000000L) > 0)
            {
                return HasTimeForSend(input.Elapsed, input.SlowestSend, input.PollInterval)
                    ? new EyeSuiteDripDecision(EyeSuiteDripStep.HandOver, EyeSuiteDripStopReason.None)
                    : EyeSuiteDripDecision.StopFor(EyeSuiteDripStopReason.NoTimeLeft);
            }
            return HasTimeForSend(input.Elapsed + PollEvery, input.SlowestSend, input.PollInterval)
                ? new EyeSuiteDripDecision(EyeSuiteDripStep.Wait, EyeSuiteDripStopReason.None)
                : EyeSuiteDripDecision.StopFor(EyeSuiteDripStopReason.NoTimeLeft);
        }

        public static bool HasTimeForSend(TimeSpan elapsed, TimeSpan slowestSend, TimeSpan pollInterval)
        {
            var reserve = Math.Max(MinSendReserve.Ticks, (long)(Math.Max(0L, slowestSend.Ticks) * SendReserveFactor));
            return elapsed.Ticks + reserve <= pollInterval.Ticks - EndMargin.Ticks;
        }

        /// <summary>
        /// Whether anyone else's Working work still owns the directory: <c>0</c> is a clear yes,
        /// anything else keeps history back and is answered with a reason. A listing that did not come
        /// quickly, or did not give a number, is not read as clear.
        /// </summary>
        public static EyeSuiteDripDecision WorkingAllows(int otherRecentFiles, TimeSpan listing)
        {
            if (otherRecentFiles < 0 || listing > MaxWorkingListing) return EyeSuiteDripDecision.StopFor(EyeSuiteDripStopReason.WorkingUnknown);
            return otherRecentFiles > 0
                ? EyeSuiteDripDecision.StopFor(EyeSuiteDripStopReason.OtherWorkWaiting)
                : new EyeSuiteDripDecision(EyeSuiteDripStep.HandOver, EyeSuiteDripStopReason.None);
        }

        public static bool IsOtherRecentWorkingFile(bool isThisConnectorsHandOver, DateTimeOffset arrivedUtc, DateTimeOffset nowUtc) =>
            isThisConnectorsHandOver == false && nowUtc - arrivedUtc < RecentWorkingArrival;
    }
}
