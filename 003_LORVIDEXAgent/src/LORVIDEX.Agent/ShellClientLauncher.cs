using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace LORVIDEX.Agent;

/// <summary>
/// Launches the client through its registered application user model identifier.
/// A null return indicates that shell activation was submitted.
/// </summary>
internal sealed class ShellClientLauncher : IClientLauncher
{
    public Task<string> TryLaunchAsync(string appUserModelId)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(appUserModelId)) return Task.FromResult<string>("no-aumid");
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = "shell:AppsFolder\\" + appUserModelId,
                UseShellExecute = true
            });
            return Task.FromResult<string>(null);
        }
        catch (Exception first)
        {
            return Task.FromResult<string>(first.GetType().Name + ": " + first.Message);
        }
    }
}
