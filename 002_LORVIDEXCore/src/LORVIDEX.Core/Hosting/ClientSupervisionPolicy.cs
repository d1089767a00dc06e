/*
 * Turns one observation of a client app into a supervision decision, and the only action it can
 * ask for is a launch. Evaluate first prunes a copy of the attempt state. It then walks a fixed
 * ladder of checks: enablement, mode, maintenance, package, update grace, health consistency and
 * schema, heartbeat, auth, process presence, launch hold, circuit, launch grace and rate limit.
 * The first check that matches decides the result. The caller keeps the returned AttemptState for
 * the next cycle and calls RecordLaunchAttempt once it acts on a ProposeLaunch. Settings replace
 * non-positive intervals and counts with defaults.
 */
using System;

namespace LORVIDEX.Core.Hosting
{
    // Pure launch-and-update supervision decisions.
    public static class ClientSupervisionPolicy
    {
        /// <summary>
        /// Check order is priority order, so an earlier reason masks every later one. Null settings
        /// fall back to defaults, and a null observation throws.
        /// </summary>
        public static ClientSupervisionDecision Evaluate(ClientSupervisionSettings settings, ClientSupervisionAttemptState attemptState, ClientSupervisionObservation observation)
        {
            settings = settings ?? new ClientSupervisionSettings();
            if (observation == null) throw new ArgumentNullException(nameof(observation));
            // Pruning runs before any return, so even a Disabled decision carries expired
            // deadlines cleared.
            var attempts = PruneAttempts(settings, attemptState, observation.NowUtc);
            if (!settings.Enabled)
                return Decision(ClientSupervisionObservedState.Disabled, "disabled", attempts);
            // Mode can hold any integer cast to the enum, and an undefined value is reported as
            // degraded instead of guessed at.
            if (!Enum.IsDefined(typeof(ClientSupervisionMode), settings.Mode))
                return Decision(ClientSupervisionObservedState.Degraded, "supervision-mode-unsupported", attempts);
            if (settings.IsMaintenanceActive(observation.NowUtc))
                return Decision(ClientSupervisionObservedState.Maintenance, "maintenance", attempts);
            if (observation.PackageCompatibility == ClientPackageCompatibility.PackageMissing)
                return Decision(ClientSupervisionObservedState.PackageUnavailable, "package-missing", attempts);
            if (observation.PackageCompatibility != ClientPackageCompatibility.Compatible)
                return Decision(ClientSupervisionObservedState.Incompatible, "package-incompatible-or-unknown", attempts);
            // An active update grace suppresses every check below it, including launch proposals.
            if (attempts.UpdateGraceUntilUtc.HasValue && attempts.UpdateGraceUntilUtc.Value > observation.NowUtc)
                return Decision(ClientSupervisionObservedState.UpdateGrace, "update-grace", attempts);

            var health = observation.ClientHealth;
            // heartbeatAge is null when there is no snapshot. It is negative when the capture time
            // lies ahead of NowUtc.
            TimeSpan? heartbeatAge = health == null ? null : observation.NowUtc - health.CapturedAtUtc;
            // Valid must come with a snapshot, and every other read state must come without one.
            // Either mismatch is reported as inconsistent.
            if ((observation.HealthReadState == ClientHealthReadState.Valid && health == null)
                || (observation.HealthReadState != ClientHealthReadState.Valid && health != null))
                return Decision(ClientSupervisionObservedState.Degraded, "client-health-inconsistent", attempts, heartbeatAge);
            if (observation.HealthReadState == ClientHealthReadState.Partial
                || observation.HealthReadState == ClientHealthReadState.Corrupt
                || observation.HealthReadState == ClientHealthReadState.UnsupportedFutureSchema
                || (health != null && (!health.HasSupportedSchema() || !health.HasValidBoundedValues())))
                return Decision(ClientSupervisionObservedState.Degraded, "client-schema-unsupported", attempts, heartbeatAge);
            // Up to two minutes of clock skew is tolerated. A capture three minutes ahead gives
            // age -3 min and is rejected. One minute ahead passes and counts as fresh, since -1
            // min is within the stale interval.
            if (heartbeatAge.HasValue && heartbeatAge.Value < TimeSpan.FromMinutes(-2))
                return Decision(ClientSupervisionObservedState.Degraded, "heartbeat-from-future", attempts, heartbeatAge);
            // The boundary is inclusive: with the default 90 seconds, an age of 90s is fresh and
            // 91s is not.
            bool freshHeartbeat = heartbeatAge.HasValue && heartbeatAge.Value <= settings.ResolveHeartbeatStaleInterval();
            // These auth checks come before the process checks, so a waiting or sign-in client
            // gets no launch proposal even when its process is absent.
            if (freshHeartbeat && health != null && health.AuthState == ClientAuthState.WaitingForNetwork)
                return Decision(ClientSupervisionObservedState.WaitingForNetwork, "waiting-for-network", attempts, heartbeatAge);
            if (freshHeartbeat && health != null && health.AuthState == ClientAuthState.SignInRequired)
                return Decision(ClientSupervisionObservedState.SignInRequired, "sign-in-required", attempts, heartbeatAge);
            // An unknown process state never leads to a launch proposal.
            if (observation.ProcessObservation == ClientProcessObservation.Unknown)
                return Decision(ClientSupervisionObservedState.Degraded, "process-observation-unknown", attempts, heartbeatAge);
            if (observation.ProcessObservation == ClientProcessObservation.Present)
            {
                // heartbeatAge is necessarily null here, so it is not passed on.
                if (health == null)
                    return Decision(ClientSupervisionObservedState.Degraded, "process-present-health-missing", attempts);
                // The process is running: a stale heartbeat is reported as degraded,
                // and nothing is stopped or relaunched.
                if (heartbeatAge.HasValue && heartbeatAge.Value >
                    settings.ResolveHeartbeatStaleInterval())
                    return Decision(ClientSupervisionObservedState.Degraded,
                        "heartbeat-stale-no-kill", attempts, heartbeatAge);
                if (health.AuthState == ClientAuthState.Unknown || health.RuntimeState == ClientRuntimeState.Unknown)
                    return Decision(ClientSupervisionObservedState.Degraded, "client-state-unknown", attempts, heartbeatAge);
                if (health.RuntimeState == ClientRuntimeState.Ready)
                {
                    // A healthy running client is a successful recovery, so the
                    // launch attempts, launch grace and open circuit are cleared.
                    attempts.LaunchAttemptsUtc.Clear();
                    attempts.LaunchGraceUntilUtc = null;
                    attempts.CircuitOpenUntilUtc = null;
                    return Decision(ClientSupervisionObservedState.Healthy, "runtime-ready", attempts, heartbeatAge);
                }
                // A fresh heartbeat with known states that are not Ready means the client is still
                // coming up.
                return Decision(ClientSupervisionObservedState.Starting, "client-starting", attempts, heartbeatAge);
            }
            // The caller's hold text is appended to the reason code as given.
            if (!string.IsNullOrWhiteSpace(observation.LaunchHoldReason))
                return Decision(ClientSupervisionObservedState.LaunchHold, "launch-hold-" + observation.LaunchHoldReason, attempts, heartbeatAge);
            if (attempts.CircuitOpenUntilUtc.HasValue && attempts.CircuitOpenUntilUtc.Value > observation.NowUtc)
                return Decision(ClientSupervisionObservedState.CircuitOpen, "circuit-open", attempts, heartbeatAge);
            if (attempts.LaunchGraceUntilUtc.HasValue && attempts.LaunchGraceUntilUtc.Value > observation.NowUtc)
                return Decision(ClientSupervisionObservedState.LaunchGrace, "launch-grace", attempts, heartbeatAge);
            // Only attempts inside the restart window count. With defaults, attempts at 0, 5 and
            // 10 minutes leave launch grace active until 13. At 14 minutes all three still fall
            // inside the window that starts at -1, so the circuit opens until 29. The open circuit
            // lives only in the returned state, so it is lost unless the caller stores it.
            if (attempts.LaunchAttemptsUtc.Count >= settings.ResolveMaxLaunchAttempts())
            {
                attempts.CircuitOpenUntilUtc = observation.NowUtc + settings.ResolveCircuitOpenInterval();
                return Decision(ClientSupervisionObservedState.CircuitOpen, "launch-rate-exceeded", attempts, heartbeatAge);
            }
            // This is the only path that returns ProposeLaunch. It does not record the attempt;
            // RecordLaunchAttempt does.
            return new ClientSupervisionDecision
            {
                State = ClientSupervisionObservedState.LaunchProposed,
                Action = ClientSupervisionAction.ProposeLaunch,
                ReasonCode = "app-absent-attempt-allowed",
                AttemptState = attempts,
                HeartbeatAge = heartbeatAge
            };
        }

