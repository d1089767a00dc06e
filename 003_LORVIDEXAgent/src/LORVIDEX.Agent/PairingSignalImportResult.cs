namespace LORVIDEX.Agent;

internal sealed class PairingSignalImportResult
{
    public string? ImportedAccount { get; set; }
    public bool LogoutApplied { get; set; }
    public bool UpdateCheckRequested { get; set; }

    /// <summary>True when any of the three was actually carried out.</summary>
    public bool AnySignalApplied => LogoutApplied || UpdateCheckRequested || ImportedAccount is not null;
}
