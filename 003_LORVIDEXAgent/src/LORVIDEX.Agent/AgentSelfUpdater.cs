using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Diagnostics;
using LORVIDEX.Core.Hosting;

namespace LORVIDEX.Agent;

/// <summary>
/// The self-update machinery. It periodically fetches the release manifest (agent.json,
/// <c>{ version, zipUrl, sha256 }</c>). When the target version is newer than this process, it
/// downloads the zip, checks its SHA-256 and extracts it into a version-stamped staged folder. It
/// then starts a detached swap script that replaces the install folder, starts the agent again and
/// rolls back on failure.
/// </summary>
internal sealed class AgentSelfUpdater
{
    private static readonly HttpClient sHttpClient = new() { Timeout = TimeSpan.FromMinutes(15) };
    private static readonly TimeSpan ManifestTimeout = TimeSpan.FromSeconds(60);

    /// <summary>Marker written by the agent on every start; the swap script waits for it.</summary>
    public const string StartedMarkerFileName = "started.txt";
    /// <summary>Outcome of the last swap, written by the swap script.</summary>
    public const string LastSwapOutcomeFileName = "last-swap-outcome.txt";
    /// <summary>Packages (by sha256) that failed a swap or were rejected, as a guard against re-applying them.</summary>
    public const string RejectedUpdatesFileName = "rejected-updates.txt";
    /// <summary>Hard cap on failed swap attempts for one package (by sha256).</summary>
    internal const int MaxSwapAttemptsPerZip = 3;

    /// <summary>
    /// How long after the last entry in the rejected-updates log a package whose swap failed may
    /// be tried again.
    /// </summary>
    internal static readonly TimeSpan SwapRetryDelay = TimeSpan.FromHours(24);

    private readonly AgentSettings mSettings;
    private readonly IDiagnosticsSink mLog;
    private readonly string mDataRoot;
    private readonly string mInstallFolder;
    private readonly Version mCurrentVersion;
    private readonly bool mSpawnSwapProcess;

    private DateTime mNextCheckUtc = DateTime.MinValue;

    public AgentSelfUpdater(
        AgentSettings settings,
        IDiagnosticsSink log,
        string dataRoot,
        string? installFolderOverride = null,
        Version? currentVersionOverride = null,
        bool spawnSwapProcess = true)
    {
        mSettings = settings;
        mLog = log;
        mDataRoot = dataRoot;
        // The folder SWAPPED on update: the running binary's folder by default. The override is a
        // test seam, used with the swap process disabled.
        mInstallFolder = installFolderOverride ?? AppContext.BaseDirectory.TrimEnd('\\', '/');
        mCurrentVersion = currentVersionOverride ?? CurrentAgentVersion;
        mSpawnSwapProcess = spawnSwapProcess;
    }

    /// <summary>The product version of the running agent binary.</summary>
    public static Version CurrentAgentVersion =>
        typeof(AgentSelfUpdater).Assembly.GetName().Version ?? new Version(0, 0, 0, 0);

    /// <summary>Path of the generated swap script (null when nothing was staged).</summary>
    public string? LastSwapScriptPath { get; private set; }

    /// <summary>Short human summary of the last check/staging outcome (for logs and tests).</summary>
    public string? LastOutcome { get; private set; }

    /// <summary>
    /// Reset the schedule so the NEXT <see cref="TryCheckAndStageAsync"/> reads the manifest
    /// immediately.
    /// </summary>
    public void RequestImmediateCheck()
    {
        mNextCheckUtc = DateTime.MinValue;
    }

