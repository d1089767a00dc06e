using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using LORVIDEX.Core.Auth;
using LORVIDEX.Core.Diagnostics;

namespace LORVIDEX.Agent;

/// <summary>
/// Imports the app's pairing hand-off from <c>unified-imaging\agent-pairing\</c> in every app LocalState:
/// <list type="bullet">
/// <item><c>session-request.json</c> {"RefreshToken", "Account"}: the signed-in session, saved to the agent's token store;</item>
/// <item><c>logout-request.json</c>: the app signed out, the stored session is cleared;</item>
/// <item><c>update-check-request.json</c>: the app asks the agent to check for an update now.</item>
/// </list>
/// Session and logout requests are applied in the order <see cref="AgentSessionSignalPlanner"/> gives
/// (a session request written no later than the newest logout is superseded and only removed). Each file
/// is removed before it takes effect, so it is imported once; one that cannot be removed stays and is
/// not applied. A file that cannot be read is left for the next poll; one that reads but says nothing
/// usable is removed.
/// </summary>
internal sealed class PairingSignalImporter
{
    public static readonly string PairingRelativeFolder = Path.Combine("unified-imaging", "agent-pairing");
    public const string SessionRequestFileName = "session-request.json";
    public const string LogoutRequestFileName = "logout-request.json";
    public const string UpdateCheckRequestFileName = "update-check-request.json";

    private readonly ITokenStore tokenStore;
    private readonly FileDiagnosticsLog log;
    private readonly Func<IEnumerable<string>> localStateFolders;

    public PairingSignalImporter(ITokenStore tokenStore, FileDiagnosticsLog log)
        : this(tokenStore, log, AgentAppLocalStatePublisher.EnumerateAppLocalStateFolders)
    {
    }

    internal PairingSignalImporter(ITokenStore tokenStore, FileDiagnosticsLog log, Func<IEnumerable<string>> localStateFolders)
    {
        this.tokenStore = tokenStore;
        this.log = log;
        this.localStateFolders = localStateFolders;
    }

    /// <summary>
    /// Names and write times of the hand-off files waiting now, or null when there are none; the
    /// heartbeat's poll slices import early once per signature (PairingHandoffPollPlanner).
    /// </summary>
    public string PendingSignature()
    {
        var pending = EnumerateHandoffFiles()
            .Select(path => path + "@" + LastWriteTicks(path))
            .OrderBy(entry => entry, StringComparer.Ordinal)
            .ToList();
        return pending.Count == 0 ? null : string.Join("|", pending);
    }

    public async Task<PairingSignalImportResult> ImportAsync()
    {
        var result = new PairingSignalImportResult();
        var signals = new List<AgentSessionSignal>();
        var updateChecks = new List<string>();
        foreach (var path in EnumerateHandoffFiles())
        {
            var name = Path.GetFileName(path);
            if (name == UpdateCheckRequestFileName) updateChecks.Add(path);
            else signals.Add(new AgentSessionSignal(
                name == LogoutRequestFileName ? AgentSessionSignalKind.LogoutRequest : AgentSessionSignalKind.SessionRequest,
                path, LastWriteTicks(path)));
        }

        var plan = AgentSessionSignalPlanner.Plan(signals);
        foreach (var superseded in plan.SupersededPairingHandoffs)
        {
            var removed = TryDelete(superseded.Path);
            await log.AppendAsync("Pairing", $"stage=import kind=session outcome=superseded-by-logout removed={removed} path={superseded.Path}");
        }

        foreach (var signal in plan.ApplyOrder)
        {
            if (signal.Kind == AgentSessionSignalKind.LogoutRequest)
            {
                if (!await SpendAsync(signal.Path, "logout")) continue;
                try { await tokenStore.ClearAsync(); }
                catch (DirectoryNotFoundException) { }
                result.ImportedAccount = null;
                result.LogoutApplied = true;
                await log.AppendAsync("Pairing", "stage=import kind=logout outcome=applied");
                continue;
            }

            string text;
            try { text = await File.ReadAllTextAsync(signal.Path); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Being written, or locked: the next poll reads it again.
                await log.AppendAsync("Pairing", $"stage=import kind=session outcome=unreadable path={signal.Path}", exception);
                continue;
            }

            string refreshToken = null;
            string account = null;
            try
            {
                using var document = JsonDocument.Parse(text);
                if (document.RootElement.ValueKind == JsonValueKind.Object)
                {
                    refreshToken = ReadString(document.RootElement, "RefreshToken");
                    account = ReadString(document.RootElement, "Account");
                }
            }
            catch (JsonException)
            {
            }

            if (!await SpendAsync(signal.Path, "session")) continue;
            if (string.IsNullOrWhiteSpace(refreshToken))
            {
                await log.AppendAsync("Pairing", "stage=import kind=session outcome=invalid detail=no-refresh-token");
                continue;
            }

            await tokenStore.PersistRefreshTokenAsync(refreshToken, account);
            result.ImportedAccount = account ?? string.Empty;
            await log.AppendAsync("Pairing", $"stage=import kind=session outcome=imported account={account ?? "(none)"}");
        }

        foreach (var path in updateChecks)
        {
            if (!await SpendAsync(path, "update-check")) continue;
            result.UpdateCheckRequested = true;
            await log.AppendAsync("Pairing", "stage=import kind=update-check outcome=requested");
        }

        return result;
    }

    private IEnumerable<string> EnumerateHandoffFiles()
    {
        IEnumerable<string> folders;
        try { folders = localStateFolders().ToList(); }
        catch { yield break; }
        foreach (var localState in folders)
        {
            foreach (var name in new[] { SessionRequestFileName, LogoutRequestFileName, UpdateCheckRequestFileName })
            {
                var path = Path.Combine(localState, PairingRelativeFolder, name);
                if (File.Exists(path)) yield return path;
            }
        }
    }

    /// <summary>Removes the hand-off before it takes effect; false (and logged) when it stays.</summary>
    private async Task<bool> SpendAsync(string path, string kind)
    {
        if (TryDelete(path)) return true;
        await log.AppendAsync("Pairing", $"stage=import kind={kind} outcome=not-removed detail=left-for-next-poll path={path}");
        return false;
    }

    private static string ReadString(JsonElement root, string name)
    {
        return root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    private static long LastWriteTicks(string path)
    {
        try { return File.GetLastWriteTimeUtc(path).Ticks; }
        catch { return 0; }
    }

    private static bool TryDelete(string path)
    {
        try { File.Delete(path); return !File.Exists(path); }
        catch { return false; }
    }
}