        /// <summary>
        /// Appends nowUtc to the attempts that are still in the window and starts a launch grace
        /// (180s by default). Repeated calls therefore build up the count that trips the circuit in
        /// Evaluate.
        /// </summary>
        public static ClientSupervisionAttemptState RecordLaunchAttempt(ClientSupervisionSettings settings, ClientSupervisionAttemptState attemptState, DateTimeOffset nowUtc)
        {
            settings = settings ?? new ClientSupervisionSettings();
            var attempts = PruneAttempts(settings, attemptState, nowUtc);
            attempts.LaunchAttemptsUtc.Add(nowUtc);
            attempts.LaunchGraceUntilUtc = nowUtc + settings.ResolveLaunchGraceInterval();
            return attempts;
        }

        /// <summary>
        /// Attempts older than the window, and attempts timestamped after nowUtc, are dropped. A
        /// deadline equal to nowUtc counts as expired, which matches the strict greater-than tests
        /// in Evaluate.
        /// </summary>
        private static ClientSupervisionAttemptState PruneAttempts(ClientSupervisionSettings settings, ClientSupervisionAttemptState attemptState, DateTimeOffset nowUtc)
        {
            var attempts = (attemptState ?? new ClientSupervisionAttemptState()).Copy();
            var cutoff = nowUtc - settings.ResolveRestartWindow();
            attempts.LaunchAttemptsUtc.RemoveAll(value => value < cutoff || value > nowUtc);
            if (attempts.CircuitOpenUntilUtc.HasValue && attempts.CircuitOpenUntilUtc.Value <= nowUtc)
                attempts.CircuitOpenUntilUtc = null;
            if (attempts.LaunchGraceUntilUtc.HasValue && attempts.LaunchGraceUntilUtc.Value <= nowUtc)
                attempts.LaunchGraceUntilUtc = null;
            if (attempts.UpdateGraceUntilUtc.HasValue && attempts.UpdateGraceUntilUtc.Value <= nowUtc)
                attempts.UpdateGraceUntilUtc = null;
            return attempts;
        }

