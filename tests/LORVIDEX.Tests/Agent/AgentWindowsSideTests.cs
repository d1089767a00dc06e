using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Auth;
using LORVIDEX.Core.Diagnostics;
using LORVIDEX.Core.Hosting;
using LORVIDEX.Core.Ingest;
using Xunit;

namespace LORVIDEX.Tests.Agent
{
    // The agent's Windows-side jobs, through the classes it runs, on input the test makes: crash records, client
    // supervision and pairing in process; the setup launchers in the agent as a child process.
    public class AgentWindowsSideTests
    {
        const string Exe = "LORVIDEX.exe";

        // Application log entries as wevtutil qe /f:RenderedXml prints them.
        static string Event(long recordId, int eventId, string provider, string data) =>
            $"<Event xmlns='http://schemas.microsoft.com/win/2004/08/events/event'><System><Provider Name='{provider}'/>" +
            $"<EventID Qualifiers='0'>{eventId}</EventID><Level>2</Level><TimeCreated SystemTime='2026-03-10T09:{recordId % 60:00}:00.0000000Z'/>" +
            $"<EventRecordID>{recordId}</EventRecordID><Channel>Application</Channel><Computer>EXAM-1</Computer></System><EventData>{data}</EventData></Event>";

        static string AppError(long recordId, string exe) => Event(recordId, 1000, "Application Error",
            $"<Data Name='AppName'>{exe}</Data><Data Name='AppVersion'>4.2.0.0</Data><Data Name='ModuleName'>KERNELBASE.dll</Data>" +
            "<Data Name='ExceptionCode'>e0434352</Data><Data Name='ProcessId'>0x1a2c</Data>");

        static string RuntimeError(long recordId) => Event(recordId, 1026, ".NET Runtime",
            $"<Data>Application: {Exe}&#xA;CoreCLR Version: 8.0.0&#xA;Exception Info: System.NullReferenceException: Object reference not set</Data>");

        static async Task<Cloud> TelemetryCloudAsync(AgentHome home)
        {
            var cloud = await Cloud.StartAsync();
            home.WriteSettings(cloud.Url);
            Internal.Call("AgentSettingsStore", "LoadOrCreate", home.DataRoot);   // as Program: TelemetryUrl from the settings
            return cloud;
        }

        // One scan as AppCrashRecorder makes it: the log's bounds from its newest and oldest record, the plan against the
        // cursor, the page parsed, then processed with the recorder's own envelope and post.
        static async Task<(object Plan, object Result, List<long> Written)> ScanAsync(string[] log, object cursor, object sentList)
        {
            var plan = Internal.Call("AppCrashRecords", "Plan", cursor, Internal.Call("AppCrashRecords", "LogInfoFromRecords", log.Last(), log.First()));
            var entries = Internal.Call("AppCrashRecords", "ParseEvents", string.Concat(log), Exe, 0, 0);
            var context = Internal.With(Internal.New("AppCrashSendContext"),
                ("ExecutableName", Exe), ("MachineName", "EXAM-1"), ("InstrumentationKey", "00000000-0000-0000-0000-000000000000"));
            var send = Internal.Fn(Internal.ParameterType("AppCrashRecords", "ProcessAsync", 2), a => Internal.Call("AppCrashRecorder", "PostEnvelopeAsync",
                Internal.Call("AppCrashRecords", "CreateEnvelope", a[0], plan, context, DateTimeOffset.UtcNow, false), CancellationToken.None));
            var written = new List<long>();
            Func<long, Task> writeCursor = next => { written.Add(next); return Task.CompletedTask; };
            var result = await Internal.Await(Internal.Call("AppCrashRecords", "ProcessAsync",
                entries, Internal.Get(plan, "AfterRecordId"), send, writeCursor, 25, CancellationToken.None, sentList));
            return (plan, result, written);
        }

        static async Task<JsonNode[]> CrashEventsAsync(Cloud cloud) =>
            (await cloud.StateAsync())["Telemetry"].AsArray().Select(e => e["data"]["baseData"])
                .Where(d => (string)d["name"] == "AppCrashRecorded").Select(d => d["properties"]).ToArray();

