/*
 * Builds a point-in-time status report for the agent and stores it as indented JSON. The report
 * covers the version, PC identity, watch-folder ingest counters, DICOM listener settings and
 * counters, the retained repository, client supervision, auto sign-in and crash reports.
 * WriteAsync calls Create, writes the result to dataRoot/status/agent-status.json, then hands the
 * same JSON text to AgentAppLocalStatePublisher. TryReadLatest reads that file back and replaces
 * its client-supervision section with the separately stored latest one when available. One options
 * object is used for writing, reading and ToJson, so all three share the same format.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using LORVIDEX.Core.Hosting;

namespace LORVIDEX.Agent;

internal sealed class AgentStatusSnapshot
{
    /// <summary>
    /// Enums are written as their names, and null properties are left out, so an AutoSignIn or
    /// CrashReports that was passed as null is absent from the file.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// During deserialization this default is overwritten only if the JSON contains SchemaVersion,
    /// so a file without it reads back as "2".
    /// </summary>
    public string SchemaVersion { get; set; } = "2";

    /// <summary>
    /// The initializer runs for every new instance, including ones built during deserialization,
    /// where a Capabilities array in the JSON then replaces it. The order is fixed: share, auto
    /// sign-in, crash reports, keep address.
    /// </summary>
    public string[] Capabilities { get; set; } =
        ShareSetupLauncher.Capabilities()
            .Concat(AutoSignInSetupLauncher.Capabilities())
            .Concat(CrashReportsSetupLauncher.Capabilities())
            .Concat(KeepAddressLauncher.Capabilities())
            .ToArray();
    public string AgentVersion { get; set; }
    public PcIdentitySnapshot PcIdentity { get; set; }
    public DateTimeOffset CapturedAtUtc { get; set; }
    public string DataRoot { get; set; }
    public string DiagnosticsPath { get; set; }
    public int HeartbeatCount { get; set; }
    public bool RunOnce { get; set; }
    public string AuthStatus { get; set; }
    public AgentIngestStatusSnapshot Ingest { get; set; }
    public AgentDicomStatusSnapshot Dicom { get; set; }
    public AgentRetainedRepositoryStatus RetainedRepository { get; set; }
    public ClientSupervisionStatusSnapshot ClientSupervision { get; set; }
    public AutoSignInStatusSnapshot AutoSignIn { get; set; }
    public CrashReportsStatusSnapshot CrashReports { get; set; }

    public static string GetSnapshotPath(string dataRoot)
    {
        // For example, dataRoot "C:\data" gives "C:\data\status\agent-status.json".
        return Path.Combine(dataRoot, "status", "agent-status.json");
    }

    public static async Task WriteAsync(
        string dataRoot,
        string diagnosticsPath,
        AgentSettings settings,
        string authStatus,
        AgentIngestSource ingest,
        bool watching,
        AgentDicomListener dicomListener,
        bool dicomListening,
        int heartbeatCount,
        bool runOnce,
        ClientSupervisionStatusSnapshot clientSupervision = null,
        AutoSignInStatusSnapshot autoSignIn = null,
        CrashReportsStatusSnapshot crashReports = null)
    {
        var snapshotPath = GetSnapshotPath(dataRoot);
        // File.WriteAllTextAsync does not create missing folders, so the status folder is created
        // first; this does nothing if it already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(snapshotPath));
        var snapshot = Create(dataRoot, diagnosticsPath, settings, authStatus, ingest, watching, dicomListener, dicomListening, heartbeatCount, runOnce, clientSupervision, autoSignIn, crashReports);
        // Serializing once means the file and the published status carry identical text, including
        // the same CapturedAtUtc.
        var snapshotJson = JsonSerializer.Serialize(snapshot, SerializerOptions);
        await File.WriteAllTextAsync(snapshotPath, snapshotJson);
        // Publishing runs only after the file write succeeds; if the write throws, nothing is
        // published.
        await AgentAppLocalStatePublisher.PublishStatusAsync(snapshotJson);
    }

    /// <summary>
    /// A null ingest source or listener yields zero counters and a null receive folder, but
    /// settings is dereferenced and must not be null.
    /// </summary>
    public static AgentStatusSnapshot Create(
        string dataRoot,
        string diagnosticsPath,
        AgentSettings settings,
        string authStatus,
        AgentIngestSource ingest,
        bool watching,
        AgentDicomListener dicomListener,
        bool dicomListening,
        int heartbeatCount,
        bool runOnce,
        ClientSupervisionStatusSnapshot clientSupervision = null,
        AutoSignInStatusSnapshot autoSignIn = null,
        CrashReportsStatusSnapshot crashReports = null)
    {
        return new AgentStatusSnapshot
        {
            AgentVersion = AgentSelfUpdater.CurrentAgentVersion.ToString(),
            PcIdentity = PcIdentityReader.Latest(),
            CapturedAtUtc = DateTimeOffset.UtcNow,
            DataRoot = dataRoot,
            DiagnosticsPath = diagnosticsPath,
            HeartbeatCount = heartbeatCount,
            RunOnce = runOnce,
            AuthStatus = authStatus,
            Ingest = new AgentIngestStatusSnapshot
            {
                Enabled = !string.IsNullOrWhiteSpace(settings.WatchFolderPath),
                Watching = watching,
                WatchFolderPath = settings.WatchFolderPath,
                ScannedCount = ingest?.ScannedCount ?? 0,
                StagedCount = ingest?.StagedCount ?? 0,
                ParsedCount = ingest?.ParsedCount ?? 0,
                DicomCount = ingest?.DicomCount ?? 0,
                UnrecognizedCount = ingest?.UnrecognizedCount ?? 0
            },
            Dicom = new AgentDicomStatusSnapshot
            {
                Enabled = settings.DicomListenerEnabled,
                Listening = dicomListening,
                Port = settings.DicomListenerPort,
                AeTitle = settings.DicomListenerAeTitle,
                ReceiveFolderPath = dicomListener?.ReceiveFolderPath,
                RequireCallingAeAllowlist = settings.DicomRequireCallingAeAllowlist,
                AllowedCallingAeCount = settings.DicomAllowedCallingAETitles?.Count ?? 0,
                MaxConcurrentAssociations = settings.DicomMaxConcurrentAssociations,
                EchoCount = dicomListener?.EchoCount ?? 0,
                ReceivedCount = dicomListener?.ReceivedCount ?? 0,
                ActiveAssociationCount = dicomListener?.ActiveAssociationCount ?? 0,
                RejectedAssociationCount = dicomListener?.RejectedAssociationCount ?? 0
            },
            RetainedRepository = AgentAppLocalStatePublisher.CreateRetainedRepositoryStatus(dicomListener?.ReceiveFolderPath ?? Path.Combine(dataRoot, "dicom-received")),
            ClientSupervision = clientSupervision ?? ClientSupervisionStatusSnapshot.TryReadLatest(dataRoot),
            AutoSignIn = autoSignIn,
            CrashReports = crashReports
        };
    }

    /// <summary>
    /// Returns null when the file is missing, when reading or parsing throws, or when the file
    /// holds the JSON literal null.
    /// </summary>
    public static AgentStatusSnapshot TryReadLatest(string dataRoot)
    {
        var snapshotPath = GetSnapshotPath(dataRoot);
        if (!File.Exists(snapshotPath))
        {
            return null;
        }

        try
        {
            var snapshot = JsonSerializer.Deserialize<AgentStatusSnapshot>(File.ReadAllText(snapshotPath), SerializerOptions);
            if (snapshot != null)
            {
                // The separately stored supervision snapshot is preferred over the embedded copy;
                // the embedded copy is kept only when that read returns null.
                snapshot.ClientSupervision = ClientSupervisionStatusSnapshot.TryReadLatest(dataRoot) ?? snapshot.ClientSupervision;
            }

            return snapshot;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Produces the same indented format as the status file, for callers that need the text without
    /// writing it.
    /// </summary>
    public static string ToJson(AgentStatusSnapshot snapshot)
    {
        return JsonSerializer.Serialize(snapshot, SerializerOptions);
    }
}

/// <summary>
/// Counters are copied from AgentIngestSource at capture time and are all zero when no source
/// exists.
/// </summary>
internal sealed class AgentIngestStatusSnapshot
{
    public bool Enabled { get; set; }
    public bool Watching { get; set; }
    public string WatchFolderPath { get; set; }
    public int ScannedCount { get; set; }
    public int StagedCount { get; set; }
    public int ParsedCount { get; set; }
    public int DicomCount { get; set; }
    public int UnrecognizedCount { get; set; }
}

/// <summary>
/// Enabled comes from settings and Listening from the runtime flag, so a configured listener that
/// failed to start shows Enabled true and Listening false.
/// </summary>
internal sealed class AgentDicomStatusSnapshot
{
    public bool Enabled { get; set; }
    public bool Listening { get; set; }
    public int Port { get; set; }
    public string AeTitle { get; set; }
    public string ReceiveFolderPath { get; set; }
    public bool RequireCallingAeAllowlist { get; set; }
    public int AllowedCallingAeCount { get; set; }
    public int MaxConcurrentAssociations { get; set; }
    public int EchoCount { get; set; }
    public int ReceivedCount { get; set; }
    public int ActiveAssociationCount { get; set; }
    public int RejectedAssociationCount { get; set; }
}

/// <summary>
/// Filled in by AgentAppLocalStatePublisher.CreateRetainedRepositoryStatus; Create sets none of
/// these fields itself.
/// </summary>
internal sealed class AgentRetainedRepositoryStatus
{
    public string HandoffMode { get; set; }
    public string AgentReceiveFolderPath { get; set; }
    public string AppLocalStateInboxRelativePath { get; set; }
    public int AgentPendingFileCount { get; set; }
    public int AppLocalStatePackageCount { get; set; }
    public int AppLocalStateInboxFileCount { get; set; }
}