        /// <summary>
        /// Every decision built here carries Action None.
        /// </summary>
        private static ClientSupervisionDecision Decision(ClientSupervisionObservedState state, string reasonCode, ClientSupervisionAttemptState attemptState, TimeSpan? heartbeatAge = null)
        {
            return new ClientSupervisionDecision { State = state, Action = ClientSupervisionAction.None, ReasonCode = reasonCode, AttemptState = attemptState, HeartbeatAge = heartbeatAge };
        }
    }

    public sealed class ClientSupervisionSettings
    {
        /// <summary>
        /// Enabled defaults to false, so Evaluate reports Disabled until it is set.
        /// </summary>
        public bool Enabled { get; set; }
        public ClientSupervisionMode Mode { get; set; }
        public string AppUserModelId { get; set; } = "FensaRia.DradeZa_ytf96cz97jc64!App";
        public int HeartbeatStaleSeconds { get; set; } = 90;
        public int ObservationCadenceSeconds { get; set; } = 30;
        public int LaunchGraceSeconds { get; set; } = 180;
        public int UpdateGraceSeconds { get; set; } = 300;
        public int RestartWindowMinutes { get; set; } = 15;
        public int MaxLaunchAttemptsPerWindow { get; set; } = 3;
        public int CircuitOpenMinutes { get; set; } = 15;
        public DateTimeOffset? MaintenanceUntilUtc { get; set; }
        public bool MaintenanceIndefinite { get; set; }

