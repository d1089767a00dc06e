using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Diagnostics;
using LORVIDEX.Core.Ingest;

namespace LORVIDEX.Agent;

/// <summary>
/// Runs the apps' one-touch device setup from the agent's own feet.
/// </summary>
/// <remarks>
/// <para>
/// The app asks; it cannot decide. The app only writes a request file, and the agent polls for it,
/// decides whether to act, and writes an acknowledgment the app waits for before it retries.
/// </para>
/// <para>
/// If the agent itself runs elevated it does not start the launcher, because Windows would then
/// show no prompt at all. The acknowledgment says which of the possible outcomes happened, so the
/// app can tell a declined prompt from one that was never shown.
/// </para>
/// <para>
/// The prompt comes from <c>Verb = "runas"</c> on the launcher's own process.
/// </para>
/// </remarks>
internal static class ShareSetupLauncher
{
    private static readonly string PairingRelativeFolder = Path.Combine("unified-imaging", "agent-pairing");
    private static readonly string SetupRelativeFolder = Path.Combine("unified-imaging", "share-setup");

    /// <summary>
    /// <c>share-setup</c> is offered only when there is something to do it from. An elevated agent
    /// must not claim the capability.
    /// </summary>
    public static string[] Capabilities() => IsElevated() ? [] : ["share-setup"];

    public static async Task RunAsync(FileDiagnosticsLog log, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                foreach (var localState in AgentAppLocalStatePublisher.EnumerateAppLocalStateFolders())
                {
                    var request = Path.Combine(localState, PairingRelativeFolder, "share-setup-request.json");
                    if (File.Exists(request)) await HandleAsync(localState, request, log);
                }
            }
            catch (Exception exception)
            {
                await log.AppendAsync("ShareSetup", $"stage=poll outcome=error type={exception.GetType().Name} message={exception.Message}");
            }
            try { await Task.Delay(PollInterval, cancellationToken); } catch (OperationCanceledException) { break; }
        }
    }

    private static async Task HandleAsync(string localState, string requestPath, FileDiagnosticsLog log)
    {
        DateTimeOffset writtenUtc;
        string text;
        bool deleted;
        try
        {
            writtenUtc = File.GetLastWriteTimeUtc(requestPath);
            text = await File.ReadAllTextAsync(requestPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return;
        }

        // Delete first, whatever the request says: one that reads badly or asks for what is already
        // off is still spent, and must not sit here being offered to the next poll. If the delete
        // itself fails there is no prompt — the request could otherwise be answered forever.
        deleted = TryDelete(requestPath);

        var setupFolder = Path.Combine(localState, SetupRelativeFolder);
        var launcher = Path.Combine(setupFolder, "Set-Up-Sharing.cmd");
        var decision = ShareSetupAgentChannel.Decide(text, writtenUtc, DateTimeOffset.UtcNow, File.Exists(launcher));

        var outcome = decision.Outcome;
        var detail = decision.Detail;
        FileStream? launcherLock = null;
        if (decision.Start)
        {
            // A request id is acted on at most once.
            if (!HandledRequests.Add(decision.RequestId)) return;
            if (!deleted)
            {
                outcome = "failed";
                detail = "the request file could not be removed, so the prompt is not shown (it could come twice)";
            }
            else if (IsElevated())
            {
                // An elevated agent would start the launcher without Windows asking the user.
                outcome = "agent-elevated";
                detail = "this agent runs as administrator, so Windows would not ask; the app opens Explorer instead";
            }
            else if ((launcherLock = LockLauncher(launcher)) is null || !LauncherIsTheApps(launcher))
            {
                // Only the exact launcher the app writes is ever started; it stays held read-only
                // from the check until the started setup has finished, so it cannot be rewritten.
                outcome = "launcher-changed";
                detail = "Set-Up-Sharing.cmd is not exactly what the app writes";
            }
            else
            {
                // Say the prompt is coming BEFORE asking for it: the app's wait has to start at
                // this acknowledgment, not at its own request.
                await WriteResponseAsync(localState, decision.RequestId, "prompt-shown",
                    "the Windows admin prompt is on screen", log);
                try
                {
                    // Verb "runas" asks Windows for elevation and requires UseShellExecute.
                    var startInfo = new ProcessStartInfo(launcher)
                    {
                        UseShellExecute = true,
                        Verb = "runas",
                        WorkingDirectory = setupFolder,
                    };
                    var started = Process.Start(startInfo);
                    var held = launcherLock;
                    launcherLock = null;
                    _ = Task.Run(() =>
                    {
                        using (held)
                        using (started)
                        {
                            started?.WaitForExit();
                        }
                    });
                    outcome = "started";
                    detail = "Windows admin prompt approved; the setup window is running";
                }
                catch (Win32Exception exception) when (exception.NativeErrorCode == 1223)
                {
                    outcome = "cancelled";
                    detail = "declined at the Windows admin prompt";
                }
                catch (Exception exception)
                {
                    outcome = "failed";
                    detail = $"{exception.GetType().Name}: {exception.Message}";
                }
            }
        }

        launcherLock?.Dispose();
        await log.AppendAsync("ShareSetup",
            $"stage=request requestId={decision.RequestId} outcome={outcome} detail={detail} launcher={launcher}");
        await WriteResponseAsync(localState, decision.RequestId, outcome, detail, log);
    }

    /// <summary>
    /// The agent will only start the launcher if it is exactly the fixed text the app writes, so
    /// that it never runs elevated whatever else has been placed in this folder.
    /// </summary>
    private static bool LauncherIsTheApps(string launcher)
    {
        try { return DeviceSharing.IsLauncherText(File.ReadAllText(launcher)); }
        catch { return false; }
    }

    /// <summary>
    /// Opens the launcher so that others may read it but not write, rename or delete it.
    /// </summary>
    private static FileStream? LockLauncher(string launcher)
    {
        try { return new FileStream(launcher, FileMode.Open, FileAccess.Read, FileShare.Read); }
        catch { return null; }
    }

    /// <summary>
    /// True when this process runs as an administrator. A launch from an elevated context does not
    /// raise the admin prompt, so the app could never tell an approved prompt from a missing one.
    /// </summary>
    internal static bool IsElevated()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            // Cannot read the token — make the same decision as for an elevated one.
            return true;
        }
    }

    private static async Task WriteResponseAsync(string localState, string requestId, string outcome, string detail, FileDiagnosticsLog log)
    {
        try
        {
            var statusFolder = Path.Combine(localState, "unified-imaging", "agent-status");
            Directory.CreateDirectory(statusFolder);
            await File.WriteAllTextAsync(Path.Combine(statusFolder, "share-setup-response.json"),
                ShareSetupAgentChannel.BuildResponse(requestId, outcome, detail, DateTimeOffset.UtcNow));
        }
        catch (Exception exception)
        {
            await log.AppendAsync("ShareSetup", $"stage=response outcome=error type={exception.GetType().Name} message={exception.Message}");
        }
    }

    private static bool TryDelete(string path)
    {
        try { File.Delete(path); return !File.Exists(path); } catch { return false; }
    }

    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);
    private static readonly HashSet<string> HandledRequests = new(StringComparer.Ordinal);
}
