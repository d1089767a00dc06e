using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Net;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>
    /// This PC's network facts as the app shows them: its own reading of the active adapter merged
    /// with the agent's report (LocalState\unified-imaging\agent-status\network-facts.json), and the
    /// app's side of the agent's keep-address channel (agent-pairing\keep-address-request.json).
    /// </summary>
    public static class NetworkFactsService
    {
        private static readonly TimeSpan CacheFor = TimeSpan.FromMinutes(1);
        private static NetworkFacts sCurrent;
        private static long sReadUtcTicks;
        private static int sRefreshing;

        /// <summary>Raised (off the UI thread) after a refresh read new facts.</summary>
        public static event EventHandler Changed;

        private static string RootPath(string folder)
        {
            return Path.Combine(ApplicationData.Current.LocalFolder.Path, App.aAppDataRootPath, folder);
        }

        /// <summary>The merged facts, re-read when older than a minute; null when no address is known.</summary>
        public static NetworkFacts Current
        {
            get
            {
                if (DateTime.UtcNow.Ticks - Interlocked.Read(ref sReadUtcTicks) > CacheFor.Ticks)
                    Refresh();
                return Volatile.Read(ref sCurrent);
            }
        }

        /// <summary>Re-reads the facts soon (in the background) and raises <see cref="Changed"/>.</summary>
        public static void RequestSoon(string reason)
        {
            if (Interlocked.CompareExchange(ref sRefreshing, 1, 0) != 0)
                return;
            Task.Run(() =>
            {
                try
                {
                    Refresh();
                    Changed?.Invoke(null, EventArgs.Empty);
                }
                catch (Exception ex)
                {
                    App.LogTelemetry("NetworkFacts refresh failed", ex, new System.Collections.Generic.Dictionary<string, string> { { "reason", reason ?? string.Empty } }, null);
                }
                finally
                {
                    Interlocked.Exchange(ref sRefreshing, 0);
                }
            });
        }

        private static void Refresh()
        {
            NetworkFacts agent = null;
            try
            {
                string path = Path.Combine(RootPath(AgentStatusService.StatusFolderName), NetworkFacts.FileName);
                if (File.Exists(path))
                    agent = NetworkFacts.TryParse(File.ReadAllText(path));
            }
            catch (Exception)
            {
            }
            Volatile.Write(ref sCurrent, NetworkFacts.Merge(ReadOwnFacts(), agent, DateTimeOffset.UtcNow));
            Interlocked.Exchange(ref sReadUtcTicks, DateTime.UtcNow.Ticks);
        }

        /// <summary>The app's own reading: the up adapter with a usable IPv4 address and a gateway.</summary>
        private static NetworkFacts ReadOwnFacts()
        {
            try
            {
                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces()
                    .Where(a => a.OperationalStatus == OperationalStatus.Up && a.NetworkInterfaceType != NetworkInterfaceType.Loopback))
                {
                    IPInterfaceProperties properties = adapter.GetIPProperties();
                    UnicastIPAddressInformation address = properties.UnicastAddresses
                        .FirstOrDefault(u => u.Address.AddressFamily == AddressFamily.InterNetwork && NetworkFacts.IsUsableIpv4(u.Address.ToString()));
                    if (address == null)
                        continue;
                    GatewayIPAddressInformation gateway = properties.GatewayAddresses.FirstOrDefault(g => g.Address.AddressFamily == AddressFamily.InterNetwork);
                    return new NetworkFacts
                    {
                        Source = NetworkFacts.SourceApp,
                        ReadAtUtc = DateTimeOffset.UtcNow,
                        PcName = Environment.MachineName,
                        Ipv4 = address.Address.ToString(),
                        PrefixLength = address.PrefixLength,
                        Mac = NetworkFacts.FormatMac(adapter.GetPhysicalAddress().ToString()),
                        Gateway = gateway == null ? null : gateway.Address.ToString(),
                        Dns = properties.DnsAddresses.Where(d => d.AddressFamily == AddressFamily.InterNetwork).Select(d => d.ToString()).ToList(),
                        ConnectionKind = adapter.NetworkInterfaceType == NetworkInterfaceType.Ethernet ? NetworkFacts.KindEthernet
                            : adapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? NetworkFacts.KindWifi : NetworkFacts.KindOther,
                        AdapterName = adapter.Name,
                        AdapterDescription = adapter.Description,
                        AdapterId = adapter.Id
                    };
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        private static string AgentStatusText()
        {
            try
            {
                string path = Path.Combine(RootPath(AgentStatusService.StatusFolderName), AgentStatusService.StatusFileName);
                return File.Exists(path) ? File.ReadAllText(path) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>True when a running agent says it can keep this PC's address.</summary>
        public static bool AgentCanKeepAddressCached
        {
            get { return AgentCannotKeepAddressWhy == null; }
        }

        /// <summary>Why the agent cannot keep the address, in plain words; null when it can.</summary>
        public static string AgentCannotKeepAddressWhy
        {
            get
            {
                string status = AgentStatusText();
                if (status == null)
                    return "the always-on agent is not installed or has not reported on this PC.";
                Newtonsoft.Json.Linq.JObject snapshot;
                try
                {
                    snapshot = AgentStatusService.ParseSnapshot(status);
                }
                catch (Exception)
                {
                    return "the always-on agent's status could not be read.";
                }
                DateTimeOffset captured;
                if (!DateTimeOffset.TryParse(snapshot.Value<string>("CapturedAtUtc"), System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.RoundtripKind, out captured)
                    || LORVIDEX.Core.Hosting.AgentStatusFreshness.Classify(captured, DateTimeOffset.UtcNow) != LORVIDEX.Core.Hosting.AgentStatusFreshnessState.Fresh)
                    return "the always-on agent is not running right now.";
                if (!KeepAddressAgentChannel.AgentAdvertises(status))
                    return "the always-on agent on this PC is too old to keep the address.";
                return null;
            }
        }

        /// <summary>Hands the agent a keep-address request (fixed address or router reservation).</summary>
        public static Task WriteKeepAddressRequestAsync(string requestId, string action, string ipv4, string adapterId)
        {
            return Task.Run(() =>
            {
                string folder = RootPath(AgentPairingService.PairingFolderName);
                Directory.CreateDirectory(folder);
                string target = Path.Combine(folder, KeepAddressAgentChannel.RequestFileName);
                string temp = target + ".tmp";
                File.WriteAllText(temp, KeepAddressAgentChannel.BuildRequest(requestId, action, ipv4, adapterId, DateTimeOffset.UtcNow));
                File.Move(temp, target, true);
            });
        }

        /// <summary>Withdraws a request the agent has not picked up; true when it was still there and is gone now.</summary>
        public static bool DeleteKeepAddressRequest()
        {
            try
            {
                string path = Path.Combine(RootPath(AgentPairingService.PairingFolderName), KeepAddressAgentChannel.RequestFileName);
                if (!File.Exists(path))
                    return false;
                File.Delete(path);
                return !File.Exists(path);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>The office closed the address-change banner: remember the address it was about.</summary>
        public static void CloseBanner()
        {
            try
            {
                NetworkFacts facts = Volatile.Read(ref sCurrent);
                ApplicationData.Current.LocalSettings.Values["addressbannerclosedipv4"] = facts == null ? string.Empty : (facts.Ipv4 ?? string.Empty);
                ApplicationData.Current.LocalSettings.Values["addressbannerclosedutc"] = DateTimeOffset.UtcNow.ToString("o");
            }
            catch (Exception)
            {
            }
        }
    }
}
