using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LORVIDEX.Core.Ingest
{
    // The channel through which the app asks the agent to set up (or fix)
    // sharing: a request file and a response file in a folder both use. The
    // app interprets nothing in them but the capability name.
    public static class ShareSetupAgentChannel
    {
        // What the agent's status file advertises under Capabilities once an
        // agent that reads this channel is running.
        public const string Capability = "share-setup";
        // The files, in the shared folder.
        public const string RequestFileName = "share-setup-request.json";
        public const string ResponseFileName = "share-setup-response.json";
        // The Outcome vocabulary.
        public const string OutcomePromptShown = "prompt-shown";
        public const string OutcomeStarted = "started";
        public const string OutcomeCancelled = "cancelled";
        public const string OutcomeFailed = "failed";
        public const string OutcomeNoLauncher = "no-launcher";
        public const string OutcomeStale = "stale";
        public const string OutcomeUnreadable = "unreadable";
        public const string OutcomeAgentElevated = "agent-elevated";
        public const string OutcomeLauncherChanged = "launcher-changed";

        private static readonly Regex RequestIdPattern = new Regex("^[A-Za-z0-9-]{1,64}$", RegexOptions.CultureInvariant);

        public static readonly TimeSpan MaxRequestAge = TimeSpan.FromMinutes(2);

        public static string BuildRequest(string requestId, DateTimeOffset createdAtUtc)
        {
            var json = new JObject();
            json["RequestId"] = requestId ?? string.Empty;
            json["CreatedAtUtc"] = createdAtUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
            return json.ToString(Formatting.Indented);
        }

        public static string BuildResponse(string requestId, string outcome, string detail, DateTimeOffset atUtc)
        {
            var json = new JObject();
            json["RequestId"] = requestId ?? string.Empty;
            json["Outcome"] = outcome ?? string.Empty;
            json["Detail"] = detail ?? string.Empty;
            json["AtUtc"] = atUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
            return json.ToString(Formatting.Indented);
        }

        // Whether a pending request should be started, and with what answer
        // when not. CreatedAtUtc is the request's own clock, so the request is
        // judged by the earlier and the later of it and the file's write time:
        // too old by the earlier, or too far ahead of now by the later, and it
        // is stale.
        public static ShareSetupDecision Decide(string requestJson, DateTimeOffset fileWrittenUtc, DateTimeOffset nowUtc, bool launcherExists)
        {
            var json = TryParse(requestJson);
            if (json == null)
            {
                return new ShareSetupDecision(false, string.Empty, OutcomeUnreadable, "the request file could not be read");
            }
            var requestId = (string)json["RequestId"] ?? string.Empty;
            if (!RequestIdPattern.IsMatch(requestId))
            {
                return new ShareSetupDecision(false, string.Empty, OutcomeUnreadable, "the request id is not one the app writes");
            }
            DateTimeOffset createdAtUtc;
            if (!DateTimeOffset.TryParse((string)json["CreatedAtUtc"], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out createdAtUtc))
            {
                return new ShareSetupDecision(false, requestId, OutcomeUnreadable, "the request has no time");
            }
            var apart = (createdAtUtc < fileWrittenUtc ? createdAtUtc : fileWrittenUtc);
            var newest = (createdAtUtc > fileWrittenUtc ? createdAtUtc : fileWrittenUtc);
            if (nowUtc - apart > MaxRequestAge || newest - nowUtc > TimeSpan.FromMinutes(1))
            {
                return new ShareSetupDecision(false, requestId, OutcomeStale, "the request is from " + createdAtUtc.ToString("O", CultureInfo.InvariantCulture) + "; Set up sharing must be clicked again");
            }
            if (!launcherExists)
            {
                return new ShareSetupDecision(false, requestId, OutcomeNoLauncher, "Set-Up-Sharing.cmd is not in the app's share-setup folder");
            }
            return new ShareSetupDecision(true, requestId, OutcomeStarted, string.Empty);
        }

        // The response, only for the request written this time: a response the
        // last request left behind must not settle this one.
        public static ShareSetupAgentResponse ParseResponse(string json, string requestId)
        {
            var parsed = TryParse(json);
            if (parsed == null || !string.Equals((string)parsed["RequestId"], requestId, StringComparison.Ordinal))
            {
                return null;
            }
            return new ShareSetupAgentResponse((string)parsed["Outcome"] ?? string.Empty, (string)parsed["Detail"] ?? string.Empty);
        }

        public static bool AgentAdvertises(string agentStatusJson)
        {
            var json = TryParse(agentStatusJson);
            var capabilities = json == null ? null : json["Capabilities"] as JArray;
            if (capabilities == null)
            {
                return false;
            }
            foreach (var capability in capabilities)
            {
                if (string.Equals((string)capability, Capability, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private static JObject TryParse(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }
            try
            {
                using (var reader = new JsonTextReader(new StringReader(json.Trim().TrimStart('\uFEFF'))))
                {
                    // A date token must arrive as a string, so CreatedAtUtc is
                    // parsed word for word as BuildRequest wrote it.
                    reader.DateParseHandling = DateParseHandling.None;
                    return JToken.Load(reader) as JObject;
                }
            }
            catch
            {
                return null;
            }
        }
    }

    // What Decide settled, for the app to write back verbatim.
    public sealed class ShareSetupDecision
    {
        public ShareSetupDecision(bool start, string requestId, string outcome, string detail)
        {
            Start = start;
            RequestId = requestId;
            Outcome = outcome;
            Detail = detail;
        }

        public bool Start { get; private set; }
        public string RequestId { get; private set; }
        public string Outcome { get; private set; }
        public string Detail { get; private set; }
    }

    public sealed class ShareSetupAgentResponse
    {
        public ShareSetupAgentResponse(string outcome, string detail)
        {
            Outcome = outcome;
            Detail = detail;
        }

        public string Outcome { get; private set; }
        public string Detail { get; private set; }
    }
}