    /// <summary>
    /// One loop tick: returns true once a swap has been staged (and spawned, when enabled); the
    /// agent exits soon after. False when there is nothing to do or the check failed (all logged).
    /// </summary>
    public async Task<bool> TryCheckAndStageAsync()
    {
        TimeSpan interval = mSettings.ResolveUpdateCheckInterval();
        if (interval <= TimeSpan.Zero) return false;
        if (DateTime.UtcNow < mNextCheckUtc) return false;

        // The next check is due one interval from now, whatever this one's outcome.
        mNextCheckUtc = DateTime.UtcNow.Add(interval);

        try
        {
            string manifestJson = await FetchManifestJsonAsync();
            string? announcedVersion = null;
            string? zipUrl = null;
            string? sha256 = null;
            using (var doc = JsonDocument.Parse(manifestJson))
            {
                JsonElement root = doc.RootElement;
                if (root.TryGetProperty("version", out JsonElement v)) announcedVersion = v.GetString();
                if (root.TryGetProperty("zipUrl", out JsonElement z)) zipUrl = z.GetString();
                if (root.TryGetProperty("sha256", out JsonElement s)) sha256 = s.GetString();
            }

            AgentUpdatePlan plan = AgentUpdatePlanner.Plan(mCurrentVersion, announcedVersion, zipUrl, sha256);
            await mLog.AppendAsync(
                "AgentUpdate",
                $"stage=check current={mCurrentVersion} target={plan.TargetVersion?.ToString() ?? "(none)"} action={plan.Action} reason={plan.Reason}");

            if (plan.Action != AgentUpdateAction.Download) return false;

            string updateRoot = Path.Combine(mDataRoot, "update");

            // Retry guard (by package sha, read from the rejected-updates log): a permanently
            // rejected package is never re-staged; one whose swap failed is retried only after
            // a delay, and at most MaxSwapAttemptsPerZip times.
            string? blocked = DescribeRetryBlock(updateRoot, sha256!, DateTime.UtcNow);
            if (blocked != null)
            {
                LastOutcome = blocked;
                await mLog.AppendAsync("AgentUpdate",
                    $"stage=check outcome=skipped reason={blocked} target={plan.TargetVersion} sha256={sha256!.Trim()}");
                return false;
            }

            byte[] zipBytes = await FetchZipBytesAsync(zipUrl!);
            if (!AgentUpdatePlanner.VerifySha256(zipBytes, sha256!))
            {
                LastOutcome = "sha256-mismatch";
                await mLog.AppendAsync("AgentUpdate",
                    $"stage=download outcome=rejected reason=sha256-mismatch target={plan.TargetVersion} bytes={zipBytes.Length}");
                return false;
            }

            // Stage under the version-stamped folder; the install folder is never touched while
            // the agent is still running.
            string stagedFolder = Path.Combine(updateRoot, "staged", plan.TargetVersion!.ToString());
            if (Directory.Exists(stagedFolder)) Directory.Delete(stagedFolder, recursive: true);
            Directory.CreateDirectory(stagedFolder);
            string zipPath = Path.Combine(updateRoot, $"agent-{plan.TargetVersion}.zip");
            await File.WriteAllBytesAsync(zipPath, zipBytes);
            ZipFile.ExtractToDirectory(zipPath, stagedFolder);

            if (!File.Exists(Path.Combine(stagedFolder, "LORVIDEX.Agent.exe")))
            {
                LastOutcome = "no-agent-exe-in-zip";
                await mLog.AppendAsync("AgentUpdate",
                    $"stage=stage outcome=rejected reason=no-agent-exe-in-zip target={plan.TargetVersion}");
                Directory.Delete(stagedFolder, recursive: true);
                TryDeleteFile(zipPath);
                return false;
            }

            // SELF-CONTAINED GATE: a framework-dependent package must never replace the install.
            // Such a package is recorded in rejected-updates so it is not staged again.
            string? containedReason = DescribeNotSelfContained(stagedFolder);
            if (containedReason != null)
            {
                LastOutcome = "not-self-contained";
                await mLog.AppendAsync("AgentUpdate",
                    $"stage=stage outcome=rejected reason=not-self-contained detail={containedReason} target={plan.TargetVersion}");
                RecordBadPackage(updateRoot, sha256!, "not-self-contained");
                Directory.Delete(stagedFolder, recursive: true);
                TryDeleteFile(zipPath);
                return false;
            }

            // Belt and suspenders: the staged binary must report the version the manifest promised.
            Version? stagedVersion = TryReadStagedAgentVersion(stagedFolder);
            if (stagedVersion != null && stagedVersion != plan.TargetVersion)
            {
                LastOutcome = "staged-version-mismatch";
                await mLog.AppendAsync("AgentUpdate",
                    $"stage=stage outcome=rejected reason=staged-version-mismatch target={plan.TargetVersion} staged={stagedVersion}");
                RecordBadPackage(updateRoot, sha256!, "staged-version-mismatch");
                Directory.Delete(stagedFolder, recursive: true);
                TryDeleteFile(zipPath);
                return false;
            }

            string swapScriptPath = WriteSwapScript(updateRoot, stagedFolder, plan.TargetVersion, sha256!.Trim());
            LastSwapScriptPath = swapScriptPath;
            LastOutcome = "staged";
            await mLog.AppendAsync("AgentUpdate",
                $"stage=staged outcome=succeeded target={plan.TargetVersion} staged={stagedFolder} script={swapScriptPath} spawn={mSpawnSwapProcess}");

            if (!mSpawnSwapProcess) return true;

            // Start the swap script without a window: it waits for THIS pid to exit, swaps the
            // folder, and starts the new binary. The agent shuts down when this returns true.
            var startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/d /c \"\"" + swapScriptPath + "\"\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = updateRoot,
            };
            System.Diagnostics.Process.Start(startInfo);
            await mLog.AppendAsync("AgentUpdate",
                $"stage=apply outcome=swap-spawned target={plan.TargetVersion}; agent shutting down for swap");
            return true;
        }
        catch (Exception ex)
        {
            await mLog.AppendAsync("AgentUpdate", "stage=check outcome=failed", ex);
            return false;
        }
    }

    private async Task<string> FetchManifestJsonAsync()
    {
        string feed = mSettings.UpdateFeedUrl.Trim();
        if (IsHttp(feed))
        {
            // The manifest names the package and its sha256, so it is read over https; plain http only from this PC.
            if (!feed.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && !new Uri(feed).IsLoopback)
                throw new InvalidOperationException("the update feed is not https (" + feed + ")");
            using var timeout = new CancellationTokenSource(ManifestTimeout);
            return await sHttpClient.GetStringAsync(feed, timeout.Token);
        }

        string manifestPath = Directory.Exists(feed) ? Path.Combine(feed, "agent.json") : feed;
        return await File.ReadAllTextAsync(manifestPath);
    }

    private async Task<byte[]> FetchZipBytesAsync(string zipUrl)
    {
        string feed = mSettings.UpdateFeedUrl.Trim();
        if (IsHttp(zipUrl)) return await sHttpClient.GetByteArrayAsync(zipUrl);

        // Relative zipUrl resolves against the feed location.
        if (IsHttp(feed))
        {
            var absolute = new Uri(new Uri(feed), zipUrl);
            return await sHttpClient.GetByteArrayAsync(absolute);
        }

        string feedFolder = Directory.Exists(feed) ? feed : (Path.GetDirectoryName(feed) ?? ".");
        string localPath = Path.IsPathRooted(zipUrl) ? zipUrl : Path.Combine(feedFolder, zipUrl);
        return await File.ReadAllBytesAsync(localPath);
    }

    private static bool IsHttp(string? value) =>
        value is not null
        && (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Self-containment gate for the staged package (null = it is self-contained; otherwise why it
    /// is not, for the log). Requires bundled runtime files and a runtimeconfig.json that lists
    /// included frameworks.
    /// </summary>
    internal static string? DescribeNotSelfContained(string stagedFolder)
    {
        try
        {
            bool hasCoreclr = File.Exists(Path.Combine(stagedFolder, "coreclr.dll"));
            bool hasHostfxr = File.Exists(Path.Combine(stagedFolder, "hostfxr.dll"));
            if (!hasCoreclr || !hasHostfxr) return "no-bundled-runtime";

            // runtimeOptions.includedFrameworks exists only in self-contained builds.
            string runtimeConfigPath = Path.Combine(stagedFolder, "LORVIDEX.Agent.runtimeconfig.json");
            if (!File.Exists(runtimeConfigPath)) return "no-runtimeconfig";
            using var doc = JsonDocument.Parse(File.ReadAllText(runtimeConfigPath));
            if (!doc.RootElement.TryGetProperty("runtimeOptions", out JsonElement runtimeOptions)
                || !runtimeOptions.TryGetProperty("includedFrameworks", out JsonElement includedFrameworks)
                || includedFrameworks.ValueKind != JsonValueKind.Array
                || includedFrameworks.GetArrayLength() == 0)
            {
                return "runtimeconfig-framework-dependent";
            }

            return null;
        }
        catch (Exception ex)
        {
            return "unreadable-" + ex.GetType().Name;
        }
    }

    /// <summary>
    /// Why staging is blocked for this package's sha (null = not blocked). A sha marked
    /// "permanent" in the rejected-updates log is never staged again; after
    /// <see cref="MaxSwapAttemptsPerZip"/> failed swaps it is blocked as well. After fewer failures
    /// it is retried only once <see cref="SwapRetryDelay"/> has elapsed since the log file's last write.
    /// </summary>
    internal static string? DescribeRetryBlock(string updateRoot, string sha256, DateTime utcNow)
    {
        try
        {
            string rejectedPath = Path.Combine(updateRoot, RejectedUpdatesFileName);
            if (!File.Exists(rejectedPath)) return null;

            int attempts = 0;
            foreach (string line in File.ReadAllLines(rejectedPath))
            {
                string[] fields = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length == 0 || !string.Equals(fields[0], sha256.Trim(), StringComparison.OrdinalIgnoreCase)) continue;

                if (fields.Length > 1 && string.Equals(fields[1], "permanent", StringComparison.OrdinalIgnoreCase))
                    return "previously-rejected";
                attempts++;
            }

            if (attempts >= MaxSwapAttemptsPerZip) return $"swap-failed-{attempts}-times";
            if (attempts > 0)
            {
                DateTime nextRetryUtc = File.GetLastWriteTimeUtc(rejectedPath).Add(SwapRetryDelay);
                if (utcNow < nextRetryUtc)
                    return $"swap-failed-retry-after-{nextRetryUtc:yyyy-MM-ddTHH:mmZ}";
            }
            return null;
        }
        catch
        {
            return null;
        }
    }

    private static void RecordBadPackage(string updateRoot, string sha256, string reason)
    {
        try
        {
            Directory.CreateDirectory(updateRoot);
            File.AppendAllText(Path.Combine(updateRoot, RejectedUpdatesFileName), $"{sha256.Trim()} permanent {reason}\r\n");
        }
        catch
        {
            /* best-effort guard */
        }
    }

    private static void TryDeleteFile(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { /* best-effort cleanup */ }
    }

    private static Version? TryReadStagedAgentVersion(string stagedFolder)
    {
        try
        {
            return System.Reflection.AssemblyName.GetAssemblyName(
                Path.Combine(stagedFolder, "LORVIDEX.Agent.dll")).Version;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Written on EVERY start: the swap script waits for this marker to confirm that the new
    /// binary came up.
    /// </summary>
    public static async Task WriteStartedMarkerAsync(string dataRoot, IDiagnosticsSink log)
    {
        try
        {
            string updateRoot = Path.Combine(dataRoot, "update");
            Directory.CreateDirectory(updateRoot);
            await File.WriteAllTextAsync(
                Path.Combine(updateRoot, StartedMarkerFileName),
                $"version={CurrentAgentVersion}\r\npid={Environment.ProcessId}\r\nutc={DateTime.UtcNow:o}\r\n");
        }
        catch (Exception ex)
        {
            await log.AppendAsync("AgentUpdate", "stage=started-marker outcome=write-failed", ex);
        }
    }

    /// <summary>The trimmed content of data/update/last-swap-outcome.txt, or null (never swapped).</summary>
    public static string? TryReadLastSwapOutcome(string dataRoot)
    {
        try
        {
            string path = Path.Combine(dataRoot, "update", LastSwapOutcomeFileName);
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Writes the detached swap script. Flow: wait for this pid to exit → mirror the install folder
    /// into <c>update/previous</c> as the rollback copy → mirror the staged folder over the install
    /// → remove staged folders and downloaded zips → run the new exe's status check → start the
    /// agent and wait for its started marker → check it is still alive → on any failure, mirror the
    /// backup back, record the sha in rejected-updates and start the agent again. robocopy exit
    /// codes of 8 or more are treated as failures. Every step is logged to update\apply-update.log.
    /// </summary>
    private string WriteSwapScript(string updateRoot, string stagedFolder, Version targetVersion, string sha256)
    {
        string scriptPath = Path.Combine(updateRoot, "apply-update.cmd");
        string previousFolder = ForCmd(Path.Combine(updateRoot, "previous"));
        string outcomeFile = ForCmd(Path.Combine(updateRoot, LastSwapOutcomeFileName));
        string rejectedFile = ForCmd(Path.Combine(updateRoot, RejectedUpdatesFileName));
        string startedMarker = ForCmd(Path.Combine(updateRoot, StartedMarkerFileName));
        string logFile = ForCmd(Path.Combine(updateRoot, "apply-update.log"));
        string stagedParent = ForCmd(Path.GetDirectoryName(stagedFolder) ?? stagedFolder);
        string zipGlob = ForCmd(Path.Combine(updateRoot, "agent-*.zip"));
        string installFolder = ForCmd(mInstallFolder);
        string stagedForCmd = ForCmd(stagedFolder);
        string newExe = ForCmd(Path.Combine(mInstallFolder, "LORVIDEX.Agent.exe"));
        string supervisionFolder = Path.GetDirectoryName(mInstallFolder) ?? mInstallFolder;
        string startScript = ForCmd(Path.Combine(supervisionFolder, "scripts", "Start-Agent.ps1"));
        string runFolder = ForCmd(Path.Combine(supervisionFolder, "run", "agent.pid"));
        int agentPid = Environment.ProcessId;
        string log = $">>\"{logFile}\" echo %date% %time% ";

        List<string> lines =
        [
            "@echo off",
            "setlocal",
            $"rem LORVIDEX.Agent self-update swap to {targetVersion} (generated {DateTime.UtcNow:o})",
            $"{log}start target={targetVersion} waiting-for-pid={agentPid}",
            ":waitloop",
            $"tasklist /FI \"PID eq {agentPid}\" 2>nul | find \"{agentPid}\" >nul",
            "if not errorlevel 1 (",
            "  call :pause",
            "  goto waitloop",
            ")",
            $"del /f /q \"{startedMarker}\" >nul 2>&1",
            $"robocopy \"{installFolder}\" \"{previousFolder}\" /MIR /R:3 /W:2 /NP /NFL /NDL >nul",
            "set RC=%errorlevel%",
            $"{log}backup robocopy=%RC%",
            "if %RC% geq 8 (",
            "  rem No complete rollback copy: leave the install untouched, restart it, retry later.",
            $"  >>\"{rejectedFile}\" echo {sha256} swap-failed backup-failed",
            $"  >\"{outcomeFile}\" echo backup-failed target={targetVersion}",
            "  goto restart",
            ")",
            $"robocopy \"{stagedForCmd}\" \"{installFolder}\" /MIR /R:3 /W:2 /NP /NFL /NDL >nul",
            "set RC=%errorlevel%",
            $"{log}install robocopy=%RC%",
            "if %RC% geq 8 (",
            "  set \"REASON=copy-failed\"",
            "  goto rollback",
            ")",
            "rem The new version is in place and previous\\ holds the rollback copy: every staged",
            "rem copy and downloaded zip is now dead weight (~200 MB each; older swap scripts never",
            "rem removed theirs).",
            $"rd /s /q \"{stagedParent}\" >nul 2>&1",
            $"del /f /q \"{zipGlob}\" >nul 2>&1",
            "rem The new exe must run at all (read-only status, exits at once). The errorlevel is",
            "rem compared as a string on purpose: a missing .NET runtime exits 0x80008083, which is",
            "rem negative, and 'if errorlevel 1' is false for negative codes.",
            $"\"{newExe}\" --status-json >nul 2>&1",
            "set RC=%errorlevel%",
            $"{log}status-check exit=%RC%",
            "if not \"%RC%\"==\"0\" (",
            "  set \"REASON=status-check-failed\"",
            "  goto rollback",
            ")",
            "call :startagent",
            "rem Wait for the new version's started marker: 60 rounds, 2-3 s each.",
            "set /a TRIES=0",
            ":waitstarted",
            $"findstr /x /c:\"version={targetVersion}\" \"{startedMarker}\" >nul 2>&1",
            "if not errorlevel 1 goto started",
            "set /a TRIES+=1",
            "if %TRIES% geq 60 (",
            "  set \"REASON=no-start-marker\"",
            "  goto stopnew",
            ")",
            "call :pause",
            "goto waitstarted",
            ":started",
            "rem Still alive ~10 s after starting? (catches a crash in the first heartbeat)",
            "set \"NEWPID=\"",
            $"for /f \"tokens=2 delims==\" %%p in ('findstr /b /c:\"pid=\" \"{startedMarker}\"') do set \"NEWPID=%%p\"",
            $"{log}started pid=%NEWPID% rounds=%TRIES%",
            "call :pause",
            "call :pause",
            "call :pause",
            "call :pause",
            "if not defined NEWPID goto swapped",
            "tasklist /FI \"PID eq %NEWPID%\" 2>nul | find \"%NEWPID%\" >nul",
            "if errorlevel 1 (",
            "  set \"REASON=exited-after-start\"",
            "  goto rollback",
            ")",
            ":swapped",
            $">\"{outcomeFile}\" echo swapped target={targetVersion}",
            $"{log}swapped",
            "exit /b 0",
            ":stopnew",
            "rem The new agent never reported in: stop it (only if that pid is still an agent).",
            "set \"NEWPID=\"",
            $"if exist \"{runFolder}\" set /p NEWPID=<\"{runFolder}\"",
            "if defined NEWPID taskkill /F /FI \"PID eq %NEWPID%\" /FI \"IMAGENAME eq LORVIDEX.Agent.exe\" >nul 2>&1",
            "call :pause",
            ":rollback",
            $"robocopy \"{previousFolder}\" \"{installFolder}\" /MIR /R:3 /W:2 /NP /NFL /NDL >nul",
            "set RC=%errorlevel%",
            $"{log}rollback reason=%REASON% robocopy=%RC%",
            $">>\"{rejectedFile}\" echo {sha256} swap-failed %REASON%",
            $">\"{outcomeFile}\" echo rolled-back target={targetVersion} reason=%REASON% rollbackCopy=%RC%",
            $"rd /s /q \"{stagedParent}\" >nul 2>&1",
            $"del /f /q \"{zipGlob}\" >nul 2>&1",
            ":restart",
            "call :startagent",
            "exit /b 0",
            ":startagent",
            $"if not exist \"{startScript}\" goto barestart",
            "set \"IGNORE=\"",
            $"findstr /C:\"IgnoreAlreadyRunning\" \"{startScript}\" >nul",
            "if not errorlevel 1 set \"IGNORE=-IgnoreAlreadyRunning\"",
            $"powershell.exe -NoProfile -WindowStyle Hidden -ExecutionPolicy Bypass -File \"{startScript}\" %IGNORE%",
            log + "start-agent exit=%errorlevel%",
            "exit /b 0",
            ":barestart",
            log + "start-agent bare-exe (no scripts folder)",
            $"start \"\" /min \"{newExe}\"",
            "exit /b 0",
            ":pause",
            "ping -n 3 127.0.0.1 >nul 2>&1",
            "timeout /t 1 /nobreak >nul 2>&1",
            "exit /b 0",
            ""
        ];

        // When anything non-ASCII is in the script, switch cmd to UTF-8 with chcp; the file is
        // written as UTF-8 without BOM.
        if (lines.Any(line => line.Any(c => c > 127)))
        {
            lines.Insert(1, "chcp 65001 >nul");
        }

        File.WriteAllText(scriptPath, string.Join("\r\n", lines));
        return scriptPath;
    }

    /// <summary>
    /// Spell a path for a CMD script, replacing the LocalApplicationData root with
    /// <c>%LOCALAPPDATA%</c>, so a localized, non-ASCII folder name never passes through cmd's
    /// codepage decoding. An unset or percent-containing root falls back to the literal path.
    /// </summary>
    internal static string ForCmd(string path)
    {
        string? localRoot = Environment.GetEnvironmentVariable("LOCALAPPDATA");
        if (string.IsNullOrEmpty(localRoot) || localRoot.Contains('%')) return path;

        localRoot = localRoot.TrimEnd('\\');
        if (path.Equals(localRoot, StringComparison.OrdinalIgnoreCase)) return "%LOCALAPPDATA%";
        if (!path.StartsWith(localRoot + "\\", StringComparison.OrdinalIgnoreCase)) return path;

        return "%LOCALAPPDATA%" + path.Substring(localRoot.Length);
    }
}
