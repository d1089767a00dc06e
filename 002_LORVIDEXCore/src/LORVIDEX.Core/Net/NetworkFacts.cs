using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LORVIDEX.Core.Net
{
    /// <summary>
    /// What Windows on this PC says about its own network: the names and addresses the owner
    /// needs when a device is being set up. The app reads this itself, and the always-on
    /// agent writes its own report.
    /// </summary>
    /// <remarks>
    /// The agent writes its report to <see cref="FileName"/> and re-reads Windows every
    /// <see cref="AgentRefresh"/>. <see cref="Merge"/> prefers the agent's report while it is
    /// fresh and names the same address as the app's own reading.
    /// </remarks>
    public sealed class NetworkFacts
    {
        public const string FileName = "network-facts.json";

        public const string SourceAgent = "agent";
        public const string SourceApp = "app";

        public const string AddressFromRouter = "router";
        public const string AddressFixed = "fixed";

        public const string KindEthernet = "Ethernet";
        public const string KindWifi = "Wi-Fi";
        public const string KindOther = "other";

        public const string MembershipDomain = "domain";
        public const string MembershipWorkgroup = "workgroup";

        /// <summary>The first agent version that checks whether the network's DNS finds the PC name.</summary>
        public const string FirstAgentVersion = "2.0.8.6";

        /// <summary>The agent re-reads Windows this often, so a file older than this is stale.</summary>
        public static readonly TimeSpan AgentRefresh = TimeSpan.FromMinutes(1);

        /// <summary>How long the agent's report is preferred over the app's own reading.</summary>
        public static readonly TimeSpan AgentFreshFor = TimeSpan.FromMinutes(3);

        public NetworkFacts()
        {
            Dns = new List<string>();
            OtherIpv4 = new List<string>();
        }

        /// <summary>The report's schema version.</summary>
        public string SchemaVersion { get; set; } = "1";

        /// <summary><see cref="SourceAgent"/> or <see cref="SourceApp"/>.</summary>
        public string Source { get; set; }

        /// <summary>When Windows was read, UTC (so a copied report says so).</summary>
        public DateTimeOffset ReadAtUtc { get; set; }

        /// <summary>The short computer name.</summary>
        public string PcName { get; set; }

        /// <summary>The full computer name.</summary>
        public string FullName { get; set; }

        /// <summary>The one address to set on the device (dotted quad).</summary>
        public string Ipv4 { get; set; }

        /// <summary>Prefix length (CIDR), or null when Windows did not say.</summary>
        public int? PrefixLength { get; set; }

        /// <summary>Network card ID, formatted AA-BB-CC-DD-EE-FF, or null.</summary>
        public string Mac { get; set; }

        /// <summary><see cref="AddressFromRouter"/> or <see cref="AddressFixed"/>, or null when unknown.</summary>
        public string AddressSource { get; set; }

        /// <summary>The router's address, or null when Windows has not learned it.</summary>
        public string Gateway { get; set; }

        /// <summary>The DNS servers, usable dotted quads only.</summary>
        public List<string> Dns { get; set; }

        /// <summary>A DHCP server's own address when the PC was given its address by DHCP (for the record), or null.</summary>
        public string DhcpServer { get; set; }

        /// <summary><see cref="KindEthernet"/>, <see cref="KindWifi"/> or <see cref="KindOther"/>, or null.</summary>
        public string ConnectionKind { get; set; }

        /// <summary>The adapter's name as Windows has it ("Ethernet"), or null.</summary>
        public string AdapterName { get; set; }

        /// <summary>The adapter's description (what the card calls itself), or null.</summary>
        public string AdapterDescription { get; set; }

        /// <summary>The adapter's own id, or null.</summary>
        public string AdapterId { get; set; }

        /// <summary>The adapter's interface index, or null.</summary>
        public int? InterfaceIndex { get; set; }

        /// <summary><see cref="MembershipDomain"/>, <see cref="MembershipWorkgroup"/>, or null.</summary>
        public string MembershipKind { get; set; }

        /// <summary>The domain or workgroup name, or null when there is none to name.</summary>
        public string MembershipName { get; set; }

        /// <summary>Every other usable address this PC owns, as dotted quads (record only, never offered).</summary>
        public List<string> OtherIpv4 { get; set; }

        /// <summary>What the network's DNS says about this PC's name with <see cref="Ipv4"/> on it (null when no check has been done).</summary>
        public PcNameCheckResult NameCheck { get; set; }

        /// <summary>Whether the address was fixed by DradeZa (null when unknown).</summary>
        public bool? FixedByDradeZa { get; set; }

        /// <summary>The mask as dotted quad (for the record; the owner never types one).</summary>
        public string SubnetMask
        {
            get { return MaskOf(PrefixLength); }
        }

        public static string MaskOf(int? prefixLength)
        {
            if (!prefixLength.HasValue || prefixLength.Value < 0 || prefixLength.Value > 32)
            {
                return null;
            }
            uint mask = prefixLength.Value == 0 ? 0u : uint.MaxValue << (32 - prefixLength.Value);
            return string.Format(
                CultureInfo.InvariantCulture,
                "{0}.{1}.{2}.{3}",
                (mask >> 24) & 0xFF,
                (mask >> 16) & 0xFF,
                (mask >> 8) & 0xFF,
                mask & 0xFF);
        }

        /// <summary>The address as a plain IPv4 dotted quad; anything that is not IPv4 (or an IPv4-mapped IPv6 address), or not written with four parts, comes back null.</summary>
        public static string CanonicalIpv4(string text)
        {
            IPAddress address;
            if (string.IsNullOrWhiteSpace(text) || !IPAddress.TryParse(text.Trim(), out address))
            {
                return null;
            }
            if (address.AddressFamily == AddressFamily.InterNetworkV6 && address.IsIPv4MappedToIPv6)
            {
                address = address.MapToIPv4();
            }
            if (address.AddressFamily != AddressFamily.InterNetwork)
            {
                return null;
            }
            if (text.Trim().Split('.').Length != 4)
            {
                return null; // "1" or "1.2.3" is not "exactly as is"
            }
            return address.ToString();
        }

        /// <summary>True for a dotted quad worth the owner's screen: not empty, not loopback, not link-local (169.254/16), not 0.0.0.0, not above 223.</summary>
        public static bool IsUsableIpv4(string text)
        {
            string canonical = CanonicalIpv4(text);
            if (canonical == null)
            {
                return false;
            }
            byte[] b = IPAddress.Parse(canonical).GetAddressBytes();
            if (b[0] == 127 || b[0] == 0)
            {
                return false;
            }
            if (b[0] == 169 && b[1] == 254)
            {
                return false;
            }
            return b[0] < 224;
        }

        /// <summary>Both canonicalise to the same address.</summary>
        public static bool SameIpv4(string a, string b)
        {
            string ca = CanonicalIpv4(a);
            return ca != null && string.Equals(ca, CanonicalIpv4(b), StringComparison.Ordinal);
        }

        /// <summary>
        /// "AA-BB-CC-DD-EE-FF" exactly, or null when the text does not hold a
        /// twelve-hex-digit card ID (separators of ':' '-' '.' or a space are taken
        /// apart; an all-zero ID is the null address, not a card's).
        /// </summary>
        public static string FormatMac(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            StringBuilder sb = new StringBuilder();
            foreach (char c in text)
            {
                if (Uri.IsHexDigit(c))
                {
                    sb.Append(char.ToUpperInvariant(c));
                }
                else if (c != ':' && c != '-' && c != '.' && c != ' ')
                {
                    return null;
                }
            }
            if (sb.Length != 12 || sb.ToString().All(c => c == '0'))
            {
                return null;
            }
            StringBuilder pairs = new StringBuilder();
            for (int i = 0; i < 12; i += 2)
            {
                if (i > 0)
                {
                    pairs.Append('-');
                }
                pairs.Append(sb[i]).Append(sb[i + 1]);
            }
            return pairs.ToString();
        }

        /// <summary>Ethernet (6/802.3), Wi-Fi (71/802.11) or other, for Windows' adapter type.</summary>
        public static string KindOfIanaType(uint ianaType)
        {
            switch (ianaType)
            {
                case 6: return KindEthernet;
                case 71: return KindWifi;
                default: return KindOther;
            }
        }

        /// <summary>The adapter id the way two records of it are compared: a braced or unbraced Guid is one id; anything else stays itself, trimmed and lower-cased.</summary>
        public static string NormalizeAdapterId(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                return null;
            }
            Guid guid;
            if (Guid.TryParse(id.Trim(), out guid))
            {
                return guid.ToString("D");
            }
            return id.Trim().ToLowerInvariant();
        }

        public NetworkFacts Clone()
        {
            NetworkFacts copy = (NetworkFacts)MemberwiseClone();
            copy.Dns = new List<string>(Dns ?? new List<string>());
            copy.OtherIpv4 = new List<string>(OtherIpv4 ?? new List<string>());
            copy.NameCheck = NameCheck == null ? null : NameCheck.Clone();
            return copy;
        }

        /// <summary>'From the router (DHCP: it can change)' / 'Fixed on this PC (DHCP off)' / null.</summary>
        public static string DescribeAddressSource(string source)
        {
            if (string.Equals(source, AddressFromRouter, StringComparison.OrdinalIgnoreCase))
            {
                return "From the router (DHCP: it can change)";
            }
            if (string.Equals(source, AddressFixed, StringComparison.OrdinalIgnoreCase))
            {
                return "Fixed on this PC (DHCP off)";
            }
            return null;
        }

        /// <summary>'Domain Example.local' / 'Workgroup WORKGROUP' / the bare name, or null when there is nothing to name.</summary>
        public string DescribeMembership()
        {
            if (string.IsNullOrWhiteSpace(MembershipName))
            {
                return null;
            }
            if (string.Equals(MembershipKind, MembershipDomain, StringComparison.OrdinalIgnoreCase))
            {
                return "Domain " + MembershipName;
            }
            if (string.Equals(MembershipKind, MembershipWorkgroup, StringComparison.OrdinalIgnoreCase))
            {
                return "Workgroup " + MembershipName;
            }
            return MembershipName;
        }

        /// <summary>Label and value pairs for the Support page, in display order.</summary>
        public IReadOnlyList<KeyValuePair<string, string>> Rows()
        {
            List<KeyValuePair<string, string>> rows = new List<KeyValuePair<string, string>>
            {
                Row("PC name", Or(PcName, "not known") + (string.IsNullOrWhiteSpace(FullName) || string.Equals(FullName, PcName, StringComparison.OrdinalIgnoreCase) ? string.Empty : " (" + FullName + ")")),
                Row("IPv4 address", Or(Ipv4, "not known")),
                Row("Subnet mask", Or(SubnetMask, "not known")),
                Row("Network card ID (MAC)", Or(Mac, "not known")),
                Row("Address", Or(DescribeAddressSource(AddressSource), "not known")),
                Row("Gateway", Or(Gateway, "not known")),
                Row("DNS servers", Dns != null && Dns.Count > 0 ? string.Join(", ", Dns) : "not known"),
                Row("Connection", Or(DescribeConnection(), "not known")),
                Row("Domain or workgroup", Or(DescribeMembership(), "not known")),
            };
            if (!string.IsNullOrWhiteSpace(DhcpServer))
            {
                rows.Add(Row("DHCP server", DhcpServer));
            }
            if (OtherIpv4 != null && OtherIpv4.Count > 0)
            {
                rows.Add(Row("Other addresses on this PC", string.Join(", ", OtherIpv4)));
            }
            return rows;
        }

        /// <summary>'Ethernet (Ethernet, card description)' / 'Other (adapter name)', with the pieces Windows named.</summary>
        public string DescribeConnection()
        {
            if (string.IsNullOrWhiteSpace(ConnectionKind) && string.IsNullOrWhiteSpace(AdapterName))
            {
                return null;
            }
            List<string> parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(ConnectionKind))
            {
                parts.Add(string.Equals(ConnectionKind, KindOther, StringComparison.OrdinalIgnoreCase) ? "Other" : ConnectionKind);
            }
            string rest = string.IsNullOrWhiteSpace(AdapterName) ? null : AdapterName.Trim();
            if (!string.IsNullOrWhiteSpace(AdapterDescription))
            {
                rest = rest == null ? AdapterDescription.Trim() : rest + ", " + AdapterDescription.Trim();
            }
            if (rest != null)
            {
                parts.Add("(" + rest + ")");
            }
            return string.Join(" ", parts);
        }

        /// <summary>
        /// The plain-text copy the owner hands over: a heading line with the read time, one
        /// 'Label: value' line per row in <see cref="Rows"/> order, then the name check when
        /// there is one.
        /// </summary>
        public string ToCopyText(DateTimeOffset readAtLocal)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("This PC on the network (DradeZa, ").Append(readAtLocal.ToString("yyyy-MM-dd h:mm tt", CultureInfo.InvariantCulture)).Append(")\r\n");
            foreach (KeyValuePair<string, string> row in Rows())
            {
                sb.Append(row.Key).Append(": ").Append(row.Value).Append("\r\n");
            }
            if (NameCheck != null)
            {
                sb.Append("Name check: ").Append(NameCheck.Describe()).Append("\r\n");
            }
            return sb.ToString();
        }

        /// <summary>The shown fields joined into one case-insensitive text, to tell whether anything a person sees has changed.</summary>
        public string Signature()
        {
            return string.Join("|", new[]
            {
                PcName,
                FullName,
                CanonicalIpv4(Ipv4) ?? Ipv4,
                PrefixLength.HasValue ? PrefixLength.Value.ToString(CultureInfo.InvariantCulture) : null,
                Mac,
                AddressSource,
                Gateway,
                string.Join(",", Dns ?? new List<string>()),
                ConnectionKind,
                AdapterId,
                MembershipKind,
                MembershipName,
                string.Join(",", (OtherIpv4 ?? new List<string>()).OrderBy(a => a, StringComparer.Ordinal)),
                NameCheck == null ? null : NameCheck.Verdict,
            }.Select(v => (v ?? string.Empty).Trim().ToLowerInvariant()));
        }

        /// <summary>The fields a diagnostics summary may name.</summary>
        public Dictionary<string, string> TelemetryProperties(string trigger)
        {
            return new Dictionary<string, string>
            {
                { "trigger", trigger ?? string.Empty },
                { "source", Source ?? string.Empty },
                { "readAtUtc", ReadAtUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture) },
                { "pcName", PcName ?? string.Empty },
                { "fullName", FullName ?? string.Empty },
                { "ipv4", Ipv4 ?? string.Empty },
                { "subnetMask", SubnetMask ?? string.Empty },
                { "mac", Mac ?? string.Empty },
                { "addressSource", AddressSource ?? "unknown" },
                { "gateway", Gateway ?? string.Empty },
                { "dns", string.Join(",", Dns ?? new List<string>()) },
                { "dhcpServer", DhcpServer ?? string.Empty },
                { "connectionKind", ConnectionKind ?? "unknown" },
                { "adapterName", AdapterName ?? string.Empty },
                { "adapterDescription", AdapterDescription ?? string.Empty },
                { "membershipKind", MembershipKind ?? "unknown" },
                { "membershipName", MembershipName ?? string.Empty },
                { "otherIpv4", string.Join(",", OtherIpv4 ?? new List<string>()) },
                { "nameCheck", NameCheck == null ? "not-checked" : NameCheck.Verdict ?? "not-checked" },
                { "nameCheckAddresses", NameCheck == null ? string.Empty : string.Join(",", NameCheck.Addresses ?? new List<string>()) },
                { "nameCheckName", NameCheck == null ? string.Empty : NameCheck.Name ?? string.Empty },
                { "fixedByDradeZa", FixedByDradeZa.HasValue ? (FixedByDradeZa.Value ? "true" : "false") : "unknown" },
            };
        }

        /// <summary>
        /// Combines the app's own reading with the agent's report. Without an agent report the
        /// app's reading is used; without an app reading only a fresh agent report is. A fresh
        /// agent report (within <see cref="AgentFreshFor"/>, at most a minute ahead) wins when
        /// the app's reading has no address or the same one, with gaps filled from the app's
        /// reading. Otherwise the app's reading stands: the agent's card ID, description and
        /// index fill gaps when both name the same adapter, and its membership and full name
        /// fill gaps when the report is at most a day old.
        /// </summary>
        public static NetworkFacts Merge(NetworkFacts app, NetworkFacts agent, DateTimeOffset nowUtc)
        {
            if (agent == null)
            {
                return app == null ? null : app.Clone();
            }
            bool recent = nowUtc - agent.ReadAtUtc <= AgentFreshFor && agent.ReadAtUtc - nowUtc <= TimeSpan.FromMinutes(1);
            if (app == null)
            {
                return recent ? agent.Clone() : null;
            }
            bool sameAddress = app.Ipv4 == null || SameIpv4(app.Ipv4, agent.Ipv4);
            NetworkFacts merged;
            if (recent && sameAddress)
            {
                // The agent's report, with gaps filled from the app's own reading.
                merged = agent.Clone();
                merged.PcName = merged.PcName ?? app.PcName;
                merged.FullName = merged.FullName ?? app.FullName;
                merged.ConnectionKind = merged.ConnectionKind ?? app.ConnectionKind;
                merged.AdapterName = merged.AdapterName ?? app.AdapterName;
                merged.PrefixLength = merged.PrefixLength ?? app.PrefixLength;
                return merged;
            }
            merged = app.Clone();
            if (app.AdapterId != null && string.Equals(
                NormalizeAdapterId(app.AdapterId),
                NormalizeAdapterId(agent.AdapterId),
                StringComparison.Ordinal))
            {
                merged.Mac = merged.Mac ?? agent.Mac;
                merged.AdapterDescription = merged.AdapterDescription ?? agent.AdapterDescription;
                merged.InterfaceIndex = merged.InterfaceIndex ?? agent.InterfaceIndex;
            }
            if (nowUtc - agent.ReadAtUtc <= TimeSpan.FromDays(1))
            {
                merged.MembershipKind = merged.MembershipKind ?? agent.MembershipKind;
                merged.MembershipName = merged.MembershipName ?? agent.MembershipName;
                merged.FullName = merged.FullName ?? agent.FullName;
            }
            return merged;
        }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
            });
        }

        /// <summary>A report, or null when the text holds none (empty, not JSON, not an object). A property an older or foreign writer left out stays null, never an error.</summary>
        public static NetworkFacts TryParse(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }
            try
            {
                using (JsonTextReader reader = new JsonTextReader(new System.IO.StringReader(json.Trim().TrimStart('\uFEFF'))))
                {
                    reader.DateParseHandling = DateParseHandling.DateTimeOffset; // keep the writer's offset
                    JObject root = JToken.Load(reader) as JObject;
                    if (root == null)
                    {
                        return null;
                    }
                    NetworkFacts parsed = root.ToObject<NetworkFacts>();
                    if (parsed == null)
                    {
                        return null;
                    }
                    parsed.Dns = parsed.Dns ?? new List<string>();
                    parsed.OtherIpv4 = parsed.OtherIpv4 ?? new List<string>();
                    return parsed;
                }
            }
            catch
            {
                return null;
            }
        }

        private static KeyValuePair<string, string> Row(string label, string value)
        {
            return new KeyValuePair<string, string>(label, value);
        }

        private static string Or(string value, string fallback)
        {
            return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        }
    }

    /// <summary>What Windows' DNS resolver answers for this PC's name.</summary>
    public static class PcNameCheck
    {
        public const string VerdictOk = "ok";
        public const string VerdictOtherAddress = "other-address";
        public const string VerdictIpv6Only = "ipv6-only";
        public const string VerdictNotFound = "not-found";
        public const string VerdictFailed = "failed";

        public const string MethodNetworkDns = "network-dns";

        /// <summary>
        /// Turns the resolver's answers for a name into a verdict: ok when an IPv4 answer is
        /// one of this PC's addresses, other-address when none is, ipv6-only or not-found when
        /// there is no IPv4 answer, failed when there were no answers to look at.
        /// </summary>
        public static PcNameCheckResult Evaluate(string name, IEnumerable<string> answers, IEnumerable<string> thisPcIpv4, string primaryIpv4, DateTimeOffset checkedAtUtc)
        {
            PcNameCheckResult result = new PcNameCheckResult { Name = string.IsNullOrWhiteSpace(name) ? null : name.Trim(), Method = MethodNetworkDns, CheckedAtUtc = checkedAtUtc };
            if (answers == null)
            {
                result.Verdict = VerdictFailed;
                return result;
            }
            List<string> all = new List<string>();
            bool anyIpv6 = false;
            foreach (string answer in answers)
            {
                string canonical = NetworkFacts.CanonicalIpv4(answer);
                if (canonical != null)
                {
                    if (!all.Contains(canonical))
                    {
                        all.Add(canonical);
                    }
                }
                else if (!string.IsNullOrWhiteSpace(answer))
                {
                    IPAddress parsed;
                    if (IPAddress.TryParse(answer.Trim(), out parsed) && parsed.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        anyIpv6 = true;
                    }
                }
            }
            result.Addresses = all;
            if (all.Count == 0)
            {
                result.Verdict = anyIpv6 ? VerdictIpv6Only : VerdictNotFound;
                return result;
            }
            HashSet<string> mine = new HashSet<string>(
                (thisPcIpv4 ?? System.Linq.Enumerable.Empty<string>())
                    .Select(NetworkFacts.CanonicalIpv4)
                    .Where(a => a != null),
                StringComparer.Ordinal);
            string primary = NetworkFacts.CanonicalIpv4(primaryIpv4);
            if (primary != null)
            {
                mine.Add(primary); // the address just read counts as one of this PC's own
            }
            result.Verdict = all.Any(mine.Contains) ? VerdictOk : VerdictOtherAddress;
            return result;
        }

        /// <summary>
        /// Of a short-name check and a full-computer-name check, the one with the better
        /// verdict; the short name wins a tie.
        /// </summary>
        public static PcNameCheckResult Best(PcNameCheckResult shortName, PcNameCheckResult fullName)
        {
            if (shortName == null) { return fullName; }
            if (fullName == null) { return shortName; }
            return Rank(fullName.Verdict) > Rank(shortName.Verdict) ? fullName : shortName;
        }

        private static int Rank(string verdict)
        {
            switch (verdict)
            {
                case VerdictOk: return 5;
                case VerdictOtherAddress: return 4;
                case VerdictIpv6Only: return 3;
                case VerdictNotFound: return 2;
                case VerdictFailed: return 1;
                default: return 0;
            }
        }

        /// <summary>
        /// What the offer says may be set on a device: the name only when it resolves to
        /// the PC's current dotted quad after a fresh check; otherwise the dotted quad
        /// alone, so the note's 'Use: ...' never points away from this PC.
        /// </summary>
        public static SetupHostOffer OfferFor(NetworkFacts facts, DateTimeOffset nowUtc, TimeSpan maxAge)
        {
            string ip = facts == null ? null : facts.Ipv4;
            string name = facts == null ? null : facts.PcName;
            PcNameCheckResult check = facts == null ? null : facts.NameCheck;
            bool freshCheck = check != null && nowUtc - check.CheckedAtUtc <= maxAge && check.CheckedAtUtc - nowUtc <= TimeSpan.FromMinutes(1);
            bool sameAddress = check != null && check.Addresses != null && check.Addresses.Any(a => NetworkFacts.SameIpv4(a, ip));
            if (string.IsNullOrWhiteSpace(ip))
            {
                return new SetupHostOffer(
                    string.IsNullOrWhiteSpace(name) ? null : name,
                    null,
                    "This PC's IPv4 address is not known right now (is the network cable in?). Open Config > Support > This PC on the network.");
            }
            if (freshCheck && check.Verdict == VerdictOk && sameAddress && !string.IsNullOrWhiteSpace(check.Name))
            {
                return new SetupHostOffer(
                    check.Name,
                    ip,
                    "The network finds " + check.Name + " at " + ip + " (checked " + Ago(check.CheckedAtUtc, nowUtc) + "). Use the name: it keeps working if the router gives this PC a new address. If the device cannot find the name, use " + ip + ".");
            }
            string reason;
            if (check == null || !freshCheck)
            {
                reason = "The PC name is not offered: the always-on agent has not checked that the network finds it at " + ip + " (needs agent " + NetworkFacts.FirstAgentVersion + " or later).";
            }
            else if (check.Verdict == VerdictOk || check.Verdict == VerdictOtherAddress)
            {
                reason = "The PC name is not offered: the network's DNS answers " + check.Name + " with " + string.Join(", ", check.Addresses ?? new List<string>()) + ", not " + ip + " (an old record), so a device using the name would send to the wrong place.";
            }
            else if (check.Verdict == VerdictIpv6Only)
            {
                reason = "The PC name is not offered: the network's DNS answers " + check.Name + " with an IPv6 address only, and DradeZa listens on IPv4.";
            }
            else if (check.Verdict == VerdictNotFound)
            {
                reason = "The PC name is not offered: the network's DNS does not know " + (check.Name ?? "this PC's name") + ". Windows-based devices may still find it, but the address is the safe choice.";
            }
            else
            {
                reason = "The PC name is not offered: the network's DNS could not be asked.";
            }
            return new SetupHostOffer(ip, null, reason + " Keep this address so it does not change: Config > Support > This PC on the network.");
        }

        private static string Ago(DateTimeOffset thenUtc, DateTimeOffset nowUtc)
        {
            TimeSpan span = nowUtc - thenUtc;
            if (span < TimeSpan.FromMinutes(1))
            {
                return "just now";
            }
            if (span < TimeSpan.FromHours(1))
            {
                return ((int)span.TotalMinutes).ToString(CultureInfo.InvariantCulture) + " min ago";
            }
            return ((int)span.TotalHours).ToString(CultureInfo.InvariantCulture) + " h ago";
        }
    }

    public sealed class PcNameCheckResult
    {
        public PcNameCheckResult()
        {
            Addresses = new List<string>();
        }

        /// <summary>The name that was asked about, or null.</summary>
        public string Name { get; set; }

        /// <summary>Always <see cref="PcNameCheck.MethodNetworkDns"/>.</summary>
        public string Method { get; set; }

        public string Verdict { get; set; }

        /// <summary>Every IPv4 dotted quad DNS returned (informational; the offer keys off the verdict).</summary>
        public List<string> Addresses { get; set; }

        public DateTimeOffset CheckedAtUtc { get; set; }

        public PcNameCheckResult Clone()
        {
            PcNameCheckResult copy = (PcNameCheckResult)MemberwiseClone();
            copy.Addresses = new List<string>(Addresses ?? new List<string>());
            return copy;
        }

        /// <summary>The one-line record the Support page's note and the copy carry.</summary>
        public string Describe()
        {
            switch (Verdict)
            {
                case PcNameCheck.VerdictOk:
                    return "the network's DNS finds " + (Name ?? "this PC's name") + " at " + string.Join(", ", Addresses ?? new List<string>());
                case PcNameCheck.VerdictOtherAddress:
                    return "the network's DNS answers " + (Name ?? "this PC's name") + " with " + string.Join(", ", Addresses ?? new List<string>()) + ", not this PC's address";
                case PcNameCheck.VerdictIpv6Only:
                    return "the network's DNS answers " + (Name ?? "this PC's name") + " with IPv6 only";
                case PcNameCheck.VerdictNotFound:
                    return "the network's DNS does not know " + (Name ?? "this PC's name");
                case PcNameCheck.VerdictFailed:
                    return "the network's DNS could not be asked";
                default:
                    return "not checked";
            }
        }
    }

    /// <summary>What the owner gets to type into a device's setup: either the PC's name (with a fallback to type if the device cannot find it) or the dotted quad on its own.</summary>
    public sealed class SetupHostOffer
    {
        public SetupHostOffer(string host, string fallback, string note)
        {
            Host = host;
            Fallback = fallback;
            Note = note;
        }

        /// <summary>What the note's 'Use:' line starts with (the name, else the dotted quad, else null).</summary>
        public string Host { get; private set; }

        /// <summary>The dotted quad to type instead when <see cref="Host"/> is the name; null when <see cref="Host"/> already is the dotted quad.</summary>
        public string Fallback { get; private set; }

        /// <summary>What the Support page says in words (the reason, or the plain instruction).</summary>
        public string Note { get; private set; }

        /// <summary>The text for the note's '<c>Use: </c>' line: the host alone, or 'name (or dotted quad)'.</summary>
        public string Text
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Host))
                {
                    return "not known";
                }
                return string.IsNullOrWhiteSpace(Fallback) ? Host : Host + " (or " + Fallback + ")";
            }
        }
    }
}
