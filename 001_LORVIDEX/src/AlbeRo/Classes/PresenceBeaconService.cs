using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Health;
using Newtonsoft.Json.Linq;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Tells the cloud this PC is alive: every few minutes, while signed in, it posts
    /// {nodeId, deviceName, role, appVersion} to Presence/beacon, which the other nodes of the
    /// site read back as their peers (PresenceNodesJson). The node id is made once and kept.
    /// </summary>
    internal static class PresenceBeaconService
    {
        private const string NodeIdKey = "presencenodeid";
        private static readonly TimeSpan BeaconInterval = TimeSpan.FromMinutes(5);
        private static readonly object sSync = new object();
        private static Timer sTimer;
        private static string sNodeId;
        private static int sSending;

        /// <summary>Starts the beacon; later calls do nothing.</summary>
        public static void Start()
        {
            lock (sSync)
            {
                if (sTimer == null)
                {
                    sTimer = new Timer(_ => { _ = SendOnceAsync(); }, null, TimeSpan.FromSeconds(30), BeaconInterval);
                }
            }
        }

        /// <summary>This PC's node id: made once, then kept in the app's settings.</summary>
        public static string GetOrCreateNodeId()
        {
            lock (sSync)
            {
                if (!string.IsNullOrEmpty(sNodeId))
                {
                    return sNodeId;
                }
                try
                {
                    if (App.mAppSettings.Values.TryGetValue(NodeIdKey, out object stored) && Guid.TryParse(stored as string, out Guid id))
                    {
                        return sNodeId = id.ToString("N");
                    }
                    sNodeId = Guid.NewGuid().ToString("N");
                    App.mAppSettings.Values[NodeIdKey] = sNodeId;
                }
                catch
                {
                    sNodeId = sNodeId ?? Guid.NewGuid().ToString("N");
                }
                return sNodeId;
            }
        }

        private static async Task SendOnceAsync()
        {
            if (Interlocked.CompareExchange(ref sSending, 1, 0) != 0)
            {
                return;
            }
            try
            {
                if (!StorageMgr.CheckIfAuthenticated() || App.IsKnownOffline)
                {
                    return;
                }
                var beacon = new JObject
                {
                    ["nodeId"] = GetOrCreateNodeId(),
                    ["deviceName"] = Environment.MachineName,
                    ["role"] = PeerNode.WindowsApp,
                    ["appVersion"] = App.version ?? string.Empty
                };
                await ApiService.SendPresenceBeaconAsync(new StringContent(beacon.ToString(), Encoding.UTF8, "application/json"));
            }
            catch (Exception ex)
            {
                App.LogTelemetry("PresenceBeacon failed", ex);
            }
            finally
            {
                Volatile.Write(ref sSending, 0);
            }
        }
    }
}
