/*
 * Publishes agent data into the LocalState folder of each installed package whose folder under the
 * local application data Packages directory matches a fixed pattern. Status snapshots are written
 * as one JSON file per package. Retained DICOM files are copied into a per-package inbox, and that
 * inbox gets a rebuilt manifest after each copy. All three public operations share the same folder
 * enumeration, so the set of target packages is re-read from disk on every call. A failure in one
 * package does not stop work on the others.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using LORVIDEX.Core.Diagnostics;

namespace LORVIDEX.Agent;

internal static class AgentAppLocalStatePublisher
{
    /// <summary>
    /// Matched against the names of directories directly under Packages; each match gives one
    /// target LocalState folder.
    /// </summary>
    public const string PackageFolderSearchPattern = "FensaRia.DradeZa_*";
    public static readonly string StatusRelativeFolder = Path.Combine("unified-imaging", "agent-status");
    public const string StatusFileName = "agent-status.json";
    public static readonly string RetainedInboxRelativeFolder = Path.Combine("unified-imaging", "agent-retained-inbox");
    public const string RetainedInboxManifestFileName = "manifest.json";

    /// <summary>
    /// Writes the same snapshot to every matched package and returns how many writes succeeded. Any
    /// exception for a package is swallowed and that package is left out of the count, so zero
    /// means either no package matched or every write failed.
    /// </summary>
    public static async Task<int> PublishStatusAsync(string snapshotJson)
    {
        var publishedCount = 0;
        foreach (var localStateFolder in EnumerateAppLocalStateFolders())
        {
            try
            {
                var folder = Path.Combine(localStateFolder, StatusRelativeFolder);
                Directory.CreateDirectory(folder);
                var filePath = Path.Combine(folder, StatusFileName);
                // Replaces the previous snapshot file as a whole; nothing is appended.
                await File.WriteAllTextAsync(filePath, snapshotJson);
                publishedCount++;
            }
            catch
            {
            }
        }

        return publishedCount;
    }

    public static async Task<AgentRetainedHandoffPublishResult> PublishRetainedDicomAsync(
        string sourceFilePath,
        FileDiagnosticsLog? log)
    {
        // With a blank or missing source, all counts stay zero and no package folder is touched.
        var result = new AgentRetainedHandoffPublishResult();
        if (string.IsNullOrWhiteSpace(sourceFilePath) || !File.Exists(sourceFilePath))
        {
            return result;
        }

        foreach (var localStateFolder in EnumerateAppLocalStateFolders())
        {
            // Counted before the copy so the package total includes failures. The manifest write
            // follows the copy inside the same try, so a manifest failure leaves that package
            // counted both as copied and as failed.
            result.PackageCount++;
            try
            {
                var inboxFolder = Path.Combine(localStateFolder, RetainedInboxRelativeFolder);
                Directory.CreateDirectory(inboxFolder);
                // Picks an unused name so an earlier file with the same name in the inbox is kept;
                // File.Copy without overwrite still throws if the name is taken before the copy,
                // and that ends in the failure branch.
                var destinationPath = BuildUniqueDestinationPath(inboxFolder, Path.GetFileName(sourceFilePath));
                File.Copy(sourceFilePath, destinationPath);
                result.CopiedCount++;
                // The manifest is rebuilt from every .dcm file present in the inbox at this
                // moment, not just from the file that was just copied.
                await WriteRetainedInboxManifestAsync(inboxFolder);
            }
            catch (Exception ex)
            {
                result.FailedCount++;
                if (log is not null)
                {
                    await log.AppendAsync("AgentDicom", "stage=retained-handoff-publish-failed", ex);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Builds a point-in-time count of pending files in the receive folder plus retained files
    /// across all package inboxes, counting only top-level .dcm files. A blank receive path is
    /// reported as null and counts as zero.
    /// </summary>
    public static AgentRetainedRepositoryStatus CreateRetainedRepositoryStatus(string? agentReceiveFolderPath)
    {
        var receiveFolder = string.IsNullOrWhiteSpace(agentReceiveFolderPath) ? null : agentReceiveFolderPath;
        var agentPendingCount = CountDicomFiles(receiveFolder);
        var packageCount = 0;
        var inboxCount = 0;
        foreach (var localStateFolder in EnumerateAppLocalStateFolders())
        {
            packageCount++;
            inboxCount += CountDicomFiles(Path.Combine(localStateFolder, RetainedInboxRelativeFolder));
        }

        return new AgentRetainedRepositoryStatus
        {
            HandoffMode = "app-local-state-retained-inbox",
            AgentReceiveFolderPath = receiveFolder,
            AppLocalStateInboxRelativePath = RetainedInboxRelativeFolder,
            AgentPendingFileCount = agentPendingCount,
            AppLocalStatePackageCount = packageCount,
            AppLocalStateInboxFileCount = inboxCount,
        };
    }

    /// <summary>
    /// This is a lazy iterator, so Packages is scanned only when the caller enumerates it. The
    /// yielded LocalState path is not checked for existence, which is why callers create the
    /// folders or tolerate missing ones.
    /// </summary>
    internal static IEnumerable<string> EnumerateAppLocalStateFolders()
    {
        var packagesRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Packages");
        if (!Directory.Exists(packagesRoot))
        {
            yield break;
        }

        foreach (var packageRoot in Directory.EnumerateDirectories(packagesRoot, PackageFolderSearchPattern))
        {
            yield return Path.Combine(packageRoot, "LocalState");
        }
    }

    /// <summary>
    /// A missing folder, or any error while enumerating such as access denied, is reported as zero,
    /// so building a status does not throw from here.
    /// </summary>
    private static int CountDicomFiles(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            return 0;
        }

        try
        {
            return Directory.EnumerateFiles(folder, "*.dcm", SearchOption.TopDirectoryOnly).Count();
        }
        catch
        {
            return 0;
        }
    }

    private static async Task WriteRetainedInboxManifestAsync(string inboxFolder)
    {
        // Sorted case-insensitively so the manifest order stays stable between rewrites.
        var files = Directory.EnumerateFiles(inboxFolder, "*.dcm", SearchOption.TopDirectoryOnly)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .Select(path =>
            {
                var info = new FileInfo(path);
                return new AgentRetainedInboxManifestFile
                {
                    FileName = info.Name,
                    Bytes = info.Exists ? info.Length : 0,
                    LastWriteUtc = info.Exists ? info.LastWriteTimeUtc : DateTime.MinValue,
                };
            })
            .ToList();
        var manifest = new AgentRetainedInboxManifest
        {
            UpdatedAtUtc = DateTimeOffset.UtcNow,
            FileCount = files.Count,
            Files = files,
        };
        var json = JsonSerializer.Serialize(manifest, ManifestSerializerOptions);
        await File.WriteAllTextAsync(Path.Combine(inboxFolder, RetainedInboxManifestFileName), json);
    }

    /// <summary>
    /// Example: for "scan.dcm", when both "scan.dcm" and "scan-2.dcm" already exist, the loop tries
    /// scan-2 and settles on "scan-3.dcm". A blank name becomes a random GUID plus ".dcm". Invalid
    /// file-name characters become underscores. A name without an extension, such as "img", becomes
    /// "img.dcm".
    /// </summary>
    private static string BuildUniqueDestinationPath(string folder, string fileName)
    {
        var trimmed = string.IsNullOrWhiteSpace(fileName)
            ? Guid.NewGuid().ToString("N") + ".dcm"
            : fileName;
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            trimmed = trimmed.Replace(invalid, '_');
        }

        var baseName = Path.GetFileNameWithoutExtension(trimmed);
        var extension = Path.GetExtension(trimmed);
        if (string.IsNullOrWhiteSpace(extension))
        {
            extension = ".dcm";
        }

        var candidate = Path.Combine(folder, baseName + extension);
        var suffix = 2;
        while (File.Exists(candidate))
        {
            candidate = Path.Combine(folder, $"{baseName}-{suffix}{extension}");
            suffix++;
        }

        return candidate;
    }

    /// <summary>
    /// Null members, such as a missing FileName, are left out of the JSON rather than written as
    /// null.
    /// </summary>
    private static readonly JsonSerializerOptions ManifestSerializerOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private sealed class AgentRetainedInboxManifest
    {
        public DateTimeOffset UpdatedAtUtc { get; set; }
        public int FileCount { get; set; }
        /// <summary>
        /// Written into every manifest; the writer never assigns it, so it keeps its default value.
        /// </summary>
        public string SchemaVersion { get; set; } = "1";
        public List<AgentRetainedInboxManifestFile> Files { get; set; } = new();
    }

    private sealed class AgentRetainedInboxManifestFile
    {
        public string? FileName { get; set; }
        public long Bytes { get; set; }
        public DateTime LastWriteUtc { get; set; }
    }
}

/// <summary>
/// Tally for one call of PublishRetainedDicomAsync. CopiedCount and FailedCount can both rise for
/// the same package, so their sum need not equal PackageCount.
/// </summary>
internal sealed class AgentRetainedHandoffPublishResult
{
    public int PackageCount { get; set; }
    public int CopiedCount { get; set; }
    public int FailedCount { get; set; }
}
