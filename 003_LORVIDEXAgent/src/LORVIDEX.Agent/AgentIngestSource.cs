using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Diagnostics;
using LORVIDEX.Core.Ingest;

namespace LORVIDEX.Agent;

/// <summary>
/// Watched-folder ingest source for the Agent. Detects arrivals in mWatchFolderPath, waits for the
/// file to be released, moves it into the working folder and classifies it by extension:
///   .dcm → dicom/ subfolder
///   other supported extensions → parsed with FilenameMetadataParser and kept in StagedImages
/// </summary>
internal sealed class AgentIngestSource : IDisposable
{
    private readonly string mWatchFolderPath;
    private readonly string mWorkingFolderPath;
    private readonly IDiagnosticsSink mLog;
    private readonly AgentFilenameParserHost mParserHost;

    private FileSystemWatcher? mWatcher;
    private int mSweepRequested = 1; // start with an initial sweep

    public AgentIngestSource(string watchFolderPath, string workingFolderPath, IDiagnosticsSink log)
    {
        mWatchFolderPath = watchFolderPath;
        mWorkingFolderPath = workingFolderPath;
        mLog = log;
        mParserHost = new AgentFilenameParserHost(log);
    }

    /// <summary>Accepted images awaiting device + patient assembly by the composition root.</summary>
    public List<AgentStagedImage> StagedImages { get; } = new();

    public int ScannedCount { get; private set; }
    public int StagedCount { get; private set; }
    public int ParsedCount { get; private set; }
    public int DicomCount { get; private set; }
    public int UnrecognizedCount { get; private set; }

    public string DescribeStats()
        => $"ingest scanned={ScannedCount} staged={StagedCount} parsed={ParsedCount} dicom={DicomCount} unrecognized={UnrecognizedCount}";

    public bool TryStartWatching()
    {
        if (string.IsNullOrWhiteSpace(mWatchFolderPath) || !Directory.Exists(mWatchFolderPath))
        {
            return false;
        }

        Directory.CreateDirectory(mWorkingFolderPath);

        mWatcher = new FileSystemWatcher(mWatchFolderPath)
        {
            IncludeSubdirectories = true,
            EnableRaisingEvents = true
        };

        mWatcher.Created += (_, _) => Interlocked.Exchange(ref mSweepRequested, 1);
        mWatcher.Renamed += (_, _) => Interlocked.Exchange(ref mSweepRequested, 1);
        return true;
    }

    /// <summary>
    /// Drains pending/requested arrivals into the working folder and classifies them. Watcher
    /// events only set the flag, they never do file IO themselves.
    /// </summary>
    public async Task SweepIfRequestedAsync(bool force = false)
    {
        if (!force && Interlocked.Exchange(ref mSweepRequested, 0) == 0)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(mWatchFolderPath) || !Directory.Exists(mWatchFolderPath))
        {
            return;
        }

        Directory.CreateDirectory(mWorkingFolderPath);

