using System;
using System.Diagnostics;

namespace AlbeRo.Classes
{
    /// <summary>
    /// A clock that only moves forward: elapsed time since the process began, in TimeSpan ticks,
    /// unaffected by wall-clock changes (time sync, daylight saving, a user editing the clock).
    /// Suspend/resume and stall windows are measured with it.
    /// </summary>
    internal static class MonotonicClock
    {
        private static readonly Stopwatch sWatch = Stopwatch.StartNew();

        /// <summary>Ticks (100 ns) since the process began; never 0, so 0 can mean "never".</summary>
        public static long NowTicks
        {
            get { return sWatch.Elapsed.Ticks + 1; }
        }
    }
}
