using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Diagnostics;
using LORVIDEX.Core.Hosting;

namespace LORVIDEX.Agent;

/// <summary>
/// Sets up automatic sign-in for the app through one Windows admin prompt. Like
/// <see cref="ShareSetupLauncher"/>, an elevated agent must not claim the capability.
/// </summary>
/// <remarks>
/// The app writes <c>auto-signin-setup-request.json</c> into its agent-pairing folder. The agent answers
/// in <c>auto-signin-setup-response.json</c> beside its status: "fetching" while it gets the two setup
/// scripts from the support folder beside the update feed (checked against the feed's manifest or
/// Content-MD5s), "prompt-shown" once Enable-AutoSignIn.ps1's signature is judged good
/// (<see cref="AuthenticodeFileCheck"/>, <see cref="AutoSignInSetupAgentChannel.JudgeScriptSignature"/>),
/// then "started" when Windows PowerShell runs it elevated (<c>Verb = "runas"</c>), and "finished" when the
/// setup's result appears; that result is copied where the app reads it.
/// </remarks>
internal static class AutoSignInSetupLauncher
{
    private static readonly string PairingRelativeFolder = Path.Combine("unified-imaging", "agent-pairing");
    private static readonly string StatusRelativeFolder = Path.Combine("unified-imaging", "agent-status");
    private static readonly string ResultRelativeFolder = Path.Combine("unified-imaging", AutoSignInSetupAgentChannel.SetupFolderName);
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan ResultWait = TimeSpan.FromMinutes(30);
    private static readonly HashSet<string> HandledRequests = new(StringComparer.Ordinal);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
    private static Process running;

    public static string[] Capabilities() => ShareSetupLauncher.IsElevated() ? [] : [AutoSignInSetupAgentChannel.Capability];

