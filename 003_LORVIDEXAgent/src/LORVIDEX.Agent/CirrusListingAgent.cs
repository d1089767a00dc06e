using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Diagnostics;
using LORVIDEX.Core.Zenlelio;

namespace LORVIDEX.Agent;

/// <summary>
/// The Cirrus "cold listing" the app's CirrusFileSystemAdapter reads instead of listing the archive
/// share itself. While the app's <c>unified-imaging\cirrus-agent\request.txt</c> names an archive root
/// and was written within <see cref="CirrusAgentListing.RequestFreshFor"/>, every pass lists the root's
/// bucket folders and their files (name, size, whole-second UTC write time) into
/// <c>listing\b-{bucket}.tsv</c>, then seals the pass with <c>listing\listing.txt</c>, all in the
/// format of <see cref="CirrusAgentListing"/>. A root that cannot be listed is written as the
/// manifest's error, so the app falls back to listing by itself.
/// </summary>
internal sealed class CirrusListingAgent
{
    private static readonly TimeSpan PassInterval = TimeSpan.FromSeconds(30);
    private static readonly string AgentFolderRelativePath = Path.Combine("unified-imaging", "cirrus-agent");

    private readonly FileDiagnosticsLog log;
    private readonly string agentVersion = AgentSelfUpdater.CurrentAgentVersion.ToString();
    private readonly Dictionary<string, Listing> listings = new(StringComparer.OrdinalIgnoreCase);

    public CirrusListingAgent(FileDiagnosticsLog log) => this.log = log;

    public async Task RunLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                foreach (var localState in AgentAppLocalStatePublisher.EnumerateAppLocalStateFolders().ToList())
                {
                    if (!listings.TryGetValue(localState, out var listing)) listings[localState] = listing = new Listing();
                    await PassAsync(Path.Combine(localState, AgentFolderRelativePath), listing, cancellationToken);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                break;
            }
            catch (Exception exception)
            {
                await log.AppendAsync("CirrusListing", "stage=poll outcome=error", exception);
            }

            try { await Task.Delay(PassInterval, cancellationToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task PassAsync(string agentFolder, Listing listing, CancellationToken cancellationToken)
    {
        string root;
        DateTime requestWrittenUtc;
        try
        {
            var requestPath = Path.Combine(agentFolder, CirrusAgentListing.RequestFileName);
            if (!File.Exists(requestPath)) { await SetIdleAsync(listing, "no-request"); return; }
            root = CirrusAgentListing.ParseRequestRoot(await File.ReadAllTextAsync(requestPath, cancellationToken), out requestWrittenUtc);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Being rewritten by the app: the next pass reads it again.
            return;
        }

        if (root == null || DateTime.UtcNow - requestWrittenUtc > CirrusAgentListing.RequestFreshFor)
        {
            await SetIdleAsync(listing, root == null ? "request-unreadable" : "request-stale");
            return;
        }

        var listingFolder = Path.Combine(agentFolder, CirrusAgentListing.ListingFolderName);
        Directory.CreateDirectory(listingFolder);
        if (!CirrusAgentListing.SameRoot(root, listing.Root)) listing.Stamps.Clear();
        listing.Root = root;

        var clock = Stopwatch.StartNew();
        var manifest = new CirrusAgentManifest
        {
            Root = root,
            Pass = ++listing.Pass,
            PassStartedUtcTicks = DateTime.UtcNow.Ticks,
            AgentVersion = agentVersion
        };

        List<string> buckets = null;
        try
        {
            buckets = Directory.EnumerateDirectories(root).Select(Path.GetFileName)
                .Where(name => !string.IsNullOrEmpty(name))
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            manifest.Error = (exception is DirectoryNotFoundException ? "root-missing " : "root-unreadable ") + exception.GetType().Name;
        }

        foreach (var bucket in buckets ?? new List<string>())
        {
            cancellationToken.ThrowIfCancellationRequested();
            var entry = new CirrusAgentBucket { Name = bucket };
            try
            {
                var files = new DirectoryInfo(Path.Combine(root, bucket)).EnumerateFiles()
                    .Select(file => new CirrusFileStamp(file.Name, file.Length, WholeSecondUtc(file.LastWriteTimeUtc)))
                    .ToList();
                entry.Stamp = CirrusAgentListing.ContentStamp(files);
                entry.Files = files.Count;
                var bucketPath = Path.Combine(listingFolder, CirrusAgentListing.BucketFileName(bucket));
                if (!listing.Stamps.TryGetValue(bucket, out var previous) || previous != entry.Stamp || !File.Exists(bucketPath))
                {
                    await WriteAtomicAsync(bucketPath, CirrusAgentListing.FormatBucket(bucket, entry.Stamp, files));
                    listing.Stamps[bucket] = entry.Stamp;
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                entry.Stamp = listing.Stamps.TryGetValue(bucket, out var previous) ? previous : 0;
                entry.Error = exception.GetType().Name;
            }

            manifest.Buckets.Add(entry);
        }

        // Bucket files of folders that are gone (or of an earlier root) would only mislead a reader.
        var current = new HashSet<string>(manifest.Buckets.Select(b => CirrusAgentListing.BucketFileName(b.Name)), StringComparer.OrdinalIgnoreCase);
        foreach (var stale in Directory.EnumerateFiles(listingFolder, CirrusAgentListing.BucketFilePrefix + "*" + CirrusAgentListing.BucketFileExtension).ToList())
        {
            var name = Path.GetFileName(stale);
            if (current.Contains(name)) continue;
            listing.Stamps.Remove(name.Substring(CirrusAgentListing.BucketFilePrefix.Length, name.Length - CirrusAgentListing.BucketFilePrefix.Length - CirrusAgentListing.BucketFileExtension.Length));
            try { File.Delete(stale); } catch { }
        }

        manifest.PassFinishedUtcTicks = DateTime.UtcNow.Ticks;
        manifest.PassMs = clock.ElapsedMilliseconds;
        await WriteAtomicAsync(Path.Combine(listingFolder, CirrusAgentListing.ManifestFileName), CirrusAgentListing.FormatManifest(manifest));

        var state = string.IsNullOrEmpty(manifest.Error) ? "listing" : manifest.Error;
        if (state != listing.State || manifest.Buckets.Count != listing.LoggedBuckets)
        {
            listing.State = state;
            listing.LoggedBuckets = manifest.Buckets.Count;
            await log.AppendAsync("CirrusListing",
                $"stage=pass outcome={state} root={root} pass={manifest.Pass} buckets={manifest.Buckets.Count} " +
                $"faulted={manifest.Buckets.Count(b => !string.IsNullOrEmpty(b.Error))} ms={manifest.PassMs}");
        }
    }

    private async Task SetIdleAsync(Listing listing, string state)
    {
        if (state == listing.State) return;
        listing.State = state;
        await log.AppendAsync("CirrusListing", $"stage=pass outcome={state}");
    }

    private static DateTime WholeSecondUtc(DateTime utc)
    {
        long ticks = DateTime.SpecifyKind(utc, DateTimeKind.Utc).Ticks;
        return new DateTime(ticks - (ticks % TimeSpan.TicksPerSecond), DateTimeKind.Utc);
    }

    private static async Task WriteAtomicAsync(string path, string text)
    {
        await File.WriteAllTextAsync(path + ".tmp", text);
        File.Move(path + ".tmp", path, true);
    }

    private sealed class Listing
    {
        public readonly Dictionary<string, long> Stamps = new(StringComparer.OrdinalIgnoreCase);
        public string Root;
        public string State;
        public long Pass;
        public int LoggedBuckets = -1;
    }
}
