/*
 * Reads the agent's JSON status snapshot from the app's local data folder and turns it into one of
 * two outputs: a flat string dictionary for telemetry, or an AgentStatusSummary for a status card.
 * Both paths parse through ParseSnapshot, so timestamps stay as the agent wrote them, and both
 * judge freshness from CapturedAtUtc through AgentStatusFreshness. ReadLatestAsync first samples
 * whether a pairing handoff is pending, then reads the file and hands it to BuildSummary.
 * BuildSummary picks a base state, applies a staleness overlay, shows the auto-sign-in and
 * crash-report lines only when the snapshot is fresh, and assembles the detail text. Failures
 * degrade rather than throw: telemetry keeps its defaults, and the card falls back to a "no
 * status" or "pairing pending" summary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using LORVIDEX.Core.Diagnostics;
using LORVIDEX.Core.Hosting;
using AlbeRo.Models;
using Newtonsoft.Json.Linq;
using Windows.Storage;

namespace AlbeRo.Classes
{
    internal sealed class AgentStatusService
    {
        /// <summary>
        /// These names are combined under App.aAppDataRootPath inside the app's LocalFolder; the
        /// telemetry reader and the card reader build the same path from them.
        /// </summary>
        public const string StatusFolderName = "agent-status";
        public const string StatusFileName = "agent-status.json";
        public const string RetainedInboxFolderName = "agent-retained-inbox";
        public const string RetainedInboxManifestFileName = "manifest.json";
        /// <summary>
        /// Shared by the no-snapshot fallback in ReadLatestAsync and the Pending branch of
        /// BuildSummary, so both tell the user the same thing about handoff timing.
        /// </summary>
        private const string PairingPendingDetail =
            "A pairing handoff is written and waiting for the agent. " +
            "A running up-to-date agent imports it within seconds; older agents pick it up on " +
            "their next heartbeat (default 5 minutes) or next start.";
        // The auto-sign-in bucket is only trusted while the status snapshot is fresh AND the
        // agent's own read of it is recent.
        internal static readonly TimeSpan AutoSignInReadStale = TimeSpan.FromMinutes(75); // 5 * 15 min

        /// <summary>
        /// Lazy creation with the private constructor makes Instance the single way to get the
        /// service; it holds no mutable state, since every helper is static.
        /// </summary>
        private static readonly Lazy<AgentStatusService> sInstance = new Lazy<AgentStatusService>(() => new AgentStatusService());

        public static AgentStatusService Instance
        {
            get { return sInstance.Value; }
        }

        private AgentStatusService()
        {
        }

        /// <summary>
        /// Every key except agentStatusAgeMinutes is seeded first, so callers see a fixed key set
        /// even when the file is missing or parsing throws. agentStatusAgeMinutes is added only
        /// when CapturedAtUtc parses.
        /// </summary>
        public static Dictionary<string, string> ReadTelemetryProperties()
        {
            Dictionary<string, string> properties = new Dictionary<string, string>();
            properties["agentVersion"] = "unknown";
            properties["agentStatusState"] = "missing";
            properties["supervisionEnabled"] = "unknown";
            properties["supervisionMode"] = "unknown";
            properties["supervisionState"] = "unknown";
            properties["supervisionReasonCode"] = "unknown";
            properties["supervisionPackageInstalled"] = "unknown";
            properties["supervisionPackageCompatibility"] = "unknown";
            properties["supervisionPackageReason"] = "unknown";
            properties["supervisionObservedAgeMinutes"] = "unknown";
            properties["autoSignIn"] = "unknown";
            // Free-text and identity fields default to empty strings, while enum-like fields
            // default to "unknown".
            properties["autoSignInAccount"] = string.Empty;
            properties["autoSignInAccountKind"] = "unknown";
            properties["autoSignInWhy"] = string.Empty;
            properties["autoSignInSleepOnMains"] = "unknown";
            properties["autoSignInReadAgeMinutes"] = "unknown";
            properties["teamViewerClientId"] = string.Empty;
            properties["machineGuid"] = string.Empty;
            properties["hostName"] = string.Empty;

            try
            {
                // Uses synchronous System.IO on LocalFolder.Path rather than StorageFile, so this
                // static method needs no await.
                string root = Windows.Storage.ApplicationData.Current.LocalFolder.Path;
                string path = Path.Combine(root, App.aAppDataRootPath, StatusFolderName, StatusFileName);
                // No file leaves agentStatusState as "missing" and every other key at its default.
                if (!File.Exists(path))
                {
                    return properties;
                }

                // Malformed JSON, or a value of an unexpected type in a typed Value<T> call,
                // throws into the catch below. Keys already filled keep their values, so a partial
                // dictionary can be returned.
                JObject snapshot = ParseSnapshot(File.ReadAllText(path));
                string agentVersion = snapshot.Value<string>("AgentVersion");
                if (!string.IsNullOrWhiteSpace(agentVersion))
                {
                    properties["agentVersion"] = agentVersion;
                }

                // The "as" cast makes a non-object value behave the same as an absent one.
                JObject pcIdentity = snapshot["PcIdentity"] as JObject;
                if (pcIdentity != null)
                {
                    // Coalescing keeps the identity keys non-null, even when the bucket exists but
                    // lacks a field.
                    properties["teamViewerClientId"] = pcIdentity.Value<string>("TeamViewerClientId") ?? string.Empty;
                    properties["machineGuid"] = pcIdentity.Value<string>("MachineGuid") ?? string.Empty;
                    properties["hostName"] = pcIdentity.Value<string>("HostName") ?? string.Empty;
                }

                JObject clientSupervision = snapshot["ClientSupervision"] as JObject;
                if (clientSupervision != null)
                {
                    // Value<bool?> yields null for a missing key, which leaves "unknown" rather
                    // than guessing "false".
                    bool? supervisionEnabled = clientSupervision.Value<bool?>("Enabled");
                    if (supervisionEnabled.HasValue)
                    {
                        properties["supervisionEnabled"] = supervisionEnabled.Value ? "true" : "false";
                    }
                    properties["supervisionMode"] = ValueOrUnknown(clientSupervision.Value<string>("Mode"));
                    properties["supervisionState"] = ValueOrUnknown(clientSupervision.Value<string>("State"));
                    properties["supervisionReasonCode"] = ValueOrUnknown(clientSupervision.Value<string>("ReasonCode"));
                    bool? packageInstalled = clientSupervision.Value<bool?>("PackageInstalled");
                    if (packageInstalled.HasValue)
                    {
                        properties["supervisionPackageInstalled"] = packageInstalled.Value ? "true" : "false";
                    }
                    properties["supervisionPackageCompatibility"] = ValueOrUnknown(clientSupervision.Value<string>("PackageCompatibility"));
                    properties["supervisionPackageReason"] = ValueOrUnknown(clientSupervision.Value<string>("PackageReasonCode"));
                    DateTimeOffset observedAtUtc;
                    // TryParse returns false on null, so a missing ObservedAtUtc leaves the age as
                    // "unknown".
                    if (DateTimeOffset.TryParse(clientSupervision.Value<string>("ObservedAtUtc"), out observedAtUtc))
                    {
                        // Math.Max clamps a future timestamp (clock skew) to 0. An observation
                        // 90.7 minutes old truncates to "90".
                        properties["supervisionObservedAgeMinutes"] = ((int)Math.Max(0, (DateTimeOffset.UtcNow - observedAtUtc).TotalMinutes)).ToString();
                    }
                }

                // A missing or invalid bucket stays "unknown"; no healthy or errored value is invented.
                JObject autoSignInBucket = snapshot["AutoSignIn"] as JObject;
                // Computed before the trust check; AutoSignInReadAge returns null for a null
                // bucket, so this needs no separate guard.
                TimeSpan? bucketReadAge = AutoSignInReadAge(autoSignInBucket, DateTimeOffset.UtcNow);
                bool bucketFresh = SnapshotIsFresh(snapshot, DateTimeOffset.UtcNow);
                if (bucketReadAge.HasValue)
                {
                    // The read age is reported even when the bucket is not trusted, so telemetry
                    // still shows how stale the agent's read was.
                    properties["autoSignInReadAgeMinutes"] = ((int)bucketReadAge.Value.TotalMinutes).ToString();
                }
                // All four conditions must hold. Example: snapshot fresh but ReadAtUtc 80 minutes
                // old gives 80 > 75, so the verdict fields stay "unknown" while
                // autoSignInReadAgeMinutes is "80".
                if (autoSignInBucket != null && bucketFresh && bucketReadAge.HasValue && bucketReadAge.Value <= AutoSignInReadStale)
                {
                    properties["autoSignIn"] = ValueOrUnknown(autoSignInBucket.Value<string>("Verdict"));
                    properties["autoSignInAccount"] = autoSignInBucket.Value<string>("Account") ?? string.Empty;
                    properties["autoSignInAccountKind"] = ValueOrUnknown(autoSignInBucket.Value<string>("AccountKind"));
                    // Reasons are flattened with "; ", the same form the card uses.
                    properties["autoSignInWhy"] = JoinReasons(autoSignInBucket["Reasons"] as JArray);
                    properties["autoSignInSleepOnMains"] = ValueOrUnknown(autoSignInBucket.Value<string>("SleepOnMains"));
                }

                DateTimeOffset capturedAtUtc;
                // An unparseable CapturedAtUtc leaves agentStatusState "missing" even though the
                // file exists.
                if (DateTimeOffset.TryParse(snapshot.Value<string>("CapturedAtUtc"), out capturedAtUtc))
                {
                    DateTimeOffset now = DateTimeOffset.UtcNow;
                    properties["agentStatusAgeMinutes"] =
                        ((int)AgentStatusFreshness.Age(capturedAtUtc, now).TotalMinutes).ToString();
                    properties["agentStatusState"] =
                        AgentStatusFreshness.Classify(capturedAtUtc, now) == AgentStatusFreshnessState.Fresh
                            ? "fresh"
                            : "stale";
                }
            }
            catch
            {
                // Best-effort telemetry enrichment.
            }

            return properties;
        }

        /// <summary>
        /// Any exception (folder or file absent, unreadable text, bad JSON, or a throw inside
        /// BuildSummary) ends in the fallback summary instead of propagating.
        /// </summary>
        public async Task<AgentStatusSummary> ReadLatestAsync()
        {
            // Sampled before the snapshot is read so a handoff the agent imports mid-refresh cannot
            // leave the card reporting "pending" once the snapshot already shows it accepted.
            bool pairingHandoffPending = AgentPairingService.IsPairingHandoffPending();

            try
            {
                // GetFolderAsync accepts the combined relative path, so both folder levels resolve
                // in one call.
                StorageFolder root = await Windows.Storage.ApplicationData.Current.LocalFolder.GetFolderAsync(
                    Path.Combine(App.aAppDataRootPath, StatusFolderName));
                StorageFile file = await root.GetFileAsync(StatusFileName);
                string json = await FileIO.ReadTextAsync(file);
                JObject snapshot = ParseSnapshot(json);
                return BuildSummary(snapshot, pairingHandoffPending);
            }
            catch
            {
                // The fallback sets no retained-inbox fields, so RetainedInboxAvailable stays
                // false and the counts stay 0.
                return new AgentStatusSummary
                {
                    Kind = pairingHandoffPending ? StatusKind.Pending : StatusKind.Neutral,
                    Label = pairingHandoffPending ? "Pairing pending" : "No agent status",
                    Detail = pairingHandoffPending
                        ? PairingPendingDetail +
                          " No status snapshot exists yet - if the agent is not installed on this machine, " +
                          "the handoff will wait until it is."
                        : "Pair the agent, start it, then refresh status.",
                    UpdatedText = "No status snapshot",
                    SetupActionLabel = "Set up agent",
                    SetupDetail =
                        "The always-on agent is a separate install - this app cannot install it. " +
                        "If it is not on this machine yet, run the DradeZa field setup " +
                        "(INSTALL-DradeZa.cmd) from the download portal first, then sign in " +
                        "and choose Set up agent to pair."
                };
            }
        }

        /// <summary>
        /// Base states are chosen in priority order: healthy, then paired, then pending handoff,
        /// then unpaired. A staleness overlay can then downgrade only the first two.
        /// </summary>
        private static AgentStatusSummary BuildSummary(JObject snapshot, bool pairingHandoffPending)
        {
            DateTimeOffset capturedAtUtc;
            // hasTimestamp drives freshness, the overlay's age text and UpdatedText; null is
            // passed to Classify when parsing fails.
            bool hasTimestamp = DateTimeOffset.TryParse(snapshot.Value<string>("CapturedAtUtc"), out capturedAtUtc);
            AgentStatusFreshnessState freshness = AgentStatusFreshness.Classify(hasTimestamp ? capturedAtUtc : null, DateTimeOffset.UtcNow);
            string agentVersion = snapshot.Value<string>("AgentVersion");
            // The "auth=unknown" default matches neither substring test below, so a missing
            // AuthStatus means neither paired nor token-ready.
            string authStatus = snapshot.Value<string>("AuthStatus") ?? "auth=unknown";
            JObject ingest = snapshot["Ingest"] as JObject;
            JObject dicom = snapshot["Dicom"] as JObject;
            AgentRetainedInboxSummary retainedInbox = BuildRetainedInboxSummary(snapshot["RetainedRepository"] as JObject);

            // Auth state comes from a case-insensitive substring search of free text. For example,
            // "auth=Paired; access token expires in 40m" sets both flags.
            bool paired = authStatus.IndexOf("auth=paired", StringComparison.OrdinalIgnoreCase) >= 0;
            bool tokenReady = authStatus.IndexOf("access token expires", StringComparison.OrdinalIgnoreCase) >= 0;
            // Comparing with true treats a missing block, a missing field or null as false.
            bool dicomEnabled = dicom != null && dicom.Value<bool?>("Enabled") == true;
            bool dicomListening = dicom != null && dicom.Value<bool?>("Listening") == true;
            bool ingestEnabled = ingest != null && ingest.Value<bool?>("Enabled") == true;
            bool ingestWatching = ingest != null && ingest.Value<bool?>("Watching") == true;
            // A missing HeartbeatCount shows as "heartbeats=0".
            int heartbeatCount = snapshot.Value<int?>("HeartbeatCount") ?? 0;
            string setupActionLabel = "Set up agent";
            StatusKind kind = StatusKind.Idle;
            string label = "Agent idle";
            string setupDetail;

            // A disabled listener does not block health; only an enabled one that is not active
            // does. Because this branch is checked first, a token-ready report counts as healthy
            // even without "auth=paired" in the text.
            if (tokenReady && (!dicomEnabled || dicomListening) && (!ingestEnabled || ingestWatching))
            {
                kind = StatusKind.Ok;
                label = "Agent healthy";
                setupActionLabel = "Refresh pairing";
                setupDetail = "Setup: paired and healthy. Persistent service/startup registration remains owner-approved; support bundles include this status snapshot.";
                if (pairingHandoffPending)
                {
                    setupDetail += " A new pairing handoff is waiting; the agent imports it within seconds while running.";
                }
            }
            else if (paired)
            {
                // Paired but not healthy. Example: token missing, or ingest enabled but not
                // watching.
                kind = StatusKind.Warn;
                label = "Agent paired";
                setupActionLabel = "Refresh pairing";
                setupDetail = "Setup: pairing exists, but the agent has not reported a usable access token and healthy listeners yet. Refresh status after the next heartbeat or owner-approved agent start.";
                if (pairingHandoffPending)
                {
                    setupDetail += " A new pairing handoff is also waiting for the agent.";
                }
            }
            else if (pairingHandoffPending)
            {
                // Reached only when the report shows no pairing at all but a local handoff exists.
                kind = StatusKind.Pending;
                label = "Pairing pending";
                setupDetail = "Setup: " + PairingPendingDetail;
            }
            else
            {
                // Kind stays at its Idle default for the unpaired case.
                label = "Agent unpaired";
                setupDetail = "Setup: choose Set up agent while signed in to write a local pairing handoff. A running up-to-date agent imports it within seconds; older agents pick it up on the next heartbeat or start.";
            }

            // Freshness overlay - a healthy-looking label from a stale snapshot is worse than
            // "unknown".
            string stateNote = null;
            // Only Ok and Warn are downgraded, because those claim a live agent; Pending and Idle
            // keep their label. Example: a healthy report 3 hours old becomes Warn "Agent not
            // responding", with "3h" in the note.
            if (freshness != AgentStatusFreshnessState.Fresh && (kind == StatusKind.Ok || kind == StatusKind.Warn))
            {
                // FormatDuration gives the bare age, so the two sentences below can attach "old"
                // and "ago" themselves.
                string ageText = hasTimestamp ? FormatDuration(AgentStatusFreshness.Age(capturedAtUtc, DateTimeOffset.UtcNow)) : "unknown age";
                kind = StatusKind.Warn;
                label = "Agent not responding";
                stateNote = "status snapshot is " + ageText + " old (heartbeat is ~5 min) - details below are the last report, not current state";
                setupDetail = "Setup: the agent last reported " + (hasTimestamp ? ageText + " ago" : "at an unknown time") + ", well past its ~5-minute heartbeat, so the agent process is likely not running on this machine. Start the agent (DradeZaAgent under Programs in LocalAppData, or re-run the field setup), then refresh status here.";
                if (pairingHandoffPending)
                {
                    setupDetail += " A pairing handoff is also waiting and will be imported once the agent runs.";
                }
            }

            // The auto-sign-in bucket is only surfaced while the snapshot is fresh.
            string autoSignInText = freshness == AgentStatusFreshnessState.Fresh
                ? BuildAutoSignInText(snapshot["AutoSignIn"] as JObject, DateTimeOffset.UtcNow)
                : null;
            // Both auto-sign-in outputs are gated on freshness, so a stale snapshot shows no line
            // and offers no setup button.
            bool autoSignInSetupOffered = freshness == AgentStatusFreshnessState.Fresh && AutoSignInNeedsSetup(snapshot["AutoSignIn"] as JObject);

            // Crash-report line, shown only when the card itself is fresh, like the auto-sign-in line.
            string crashReportsLocalDumps = (snapshot["CrashReports"] as JObject)?.Value<string>("LocalDumps");
            // LocalDumps may be null when the snapshot lacks CrashReports; the string is passed on
            // as is.
            string crashReportsText = freshness == AgentStatusFreshnessState.Fresh
                ? CrashReportsSetupAgentChannel.DescribeForCard(crashReportsLocalDumps)
                : null;
            bool crashReportsSetupOffered = freshness == AgentStatusFreshnessState.Fresh
                && CrashReportsSetupAgentChannel.OfferSetup(crashReportsLocalDumps);

            string heartbeatText = "heartbeats=" + heartbeatCount.ToString();
            string ingestText = ingestEnabled ? (ingestWatching ? "ingest watching" : "ingest not watching") : "ingest disabled";
            // Dereferencing dicom here is fine because dicomListening can be true only when dicom
            // is non-null. A missing Port prints 0.
            string dicomText = !dicomEnabled ? "DICOM disabled" : (!dicomListening ? "DICOM enabled but not listening" : "DICOM listening on " + (dicom.Value<int?>("Port") ?? 0).ToString());
            // The conditional yields an int? that becomes 0 when the Dicom block or the counter is
            // absent.
            string receivedText = "received=" + (dicom == null ? null : dicom.Value<int?>("ReceivedCount")).GetValueOrDefault().ToString();
            string rejectedText = "rejected=" + (dicom == null ? null : dicom.Value<int?>("RejectedAssociationCount")).GetValueOrDefault().ToString();

            // Null or blank parts are dropped, so an absent stateNote or version leaves no empty
            // separator. retainedInbox.Detail is always set.
            string detail = JoinDisplayParts("; ",
                stateNote,
                string.IsNullOrWhiteSpace(agentVersion) ? null : "agent v" + agentVersion,
                authStatus,
                heartbeatText,
                ingestText,
                dicomText,
                receivedText,
                rejectedText,
                retainedInbox.Detail);

            // FormatAge normalises to UTC before subtracting, so offsets in the agent's timestamp
            // do not shift the age.
            return new AgentStatusSummary
            {
                Kind = kind,
                Label = label,
                Detail = detail,
                UpdatedText = hasTimestamp ? "Agent status " + FormatAge(DateTimeOffset.UtcNow - capturedAtUtc.ToUniversalTime()) : "Agent status timestamp unavailable",
                SetupActionLabel = setupActionLabel,
                SetupDetail = setupDetail,
                AutoSignInText = autoSignInText,
                AutoSignInSetupOffered = autoSignInSetupOffered,
                CrashReportsText = crashReportsText,
                CrashReportsSetupOffered = crashReportsSetupOffered,
                RetainedInboxAvailable = retainedInbox.Available,
                AgentPendingFileCount = retainedInbox.AgentPendingFileCount,
                AppLocalStateInboxFileCount = retainedInbox.AppLocalStateInboxFileCount,
                AppLocalStatePackageCount = retainedInbox.AppLocalStatePackageCount,
                RetainedInboxDetail = retainedInbox.Detail
            };
        }

        // Timestamps stay the text the agent wrote (ISO with offset); parsing them into local
        // DateTime values would lose the offset and re-read them in the current culture.
        internal static JObject ParseSnapshot(string json)
        {
            // DateParseHandling.None keeps date-like strings as JValue strings, so the later
            // Value<string> plus TryParse calls see the original text.
            using (var reader = new Newtonsoft.Json.JsonTextReader(new StringReader(json)) { DateParseHandling = Newtonsoft.Json.DateParseHandling.None })
            {
                return JObject.Load(reader);
            }
        }

        /// <summary>
        /// Whitespace counts as missing, so "  " becomes "unknown".
        /// </summary>
        private static string ValueOrUnknown(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "unknown" : value;
        }

        // Age of the agent's own diagnostic read, or null when the bucket omits ReadAtUtc or it
        // cannot be parsed.
        internal static TimeSpan? AutoSignInReadAge(JObject autoSignIn, DateTimeOffset nowUtc)
        {
            DateTimeOffset readAtUtc;
            // A bucket with no ReadAtUtc or an unparseable one yields null. Callers treat that as
            // "age unknown", not as stale.
            if (autoSignIn != null && DateTimeOffset.TryParse(autoSignIn.Value<string>("ReadAtUtc"), out readAtUtc))
            {
                return AgentStatusFreshness.Age(readAtUtc, nowUtc);
            }

            return null;
        }

        /// <summary>
        /// Used by the telemetry path; BuildSummary classifies the same timestamp itself.
        /// </summary>
        private static bool SnapshotIsFresh(JObject snapshot, DateTimeOffset nowUtc)
        {
            DateTimeOffset capturedAtUtc;
            return DateTimeOffset.TryParse(snapshot.Value<string>("CapturedAtUtc"), out capturedAtUtc) &&
                AgentStatusFreshness.Classify(capturedAtUtc, nowUtc) == AgentStatusFreshnessState.Fresh;
        }

        /// <summary>
        /// Blank entries are skipped and the rest are trimmed. Example: ["no password ", "", "task
        /// missing"] gives "no password; task missing". Null input gives an empty string.
        /// </summary>
        private static string JoinReasons(JArray reasons)
        {
            if (reasons == null)
            {
                return string.Empty;
            }

            List<string> parts = new List<string>();
            foreach (JToken token in reasons)
            {
                string value = token == null ? null : token.ToString();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    parts.Add(value.Trim());
                }
            }
            return string.Join("; ", parts);
        }

        // Builds the Windows auto-login line from what the agent observed (plus the staleness overlay).
        // Returns null when the bucket is absent or its verdict is unknown.
        internal static string BuildAutoSignInText(JObject autoSignIn, DateTimeOffset nowUtc)
        {
            if (autoSignIn == null)
            {
                return null;
            }

            TimeSpan? readAge = AutoSignInReadAge(autoSignIn, nowUtc);
            // Unlike telemetry, a stale read still shows text, prefixed with a note. A read 2
            // hours old formats as "Last checked 2h ago ...".
            string staleNote = readAge.HasValue && readAge.Value > AutoSignInReadStale
                ? "Last checked " + FormatDuration(readAge.Value) + " ago (the agent has not re-read it since): "
                : string.Empty;
            // Trimmed lower-case form, so "On " matches the "on" case.
            string verdict = (autoSignIn.Value<string>("Verdict") ?? string.Empty).Trim().ToLowerInvariant();
            string account = (autoSignIn.Value<string>("Account") ?? string.Empty).Trim();
            string sleepOnMains = (autoSignIn.Value<string>("SleepOnMains") ?? string.Empty).Trim();
            // This comparison is exact, unlike the normalised verdict. Empty, "never" and
            // "unknown" drop the sleep clause.
            string sleepClause = string.IsNullOrWhiteSpace(sleepOnMains) ||
                sleepOnMains == "never" ||
                sleepOnMains == "unknown"
                    ? string.Empty
                    : "; this PC sleeps after " + sleepOnMains + " on mains power";

            switch (verdict)
            {
                case "on":
                {
                    // The account is inserted as is, even if empty.
                    return staleNote + "Auto sign-in on: after a restart Windows signs in as " + account + ", DradeZa starts and the screen locks" + sleepClause + ".";
                }
                case "partial":
                {
                    // When no reasons are listed, a generic phrase stands in so the sentence still
                    // reads whole.
                    string reasons = JoinReasons(autoSignIn["Reasons"] as JArray);
                    string accountClause = string.IsNullOrWhiteSpace(account) ? string.Empty : " for " + account;
                    return staleNote + "Auto sign-in partly set up" + accountClause + ": " + (string.IsNullOrWhiteSpace(reasons) ? "some pieces are missing" : reasons) + ". Press Set up automatic sign-in below to finish it (one Windows admin prompt; the setup window may ask for this account's Windows password)" + sleepClause + ".";
                }
                case "off":
                {
                    return staleNote + "Auto sign-in off: after a restart this PC waits at the Windows sign-in screen and DradeZa does not run. Press Set up automatic sign-in below (one Windows admin prompt; the setup window may ask for this account's Windows password)" + sleepClause + ".";
                }
                default:
                {
                    // Unknown verdict - never invent one.
                    return null;
                }
            }
        }

        // "off" / "partial" are the repairable states; "on", "unknown" or a missing bucket offer nothing.
        internal static bool AutoSignInNeedsSetup(JObject autoSignIn)
        {
            // A missing bucket never offers setup.
            if (autoSignIn == null)
            {
                return false;
            }

            // Uses the same normalisation as BuildAutoSignInText, so the setup offer agrees with
            // the "off" and "partial" texts.
            string verdict = (autoSignIn.Value<string>("Verdict") ?? string.Empty).Trim().ToLowerInvariant();
            return verdict == "off" || verdict == "partial";
        }

        /// <summary>
        /// Ages under one minute, including negative ones from a future timestamp, read "just now";
        /// anything longer gets " ago" appended.
        /// </summary>
        private static string FormatAge(TimeSpan age)
        {
            if (age < TimeSpan.FromMinutes(1))
            {
                return "just now";
            }

            return FormatDuration(age) + " ago";
        }

        // Shared minute/hour/day bucketing; the suffix is applied by each call site.
        private static string FormatDuration(TimeSpan age)
        {
            // Clamping keeps a future timestamp from printing a negative age.
            if (age < TimeSpan.Zero)
            {
                age = TimeSpan.Zero;
            }

            if (age < TimeSpan.FromHours(1))
            {
                // Math.Round uses banker's rounding: 59.5 minutes rounds to 60 and prints "60m".
                // Max keeps a zero age from printing "0m".
                return Math.Max(1, (int)Math.Round(age.TotalMinutes)).ToString() + "m";
            }

            // The boundary is 48 hours: 47 hours prints "47h", 50 hours prints "2 days", and 60
            // hours (2.5 days) also rounds to "2 days".
            if (age >= TimeSpan.FromHours(48))
            {
                return ((int)Math.Round(age.TotalDays)).ToString() + " days";
            }

            // Between 1 and 48 hours the age is rounded to whole hours, for example 90 minutes
            // gives "2h".
            return Math.Max(1, (int)Math.Round(age.TotalHours)).ToString() + "h";
        }

        /// <summary>
        /// A missing RetainedRepository gives Available false and zero counts, with a detail line
        /// saying the status is unavailable.
        /// </summary>
        private static AgentRetainedInboxSummary BuildRetainedInboxSummary(JObject retainedRepository)
        {
            if (retainedRepository == null)
            {
                return new AgentRetainedInboxSummary { Detail = "retained handoff status unavailable" };
            }

            int agentPendingFileCount = retainedRepository.Value<int?>("AgentPendingFileCount") ?? 0;
            int appLocalStateInboxFileCount = retainedRepository.Value<int?>("AppLocalStateInboxFileCount") ?? 0;
            int appLocalStatePackageCount = retainedRepository.Value<int?>("AppLocalStatePackageCount") ?? 0;
            // The package count decides whether the app-inbox count is meaningful. Pending 3 with
            // packages 0 gives "retained handoff pending=3 app inbox unavailable".
            string detail = appLocalStatePackageCount > 0
                ? "retained handoff pending=" + agentPendingFileCount.ToString() + " app inbox=" + appLocalStateInboxFileCount.ToString()
                : "retained handoff pending=" + agentPendingFileCount.ToString() + " app inbox unavailable";

            return new AgentRetainedInboxSummary
            {
                Available = true,
                AgentPendingFileCount = agentPendingFileCount,
                AppLocalStateInboxFileCount = appLocalStateInboxFileCount,
                AppLocalStatePackageCount = appLocalStatePackageCount,
                Detail = detail
            };
        }

        /// <summary>
        /// A null array is treated as empty, giving an empty string.
        /// </summary>
        private static string JoinDisplayParts(string separator, params string[] values)
        {
            return string.Join(separator, Array.FindAll(values ?? new string[0], value => !string.IsNullOrWhiteSpace(value)));
        }
    }

    /// <summary>
    /// Carries the card state built by BuildSummary or by the ReadLatestAsync fallback.
    /// </summary>
    internal sealed class AgentStatusSummary
    {
        public StatusKind Kind { get; set; }
        public string Label { get; set; }
        public string Detail { get; set; }
        public string UpdatedText { get; set; }
        public string SetupActionLabel { get; set; }
        public string SetupDetail { get; set; }
        // Null when the snapshot has no usable auto-sign-in bucket or is stale.
        public string AutoSignInText { get; set; }
        /// <summary>
        /// True only for a fresh snapshot whose verdict normalises to "off" or "partial".
        /// </summary>
        public bool AutoSignInSetupOffered { get; set; }
        public string CrashReportsText { get; set; }
        public bool CrashReportsSetupOffered { get; set; }
        /// <summary>
        /// False when the snapshot lacks RetainedRepository or no snapshot could be read.
        /// </summary>
        public bool RetainedInboxAvailable { get; set; }
        public int AgentPendingFileCount { get; set; }
        public int AppLocalStateInboxFileCount { get; set; }
        public int AppLocalStatePackageCount { get; set; }
        public string RetainedInboxDetail { get; set; }

        public AgentStatusSummary()
        {
        }
    }
}
