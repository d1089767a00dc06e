using System;
using System.Net;
using LORVIDEX.Core.Diagnostics;
using Microsoft.Win32;

namespace LORVIDEX.Agent;

/// <summary>
/// The PC's identity as the status snapshot carries it (the app reads TeamViewerClientId,
/// MachineGuid and HostName). A value that cannot be read is left empty, never an error.
/// </summary>
internal sealed class PcIdentitySnapshot
{
    public string? TeamViewerClientId { get; set; }
    public string? MachineGuid { get; set; }
    public string? HostName { get; set; }
}

internal static class PcIdentityReader
{
    private static PcIdentitySnapshot? latest;

    /// <summary>Read once per run; the values change only with a reinstall or a rename.</summary>
    public static PcIdentitySnapshot Latest() => latest ??= new PcIdentitySnapshot
    {
        TeamViewerClientId = PcIdentity.FormatTeamViewerClientId(
            ReadLocalMachine(PcIdentity.TeamViewerKey, PcIdentity.TeamViewerClientIdValue)
            ?? ReadLocalMachine(PcIdentity.TeamViewerKey32, PcIdentity.TeamViewerClientIdValue)),
        MachineGuid = ReadLocalMachine(PcIdentity.MachineGuidKey, PcIdentity.MachineGuidValue) as string ?? string.Empty,
        HostName = AgentHostName()
    };

    private static object? ReadLocalMachine(string keyPath, string valueName)
    {
        try
        {
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hive.OpenSubKey(keyPath, false);
            return key?.GetValue(valueName);
        }
        catch
        {
            return null;
        }
    }

    private static string AgentHostName()
    {
        try
        {
            return Dns.GetHostName();
        }
        catch
        {
            return Environment.MachineName;
        }
    }
}
