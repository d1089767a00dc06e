using System;
using System.Collections.Generic;
using System.Linq;

namespace LORVIDEX.Core.Zenlelio
{
    /// <summary>
    /// One acquisition as the exam catalog presents it: the image rows that share one
    /// acquisition key, kept in a stable member order.
    /// </summary>
    public sealed class CirrusAcquisitionGroup
    {
        CirrusRole[] mRoles;
        int mRolesVersion = -1;
        // Capture facts the group currently stands on. Seeded from the first image it
        // indexed and re-read from the representative member on every membership change.
        CirrusSeriesFacts mFacts;

        internal CirrusAcquisitionGroup(string key, CirrusFileFacts first)
        {
            Key = key;
            mFacts = first.Shared;
        }

        /// <summary>Stable identity: the acquisition key the group was created with.</summary>
        public string Key
        {
            get;
        }
        public string PatientHash
        {
            get { return mFacts.PatientHash; }
        }
        public string SeriesUid
        {
            get { return mFacts.SeriesUid; }
        }

        /// <summary>The smallest row id among the members.</summary>
        public long Id
        {
            get;
            private set;
        }
        public string StudyUid
        {
            get { return mFacts.StudyUid; }
        }
        public string Eye
        {
            get { return mFacts.Eye; }
        }
        public string PpsDate
        {
            get { return mFacts.PpsDate; }
        }
        public string PpsTime
        {
            get { return mFacts.PpsTime; }
        }
        public string Protocol
        {
            get { return mFacts.Protocol; }
        }

        /// <summary>
        /// When the acquisition happened: the representative member's capture time, or the
        /// earliest capture time among the members when that one carries none. Null when no
        /// member carries a capture time.
        /// </summary>
        public DateTime? CapturedLocal
        {
            get;
            private set;
        }

        /// <summary>
        /// The day key of <see cref="CapturedLocal"/>, re-derived on every call.
        /// </summary>
        public string CaptureDay
        {
            get { return CirrusCapture.Day(CapturedLocal); }
        }

        /// <summary>The completed-bundle link: patient hash + study UID + eye + PPS
        /// date/time.</summary>
        public string LinkKey
        {
            get { return CirrusBundleBuilder.Key(PatientHash, StudyUid, Eye, PpsDate, PpsTime); }
        }

        /// <summary><see cref="LinkKey"/>'s hash — internal, for the index's grouping map.</summary>
        internal ulong LinkHash { get { return mFacts.LinkHash; } }

        /// <summary>Live link view of <see cref="LinkKey"/>'s facts — internal, for the
        /// index's link comparisons.</summary>
        internal CirrusSeriesFacts LinkFacts { get { return mFacts; } }

        public IReadOnlyList<CirrusCatalogRow> Members
        {
            get { return mMembers; }
        }

        /// <summary>Any member discovered as new.</summary>
        public bool HasNewDiscovery
        {
            get;
            private set;
        }

        /// <summary>The earliest observation among the members discovered as new. Zero when
        /// no member was discovered as new.</summary>
        public long FirstAppearedTicks
        {
            get
            {
                long liveIngested = 0;
                foreach (CirrusCatalogRow row in mMembers)
                {
                    if (row.DiscoveredNew && (liveIngested == 0 || row.ObservedTicks < liveIngested))
                    {
                        liveIngested = row.ObservedTicks;
                    }
                }
                return liveIngested;
            }
        }

        /// <summary>The newest write time among non-gone members.</summary>
        public long NewestWriteTicks
        {
            get
            {
                long newest = 0;
                foreach (CirrusCatalogRow row in mMembers)
                {
                    if (!row.Gone && row.WriteTicks > newest)
                    {
                        newest = row.WriteTicks;
                    }
                }
                return newest;
            }
        }

        /// <summary>
        /// Membership/identity version: bumps on every membership or stamp change.
        /// </summary>
        public int Version
        {
            get;
            private set;
        }

