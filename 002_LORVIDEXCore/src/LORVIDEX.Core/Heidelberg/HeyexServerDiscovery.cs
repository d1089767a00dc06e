using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>
    /// Finds the computer that serves HEYEX's ImagePool share on this PC's own network, so the
    /// person using DradeZa is not asked to type a path for a machine they may have no name
    /// for.
    ///
    /// Everything in this class is pure: the addresses arrive as text, the packets arrive as bytes,
    /// the open/refused decision is an error code from the caller, and the ranking is a sort. No
    /// asynchronous I/O, no timers, and no socket or file class is touched here.
    ///
    /// The sweep is confined to private addresses on a local subnet of /22 to /30.
    /// </summary>
    public static partial class HeyexServerDiscovery
    {
        /// <summary>The share a HEYEX server publishes.</summary>
        public const string ShareName = "ImagePool";

        /// <summary>The user name the HEYEX ImagePool share account usually has.</summary>
        public const string ShareAccountName = "Imagepooluser";

        /// <summary>The file in the ImagePool folder that holds the share account's password.</summary>
        public const string ShareAccountFileName = "Imagepooluser.txt";

        /// <summary>The widest subnet the sweep will cover: /22, 1,022 hosts. A wider network is
        /// not swept.</summary>
        public const int SmallestSweptPrefix = 22;

        private const int ErrorAccessDenied = 5;
        private const int ErrorBadNetPath = 53;
        private const int ErrorNetworkAccessDenied = 65;
        private const int ErrorBadNetName = 67;
        private const int ErrorBadNetResp = 58;
        private const int ErrorNetworkUnreachable = 1231;
        private const int ErrorHostUnreachable = 1232;
        private const int ErrorSessionCredentialConflict = 1219;
        private const int ErrorLogonFailure = 1326;
        private const int ErrorAccountRestriction = 1327;
        private const int ErrorInvalidLogonHours = 1328;
        private const int ErrorInvalidWorkstation = 1329;
        private const int ErrorPasswordExpired = 1330;
        private const int ErrorAccountDisabled = 1331;
        private const int ErrorLogonTypeNotGranted = 1385;
        private const int ErrorNoSuchLogonSession = 1312;
        private const int ErrorAccountLockedOut = 1909;
        private const int ErrorInvalidParameter = 87;
        private const int ErrorFileNotFound = 2;
        private const int ErrorPathNotFound = 3;
        private const int ErrorRemNotList = 51;
        private const int ErrorDupName = 52;
        private const int ErrorConnectionUnavail = 1201;
        private const int ErrorNoNetwork = 1222;
        private const int ErrorSemTimeout = 121;

        /// <summary>UDP 137: the NetBIOS Name Service port.</summary>
        public const int NetBiosNameServicePort = 137;

        private const ushort NodeStatusTransactionId = 0x1A2B;

        /// <summary>
        /// A computer name safe to put after \\ in a UNC path: letters, digits, hyphen,
        /// underscore, and a dot for a domain-qualified name, 1 to 63 characters, neither
        /// hyphen- nor dot-initial nor dot-final, and no two dots in a row. No backslash, space,
        /// percent, or colon, so a name copied off the network can never change which host a
        /// share path points at.
        /// </summary>
        public static bool IsSafeHostName(string host)
        {
            if (string.IsNullOrEmpty(host) || host.Length > 63)
            {
                return false;
            }
            if (host[0] == '-' || host[0] == '.' || host[host.Length - 1] == '.' || host.IndexOf("..", StringComparison.Ordinal) >= 0)
            {
                return false;
            }
            foreach (char character in host)
            {
                bool ok = (character >= 'A' && character <= 'Z') || (character >= 'a' && character <= 'z') || (character >= '0' && character <= '9')
                    || character == '-' || character == '_' || character == '.';
                if (!ok)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// True for a dotted IPv4 address in one of the three RFC 1918 ranges.
        /// </summary>
        public static bool IsPrivateIpv4(string text)
        {
            uint address;
            if (!TryParseIpv4(text, out address))
            {
                return false;
            }
            foreach (uint[] range in SweptRanges)
            {
                if (InRange(address, range[0], (int)range[1]))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>The UNC path the ImagePool share of the named host would have.</summary>
        public static string SharePathFor(string host)
        {
            return "\\\\" + (host ?? string.Empty).Trim().TrimStart('\\') + "\\" + ShareName;
        }

        /// <summary>
        /// Computer names that mark a machine as probably the HEYEX server.
        /// </summary>
        public static readonly string[] KnownServerNames = { "HE", "HEYEX", "HEYEX2", "HEYEX-SERVER", "HEYEXSERVER", "SPECTRALIS" };

        /// <summary>
        /// The names an automatic search asks for.
        /// </summary>
        public static readonly string[] AutomaticServerNames = { "HE" };

        /// <summary>
        /// True when the host's short name is one of the known HEYEX server names, compared
        /// without regard to case.
        /// </summary>
        public static bool IsKnownServerName(string host)
        {
            string shortName = ShortName(host);
            if (shortName.Length == 0)
            {
                return false;
            }
            foreach (string known in KnownServerNames)
            {
                if (string.Equals(known, shortName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A name with any domain suffix removed, for comparing two names that refer to the
        /// same machine. An IPv4 address is returned unchanged.
        /// </summary>
        public static string ShortName(string host)
        {
            string text = (host ?? string.Empty).Trim().TrimStart('\\');
            if (text.Length == 0 || LooksLikeIpv4(text))
            {
                return text;
            }
            int dot = text.IndexOf('.');
            return dot > 0 ? text.Substring(0, dot) : text;
        }

        /// <summary>True when the text is a dotted IPv4 address.</summary>
        public static bool LooksLikeIpv4(string text)
        {
            uint address;
            return TryParseIpv4(text, out address);
        }

        /// <summary>Parses a dotted IPv4 address; every octet 0-255, three digits at most, no
        /// sign or spaces inside an octet.</summary>
        public static bool TryParseIpv4(string text, out uint address)
        {
            address = 0;
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            string[] parts = text.Trim().Split('.');
            if (parts.Length != 4)
            {
                return false;
            }
            uint result = 0;
            foreach (string part in parts)
            {
                byte octet;
                if (part.Length == 0 || part.Length > 3 || !byte.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out octet))
                {
                    return false;
                }
                result = (result << 8) | octet;
            }
            address = result;
            return true;
        }

        /// <summary>Formats an IPv4 address as dotted text.</summary>
        public static string FormatIpv4(uint address)
        {
            return ((address >> 24) & 0xFF).ToString(CultureInfo.InvariantCulture) + "."
                + ((address >> 16) & 0xFF).ToString(CultureInfo.InvariantCulture) + "."
                + ((address >> 8) & 0xFF).ToString(CultureInfo.InvariantCulture) + "."
                + (address & 0xFF).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The usable host addresses of this computer's own subnet, excluding its own address
        /// and the network and broadcast addresses - the sweep's whole job.
        ///
        /// Empty when the prefix is wider than /22 or narrower than /30, or when the local
        /// address is not a private one.
        /// </summary>
        public static List<string> SweepAddresses(string localAddress, int prefixLength)
        {
            List<string> result = new List<string>();
            uint local;
            if (!TryParseIpv4(localAddress, out local))
            {
                return result;
            }
            if (prefixLength < SmallestSweptPrefix || prefixLength > 30)
            {
                return result;
            }
            bool isPrivate = false;
            foreach (uint[] range in SweptRanges)
            {
                if (InRange(local, range[0], (int)range[1]))
                {
                    isPrivate = true;
                    break;
                }
            }
            if (!isPrivate)
            {
                return result;
            }
            uint mask = prefixLength == 0 ? 0u : 0xFFFFFFFFu << (32 - prefixLength);
            uint network = local & mask;
            uint broadcast = network | ~mask;
            for (uint candidate = network + 1; candidate < broadcast; candidate++)
            {
                if (candidate != local)
                {
                    result.Add(FormatIpv4(candidate));
                }
            }
            return result;
        }

        private static bool InRange(uint address, uint network, int prefix)
        {
            uint mask = prefix == 0 ? 0u : 0xFFFFFFFFu << (32 - prefix);
            return (address & mask) == network;
        }

        /// <summary>
        /// Classifies what opening <c>\\host\ImagePool</c> found.
        ///
        /// NeedsAccount: someone answered and refused this session, including a computer that
        /// already holds a connection to the same host under other credentials.
        ///
        /// NoShare: the host answered but has no such share or path.
        ///
        /// NoAnswer: everything else, which is also what a powered-off server looks like.
        /// </summary>
        public static HeyexShareState ClassifyOpenFailure(int hresult, bool unauthorizedAccessException)
        {
            if (unauthorizedAccessException)
            {
                return HeyexShareState.NeedsAccount;
            }
            switch (Win32CodeOf(hresult))
            {
                case ErrorAccessDenied:
                case ErrorNetworkAccessDenied:
                case ErrorInvalidParameter:
                case ErrorSessionCredentialConflict:
                case ErrorNoSuchLogonSession:
                case ErrorLogonFailure:
                case ErrorAccountRestriction:
                case ErrorInvalidLogonHours:
                case ErrorInvalidWorkstation:
                case ErrorPasswordExpired:
                case ErrorAccountDisabled:
                case ErrorLogonTypeNotGranted:
                case ErrorAccountLockedOut:
                    return HeyexShareState.NeedsAccount;
                case ErrorFileNotFound:
                case ErrorPathNotFound:
                case ErrorBadNetName:
                    return HeyexShareState.NoShare;
                default:
                    return HeyexShareState.NoAnswer;
            }
        }

        /// <summary>
        /// The Win32 code inside an HRESULT, or -1 for a non-Win32 (or non-failure) value. The
        /// Win32 facility is 7; 0x80070035 is bad-net-path, 0x80004005 stays E_FAIL.
        /// </summary>
        public static int Win32CodeOf(int hresult)
        {
            uint value = unchecked((uint)hresult);
            return (value & 0xFFFF0000u) == 0x80070000u ? (int)(value & 0xFFFFu) : -1;
        }

        /// <summary>
        /// The 50-byte NBSTAT packet for the wildcard name, in RFC 1002 wire form: first-level
        /// encoded name "CKAAAA...AA", NBSTAT, IN.
        /// </summary>
        public static byte[] BuildNodeStatusQuery()
        {
            byte[] packet = new byte[50];
            packet[0] = 0x1A;
            packet[1] = 0x2B;
            packet[5] = 0x01;                   // one question
            packet[12] = 0x20;                  // name length 32
            packet[13] = 0x43;                  // 'C' and 'K' encode '*'
            packet[14] = 0x4B;
            for (int i = 15; i < 45; i++)
            {
                packet[i] = 0x41;               // 'A' pairs encode 0x00 padding
            }
            packet[45] = 0x00;                  // name terminator
            packet[46] = 0x00;                  // type NBSTAT
            packet[47] = 0x21;
            packet[48] = 0x00;                  // class IN
            packet[49] = 0x01;
            return packet;
        }

        /// <summary>
        /// The machine's unique name from a NODE STATUS response, or null.
        ///
        /// Bounds-checked through the fixed fields and the name count before any name is
        /// read - the reply comes off the network and a malformed one must not throw. The reply
        /// must carry our transaction id, be a response without an error code and carry exactly
        /// one answer. The suffix-0x00 entry that is not a group name is preferred; a
        /// suffix-0x20 entry is the fallback; a reply with neither gives null.
        /// </summary>
        public static string TryParseMachineName(byte[] reply)
        {
            if (reply == null || reply.Length < 57)
            {
                return null;
            }
            if (reply[0] != 0x1A || reply[1] != 0x2B)
            {
                return null;                    // not our transaction
            }
            if ((reply[2] & 0x80) == 0)
            {
                return null;                    // a question, not an answer
            }
            if ((reply[3] & 0x0F) != 0)
            {
                return null;                    // an error RCODE; the name list may be absent
            }
            if (((reply[6] << 8) | reply[7]) != 1)
            {
                return null;                    // not exactly one answer
            }
            if (reply[12] != 0x20)
            {
                return null;                    // not a 32-byte encoded name
            }
            if (reply[46] != 0x00 || reply[47] != 0x21)
            {
                return null;                    // not a NODE STATUS response
            }
            int count = reply[56];
            int offset = 57;
            string workstation = null;
            string server = null;
            for (int i = 0; i < count; i++)
            {
                if (offset + 18 > reply.Length)
                {
                    break;
                }
                bool group = (reply[offset + 16] & 0x80) != 0;
                byte suffix = reply[offset + 15];
                string name = Encoding.ASCII.GetString(reply, offset, 15).TrimEnd(' ', '\0');
                if (!group && name.Length > 0 && IsPlainName(name))
                {
                    if (suffix == 0x00 && workstation == null)
                    {
                        workstation = name;
                    }
                    else if (suffix == 0x20 && server == null)
                    {
                        server = name;
                    }
                }
                offset += 18;
            }
            return workstation ?? server;
        }

        private static bool IsPlainName(string name)
        {
            return name.Length <= 15 && name.IndexOf('.') < 0 && IsSafeHostName(name);
        }

        /// <summary>
        /// Orders candidates for the dialog and the prefill: an open HEYEX-named share first,
        /// then open shares by name, then open shares by address, then hosts that asked for a
        /// sign-in (HEYEX-named, named, by address); within a rank more pools first, then
        /// alphabetical. Hosts that neither opened nor asked for a sign-in are dropped.
        /// </summary>
        public static List<HeyexServerCandidate> Rank(IEnumerable<HeyexServerCandidate> candidates)
        {
            List<HeyexServerCandidate> result = new List<HeyexServerCandidate>();
            if (candidates == null)
            {
                return result;
            }
            foreach (HeyexServerCandidate candidate in candidates)
            {
                if (candidate == null || string.IsNullOrWhiteSpace(candidate.Host))
                {
                    continue;
                }
                if (candidate.State == HeyexShareState.Open || candidate.State == HeyexShareState.NeedsAccount)
                {
                    result.Add(candidate);
                }
            }
            // One machine, one row: a later answer for the same key keeps the better-scored
            // candidate, replacing the first in place so the order of first arrival is kept.
            Dictionary<string, HeyexServerCandidate> seen = new Dictionary<string, HeyexServerCandidate>(StringComparer.OrdinalIgnoreCase);
            List<string> order = new List<string>();
            foreach (HeyexServerCandidate candidate in result)
            {
                string key = DedupeKey(candidate);
                HeyexServerCandidate earlier;
                if (!seen.TryGetValue(key, out earlier))
                {
                    seen[key] = candidate;
                    order.Add(key);
                }
                else if (Score(candidate) < Score(earlier))
                {
                    seen[key] = candidate;
                }
            }
            result = new List<HeyexServerCandidate>(order.Count);
            foreach (string key in order)
            {
                result.Add(seen[key]);
            }
            // An open endpoint known by address whose pool list matches an open named endpoint
            // is the same machine under its address; only the named row is kept.
            List<HeyexServerCandidate> aliasEndpoints = new List<HeyexServerCandidate>();
            foreach (HeyexServerCandidate candidate in result)
            {
                if (candidate.State != HeyexShareState.Open || !LooksLikeIpv4(candidate.Host))
                {
                    continue;
                }
                foreach (HeyexServerCandidate other in result)
                {
                    if (!ReferenceEquals(other, candidate) && other.State == HeyexShareState.Open && !LooksLikeIpv4(other.Host) && SamePools(other, candidate))
                    {
                        aliasEndpoints.Add(candidate);
                        break;
                    }
                }
            }
            foreach (HeyexServerCandidate candidate in aliasEndpoints)
            {
                result.Remove(candidate);
            }
            result.Sort(delegate(HeyexServerCandidate a, HeyexServerCandidate b)
            {
                int byRank = Score(a).CompareTo(Score(b));
                if (byRank != 0)
                {
                    return byRank;
                }
                int byPools = PoolCount(b).CompareTo(PoolCount(a));
                if (byPools != 0)
                {
                    return byPools;
                }
                return string.Compare(a.Host, b.Host, StringComparison.OrdinalIgnoreCase);
            });
            return result;
        }

        /// <summary>
        /// One row per machine. An endpoint that answered by address is keyed on the address;
        /// an endpoint that answered by name is keyed on the upper-cased short name, so
        /// fully-qualified and short spellings of one machine become one row.
        /// </summary>
        private static string DedupeKey(HeyexServerCandidate candidate)
        {
            return (LooksLikeIpv4(candidate.Host) ? "addr:" + candidate.Host.Trim() : "name:" + ShortName(candidate.Host).ToUpperInvariant());
        }

        private static int PoolCount(HeyexServerCandidate candidate)
        {
            return candidate.Pools == null ? 0 : candidate.Pools.Count;
        }

        /// <summary>
        /// True when both candidates list the same non-empty pools in the same order, compared
        /// without regard to case.
        /// </summary>
        private static bool SamePools(HeyexServerCandidate a, HeyexServerCandidate b)
        {
            int count = PoolCount(a);
            if (count == 0 || count != PoolCount(b))
            {
                return false;
            }
            for (int i = 0; i < count; i++)
            {
                if (!string.Equals(a.Pools[i], b.Pools[i], StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
            return true;
        }

        private static int Score(HeyexServerCandidate candidate)
        {
            bool open = candidate.State == HeyexShareState.Open;
            bool named = !LooksLikeIpv4(candidate.Host);
            bool heyexNamed = candidate.NameLooksLikeHeyex;
            if (open && heyexNamed)
            {
                return 0;
            }
            if (open && named)
            {
                return 1;
            }
            if (open)
            {
                return 2;
            }
            if (heyexNamed)
            {
                return 3;
            }
            if (named)
            {
                return 4;
            }
            return 5;
        }

        /// <summary>
        /// One ranking row: an open share with its pools, a HEYEX-named host that asks for a
        /// sign-in, or any other computer that asks for a sign-in.
        /// </summary>
        public static string DescribeCandidate(HeyexServerCandidate candidate)
        {
            if (candidate == null)
            {
                return string.Empty;
            }
            string path = candidate.SharePath;
            if (candidate.State == HeyexShareState.Open)
            {
                int pools = PoolCount(candidate);
                string detail = pools == 0 ? "an ImagePool"
                    : pools == 1 ? "1 pool (" + candidate.Pools[0] + ")"
                    : pools.ToString(CultureInfo.CurrentCulture) + " pools (" + candidate.Pools[pools - 1] + " … " + candidate.Pools[0] + ")";
                return path + " — HEYEX 2 ImagePool, " + detail + ". Opens with this PC's Windows sign-in.";
            }
            if (candidate.NameLooksLikeHeyex)
            {
                return path + " — a computer named like a HEYEX server; it asks for a sign-in. Use signs in with the HEYEX share account once.";
            }
            string stable = LooksLikeIpv4(candidate.Host) ? " Known by its address only: if that address changes, press Find HEYEX server again." : string.Empty;
            return path + " — a computer on this network that asks for a sign-in (" + candidate.Host + "). If it is the HEYEX server, Use signs in with the HEYEX share account once." + stable;
        }

        /// <summary>
        /// The sentence for when no server answered to the names the automatic search asks for.
        /// </summary>
        public static string NothingFoundByNameSentence()
        {
            return "No HEYEX 2 server answered by name (" + string.Join(", ", AutomaticServerNames) + "). Press Find HEYEX server to look through every computer on this network, or Choose HEYEX folder (HEYEX 1: the HEYEX folder, usually C:\\HEYEX; HEYEX 2: the ImagePool share).";
        }

        /// <summary>The sentence for when the app may not open folders, so no share can be
        /// checked.</summary>
        public static string NoFileSystemAccessSentence()
        {
            return "DradeZa is not allowed to open folders on this PC, so no share can be checked. Windows Settings > Privacy & security > File system: allow DradeZa, then press Find HEYEX server again.";
        }

        /// <summary>How to sign in to the host's ImagePool with the HEYEX share account.</summary>
        public static string AccountSentence(string host)
        {
            return "Sign in to " + SharePathFor(host) + " with the HEYEX share account (user name usually " + ShareAccountName + "). HEYEX keeps its password in " + ShareAccountFileName + " in the " + ShareName + " folder on the HEYEX server. Windows remembers it on this PC.";
        }

        /// <summary>
        /// The sentence for a search where nobody claimed HEYEX - worded so that
        /// "it found nothing" is never read as "there is no HEYEX 2 on this network".
        /// </summary>
        public static string NothingFoundSentence(int computersAnswering, bool sweepSkipped)
        {
            return NothingFoundSentence(computersAnswering, sweepSkipped, false);
        }

        /// <summary>
        /// noPrivateNetwork means this PC's address is outside the three private networks, so
        /// nothing was looked through at all.
        /// </summary>
        public static string NothingFoundSentence(int computersAnswering, bool sweepSkipped, bool noPrivateNetwork)
        {
            string what = noPrivateNetwork
                ? "This PC is on no private network (10.x, 172.16-31.x, 192.168.x), so there was nothing to look through"
                : (sweepSkipped ? "This PC's network is too large to look through"
                : (computersAnswering == 0 ? "No computer on this PC's network answered"
                : computersAnswering.ToString(CultureInfo.CurrentCulture) + (computersAnswering == 1 ? " computer answered" : " computers answered") + ", none with an ImagePool share"));
            return "No HEYEX 2 server found (" + what + "). HEYEX 2: press Choose HEYEX folder and pick the HEYEX server's ImagePool share. HEYEX 1: press Choose HEYEX folder and pick the HEYEX folder (usually C:\\HEYEX).";
        }

        /// <summary>
        /// The sentence for the full result list, told by the top row: an open share is named,
        /// a HEYEX-named host that refused is to be signed in to, anything else is offered as
        /// a sign-in or a folder choice.
        /// </summary>
        public static string FoundSentence(IReadOnlyList<HeyexServerCandidate> ranked, int computersAnswering)
        {
            if (ranked == null || ranked.Count == 0)
            {
                return NothingFoundSentence(computersAnswering, false);
            }
            HeyexServerCandidate top = ranked[0];
            if (top.State == HeyexShareState.Open)
            {
                return "Found the HEYEX 2 server: " + top.SharePath + ". Press Use to connect.";
            }
            if (top.NameLooksLikeHeyex)
            {
                return "Found " + top.SharePath + ", but it refused this PC's Windows sign-in. Press Use and sign in with the HEYEX share account once (user name usually " + ShareAccountName + "; its password is in " + ShareAccountFileName + " in the " + ShareName + " folder on the HEYEX server).";
            }
            return "No open " + ShareName + " share. " + ranked.Count.ToString(CultureInfo.CurrentCulture) + (ranked.Count == 1 ? " computer asks" : " computers ask") + " for a sign-in; if one of them is the HEYEX server, press its Use and sign in with the HEYEX share account once (user name usually " + ShareAccountName + "; its password is in " + ShareAccountFileName + " in the " + ShareName + " folder on the HEYEX server). Otherwise press Choose HEYEX folder.";
        }

        /// <summary>
        /// The three RFC 1918 private ranges, as (network address, prefix length).
        /// </summary>
        private static readonly uint[][] SweptRanges =
        {
            new uint[] { 0x0A000000u, 8 },     // 10.0.0.0/8
            new uint[] { 0xAC100000u, 12 },    // 172.16.0.0/12
            new uint[] { 0xC0A80000u, 16 },    // 192.168.0.0/16
        };
    }
}
