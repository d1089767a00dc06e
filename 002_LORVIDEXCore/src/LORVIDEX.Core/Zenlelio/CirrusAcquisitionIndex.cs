using System;
using System.Collections.Generic;
using System.Linq;

namespace LORVIDEX.Core.Zenlelio
{
    /// <summary>
    /// Identity map from acquisition key to its grouping, plus the analysis rows bucketed
    /// by capture link. Mutation is driven by per-row edits (`Add`/`Remove`/`StampChanged`),
    /// each of which marks the groups and analyses it changes as touched.
    /// </summary>
    public sealed class CirrusAcquisitionIndex
    {
        public int Count { get { return mGroups.Count; } }

        /// <summary>
        /// Unordered walk of the groups at call time.
        /// </summary>
        public IEnumerable<CirrusAcquisitionGroup> Groups { get { return mGroups.Values; } }

        public int AnalysisCount { get; private set; }
        public int UnrecognizedCount { get; private set; }
        public IReadOnlyCollection<CirrusCatalogRow> Unlinked { get { return mUnlinked; } }

        public bool TryGet(string key, out CirrusAcquisitionGroup group)
        {
            return mGroups.TryGetValue(key ?? string.Empty, out group);
        }

        /// <summary>Analyses sharing this acquisition's capture link (PPS time plus
        /// patient/study UIDs and eye; empty when the PPS time is absent).</summary>
        public IReadOnlyList<CirrusCatalogRow> AnalysesOf(CirrusAcquisitionGroup group)
        {
            List<CirrusCatalogRow> bucket;
            if (group == null || string.IsNullOrEmpty(group.PpsTime)
                || !mAnalysesByLink.TryGetValue(group.LinkHash, out bucket))
            {
                return NoRows;
            }
            // Hash is the bucket key; verify the facts, then copy out only if a collision
            // actually appeared (the bucket is the live one).
            List<CirrusCatalogRow> filtered = null;
            for (int i = 0; i < bucket.Count; i++)
            {
                if (!bucket[i].Facts.SameLink(group.LinkFacts))
                {
                    filtered = filtered ?? bucket.Take(i).ToList();
                }
                else if (filtered != null)
                {
                    filtered.Add(bucket[i]);
                }
            }
            return (IReadOnlyList<CirrusCatalogRow>)filtered ?? bucket;
        }

        /// <summary>Groups sharing this analysis's capture link; empty when the analysis has
        /// no PPS time.
        /// </summary>
        public IReadOnlyList<CirrusAcquisitionGroup> GroupsOf(CirrusCatalogRow analysis)
        {
            List<CirrusAcquisitionGroup> bucket;
            if (analysis == null || analysis.Facts == null || string.IsNullOrEmpty(analysis.Facts.PpsTime)
                || !mGroupsByLink.TryGetValue(analysis.Facts.LinkHash, out bucket))
            {
                return NoGroups;
            }
            // Hash is the bucket key, facts the truth — see AnalysesOf.
            List<CirrusAcquisitionGroup> filtered = null;
            for (int i = 0; i < bucket.Count; i++)
            {
                if (!analysis.Facts.SameLink(bucket[i].LinkFacts))
                {
                    filtered = filtered ?? bucket.Take(i).ToList();
                }
                else if (filtered != null)
                {
                    filtered.Add(bucket[i]);
                }
            }
            return (IReadOnlyList<CirrusAcquisitionGroup>)filtered ?? bucket;
        }

        /// <summary>Groups touched since the last drain. The caller decides
        /// liveness.</summary>
        public List<CirrusAcquisitionGroup> DrainTouched()
        {
            var touched = mTouched.ToList();
            mTouched = mTouched.Count > 1024 ? new HashSet<CirrusAcquisitionGroup>() : mTouched;
            mTouched.Clear();
            return touched;
        }

        /// <summary>
        /// Analysis rows touched since the last drain.
        /// </summary>
        public List<CirrusCatalogRow> DrainTouchedAnalyses()
        {
            var touched = mTouchedAnalyses.ToList();
            mTouchedAnalyses = mTouchedAnalyses.Count > 1024 ? new HashSet<CirrusCatalogRow>() : mTouchedAnalyses;
            mTouchedAnalyses.Clear();
            return touched;
        }

        internal void Add(CirrusCatalogRow row)
        {
            CirrusFileFacts facts = row.Facts;
            if (facts == null || row.Gone)
            {
                return;
            }
            if (facts.IsAnalysis)
            {
                AnalysisCount++;
                row.IndexedAs = CirrusIndexedAs.Analysis;
                ulong link = facts.LinkHash;
                row.IndexRef = link;
                List<CirrusCatalogRow> rows;
                if (!mAnalysesByLink.TryGetValue(link, out rows))
                {
                    rows = new List<CirrusCatalogRow>(1);
                    mAnalysesByLink[link] = rows;
                }
                rows.Add(row);
                mTouchedAnalyses.Add(row);
                if (GroupsOf(row).Count == 0)
                {
                    mUnlinked.Add(row);
                }
                return;
            }
            if (!facts.IsImage)
            {
                UnrecognizedCount++;
                row.IndexedAs = CirrusIndexedAs.Unrecognized;
                return;
            }
            string key = facts.AcquisitionKey;
            CirrusAcquisitionGroup group;
            if (!mGroups.TryGetValue(key, out group))
            {
                group = new CirrusAcquisitionGroup(key, facts);
                mGroups[key] = group;
            }
            // A nonempty group's own hash is authoritative: adding a member may change its
            // facts in place, which would otherwise orphan the entry under its old bucket.
            ulong? oldLink = group.Members.Count > 0 ? group.LinkHash : null;
            group.Add(row);
            row.IndexedAs = CirrusIndexedAs.Image;
            row.IndexRef = group;
            Relink(group, oldLink);
            mTouched.Add(group);
        }

