using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using LORVIDEX.Core.Diagnostics;
using LORVIDEX.Core.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Runs "Turn on crash reports" from the dashboard's helper card through the always-on agent: the app writes a request
    /// file the agent reads (it shows the Windows admin prompt and turns on local crash dumps), then reads the agent's
    /// answer back. The agent must advertise the channel in its status snapshot, as for auto sign-in.
    /// </summary>
    static class CrashReportsSetupService
    {
        /// <summary>True when a fresh agent status on this PC lists the crash-reports set-up among its capabilities.</summary>
        public static bool AgentCanStartSetup()
        {
            try
            {
                string file = Path.Combine(AgentFolder("agent-status"), "agent-status.json");
                if (!File.Exists(file))
                {
                    return false;
                }

                // Date parsing off, so the capture time keeps its offset for the freshness check.
                string json = File.ReadAllText(file);
                JObject snapshot;
                using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
                {
                    snapshot = JObject.Load(reader);
                }

                bool fresh = DateTimeOffset.TryParse(snapshot.Value<string>("CapturedAtUtc"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTimeOffset capturedAt)
                    && AgentStatusFreshness.Classify(capturedAt, DateTimeOffset.UtcNow) == AgentStatusFreshnessState.Fresh;
                return fresh && CrashReportsSetupAgentChannel.AgentAdvertises(json);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Writes the request the agent acts on (overwriting an earlier one).</summary>
        public static async Task WriteAgentRequestAsync(string requestId)
        {
            StorageFolder root = await ApplicationData.Current.LocalFolder.CreateFolderAsync(App.aAppDataRootPath, CreationCollisionOption.OpenIfExists);
            StorageFolder pairingFolder = await root.CreateFolderAsync("agent-pairing", CreationCollisionOption.OpenIfExists);
            StorageFile file = await pairingFolder.CreateFileAsync(CrashReportsSetupAgentChannel.RequestFileName, CreationCollisionOption.ReplaceExisting);
            await FileIO.WriteTextAsync(file, CrashReportsSetupAgentChannel.BuildRequest(requestId, DateTimeOffset.UtcNow));
        }

        /// <summary>Removes the request after our wait gave up; true only when a file was removed. Never throws.</summary>
        public static bool DeleteAgentRequest()
        {
            try
            {
                string file = Path.Combine(AgentFolder("agent-pairing"), CrashReportsSetupAgentChannel.RequestFileName);
                if (!File.Exists(file))
                {
                    return false;
                }

                File.Delete(file);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>The agent's answer to this request, or null while there is none.</summary>
        public static CrashReportsSetupResponse ReadAgentResponse(string requestId)
        {
            try
            {
                string file = Path.Combine(AgentFolder("agent-status"), CrashReportsSetupAgentChannel.ResponseFileName);
                return File.Exists(file) ? CrashReportsSetupAgentChannel.ParseResponse(File.ReadAllText(file), requestId) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        static string AgentFolder(string name)
        {
            return Path.Combine(ApplicationData.Current.LocalFolder.Path, App.aAppDataRootPath, name);
        }
    }
}