        foreach (var sourcePath in Directory.EnumerateFiles(
                     mWatchFolderPath, "*", SearchOption.AllDirectories))
        {
            ScannedCount++;
            if (!IngestFileCatalog.IsSupportedExtension(Path.GetExtension(sourcePath)))
            {
                continue;
            }

            if (!await WaitForFileAvailableAsync(sourcePath))
            {
                await mLog.AppendAsync("AgentIngest", "stage=skip-locked file=" + Path.GetFileName(sourcePath));
                continue;
            }

            try
            {
                var stagedPath = StageFile(sourcePath);
                StagedCount++;
                await ClassifyAndParseAsync(stagedPath);
            }
            catch (Exception ex)
            {
                await mLog.AppendAsync(
                        "AgentIngest",
                        "stage=stage-failed file=" + Path.GetFileName(sourcePath),
                        ex);
            }
        }
    }

    /// <summary>
    /// Moves an arrival from the watched folder into the working folder. A file in a subfolder whose
    /// name carries no device tag gets the subfolder's device tag appended so the filename stays
    /// self-describing.
    /// </summary>
    private string StageFile(string sourcePath)
    {
        var fileName = Path.GetFileName(sourcePath);
        var baseName = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName);
        var folderName = Path.GetFileName(Path.GetDirectoryName(sourcePath));

        var inWatchRoot = string.Equals(
            Path.GetDirectoryName(sourcePath)?.TrimEnd('\\', '/'),
            mWatchFolderPath.TrimEnd('\\', '/'),
            StringComparison.OrdinalIgnoreCase);

        if (!inWatchRoot
            && !string.IsNullOrWhiteSpace(folderName)
            && IngestFileCatalog.TryGetDeviceTag(baseName) is null)
        {
            baseName += IngestFileCatalog.BuildDeviceTag(folderName);
        }

        var destinationPath = FreePath(mWorkingFolderPath, baseName, extension);
        File.Move(sourcePath, destinationPath);
        return destinationPath;
    }

    /// <summary>The name in <paramref name="folder"/> for baseName+extension, numbered " (n)" while that name is taken.</summary>
    private static string FreePath(string folder, string baseName, string extension)
    {
        var path = Path.Combine(folder, baseName + extension);
        var duplicate = 1;
        while (File.Exists(path))
        {
            path = Path.Combine(
                folder,
                baseName + " (" + duplicate.ToString() + ")" + extension);
            duplicate++;
        }
        return path;
    }

    private async Task ClassifyAndParseAsync(string stagedPath)
    {
        var fileName = Path.GetFileName(stagedPath);
        var baseName = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName);

        if (string.Equals(extension, ".dcm", StringComparison.OrdinalIgnoreCase))
        {
            var dicomFolder = Path.Combine(mWorkingFolderPath, "dicom");
            Directory.CreateDirectory(dicomFolder);
            File.Move(stagedPath, FreePath(dicomFolder, baseName, extension), overwrite: false);
            DicomCount++;
            await mLog.AppendAsync("AgentIngest", "stage=classified kind=dicom note=listener-hosting-pending");
            return;
        }

        var parsed = await FilenameMetadataParser
            .ParseAsync(baseName, extension, mParserHost);
        if (parsed == null || !parsed.ContainsKey("device"))
        {
            UnrecognizedCount++;
            await mLog.AppendAsync("AgentIngest", "stage=parsed outcome=unrecognized ext=" + extension);
            return;
        }

        ParsedCount++;
        StagedImages.Add(new AgentStagedImage
        {
            FilePath = stagedPath,
            FileType = extension.TrimStart('.').ToUpperInvariant(),
            ParsedMetadata = new Dictionary<string, string>(parsed, StringComparer.OrdinalIgnoreCase)
        });

        await mLog.AppendAsync(
                "AgentIngest",
                "stage=parsed outcome=ok device=" + parsed["device"]
                + " hasName=" + (parsed.ContainsKey("lastname") && !string.IsNullOrWhiteSpace(parsed["lastname"])).ToString()
                + " hasEmrId=" + (parsed.ContainsKey("emrid") && !string.IsNullOrWhiteSpace(parsed["emrid"])).ToString()
                + " hasDob=" + parsed.ContainsKey("dob").ToString());
    }

    private static async Task<bool> WaitForFileAvailableAsync(string path, int attempts = 10, int delayMs = 500)
    {
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            try
            {
                using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None);
                return true;
            }
            catch (IOException)
            {
                await Task.Delay(delayMs);
            }
            catch (UnauthorizedAccessException)
            {
                await Task.Delay(delayMs);
            }
        }

        return false;
    }

    public void Dispose()
    {
        mWatcher?.Dispose();
    }
}

/// <summary>
/// One image accepted by the source, awaiting assembly by the composition root.
/// </summary>
internal sealed class AgentStagedImage
{
    /// <summary>The image id it is uploaded under, kept across retries.</summary>
    public Guid ImageId { get; } = Guid.NewGuid();

    public string FilePath { get; set; }

    public string FileType { get; set; }

    public Dictionary<string, string> ParsedMetadata { get; set; }
}

/// <summary>
/// IFilenameParserHost for the Agent's ingest source: no image inspection, no debug logging,
/// parse failures go to the Agent diagnostics log.
/// </summary>
internal sealed class AgentFilenameParserHost : IFilenameParserHost
{
    private readonly IDiagnosticsSink mLog;

    public AgentFilenameParserHost(IDiagnosticsSink log)
    {
        mLog = log;
    }

    public bool IsDebugLoggingEnabled => false;

    public Task<string?> TryReadImageTitleAsync() => Task.FromResult<string?>(null);

    public Task<DateTimeOffset> TryReadImageDateTakenAsync() => Task.FromResult(default(DateTimeOffset));

    public FilenameParserDeviceMatch? TryMatchConfiguredDeviceTag(string fileNameLower) => null;

    public Task WriteErrorLogAsync(string category, string message, string details)
        => mLog.AppendAsync("AgentIngest." + category, message + " | " + details);

    public void LogParseFailure(string message, Exception exception)
    {
        // Fire and forget: the parser contract is synchronous and failures here must never alter
        // the staging outcome.
        _ = mLog.AppendAsync("AgentIngest", "stage=parse-failure " + message, exception);
    }
}
