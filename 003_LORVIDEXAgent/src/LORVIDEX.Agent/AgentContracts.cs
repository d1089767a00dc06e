/*
 * Declares the internal contracts for supervising a client app: reading its health from a local
 * state path, resolving and observing its package, and activating or launching it by app user
 * model id.
 */
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Hosting;

namespace LORVIDEX.Agent;

internal interface IClientHealthReader
{
    Task<ClientHealthReadResult> ReadAsync(string localStatePath);
}

internal interface IClientProcessObserver
{
    ClientProcessObservation Observe(ClientPackageLocation package);
}

internal interface IClientActivationService
{
    Task<ClientActivationResult> ActivateAsync(string appUserModelId, CancellationToken cancellationToken);
}

internal interface IClientLauncher
{
    Task<string> TryLaunchAsync(string appUserModelId);
}

internal interface IClientPackageLocator
{
    /// <summary>
    /// The location resolved here is the same type that IClientProcessObserver.Observe takes, so
    /// resolution comes before observation.
    /// </summary>
    Task<ClientPackageLocation> ResolveAsync(ClientSupervisionSettings settings);
}
