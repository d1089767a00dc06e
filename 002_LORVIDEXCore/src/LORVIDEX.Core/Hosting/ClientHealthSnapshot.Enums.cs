using Newtonsoft.Json;

namespace LORVIDEX.Core.Hosting
{
    /// <summary>
    /// Why the app (this install) believes it is alive, distinct from why the
    /// underlying PC believes it is alive.
    /// </summary>
    public enum ClientActivationSource
    {
        /// <summary>Nothing known about why this session is running.</summary>
        Unknown = 0,
        /// <summary>A person (or an automated launch) started it directly.</summary>
        Launch,
        /// <summary>Windows started it at sign-in through the startup task.</summary>
        StartupTask,
        /// <summary>The PC came back to life while the app had already been running.</summary>
        Resume,
    }

    /// <summary>
    /// What the product is doing about the person's session right now.
    /// </summary>
    public enum ClientAuthState
    {
        /// <summary>No authentication evidence has been recorded yet.</summary>
        Unknown = 0,
        /// <summary>Session and background token state are still being checked.</summary>
        Restoring,
        /// <summary>There is local work, but no trustworthy connection to prove the session.</summary>
        WaitingForNetwork,
        /// <summary>A person is required to sign in again.</summary>
        SignInRequired,
        /// <summary>Cloud work has a current session.</summary>
        Authenticated,
    }

    /// <summary>
    /// How much of the local health sidecar a downstream reader could be trusted to
    /// have read as a whole.
    /// </summary>
    public enum ClientHealthReadState
    {
        /// <summary>State has not been read yet, or there is no state to read.</summary>
        Missing = 0,
        /// <summary>State was read as a whole.</summary>
        Valid,
        /// <summary>Some state was read; the rest is identified as unavailable.</summary>
        Partial,
        /// <summary>State exists but cannot be trusted at all.</summary>
        Corrupt,
        /// <summary>State comes from a newer build than this reader understands.</summary>
        UnsupportedFutureSchema,
    }

    /// <summary>
    /// Whether this client's own process is alive.
    /// </summary>
    public enum ClientProcessObservation
    {
        Unknown = 0,
        /// <summary>No live process observed.</summary>
        Absent,
        /// <summary>A live process observed.</summary>
        Present,
    }

    /// <summary>
    /// Where this app session is in its lifecycle.
    /// </summary>
    public enum ClientLifecycleState
    {
        Unknown = 0,
        Starting,
        Running,
        Suspending,
        /// <summary>Fully suspended.</summary>
        Suspended,
    }

    /// <summary>
    /// Whether the installed package is compatible with what this build needs.
    /// </summary>
    public enum ClientPackageCompatibility
    {
        Unknown = 0,
        Compatible,
        PackageMissing,
        Incompatible,
    }

    /// <summary>
    /// Runtime state for bound listeners, watch folders, and port readiness.
    /// </summary>
    public enum ClientRuntimeState
    {
        Unknown = 0,
        Starting,
        Ready,
        Degraded,
    }

    /// <summary>
    /// Network reachability for working right now, distinct from "the PC is on".
    /// </summary>
    public enum ClientNetworkState
    {
        Unknown = 0,
        Offline,
        InternetAvailable,
    }

    public enum ClientStatusCode
    {
        Unknown = 0,
        Starting,
        WaitingForNetwork,
        SignInRequired,
        Authenticated,
        RuntimeReady,
        RuntimeDegraded,
        Suspending,
        Resuming,
    }

    /// <summary>
    /// What the dispatcher did about a package update this run.
    /// </summary>
    public enum ClientSupervisionNewInstallOutcome
    {
        Keep,
        Apply,
        Wait,
    }

    public enum AgentUpdateAction
    {
        None = 0,
        Download,
    }

    /// <summary>
    /// Freshness of the agent status heartbeat. Missing means the agent has never run.
    /// Fresh means the heartbeat is within the window. Stale means the heartbeat is overdue.
    /// </summary>
    public enum AgentStatusFreshnessState
    {
        Missing = 0,
        Fresh,
        Stale,
    }

    /// <summary>What the supervision engine proposes next.</summary>
    public enum ClientSupervisionAction
    {
        None = 0,
        /// <summary>Propose a launch.</summary>
        ProposeLaunch,
    }

    /// <summary>
    /// Supervision can run in shadow (watch only) or active (may propose a launch).
    /// </summary>
    public enum ClientSupervisionMode
    {
        Shadow,
        Active,
    }

    /// <summary>Which supervision observed-state this client believes it is in.</summary>
    public enum ClientSupervisionObservedState
    {
        /// <summary>Supervision is switched off.</summary>
        Disabled,
        Maintenance,
        /// <summary>The installed package is missing or unusable.</summary>
        PackageUnavailable,
        /// <summary>The running app or configuration does not match what the package committed.</summary>
        Incompatible,
        /// <summary>The throttling circuit is open.</summary>
        CircuitOpen,
        LaunchProposed,
        LaunchGrace,
        Healthy,
        WaitingForNetwork,
        SignInRequired,
        Starting,
        Degraded,
        UpdateGrace,
        LaunchHold,
    }

    /// <summary>The state of one watched folder.</summary>
    public enum ClientWatchFolderState
    {
        Unknown = 0,
        Stopped,
        Starting,
        Watching,
        Degraded,
    }
}
