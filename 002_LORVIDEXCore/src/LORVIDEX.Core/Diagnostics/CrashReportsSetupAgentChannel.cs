using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LORVIDEX.Core.Diagnostics
{
    /// <summary>
    /// The app cannot raise an elevation prompt itself, so turning on the
    /// Windows setting that keeps LORVIDEX.exe crash dumps goes through the agent:
    /// the app writes a request file into the agent state folder, the agent
    /// raises the single Windows admin prompt and writes the outcome back.
    /// This class holds the file contracts, the request checks and the
    /// sentences the card shows.
    /// </summary>
    public static class CrashReportsSetupAgentChannel
    {
        /// <summary>Agent status capability advertised while the prompt path works.</summary>
        public const string Capability = "crash-reports-setup";
        /// <summary>The app writes this file, in the agent state directory, to press the Windows admin prompt.</summary>
        public const string RequestFileName = "crash-reports-setup-request.json";
        /// <summary>The agent writes this file, in the agent state directory, with how the press ended.</summary>
        public const string ResponseFileName = "crash-reports-setup-response.json";
        /// <summary>How old a request may be and still be answered.</summary>
        public static readonly TimeSpan MaxRequestAge = TimeSpan.FromMinutes(2);
        /// <summary>The request id shape the app itself writes; anything else is dropped unread.</summary>
        private static readonly Regex RequestIdPattern = new Regex("^[A-Za-z0-9-]{1,64}$", RegexOptions.CultureInvariant);

        /// <summary>Outcome: the Windows prompt is on screen.</summary>
        public const string OutcomePromptShown = "prompt-shown";
        /// <summary>Outcome: the setting write finished; crash reports are on.</summary>
        public const string OutcomeFinished = "finished";
        /// <summary>Outcome: crash reports were already on.</summary>
        public const string OutcomeAlreadyOn = "already-on";
        /// <summary>Outcome: the admin prompt was declined.</summary>
        public const string OutcomeCancelled = "cancelled";
        /// <summary>Outcome: the write did not complete.</summary>
        public const string OutcomeFailed = "failed";
        /// <summary>Outcome: the request was older than the agent will still answer; nothing was asked.</summary>
        public const string OutcomeStale = "stale";
        /// <summary>Outcome: no request file could be read; nothing was asked.</summary>
        public const string OutcomeUnreadable = "unreadable";
        /// <summary>Outcome: the agent runs elevated on this PC, where Windows shows no admin prompt for it.</summary>
        public const string OutcomeAgentElevated = "agent-elevated";

        /// <summary>True when the LocalDumps state keeps a dump of LORVIDEX.exe.</summary>
        public static bool KeepsDumps(string localDumps)
        {
            return localDumps == "on" || localDumps == "on-other-values" || localDumps == "parent-only";
        }

        /// <summary>True when the one-prompt setting would actually change something here.</summary>
        public static bool OfferSetup(string localDumps)
        {
            return localDumps == "off" || localDumps == "off-by-parent";
        }

        /// <summary>The crash dump card's sentence for a LocalDumps state, or null for any other value.</summary>
        public static string DescribeForCard(string localDumps)
        {
            switch (localDumps ?? string.Empty)
            {
                case "on":
                    return "Crash reports on: when DradeZa crashes, Windows keeps a crash dump on this PC (the last " + 3.ToString(CultureInfo.InvariantCulture) + ") so Northwind can find the cause.";
                case "on-other-values":
                    return "Crash reports on: Windows keeps DradeZa crash dumps on this PC (with this PC's own settings).";
                case "parent-only":
                    return "Crash reports on: this PC keeps a crash dump for every program, DradeZa included.";
                case "off":
                case "off-by-parent":
                    return "Crash reports off: when DradeZa crashes, Windows keeps nothing Northwind can read to find the cause. Press Turn on crash reports below (one Windows admin prompt).";
                case OutcomeUnreadable:
                    return "Crash reports: unknown (the agent could not read Windows' crash dump setting).";
                default:
                    return null;
            }
        }

        /// <summary>The card's sentence for one agent outcome (prompt-shown, finished,
        /// already-on, cancelled, failed, stale, unreadable, agent-elevated).</summary>
        public static string DescribeOutcome(string outcome, string detail)
        {
            switch (outcome ?? string.Empty)
            {
                case OutcomePromptShown:
                    return "Approve the Windows admin prompt to turn on crash reports (it says \"Windows Command Processor\", verified publisher Microsoft Windows).";
                case OutcomeFinished:
                    return "Done: crash reports are on.";
                case OutcomeAlreadyOn:
                    return "Crash reports were already on on this PC.";
                case OutcomeCancelled:
                    return "Not changed: the Windows admin prompt was declined. Press Turn on crash reports to try again.";
                case OutcomeAgentElevated:
                    return "Not changed: the agent runs as administrator on this PC, so Windows shows no prompt for it. Ask Northwind support to turn crash reports on here.";
                case OutcomeUnreadable:
                case OutcomeStale:
                    return "Not changed: the agent could not use this press. Press Turn on crash reports again.";
                default:
                    return "Not done" + (string.IsNullOrWhiteSpace(detail) ? "." : ": " + detail.TrimEnd('.') + ".");
            }
        }

        /// <summary>The fixed payload the agent passes to cmd.exe through its single UAC prompt: the LocalDumps parent key is created when missing, then the LORVIDEX.exe child key is written.</summary>
        public static string ElevatedCommandArguments(string systemDirectory)
        {
            if (string.IsNullOrWhiteSpace(systemDirectory) || systemDirectory.IndexOf('"') >= 0) throw new ArgumentException("The Windows system folder is needed.", "systemDirectory");
            var reg = "\"" + Path.Combine(systemDirectory.Trim().TrimEnd('\\'), "reg.exe") + "\"";
            const string parent = @"HKLM\SOFTWARE\Microsoft\Windows\Windows Error Reporting\LocalDumps";
            const string child = parent + @"\LORVIDEX.exe";
            var command = reg + " query \"" + child + "\" /reg:64 >nul 2>&1 || ((" + reg + " query \"" + parent + "\" /reg:64 >nul 2>&1 || " + reg + " add \"" + parent + "\" /v DumpCount /t REG_DWORD /d 0 /f /reg:64 >nul) && " + reg + " add \"" + child + "\" /v DumpType /t REG_DWORD /d " + 1.ToString(CultureInfo.InvariantCulture) + " /f /reg:64 >nul && " + reg + " add \"" + child + "\" /v DumpCount /t REG_DWORD /d " + 3.ToString(CultureInfo.InvariantCulture) + " /f /reg:64 >nul)";
            return "/d /s /c \"" + command + "\"";
        }

        /// <summary>One request file: its random id plus when the app wrote it.
        /// Serialized with Newtonsoft, the serializer the rest of this assembly uses.</summary>
        public static string BuildRequest(string requestId, DateTimeOffset createdAtUtc)
        {
            return new JObject { { "RequestId", requestId ?? string.Empty }, { "CreatedAtUtc", createdAtUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture) } }.ToString(Formatting.Indented);
        }

        /// <summary>One response file: how the press ended, in the fixed Outcome
        /// vocabulary, and the LocalDumps value the agent read when it was written.</summary>
        public static string BuildResponse(string requestId, string outcome, string detail, string localDumps, DateTimeOffset atUtc)
        {
            return new JObject { { "RequestId", requestId ?? string.Empty }, { "Outcome", outcome ?? string.Empty }, { "Detail", detail ?? string.Empty }, { "LocalDumps", localDumps ?? string.Empty }, { "AtUtc", atUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture) } }.ToString(Formatting.Indented);
        }

        /// <summary>Whether the agent should ask Windows for this request. The
        /// agent state mailbox is a plain folder the standard user can write, so
        /// the file is only ever trusted as far as it claims: a request id the
        /// app would write, a time that is not far in the future, and a time that
        /// has not gone stale. A stale request is answered as stale, not acted on.</summary>
        public static CrashReportsSetupDecision Decide(string requestJson, DateTimeOffset fileWrittenUtc, DateTimeOffset nowUtc)
        {
            var request = TryParse(requestJson);
            if (request == null) return new CrashReportsSetupDecision(false, string.Empty, OutcomeUnreadable, "the request file could not be read");
            var requestId = StringOrNull(request["RequestId"]) ?? string.Empty;
            if (!RequestIdPattern.IsMatch(requestId)) return new CrashReportsSetupDecision(false, string.Empty, OutcomeUnreadable, "the request id is not one the app writes");
            DateTimeOffset createdAt;
            if (!DateTimeOffset.TryParse(StringOrNull(request["CreatedAtUtc"]), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out createdAt)) return new CrashReportsSetupDecision(false, requestId, OutcomeUnreadable, "the request has no time");
            var claimed = createdAt < fileWrittenUtc ? createdAt : fileWrittenUtc;
            var newest = createdAt > fileWrittenUtc ? createdAt : fileWrittenUtc;
            if (nowUtc - claimed > MaxRequestAge || newest - nowUtc > TimeSpan.FromMinutes(1)) return new CrashReportsSetupDecision(false, requestId, OutcomeStale, "the request is from " + createdAt.ToString("O", CultureInfo.InvariantCulture) + "; Turn on crash reports must be clicked again");
            return new CrashReportsSetupDecision(true, requestId, OutcomePromptShown, string.Empty);
        }

        /// <summary>The outcome the agent answered, or null when the file is not an
        /// answer to this request.</summary>
        public static CrashReportsSetupResponse ParseResponse(string json, string requestId)
        {
            var response = TryParse(json);
            if (response == null || !string.Equals(StringOrNull(response["RequestId"]), requestId, StringComparison.Ordinal)) return null;
            return new CrashReportsSetupResponse(StringOrNull(response["Outcome"]) ?? string.Empty, StringOrNull(response["Detail"]) ?? string.Empty, StringOrNull(response["LocalDumps"]) ?? string.Empty);
        }

        /// <summary>True when an agent status JSON lists the prompt capability in
        /// its Capabilities array of strings. Nothing is asked of an agent that
        /// does not advertise the channel.</summary>
        public static bool AgentAdvertises(string agentStatusJson)
        {
            var status = TryParse(agentStatusJson);
            var capabilities = status == null ? null : status["Capabilities"] as JArray;
            if (capabilities == null) return false;
            foreach (var item in capabilities)
            {
                if (string.Equals(StringOrNull(item), Capability, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        private static string StringOrNull(JToken token)
        {
            return token == null || token.Type != JTokenType.String ? null : (string)token;
        }

        /// <summary>The JObject in JSON, or null: nothing to read, junk, or not an
        /// object. A leading byte-order mark is ignored.</summary>
        private static JObject TryParse(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                using (var reader = new JsonTextReader(new StringReader(json.Trim().TrimStart('\uFEFF'))) { DateParseHandling = DateParseHandling.None })
                {
                    return JToken.Load(reader) as JObject;
                }
            }
            catch { return null; }
        }
    }

    public sealed class CrashReportsSetupDecision
    {
        public CrashReportsSetupDecision(bool start, string requestId, string outcome, string detail)
        {
            Start = start;
            RequestId = requestId;
            Outcome = outcome;
            Detail = detail;
        }
        /// <summary>Whether the agent should raise the Windows admin prompt and write the setting.</summary>
        public bool Start { get; private set; }
        /// <summary>The request's own id, which the response must carry back; empty for an unreadable request.</summary>
        public string RequestId { get; private set; }
        /// <summary>What the agent will answer: the prompt marker, stale, or unreadable.</summary>
        public string Outcome { get; private set; }
        /// <summary>The printable reason, or empty when the prompt marker is the whole answer.</summary>
        public string Detail { get; private set; }
    }

    public sealed class CrashReportsSetupResponse
    {
        public CrashReportsSetupResponse(string outcome, string detail, string localDumps)
        {
            Outcome = outcome;
            Detail = detail;
            LocalDumps = localDumps;
        }
        /// <summary>How the press ended, in CrashReportsSetupAgentChannel's fixed Outcome* vocabulary.</summary>
        public string Outcome { get; private set; }
        /// <summary>The printable reason, or empty where the outcome speaks for itself.</summary>
        public string Detail { get; private set; }
        /// <summary>The LocalDumps state the agent read when it wrote this answer.</summary>
        public string LocalDumps { get; private set; }
    }
}
