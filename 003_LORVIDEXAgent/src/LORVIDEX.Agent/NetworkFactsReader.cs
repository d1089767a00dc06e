using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using LORVIDEX.Core.Net;

namespace LORVIDEX.Agent;

/// <summary>
/// What this PC is, read from the IP helper and the DNS client rather than from ipconfig text: which card is
/// really plugged in, its gateway and DNS servers, and whether its address came from DHCP or was typed by hand.
/// Addresses on the other active cards are kept in OtherIpv4.
/// </summary>
internal static class NetworkFactsReader
{
    public static NetworkFacts Read(bool checkName)
    {
        var facts = new NetworkFacts { Source = "agent", ReadAtUtc = DateTimeOffset.UtcNow };

        try { facts.PcName = Dns.GetHostName(); } catch { facts.PcName = Environment.MachineName; }

        IList<NetworkInterface> cards;
        try
        {
            var properties = IPGlobalProperties.GetIPGlobalProperties();
            if (!string.IsNullOrWhiteSpace(properties.DomainName))
                facts.FullName = facts.PcName + "." + properties.DomainName.Trim().TrimEnd('.');
        }
        catch { }

        ReadMembership(facts);

        NetworkInterface? primary = null;
        cards = [];
        try
        {
            cards = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                    && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                    && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                .ToList();

            var bestIndex = BestInterfaceIndex();
            primary = cards.FirstOrDefault(n => bestIndex is not null && IndexOf(n) == bestIndex)
                      ?? cards.FirstOrDefault(n => GatewayOf(n) is not null && UsableIpv4Of(n) is not null)
                      ?? cards.FirstOrDefault(n => UsableIpv4Of(n) is not null);
        }
        catch { }

        if (primary is not null)
            FillCard(facts, primary);

        try
        {
            foreach (var other in cards.Where(n => n != primary))
                foreach (var address in other.GetIPProperties().UnicastAddresses)
                {
                    var text = address.Address.AddressFamily == AddressFamily.InterNetwork ? address.Address.ToString() : null;
                    if (NetworkFacts.IsUsableIpv4(text) && !facts.OtherIpv4.Contains(text!))
                        facts.OtherIpv4.Add(text!);
                }
        }
        catch { }

        if (checkName)
            facts.NameCheck = CheckNames(facts);

        return facts;
    }

    /// <summary>
    /// Both name-vs-IP checks from the reading just taken, handed to PcNameCheck. This PC's own candidates come
    /// from facts.Ipv4/OtherIpv4; the PC name and, when known, the FullName are each looked up.
    /// </summary>
    public static PcNameCheckResult? CheckNames(NetworkFacts facts)
    {
        if (facts is null || string.IsNullOrWhiteSpace(facts.PcName) || facts.Ipv4 is null) return null;

        var candidates = new List<string>(facts.OtherIpv4) { facts.Ipv4 };
        var byName = CheckName(facts.PcName, candidates, facts.Ipv4);
        var byFullName = string.IsNullOrWhiteSpace(facts.FullName) ? null : CheckName(facts.FullName!, candidates, facts.Ipv4);
        return PcNameCheck.Best(byName, byFullName);
    }

    /// <summary>
    /// Fills the card-level facts from the chosen card; each value is read on its own so one failing read does
    /// not lose the others.
    /// </summary>
    private static void FillCard(NetworkFacts facts, NetworkInterface card)
    {
        try { facts.AdapterName = card.Name; } catch { }
        try { facts.AdapterDescription = card.Description; } catch { }
        try { facts.AdapterId = NetworkFacts.NormalizeAdapterId(card.Id); } catch { }
        try { facts.Mac = NetworkFacts.FormatMac(card.GetPhysicalAddress().ToString()); } catch { }

        try
        {
            facts.ConnectionKind = card.NetworkInterfaceType switch
            {
                NetworkInterfaceType.Ethernet
                    or NetworkInterfaceType.Ethernet3Megabit
                    or NetworkInterfaceType.FastEthernetT
                    or NetworkInterfaceType.FastEthernetFx
                    or NetworkInterfaceType.GigabitEthernet => "Ethernet",
                NetworkInterfaceType.Wireless80211 => "Wi-Fi",
                _ => "other"
            };
        }
        catch { }

        IPInterfaceProperties properties;
        try { properties = card.GetIPProperties(); } catch { return; }

        // A card carries one routable address almost always; the preferred one when it has several, so a
        // leftover tentative address never becomes the headline value.
        try
        {
            var address = properties.UnicastAddresses
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && NetworkFacts.IsUsableIpv4(a.Address.ToString()))
                .OrderBy(a => a.DuplicateAddressDetectionState == DuplicateAddressDetectionState.Preferred ? 0 : 1)
                .FirstOrDefault();
            if (address is not null)
            {
                facts.Ipv4 = address.Address.ToString();
                facts.PrefixLength = address.PrefixLength;
            }
        }
        catch { }