        // The executable's crash records (not another program's) reach the telemetry endpoint once each, and the
        // cursor moves past them, so the next scan of the same log sends nothing.
        [Fact]
        public async Task CrashRecordsReachTelemetryOnceEachAndTheCursorAdvances()
        {
            using var home = new AgentHome();
            using var cloud = await TelemetryCloudAsync(home);
            var log = new[] { AppError(101, Exe), AppError(102, "notepad.exe"), RuntimeError(103) };
            var sent = Internal.New("AppCrashSentList", 500);

            var first = await ScanAsync(log, null, sent);
            var cursor = Internal.With(Internal.New("AppCrashCursor"),
                ("Initialized", true), ("LastRecordId", first.Written.Last()), ("LogOldestRecordId", 101L));
            var second = await ScanAsync(log, cursor, sent);

            Assert.Equal(new long[] { 101, 103 }, first.Written);
            Assert.Equal(103L, Internal.Get(first.Result, "Cursor"));
            Assert.Equal(0, Internal.Get(second.Result, "Sent"));
            var events = await CrashEventsAsync(cloud);
            Assert.Equal(new[] { "101", "103" }, events.Select(p => (string)p["recordId"]));
            Assert.Equal(new[] { "application-error", "dotnet-runtime" }, events.Select(p => (string)p["kind"]));
        }

        // A cleared log restarts its numbering below the cursor: it is read again from its start, and the record says so.
        [Fact]
        public async Task ClearedEventLogIsReadAgainFromItsStart()
        {
            using var home = new AgentHome();
            using var cloud = await TelemetryCloudAsync(home);
            var cursor = Internal.With(Internal.New("AppCrashCursor"), ("Initialized", true), ("LastRecordId", 103L), ("LogOldestRecordId", 101L));

            var scan = await ScanAsync(new[] { AppError(1, Exe) }, cursor, Internal.New("AppCrashSentList", 500));

            Assert.True((bool)Internal.Get(scan.Plan, "LogCleared"));
            var record = Assert.Single(await CrashEventsAsync(cloud));
            Assert.Equal("1", (string)record["recordId"]);
            Assert.Equal("true", (string)record["logCleared"]);
        }

        // The client's process is gone: Active mode launches it and keeps the attempt (the next pass waits out the
        // launch grace); Shadow mode only records the proposal.
        [Theory]
        [InlineData(ClientSupervisionMode.Active)]
        [InlineData(ClientSupervisionMode.Shadow)]
        public async Task SupervisionPassWithTheClientGoneLaunchesOnlyInActiveMode(ClientSupervisionMode mode)
        {
            using var home = new AgentHome();
            var settings = new ClientSupervisionSettings { Enabled = true, Mode = mode, AppUserModelId = "FensaRia.DradeZa_test!App" };
            var location = Internal.With(Internal.New("ClientPackageLocation"), ("Compatibility", ClientPackageCompatibility.Compatible),
                ("Installed", true), ("AppUserModelId", settings.AppUserModelId), ("ReasonCode", "package-found"));
            var log = new FileDiagnosticsLog(Path.Combine(home.DataRoot, "agent.log"));
            var launched = new List<string>();
            var loop = Internal.New("ClientSupervisionLoop", settings, home.DataRoot, log,
                Fake.Of("IClientPackageLocator", (_, _) => location),
                Fake.Of("IClientProcessObserver", (_, _) => ClientProcessObservation.Absent),
                Internal.New("ClientHealthReader"),
                Fake.Of("IClientLauncher", (_, args) => { launched.Add((string)args[0]); return null; }),
                Internal.New("ClientDeathEvidenceCollector", log));
            var now = DateTimeOffset.UtcNow;

            var first = await Internal.Await(Internal.Call(loop, "RunPassAsync", now));
            var second = await Internal.Await(Internal.Call(loop, "RunPassAsync", now.AddSeconds(30)));

            Assert.Equal("LaunchProposed", Internal.Get(first, "State"));
            Assert.Equal(mode == ClientSupervisionMode.Active ? new[] { settings.AppUserModelId } : new string[0], launched);
            Assert.Equal(mode == ClientSupervisionMode.Active ? "LaunchGrace" : "LaunchProposed", Internal.Get(second, "State"));
            Assert.Contains(mode == ClientSupervisionMode.Active ? "launch=launch-submitted" : "launch=shadow-proposal-recorded", home.Log);
        }

