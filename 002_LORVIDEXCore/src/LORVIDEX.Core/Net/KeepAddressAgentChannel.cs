using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LORVIDEX.Core.Net
{
    /// <summary>
    /// The files the app and the agent use to change this PC's IPv4 address: "use this IPv4 from
    /// now on" (<see cref="ActionFixed"/>) and "take the address from the router again, putting the
    /// fixed address back if the router gives nothing" (<see cref="ActionRouter"/>). The app writes
    /// the request file, the agent decides (<see cref="Decide"/>) and writes the response file.
    /// This class owns the file shapes, the decision, the scripts, the verification and the
    /// plain-language texts, every piece pure.
    /// </summary>
    public static class KeepAddressAgentChannel
    {
        /// <summary>
        /// The capability an agent advertises in its Capabilities array.
        /// </summary>
        public const string Capability = "keep-address";

        /// <summary>A pending request the app asked for.</summary>
        public const string RequestFileName = "keep-address-request.json";

        /// <summary>The agent's answer (last one wins).</summary>
        public const string ResponseFileName = "keep-address-response.json";

        public const string ActionFixed = "fixed";
        public const string ActionRouter = "router";

        public const string OutcomePromptShown = "prompt-shown";
        public const string OutcomeDone = "done";
        public const string OutcomeCancelled = "cancelled";
        public const string OutcomeFailed = "failed";
        public const string OutcomeStale = "stale";
        public const string OutcomeUnreadable = "unreadable";
        public const string OutcomeChanged = "changed";
        public const string OutcomeAlready = "already";
        public const string OutcomeMissingFacts = "missing-facts";
        public const string OutcomeAgentElevated = "agent-elevated";
        public const string OutcomeNotOurs = "not-ours";

        /// <summary>A request a user just pressed for is this old at most; more is an old leftover.</summary>
        public static readonly TimeSpan MaxRequestAge = TimeSpan.FromMinutes(2);

        /// <summary>
        /// How long the app keeps checking the network after the agent answered.
        /// </summary>
        public static readonly TimeSpan VerifyFor = TimeSpan.FromSeconds(20);

        /// <summary>
        /// Distinct change-script exit codes so the agent names what happened instead of "the script
        /// exited 1". 3 changed before approval, 4 Windows refused the address command, 5 Windows did
        /// not set the DNS servers, 6 the card never got an address from the router.
        /// </summary>
        public const int ExitDone = 0;
        public const int ExitChangedBeforeApproval = 3;
        public const int ExitAddressRefused = 4;
        public const int ExitDnsRefusedPutBack = 5;
        public const int ExitNoRouterPutBack = 6;

        private static readonly Regex RequestIdPattern = new Regex("^[A-Za-z0-9-]{1,64}$", RegexOptions.CultureInvariant);

        /// <summary>The request file, indented JSON with the stable field set.</summary>
        public static string BuildRequest(string requestId, string action, string ipv4, string adapterId, DateTimeOffset createdAtUtc)
        {
            return new JObject
            {
                ["RequestId"] = requestId ?? string.Empty,
                ["Action"] = action ?? string.Empty,
                ["Ipv4"] = ipv4 ?? string.Empty,
                ["AdapterId"] = adapterId ?? string.Empty,
                ["CreatedAtUtc"] = createdAtUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)
            }.ToString(Formatting.Indented);
        }

        /// <summary>The response file, indented JSON with the stable field set.</summary>
        public static string BuildResponse(string requestId, string outcome, string detail, DateTimeOffset atUtc)
        {
            return new JObject
            {
                ["RequestId"] = requestId ?? string.Empty,
                ["Outcome"] = outcome ?? string.Empty,
                ["Detail"] = detail ?? string.Empty,
                ["AtUtc"] = atUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)
            }.ToString(Formatting.Indented);
        }

        /// <summary>
        /// What the agent does with a request file: <see cref="KeepAddressDecision.Start"/> carries the
        /// script to run; otherwise <see cref="KeepAddressDecision.Outcome"/> is the answer to write
        /// (unreadable, too old, changed since the press, already applied, not made by this program,
        /// a fact missing). Pure: the file times and this PC's facts are handed in.
        /// </summary>
        public static KeepAddressDecision Decide(string requestJson, DateTimeOffset fileWrittenUtc,
            DateTimeOffset nowUtc, NetworkFacts factsNow, string systemDirectory)
        {
            var request = TryParse(requestJson);
            if (request == null)
            {
                return KeepAddressDecision.No(string.Empty, null, OutcomeUnreadable, "the request file could not be read");
            }
            var id = (string)request["RequestId"] ?? string.Empty;
            if (!RequestIdPattern.IsMatch(id))
            {
                return KeepAddressDecision.No(string.Empty, null, OutcomeUnreadable, "the request id is not one the app writes");
            }
            var action = ((string)request["Action"] ?? string.Empty).Trim().ToLowerInvariant();
            if (action != ActionFixed && action != ActionRouter)
            {
                return KeepAddressDecision.No(id, null, OutcomeUnreadable, "the request asks for nothing this agent does");
            }
            DateTimeOffset createdAt;
            if (!DateTimeOffset.TryParse((string)request["CreatedAtUtc"], CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out createdAt))
            {
                return KeepAddressDecision.No(id, action, OutcomeUnreadable, "the request has no time");
            }
            var earliest = createdAt < fileWrittenUtc ? createdAt : fileWrittenUtc;
            var latest = createdAt > fileWrittenUtc ? createdAt : fileWrittenUtc;
            if (nowUtc - earliest > MaxRequestAge || latest - nowUtc > TimeSpan.FromMinutes(1))
            {
                return KeepAddressDecision.No(id, action, OutcomeStale,
                    "the request is from " + createdAt.ToString("O", CultureInfo.InvariantCulture) + "; press the button again");
            }
            if (factsNow == null || string.IsNullOrWhiteSpace(factsNow.Ipv4))
            {
                return KeepAddressDecision.No(id, action, OutcomeChanged, "this PC has no network address right now");
            }
            // A press is only valid while the network it looked at is still the network: same
            // address, and the same adapter when the press had one (a PC with two cards could
            // otherwise get the other card's address fixed).
            var pressedIpv4 = NetworkFacts.CanonicalIpv4((string)request["Ipv4"]);
            var pressedAdapterId = NetworkFacts.NormalizeAdapterId((string)request["AdapterId"]);
            if (pressedIpv4 == null || !NetworkFacts.SameIpv4(pressedIpv4, factsNow.Ipv4) ||
                (pressedAdapterId != null && factsNow.AdapterId != null &&
                    !string.Equals(pressedAdapterId, NetworkFacts.NormalizeAdapterId(factsNow.AdapterId), StringComparison.Ordinal)))
            {
                return KeepAddressDecision.No(id, action, OutcomeChanged,
                    "this PC's address is " + factsNow.Ipv4 + " now, not " + ((string)request["Ipv4"] ?? "(none)") + "; look at the card again and press again");
            }
            if (action == ActionFixed && string.Equals(factsNow.AddressSource, ActionFixed, StringComparison.OrdinalIgnoreCase))
            {
                return KeepAddressDecision.No(id, action, OutcomeAlready, factsNow.Ipv4 + " is already fixed on this PC");
            }
            if (action == ActionRouter && string.Equals(factsNow.AddressSource, ActionRouter, StringComparison.OrdinalIgnoreCase))
            {
                return KeepAddressDecision.No(id, action, OutcomeAlready, "this PC already takes its address from the router");
            }
            if (action == ActionRouter && factsNow.FixedByDradeZa != true)
            {
                // Only an address DradeZa wrote yields on its own: never a hand-made fixed address.
                return KeepAddressDecision.No(id, action, OutcomeNotOurs,
                    factsNow.Ipv4 + " was made fixed outside DradeZa: change it in Windows' network settings (or ask site IT)");
            }

            string missing;
            var script = action == ActionFixed
                ? FixedScript(factsNow, systemDirectory, out missing)
                : RouterScript(factsNow, systemDirectory, out missing);
            if (script == null)
            {
                return KeepAddressDecision.No(id, action, OutcomeMissingFacts, missing);
            }
            return new KeepAddressDecision(true, id, action, OutcomeDone, string.Empty, script);
        }

        /// <summary>
        /// Full path of Windows PowerShell under the system folder. Only plain rooted folders
        /// qualify (quotes, spaces or shell metacharacters refused).
        /// </summary>
        public static string PowerShellPath(string systemDirectory, out string why)
        {
            var dir = PlainSystemDirectory(systemDirectory, out why);
            return dir != null ? dir + "\\WindowsPowerShell\\v1.0\\powershell.exe" : null;
        }

        /// <summary>
        /// The PowerShell arguments that run the script: passed as -EncodedCommand (UTF-16 Base64),
        /// so no quoting of the script body is needed.
        /// </summary>
        public static string PowerShellArguments(string script)
        {
            return "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " +
                Convert.ToBase64String(Encoding.Unicode.GetBytes(script ?? string.Empty));
        }

        /// <summary>
        /// The "use this address from now on" script: refused (exit 3) unless the card right now
        /// has this very address from the router (PrefixOrigin Dhcp); the adapter is addressed by
        /// Windows' interface index. When the DNS servers cannot be set, the card is put back on the
        /// router (exit 5).
        /// </summary>
        public static string FixedScript(NetworkFacts facts, string systemDirectory, out string why)
        {
            var netsh = NetshPath(systemDirectory, out why);
            if (netsh == null)
            {
                return null;
            }
            var ipv4 = facts == null ? null : NetworkFacts.CanonicalIpv4(facts.Ipv4);
            var mask = facts == null ? null : NetworkFacts.MaskOf(facts.PrefixLength);
            var gateway = facts == null ? null : NetworkFacts.CanonicalIpv4(facts.Gateway);
            var dns = Ipv4Dns(facts);
            var ifIndex = facts != null && facts.InterfaceIndex != null ? facts.InterfaceIndex.Value : 0;
            if (ipv4 == null || !NetworkFacts.IsUsableIpv4(ipv4))
            {
                why = "this PC's address is not known";
                return null;
            }
            if (mask == null || facts.PrefixLength < 8 || facts.PrefixLength > 30)
            {
                why = "the subnet mask is not known";
                return null;
            }
            if (gateway == null)
            {
                why = "the gateway is not known (a fixed address without one would cut this PC off the internet)";
                return null;
            }
            if (dns.Count == 0)
            {
                why = "no IPv4 DNS server is known (a fixed address without one would stop name lookups)";
                return null;
            }
            if (ifIndex <= 0)
            {
                why = "Windows' index for the network card is not known";
                return null;
            }
            var idx = ifIndex.ToString(CultureInfo.InvariantCulture);
            var lines = new List<string>
            {
                "$ErrorActionPreference = 'Continue'",
                "$a = @(Get-NetIPAddress -InterfaceIndex " + idx + " -AddressFamily IPv4 -ErrorAction SilentlyContinue | Where-Object { $_.IPAddress -eq '" + ipv4 + "' -and $_.PrefixOrigin -eq 'Dhcp' })",
                "if ($a.Count -eq 0) { exit " + ExitChangedBeforeApproval + " }",
                "& '" + netsh + "' interface ipv4 set address name=" + idx + " source=static address=" + ipv4 + " mask=" + mask + " gateway=" + gateway + " gwmetric=0",
                "if ($LASTEXITCODE -ne 0) { exit " + ExitAddressRefused + " }",
                "& '" + netsh + "' interface ipv4 set dnsservers name=" + idx + " source=static address=" + dns[0] + " register=primary validate=no",
                "$dnsOk = ($LASTEXITCODE -eq 0)"
            };
            for (var i = 1; i < dns.Count; i++)
            {
                lines.Add("if ($dnsOk) { & '" + netsh + "' interface ipv4 add dnsservers name=" + idx + " address=" + dns[i] +
                    " index=" + (i + 1).ToString(CultureInfo.InvariantCulture) + " validate=no; $dnsOk = ($LASTEXITCODE -eq 0) }");
            }
            lines.Add("if (-not $dnsOk) { & '" + netsh + "' interface ipv4 set address name=" + idx + " source=dhcp; & '" + netsh +
                "' interface ipv4 set dnsservers name=" + idx + " source=dhcp; exit " + ExitDnsRefusedPutBack + " }");
            lines.Add("exit " + ExitDone);
            return string.Join("\r\n", lines);
        }

        /// <summary>
        /// The "use the router from now on" script: refused (exit 3) unless the card right now has
        /// this very address set by hand (PrefixOrigin Manual); address and DNS back to dhcp, then a
        /// 30-second wait for a non-APIPA address, completing exactly two ways: an address appears
        /// (exit 0), or the wait times out (put the fixed address back, exit 6).
        /// </summary>
        public static string RouterScript(NetworkFacts facts, string systemDirectory, out string why)
        {
            var netsh = NetshPath(systemDirectory, out why);
            if (netsh == null)
            {
                return null;
            }
            var ipv4 = facts == null ? null : NetworkFacts.CanonicalIpv4(facts.Ipv4);
            var mask = facts == null ? null : NetworkFacts.MaskOf(facts.PrefixLength);
            var gateway = facts == null ? null : NetworkFacts.CanonicalIpv4(facts.Gateway);
            var dns = Ipv4Dns(facts);
            var ifIndex = facts != null && facts.InterfaceIndex != null ? facts.InterfaceIndex.Value : 0;
            if (ifIndex <= 0)
            {
                why = "Windows' index for the network card is not known";
                return null;
            }
            if (ipv4 == null || mask == null || gateway == null || dns.Count == 0)
            {
                why = "the fixed address, mask, gateway or DNS is not known, so it could not be put back if the router gives nothing";
                return null;
            }
            var idx = ifIndex.ToString(CultureInfo.InvariantCulture);
            var lines = new List<string>
            {
                "$ErrorActionPreference = 'Continue'",
                "$a = @(Get-NetIPAddress -InterfaceIndex " + idx + " -AddressFamily IPv4 -ErrorAction SilentlyContinue | Where-Object { $_.IPAddress -eq '" + ipv4 + "' -and $_.PrefixOrigin -eq 'Manual' })",
                "if ($a.Count -eq 0) { exit " + ExitChangedBeforeApproval + " }",
                "& '" + netsh + "' interface ipv4 set address name=" + idx + " source=dhcp",
                "if ($LASTEXITCODE -ne 0) { exit " + ExitAddressRefused + " }",
                "& '" + netsh + "' interface ipv4 set dnsservers name=" + idx + " source=dhcp",
                "$deadline = (Get-Date).AddSeconds(30)",
                "do { Start-Sleep -Seconds 2; $got = @(Get-NetIPAddress -InterfaceIndex " + idx + " -AddressFamily IPv4 -ErrorAction SilentlyContinue | Where-Object { $_.IPAddress -notlike '169.254.*' -and $_.AddressState -eq 'Preferred' }).Count -gt 0 } until ($got -or (Get-Date) -gt $deadline)",
                "if ($got) { exit " + ExitDone + " }"
            };
            lines.Add("& '" + netsh + "' interface ipv4 set address name=" + idx + " source=static address=" + ipv4 + " mask=" + mask + " gateway=" + gateway + " gwmetric=0");
            lines.Add("& '" + netsh + "' interface ipv4 set dnsservers name=" + idx + " source=static address=" + dns[0] + " register=primary validate=no");
            for (var j = 1; j < dns.Count; j++)
            {
                lines.Add("& '" + netsh + "' interface ipv4 add dnsservers name=" + idx + " address=" + dns[j] +
                    " index=" + (j + 1).ToString(CultureInfo.InvariantCulture) + " validate=no");
            }
            lines.Add("exit " + ExitNoRouterPutBack);
            return string.Join("\r\n", lines);
        }

        /// <summary>The app's reading of a change script's exit code (<c>null</c> when it is not one of the named failure codes).</summary>
        public static KeepAddressAgentResponse OutcomeOfExitCode(string action, int? exitCode)
        {
            if (exitCode == null)
            {
                return null;
            }
            switch (exitCode.Value)
            {
                case ExitChangedBeforeApproval:
                    return new KeepAddressAgentResponse(OutcomeChanged,
                        "the address changed between the press and the approval; nothing was changed");
                case ExitAddressRefused:
                    return new KeepAddressAgentResponse(OutcomeFailed, "Windows refused the change (netsh); nothing was changed");
                case ExitDnsRefusedPutBack:
                    return new KeepAddressAgentResponse(OutcomeFailed, "the DNS servers could not be set, so the card was put back on the router");
                case ExitNoRouterPutBack:
                    return new KeepAddressAgentResponse(OutcomeFailed, "no address came from the router within 30 s, so the fixed address was put back");
            }
            return null;
        }

        /// <summary>
        /// Did the agent's change land? Read from this PC's facts after it: fixed means a fixed
        /// address source with the same address and gateway as before (and the first DNS server
        /// still there), router means the router path again on a usable address.
        /// </summary>
        public static bool Verify(string action, NetworkFacts before, NetworkFacts factsAfter, out string detail)
        {
            if (factsAfter == null)
            {
                detail = "the network could not be read afterwards";
                return false;
            }
            if (action == ActionFixed)
            {
                var beforeDns = Ipv4Dns(before);
                var landed = string.Equals(factsAfter.AddressSource, ActionFixed, StringComparison.OrdinalIgnoreCase) &&
                    before != null && NetworkFacts.SameIpv4(factsAfter.Ipv4, before.Ipv4) &&
                    NetworkFacts.SameIpv4(factsAfter.Gateway, before.Gateway) &&
                    (beforeDns.Count == 0 || Ipv4Dns(factsAfter).Contains(beforeDns[0]));
                detail = landed
                    ? factsAfter.Ipv4 + " is now fixed on this PC (gateway " + factsAfter.Gateway + ", DNS " + string.Join(", ", Ipv4Dns(factsAfter)) + ")"
                    : "after the change this PC reads " + (factsAfter.Ipv4 ?? "no address") + ", " +
                        (NetworkFacts.DescribeAddressSource(factsAfter.AddressSource) ?? "source not known") +
                        ", gateway " + (factsAfter.Gateway ?? "none") + ", DNS " + string.Join(", ", Ipv4Dns(factsAfter));
                return landed;
            }
            var backOnRouter = string.Equals(factsAfter.AddressSource, ActionRouter, StringComparison.OrdinalIgnoreCase) &&
                NetworkFacts.IsUsableIpv4(factsAfter.Ipv4);
            detail = backOnRouter
                ? "this PC takes its address from the router again (" + factsAfter.Ipv4 + ")"
                : "after the change this PC reads " + (factsAfter.Ipv4 ?? "no address") + ", " +
                    (NetworkFacts.DescribeAddressSource(factsAfter.AddressSource) ?? "source not known");
            return backOnRouter;
        }

        private static List<string> Ipv4Dns(NetworkFacts facts)
        {
            return facts == null || facts.Dns == null
                ? new List<string>()
                : facts.Dns.Select(NetworkFacts.CanonicalIpv4).Where(a => a != null).Distinct().Take(4).ToList();
        }

        /// <summary>The agent's response file: the one it sent for this request, or <c>null</c>.</summary>
        public static KeepAddressAgentResponse ParseResponse(string json, string requestId)
        {
            var response = TryParse(json);
            if (response == null || !string.Equals((string)response["RequestId"], requestId, StringComparison.Ordinal))
            {
                return null;
            }
            return new KeepAddressAgentResponse((string)response["Outcome"] ?? string.Empty, (string)response["Detail"] ?? string.Empty);
        }

        /// <summary>True when the agent's advertised capabilities include keep-address.</summary>
        public static bool AgentAdvertises(string agentStatusJson)
        {
            var status = TryParse(agentStatusJson);
            var capabilities = status == null ? null : status["Capabilities"] as JArray;
            return capabilities != null && capabilities.Any(t => string.Equals((string)t, Capability, StringComparison.OrdinalIgnoreCase));
        }

        public static string DescribeOutcome(string outcome, string detail)
        {
            string head;
            switch (outcome ?? string.Empty)
            {
                case OutcomeDone:
                    head = "Done";
                    break;
                case OutcomeCancelled:
                    head = "Not changed: the Windows admin prompt was declined";
                    break;
                case OutcomeFailed:
                    head = "Not changed: the change did not take";
                    break;
                case OutcomeStale:
                    head = "Not changed: the agent found the request too old";
                    break;
                case OutcomeUnreadable:
                    head = "Not changed: the agent could not read the request";
                    break;
                case OutcomeChanged:
                    head = "Not changed: the network changed since the press";
                    break;
                case OutcomeAlready:
                    head = "Nothing to change";
                    break;
                case OutcomeMissingFacts:
                    head = "Not changed: a network fact is missing";
                    break;
                case OutcomeAgentElevated:
                    head = "Not changed: the agent runs as administrator, so Windows would show no prompt";
                    break;
                case OutcomeNotOurs:
                    head = "Not changed";
                    break;
                case OutcomePromptShown:
                    head = "Waiting for the Windows admin prompt";
                    break;
                default:
                    head = "The agent answered " + outcome;
                    break;
            }
            return string.IsNullOrWhiteSpace(detail) ? head + "." : head + " (" + detail.TrimEnd('.') + ").";
        }

        private static string NetshPath(string systemDirectory, out string why)
        {
            var dir = PlainSystemDirectory(systemDirectory, out why);
            return dir != null ? dir + "\\netsh.exe" : null;
        }

        private static string PlainSystemDirectory(string systemDirectory, out string why)
        {
            why = null;
            var dir = string.IsNullOrWhiteSpace(systemDirectory) ? null : systemDirectory.Trim().TrimEnd('\\');
            if (dir == null || dir.IndexOfAny(new[] { ' ', '"', '\'', '&', '|', '<', '>', '^', '%', '(', ')', '$', '`', ';' }) >= 0 ||
                !Path.IsPathRooted(dir))
            {
                why = "Windows' system folder is not a plain path";
                return null;
            }
            return dir;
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
                    reader.DateParseHandling = DateParseHandling.None;
                    return JToken.Load(reader) as JObject;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// The app-written record of an address this PC made fixed on purpose: the address, the
    /// adapter and when it was recorded.
    /// </summary>
    public sealed class KeepAddressState
    {
        public const string FileName = "keep-address-state.json";

        /// <summary>The address this PC keeps.</summary>
        public string Ipv4 { get; set; }

        public string AdapterId { get; set; }

        public int? InterfaceIndex { get; set; }

        /// <summary>When the fixed address was recorded.</summary>
        public DateTimeOffset FixedAtUtc { get; set; }

        /// <summary>The state this PC reports right now; <c>null</c> when it could not read its network.</summary>
        public static KeepAddressState From(NetworkFacts facts, DateTimeOffset nowUtc)
        {
            return facts == null
                ? null
                : new KeepAddressState
                {
                    Ipv4 = NetworkFacts.CanonicalIpv4(facts.Ipv4),
                    AdapterId = NetworkFacts.NormalizeAdapterId(facts.AdapterId),
                    InterfaceIndex = facts.InterfaceIndex,
                    FixedAtUtc = nowUtc
                };
        }

        /// <summary>Still the same fixed address on the same interface index (and adapter, when both are known).</summary>
        public bool Matches(NetworkFacts facts)
        {
            if (facts == null || !string.Equals(facts.AddressSource, KeepAddressAgentChannel.ActionFixed, StringComparison.OrdinalIgnoreCase) ||
                !NetworkFacts.SameIpv4(facts.Ipv4, Ipv4) || InterfaceIndex == null || facts.InterfaceIndex != InterfaceIndex)
            {
                return false;
            }
            return AdapterId == null || facts.AdapterId == null ||
                string.Equals(AdapterId, NetworkFacts.NormalizeAdapterId(facts.AdapterId), StringComparison.Ordinal);
        }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }

        public static KeepAddressState TryParse(string json)
        {
            return LocalAddressWatch.TryParse<KeepAddressState>(json);
        }
    }

    /// <summary>The agent's decision about one request file: a script to run, or the outcome to report.</summary>
    public sealed class KeepAddressDecision
    {
        public KeepAddressDecision(bool start, string requestId, string action, string outcome, string detail, string script)
        {
            Start = start;
            RequestId = requestId;
            Action = action;
            Outcome = outcome;
            Detail = detail;
            Script = script;
        }

        public static KeepAddressDecision No(string requestId, string action, string outcome, string detail)
        {
            return new KeepAddressDecision(false, requestId, action, outcome, detail, null);
        }

        public bool Start { get; private set; }

        public string RequestId { get; private set; }

        public string Action { get; private set; }

        public string Outcome { get; private set; }

        public string Detail { get; private set; }

        public string Script { get; private set; }
    }

    /// <summary>The agent's answer for one request.</summary>
    public sealed class KeepAddressAgentResponse
    {
        public KeepAddressAgentResponse(string outcome, string detail)
        {
            Outcome = outcome;
            Detail = detail;
        }

        public string Outcome { get; private set; }

        public string Detail { get; private set; }
    }
}