    public static async Task RunAsync(AgentSettings settings, string dataRoot, FileDiagnosticsLog log, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                foreach (var localState in AgentAppLocalStatePublisher.EnumerateAppLocalStateFolders())
                {
                    var request = Path.Combine(localState, PairingRelativeFolder, AutoSignInSetupAgentChannel.RequestFileName);
                    if (File.Exists(request)) await HandleAsync(settings, dataRoot, localState, request, log, cancellationToken);
                }
            }
            catch (Exception exception)
            {
                await log.AppendAsync("AutoSignInSetup", $"stage=poll outcome=error type={exception.GetType().Name} message={exception.Message}");
            }
            try { await Task.Delay(PollInterval, cancellationToken); } catch (OperationCanceledException) { break; }
        }
    }

    private static async Task HandleAsync(AgentSettings settings, string dataRoot, string localState, string requestPath,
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
        var decision = AutoSignInSetupAgentChannel.Decide(text, writtenUtc, DateTimeOffset.UtcNow);
        var outcome = decision.Outcome;
        var detail = decision.Detail;
        string scriptsFolder = null;
        if (decision.Start)
        {
            if (!HandledRequests.Add(decision.RequestId)) return;
            if (!deleted)
            {
                outcome = AutoSignInSetupAgentChannel.OutcomeFailed;
                detail = "the request file could not be removed, so the prompt is not shown (it could come twice)";
            }
            else if (ShareSetupLauncher.IsElevated())
            {
                // Elevated, or no Windows token to read (not Windows): Windows would show no prompt.
                outcome = AutoSignInSetupAgentChannel.OutcomeAgentElevated;
                detail = "this agent runs as administrator or cannot read its Windows token, so Windows shows no admin prompt for it";
            }
            else if (running is { HasExited: false })
            {
                outcome = AutoSignInSetupAgentChannel.OutcomeBusy;
                detail = "the setup window of an earlier press is still open";
            }
            else
            {
                await WriteResponseAsync(localState, decision.RequestId, AutoSignInSetupAgentChannel.OutcomeFetching,
                    "getting the setup files", null, log);
                var supportFolder = Path.Combine(dataRoot, AutoSignInSetupAgentChannel.AgentSupportFolderName);
                var problem = await FetchScriptsAsync(settings, supportFolder, cancellationToken);
                var scriptPath = Path.Combine(supportFolder, AutoSignInSetupAgentChannel.ScriptFileName);
                if (problem is not null)
                {
                    outcome = AutoSignInSetupAgentChannel.OutcomeScriptsMissing;
                    detail = problem;
                }
                else if (JudgeScript(scriptPath) is { } refused)
                {
                    outcome = AutoSignInSetupAgentChannel.OutcomeFailed;
                    detail = refused;
                }
                else
                {
                    scriptsFolder = supportFolder;
                    await WriteResponseAsync(localState, decision.RequestId, AutoSignInSetupAgentChannel.OutcomePromptShown,
                        "the Windows admin prompt is on screen", scriptsFolder, log);
                    try
                    {
                        var arguments = AutoSignInSetupAgentChannel.BuildScriptArguments(scriptPath,
                            AutoSignInSetupAgentChannel.AccountDomain(Environment.UserDomainName, Environment.MachineName),
                            Environment.UserName, decision.RequestId);
                        var powershell = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");
                        var started = Process.Start(new ProcessStartInfo(powershell, arguments)
                        {
                            UseShellExecute = true,
                            Verb = "runas",
                            WorkingDirectory = supportFolder,
                        });
                        running = started;
                        outcome = AutoSignInSetupAgentChannel.OutcomeStarted;
                        detail = "Windows admin prompt approved; the setup window is running";
                        _ = FollowAsync(started, localState, decision.RequestId, scriptsFolder, log, cancellationToken);
                    }
                    catch (Win32Exception exception) when (exception.NativeErrorCode == 1223)
                    {
                        outcome = AutoSignInSetupAgentChannel.OutcomeCancelled;
                        detail = "declined at the Windows admin prompt";
                    }
                    catch (Exception exception)
                    {
                        outcome = AutoSignInSetupAgentChannel.OutcomeFailed;
                        detail = $"{exception.GetType().Name}: {exception.Message}";
                    }
                }
            }
        }

        await log.AppendAsync("AutoSignInSetup",
            $"stage=request requestId={decision.RequestId} outcome={outcome} detail={detail}");
        await WriteResponseAsync(localState, decision.RequestId, outcome, detail, scriptsFolder, log);
    }

    /// <summary>
    /// Gets ENABLE-AutoSignIn.cmd and Enable-AutoSignIn.ps1 (and the manifest, when the feed has one) from the
    /// support source and keeps them in the agent's support folder once they check out; null when they did,
    /// otherwise why not.
    /// </summary>
    private static async Task<string> FetchScriptsAsync(AgentSettings settings, string supportFolder, CancellationToken cancellationToken)
    {
        var source = AutoSignInSetupAgentChannel.ResolveSupportSource(settings.UpdateFeedUrl, settings.SupportScriptsUrl);
        if (source is null) return "no source for the setup files (UpdateFeedUrl and SupportScriptsUrl are empty)";
        if (AutoSignInSetupAgentChannel.IsHttp(source) && !AutoSignInSetupAgentChannel.IsAcceptableHttpSource(source))
            return "the setup files' source is not https (" + source + ")";
        byte[] launcher, script, launcherMd5 = null, scriptMd5 = null;
        string manifest;
        try
        {
            if (AutoSignInSetupAgentChannel.IsHttp(source))
            {
                var root = new Uri(source);
                (launcher, launcherMd5) = await DownloadAsync(new Uri(root, AutoSignInSetupAgentChannel.LauncherFileName), cancellationToken);
                (script, scriptMd5) = await DownloadAsync(new Uri(root, AutoSignInSetupAgentChannel.ScriptFileName), cancellationToken);
                var (manifestBytes, _) = await DownloadAsync(new Uri(root, AutoSignInSetupAgentChannel.ManifestFileName), cancellationToken);
                manifest = manifestBytes is null ? null : System.Text.Encoding.UTF8.GetString(manifestBytes);
            }
            else
            {
                launcher = ReadIfPresent(Path.Combine(source, AutoSignInSetupAgentChannel.LauncherFileName));
                script = ReadIfPresent(Path.Combine(source, AutoSignInSetupAgentChannel.ScriptFileName));
                var manifestBytes = ReadIfPresent(Path.Combine(source, AutoSignInSetupAgentChannel.ManifestFileName));
                manifest = manifestBytes is null ? null : System.Text.Encoding.UTF8.GetString(manifestBytes);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
        catch (Exception exception)
        {
            return "the setup files could not be fetched from " + source + " (" + exception.GetType().Name + ": " + exception.Message + ")";
        }
        if (launcher is null || script is null)
            return "the setup files are not at " + source;
        var check = AutoSignInSetupAgentChannel.VerifyDownloadedScripts(launcher, script, manifest, launcherMd5, scriptMd5);
        if (!check.Ok) return check.Reason;
        try
        {
            Directory.CreateDirectory(supportFolder);
            await WriteFileAsync(Path.Combine(supportFolder, AutoSignInSetupAgentChannel.LauncherFileName), launcher);
            await WriteFileAsync(Path.Combine(supportFolder, AutoSignInSetupAgentChannel.ScriptFileName), script);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return "the setup files could not be saved in " + supportFolder + " (" + exception.Message + ")";
        }
        return null;
    }

    /// <summary>The body and its Content-MD5, or nulls for a 404.</summary>
    private static async Task<(byte[] Body, byte[] ContentMd5)> DownloadAsync(Uri uri, CancellationToken cancellationToken)
    {
        using var response = await Http.GetAsync(uri, cancellationToken);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound) return (null, null);
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        return (body, response.Content.Headers.ContentMD5);
    }

    private static byte[] ReadIfPresent(string path) => File.Exists(path) ? File.ReadAllBytes(path) : null;

    private static async Task WriteFileAsync(string path, byte[] bytes)
    {
        var temporary = path + ".tmp";
        await File.WriteAllBytesAsync(temporary, bytes);
        File.Move(temporary, path, true);
    }

    /// <summary>Null when the script's signature is one the agent runs, otherwise why it is refused.</summary>
    private static string JudgeScript(string scriptPath)
    {
        try
        {
            var bytes = File.ReadAllBytes(scriptPath);
            var answer = AuthenticodeFileCheck.Check(scriptPath);
            var check = AutoSignInSetupAgentChannel.JudgeScriptSignature(answer.Result, answer.Thumbprint, answer.Subject,
                AutoSignInSetupAgentChannel.HasSignatureBlock(bytes));
            if (!check.Ok) return check.Reason;
            if (!AutoSignInSetupAgentChannel.ScriptTakesRequestId(bytes))
                return "Enable-AutoSignIn.ps1 is older than this agent (it takes no -RequestId)";
            return null;
        }
        catch (Exception exception)
        {
            return "Windows could not check Enable-AutoSignIn.ps1's signature (" + exception.GetType().Name + ")";
        }
    }

    /// <summary>
    /// Waits for the setup's result (Program Files\DradeZa\AutoSignIn\results), copies it where the app reads
    /// it and answers "finished"; "failed" when the setup window closed without one or wrote it for another account.
    /// </summary>
    private static async Task FollowAsync(Process setup, string localState, string requestId, string scriptsFolder,
        FileDiagnosticsLog log, CancellationToken cancellationToken)
    {
        var deadline = DateTime.UtcNow + ResultWait;
        DateTime? exitedAt = null;
        string outcome = AutoSignInSetupAgentChannel.OutcomeFailed;
        string detail = "no result from the setup within " + ResultWait.TotalMinutes + " minutes";
        try
        {
            var resultPath = AutoSignInSetupAgentChannel.ToolsResultPath(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), requestId);
            while (DateTime.UtcNow < deadline && !cancellationToken.IsCancellationRequested)
            {
                var json = File.Exists(resultPath) ? await File.ReadAllTextAsync(resultPath, cancellationToken) : null;
                var result = AutoSignInSetupAgentChannel.ParseResult(json);
                if (result is not null)
                {
                    if (!AutoSignInSetupAgentChannel.ResultIsAccounts(result, Environment.UserDomainName, Environment.MachineName, Environment.UserName))
                    {
                        detail = "the setup wrote its result for " + result.Account + ", not for this account";
                        break;
                    }
                    var folder = Path.Combine(localState, ResultRelativeFolder);
                    Directory.CreateDirectory(folder);
                    await File.WriteAllTextAsync(Path.Combine(folder, AutoSignInSetupAgentChannel.ResultFileName(requestId)), json, cancellationToken);
                    outcome = AutoSignInSetupAgentChannel.OutcomeFinished;
                    detail = AutoSignInSetupAgentChannel.DescribeResult(result);
                    break;
                }
                if (setup is null || setup.HasExited)
                {
                    exitedAt ??= DateTime.UtcNow;
                    if (DateTime.UtcNow - exitedAt > TimeSpan.FromSeconds(10))
                    {
                        detail = AutoSignInSetupAgentChannel.DescribeResult(null);
                        break;
                    }
                }
                await Task.Delay(PollInterval, cancellationToken);
            }
        }
        catch (OperationCanceledException) { return; }
        catch (Exception exception)
        {
            detail = $"{exception.GetType().Name}: {exception.Message}";
        }
        await log.AppendAsync("AutoSignInSetup", $"stage=result requestId={requestId} outcome={outcome} detail={detail}");
        await WriteResponseAsync(localState, requestId, outcome, detail, scriptsFolder, log);
    }

    private static async Task WriteResponseAsync(string localState, string requestId, string outcome, string detail,
        string scriptsFolder, FileDiagnosticsLog log)
    {
        try
        {
            var statusFolder = Path.Combine(localState, StatusRelativeFolder);
            Directory.CreateDirectory(statusFolder);
            await File.WriteAllTextAsync(Path.Combine(statusFolder, AutoSignInSetupAgentChannel.ResponseFileName),
                AutoSignInSetupAgentChannel.BuildResponse(requestId, outcome, detail, DateTimeOffset.UtcNow, scriptsFolder));
        }
        catch (Exception exception)
        {
            await log.AppendAsync("AutoSignInSetup", $"stage=response outcome=error type={exception.GetType().Name} message={exception.Message}");
        }
    }

    private static bool TryDelete(string path)
    {
        try { File.Delete(path); return !File.Exists(path); } catch { return false; }
    }
}
