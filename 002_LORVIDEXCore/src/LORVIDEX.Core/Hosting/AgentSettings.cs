/*
 * Holds the agent's configuration with built-in defaults and turns raw numeric settings into
 * effective time intervals. Each Resolve method applies its own fallback: the update and pairing
 * polls collapse to zero to mean disabled, the heartbeat falls back to five minutes, and a null
 * supervision object is replaced by a fresh default. CreateDefault only constructs an instance
 * carrying the initializer values.
 */
using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.Hosting
{
    public sealed class AgentSettings
    {
        public int HeartbeatMinutes { get; set; } = 5;
        public int PairingPollSeconds { get; set; } = 15;
        public ClientSupervisionSettings ClientSupervision { get; set; } = new ClientSupervisionSettings();
        public bool AppCrashRecordsEnabled { get; set; } = true;
        public bool AppCrashDumpsEnabled { get; set; } = true;
        public bool AutoSignInStatusEnabled { get; set; } = true;
        public bool CirrusListingEnabled { get; set; } = true;
        public bool HeyexPoolWatchEnabled { get; set; } = true;
        public string SupportScriptsUrl { get; set; } = "";
        public string DiagnosticsFileName { get; set; } = "agent.log";
        public int DicomListenerPort { get; set; } = 11113;
        public string DicomListenerAeTitle { get; set; } = "IA-AGENT";
        /// <summary>
        /// These two paths have no initializer, so they stay null unless configuration sets them.
        /// </summary>
        public string DataRootPath { get; set; }
        public string WatchFolderPath { get; set; }
        public bool DicomListenerEnabled { get; set; }
        public bool DicomRequireCallingAeAllowlist { get; set; }
        public List<string> DicomAllowedCallingAETitles { get; set; } = new List<string>();

        // Auth0 sign-in defaults.
        public string Auth0Domain { get; set; } = "auth.vendor.example";
        public string Auth0ClientId { get; set; } = "YOUR_AUTH0_CLIENT_ID";
        public string Auth0Audience { get; set; } = "https://api.vendor.example";
        public string ApiUrl { get; set; } = "https://api-east.vendor.example/";
        public int DicomMaxConcurrentAssociations { get; set; }

        // Update manifest polled by the agent; an empty value disables polling
        // (see ResolveUpdateCheckInterval).
        public string UpdateFeedUrl { get; set; } = "https://updates.vendor.example/lorvidex/pilot/latest/agent/agent.json";

        public int UpdateCheckHours { get; set; } = 6;
        public bool EnsureLogonStartup { get; set; } = true;

        /// <summary>
        /// Effective update poll cadence; zero means "do not poll" (no feed URL, or
        /// <c>UpdateCheckHours</c> not positive).
        /// </summary>
        public TimeSpan ResolveUpdateCheckInterval()
        {
            // A whitespace-only feed URL disables polling even when the hour count is positive;
            // with a URL present and the default 6, the result is six hours.
            if (string.IsNullOrWhiteSpace(UpdateFeedUrl) || UpdateCheckHours <= 0)
            {
                return TimeSpan.Zero;
            }
            return TimeSpan.FromHours(UpdateCheckHours);
        }

        public static AgentSettings CreateDefault()
        {
            return new AgentSettings();
        }

        public TimeSpan ResolveHeartbeatInterval()
        {
            // The heartbeat cannot be disabled: 0 or -3 both yield five minutes, unlike the
            // pairing poll below.
            return TimeSpan.FromMinutes(HeartbeatMinutes > 0 ? HeartbeatMinutes : 5);
        }

        /// <summary>
        /// Effective registry-roster poll cadence. Zero (or negative) DISABLES the poll.
        /// </summary>
        public TimeSpan ResolvePairingPollInterval()
        {
            // The default 15 gives fifteen seconds; 0 gives TimeSpan.Zero.
            return PairingPollSeconds <= 0 ? TimeSpan.Zero : TimeSpan.FromSeconds(PairingPollSeconds);
        }

        public ClientSupervisionSettings ResolveClientSupervision()
        {
            // The fallback is not stored back on ClientSupervision, so edits to the returned
            // default are lost on the next call.
            return ClientSupervision ?? new ClientSupervisionSettings();
        }
    }
}
