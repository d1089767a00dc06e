using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LORVIDEX.Core.Heidelberg
{
    // Heyex pool watcher protocol. The watcher is a strictly READ-ONLY channel: the
    // host writes root requests, the agent watches that pool root and writes a
    // bounded JSON state file.

    /// <summary>
    /// Watch protocol constants and the request/status file format.
    /// </summary>
    public static class HeyexPoolWatchChannel
    {
        public const string Capability = "heyex-pool-watch";
        public const string RequestFileName = "heyex-pool-watch-request.json";
        public const string StatusFileName = "heyex-pool-watch.json";
        public const int Schema = 1;

        /// <summary>Root request refresh interval; requests older than RequestMaxAge
        /// are invalid.</summary>
        public static readonly TimeSpan RequestRefresh = TimeSpan.FromMinutes(5);
        public static readonly TimeSpan RequestMaxAge = TimeSpan.FromMinutes(30);

        /// <summary>Status heartbeat during an active watch.</summary>
        public static readonly TimeSpan StatusHeartbeat = TimeSpan.FromSeconds(30);
        /// <summary>Status older than this is not a live watch.</summary>
        public static readonly TimeSpan StatusFreshFor = TimeSpan.FromMinutes(3);
        /// <summary>Maximum number of rows in the change buffer.</summary>
        public const int MaxChanges = 500;
        public static readonly TimeSpan ChangeKeep = TimeSpan.FromMinutes(30);

        /// <summary>Changes younger than this at a cursor's FIRST read are delivered;
        /// older buffer entries are skipped.</summary>
        public static readonly TimeSpan FirstReadWindow = TimeSpan.FromMinutes(10);

        /// <summary>Agent status state values.</summary>
        public const string StateWatching = "watching";
        public const string StateNoRequest = "no-request";
        public const string StateRootMissing = "root-missing";
        public const string StateNotImagePool = "not-imagepool";
        public const string StateFailed = "failed";

        public static string BuildRequest(string root, DateTimeOffset requestedAtUtc)
        {
            return new JObject
            {
                ["Schema"] = Schema,
                ["Root"] = root ?? string.Empty,
                ["RequestedAtUtc"] = requestedAtUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)
            }.ToString(Formatting.Indented);
        }

        public static HeyexPoolWatchRequest TryParseRequest(string json, DateTimeOffset nowUtc)
        {
            var o = TryParseObject(json);
            if (o == null) return null;
            var root = o.Value<string>("Root");
            DateTimeOffset at;
            if (string.IsNullOrWhiteSpace(root) || !TryParseTime(o.Value<string>("RequestedAtUtc"), out at)) return null;
            // Requests past the max age, or more than five minutes in the future,
            // are not live root requests.
            if (nowUtc - at > RequestMaxAge || at - nowUtc > TimeSpan.FromMinutes(5))
                return null;
            return new HeyexPoolWatchRequest(root.Trim(), at);
        }

        public static string BuildStatus(HeyexPoolWatchStatus status)
        {
            if (status == null) throw new ArgumentNullException("status");
            var changes = new JArray();
            foreach (var c in status.Changes)
                changes.Add(new JObject
                {
                    ["Seq"] = c.Seq,
                    ["Folder"] = c.Folder,
                    ["AtUtc"] = c.AtUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)
                });
            return new JObject
            {
                ["Schema"] = Schema,
                ["AgentInstance"] = status.AgentInstance ?? string.Empty,
                ["AgentVersion"] = status.AgentVersion ?? string.Empty,
                ["Root"] = status.Root ?? string.Empty,
                ["State"] = status.State ?? string.Empty,
                ["Detail"] = status.Detail ?? string.Empty,
                ["WatchingSinceUtc"] = status.WatchingSinceUtc.HasValue
                    ? status.WatchingSinceUtc.Value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)
                    : string.Empty,
                ["WrittenAtUtc"] = status.WrittenAtUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
                ["Events"] = status.Events,
                ["Overflows"] = status.Overflows,
                ["LastSeq"] = status.LastSeq,
                ["Changes"] = changes
            }.ToString(Formatting.None);
        }

        public static HeyexPoolWatchStatus TryParseStatus(string json)
        {
            var o = TryParseObject(json);
            if (o == null || o.Value<int?>("Schema") != Schema) return null;
            DateTimeOffset written;
            if (!TryParseTime(o.Value<string>("WrittenAtUtc"), out written)) return null;
            var status = new HeyexPoolWatchStatus
            {
                AgentInstance = o.Value<string>("AgentInstance") ?? string.Empty,
                AgentVersion = o.Value<string>("AgentVersion") ?? string.Empty,
                Root = o.Value<string>("Root") ?? string.Empty,
                State = o.Value<string>("State") ?? string.Empty,
                Detail = o.Value<string>("Detail") ?? string.Empty,
                WrittenAtUtc = written,
                Events = o.Value<long?>("Events") ?? 0L,
                Overflows = o.Value<long?>("Overflows") ?? 0L,
                LastSeq = o.Value<long?>("LastSeq") ?? 0L
            };
            DateTimeOffset since;
            if (TryParseTime(o.Value<string>("WatchingSinceUtc"), out since)) status.WatchingSinceUtc = since;
            var changes = o["Changes"] as JArray;
            if (changes != null)
            {
                foreach (var token in changes)
                {
                    var row = token as JObject;
                    if (row == null) continue;
                    var seq = row.Value<long?>("Seq") ?? 0L;
                    var folder = row.Value<string>("Folder");
                    DateTimeOffset at;
                    // A folder that is not listable is dropped at ingest.
                    if (seq > 0 && HeyexPoolWatchPath.IsListableFolder(folder) && TryParseTime(row.Value<string>("AtUtc"), out at))
                        status.Changes.Add(new HeyexPoolWatchChange(seq, folder, at));
                }
            }
            return status;
        }

        /// <summary>True when the status is THIS root's watcher heartbeat: state
        /// watching, written within the freshness window, same pool root.</summary>
        public static bool IsLiveWatchOf(HeyexPoolWatchStatus status, string root, DateTimeOffset nowUtc)
        {
            return status != null
                && string.Equals(status.State, StateWatching, StringComparison.Ordinal)
                && nowUtc - status.WrittenAtUtc <= StatusFreshFor
                && HeyexPoolWatchPath.SameRoot(status.Root, root);
        }

        private static JObject TryParseObject(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                // Date-shaped strings must stay strings for the per-field parsing.
                using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
                    return JObject.Load(reader);
            }
            catch (JsonException) { return null; }
            catch (InvalidCastException) { return null; }
        }

        private static bool TryParseTime(string text, out DateTimeOffset value)
        {
            return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out value);
        }
    }

    /// <summary>
    /// One root request as the agent sees it.
    /// </summary>
    public sealed class HeyexPoolWatchRequest
    {
        public HeyexPoolWatchRequest(string root, DateTimeOffset requestedAtUtc) { Root = root; RequestedAtUtc = requestedAtUtc; }
        public string Root { get; private set; }
        public DateTimeOffset RequestedAtUtc { get; private set; }
    }

    /// <summary>One change-buffer row.</summary>
    public sealed class HeyexPoolWatchChange
    {
        public HeyexPoolWatchChange(long seq, string folder, DateTimeOffset atUtc) { Seq = seq; Folder = folder; AtUtc = atUtc; }
        public long Seq { get; private set; }
        public string Folder { get; private set; }
        public DateTimeOffset AtUtc { get; private set; }
    }

    /// <summary>The state file the watcher rewrites.</summary>
    public sealed class HeyexPoolWatchStatus
    {
        public HeyexPoolWatchStatus() { Changes = new List<HeyexPoolWatchChange>(); }
        public string AgentInstance { get; set; }
        public string AgentVersion { get; set; }
        public string Root { get; set; }
        public string State { get; set; }
        public string Detail { get; set; }
        public DateTimeOffset? WatchingSinceUtc { get; set; }
        public DateTimeOffset WrittenAtUtc { get; set; }
        public long Events { get; set; }
        public long Overflows { get; set; }
        public long LastSeq { get; set; }
        public List<HeyexPoolWatchChange> Changes { get; private set; }
    }

    /// <summary>
    /// Path plumbing against an explicit host pool root: full path -> root-relative
    /// id folder, and root comparison. Ordinal-ignore-case throughout.
    /// </summary>
    public static class HeyexPoolWatchPath
    {
        public static bool TryMapToFolder(string root, string fullPath, out string relativeFolder)
        {
            relativeFolder = null;
            var rel = RelativeTo(root, fullPath);
            if (rel == null) return false;
            var parts = rel.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2 || !HeyexImagePoolLayout.IsPoolName(parts[0])) return false;
            var idCount = 1;
            for (int i = 1; i < parts.Length && i < 3; i++)
            {
                if (!HeyexImagePoolLayout.IsIdName(parts[i])) break;
                idCount = i + 1;
            }
            if (idCount < 2 || (idCount < 3 && parts.Length > idCount)) return false;
            relativeFolder = string.Join("\\", parts, 0, idCount);
            return true;
        }

        /// <summary>Canonical imagepool folders only: a pool name followed by 1-2 id
        /// levels.</summary>
        public static bool IsListableFolder(string folder)
        {
            if (string.IsNullOrEmpty(folder) || folder.IndexOf('/') >= 0) return false;
            var parts = folder.Split(new[] { '\\' });
            if (parts.Length < 2 || parts.Length > 3 || !HeyexImagePoolLayout.IsPoolName(parts[0])) return false;
            for (int i = 1; i < parts.Length; i++)
                if (!HeyexImagePoolLayout.IsIdName(parts[i])) return false;
            return true;
        }

        /// <summary>Ordinal-ignore-case root comparison with trailing '\' forms
        /// folded and the filesystem root kept intact.</summary>
        public static bool SameRoot(string a, string b)
        {
            var x = Normalize(a);
            var y = Normalize(b);
            return x.Length > 0 && string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
        }

        public static string RelativeTo(string root, string fullPath)
        {
            var r = Normalize(root);
            var f = Normalize(fullPath);
            if (r.Length == 0 || f.Length <= r.Length) return null;
            var sep = r.EndsWith("\\", StringComparison.Ordinal) ? 0 : 1;
            if (!f.StartsWith(r, StringComparison.OrdinalIgnoreCase) || (sep == 1 && f[r.Length] != '\\')) return null;
            return f.Substring(r.Length + sep);
        }

        private static string Normalize(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return string.Empty;
            var p = path.Trim().Replace('/', '\\');
            while (p.Length > 3 && p.EndsWith("\\", StringComparison.Ordinal))
                p = p.Substring(0, p.Length - 1);
            return p;
        }
    }

    /// <summary>
    /// The agent-side change buffer of id folders. Consecutive sequence numbers; a
    /// duplicate folder is moved to most recent and gets a FRESH sequence; overflow
    /// drops the oldest.
    /// </summary>
    public sealed class HeyexPoolWatchBuffer
    {
        private readonly LinkedList<HeyexPoolWatchChange> mOrder = new LinkedList<HeyexPoolWatchChange>();
        private readonly Dictionary<string, LinkedListNode<HeyexPoolWatchChange>> mByFolder
            = new Dictionary<string, LinkedListNode<HeyexPoolWatchChange>>(StringComparer.OrdinalIgnoreCase);

        public long LastSeq { get; private set; }
        public int Count { get { return mOrder.Count; } }

        public bool Add(string folder, DateTimeOffset atUtc)
        {
            if (!HeyexPoolWatchPath.IsListableFolder(folder)) return false;
            LinkedListNode<HeyexPoolWatchChange> dup;
            if (mByFolder.TryGetValue(folder, out dup)) { mOrder.Remove(dup); mByFolder.Remove(folder); }
            LastSeq++;
            var node = mOrder.AddLast(new HeyexPoolWatchChange(LastSeq, folder, atUtc));
            mByFolder[folder] = node;
            while (mOrder.Count > HeyexPoolWatchChannel.MaxChanges) RemoveFirst();
            return true;
        }

        /// <summary>Prunes rows older than ChangeKeep, then returns the remaining
        /// rows.</summary>
        public List<HeyexPoolWatchChange> Snapshot(DateTimeOffset nowUtc)
        {
            while (mOrder.First != null && nowUtc - mOrder.First.Value.AtUtc > HeyexPoolWatchChannel.ChangeKeep) RemoveFirst();
            return new List<HeyexPoolWatchChange>(mOrder);
        }

        /// <summary>Drops every buffered folder.</summary>
        public void Clear()
        {
            mOrder.Clear();
            mByFolder.Clear();
            // LastSeq deliberately survives: resetting it would look like an agent restart.
        }

        private void RemoveFirst()
        {
            mByFolder.Remove(mOrder.First.Value.Folder);
            mOrder.RemoveFirst();
        }
    }

    /// <summary>
    /// Host-side change cursor over one live watch. Identity is the agent instance
    /// + sequence; a same-instance status whose LastSeq regressed is a restart and
    /// resets the cursor. First read: changes within FirstReadWindow.
    /// </summary>
    public sealed class HeyexPoolWatchCursor
    {
        private string mInstance;
        private long mLastSeq;

        public string Instance { get { return mInstance; } }
        public long LastSeq { get { return mLastSeq; } }

        public List<HeyexPoolWatchChange> Take(HeyexPoolWatchStatus status, string root, DateTimeOffset nowUtc)
        {
            var result = new List<HeyexPoolWatchChange>();
            if (!HeyexPoolWatchChannel.IsLiveWatchOf(status, root, nowUtc)) return result;
            bool sameInstance = mInstance != null && string.Equals(mInstance, status.AgentInstance, StringComparison.Ordinal);
            if (sameInstance && status.LastSeq < mLastSeq) sameInstance = false; // agent restart, same process identity
            foreach (var change in status.Changes)
            {
                if (sameInstance ? change.Seq > mLastSeq : nowUtc - change.AtUtc <= HeyexPoolWatchChannel.FirstReadWindow)
                    result.Add(change);
            }
            mInstance = status.AgentInstance;
            // The cursor follows the status LastSeq, not the max of the rows present:
            // an overflowed buffer keeps the sequence while dropping old rows.
            mLastSeq = Math.Max(sameInstance ? mLastSeq : 0L, status.LastSeq);
            return result;
        }

        public void Reset() { mInstance = null; mLastSeq = 0; }
    }
}
