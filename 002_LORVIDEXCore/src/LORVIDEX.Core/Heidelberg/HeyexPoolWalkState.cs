using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>
    /// Cross-restart checkpoint of the pool walk: the set of completed id folders,
    /// serialized to a plain text file so a restart doesn't re-walk the whole pool.
    /// </summary>
    public sealed class HeyexPoolWalkState
    {
        public const string VersionHeader = "# heyex-pool-walk v1";

        // Record prefixes, one per row class. Done lines stay prefix-less.
        private const string RootPrefix = "root\t";
        private const string SweepPrefix = "sweep\t";
        private const string GenerationPrefix = "gen\t";
        private const string DirectPrefix = "direct\t";

        /// <summary>folder -> stamp under which the folder and every child listed under
        /// it completed. Keyed by relative path, ordinal-ignore-case. Depth 2 and 3 only;
        /// dropped by ForgetWithAncestors when a child reports a change.</summary>
        private readonly Dictionary<string, long> mDone = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        /// <summary>folder -> children still waiting on their own completion. Empty ->
        /// the folder is done.</summary>
        private readonly Dictionary<string, HashSet<string>> mPending = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>folder -> stamp as of its listing, carried from OnListed to
        /// Complete.</summary>
        private readonly Dictionary<string, long> mListedStamp = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        /// <summary>folder -> latest direct-mode stamp observed (depth 1-2), in memory
        /// only.</summary>
        private readonly Dictionary<string, long> mDirect = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        /// <summary>folder -> committed direct-mode stamp (depth 1-2), persisted at
        /// save.</summary>
        private readonly Dictionary<string, long> mDirectCommitted = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        public HeyexPoolWalkState(string root)
        {
            Root = root ?? string.Empty;
        }

        /// <summary>The pool root this checkpoint belongs to.</summary>
        public string Root { get; private set; }

        public int DoneCount { get { return mDone.Count; } }

        /// <summary>Number of folders still waiting on children.</summary>
        public int PendingCount { get { return mPending.Count; } }

        /// <summary>Incremental-sweep bound: the last folder recorded by NoteSwept.</summary>
        public string SweepAfter { get; private set; }

        /// <summary>Record how far the incremental sweep has gone. An equal value
        /// (case-insensitive) is ignored; any other value replaces the bound.</summary>
        public void NoteSwept(string patientFolder)
        {
            if (string.IsNullOrEmpty(patientFolder)) return;
            if (string.Equals(SweepAfter, patientFolder, StringComparison.OrdinalIgnoreCase)) return;
            SweepAfter = patientFolder;
            SweepChanged = true;
        }

        /// <summary>True when the sweep bound or the direct stamps changed since the
        /// last save.</summary>
        public bool SweepChanged { get; private set; }

        /// <summary>Direct stamps observed in memory (depth 1-2). Not persisted.</summary>
        public IReadOnlyDictionary<string, long> DirectStamps { get { return mDirect; } }

        /// <summary>Record a direct-mode stamp. Only depth 1 and 2 folders count. With
        /// <paramref name="commit"/> the stamp is also committed for persistence;
        /// without it, a changed in-memory stamp still marks the pass changed.</summary>
        public void NoteDirectStamp(string folder, long stamp, bool commit)
        {
            if (string.IsNullOrEmpty(folder) || stamp <= 0) return;
            var d = DepthOf(folder);
            if (d != 1 && d != 2) return;
            long prev;
            var inMemory = mDirect.TryGetValue(folder, out prev) && prev == stamp;
            mDirect[folder] = stamp;
            if (commit)
            {
                long committedForFolder;
                if (!mDirectCommitted.TryGetValue(folder, out committedForFolder) || committedForFolder != stamp)
                {
                    mDirectCommitted[folder] = stamp;
                    SweepChanged = true;
                }
            }
            else if (!inMemory)
            {
                SweepChanged = true;
            }
        }

        /// <summary>Committed direct stamps (depth 1-2), persisted at save.</summary>
        public IReadOnlyDictionary<string, long> CommittedDirectStamps { get { return mDirectCommitted; } }

        /// <summary>Index generation the checkpoint was built against. Null for files
        /// written without a generation line.</summary>
        public string IndexGeneration { get; set; }

        /// <summary>True when the in-memory checkpoint differs from the last save.</summary>
        public bool Dirty { get; private set; }

        /// <summary>Mark the checkpoint as saved.</summary>
        public void MarkSaved()
        {
            Dirty = false;
            SweepChanged = false;
        }

        /// <summary>Mark that the set changed since the last save.</summary>
        public void MarkDirty()
        {
            Dirty = true;
        }

        /// <summary>Done under the CURRENT stamp. Stamp must be positive — folders
        /// without a usable stamp can't be checkpointed.</summary>
        public bool IsDone(string folder, long stamp)
        {
            long s;
            return stamp > 0 && folder != null && mDone.TryGetValue(folder, out s) && s == stamp;
        }

        /// <summary>Folder stamps within the recent window are re-walked even when
        /// checkpointed.</summary>
        public bool MaySkipAfterRestart(string folder, long stamp, long nowUtcTicks, TimeSpan recentWindow)
        {
            return IsDone(folder, stamp) && nowUtcTicks - stamp > recentWindow.Ticks;
        }

        /// <summary>Record that the folder's listing completed. <paramref name="pendingChildren"/>
        /// are the child ids that still need to complete before the folder may be
        /// declared done: an empty set completes the folder immediately; otherwise the
        /// folder waits for OnChildDone/OnChildChanged.</summary>
        public void OnListed(string folder, long stamp, IEnumerable<string> pendingChildren)
        {
            if (string.IsNullOrEmpty(folder)) return;
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (pendingChildren != null) foreach (var c in pendingChildren) { if (!string.IsNullOrEmpty(c)) set.Add(c); }
            mPending[folder] = set;
            mListedStamp[folder] = stamp;
            if (set.Count == 0) Complete(folder); else ForgetWithAncestors(folder);
        }

        /// <summary>One child completed: remove it from its parent's pending set and
        /// complete the parent once the set is empty. Idempotent - a replayed child
        /// event after completion finds no pending entry.</summary>
        public void OnChildDone(string child)
        {
            if (string.IsNullOrEmpty(child)) return;
            var parent = ParentOf(child);
            if (parent == null) return;
            HashSet<string> set;
            if (!mPending.TryGetValue(parent, out set)) return;
            if (set.Remove(child) && set.Count == 0) Complete(parent);
        }

        /// <summary>A child's listing differs from the indexed record: the child and
        /// its ancestors are no longer done.</summary>
        public void OnChildChanged(string child)
        {
            if (string.IsNullOrEmpty(child)) return;
            mPending.Remove(child);
            mListedStamp.Remove(child);
            ForgetWithAncestors(child);
        }

        public void ForgetWithAncestors(string folder)
        {
            for (string f = folder; !string.IsNullOrEmpty(f); f = ParentOf(f))
                if (mDone.Remove(f)) Dirty = true;
        }

        public void Clear(string root)
        {
            if (mDone.Count > 0) Dirty = true;
            mDone.Clear();
            mPending.Clear();
            mListedStamp.Clear();
            mDirect.Clear();
            mDirectCommitted.Clear();
            SweepAfter = null;
            IndexGeneration = null;
            Root = root ?? string.Empty;
        }

        /// <summary>Drops all pending bookkeeping; the done set is kept.</summary>
        public void ResetPending()
        {
            mPending.Clear();
            mListedStamp.Clear();
        }

        /// <summary>Listing complete and every child resolved: the folder is done under
        /// its listed stamp (dropped from pending), and its parent is notified.</summary>
        private void Complete(string folder)
        {
            long stamp;
            mListedStamp.TryGetValue(folder, out stamp);
            mPending.Remove(folder);
            mListedStamp.Remove(folder);
            var depth = DepthOf(folder);
            // Only depth-2 and depth-3 folders with a positive stamp enter the done set.
            if ((depth == 2 || depth == 3) && stamp > 0) {
                long prev;
                if (!mDone.TryGetValue(folder, out prev) || prev != stamp) { mDone[folder] = stamp; Dirty = true; }
            }
            // Commit a direct stamp observed for this folder.
            long direct;
            if (depth == 2 && mDirect.TryGetValue(folder, out direct))
            {
                long prevCommit;
                if (!mDirectCommitted.TryGetValue(folder, out prevCommit) || prevCommit != direct)
                {
                    mDirectCommitted[folder] = direct;
                    SweepChanged = true;
                }
            }
            OnChildDone(folder);
        }

        public static string ParentOf(string folder)
        {
            if (string.IsNullOrEmpty(folder)) return null;
            int i = folder.LastIndexOf('\\');
            return i <= 0 ? null : folder.Substring(0, i);
        }

        public static int DepthOf(string folder)
        {
            if (string.IsNullOrEmpty(folder)) return 0;
            int n = 1;
            for (int i = 0; i < folder.Length; i++) if (folder[i] == '\\') n++;
            return n;
        }

        public string Serialize()
        {
            var sb = new StringBuilder(64 + mDone.Count * 40);
            sb.Append(VersionHeader).Append('\n');
            sb.Append(RootPrefix).Append(Safe(Root)).Append('\n');
            if (!string.IsNullOrEmpty(IndexGeneration)) sb.Append(GenerationPrefix).Append(Safe(IndexGeneration)).Append('\n');
            if (!string.IsNullOrEmpty(SweepAfter)) sb.Append(SweepPrefix).Append(Safe(SweepAfter)).Append('\n');
            foreach (var kv in mDirectCommitted) sb.Append(DirectPrefix).Append(Safe(kv.Key)).Append('\t').Append(kv.Value.ToString(CultureInfo.InvariantCulture)).Append('\n');
            foreach (var kv in mDone) sb.Append(Safe(kv.Key)).Append('\t').Append(kv.Value.ToString(CultureInfo.InvariantCulture)).Append('\n');
            return sb.ToString();
        }

        /// <summary>Parses a checkpoint file. Returns false when the version header is
        /// missing or the recorded root doesn't match <paramref name="expectedRoot"/> —
        /// the checkpoint is a per-root unit.</summary>
        public static bool TryDeserialize(string serialized, string expectedRoot, out HeyexPoolWalkState state)
        {
            state = new HeyexPoolWalkState(expectedRoot);
            if (string.IsNullOrWhiteSpace(serialized)) return false;
            var lines = serialized.Replace("\r\n", "\n").Replace('\r', '\n').Split(new[] { '\n' });
            if (lines.Length < 2 || !string.Equals(lines[0], VersionHeader, StringComparison.Ordinal)) return false;
            // Root line is mandatory and authoritative: no root line / no match →
            // not this checkpoint (returns false, the caller walks from empty).
            if (!lines[1].StartsWith(RootPrefix, StringComparison.Ordinal)) return false;
            if (!string.Equals(lines[1].Substring(RootPrefix.Length), Safe(expectedRoot ?? string.Empty), StringComparison.OrdinalIgnoreCase)) return false;
            for (int i = 2; i < lines.Length; i++)
            {
                var line = lines[i];
                if (line.Length == 0) continue;
                if (line.StartsWith(GenerationPrefix, StringComparison.Ordinal))
                {
                    state.IndexGeneration = line.Substring(GenerationPrefix.Length);
                    continue;
                }
                if (line.StartsWith(SweepPrefix, StringComparison.Ordinal))
                {
                    // Only a depth-2 bound is restored.
                    var bound = line.Substring(SweepPrefix.Length);
                    if (DepthOf(bound) == 2) state.SweepAfter = bound;
                    continue;
                }
                if (line.StartsWith(DirectPrefix, StringComparison.Ordinal))
                {
                    var rest = line.Substring(DirectPrefix.Length);
                    var dTab = rest.IndexOf('\t');
                    long ds;
                    if (dTab > 0 && long.TryParse(rest.Substring(dTab + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out ds) && ds > 0)
                    {
                        var f = rest.Substring(0, dTab);
                        var dd = DepthOf(f);
                        // Direct-stamp keys are depth 1 and 2 only.
                        if (dd == 1 || dd == 2) { state.mDirect[f] = ds; state.mDirectCommitted[f] = ds; }
                    }
                    continue;
                }
                int tab = line.IndexOf('\t');
                long stamp;
                // Done lines: positive stamp, depth-2 or depth-3 folder.
                if (tab > 0 && long.TryParse(line.Substring(tab + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out stamp) && stamp > 0)
                {
                    var folder = line.Substring(0, tab);
                    var depth = DepthOf(folder);
                    if (depth == 2 || depth == 3)
                        state.mDone[folder] = stamp;
                }
            }
            return true;
        }

        private static string Safe(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            return value.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        }
    }
}
