using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Diagnostics;
using LORVIDEX.Core.Net;

namespace LORVIDEX.Agent;

// Publishes the network facts this agent reads, so the dashboard can show
// them and the router gate can use them.
//
// Two destinations, tried independently so neither blocks the other:
//   1. LocalState - of every installed dashboard.
//   2. <DataRoot>\status.
// Failing to write one must not stop the other, and neither may abort the loop
// that re-reads the network.
internal sealed class NetworkFactsPublisher
{
    public static readonly TimeSpan NameCheckEvery = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan Settle = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan NameCheckTimeout = TimeSpan.FromSeconds(20);

    // The running publisher, so the keep-address watcher can ask it to
    // refresh.
    public static NetworkFactsPublisher? Current { get; private set; }
    public NetworkFacts? Latest { get; private set; }

    // Wakes the loop early when the network changes or a keep-address run
    // finishes, so the facts are re-read and republished within seconds
    // rather than at the next routine cycle.
    private readonly SemaphoreSlim changed = new(0, 1);

    private Task<PcNameCheckResult?>? nameCheckInFlight;
    private NetworkFacts? nameCheckFor;
    private readonly FileDiagnosticsLog log;
    private readonly string dataRoot;

    // The most recent name check result. It is published only while the
    // address it was made for is still the current one.
    private PcNameCheckResult? lastNameCheck;
    private string? lastSignature;

    public NetworkFactsPublisher(FileDiagnosticsLog log, string dataRoot)
    {
        this.log = log;
        this.dataRoot = dataRoot;
    }

    public void RequestRefresh()
    {
        // A Release while one is already pending has nothing to add - the
        // loop will re-read the moment it wakes - so the full count is not an
        // error here.
        try { changed.Release(); } catch (SemaphoreFullException) { }
    }

    public async Task RunLoopAsync(CancellationToken cancellationToken)
    {
        Current = this;

        // The address change event only wakes the loop early; the poll still
        // runs for whatever the event does not report.
        NetworkAddressChangedEventHandler onChange = (_, _) => this.RequestRefresh();
        try { NetworkChange.NetworkAddressChanged += onChange; }
        catch { /* no stack to watch on this host; the poll still runs */ }

        try
        {
        Task? wake = null;
        while (!cancellationToken.IsCancellationRequested)
        {
            await PublishOnceAsync();

            try
            {
                // Keep one waiter alive across iterations, so a timeout does
                // not leave a second consumer of the same release.
                wake ??= changed.WaitAsync(cancellationToken);
                var timeout = Task.Delay(NetworkFacts.AgentRefresh, cancellationToken);
                var woken = await Task.WhenAny(wake, timeout) == wake;

                if (woken)
                {
                    await wake;
                    wake = null;

                    // The adapter reports its new addressing a beat after the
                    // change; reading immediately would republish the old
                    // facts.
                    await Task.Delay(Settle, cancellationToken);
                }

                cancellationToken.ThrowIfCancellationRequested();
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
        }
        finally
        {
            try { NetworkChange.NetworkAddressChanged -= onChange; } catch { }
        }
    }

    private async Task PublishOnceAsync()
    {
        try
        {
            var facts = await Task.Run(() => NetworkFactsReader.Read(false));

            // Read the same file the keep-address watcher reads, so both agree
            // about whether a fix is in place.
            var fixedState = KeepAddressLauncher.ReadState(this.dataRoot);
            facts.FixedByDradeZa = fixedState is not null && fixedState.Matches(facts);

            var previous = this.Latest;
            var addressMoved = previous is null
                || !NetworkFacts.SameIpv4(previous.Ipv4, facts.Ipv4);

            // The name check runs on its own cadence, off the critical path,
            // against the address this agent just read. When the address is
            // gone or has moved, the published result clears.
            facts.NameCheck = facts.Ipv4 is not null && !addressMoved
                ? this.lastNameCheck
                : null;
            if (addressMoved)
            {
                this.lastNameCheck = null;
            }
            this.Latest = facts;

            var published = await this.WriteEverywhereAsync(facts.ToJson());

            if (  facts.Ipv4 is not null
              && (this.lastNameCheck is null || addressMoved
                  || DateTimeOffset.UtcNow - this.lastNameCheck.CheckedAtUtc >= NameCheckEvery)
              && (this.nameCheckInFlight is null || this.nameCheckInFlight.IsCompleted))
            {
                var forCheck = facts;
                this.nameCheckFor = forCheck;
                this.nameCheckInFlight = Task.Run(() => NetworkFactsReader.CheckNames(forCheck));
            }

            // Wait a while for the check, so its result goes out with this
            // publication; a check still running is picked up on a later
            // round.
            var nameWaitActive = this.nameCheckInFlight is not null;
            if (nameWaitActive)
            {
                nameWaitActive = await Task.WhenAny(
                    this.nameCheckInFlight!, Task.Delay(NameCheckTimeout)) == this.nameCheckInFlight;
            }
            if (nameWaitActive)
            {
                var done = this.nameCheckInFlight!.Result;
                this.nameCheckInFlight = null;

                // Only while no newer publication has replaced these facts.
                if (done is not null && ReferenceEquals(this.Latest, facts)
                    && this.nameCheckFor is not null
                    && NetworkFacts.SameIpv4(this.nameCheckFor.Ipv4, facts.Ipv4))
                {
                    this.lastNameCheck = done;
                    facts.NameCheck = done;
                    published = await this.WriteEverywhereAsync(facts.ToJson());
                }
            }

            var signature = facts.Signature();
            if (!string.Equals(signature, this.lastSignature, StringComparison.Ordinal))
            {
                this.lastSignature = signature;

                await this.log.AppendAsync(
                    "NetworkFacts",
                    $"stage=changed ipv4={facts.Ipv4 ?? "(none)"} source={facts.AddressSource ?? "unknown"} " +
                        $"mac={facts.Mac ?? "(none)"} gateway={facts.Gateway ?? "(none)"} " +
                        $"dns={string.Join(",", facts.Dns)} card={facts.AdapterName ?? "(none)"} index={facts.InterfaceIndex?.ToString() ?? "(none)"} " +
                        $"membership={facts.MembershipKind ?? "unknown"}:{facts.MembershipName ?? string.Empty} " +
                        $"nameCheck={facts.NameCheck?.Verdict ?? "not-checked"}:{facts.NameCheck?.Name ?? string.Empty}=" +
                        $"{string.Join(",", facts.NameCheck?.Addresses ?? new System.Collections.Generic.List<string>())} " +
                        $"fixedByDradeZa={facts.FixedByDradeZa} packages={published}");
            }
        }
        catch (Exception exception)
        {
            await this.log.AppendAsync(
                "NetworkFacts",
                $"stage=publish outcome=error type={exception.GetType().Name} message={exception.Message}");
        }
    }

    private async Task<int> WriteEverywhereAsync(string json)
    {
        var published = 0;

        // Every installed dashboard's LocalState, not just the first one
        // found.
        foreach (var local in AgentAppLocalStatePublisher.EnumerateAppLocalStateFolders())
        {
            if (await TryWriteAsync(Path.Combine(local, "unified-imaging", "agent-status"), json))
            {
                published++;
            }
        }

        await TryWriteAsync(Path.Combine(this.dataRoot, "status"), json);

        return published;
    }

    private static async Task<bool> TryWriteAsync(string folder, string json)
    {
        try
        {
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "network-facts.json");
            var temp = path + ".tmp";

            await File.WriteAllTextAsync(temp, json);
            File.Move(temp, path, true);
            return true;
        }
        catch
        {
            // An unwritable destination is skipped, not reported.
            return false;
        }
    }
}
