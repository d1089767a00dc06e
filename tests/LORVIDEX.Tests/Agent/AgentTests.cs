using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LORVIDEX.Tests.Agent
{
    // The agent as Program joins it, run as a child process with its data root and the app's LocalState in a temp
    // folder, the cloud stand-in and dcmtk as its peers.
    public class AgentTests
    {
        const string Image = "DOE_JOHN_19700102_OD_12345_-HFA3-_.jpg";

        static string SessionRequest(string refreshToken) =>
            new JsonObject { ["RefreshToken"] = refreshToken, ["Account"] = "dr@clinic" }.ToJsonString();

        static JsonNode StoredSession(AgentHome home) =>
            AgentHome.Read(Path.Combine(home.DataRoot, "auth", "agent-session.json")) is string text ? JsonNode.Parse(text) : null;

        static async Task<Child> StartListeningAsync(AgentHome home, int port)
        {
            home.WriteSettings(dicomPort: port);
            var agent = home.StartAgent();
            await Wait.Until(() => home.Log.Contains("listener-started port=" + port), "the DICOM listener");
            return agent;
        }

        // C-STORE from storescu: the instance is copied into the app's retained inbox and listed in its manifest.
        [Fact]
        public async Task DicomStoredOnTheListenerLandsInTheRetainedInbox()
        {
            using var home = new AgentHome();
            int port = Wait.FreePort();
            using var agent = await StartListeningAsync(home, port);
            var dump = Path.Combine(home.Root, "sc.dump");
            File.WriteAllText(dump, "(0008,0016) UI =SecondaryCaptureImageStorage\n(0008,0018) UI [1.2.826.0.1.3680043.10.999.1]\n" +
                "(0010,0010) PN [DOE^JOHN]\n(0020,000d) UI [1.2.826.0.1.3680043.10.999.2]\n(0020,000e) UI [1.2.826.0.1.3680043.10.999.3]\n");
            Assert.Equal(0, (await Child.RunAsync(null, "dump2dcm", dump, dump + ".dcm")).Code);

            var store = await Child.RunAsync(null, "storescu", "-aet", "MODALITY", "-aec", "IA-AGENT", "127.0.0.1", port.ToString(), dump + ".dcm");

            Assert.True(store.Code == 0, store.Out);
            var inbox = home.App("agent-retained-inbox");
            var manifest = JsonNode.Parse(File.ReadAllText(Path.Combine(inbox, "manifest.json")));
            Assert.Equal(1, (int)manifest["FileCount"]);
            Assert.Equal("1.2.826.0.1.3680043.10.999.1.dcm", (string)manifest["Files"][0]["FileName"]);
            Assert.Contains("DOE^JOHN", File.ReadAllText(Path.Combine(inbox, "1.2.826.0.1.3680043.10.999.1.dcm")));
        }

        // An association for another called AE title is refused before anything is received.
        [Fact]
        public async Task WrongCalledAeTitleIsRejected()
        {
            using var home = new AgentHome();
            int port = Wait.FreePort();
            using var agent = await StartListeningAsync(home, port);

            var echo = await Child.RunAsync(null, "echoscu", "-aec", "SOMEONE-ELSE", "127.0.0.1", port.ToString());

            Assert.NotEqual(0, echo.Code);
            Assert.Contains("Called AE Title Not Recognized", echo.Out);
            Assert.Contains("reason=called-ae-mismatch", home.Log);
        }

        // A file in the watch folder is staged, its bytes go to the blob store and it is posted as an unassigned image.
        [Fact]
        public async Task DroppedFileIsStagedAndUploaded()
        {
            using var home = new AgentHome();
            using var cloud = await Cloud.StartAsync();
            await cloud.SeedAsync("rt-1");
            home.HandOff("session-request.json", SessionRequest("rt-1"));
            home.WriteSettings(cloud.Url);
            var bytes = new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3 };
            File.WriteAllBytes(Path.Combine(home.WatchFolder, Image), bytes);
            using var agent = home.StartAgent();

            JsonObject images = null;
            await Wait.Until(async () => (images = (await cloud.StateAsync())["UnsavedImages"].AsObject()).Count > 0, "the image record");

            var record = images.Single().Value;
            Assert.Equal("HFA", (string)record["devicename"]);
            Assert.Equal("DOE", (string)record["patientlastname"]);
            Assert.Equal(bytes, await cloud.BlobAsync("hdimages", $"HD_{record["id"]}.JPG"));
            Assert.False(File.Exists(Path.Combine(home.WatchFolder, Image)));
        }

        // The API refuses the upload (a token from before the cloud restarted): the image stays staged and goes up,
        // under the same id, on the pass after the agent is paired again.
        [Fact]
        public async Task RefusedUploadStaysStagedUntilAPassSucceeds()
        {
            using var home = new AgentHome();
            using var first = await Cloud.StartAsync();
            await first.SeedAsync("rt-1");
            home.HandOff("session-request.json", SessionRequest("rt-1"));
            home.WriteSettings(first.Url);
            using var agent = home.StartAgent();
            await Wait.Until(() => File.Exists(Path.Combine(home.DataRoot, "status", "agent-status.json")), "the first heartbeat");
            first.Dispose();
            File.WriteAllBytes(Path.Combine(home.WatchFolder, Image), new byte[] { 1, 2, 3 });
            using var cloud = await Cloud.StartAsync(first.Port);

            // A running agent sweeps the watch folder at its heartbeat; an app hand-off wakes one now.
            home.HandOff("update-check-request.json", "{}");
            await Wait.Until(() => home.Log.Contains("succeeded=False"), "the refused upload");
            var imageId = Regex.Match(home.Log, @"imageId=(\S+) stage=plan succeeded=False").Groups[1].Value;
            Assert.NotEqual("", imageId);
            Assert.Empty((await cloud.StateAsync())["UnsavedImages"].AsObject());

            await cloud.SeedAsync("rt-2");
            home.HandOff("session-request.json", SessionRequest("rt-2"));
            await Wait.Until(async () => (await cloud.StateAsync())["UnsavedImages"].AsObject().ContainsKey(imageId), "the staged image to go up");
        }

        // The refresh at start spends the paired refresh token and keeps the one the cloud rotates to; a refresh token
        // the cloud answers with invalid_grant is cleared, and the agent reports itself unpaired.
        [Fact]
        public async Task TokenRefreshRotatesAndInvalidGrantClearsTheStore()
        {
            using var home = new AgentHome();
            using var cloud = await Cloud.StartAsync();
            await cloud.SeedAsync("rt-1");
            home.HandOff("session-request.json", SessionRequest("rt-1"));
            home.WriteSettings(cloud.Url);
            using var agent = home.StartAgent();

            await Wait.Until(() => StoredSession(home)?["RefreshToken"] is JsonNode token && (string)token != "rt-1", "the rotated token");
            Assert.Equal("dr@clinic", (string)StoredSession(home)["AccountHint"]);

            home.HandOff("session-request.json", SessionRequest("rt-revoked"));
            await Wait.Until(() => home.Log.Contains("stage=refresh outcome=rejected"), "the invalid_grant");
            Assert.Null(StoredSession(home));
            var status = Path.Combine(home.DataRoot, "status", "agent-status.json");
            await Wait.Until(() => AgentHome.Read(status)?.Contains("\"auth=unpaired") == true, "the unpaired status");
        }

        // The heartbeat's snapshot, published to the app's LocalState, reads in the app's AgentStatusService (Newtonsoft,
        // the fields it reads) as a healthy agent; --status-json prints the same snapshot.
        [Fact]
        public async Task HeartbeatWritesTheStatusTheAppReadsAndStatusJsonPrintsIt()
        {
            using var home = new AgentHome();
            using var cloud = await Cloud.StartAsync();
            await cloud.SeedAsync("rt-1");
            home.HandOff("session-request.json", SessionRequest("rt-1"));
            int port = Wait.FreePort();
            home.WriteSettings(cloud.Url, port);
            var published = home.App("agent-status", "agent-status.json");
            using (home.StartAgent())
                await Wait.Until(() => AgentHome.Read(published)?.Contains("\"Listening\": true") == true, "the published status");

            var snapshot = JObject.Parse(File.ReadAllText(published));
            Assert.True(DateTimeOffset.TryParse(snapshot.Value<string>("CapturedAtUtc"), out var captured));
            Assert.True(DateTimeOffset.UtcNow - captured < TimeSpan.FromMinutes(5));
            Assert.False(string.IsNullOrWhiteSpace(snapshot.Value<string>("AgentVersion")));
            Assert.Contains("auth=paired", snapshot.Value<string>("AuthStatus"));
            Assert.Contains("access token expires", snapshot.Value<string>("AuthStatus"));
            Assert.True(snapshot.Value<int?>("HeartbeatCount") >= 1);
            Assert.True(snapshot["Ingest"].Value<bool?>("Enabled") == true && snapshot["Ingest"].Value<bool?>("Watching") == true);
            Assert.True(snapshot["Dicom"].Value<bool?>("Enabled") == true && snapshot["Dicom"].Value<bool?>("Listening") == true);
            Assert.Equal(port, snapshot["Dicom"].Value<int?>("Port"));
            Assert.Equal(1, snapshot["RetainedRepository"].Value<int?>("AppLocalStatePackageCount"));
            Assert.Equal("Disabled", snapshot["ClientSupervision"].Value<string>("State"));
            Assert.False(snapshot["ClientSupervision"].Value<bool?>("Enabled") ?? true);
            Assert.False(string.IsNullOrWhiteSpace(snapshot["PcIdentity"].Value<string>("HostName")));

            var printed = await home.RunAgentAsync("--status-json");
            Assert.Equal(0, printed.Code);
            Assert.True(JToken.DeepEquals(snapshot, JObject.Parse(printed.Out)), printed.Out);
        }

        // The update feed names the package the agent runs: over plain http it is read only on this PC (the cloud
        // stand-in, as the README sets it), not from another host, here one that an http proxy answers for.
        [Fact]
        public async Task PlainHttpUpdateFeedIsReadOnlyFromThisPc()
        {
            using var feed = new AgentHome();
            File.WriteAllText(Path.Combine(feed.Root, "agent.json"),
                "{\"version\":\"99.0.0\",\"zipUrl\":\"agent-99.0.0.zip\",\"sha256\":\"" + new string('a', 64) + "\"}");
            int port = Wait.FreePort();
            using var cloud = Child.Start(null, Path.Combine(AppContext.BaseDirectory, "CloudApi.dll"), "--urls", "http://127.0.0.1:" + port, "--feed", feed.Root);
            await Wait.Until(() => cloud.Output.Contains("listening"), "the cloud stand-in to listen");

            foreach (var (host, read) in new[] { ("127.0.0.1:" + port, true), ("updates.vendor.example", false) })
            {
                using var home = new AgentHome();
                home.WriteSettings();
                var path = Path.Combine(home.DataRoot, "agent-settings.json");
                var settings = JsonNode.Parse(File.ReadAllText(path));
                settings["UpdateFeedUrl"] = "http://" + host + "/update/agent.json";
                File.WriteAllText(path, settings.ToJsonString());
                var env = new Dictionary<string, string> { ["XDG_DATA_HOME"] = home.Xdg, ["http_proxy"] = "http://127.0.0.1:" + port };
                using (Child.Start(env, Path.Combine(AppContext.BaseDirectory, "LORVIDEX.Agent.dll")))
                    await Wait.Until(() => home.Log.Contains("stage=check outcome="), "the update check");
                Assert.True(read == home.Log.Contains("target=99.0.0 action=Download"), home.Log);
            }
        }
    }
}
