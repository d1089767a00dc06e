using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Diagnostics;
using LORVIDEX.Core.Heidelberg;

namespace LORVIDEX.Agent;

/// <summary>
/// Answers the app's <c>heyex-pool-watch-request.json</c> (in <c>unified-imaging\agent-pairing\</c>):
/// watches the HEYEX ImagePool root the request names and writes <c>heyex-pool-watch.json</c> into
/// <c>unified-imaging\agent-status\</c>, in the format of <see cref="HeyexPoolWatchChannel"/>, with the
/// pool\patient[\study] folders that changed. Read-only: nothing in the pool is opened or touched.
/// A request older than <see cref="HeyexPoolWatchChannel.RequestMaxAge"/> ends the watch.
/// </summary>
internal sealed class HeyexPoolWatcher
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);
    private static readonly string PairingRelativeFolder = Path.Combine("unified-imaging", "agent-pairing");
    private static readonly string StatusRelativeFolder = Path.Combine("unified-imaging", "agent-status");

    private readonly FileDiagnosticsLog log;
    private readonly string agentInstance = Guid.NewGuid().ToString("N");
    private readonly string agentVersion = AgentSelfUpdater.CurrentAgentVersion.ToString();
    private readonly Dictionary<string, Watch> watches = new(StringComparer.OrdinalIgnoreCase);

    public HeyexPoolWatcher(FileDiagnosticsLog log) => this.log = log;

    public async Task RunLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    foreach (var localState in AgentAppLocalStatePublisher.EnumerateAppLocalStateFolders().ToList())
                    {
                        if (!watches.TryGetValue(localState, out var watch)) watches[localState] = watch = new Watch();
                        await PassAsync(localState, watch, DateTimeOffset.UtcNow);
                    }
                }
                catch (Exception exception)
                {
                    await log.AppendAsync("HeyexPoolWatch", "stage=poll outcome=error", exception);
                }

                try { await Task.Delay(PollInterval, cancellationToken); }
                catch (OperationCanceledException) { break; }
            }
        }
        finally
        {
            foreach (var watch in watches.Values) watch.Stop();
        }
    }

    private async Task PassAsync(string localState, Watch watch, DateTimeOffset nowUtc)
    {
        HeyexPoolWatchRequest request = null;
        var requestPath = Path.Combine(localState, PairingRelativeFolder, HeyexPoolWatchChannel.RequestFileName);
        try
        {
            if (File.Exists(requestPath)) request = HeyexPoolWatchChannel.TryParseRequest(await File.ReadAllTextAsync(requestPath), nowUtc);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Being rewritten by the app: the watch keeps going until the next read.
            request = watch.Root == null ? null : new HeyexPoolWatchRequest(watch.Root, nowUtc);
        }

        if (request == null)
        {
            watch.Stop();
            await SetStateAsync(localState, watch, watch.Root, HeyexPoolWatchChannel.StateNoRequest, "no live watch request", nowUtc);
            return;
        }

        if (watch.Watcher == null || !HeyexPoolWatchPath.SameRoot(watch.Root, request.Root) || watch.Failed)
        {
            if (watch.Failed) await log.AppendAsync("HeyexPoolWatch", $"stage=watch outcome=failed root={watch.Root} detail={watch.FailDetail}");
            watch.Stop();
            lock (watch.Gate)
            {
                if (!HeyexPoolWatchPath.SameRoot(watch.Root, request.Root)) watch.Buffer.Clear();
            }
            watch.Root = request.Root;
            var (state, detail) = TryStart(watch);
            await SetStateAsync(localState, watch, watch.Root, state, detail, nowUtc);
            if (state != HeyexPoolWatchChannel.StateWatching) return;
        }

        bool changed;
        lock (watch.Gate) { changed = watch.Buffer.LastSeq != watch.WrittenSeq; }
        if (changed || nowUtc - watch.WrittenAtUtc >= HeyexPoolWatchChannel.StatusHeartbeat)
            await WriteStatusAsync(localState, watch, nowUtc);
    }

    private (string State, string Detail) TryStart(Watch watch)
    {
        var root = watch.Root;
        try
        {
            if (!Directory.Exists(root)) return (HeyexPoolWatchChannel.StateRootMissing, "the folder cannot be reached");
            if (!HeyexImagePoolLayout.LooksLikeImagePool(Directory.EnumerateDirectories(root).Select(Path.GetFileName)))
                return (HeyexPoolWatchChannel.StateNotImagePool, "no MC pool folder at the root");

            var watcher = new FileSystemWatcher(root)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.DirectoryName | NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size,
                InternalBufferSize = 64 * 1024
            };
            FileSystemEventHandler onChange = (_, e) => Record(watch, root, e.FullPath);
            watcher.Created += onChange;
            watcher.Changed += onChange;
            watcher.Renamed += (_, e) => Record(watch, root, e.FullPath);
            watcher.Error += (_, e) =>
            {
                lock (watch.Gate)
                {
                    // An overflow loses events but not the watch; anything else ends it until the next pass.
                    if (e.GetException() is InternalBufferOverflowException) watch.Overflows++;
                    else { watch.Failed = true; watch.FailDetail = e.GetException()?.GetType().Name ?? "watch error"; }
                }
            };
            watcher.EnableRaisingEvents = true;
            watch.Watcher = watcher;
            watch.Failed = false;
            watch.WatchingSinceUtc = DateTimeOffset.UtcNow;
            return (HeyexPoolWatchChannel.StateWatching, string.Empty);
        }
        catch (Exception exception)
        {
            watch.Stop();
            return (HeyexPoolWatchChannel.StateFailed, exception.GetType().Name + ": " + exception.Message);
        }
    }

    private static void Record(Watch watch, string root, string fullPath)
    {
        if (!HeyexPoolWatchPath.TryMapToFolder(root, fullPath, out var folder)) return;
        lock (watch.Gate)
        {
            watch.Events++;
            watch.Buffer.Add(folder, DateTimeOffset.UtcNow);
        }
    }

    private async Task SetStateAsync(string localState, Watch watch, string root, string state, string detail, DateTimeOffset nowUtc)
    {
        if (state == watch.State && detail == watch.Detail && root == watch.WrittenRoot) return;
        watch.State = state;
        watch.Detail = detail;
        await log.AppendAsync("HeyexPoolWatch", $"stage=state state={state} root={root} detail={detail}");
        await WriteStatusAsync(localState, watch, nowUtc);
    }

    private async Task WriteStatusAsync(string localState, Watch watch, DateTimeOffset nowUtc)
    {
        string json;
        lock (watch.Gate)
        {
            var status = new HeyexPoolWatchStatus
            {
                AgentInstance = agentInstance,
                AgentVersion = agentVersion,
                Root = watch.Root,
                State = watch.State,
                Detail = watch.Detail,
                WatchingSinceUtc = watch.State == HeyexPoolWatchChannel.StateWatching ? watch.WatchingSinceUtc : null,
                WrittenAtUtc = nowUtc,
                Events = watch.Events,
                Overflows = watch.Overflows,
                LastSeq = watch.Buffer.LastSeq
            };
            status.Changes.AddRange(watch.Buffer.Snapshot(nowUtc));
            json = HeyexPoolWatchChannel.BuildStatus(status);
            watch.WrittenSeq = watch.Buffer.LastSeq;
        }

        try
        {
            var folder = Path.Combine(localState, StatusRelativeFolder);
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, HeyexPoolWatchChannel.StatusFileName);
            await File.WriteAllTextAsync(path + ".tmp", json);
            File.Move(path + ".tmp", path, true);
            watch.WrittenAtUtc = nowUtc;
            watch.WrittenRoot = watch.Root;
        }
        catch (Exception exception)
        {
            await log.AppendAsync("HeyexPoolWatch", "stage=status outcome=error", exception);
        }
    }

    private sealed class Watch
    {
        public readonly object Gate = new();
        public readonly HeyexPoolWatchBuffer Buffer = new();
        public FileSystemWatcher Watcher;
        public string Root;
        public string State;
        public string Detail;
        public string WrittenRoot;
        public bool Failed;
        public string FailDetail;
        public DateTimeOffset? WatchingSinceUtc;
        public DateTimeOffset WrittenAtUtc;
        public long WrittenSeq;
        public long Events;
        public long Overflows;

        public void Stop()
        {
            Watcher?.Dispose();
            Watcher = null;
            Failed = false;
        }
    }
}
