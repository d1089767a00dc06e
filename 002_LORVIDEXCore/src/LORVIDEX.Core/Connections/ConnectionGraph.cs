/*
 * Turns recorded evidence for one connection edge into a status, a reason and an evidence
 * timestamp. EdgeFreshnessPolicy.For picks time windows by edge kind, and
 * ConnectionGraphEvaluator.Evaluate applies them to a ConnectionEvidence snapshot against a
 * caller-supplied current time. The checks run in a fixed order: configuration, enablement,
 * listener binding, recent failure, then the age of the last success. Each call builds a new
 * evaluation, which a ConnectionEdge can carry alongside its identity and display fields.
 */
using System;

namespace LORVIDEX.Core.Connections {
    /// <summary>Pure-data configuration and persisted runtime evidence for one connection edge. The UI layer may own the
    /// actual event observation; Core owns dependency-free freshness evaluation and fingerprinting.</summary>
    public sealed class ConnectionEvidence {
        /// <summary>
        /// When false, Evaluate returns NotConfigured before looking at any other field.
        /// </summary>
        public bool IsConfigured;
        /// <summary>
        /// Defaults to true, so a newly created evidence object counts as enabled.
        /// </summary>
        public bool IsEnabled = true;
        /// <summary>
        /// Null means unknown; it is read only when the policy's QuietIsNormal is true.
        /// </summary>
        public bool? IsListenerBound;
        public DateTimeOffset? LastSuccessUtc;
        public DateTimeOffset? LastFailureUtc;
    }
    public sealed class EdgeFreshnessPolicy {
        /// <summary>
        /// A success at most this old is Ok.
        /// </summary>
        public TimeSpan FreshWindow;
        /// <summary>
        /// A success older than FreshWindow but within this is Warn; a failure older than this no
        /// longer forces Err.
        /// </summary>
        public TimeSpan StaleWindow;
        /// <summary>
        /// When true and the listener state is known, that state alone decides Ok or Err and the
        /// timestamps are ignored.
        /// </summary>
        public bool QuietIsNormal;

