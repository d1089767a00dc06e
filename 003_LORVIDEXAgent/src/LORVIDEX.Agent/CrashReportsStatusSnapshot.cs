namespace LORVIDEX.Agent;

/// <summary>
/// The crash-report bucket of the status snapshot: the LocalDumps state word the app's card reads
/// (CrashReportsSetupAgentChannel: "on", "off", "off-by-parent", ...).
/// </summary>
internal sealed class CrashReportsStatusSnapshot
{
    public string? LocalDumps { get; set; }
}
