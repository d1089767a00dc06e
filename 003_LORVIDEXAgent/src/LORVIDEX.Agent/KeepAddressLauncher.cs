using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Diagnostics;
using LORVIDEX.Core.Net;

namespace LORVIDEX.Agent;

// Runs the keep-address script that a dashboard button asks for.
//
// The dashboard is not elevated and cannot run netsh, so it writes a request
// file into its own LocalState. This watcher reads it, lets
// KeepAddressAgentChannel decide what to do, and starts an elevated PowerShell
// through the Windows admin prompt. The outcome goes back to the dashboard as
// a response file.
internal static class KeepAddressLauncher
{
    // The kiosk operator needs time to answer the admin prompt, so the wait
    // for the script is generous.
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan PromptWait = TimeSpan.FromMinutes(10);

    private static readonly string PairingRelativeFolder = Path.Combine("unified-imaging", "agent-pairing");

    // Request ids this watcher has already acted on, so the same request
    // cannot start a second script.
    private static readonly HashSet<string> HandledRequests =
        new(StringComparer.Ordinal);

    public static string[] Capabilities() =>
        !ShareSetupLauncher.IsElevated()
            ? new[] { "keep-address" }
            : Array.Empty<string>();

    // What the agent believes is fixed. The elevated watcher writes this file
    // after a fix; the agent that publishes the network facts reads it so the
    // dashboard shows what it already knows. Null when the file is missing or
    // cannot be read.
    public static KeepAddressState? ReadState(string dataRoot)
    {
        try
        {
            var path = StatePath(dataRoot);
            return File.Exists(path)
                ? KeepAddressState.TryParse(File.ReadAllText(path))
                : null;
        }
        catch
        {
            return null;
        }
    }

    // Cleared when the router is returned to automatic DHCP, because the
    // fixed address is gone with it.
    private static string StatePath(string dataRoot)
        => Path.Combine(dataRoot, "status", "keep-address-state.json");

    public static async Task RunAsync(string dataRoot, FileDiagnosticsLog log, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // The dashboard writes into its own LocalState, so there is one
                // request file per installed dashboard.
                foreach (var localState in AgentAppLocalStatePublisher.EnumerateAppLocalStateFolders())
                {
                    var requestPath = Path.Combine(
                        localState, PairingRelativeFolder, "keep-address-request.json");
                    if (File.Exists(requestPath))
                    {
                        await HandleAsync(dataRoot, localState, requestPath, log);
                    }
                }
            }
            catch (Exception exception)
            {
                await log.AppendAsync("KeepAddress", $"stage=poll outcome=error type={exception.GetType().Name} message={exception.Message}");
            }

