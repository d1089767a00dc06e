using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Diagnostics;
using LORVIDEX.Core.Hosting;

namespace LORVIDEX.Agent;

/// <summary>
/// The agent's start: settings, diagnostics log, started marker, sign-in, upload, folder and DICOM
/// intake, the loops, then the heartbeat until Ctrl+C / SIGTERM or a staged self-update.
/// <c>--status-json</c> prints the latest status snapshot and exits; the self-update swap script
/// runs it to check that a new build starts at all.
/// </summary>
internal static class Program
{
    public static async Task<int> Main(string[] args)
    {
        var dataRoot = AgentSettingsStore.ResolveDataRoot();
        var settings = AgentSettingsStore.LoadOrCreate(dataRoot);
        dataRoot = AgentSettingsStore.ResolveDataRoot(settings);
        if (Array.IndexOf(args, "--status-json") >= 0)
        {
            Console.WriteLine(AgentStatusSnapshot.ToJson(AgentStatusSnapshot.TryReadLatest(dataRoot)));
            return 0;
        }

        var log = new FileDiagnosticsLog(Path.Combine(dataRoot, settings.DiagnosticsFileName));
        await log.AppendAsync("Agent", $"stage=start version={AgentSelfUpdater.CurrentAgentVersion} pid={Environment.ProcessId} dataRoot={dataRoot}");
        await AgentSelfUpdater.WriteStartedMarkerAsync(dataRoot, log);

        // The app's pairing hand-off (session, logout, update check) is imported at start, then by the heartbeat.
        var pairing = new PairingSignalImporter(new AgentFileTokenStore(dataRoot), log);
        await pairing.ImportAsync();
        var auth = new AgentAuthService(settings, new AgentFileTokenStore(dataRoot), log);
        await auth.TryRefreshAsync();
        async Task<string> AccessTokenAsync()
        {
            if (auth.AccessTokenExpiryUtc <= DateTime.UtcNow.AddMinutes(1)) await auth.TryRefreshAsync();
            return auth.AccessToken;
        }

        using var upload = new AgentUploadService(settings, AccessTokenAsync, log);
        using var ingest = new AgentIngestSource(settings.WatchFolderPath, Path.Combine(dataRoot, "working"), log);
        var watching = ingest.TryStartWatching();
        using var dicom = settings.DicomListenerEnabled
            ? new AgentDicomListener(
                settings.DicomListenerPort,
                settings.DicomListenerAeTitle,
                Path.Combine(dataRoot, "dicom-received"),
                log,
                settings.DicomAllowedCallingAETitles,
                settings.DicomRequireCallingAeAllowlist,
                settings.DicomMaxConcurrentAssociations)
            : null;
        dicom?.TryStart();

        using var stop = new CancellationTokenSource();
        using var onInterrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, context => { context.Cancel = true; stop.Cancel(); });
        using var onTerminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stop.Cancel(); });

        // NetworkFactsPublisher first: KeepAddressLauncher asks NetworkFactsPublisher.Current to refresh.
        // The Windows-side loops (crash records and dumps, auto sign-in, client supervision,
        // pairing) join this list, behind their settings, as they are written.
        var refresh = new StatusRefreshSignal();
        var crashReports = new CrashReportsFact();
        var autoSignIn = settings.AutoSignInStatusEnabled ? new AutoSignInStatusReporter(log, refresh) : null;
        var loops = new List<Task>
        {
            new NetworkFactsPublisher(log, dataRoot).RunLoopAsync(stop.Token),
            KeepAddressLauncher.RunAsync(dataRoot, log, stop.Token),
            ShareSetupLauncher.RunAsync(log, stop.Token),
            AutoSignInSetupLauncher.RunAsync(settings, dataRoot, log, stop.Token),
            CrashReportsSetupLauncher.RunAsync(crashReports, log, stop.Token),
            autoSignIn?.RunLoopAsync(stop.Token) ?? Task.CompletedTask,
            settings.AppCrashRecordsEnabled ? new AppCrashRecorder(dataRoot, log).RunLoopAsync(stop.Token) : Task.CompletedTask,
            settings.AppCrashDumpsEnabled ? new AppCrashDumpFinder(dataRoot, log, fact: crashReports).RunLoopAsync(stop.Token) : Task.CompletedTask,
            // Always runs: switched off, it reports "Disabled" (the app reads that default) and launches nothing.
            new ClientSupervisionLoop(settings, dataRoot, log).RunLoopAsync(stop.Token),
            settings.HeyexPoolWatchEnabled ? new HeyexPoolWatcher(log).RunLoopAsync(stop.Token) : Task.CompletedTask,
            settings.CirrusListingEnabled ? new CirrusListingAgent(log).RunLoopAsync(stop.Token) : Task.CompletedTask,
        };

        var updater = new AgentSelfUpdater(settings, log, dataRoot);
        var pairingPoll = new PairingHandoffPollPlanner();
        async Task<bool> ImportPairingAsync()
        {
            var imported = await pairing.ImportAsync();
            if (imported.LogoutApplied || imported.ImportedAccount != null) auth.ForgetSession();
            if (imported.ImportedAccount != null) await auth.TryRefreshAsync();
            if (imported.UpdateCheckRequested) updater.RequestImmediateCheck();
            return imported.AnySignalApplied;
        }

        var heartbeatCount = 0;
        while (!stop.IsCancellationRequested)
        {
            await ImportPairingAsync();
            await ingest.SweepIfRequestedAsync();
            await AgentStagedUploads.UploadStagedAsync(ingest, upload, stop.Token);
            await AccessTokenAsync();
            await AgentStatusSnapshot.WriteAsync(
                dataRoot, log.LogFilePath, settings, await auth.DescribeStatusAsync(), ingest, watching,
                dicom, dicom?.IsListening ?? false, ++heartbeatCount, false,
                autoSignIn: autoSignIn?.Latest, crashReports: crashReports.Latest);
            if (await updater.TryCheckAndStageAsync())
            {
                break;
            }

            // The wait is cut into pairing-poll slices, so a refresh request is seen within one slice.
            var nextHeartbeatUtc = DateTime.UtcNow + settings.ResolveHeartbeatInterval();
            while (!stop.IsCancellationRequested && !refresh.TakeRequested() && DateTime.UtcNow < nextHeartbeatUtc)
            {
                // A new hand-off is imported at once (once per signature); the heartbeat then runs now.
                if (pairingPoll.ShouldTriggerEarlyImport(pairing.PendingSignature()) && await ImportPairingAsync()) break;
                // A file the watcher saw is swept within one slice; what it staged goes up with the heartbeat, now.
                var stagedBefore = ingest.StagedImages.Count;
                await ingest.SweepIfRequestedAsync();
                if (ingest.StagedImages.Count > stagedBefore) break;
                try { await Task.Delay(PairingHandoffPollPlanner.GetSliceDelay(nextHeartbeatUtc - DateTime.UtcNow, settings.ResolvePairingPollInterval()), stop.Token); }
                catch (OperationCanceledException) { }
            }
        }

        stop.Cancel();
        await Task.WhenAll(loops);
        await log.AppendAsync("Agent", $"stage=stop heartbeats={heartbeatCount}");
        return 0;
    }
}