        internal void Remove(CirrusCatalogRow row)
        {
            switch (row.IndexedAs)
            {
                case CirrusIndexedAs.Analysis:
                    ulong link = (ulong)row.IndexRef;
                    List<CirrusCatalogRow> rows;
                    if (mAnalysesByLink.TryGetValue(link, out rows))
                    {
                        rows.Remove(row);
                        if (rows.Count == 0)
                        {
                            mAnalysesByLink.Remove(link);
                        }
                    }
                    mUnlinked.Remove(row);
                    AnalysisCount--;
                    break;
                case CirrusIndexedAs.Unrecognized:
                    UnrecognizedCount--;
                    break;
                case CirrusIndexedAs.Image:
                    var group = row.IndexRef as CirrusAcquisitionGroup;
                    CirrusAcquisitionGroup resolved;
                    // Verify identity: mGroups[key] may now hold a DIFFERENT instance
                    // with that key after a remove-reinsert around this call.
                    if (group != null && mGroups.TryGetValue(group.Key, out resolved)
                        && ReferenceEquals(resolved, group))
                    {
                        ulong oldLink = group.LinkHash;
                        group.Remove(row);
                        if (group.Members.Count == 0)
                        {
                            mGroups.Remove(group.Key);
                            Unlink(group, oldLink);
                        }
                        else
                        {
                            // The removed member may have carried the group's link facts;
                            // the survivors' link decides the bucket now.
                            Relink(group, oldLink);
                        }
                        mTouched.Add(group);
                    }
                    break;
            }
            row.IndexedAs = CirrusIndexedAs.None;
            row.IndexRef = null;
        }

        internal void StampChanged(CirrusCatalogRow row)
        {
            var group = row.IndexRef as CirrusAcquisitionGroup;
            if (row.IndexedAs == CirrusIndexedAs.Image && group != null)
            {
                group.Touch();
                mTouched.Add(group);
            }
            else if (row.IndexedAs == CirrusIndexedAs.Analysis)
            {
                mTouchedAnalyses.Add(row);
            }
        }

        void Relink(CirrusAcquisitionGroup group, ulong? oldLink)
        {
            ulong newLink = group.LinkHash;
            if (oldLink.HasValue && oldLink.Value == newLink
                && mGroupsByLink.TryGetValue(newLink, out List<CirrusAcquisitionGroup> existing)
                && existing.Contains(group))
            {
                return;
            }
            if (oldLink.HasValue)
            {
                Unlink(group, oldLink.Value);
            }
            List<CirrusAcquisitionGroup> byLink;
            if (!mGroupsByLink.TryGetValue(newLink, out byLink))
            {
                byLink = new List<CirrusAcquisitionGroup>(1);
                mGroupsByLink[newLink] = byLink;
            }
            byLink.Add(group);
            // O(1)-bucket early exit: skip the bucket scan when no unlinked rows remain
            if (mUnlinked.Count > 0 && mAnalysesByLink.TryGetValue(newLink, out List<CirrusCatalogRow> rows))
            {
                foreach (CirrusCatalogRow row in rows)
                {
                    if (row.Facts.SameLink(group.LinkFacts) && mUnlinked.Remove(row))
                    {
                        mTouchedAnalyses.Add(row);
                    }
                }
            }
        }

        void Unlink(CirrusAcquisitionGroup group, ulong link)
        {
            List<CirrusAcquisitionGroup> byLink;
            if (mGroupsByLink.TryGetValue(link, out byLink))
            {
                byLink.Remove(group);
                if (byLink.Count == 0)
                {
                    mGroupsByLink.Remove(link);
                }
            }
            List<CirrusCatalogRow> rows;
            if (mAnalysesByLink.TryGetValue(link, out rows))
            {
                foreach (CirrusCatalogRow row in rows)
                {
                    if (GroupsOf(row).Count == 0 && mUnlinked.Add(row))
                    {
                        mTouchedAnalyses.Add(row);
                    }
                }
            }
        }

        static readonly CirrusCatalogRow[] NoRows = new CirrusCatalogRow[0];
        static readonly CirrusAcquisitionGroup[] NoGroups = new CirrusAcquisitionGroup[0];

        readonly Dictionary<string, CirrusAcquisitionGroup> mGroups =
            new Dictionary<string, CirrusAcquisitionGroup>(StringComparer.Ordinal);
        // GroupsOf is consulted for every analysis touch; bucket by link hash instead of
        // scanning the whole registry.
        readonly Dictionary<ulong, List<CirrusAcquisitionGroup>> mGroupsByLink =
            new Dictionary<ulong, List<CirrusAcquisitionGroup>>();
        readonly Dictionary<ulong, List<CirrusCatalogRow>> mAnalysesByLink =
            new Dictionary<ulong, List<CirrusCatalogRow>>();
        readonly HashSet<CirrusCatalogRow> mUnlinked = new HashSet<CirrusCatalogRow>();
        HashSet<CirrusAcquisitionGroup> mTouched = new HashSet<CirrusAcquisitionGroup>();
        HashSet<CirrusCatalogRow> mTouchedAnalyses = new HashSet<CirrusCatalogRow>();
    }
}
