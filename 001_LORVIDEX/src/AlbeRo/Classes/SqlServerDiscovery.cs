using LORVIDEX.Core.ImageNet5;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Networking;
using Windows.Networking.Connectivity;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Asks the network for the SQL Servers on it through the SQL Server Browser service,
    /// the way SQL Server Management Studio's "browse for servers" does.
    ///
    /// One datagram goes to 255.255.255.255, one to the broadcast address of every
    /// subnet this computer is on, and one to loopback. Whatever answers while we listen
    /// is put on the list.
    /// </summary>
    public static class SqlServerDiscovery
    {
        /// <summary>The port the SQL Server Browser listens on.</summary>
        public const string BrowserPort = "1434";

        /// <summary>
        /// How long we wait for SQL Servers to answer, when the caller does not say.
        /// </summary>
        public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(2);

        // The name SQL Server gives to its default instance.
        public const string DefaultInstanceName = "MSSQLSERVER";

        // The port a default SQL Server instance listens on.
        private const string DefaultInstanceTcpPort = "1433";

        // The request byte that asks the SQL Server Browser for all of its instances.
        private const byte ClientBroadcastEx = 2;

        // When the host-name notice was last written; it is written at most once per throttle period.
        private static long sHostNamesUnknownUtcTicks;
        private static readonly TimeSpan HostNamesUnknownThrottle = TimeSpan.FromMinutes(10);

        /// <summary>
        /// TCP connect probe against the local default SQL Server instance port.
        /// </summary>
        private static async Task<bool> DefaultInstanceListensLocallyAsync()
        {
            StreamSocket probe = null;
            try
            {
                probe = new StreamSocket();
                var pending = probe.ConnectAsync(
                    new HostName("127.0.0.1"), DefaultInstanceTcpPort).AsTask();
                // A timeout or failure just means no default instance is added.
                var first = await Task.WhenAny(pending, Task.Delay(
                    DefaultInstanceProbeTimeout));
                if (!ReferenceEquals(first, pending)) { return false; }
                await pending;
                return true;
            }
            catch { return false; }
            finally
            {
                if (probe != null) { try { probe.Dispose(); } catch { } }
            }
        }

        private static readonly TimeSpan DefaultInstanceProbeTimeout =
            TimeSpan.FromMilliseconds(1500);

        /// <summary>
        /// Sends the probes and listens until <paramref name="timeout"/> has passed.
        ///
        /// When nothing answers, the notice says why, naming the first failed probe if
        /// there was one.
        /// </summary>
        public static async Task<SqlServerDiscoveryResult> DiscoverAsync(TimeSpan timeout)
        {
            if (timeout <= TimeSpan.Zero) { timeout = DefaultTimeout; }

            var found = new Dictionary<string, DiscoveredSqlServerInstance>(StringComparer.OrdinalIgnoreCase);
            var order = new List<string>();
            var localNames = LocalHostNames();
            var failures = new List<string>();

            DatagramSocket socket = null;
            try
            {
                socket = new DatagramSocket();

                // Everything the browsers say lands on this event, on a thread of its own.
                // It has to be listening before the first probe goes out.
                socket.MessageReceived += (sender, args) =>
                {
                    try
                    {
                        var reader = args.GetDataReader();
                        uint length = reader.UnconsumedBufferLength;
                        if (length == 0 || length > 65535) { return; }

                        var buffer = new byte[(int)length];
                        reader.ReadBytes(buffer);

                        var answered = SqlBrowserResponseParser.Parse(buffer);
                        lock (found)
                        {
                            foreach (SqlServerInstanceInfo info in answered)
                            {
                                string name = info.DisplayName;
                                if (found.ContainsKey(name)) { continue; }
                                found[name] = new DiscoveredSqlServerInstance(
                                    info, IsLocalHost(info.Host, localNames));
                                order.Add(name);
                            }
                        }
                    }
                    catch { }
                };

                await socket.BindServiceNameAsync(string.Empty);

                await SendProbeAsync(socket, "255.255.255.255", failures);

                foreach (string subnet in LocalSubnetBroadcasts())
                {
                    await SendProbeAsync(socket, subnet, failures);
                }

                // The same machine talks to itself like any other: one loopback copy keeps the
                // scan honest when the only SQL Server in the room is this one.
                await SendProbeAsync(socket, "127.0.0.1", failures);

                await Task.Delay(timeout);
            }
            catch (Exception ex)
            {
                string why = SocketErrorText(ex);
                lock (found)
                {
                    return new SqlServerDiscoveryResult(
                        Snapshot(found, order),
                        "Could not ask the network for SQL Servers (" + why + ").");
                }
            }
            finally
            {
                if (socket != null) { try { socket.Dispose(); } catch { } }
            }

            bool hasLocalDefaultInstance;
            lock (found)
            {
                hasLocalDefaultInstance = found.Values.Any(
                    item => item.IsLocal &&
                        (item.IsDefaultInstance ||
                            item.Info.TcpPort == 1433));
            }

            if (!hasLocalDefaultInstance &&
                await DefaultInstanceListensLocallyAsync())
            {
                var defaultInstance = new SqlServerInstanceInfo(
                    localNames.FirstOrDefault() ?? "localhost",
                    DefaultInstanceName,
                    null,
                    1433);
                lock (found)
                {
                    if (!found.ContainsKey(defaultInstance.DisplayName))
                    {
                        found[defaultInstance.DisplayName] =
                            new DiscoveredSqlServerInstance(defaultInstance, true);
                        order.Add(defaultInstance.DisplayName);
                    }
                }
            }

            List<DiscoveredSqlServerInstance> result;
            lock (found) { result = Snapshot(found, order); }

            string notice = null;
            if (result.Count == 0)
            {
                if (failures.Count > 0)
                {
                    notice = "No SQL Server answered (" + failures[0] + ").";
                }
                else
                {
                    notice = "No SQL Server answered within " +
                        ((int)timeout.TotalSeconds).ToString() +
                        " seconds. The SQL Server Browser service must be running on the SQL machine for it to be found; you can still type the name.";
                }
            }

            return new SqlServerDiscoveryResult(result, notice);
        }

        /// <summary>
        /// Local servers first, then default instances, then by host and instance name.
        /// </summary>
        private static List<DiscoveredSqlServerInstance> Snapshot(Dictionary<string, DiscoveredSqlServerInstance> found, List<string> order)
        {
            return order.Select(key => found[key])
                        .OrderByDescending(item => item.IsLocal)
                        .ThenByDescending(item => item.IsDefaultInstance)
                        .ThenBy(item => item.Host, StringComparer.OrdinalIgnoreCase)
                        .ThenBy(item => item.Instance, StringComparer.OrdinalIgnoreCase)
                        .ToList();
        }

        /// <summary>
        /// Sends the one-byte request that the SQL Server Browser answers with its list of
        /// instances. A failure is recorded in <paramref name="failures"/> instead of thrown.
        /// </summary>
        private static async Task SendProbeAsync(DatagramSocket socket, string host, List<string> failures)
        {
            try
            {
                IOutputStream stream = await socket.GetOutputStreamAsync(new HostName(host), BrowserPort);

                using (stream)
                {
                    DataWriter writer = new DataWriter(stream);
                    writer.WriteByte(ClientBroadcastEx);
                    await writer.StoreAsync();
                    await writer.FlushAsync();
                    writer.DetachStream();
                    writer.Dispose();
                }
            }
            catch (Exception ex)
            {
                failures.Add(host + ": " + SocketErrorText(ex));
            }
        }

        private static string SocketErrorText(Exception ex)
        {
            try
            {
                var status = SocketError.GetStatus(ex.HResult);
                if (status != SocketErrorStatus.Unknown)
                {
                    return status.ToString();
                }
                return ex.GetType().Name;
            }
            catch
            {
                return ex.GetType().Name;
            }
        }

        /// <summary>
        /// The domain names and IPv4 addresses this computer answers to.
        /// </summary>
        private static HashSet<string> LocalHostNames()
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (HostName hostName in
                    NetworkInformation.GetHostNames())
                {
                    if (hostName.Type != HostNameType.DomainName &&
                        hostName.Type != HostNameType.Ipv4)
                    {
                        continue;
                    }

                    string raw = (hostName.RawName ?? string.Empty).Trim();
                    if (raw.Length == 0) { continue; }

                    names.Add(raw);

                    // A fully qualified name also counts by its first label.
                    if (hostName.Type != HostNameType.Ipv4)
                    {
                        int dot = raw.IndexOf('.');
                        if (dot > 0)
                        {
                            names.Add(raw.Substring(0, dot));
                        }
                    }
                }
            }
            catch { }

            return names;
        }

        /// <summary>True when <paramref name="host"/> means this computer.</summary>
        public static bool IsLocalHost(string host, HashSet<string> localNames)
        {
            string name = (host ?? string.Empty).Trim();
            if (name.Length == 0 || localNames == null) { return false; }
            if (localNames.Contains(name)) { return true; }

            int dot = name.IndexOf('.');
            return dot > 0 && localNames.Contains(name.Substring(0, dot));
        }

        /// <summary>
        /// True when <paramref name="host"/> is empty, a loopback spelling, or one of the
        /// names this computer answers to.
        /// </summary>
        public static bool IsThisMachine(string host)
        {
            string trimmed = (host ?? string.Empty).Trim();
            if (trimmed.Length == 0 || trimmed == "." ||
                string.Equals(trimmed, "(local)", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(trimmed, "localhost", StringComparison.OrdinalIgnoreCase) ||
                trimmed == "127.0.0.1" || trimmed == "::1" || trimmed == "[::1]" ||
                trimmed.StartsWith("127.", StringComparison.Ordinal))
            {
                return true;
            }

            // Without the local name list there is nothing to compare a host against,
            // so the host is taken to be this machine.
            HashSet<string> local = LocalHostNames();
            if (local.Count == 0)
            {
                NoteHostNamesUnknown(trimmed);
                return true;
            }

            return IsLocalHost(trimmed, local);
        }

        /// <summary>
        /// Writes one diagnostic line saying that the computer's names could not be read and
        /// <paramref name="host"/> was taken as this machine. Throttled to one entry per
        /// throttle period; a failure here is swallowed.
        /// </summary>
        private static void NoteHostNamesUnknown(string host)
        {
            long now = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            long previous = System.Threading.Volatile.Read(ref sHostNamesUnknownUtcTicks);
            if (previous != 0 && now - previous < HostNamesUnknownThrottle.Ticks) { return; }

            System.Threading.Volatile.Write(ref sHostNamesUnknownUtcTicks, now);
            try
            {
                CaptureMgr.AppendCapturePipelineDiagnosticAsync(
                    "optos-advance-host-names-unknown",
                    "GetHostNames() answered nothing; '" + host +
                    "' was taken as this machine (no path mapping).");
            }
            catch { }
        }

        /// <summary>Broadcast addresses for the IPv4 subnets this computer has an address on.</summary>
        private static List<string> LocalSubnetBroadcasts()
        {
            var result = new List<string>();
            try
            {
                foreach (HostName hostName in NetworkInformation.GetHostNames())
                {
                    if (hostName.Type != HostNameType.Ipv4 || hostName.IPInformation == null) { continue; }

                    byte prefix;
                    if (!hostName.IPInformation.PrefixLength.HasValue) { continue; }
                    prefix = hostName.IPInformation.PrefixLength.Value;
                    if (prefix == 0 || prefix >= 31) { continue; }

                    string[] parts = (hostName.RawName ?? string.Empty).Split('.');
                    if (parts.Length != 4) { continue; }

                    uint address = 0;
                    bool valid = true;
                    foreach (string part in parts)
                    {
                        byte octet;
                        if (!byte.TryParse(part, out octet)) { valid = false; break; }
                        address = (address << 8) | octet;
                    }
                    if (!valid || (address >> 24) == 127) { continue; }

                    uint mask = prefix == 0 ? 0u : (uint.MaxValue << (32 - prefix));
                    uint broadcast = address | ~mask;
                    string text = ((broadcast >> 24) & 0xFF) + "." +
                                  ((broadcast >> 16) & 0xFF) + "." +
                                  ((broadcast >> 8) & 0xFF) + "." +
                                  (broadcast & 0xFF);
                    if (!result.Contains(text))
                    {
                        result.Add(text);
                    }
                }
            }
            catch { }

            return result;
        }
    }
}
