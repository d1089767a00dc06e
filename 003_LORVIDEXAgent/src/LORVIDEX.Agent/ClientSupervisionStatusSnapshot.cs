using System;
using System.IO;
using System.Text.Json;

namespace LORVIDEX.Agent;

/// <summary>
/// The supervision bucket of the status snapshot, in the shape the app's AgentStatusService and
/// Core's ClientSupervisionAgentFacts read. The supervision loop writes it to
/// <c>status/client-supervision-status.json</c>; the heartbeat reads the latest one back.
/// </summary>
internal sealed class ClientSupervisionStatusSnapshot
{
    public bool Enabled { get; set; }
    public string? Mode { get; set; }
    public string? State { get; set; }
    public string? ReasonCode { get; set; }
    public bool PackageInstalled { get; set; }
    public string? PackageCompatibility { get; set; }
    public string? PackageReasonCode { get; set; }
    public DateTimeOffset ObservedAtUtc { get; set; }

    public static string GetSnapshotPath(string dataRoot)
    {
        return Path.Combine(dataRoot, "status", "client-supervision-status.json");
    }

    public static ClientSupervisionStatusSnapshot? TryReadLatest(string dataRoot)
    {
        try
        {
            var path = GetSnapshotPath(dataRoot);
            return File.Exists(path) ? JsonSerializer.Deserialize<ClientSupervisionStatusSnapshot>(File.ReadAllText(path)) : null;
        }
        catch
        {
            return null;
        }
    }
}
