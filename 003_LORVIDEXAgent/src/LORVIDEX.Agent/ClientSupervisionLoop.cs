using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Diagnostics;
using LORVIDEX.Core.Hosting;

namespace LORVIDEX.Agent;

/// <summary>
/// One supervision pass every <see cref="ClientSupervisionSettings.ResolveObservationCadence"/>:
/// find the package, look for its process, read the app's health file, let
/// <see cref="ClientSupervisionPolicy.Evaluate"/> decide, launch the app when the policy proposes it
/// in Active mode (Shadow mode only records the proposal), keep the attempt state, write
/// <c>status/client-supervision-status.json</c> for the heartbeat, and hand the pass to the death
/// evidence collector. Switched off, the policy answers "Disabled" and nothing is launched, but the
/// status still says so: the app's new-install check reads that default.
/// </summary>
internal sealed class ClientSupervisionLoop
{
    private readonly ClientSupervisionSettings settings;
    private readonly string dataRoot;
    private readonly FileDiagnosticsLog log;
    private readonly IClientPackageLocator locator;
    private readonly IClientProcessObserver observer;
    private readonly IClientHealthReader healthReader;
    private readonly IClientLauncher launcher;
    private readonly ClientSupervisionStateStore stateStore;
    private readonly ClientDeathEvidenceCollector deathEvidence;
    private string lastLogged;

    public ClientSupervisionLoop(AgentSettings settings, string dataRoot, FileDiagnosticsLog log)
        : this(settings.ResolveClientSupervision(), dataRoot, log, new ClientPackageLocator(), new ClientProcessObserver(),
            new ClientHealthReader(), new ShellClientLauncher(), new ClientDeathEvidenceCollector(log))
    {
    }

    internal ClientSupervisionLoop(
        ClientSupervisionSettings settings,
        string dataRoot,
        FileDiagnosticsLog log,
        IClientPackageLocator locator,
        IClientProcessObserver observer,
        IClientHealthReader healthReader,
        IClientLauncher launcher,
        ClientDeathEvidenceCollector deathEvidence)
    {
        this.settings = settings ?? new ClientSupervisionSettings();
        this.dataRoot = dataRoot;
        this.log = log;
        this.locator = locator;
        this.observer = observer;
        this.healthReader = healthReader;
        this.launcher = launcher;
        this.deathEvidence = deathEvidence;
        stateStore = new ClientSupervisionStateStore(dataRoot);
    }

    public async Task RunLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await RunPassAsync(DateTimeOffset.UtcNow);
            }
            catch (Exception exception)
            {
                await log.AppendAsync("ClientSupervision", "stage=pass outcome=error", exception);
            }

            try { await Task.Delay(settings.ResolveObservationCadence(), cancellationToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    public async Task<ClientSupervisionStatusSnapshot> RunPassAsync(DateTimeOffset nowUtc)
    {
        var location = await locator.ResolveAsync(settings);
        var process = observer.Observe(location);
        var health = await healthReader.ReadAsync(location.LocalStatePath);

        // A maintenance window set on this PC (the state file) overrides the one in the settings,
        // as ClientSupervisionStateStore.ToStatusJson reads it.
        var persisted = stateStore.Load();
        var effective = settings.Copy();
        if (persisted.MaintenanceOverrideSet)
        {
            effective.MaintenanceIndefinite = persisted.MaintenanceIndefinite;
            effective.MaintenanceUntilUtc = persisted.MaintenanceUntilUtc;
        }

        var decision = ClientSupervisionPolicy.Evaluate(effective, persisted.AttemptState, new ClientSupervisionObservation
        {
            NowUtc = nowUtc,
            PackageCompatibility = location.Compatibility,
            ProcessObservation = process,
            HealthReadState = health.State,
            ClientHealth = health.Snapshot,
            LaunchHoldReason = location.Servicing ? "package-servicing" : null
        });

        var attempts = decision.AttemptState;
        string launch = null;
        if (decision.Action == ClientSupervisionAction.ProposeLaunch)
        {
            if (effective.Mode == ClientSupervisionMode.Active)
            {
                // A failed launch counts as an attempt too, so a broken package cannot be hammered.
                launch = await launcher.TryLaunchAsync(location.AppUserModelId) ?? "launch-submitted";
                attempts = ClientSupervisionPolicy.RecordLaunchAttempt(effective, attempts, nowUtc);
            }
            else
            {
                launch = "shadow-proposal-recorded";
            }
        }

        var attemptsJson = JsonSerializer.Serialize(attempts);
        stateStore.Update(state =>
        {
            if (JsonSerializer.Serialize(state.AttemptState) == attemptsJson) return false;
            state.AttemptState = attempts;
            return true;
        });

        var status = new ClientSupervisionStatusSnapshot
        {
            Enabled = effective.Enabled,
            Mode = effective.Mode.ToString(),
            State = decision.State.ToString(),
            ReasonCode = decision.ReasonCode,
            PackageInstalled = location.Installed,
            PackageCompatibility = location.Compatibility.ToString(),
            PackageReasonCode = location.ReasonCode,
            ObservedAtUtc = nowUtc
        };
        await WriteStatusAsync(status);

        var summary = $"state={status.State} reason={status.ReasonCode} mode={status.Mode} enabled={status.Enabled} " +
            $"package={(location.Installed || location.LocalStatePath != null ? "found" : "unavailable")} packageReason={location.ReasonCode} " +
            $"process={process} health={health.State}";
        if (launch != null || summary != lastLogged)
        {
            lastLogged = summary;
            await log.AppendAsync("ClientSupervision", "stage=observe " + summary + (launch == null ? "" : " launch=" + launch));
        }

        // The app is gone: its last session breadcrumb tells whether it ended on its own.
        deathEvidence.Observe(location, process == ClientProcessObservation.Absent, nowUtc);
        return status;
    }

    private async Task WriteStatusAsync(ClientSupervisionStatusSnapshot status)
    {
        var path = ClientSupervisionStatusSnapshot.GetSnapshotPath(dataRoot);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        var temporary = path + ".tmp";
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(status, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temporary, path, true);
    }
}
