using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using LORVIDEX.Core.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Builds the support bundle: one ZIP holding a context manifest, the diagnostics logs, the
    /// agent's status, the retained-inbox manifest, the TrialKit journal and the DICOM index when
    /// they exist. The manifest names every file the ZIP holds and every expected source that was absent.
    /// </summary>
    public sealed class SupportBundleService
    {
        private static readonly Lazy<SupportBundleService> sInstance = new Lazy<SupportBundleService>(() => new SupportBundleService());

        public static SupportBundleService Instance
        {
            get { return sInstance.Value; }
        }

        private SupportBundleService()
        {
        }

        /// <summary>The sources under LocalState\unified-imaging (or LocalState\edc), folder or file, and their place in the ZIP.</summary>
        private static readonly string[][] Sources =
        {
            new[] { Path.Combine(App.aAppDataRootPath, App.aDiagnosticsPath), "diagnostics" },
            new[] { Path.Combine(App.aAppDataRootPath, AgentStatusService.StatusFolderName, AgentStatusService.StatusFileName), "agent/agent-status.json" },
            new[] { Path.Combine(App.aAppDataRootPath, AgentStatusService.RetainedInboxFolderName, AgentStatusService.RetainedInboxManifestFileName), "agent/retained-inbox-manifest.json" },
            new[] { Path.Combine("edc", "trialkit-journal.jsonl"), "trialkit/trialkit-journal.jsonl" },
            new[] { Path.Combine(App.aAppDataRootPath, App.aDicomStorePath, "index"), "dicom-index" }
        };

        public string CreateSuggestedFileName()
        {
            return SupportBundlePolicy.CreateSuggestedFileName(Environment.MachineName, DateTimeOffset.Now);
        }

        /// <summary>Writes the bundle into the picked file; returns a one-line summary.</summary>
        public async Task<string> CollectAsync(StorageFile destination, IProgress<string> progress)
        {
            if (destination == null)
                throw new ArgumentNullException(nameof(destination));
            string localRoot = ApplicationData.Current.LocalFolder.Path;
            SupportBundleResult result;
            using (Stream output = await destination.OpenStreamForWriteAsync())
            {
                output.SetLength(0);
                result = await Task.Run(() => BuildBundle(localRoot, output, progress));
            }
            App.LogTelemetry("SupportBundle collected", null, new Dictionary<string, string>
            {
                { "files", result.Entries.Count.ToString(CultureInfo.InvariantCulture) },
                { "missing", string.Join(",", result.Missing) },
                { "bytes", result.TotalBytes.ToString(CultureInfo.InvariantCulture) }
            }, null);
            return result.Summary;
        }

        /// <summary>The Connections dashboard's bundle: the same content; returns the bundle's summary.</summary>
        public Task<string> CreateSupportBundleAsync(StorageFile destinationZipFile)
        {
            return CollectAsync(destinationZipFile, null);
        }

        /// <summary>
        /// Writes the ZIP from the app's LocalState folder into <paramref name="output"/>: every source
        /// that exists, then manifest.json naming each entry (size, last write) and each absent source.
        /// </summary>
        public static SupportBundleResult BuildBundle(string localRoot, Stream output, IProgress<string> progress)
        {
            SupportBundleResult result = new SupportBundleResult();
            using (ZipArchive zip = new ZipArchive(output, ZipArchiveMode.Create, true))
            {
                foreach (string[] source in Sources)
                {
                    string path = Path.Combine(localRoot, source[0]);
                    if (Directory.Exists(path))
                    {
                        progress?.Report("Collecting " + source[1] + "...");
                        foreach (string file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                            AddFile(zip, file, source[1] + "/" + Path.GetRelativePath(path, file).Replace('\\', '/'), result);
                    }
                    else if (File.Exists(path))
                    {
                        progress?.Report("Collecting " + source[1] + "...");
                        AddFile(zip, path, source[1], result);
                    }
                    else
                    {
                        result.Missing.Add(source[1]);
                    }
                }

                progress?.Report("Writing the manifest...");
                JObject manifest = new JObject
                {
                    ["CreatedUtc"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                    ["Machine"] = Environment.MachineName,
                    ["AppVersion"] = AppVersion(),
                    ["Files"] = new JArray(result.Entries.Select(e => new JObject
                    {
                        ["Name"] = e.Name,
                        ["Bytes"] = e.Bytes,
                        ["LastWriteUtc"] = e.LastWriteUtc.ToString("o", CultureInfo.InvariantCulture),
                        ["Note"] = e.Note
                    })),
                    ["Missing"] = new JArray(result.Missing)
                };
                ZipArchiveEntry manifestEntry = zip.CreateEntry("manifest.json", CompressionLevel.Optimal);
                using (StreamWriter writer = new StreamWriter(manifestEntry.Open()))
                    writer.Write(manifest.ToString(Formatting.Indented));
            }
            return result;
        }

        private static void AddFile(ZipArchive zip, string file, string entryName, SupportBundleResult result)
        {
            SupportBundleEntry entry = new SupportBundleEntry { Name = entryName };
            try
            {
                FileInfo info = new FileInfo(file);
                entry.LastWriteUtc = info.LastWriteTimeUtc;
                ZipArchiveEntry zipEntry = zip.CreateEntry(entryName, CompressionLevel.Optimal);
                zipEntry.LastWriteTime = info.LastWriteTime;
                // Logs are being appended to while we read: share the handle for reading and writing.
                using (FileStream input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (Stream target = zipEntry.Open())
                {
                    input.CopyTo(target);
                    entry.Bytes = input.Length;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                entry.Note = "unreadable: " + ex.Message;
            }
            result.Entries.Add(entry);
            result.TotalBytes += entry.Bytes;
        }

        private static string AppVersion()
        {
            try
            {
                var version = Windows.ApplicationModel.Package.Current.Id.Version;
                return version.Major + "." + version.Minor + "." + version.Build + "." + version.Revision;
            }
            catch (Exception)
            {
                return typeof(SupportBundleService).Assembly.GetName().Version?.ToString() ?? "unknown";
            }
        }
    }

    public sealed class SupportBundleEntry
    {
        public string Name { get; set; }
        public long Bytes { get; set; }
        public DateTime LastWriteUtc { get; set; }
        public string Note { get; set; }
    }

    public sealed class SupportBundleResult
    {
        public List<SupportBundleEntry> Entries { get; } = new List<SupportBundleEntry>();
        public List<string> Missing { get; } = new List<string>();
        public long TotalBytes { get; set; }

        public string Summary
        {
            get
            {
                return Entries.Count.ToString(CultureInfo.InvariantCulture) + " file(s), "
                    + (TotalBytes / 1024).ToString(CultureInfo.InvariantCulture) + " KB"
                    + (Missing.Count == 0 ? string.Empty : "; not present: " + string.Join(", ", Missing));
            }
        }
    }
}
