using System;

namespace LORVIDEX.Core.Connectors {

    /// <summary>The consequence the watchdog's one periodic tick should take for one connector. The watchdog records the
    ///        attempt unconditionally when the result names a real action (start or a stalled restart), so a failing
    ///        connector is retried on its schedule rather than on every tick.</summary>
    public enum ConnectorWatchdogAction {
        None,
        Start,
        RestartStalled,
    }

    public enum ConnectorWatchdogLifecycle {
        Act,
        HoldSuspended,
        HoldAfterResume,
        NoResumeReportedYet
    }

    /// <summary>Pure restart-schedule and post-suspend authority for one connector row, so the watchdog's backoff,
    ///        stall-threshold, suspend/resume safety, and degraded-poller recovery stay unit-testable without spawning
    ///        a process or sleeping for real minutes. "One running ordinary poller with fresh cycle activity is healthy
    ///        regardless of polled files; any multi-file sweep has its own wedge backstop with proven progress."</summary>
    public static class ConnectorWatchdogPolicy {

        /// <summary>No healthy ordinary poller is "stalled" until its most recent cycle start or non-monotonic progress mark has gone this stale.</summary>
        public static readonly TimeSpan StallThreshold = TimeSpan.FromMinutes(10);

        /// <summary>A consumer captured just before suspend may only spend one short bounded resume/process-exit wait.
        ///        It then stands down once, leaves capability state to the re-probe that runs after this window,
        ///        and uses existing fresh post-resume evidence as authority after its hard bound.</summary>
        public static readonly TimeSpan ResumeGrace = TimeSpan.FromSeconds(45);

        /// <summary>Complete outer bound for one suspend-to-consumer-stand-down handoff. One value governs the
        ///        stale-resume fallback and source unregistration: consumers/capabilities are invalid only before it,
        ///        and a missed wake-up cannot leave either isolation open indefinitely.</summary>
        public static readonly TimeSpan SuspendHoldLimit = TimeSpan.FromMinutes(10);

        /// <summary>A pending suspend wins the watchdog boundary: no resume-grace, binary, or capability action until
        ///        a fresh later resume/re-probe (or the hard fallback once a stale boundary crash cannot say otherwise).</summary>
        public static ConnectorWatchdogLifecycle Lifecycle(
            long suspendedSinceTicks, long resumedAtTicks, long nowTicks) {
            if (suspendedSinceTicks > 0) {
                return Within(
                    nowTicks - suspendedSinceTicks, SuspendHoldLimit)
                    ? ConnectorWatchdogLifecycle.HoldSuspended
                    : ConnectorWatchdogLifecycle.NoResumeReportedYet;
            }
            return resumedAtTicks > 0 && Within(nowTicks - resumedAtTicks, ResumeGrace)
                ? ConnectorWatchdogLifecycle.HoldAfterResume
                : ConnectorWatchdogLifecycle.Act;
        }

        /// <summary>Lifecycle is the suspend/resume boundary; CapabilityProbeGate remains the only
        ///        Unknown-to-Present/Absent publisher afterward.</summary>
        public static bool MayAct(ConnectorWatchdogLifecycle lifecycle) {
            return lifecycle == ConnectorWatchdogLifecycle.Act
                || lifecycle == ConnectorWatchdogLifecycle.NoResumeReportedYet;
        }

        static bool Within(long elapsedTicks, TimeSpan window) {
            return elapsedTicks > -window.Ticks && elapsedTicks < window.Ticks;
        }

        /// <summary>How long to wait before the next <em>restart</em> attempt, after this many consecutive failures: 1 -> 5 minutes,
        ///        2 -> 15, then 15 every additional attempt. NOT a new poll *interval* — the single fixed 60-second tick is preserved;
        ///        this only rate-limits extra starts/restarts when the launcher or poller keeps failing (poller-restart supervision).</summary>
        public static TimeSpan RetryIntervalFor(int consecutiveFailures) {
            if (consecutiveFailures <= 0) { return TimeSpan.FromMinutes(1); }
            if (consecutiveFailures == 1) { return TimeSpan.FromMinutes(5); }
            return TimeSpan.FromMinutes(15);
        }

        /// <param name="wanted">Config enabled and the backend not disabled (e.g. Heyex disabled -> never start it).</param>
        /// <param name="signedIn">The hidden connector account is available (the windowless launcher can start).</param>
        /// <param name="isRunning">The poller process is alive right now.</param>
        /// <param name="lastActivityUtcTicks">
        ///     Most recent durable caller-recorded cycle start or later non-monotonic progress; not CreationUtc (creation alone is never health).
        ///     Connected Now claims need not advance it: they are immediate responsiveness where returning *idle* is healthy, so this is polled cycle progress.
        /// </param>
        /// <param name="nowUtcTicks">Current UTC ticks for the staleness threshold.</param>
        /// <param name="lastAttemptUtcTicks">UTC ticks of the last start/restart attempt (0 = none recorded this session).</param>
        /// <param name="consecutiveFailures">Failures since the last healthy observation (drives <see cref="RetryIntervalFor"/>).</param>
        public static ConnectorWatchdogAction Decide(
            bool wanted, bool signedIn, bool isRunning,
            long lastActivityUtcTicks, long nowUtcTicks,
            long lastAttemptUtcTicks, int consecutiveFailures) {
            // An explicit, visible action, not automatic restarts while this job is off or the account is missing.
            if (!wanted || !signedIn) { return ConnectorWatchdogAction.None; }

            // Backoff gate. Cleared by ResetAfterSuccess on a healthy observation, so restoring a single infrastructure
            // fault is relatively tight; failures across separate checks back off.
            if (lastAttemptUtcTicks > 0) {
                long sinceAttempt = nowUtcTicks - lastAttemptUtcTicks;
                if (sinceAttempt < RetryIntervalFor(consecutiveFailures).Ticks) {
                    return ConnectorWatchdogAction.None;
                }
            }

            if (!isRunning) { return ConnectorWatchdogAction.Start; }

            if (lastActivityUtcTicks > 0 && nowUtcTicks - lastActivityUtcTicks > StallThreshold.Ticks) {
                return ConnectorWatchdogAction.RestartStalled;
            }
            return ConnectorWatchdogAction.None;
        }
    }
}
