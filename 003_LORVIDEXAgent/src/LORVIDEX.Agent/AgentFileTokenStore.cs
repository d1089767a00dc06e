using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using LORVIDEX.Core.Auth;

namespace LORVIDEX.Agent;

/// <summary>
/// The agent's paired session: the refresh token and the account it belongs to, kept in
/// <c>auth/agent-session.json</c> under the agent's per-user data root.
/// </summary>
internal sealed class AgentFileTokenStore : ITokenStore
{
    private readonly string mPath;

    public AgentFileTokenStore(string dataRoot)
    {
        mPath = Path.Combine(dataRoot, "auth", "agent-session.json");
    }

    public async Task<string?> TryReadRefreshTokenAsync() => (await TryReadAsync())?.RefreshToken;

    public async Task<string?> TryReadAccountHintAsync() => (await TryReadAsync())?.AccountHint;

    public async Task PersistRefreshTokenAsync(string refreshToken, string accountHint)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(mPath)!);
        var temporary = mPath + ".tmp";
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(new StoredSession { RefreshToken = refreshToken, AccountHint = accountHint }));
        File.Move(temporary, mPath, true);
    }

    public Task ClearAsync()
    {
        File.Delete(mPath);
        return Task.CompletedTask;
    }

    private async Task<StoredSession?> TryReadAsync()
    {
        try
        {
            return File.Exists(mPath) ? JsonSerializer.Deserialize<StoredSession>(await File.ReadAllTextAsync(mPath)) : null;
        }
        catch
        {
            return null;
        }
    }

    private sealed class StoredSession
    {
        public string? RefreshToken { get; set; }
        public string? AccountHint { get; set; }
    }
}
