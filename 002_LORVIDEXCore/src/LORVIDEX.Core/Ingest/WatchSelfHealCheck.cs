using System;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>The watch pipeline's self-check found something structurally wrong.</summary>
    public sealed class WatchSelfHealVerdict
    {
        public WatchSelfHealVerdict(string reason, string detail)
        {
            Reason = reason;
            Detail = detail;
        }

        /// <summary>Machine reason, one of the self-heal reason constants.</summary>
        public string Reason { get; }

        /// <summary>Operator/log message explaining what was found.</summary>
        public string Detail { get; }
    }

    /// <summary>
    /// The check that the watch pipeline is still arranged to run: a leaked working-pass busy flag,
    /// a missing watch query, a stranded working file or a working file left over after a pass.
    /// Pure verdict logic.
    /// </summary>
    public static class WatchSelfHealCheck
    {
        /// <summary>Working files stranded with no recovery path.</summary>
        public const string StrandedWorkingFile = "stranded-working-file";

        /// <summary>The working-pass busy gate has been held past the stuck ceiling: a leaked gate.</summary>
        public const string StuckGate = "stuck-gate";

        /// <summary>
        /// No watch query is armed while authenticated with a valid tenant.
        /// </summary>
        public const string WatchQueryMissing = "watch-query-missing";

        /// <summary>
        /// A working file is still in the working folder after a completed pass.
        /// </summary>
        public const string WorkingLeftover = "working-leftover";

        /// <summary>
        /// Decides whether the watch pipeline is structurally stuck. <paramref name="findStrandedWorkingFile"/>
        /// returns the name of a stranded working file, or null; it is consulted only when the
        /// watch query is present. <paramref name="agedWorkingFileAge"/> is reported in its message.
        /// </summary>
        public static WatchSelfHealVerdict Decide(
            WorkingPassGate gate,
            bool preProcessRunning,
            bool watchQueryPresent,
            Func<string> findStrandedWorkingFile,
            TimeSpan agedWorkingFileAge,
            DateTimeOffset lastAttemptUtc,
            TimeSpan minInterval,
            TimeSpan stuckCeiling,
            DateTimeOffset utcNow,
            Func<string> findLeftoverWorkingFile = null)
        {
            if (gate == null)
            {
                throw new ArgumentNullException(nameof(gate));
            }
            // A busy gate held past the ceiling is treated as leaked, overriding the exemptions below.
            TimeSpan gateHeld = gate.HeldFor(utcNow);
            bool presumedLeaked = gate.IsWorkerWorking && gateHeld >= stuckCeiling;

            // Exemptions: anything legitimately mid-flight.
            if ((preProcessRunning || gate.IsWorkerWorking || gate.IsWatchStartInFlight || !gate.HasWatchStartBeenRequested)
                && !presumedLeaked)
            {
                return null;
            }
            if (utcNow - lastAttemptUtc < minInterval)
            {
                return null;
            }
            if (presumedLeaked)
            {
                return new WatchSelfHealVerdict(StuckGate,
                    $"The working-pass busy flag has been held for {(int)gateHeld.TotalMinutes} minutes with no pass completing; treating it as leaked and re-arming.");
            }
            if (!watchQueryPresent)
            {
                return new WatchSelfHealVerdict(WatchQueryMissing,
                    "The watch-folder query is gone while authenticated with a valid tenant.");
            }
            string stranded = findStrandedWorkingFile?.Invoke();
            if (stranded != null)
            {
                return new WatchSelfHealVerdict(StrandedWorkingFile,
                    $"No working-folder pass has completed since {stranded} landed over {(int)agedWorkingFileAge.TotalMinutes} minutes ago and no pass is running.");
            }
            string leftover = findLeftoverWorkingFile?.Invoke();
            if (leftover != null)
            {
                return new WatchSelfHealVerdict(WorkingLeftover,
                    $"{leftover} is still in the working folder after a completed pass and no pass has completed for {(int)WorkingRescanCheck.LeftoverRescanInterval.TotalMinutes} minutes; running one more pass.");
            }
            return null;
        }
    }
}