        /// <summary>Ticks at which the group's images were last seen settled — 0 = not yet.
        /// Reset to 0 on every <see cref="Touch"/>.</summary>
        public long ImagesSettledTicks
        {
            get;
            internal set;
        }

        internal void Add(CirrusCatalogRow row)
        {
            if (mMembers.Contains(row))
            {
                Touch();
                return;
            }
            int at = mMembers.Count;
            while (at > 0 && CompareMembers(mMembers[at - 1], row) > 0)
            {
                at--;
            }
            mMembers.Insert(at, row);
            Refresh();
        }

        internal bool Remove(CirrusCatalogRow row)
        {
            bool removed = mMembers.Remove(row);
            if (removed)
            {
                Refresh();
            }
            return removed;
        }

        internal void Touch()
        {
            Version++;
            ImagesSettledTicks = 0;
        }

        /// <summary>Role of one member. Cached per <see cref="Version"/>.</summary>
        public CirrusRole RoleOf(CirrusCatalogRow row)
        {
            if (mRoles == null || mRolesVersion != Version)
            {
                var objects = new List<CirrusObject>(mMembers.Count);
                foreach (CirrusCatalogRow member in mMembers)
                {
                    objects.Add(member.Facts.ToRoleObject(member.Name));
                }
                CirrusRoleClassifier.ClassifySeries(objects);
                var roles = new CirrusRole[mMembers.Count];
                for (int i = 0; i < roles.Length; i++)
                {
                    roles[i] = objects[i].Role;
                }
                mRoles = roles;
                mRolesVersion = Version;
            }
            int at = mMembers.IndexOf(row);
            return at < 0 || at >= mRoles.Length ? CirrusRole.Unknown : mRoles[at];
        }

        /// <summary>
        /// Whether one member belongs in the upload bundle, by the shared
        /// <see cref="CirrusUploadPolicy"/>.
        /// </summary>
        public bool IsUploaded(CirrusCatalogRow row)
        {
            return CirrusUploadPolicy.IsUploaded(row.Facts, RoleOf(row));
        }

        /// <summary>
        /// True when any member classifies as the acquisition's cube.
        /// </summary>
        public bool HasCube
        {
            get { return mMembers.Any(m => RoleOf(m) == CirrusRole.Cube); }
        }

        void Refresh()
        {
            Touch();
            if (mMembers.Count == 0)
            {
                return;
            }
            long id = long.MaxValue;
            bool isNew = false;
            CirrusCatalogRow firstScanned = null;
            DateTime? firstCaptured = null;
            foreach (CirrusCatalogRow member in mMembers)
            {
                id = Math.Min(id, member.Id);
                isNew |= member.DiscoveredNew;
                if (firstScanned == null && !string.IsNullOrEmpty(member.Facts.PpsTime))
                {
                    firstScanned = member;
                }
                if (member.Facts.CapturedLocal.HasValue
                    && (!firstCaptured.HasValue || member.Facts.CapturedLocal.Value < firstCaptured.Value))
                {
                    firstCaptured = member.Facts.CapturedLocal;
                }
            }
            Id = id;
            HasNewDiscovery = isNew;
            CirrusFileFacts facts = (firstScanned ?? mMembers[0]).Facts;
            mFacts = facts.Shared;
            // A representative member without a capture clock falls back to the earliest
            // stamped member, which keeps the group dated.
            CapturedLocal = facts.CapturedLocal ?? firstCaptured;
        }

        // Stable member order (by key, not arrival order): Instance first, then bucket,
        // then name. Members with no Instance sort after every member that has one.
        readonly List<CirrusCatalogRow> mMembers = new List<CirrusCatalogRow>(4);

        static int CompareMembers(CirrusCatalogRow a, CirrusCatalogRow b)
        {
            int order = (a.Facts.Instance ?? int.MaxValue).CompareTo(b.Facts.Instance ?? int.MaxValue);
            if (order == 0)
            {
                order = string.CompareOrdinal(a.Bucket, b.Bucket);
            }
            return order == 0 ? string.CompareOrdinal(a.Name, b.Name) : order;
        }
    }
}
