using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Heidelberg;
using Windows.Storage;

#nullable disable

namespace AlbeRo.Classes {

    /// <summary>
    /// Looks for the computer that serves HEYEX's ImagePool share: by the known server names, and (when
    /// the person asked for it) by a NetBIOS node-status sweep of this PC's own private subnet. The rules
    /// (which addresses, the packets, how a refusal reads, the ranking and the sentences) are Core's
    /// HeyexServerDiscovery; this class does the I/O.
    /// </summary>
    internal static class HeyexServerFinder
    {
        private static readonly TimeSpan NodeStatusWait = TimeSpan.FromMilliseconds(800);
        private static readonly TimeSpan ShareOpenWait = TimeSpan.FromSeconds(8);
        private const int SweepParallelism = 32;

        /// <summary>
        /// Finds the candidates. An automatic search asks only for the names HEYEX servers usually have;
        /// a search the person started also asks the other known names and sweeps the local subnet.
        /// </summary>
        public static async Task<HeyexServerFindResult> FindAsync(bool sweepNetwork, CancellationToken ct)
        {
            Stopwatch clock = Stopwatch.StartNew();
            var result = new HeyexServerFindResult();
            var looked = new List<HeyexServerCandidate>();
            int answering = 0;
            try
            {
                string[] names = sweepNetwork ? HeyexServerDiscovery.KnownServerNames : HeyexServerDiscovery.AutomaticServerNames;
                foreach (string name in names)
                {
                    ct.ThrowIfCancellationRequested();
                    HeyexServerCandidate byName = await ProbeShareAsync(name, null, HeyexServerSource.KnownName, ct).ConfigureAwait(false);
                    if (byName.State != HeyexShareState.NoAnswer) looked.Add(byName);
                }

                if (sweepNetwork)
                {
                    int prefix;
                    string local = LocalPrivateAddress(out prefix);
                    if (local == null)
                    {
                        result.NoPrivateNetwork = true;
                    }
                    else
                    {
                        List<string> addresses = HeyexServerDiscovery.SweepAddresses(local, prefix);
                        if (addresses.Count == 0)
                        {
                            result.SweepSkipped = true;
                        }
                        else
                        {
                            var found = new List<KeyValuePair<string, string>>();
                            using (var gate = new SemaphoreSlim(SweepParallelism))
                            {
                                IEnumerable<Task> asks = addresses.Select(async address =>
                                {
                                    await gate.WaitAsync(ct).ConfigureAwait(false);
                                    try
                                    {
                                        string machine;
                                        using (var wait = CancellationTokenSource.CreateLinkedTokenSource(ct))
                                        {
                                            wait.CancelAfter(NodeStatusWait);
                                            machine = await NodeStatusNameAsync(address, wait.Token).ConfigureAwait(false);
                                        }
                                        if (machine != null)
                                            lock (found) found.Add(new KeyValuePair<string, string>(address, machine));
                                    }
                                    catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
                                    catch (SocketException) { }
                                    finally { gate.Release(); }
                                });
                                await Task.WhenAll(asks).ConfigureAwait(false);
                            }
                            result.Swept = true;
                            answering = found.Count;
                            foreach (KeyValuePair<string, string> machine in found)
                            {
                                ct.ThrowIfCancellationRequested();
                                string host = HeyexServerDiscovery.IsSafeHostName(machine.Value) ? machine.Value : machine.Key;
                                looked.Add(await ProbeShareAsync(host, machine.Key, HeyexServerSource.NetworkSweep, ct).ConfigureAwait(false));
                            }
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                result.Cancelled = true;
            }

            List<HeyexServerCandidate> ranked = HeyexServerDiscovery.Rank(looked);
            result.Looked = looked.AsReadOnly();
            result.Ranked = ranked.AsReadOnly();
            result.ComputersAnswering = answering;
            result.NoFileSystemAccess = looked.Count > 0 && looked.All(c => c.State == HeyexShareState.NeedsAccount);
            result.Sentence = ranked.Count > 0
                ? HeyexServerDiscovery.FoundSentence(ranked, answering)
                : !sweepNetwork ? HeyexServerDiscovery.NothingFoundByNameSentence()
                : HeyexServerDiscovery.NothingFoundSentence(answering, result.SweepSkipped, result.NoPrivateNetwork);
            result.ElapsedMs = (int)Math.Min(int.MaxValue, clock.ElapsedMilliseconds);
            return result;
        }

        /// <summary>The machine name a NetBIOS node-status request to the address answers with, or null.</summary>
        public static async Task<string> NodeStatusNameAsync(string address, CancellationToken ct)
        {
            IPAddress ip;
            if (!IPAddress.TryParse(address ?? string.Empty, out ip) || ip.AddressFamily != AddressFamily.InterNetwork)
                return null;
            using (var udp = new UdpClient(AddressFamily.InterNetwork))
            {
                byte[] query = HeyexServerDiscovery.BuildNodeStatusQuery();
                await udp.SendAsync(query, query.Length, new IPEndPoint(ip, HeyexServerDiscovery.NetBiosNameServicePort)).ConfigureAwait(false);
                while (true)
                {
                    UdpReceiveResult reply = await udp.ReceiveAsync(ct).ConfigureAwait(false);
                    if (!reply.RemoteEndPoint.Address.Equals(ip)) continue;
                    return HeyexServerDiscovery.TryParseMachineName(reply.Buffer);
                }
            }
        }

        /// <summary>Opens \\host\ImagePool and lists its pools; a refusal is classified, never thrown.</summary>
        private static async Task<HeyexServerCandidate> ProbeShareAsync(string host, string address, HeyexServerSource source, CancellationToken ct)
        {
            var candidate = new HeyexServerCandidate { Host = host, Address = address, Source = source, Pools = new List<string>().AsReadOnly() };
            Stopwatch lap = Stopwatch.StartNew();
            try
            {
                Task<IReadOnlyList<StorageFolder>> open = Task.Run(async () =>
                {
                    StorageFolder share = await StorageFolder.GetFolderFromPathAsync(HeyexServerDiscovery.SharePathFor(host));
                    return await share.GetFoldersAsync();
                });
                Task done = await Task.WhenAny(open, Task.Delay(ShareOpenWait, ct)).ConfigureAwait(false);
                ct.ThrowIfCancellationRequested();
                if (done != open)
                {
                    candidate.State = HeyexShareState.NoAnswer;
                }
                else
                {
                    List<string> pools = (await open.ConfigureAwait(false)).Select(folder => folder.Name).ToList();
                    candidate.Pools = pools.AsReadOnly();
                    candidate.State = pools.Count > 0 ? HeyexShareState.Open : HeyexShareState.OpenNoPools;
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                candidate.HResult = ex.HResult;
                candidate.State = HeyexServerDiscovery.ClassifyOpenFailure(ex.HResult, ex is UnauthorizedAccessException);
            }
            candidate.ProbeMs = (int)Math.Min(int.MaxValue, lap.ElapsedMilliseconds);
            return candidate;
        }

        /// <summary>This PC's first up, private IPv4 address and its prefix length, or null.</summary>
        private static string LocalPrivateAddress(out int prefixLength)
        {
            prefixLength = 0;
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus != OperationalStatus.Up || adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                foreach (UnicastIPAddressInformation unicast in adapter.GetIPProperties().UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    string text = unicast.Address.ToString();
                    if (!HeyexServerDiscovery.IsPrivateIpv4(text)) continue;
                    prefixLength = unicast.PrefixLength;
                    return text;
                }
            }
            return null;
        }
    }
}