        // The app's session hand-off and update-check request are applied, and spent: a second import finds nothing.
        [Fact]
        public async Task PairingHandOffIsImportedOnce()
        {
            using var home = new AgentHome();
            var store = (ITokenStore)Internal.New("AgentFileTokenStore", home.DataRoot);
            var importer = Internal.New("PairingSignalImporter", store, new FileDiagnosticsLog(Path.Combine(home.DataRoot, "agent.log")),
                (Func<IEnumerable<string>>)(() => new[] { home.LocalState }));
            home.HandOff("session-request.json", "{\"RefreshToken\":\"rt-paired\",\"Account\":\"dr@clinic\"}");
            home.HandOff("update-check-request.json", "{}");

            var first = await Internal.Await(Internal.Call(importer, "ImportAsync"));
            var second = await Internal.Await(Internal.Call(importer, "ImportAsync"));

            Assert.Equal("dr@clinic", Internal.Get(first, "ImportedAccount"));
            Assert.True((bool)Internal.Get(first, "UpdateCheckRequested"));
            Assert.Equal("rt-paired", await store.TryReadRefreshTokenAsync());
            Assert.False((bool)Internal.Get(second, "AnySignalApplied"));
            Assert.Empty(Directory.GetFiles(home.App("agent-pairing")));
        }

        // Runs the agent on the two setup requests and returns the outcomes it answers (waits for both responses).
        static async Task<(string Share, string AutoSignIn)> SetupOutcomesAsync(AgentHome home, string shareRequest, string autoSignInRequest)
        {
            home.WriteSettings();
            home.HandOff(ShareSetupAgentChannel.RequestFileName, shareRequest);
            home.HandOff(AutoSignInSetupAgentChannel.RequestFileName, autoSignInRequest);
            using var agent = home.StartAgent();
            string share = null, autoSignIn = null;
            await Wait.Until(() =>
                (share ??= ShareSetupAgentChannel.ParseResponse(AgentHome.Read(home.App("agent-status", ShareSetupAgentChannel.ResponseFileName)), RequestId(shareRequest))?.Outcome) != null
                & (autoSignIn ??= AutoSignInSetupAgentChannel.ParseResponse(AgentHome.Read(home.App("agent-status", AutoSignInSetupAgentChannel.ResponseFileName)), RequestId(autoSignInRequest))?.Outcome) != null,
                "both setup responses");
            Assert.Empty(Directory.GetFiles(home.App("agent-pairing")));
            return (share, autoSignIn);
        }

        static string RequestId(string request)
        {
            try { return (string)JsonNode.Parse(request)["RequestId"]; }
            catch (System.Text.Json.JsonException) { return ""; }
        }

        // Off Windows (as for an elevated agent) no admin prompt can be shown: both requests are spent and answered so.
        [Fact]
        public async Task SetupRequestsAreAnsweredWhenNoPromptCanBeShown()
        {
            using var home = new AgentHome();
            Directory.CreateDirectory(home.App("share-setup"));
            File.WriteAllText(home.App("share-setup", "Set-Up-Sharing.cmd"), "@echo off");

            var outcomes = await SetupOutcomesAsync(home,
                ShareSetupAgentChannel.BuildRequest("share-1", DateTimeOffset.UtcNow), AutoSignInSetupAgentChannel.BuildRequest("auto-1", DateTimeOffset.UtcNow));

            Assert.Equal(ShareSetupAgentChannel.OutcomeAgentElevated, outcomes.Share);
            Assert.Equal(AutoSignInSetupAgentChannel.OutcomeAgentElevated, outcomes.AutoSignIn);
        }

        // A request that does not read is still spent, and answered "unreadable" rather than left to be offered again.
        [Fact]
        public async Task UnreadableSetupRequestsAreSpentAndAnswered()
        {
            using var home = new AgentHome();

            var outcomes = await SetupOutcomesAsync(home, "{ not json", "{ not json");

            Assert.Equal(ShareSetupAgentChannel.OutcomeUnreadable, outcomes.Share);
            Assert.Equal(AutoSignInSetupAgentChannel.OutcomeUnreadable, outcomes.AutoSignIn);
        }
    }
}
