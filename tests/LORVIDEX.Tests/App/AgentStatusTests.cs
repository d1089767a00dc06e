using System;
using System.IO;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using AlbeRo.Models;
using LORVIDEX.Tests.Agent;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LORVIDEX.Tests.App
{
    // The agent's status as the app's status card reads it. AgentStatusService.ReadLatestAsync opens
    // LocalState\unified-imaging\agent-status\agent-status.json through ApplicationData, then hands the text to
    // ParseSnapshot and the result to BuildSummary; those two run here on the file the agent wrote.
    public class AgentStatusTests
    {
        static readonly Type Service = typeof(AlbeRo.App).Assembly.GetType("AlbeRo.Classes.AgentStatusService", true);
        const BindingFlags Static = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;

        static object Summary(JObject snapshot) => Service.GetMethod("BuildSummary", Static).Invoke(null, new object[] { snapshot, false });

        static T Get<T>(object summary, string name) => (T)summary.GetType().GetProperty(name).GetValue(summary);

        // A paired agent listening for DICOM reads as healthy, with its port and heartbeats; the same snapshot read
        // 20 minutes late reads as an agent not responding, and one whose session was cleared as unpaired.
        [Fact]
        public async Task TheAppReadsTheStatusTheAgentWrites()
        {
            using var home = new AgentHome();
            using var cloud = await Cloud.StartAsync();
            await cloud.SeedAsync("rt-1");
            home.HandOff("session-request.json", new JsonObject { ["RefreshToken"] = "rt-1", ["Account"] = "dr@clinic" }.ToJsonString());
            int port = Wait.FreePort();
            home.WriteSettings(cloud.Url, port);
            string relative = Path.Combine(AlbeRo.App.aAppDataRootPath, (string)Service.GetField("StatusFolderName").GetValue(null),
                (string)Service.GetField("StatusFileName").GetValue(null));
            string published = Path.Combine(home.LocalState, relative);
            using (home.StartAgent())
                await Wait.Until(() => AgentHome.Read(published)?.Contains("\"Listening\": true") == true, "the published status");

            var snapshot = (JObject)Service.GetMethod("ParseSnapshot", Static).Invoke(null, new object[] { File.ReadAllText(published) });
            var healthy = Summary(snapshot);

            Assert.Equal((StatusKind.Ok, "Agent healthy"), (Get<StatusKind>(healthy, "Kind"), Get<string>(healthy, "Label")));
            Assert.Contains("DICOM listening on " + port, Get<string>(healthy, "Detail"));
            Assert.Contains("ingest watching", Get<string>(healthy, "Detail"));
            Assert.Matches(@"heartbeats=[1-9]", Get<string>(healthy, "Detail"));
            Assert.Equal((true, 1), (Get<bool>(healthy, "RetainedInboxAvailable"), Get<int>(healthy, "AppLocalStatePackageCount")));

            snapshot["CapturedAtUtc"] = DateTimeOffset.UtcNow.AddMinutes(-20).ToString("o");
            var late = Summary(snapshot);
            Assert.Equal((StatusKind.Warn, "Agent not responding"), (Get<StatusKind>(late, "Kind"), Get<string>(late, "Label")));

            snapshot["CapturedAtUtc"] = DateTimeOffset.UtcNow.ToString("o");
            snapshot["AuthStatus"] = "auth=unpaired";
            Assert.Equal("Agent unpaired", Get<string>(Summary(snapshot), "Label"));
        }
    }
}
