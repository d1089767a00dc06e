/*
 * Launches a packaged app by its AppUserModelID through explorer's shell:AppsFolder path and
 * reports the result as a flag and an outcome code.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace LORVIDEX.Agent;

internal sealed class ClientActivationResult
{
    public bool Requested { get; set; }

    public string? OutcomeCode { get; set; }
}

internal sealed class ShellClientActivationService : IClientActivationService
{
    public Task<ClientActivationResult> ActivateAsync(string appUserModelId, CancellationToken cancellationToken)
    {
        // Cancellation is checked once, before anything starts, and throws synchronously rather
        // than returning a faulted task.
        cancellationToken.ThrowIfCancellationRequested();

        if (string.IsNullOrWhiteSpace(appUserModelId))
        {
            return Task.FromResult(new ClientActivationResult
            {
                Requested = false,
                OutcomeCode = "aumid-missing"
            });
        }

        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"shell:AppsFolder\\{appUserModelId}",
                UseShellExecute = true
            };

            using var process = Process.Start(startInfo);
            // Requested reflects only that a process handle came back from the start call, not
            // that the app itself opened. The handle is disposed when the method returns.
            var requested = process is not null;
            return Task.FromResult(new ClientActivationResult
            {
                Requested = requested,
                OutcomeCode = requested ? "activation-requested" : "activation-not-requested"
            });
        }
        catch
        {
            // Any exception from building or starting the process becomes "activation-failed"
            // instead of propagating to the caller.
            return Task.FromResult(new ClientActivationResult
            {
                Requested = false,
                OutcomeCode = "activation-failed"
            });
        }
    }
}
