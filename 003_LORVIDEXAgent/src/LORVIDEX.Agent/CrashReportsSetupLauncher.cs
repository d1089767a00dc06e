using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Diagnostics;

namespace LORVIDEX.Agent;

/// <summary>
/// Turns on crash reports (LocalDumps) for the app through one Windows admin prompt. Like
/// <see cref="ShareSetupLauncher"/>, an elevated agent must not claim the capability.
/// </summary>
/// <remarks>
/// The app writes <c>crash-reports-setup-request.json</c> into its agent-pairing folder; the agent
/// answers in <c>crash-reports-setup-response.json</c> beside its status, first "prompt-shown", then
/// how it ended, each with the LocalDumps state it read. The write itself is
/// <see cref="CrashReportsSetupAgentChannel.ElevatedCommandArguments"/>, run by cmd.exe with
/// <c>Verb = "runas"</c>.
/// </remarks>
internal static class CrashReportsSetupLauncher
{
    private static readonly string PairingRelativeFolder = Path.Combine("unified-imaging", "agent-pairing");
    private static readonly string StatusRelativeFolder = Path.Combine("unified-imaging", "agent-status");
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan CommandWait = TimeSpan.FromMinutes(2);
    private static readonly HashSet<string> HandledRequests = new(StringComparer.Ordinal);

    public static string[] Capabilities() => ShareSetupLauncher.IsElevated() ? [] : [CrashReportsSetupAgentChannel.Capability];

    public static async Task RunAsync(CrashReportsFact fact, FileDiagnosticsLog log, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                foreach (var localState in AgentAppLocalStatePublisher.EnumerateAppLocalStateFolders())
                {
                    var request = Path.Combine(localState, PairingRelativeFolder, CrashReportsSetupAgentChannel.RequestFileName);
                    if (File.Exists(request)) await HandleAsync(localState, request, fact, log, cancellationToken);
                }
            }
            catch (Exception exception)
            {
                await log.AppendAsync("CrashReportsSetup", $"stage=poll outcome=error type={exception.GetType().Name} message={exception.Message}");
            }
            try { await Task.Delay(PollInterval, cancellationToken); } catch (OperationCanceledException) { break; }
        }
    }

    private static async Task HandleAsync(string localState, string requestPath, CrashReportsFact fact,
        FileDiagnosticsLog log, CancellationToken cancellationToken)
    {
        DateTimeOffset writtenUtc;
        string text;
        try
        {
            writtenUtc = File.GetLastWriteTimeUtc(requestPath);
            text = await File.ReadAllTextAsync(requestPath, cancellationToken);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return;
        }

        // Spent whatever it says, as in ShareSetupLauncher; no prompt when it cannot be removed.
        var deleted = TryDelete(requestPath);
        var decision = CrashReportsSetupAgentChannel.Decide(text, writtenUtc, DateTimeOffset.UtcNow);
        var keys = AppCrashDumpFinder.ReadKeys();
        fact?.Update(keys);
        var localDumps = AppCrashDumps.DescribeKeys(keys);

        var outcome = decision.Outcome;
        var detail = decision.Detail;
        if (decision.Start)
        {
            if (!HandledRequests.Add(decision.RequestId)) return;
            if (!deleted)
            {
                outcome = CrashReportsSetupAgentChannel.OutcomeFailed;
                detail = "the request file could not be removed, so the prompt is not shown (it could come twice)";
            }
            else if (ShareSetupLauncher.IsElevated())
            {
                // Elevated, or no Windows token to read (not Windows): Windows would show no prompt.
                outcome = CrashReportsSetupAgentChannel.OutcomeAgentElevated;
                detail = "this agent runs as administrator or cannot read its Windows token, so Windows shows no admin prompt for it";
            }
            else if (CrashReportsSetupAgentChannel.KeepsDumps(localDumps))
            {
                outcome = CrashReportsSetupAgentChannel.OutcomeAlreadyOn;
                detail = string.Empty;
            }
            else
            {
                await WriteResponseAsync(localState, decision.RequestId, CrashReportsSetupAgentChannel.OutcomePromptShown,
                    "the Windows admin prompt is on screen", localDumps, log);
                try
                {
                    var system = Environment.SystemDirectory;
                    var startInfo = new ProcessStartInfo(Path.Combine(system, "cmd.exe"),
                        CrashReportsSetupAgentChannel.ElevatedCommandArguments(system))
                    {
                        UseShellExecute = true,
                        Verb = "runas",
                        WindowStyle = ProcessWindowStyle.Hidden,
                    };
                    using var started = Process.Start(startInfo);
                    var exited = false;
                    if (started is not null)
                    {
                        using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                        wait.CancelAfter(CommandWait);
                        try { await started.WaitForExitAsync(wait.Token); exited = true; }
                        catch (OperationCanceledException) { }
                    }
                    keys = AppCrashDumpFinder.ReadKeys();
                    fact?.Update(keys);
                    localDumps = AppCrashDumps.DescribeKeys(keys);
                    if (exited && started.ExitCode == 0 && CrashReportsSetupAgentChannel.KeepsDumps(localDumps))
                    {
                        outcome = CrashReportsSetupAgentChannel.OutcomeFinished;
                        detail = string.Empty;
                    }
                    else
                    {
                        outcome = CrashReportsSetupAgentChannel.OutcomeFailed;
                        detail = !exited
                            ? "the setting write did not finish within " + CommandWait.TotalMinutes + " minutes"
                            : "the setting write ended with exit code " + started.ExitCode + " and Windows reads crash reports as " + localDumps;
                    }
                }
                catch (Win32Exception exception) when (exception.NativeErrorCode == 1223)
                {
                    outcome = CrashReportsSetupAgentChannel.OutcomeCancelled;
                    detail = "declined at the Windows admin prompt";
                }
                catch (Exception exception)
                {
                    outcome = CrashReportsSetupAgentChannel.OutcomeFailed;
                    detail = $"{exception.GetType().Name}: {exception.Message}";
                }
            }
        }

        await log.AppendAsync("CrashReportsSetup",
            $"stage=request requestId={decision.RequestId} outcome={outcome} detail={detail} localDumps={localDumps}");
        await WriteResponseAsync(localState, decision.RequestId, outcome, detail, localDumps, log);
    }

    private static async Task WriteResponseAsync(string localState, string requestId, string outcome, string detail,
        string localDumps, FileDiagnosticsLog log)
    {
        try
        {
            var statusFolder = Path.Combine(localState, StatusRelativeFolder);
            Directory.CreateDirectory(statusFolder);
            await File.WriteAllTextAsync(Path.Combine(statusFolder, CrashReportsSetupAgentChannel.ResponseFileName),
                CrashReportsSetupAgentChannel.BuildResponse(requestId, outcome, detail, localDumps, DateTimeOffset.UtcNow));
        }
        catch (Exception exception)
        {
            await log.AppendAsync("CrashReportsSetup", $"stage=response outcome=error type={exception.GetType().Name} message={exception.Message}");
        }
    }

    private static bool TryDelete(string path)
    {
        try { File.Delete(path); return !File.Exists(path); } catch { return false; }
    }
}
