using System;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using AlbeRo.Classes;
using AlbeRo.Models;
using AlbeRo.Services;
using Auth0.SDK;
using LORVIDEX.Core.Diagnostics;
using LORVIDEX.Core.Health;
using LORVIDEX.Tests.Agent;
using Xunit;

namespace LORVIDEX.Tests.App
{
    // The app's services as a launch and a signed-in session run them, against the cloud stand-in. The support log's
    // writer finds its folder through ApplicationData (WinRT), so here it is given a temporary folder first; the session
    // timeout (Window.Current, the auth state published to LocalState) and the launch itself (LoadCachedSettings reads
    // LocalSettings) are WinRT and are followed by reading.
    [Collection(AppCloud.Name)]
    public class AppServicesTests
    {
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static;
        readonly AppCloud mApp;
        public AppServicesTests(AppCloud app) => mApp = app;

        static string Jwt(DateTimeOffset expires) =>
            "eyJhbGciOiJSUzI1NiJ9." + Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"sub\":\"auth0|x\",\"exp\":" + expires.ToUnixTimeSeconds() + "}"))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".c2ln";

        // Two support-log appends read back as two lines, and the connections dashboard parses each as DICOM traffic.
        [Fact]
        public async Task SupportLogReadsBackLineByLineAndTheDashboardListsItsTraffic()
        {
            FieldInfo logField = typeof(AlbeRo.App).GetField("aDiagnosticLog", Private);
            object before = logField.GetValue(null);
            var folder = Directory.CreateTempSubdirectory("lorvidex-diag-");
            try
            {
                logField.SetValue(null, new DiagnosticLogWriter(folder.FullName));
                await AlbeRo.App.AppendSupportDiagnosticAsync("DicomReceive", "stage=c-store-accepted callingAe=FUNDUS1 sop=1.2.3");
                await AlbeRo.App.AppendSupportDiagnosticAsync("DicomQuery", "stage=completed calledAe=PACS matches=2");
                Assert.True(await AlbeRo.App.DiagnosticLog.FlushAsync(TimeSpan.FromSeconds(10)));

                string[] lines = AlbeRo.App.DiagnosticLog.ReadTailLines(AlbeRo.App.SupportLogFileName, int.MaxValue, 262144L);
                MethodInfo parse = typeof(ConnectionDashboardService).GetMethod("TryParseDicomTrafficEvent", Private);
                var rows = lines.Select(line => (DicomTrafficEventRow)parse.Invoke(null, new object[] { line })).ToList();

                Assert.Equal(2, lines.Length);
                Assert.Equal(new[] { "FUNDUS1", "PACS" }, rows.Select(r => r?.PeerAETitle));
            }
            finally
            {
                logField.SetValue(null, before);
                try { folder.Delete(true); } catch (IOException) { }
            }
        }

        // A signed-in user whose access token has expired is not signed in for the cloud work that asks.
        [Fact]
        public void ExpiredTokenIsNotSignedIn()
        {
            Auth0User user = AlbeRo.App.aAuth0User;
            string token = AlbeRo.App.aApiToken;
            try
            {
                AlbeRo.App.aAuth0User = new Auth0User { IdToken = Jwt(DateTimeOffset.UtcNow.AddHours(1)) };
                AlbeRo.App.aApiToken = Jwt(DateTimeOffset.UtcNow.AddMinutes(-1));
                Assert.False(StorageMgr.CheckIfAuthenticated());
                AlbeRo.App.aApiToken = token;
                Assert.True(StorageMgr.CheckIfAuthenticated());
            }
            finally
            {
                AlbeRo.App.aAuth0User = user;
                AlbeRo.App.aApiToken = token;
            }
        }

        // A sign-in whose token has no tenant status claim (as it may have no tenant id) goes through, and keeps no
        // status of an earlier sign-in.
        [Fact]
        public void SignInWithoutTenantStatusClaimGoesThrough()
        {
            Auth0User user = AlbeRo.App.aAuth0User;
            int status = AlbeRo.App.aTenantStatus;
            try
            {
                AlbeRo.App.aTenantStatus = TenantStatus.Production;
                typeof(AuthenticationService).GetMethod("ConfigureAppForUser", Private)
                    .Invoke(null, new object[] { Jwt(DateTimeOffset.UtcNow.AddHours(1)), new JwtSecurityToken() });
                Assert.Equal(0, AlbeRo.App.aTenantStatus);
            }
            finally
            {
                AlbeRo.App.aAuth0User = user;
                AlbeRo.App.aTenantStatus = status;
            }
        }

        // With TelemetryUrl pointed at the stand-in (as the launch applies it), an event reaches its /v2/track.
        [Fact]
        public async Task TelemetryReachesTheTrackEndpointTheSettingNames()
        {
            string name = "AppServicesTests " + Guid.NewGuid().ToString("N");
            AlbeRo.App.TelemetryUrl = mApp.Cloud.Url + "/v2/track";
            AlbeRo.App.ApplyTelemetryEndpoint();

            AlbeRo.App.LogTelemetry(name);
            await AlbeRo.App.SendTelemetryAsync(TimeSpan.FromSeconds(10));

            await Wait.Until(async () => (await mApp.Cloud.StateAsync())["Telemetry"].AsArray()
                .Any(e => (string)e?["data"]?["baseData"]?["name"] == name), "the event at the stand-in's /v2/track");
        }

        // A beacon as PresenceBeaconService posts it (its send first asks NetworkInformation, WinRT, whether the PC is offline,
        // so the beacon is posted here as it builds it, with the app's role as the Core names it) is read back from
        // Presence/nodes as NodeHealthReader reads the peers, and another PC's site health lists it on its row, running.
        [Fact]
        public async Task BeaconIsListedOnAnotherPcsSiteHealth()
        {
            string nodeId = Guid.NewGuid().ToString("N");
            var beacon = new JsonObject { ["nodeId"] = nodeId, ["deviceName"] = "EXAM-2", ["role"] = PeerNode.WindowsApp, ["appVersion"] = "5.1.0.0" };

            await ApiService.SendPresenceBeaconAsync(new StringContent(beacon.ToJsonString(), Encoding.UTF8, "application/json"));
            Assert.True(PresenceNodesJson.TryParse(await ApiService.Instance.GetPresenceNodesJson(), out var peers));
            long now = DateTime.UtcNow.Ticks;
            var otherPc = NodeHealthRules.Evaluate(new NodeHealthFacts { NodeId = Guid.NewGuid().ToString("N"), MachineName = "EXAM-1" }, now, TimeSpan.Zero);

            PcLine line = Assert.Single(SiteHealth.Compose(otherPc, peers, true, now, TimeSpan.Zero).Pcs, p => p.Name == "EXAM-2");
            Assert.Equal((false, HealthLevel.Working, "Running", "5.1.0.0"), (line.IsThisPc, line.Level, line.StateWord, line.AppVersion));
        }
    }
}