        try
        {
            var ipv4 = properties.GetIPv4Properties();
            if (ipv4 is not null)
            {
                facts.InterfaceIndex = ipv4.Index;
                facts.AddressSource = ipv4.IsDhcpEnabled ? "router" : "fixed";
            }
        }
        catch { }

        facts.Gateway = GatewayOf(card);

        try
        {
            foreach (var server in properties.DnsAddresses)
            {
                // IPv6 servers are stored without their zone suffix.
                var text = server.AddressFamily == AddressFamily.InterNetworkV6 ? server.ToString().Split('%')[0] : server.ToString();
                if (!facts.Dns.Contains(text)) facts.Dns.Add(text);
            }
        }
        catch { }

        try
        {
            if (facts.AddressSource == "router")
                facts.DhcpServer = properties.DhcpServerAddresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString();
        }
        catch { }

        try
        {
            if (string.IsNullOrWhiteSpace(facts.FullName) && !string.IsNullOrWhiteSpace(properties.DnsSuffix))
                facts.FullName = facts.PcName + "." + properties.DnsSuffix.Trim().TrimEnd('.');
        }
        catch { }
    }

    /// <summary>The card's IPv4 interface index, matched against the best interface to pick the primary card.</summary>
    private static int? IndexOf(NetworkInterface card)
    {
        try { return card.GetIPProperties().GetIPv4Properties()?.Index; }
        catch { return null; }
    }

    private static string? GatewayOf(NetworkInterface card)
    {
        try
        {
            return card.GetIPProperties().GatewayAddresses
                .Select(g => g.Address)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !a.Equals(IPAddress.Any))
                .Select(a => a.ToString())
                .FirstOrDefault();
        }
        catch { return null; }
    }

    /// <summary>The first usable IPv4 address the card carries, or null.</summary>
    private static string? UsableIpv4Of(NetworkInterface card)
    {
        try
        {
            return card.GetIPProperties().UnicastAddresses
                .Select(a => a.Address)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => a.ToString())
                .FirstOrDefault(NetworkFacts.IsUsableIpv4);
        }
        catch { return null; }
    }

    /// <summary>Destination used only to ask Windows which interface would carry outbound traffic.</summary>
    private static readonly IPAddress RouteProbe = IPAddress.Parse("8.8.8.8");

    private static int? BestInterfaceIndex()
    {
        try
        {
            // GetBestInterface answers from the routing table without sending anything, so it names the card
            // this machine would actually use right now.
            return GetBestInterface(BitConverter.ToUInt32(RouteProbe.GetAddressBytes(), 0), out var index) == 0
                ? (int)index
                : null;
        }
        catch { return null; }
    }

    [DllImport("iphlpapi.dll", EntryPoint = "GetBestInterface")]
    private static extern int GetBestInterface(uint dwDestAddr, out uint pdwBestIfIndex);

    [DllImport("netapi32.dll", EntryPoint = "NetGetJoinInformation", CharSet = CharSet.Unicode)]
    private static extern int NetGetJoinInformation(string? server, out nint nameBuffer, out int bufferType);

    [DllImport("netapi32.dll", EntryPoint = "NetApiBufferFree")]
    private static extern int NetApiBufferFree(nint buffer);

    [DllImport("dnsapi.dll", EntryPoint = "DnsQuery_W", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int DnsQuery_W(
        string name, ushort type, uint options, nint extra, out nint results, nint reserved);

    [DllImport("dnsapi.dll", EntryPoint = "DnsRecordListFree")]
    private static extern void DnsRecordListFree(nint recordList, int freeType);

    // DNS_TYPE_A / DNS_TYPE_AAAA: the two families DnsQuery returns addresses in.
    private const ushort DnsTypeA = 1;
    private const ushort DnsTypeAaaa = 28;

    // DNS_QUERY_BYPASS_CACHE / DNS_QUERY_NO_HOSTS_FILE / DNS_QUERY_WIRE_ONLY.
    private const uint DnsQueryBypassCache = 8;
    private const uint DnsQueryNoHostsFile   = 64;
    private const uint DnsQueryWireOnly      = 256;

    // DNS_ERROR_RCODE_NAME_ERROR / DNS_INFO_NO_RECORDS — DnsQuery's way of saying "that name has no address",
    // which is a reading, not a failure.
    private const int DnsErrorRcodeNameError = 9003;
    private const int DnsInfoNoRecords       = 9501;

    private static void ReadMembership(NetworkFacts facts)
    {
        nint buffer = nint.Zero;
        try
        {
            if (NetGetJoinInformation(null, out buffer, out var kind) != 0 || buffer == nint.Zero)
                return;

            var name = Marshal.PtrToStringUni(buffer);
            if (kind == 3) { facts.MembershipKind = "domain"; facts.MembershipName = name; }
            else if (kind == 2) { facts.MembershipKind = "workgroup"; facts.MembershipName = name; }
        }
        catch { }
        finally
        {
            if (buffer != nint.Zero) { try { NetApiBufferFree(buffer); } catch { } }
        }
    }

    /// <summary>
    /// The DNS servers asked directly, through dnsapi.dll, for A and AAAA separately, bypassing the cache and
    /// the hosts file. When neither family gave a usable reading, the answer set is passed on as null.
    /// </summary>
    private static PcNameCheckResult CheckName(string name, IEnumerable<string> thisPcIpv4, string primaryIpv4)
    {
        var answers = new List<string>();
        var any = false;
        foreach (var type in new ushort[] { DnsTypeA, DnsTypeAaaa })
        {
            var result = Query(name, type);
            if (result is null) continue;
            any = true;                  // got a valid answer for one of the families — possibly both
            answers.AddRange(result);     // even an empty list counts as "decided"
        }
        return PcNameCheck.Evaluate(name, any ? answers : null, thisPcIpv4, primaryIpv4, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// One family. DNS_ERROR_RCODE_NAME_ERROR / DNS_INFO_NO_RECORDS both mean no address exists for that family,
    /// which is a query result (an empty list), not a lookup failure. Any other non-zero code → null.
    /// </summary>
    private static List<string>? Query(string name, ushort type)
    {
        nint results = nint.Zero;
        try
        {
            var code = DnsQuery_W(name, type,
                DnsQueryBypassCache | DnsQueryNoHostsFile | DnsQueryWireOnly,
                nint.Zero, out results, nint.Zero);
            if (code == DnsErrorRcodeNameError || code == DnsInfoNoRecords) return [];
            if (code != 0) return null;

            var addresses = new List<string>();
            var headerSize = Marshal.SizeOf<DnsRecordHeader>();
            var cursor = results;
            while (cursor != nint.Zero)
            {
                var header = Marshal.PtrToStructure<DnsRecordHeader>(cursor);
                if (header.wType == DnsTypeA && type == DnsTypeA)
                {
                    var b = new byte[4];
                    Marshal.Copy(cursor + headerSize, b, 0, 4);
                    addresses.Add(new IPAddress(b).ToString());
                }
                else if (header.wType == DnsTypeAaaa && type == DnsTypeAaaa)
                {
                    var b = new byte[16];
                    Marshal.Copy(cursor + headerSize, b, 0, 16);
                    addresses.Add(new IPAddress(b).ToString());
                }
                cursor = header.pNext;
            }
            return addresses;
        }
        catch { return null; }
        finally
        {
            if (results != nint.Zero) { try { DnsRecordListFree(results, 1); } catch { } }
        }
    }

    /// <summary>
    /// The head of DNS_RECORD — the links, the type and the length; the address data follows right after it.
    /// Field order/alignment must match windns.h.
    /// </summary>
    private struct DnsRecordHeader
    {
        public nint pNext;
        public nint pName;
        public ushort wType;
        public ushort wDataLength;
        public uint Flags;
        public uint dwTtl;
        public uint dwReserved;
    }
}