        /// <summary>
        /// Each Resolve method maps a zero or negative setting to its default, so a bad value
        /// cannot produce a zero-length interval or a zero limit.
        /// </summary>
        public TimeSpan ResolveHeartbeatStaleInterval() { return TimeSpan.FromSeconds(HeartbeatStaleSeconds > 0 ? HeartbeatStaleSeconds : 90); }
        /// <summary>
        /// Cadence is clamped differently: any value outside 30 to 60 seconds reverts to 30, so 90
        /// gives 30 and 45 stays 45.
        /// </summary>
        public TimeSpan ResolveObservationCadence() { int seconds = ObservationCadenceSeconds; if (seconds < 30 || seconds > 60) seconds = 30; return TimeSpan.FromSeconds(seconds); }
        public TimeSpan ResolveLaunchGraceInterval() { return TimeSpan.FromSeconds(LaunchGraceSeconds > 0 ? LaunchGraceSeconds : 180); }
        public TimeSpan ResolveUpdateGraceInterval() { return TimeSpan.FromSeconds(UpdateGraceSeconds > 0 ? UpdateGraceSeconds : 300); }
        public TimeSpan ResolveRestartWindow() { return TimeSpan.FromMinutes(RestartWindowMinutes > 0 ? RestartWindowMinutes : 15); }
        public TimeSpan ResolveCircuitOpenInterval() { return TimeSpan.FromMinutes(CircuitOpenMinutes > 0 ? CircuitOpenMinutes : 15); }
        public int ResolveMaxLaunchAttempts() { return MaxLaunchAttemptsPerWindow > 0 ? MaxLaunchAttemptsPerWindow : 3; }
        /// <summary>
        /// MaintenanceIndefinite overrides the end time. An end time equal to nowUtc is no longer
        /// active.
        /// </summary>
        public bool IsMaintenanceActive(DateTimeOffset nowUtc) { return MaintenanceIndefinite || (MaintenanceUntilUtc.HasValue && MaintenanceUntilUtc.Value > nowUtc); }

        public ClientSupervisionSettings Copy()
        {
            return new ClientSupervisionSettings
            {
                Enabled = Enabled, Mode = Mode, AppUserModelId = AppUserModelId,
                HeartbeatStaleSeconds = HeartbeatStaleSeconds, ObservationCadenceSeconds = ObservationCadenceSeconds,
                LaunchGraceSeconds = LaunchGraceSeconds, UpdateGraceSeconds = UpdateGraceSeconds,
                RestartWindowMinutes = RestartWindowMinutes, MaxLaunchAttemptsPerWindow = MaxLaunchAttemptsPerWindow,
                CircuitOpenMinutes = CircuitOpenMinutes, MaintenanceUntilUtc = MaintenanceUntilUtc,
                MaintenanceIndefinite = MaintenanceIndefinite
            };
        }
    }

    /// <summary>
    /// NowUtc drives every time comparison in Evaluate, so all deadlines and heartbeat ages are
    /// measured against it rather than the system clock.
    /// </summary>
    public sealed class ClientSupervisionObservation
    {
        public DateTimeOffset NowUtc { get; set; }
        public ClientPackageCompatibility PackageCompatibility { get; set; }
        public ClientProcessObservation ProcessObservation { get; set; }
        public ClientHealthReadState HealthReadState { get; set; }
        public ClientHealthSnapshot ClientHealth { get; set; }
        public string LaunchHoldReason { get; set; }
    }

    public sealed class ClientSupervisionDecision
    {
        public ClientSupervisionObservedState State { get; set; }
        public ClientSupervisionAction Action { get; set; }
        public string ReasonCode { get; set; }
        /// <summary>
        /// This is the attempt state to keep for the next cycle, including any deadlines Evaluate
        /// cleared or set.
        /// </summary>
        public ClientSupervisionAttemptState AttemptState { get; set; }
        /// <summary>
        /// This is null for the early returns made before heartbeat age is computed, and for a
        /// present process with no snapshot.
        /// </summary>
        public TimeSpan? HeartbeatAge { get; set; }
    }
}