            try { await Task.Delay(PollInterval, cancellationToken); }
            catch (OperationCanceledException) { return; }
        }
    }

    private static async Task HandleAsync(
        string dataRoot, string localState, string requestPath, FileDiagnosticsLog log)
    {
        DateTimeOffset modified;
        string content;
        try
        {
            modified = File.GetLastWriteTimeUtc(requestPath);
            content = await File.ReadAllTextAsync(requestPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return;
        }

        var deleted = TryDelete(requestPath);

        var networkFacts = NetworkFactsReader.Read(false);
        // Whether the address in use was fixed by this agent, read from the
        // state file written after the last confirmed fix and handed to the
        // decision as a boolean.
        var fixedState = KeepAddressLauncher.ReadState(dataRoot);
        networkFacts.FixedByDradeZa = fixedState is not null && fixedState.Matches(networkFacts);
        var decision = KeepAddressAgentChannel.Decide(
            content, modified, DateTimeOffset.UtcNow, networkFacts, Environment.SystemDirectory);

        var outcome = decision.Outcome;
        var detail = decision.Detail;

        if (!deleted && !string.IsNullOrEmpty(decision.RequestId) &&
            !HandledRequests.Add("seen:" + decision.RequestId))
        {
            // A file that could not be removed is read again every poll;
            // answer it once and do not append a duplicate row.
            return;
        }

        if (decision.Start)
        {
            if (!HandledRequests.Add(decision.RequestId))
            {
                return;
            }

            if (!deleted)
            {
                // The file could not be removed, so handling it now would
                // start the script a second time on the next poll.
                outcome = "failed";
                detail = "the request file could not be removed, so the prompt is not shown " +
                         "(it could come twice)";
            }
            else if (ShareSetupLauncher.IsElevated())
            {
                outcome = "agent-elevated";
                detail = "this agent runs as administrator, so Windows would not ask";
            }
            else
            {
                await WriteResponseAsync(
                    localState, decision.RequestId, "prompt-shown",
                    "the Windows admin prompt is on screen", log);
                await log.AppendAsync("KeepAddress",
                    $"stage=start requestId={decision.RequestId} action={decision.Action} " +
                    $"ipv4={networkFacts.Ipv4} index={networkFacts.InterfaceIndex} " +
                    $"script={decision.Script.Replace("\r\n", " ; ")}");

                try
                {
                    var powershell = KeepAddressAgentChannel.PowerShellPath(
                        Environment.SystemDirectory, out var fallback);
                    var startInfo = new System.Diagnostics.ProcessStartInfo(
                        powershell, KeepAddressAgentChannel.PowerShellArguments(decision.Script))
                    {
                        // UseShellExecute with the runas verb is what shows the
                        // Windows admin prompt.
                        UseShellExecute = true,
                        Verb = "runas",
                        WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                    };

                    using var process = System.Diagnostics.Process.Start(startInfo);
                    int? exitCode = null;

                    if (process is not null)
                    {
                        using var promptWait = new CancellationTokenSource(PromptWait);
                        try
                        {
                            await process.WaitForExitAsync(promptWait.Token);
                            exitCode = process.ExitCode;
                        }
                        catch (Exception waitError) when (
                            waitError is OperationCanceledException
                                     or InvalidOperationException
                                     or System.ComponentModel.Win32Exception)
                        {
                            // The exit code stays unknown; the network is
                            // checked instead.
                        }
                    }

                    // An exit code that already tells the outcome is taken as
                    // it is; otherwise the change is confirmed on the network.
                    var resolved = KeepAddressAgentChannel.OutcomeOfExitCode(decision.Action, exitCode);
                    if (resolved is not null)
                    {
                        outcome = resolved.Outcome;
                        detail = resolved.Detail;
                    }
                    else
                    {
                        var verified = false;
                        NetworkFacts? after = null;
                        string? phrase = null;
                        var watch = System.Diagnostics.Stopwatch.StartNew();

                        while (watch.Elapsed < KeepAddressAgentChannel.VerifyFor)
                        {
                            await Task.Delay(TimeSpan.FromSeconds(2));
                            after = NetworkFactsReader.Read(false);
                            if (KeepAddressAgentChannel.Verify(
                                    decision.Action, networkFacts, after, out phrase))
                            {
                                verified = true;
                                break;
                            }
                        }

                        outcome = verified ? "done" : "failed";
                        detail = (phrase ?? string.Empty) +
                                 (exitCode is null or 0 ? string.Empty : $"; script exit code {exitCode}");

                        // Recorded only once the address is confirmed on the
                        // wire, so a half-applied change is never remembered
                        // as fixed.
                        if (verified && decision.Action == "fixed")
                        {
                            WriteState(dataRoot, KeepAddressState.From(after!, DateTimeOffset.UtcNow));
                        }
                        else if (verified && decision.Action == "router")
                        {
                            DeleteState(dataRoot);
                        }
                    }
                }
                catch (System.ComponentModel.Win32Exception refused) when (refused.NativeErrorCode == 1223)
                {
                    // UAC: the kiosk operator pressed No, or nobody was
                    // there to answer.
                    outcome = "cancelled";
                    detail = "declined at the Windows admin prompt";
                }
                catch (Exception exception)
                {
                    outcome = "failed";
                    detail = $"{exception.GetType().Name}: {exception.Message}";
                }

                NetworkFactsPublisher.Current?.RequestRefresh();
            }
        }

        await log.AppendAsync(
            "KeepAddress",
            $"stage=request requestId={decision.RequestId} action={decision.Action ?? "(none)"} " +
            $"outcome={outcome} detail={detail}");

        await WriteResponseAsync(localState, decision.RequestId, outcome, detail, log);
    }

    private static void WriteState(string dataRoot, KeepAddressState state)
    {
        try
        {
            var path = StatePath(dataRoot);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, state.ToJson());
        }
        catch
        {
            // A missed write must not abort the response the dashboard is
            // waiting for.
        }
    }

    private static void DeleteState(string dataRoot)
    {
        try { File.Delete(StatePath(dataRoot)); }
        catch { }
    }

    private static async Task WriteResponseAsync(
        string localState, string requestId, string outcome, string detail, FileDiagnosticsLog log)
    {
        try
        {
            var folder = Path.Combine(
                localState, "unified-imaging", "agent-status");
            Directory.CreateDirectory(folder);
            await File.WriteAllTextAsync(
                Path.Combine(folder, "keep-address-response.json"),
                KeepAddressAgentChannel.BuildResponse(requestId, outcome, detail, DateTimeOffset.UtcNow));
        }
        catch (Exception exception)
        {
            await log.AppendAsync("KeepAddress",
                $"stage=response outcome=error type={exception.GetType().Name} message={exception.Message}");
        }
    }

    private static bool TryDelete(string path)
    {
        try
        {
            File.Delete(path);
            return !File.Exists(path);
        }
        catch
        {
            return false;
        }
    }
}