        /// <summary>Create edge-specific user-visible freshness policy.</summary>
        public static EdgeFreshnessPolicy For(ConnectionEdgeKind kind) {
            // Unlisted kinds throw. Kinds whose fresh and stale windows are equal, such as
            // DicomReceive at 24 hours, never reach the Warn band: a success is Ok up to 24 hours,
            // then Idle.
            switch (kind) {
                case ConnectionEdgeKind.CaptureDevice: return Create(TimeSpan.FromMinutes(10), TimeSpan.FromHours(24), false);
                case ConnectionEdgeKind.DicomReceive: return Create(TimeSpan.FromHours(24), TimeSpan.FromHours(24), true);
                case ConnectionEdgeKind.WatchFolder: return Create(TimeSpan.FromMinutes(30), TimeSpan.FromHours(24), false);
                case ConnectionEdgeKind.OptosLocalStore: return Create(TimeSpan.FromMinutes(30), TimeSpan.FromHours(24), true);
                case ConnectionEdgeKind.ImageNet5Database: return Create(TimeSpan.FromMinutes(30), TimeSpan.FromHours(24), true);
                case ConnectionEdgeKind.HeyexFolder: return Create(TimeSpan.FromMinutes(30), TimeSpan.FromHours(24), true);
                case ConnectionEdgeKind.WorklistServed: return Create(TimeSpan.FromHours(24), TimeSpan.FromHours(24), true);
                case ConnectionEdgeKind.ExportDestination: return Create(TimeSpan.FromHours(24), TimeSpan.FromDays(7), false);
                case ConnectionEdgeKind.DicomPeer: return Create(TimeSpan.FromHours(24), TimeSpan.FromDays(7), false);
                case ConnectionEdgeKind.TrialKit: return Create(TimeSpan.FromMinutes(60), TimeSpan.FromHours(24), false);
                case ConnectionEdgeKind.Cloud: return Create(TimeSpan.FromMinutes(10), TimeSpan.FromHours(24), false);
                default: throw new ArgumentOutOfRangeException("kind");
            }
        }
        static EdgeFreshnessPolicy Create(TimeSpan fresh, TimeSpan stale, bool quietIsNormal) {
            return new EdgeFreshnessPolicy { FreshWindow = fresh, StaleWindow = stale, QuietIsNormal = quietIsNormal };
        }
    }
    public enum ConnectionEdgeStatus { Ok, Warn, Err, Offline, Idle, Pending }
    public enum ConnectionEdgeReason {
        NotConfigured, Disabled, ListenerBound, WorkingRecently, MissedWindow, NoRecentEvidence, NotTested, Failure, Offline
    }
    public sealed class ConnectionEdgeEvaluation {
        public ConnectionEdgeStatus Status;
        public ConnectionEdgeReason Reason;
        public DateTimeOffset? EvidenceUtc;
    }
    public static class ConnectionGraphEvaluator {
        /// <summary>Evaluate one edge evidence package without persisting current host state as proof.</summary>
        public static ConnectionEdgeEvaluation Evaluate(
            ConnectionEdgeKind kind, ConnectionEvidence evidence,
            EdgeFreshnessPolicy policy, DateTimeOffset nowUtc) {
            if (evidence == null) { throw new ArgumentNullException("evidence"); }
            if (policy == null) { throw new ArgumentNullException("policy"); }
            if (!evidence.IsConfigured) {
                // Required, unattended edges are Warn when unset; optional edges stay neutral Idle.
                bool requiredUnattended = kind == ConnectionEdgeKind.OptosLocalStore
                    || kind == ConnectionEdgeKind.ImageNet5Database
                    || kind == ConnectionEdgeKind.HeyexFolder;
                // A required edge that is also disabled stays Idle rather than Warn.
                return Result(requiredUnattended && evidence.IsEnabled
                    ? ConnectionEdgeStatus.Warn : ConnectionEdgeStatus.Idle,
                    ConnectionEdgeReason.NotConfigured, null);
            }
            if (!evidence.IsEnabled) { return Result(ConnectionEdgeStatus.Idle, ConnectionEdgeReason.Disabled, null); }
            // A listener-bound edge reports its last success or failure time only as context; the
            // flag, not the time, sets the status.
            if (policy.QuietIsNormal && evidence.IsListenerBound.HasValue) {
                return evidence.IsListenerBound.Value
                    ? Result(ConnectionEdgeStatus.Ok, ConnectionEdgeReason.ListenerBound, evidence.LastSuccessUtc)
                    : Result(ConnectionEdgeStatus.Err, ConnectionEdgeReason.Failure, evidence.LastFailureUtc);
            }
            // A failure counts only if it is strictly newer than any success and within
            // StaleWindow. With a 24 hour window, a failure 2 hours ago after a success 5 hours
            // ago gives Err; a failure 30 hours ago falls through. Equal timestamps favour the
            // success.
            if (evidence.LastFailureUtc.HasValue && (!evidence.LastSuccessUtc.HasValue
                || evidence.LastFailureUtc.Value > evidence.LastSuccessUtc.Value)
                && nowUtc - evidence.LastFailureUtc.Value <= policy.StaleWindow) {
                return Result(ConnectionEdgeStatus.Err, ConnectionEdgeReason.Failure, evidence.LastFailureUtc);
            }
            if (evidence.LastSuccessUtc.HasValue) {
                TimeSpan age = nowUtc - evidence.LastSuccessUtc.Value;
                // For CaptureDevice (10 minutes fresh, 24 hours stale), a success 5 minutes ago is
                // Ok, 15 minutes ago is Warn, and 25 hours ago falls through to Idle.
                if (age <= policy.FreshWindow) {
                    return Result(ConnectionEdgeStatus.Ok, ConnectionEdgeReason.WorkingRecently, evidence.LastSuccessUtc);
                }
                if (age <= policy.StaleWindow) {
                    return Result(ConnectionEdgeStatus.Warn, ConnectionEdgeReason.MissedWindow, evidence.LastSuccessUtc);
                }
            }
            // An enabled, configured edge with no events at all is NotTested rather than stale.
            if (!evidence.LastSuccessUtc.HasValue && !evidence.LastFailureUtc.HasValue) {
                return Result(ConnectionEdgeStatus.Idle, ConnectionEdgeReason.NotTested, null);
            }
            // Reached when evidence exists but all of it is older than the windows allow, so the
            // newest event is reported.
            return Result(ConnectionEdgeStatus.Idle, ConnectionEdgeReason.NoRecentEvidence, NewestTimestamp(evidence));
        }
        static DateTimeOffset? NewestTimestamp(ConnectionEvidence evidence) {
            if (!evidence.LastSuccessUtc.HasValue) { return evidence.LastFailureUtc; }
            if (!evidence.LastFailureUtc.HasValue) { return evidence.LastSuccessUtc; }
            // On a tie the success time is returned.
            return evidence.LastSuccessUtc.Value >= evidence.LastFailureUtc.Value
                ? evidence.LastSuccessUtc : evidence.LastFailureUtc;
        }
        static ConnectionEdgeEvaluation Result(ConnectionEdgeStatus status, ConnectionEdgeReason reason, DateTimeOffset? evidenceUtc) {
            return new ConnectionEdgeEvaluation { Status = status, Reason = reason, EvidenceUtc = evidenceUtc };
        }
    }
    public sealed class ConnectionEdge {
        public string Id;
        public ConnectionEdgeKind Kind;
        public ConnectionEdgeDirection Direction;
        public string DisplayName;
        /// <summary>
        /// Holds the output of ConnectionGraphEvaluator.Evaluate for this edge's Kind.
        /// </summary>
        public ConnectionEdgeEvaluation Evaluation;
        public string SettingsRoute;
        public string Detail;
    }
}
