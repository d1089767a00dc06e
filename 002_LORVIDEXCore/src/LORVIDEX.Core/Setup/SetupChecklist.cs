using System;
using System.Collections.Generic;
using System.Globalization;

namespace LORVIDEX.Core.Setup
{
    /// <summary>
    /// Path-neutral facts gathered by App for the one-time setup checklist.
    /// Keeping these as primitive values lets the Shared Projects app and
    /// pure-core tests exercise the same completeness/change rules.
    /// </summary>
    public sealed class SetupFacts
    {
        public bool SignedIn { get; set; }

        public bool InboxSet { get; set; }

        public string InboxPath { get; set; }

        public bool InboxWatching { get; set; }

        public string FileSystemPermission { get; set; }

        /// <summary>
        /// Null means this version is outside the update gate; false means
        /// the update feed is explicitly missing. Only false is incomplete.
        /// </summary>
        public bool? UpdateFeedWired { get; set; }

        /// <summary>
        /// Anything except true is incomplete.
        /// </summary>
        public bool? KeepAppOpen { get; set; }

        /// <summary>
        /// Foreground-verified supervision state. Anything except Healthy is
        /// incomplete.
        /// </summary>
        public string AutoSignInPlaceholderUnused { get { return null; } }

        public string AgentSupervisionState { get; set; }

        /// <summary>
        /// Auto sign-in state; "off" or "partial" is incomplete.
        /// </summary>
        public string AutoSignIn { get; set; }

        public InstallerResultSummary Installer { get; set; }
    }

    /// <summary>Result of the local-only checklist evaluation.</summary>
    public sealed class SetupChecklistResult
    {
        public bool Complete { get; internal set; }

        public IReadOnlyList<string> Missing { get; internal set; }

        public string Signature { get; internal set; }
    }

    public static class SetupChecklist
    {
        public const string SignIn = "sign-in";
        public const string Inbox = "inbox";
        public const string InboxWatch = "inbox-watch";
        public const string AutoUpdate = "auto-update";
        public const string KeepAppOpen = "keep-app-open";
        public const string Agent = "agent";
        public const string AutoSignIn = "auto-sign-in";

        public static SetupChecklistResult Evaluate(SetupFacts facts)
        {
            if (facts == null)
            {
                throw new ArgumentNullException("facts");
            }

            List<string> missing = new List<string>();
            if (!facts.SignedIn)
            {
                missing.Add(SignIn);
            }
            if (!facts.InboxSet)
            {
                missing.Add(Inbox);
            }
            if (!facts.InboxWatching)
            {
                missing.Add(InboxWatch);
            }
            if (facts.UpdateFeedWired == false)
            {
                missing.Add(AutoUpdate);
            }
            if (facts.KeepAppOpen != true)
            {
                missing.Add(KeepAppOpen);
            }
            if (!string.Equals(facts.AgentSupervisionState, "Healthy", StringComparison.OrdinalIgnoreCase))
            {
                missing.Add(Agent);
            }
            if (string.Equals(facts.AutoSignIn, "off", StringComparison.OrdinalIgnoreCase)
                || string.Equals(facts.AutoSignIn, "partial", StringComparison.OrdinalIgnoreCase))
            {
                missing.Add(AutoSignIn);
            }

            string signature = string.Join("|",
                string.Join(",", missing),
                (facts.InboxPath ?? string.Empty).ToLowerInvariant(),
                facts.FileSystemPermission ?? "unknown",
                facts.Installer == null
                    ? "no-installer-result"
                    : facts.Installer.StartedAtUtc.HasValue
                        ? facts.Installer.StartedAtUtc.Value.ToString("o", CultureInfo.InvariantCulture)
                        : "installer-no-start");
            return new SetupChecklistResult
            {
                Complete = missing.Count == 0,
                Missing = missing,
                Signature = signature
            };
        }

        public static bool ShouldSend(
            bool firstCheckThisLaunch,
            string lastSentSignature,
            string signature,
            DateTimeOffset lastSentUtc,
            DateTimeOffset utcNow)
        {
            return firstCheckThisLaunch
                || !string.Equals(lastSentSignature, signature, StringComparison.Ordinal)
                || utcNow - lastSentUtc >= TimeSpan.FromHours(24);
        }

        /// <summary>
        /// Installer-anchored clock: a real (non-dry-run) installer result's
        /// start time is the clock start. Without one, the first observation
        /// itself is the clock start. A start later than the observation
        /// falls back to the observation.
        /// </summary>
        public static DateTimeOffset ClockStart(
            InstallerResultSummary installer,
            DateTimeOffset firstReportUtc)
        {
            return installer != null
                && installer.StartedAtUtc.HasValue
                && !installer.DryRun
                && installer.StartedAtUtc.Value <= firstReportUtc
                ? installer.StartedAtUtc.Value
                : firstReportUtc;
        }
    }
}
