namespace LORVIDEX.Core.EyeSuite.Imaging {
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Carries the image watch's state between passes: when each family was first seen, what the list held the first
    /// time it was read, and which listed families were written to since. The copies let a caller carry that state on.
    /// </summary>
    public sealed class EyeSuiteImageWatch {
        private readonly Dictionary<string, long> mFirstSeen = new Dictionary<string, long>(StringComparer.Ordinal);

        private readonly Dictionary<uint, long> mLastFingerprint = new Dictionary<uint, long>();

        private readonly HashSet<string> mChanged = new HashSet<string>(StringComparer.Ordinal);

        // Null until the first read, so that "not read yet" is never mistaken for "read and empty".
        private HashSet<uint> mPresentAtFirstRead;

        public IReadOnlyDictionary<string, long> FirstSeenUtcTicks {
            get {
                return mFirstSeen;
            }
        }

        /// <summary>
        /// What was on the list the first time it was read, or null while nothing has been read.
        /// </summary>
        public IReadOnlyCollection<uint> PresentAtFirstRead {
            get {
                return mPresentAtFirstRead;
            }
        }

        // Which listed families had a row change its fingerprint between two reads.
        public IReadOnlyCollection<string> ChangedWhileWatched {
            get {
                return mChanged;
            }
        }

        public bool Observe(IEnumerable<EyeSuiteImageRecord> rows, long nowUtcTicks) {
            List<EyeSuiteImageRecord> listed = (rows ?? Enumerable.Empty<EyeSuiteImageRecord>()).Where(row => row != null).ToList();
            bool changed = false;
            if (mPresentAtFirstRead == null) {
                mPresentAtFirstRead = new HashSet<uint>(listed.Select(row => row.ImageKey));
                changed = true;
            }
            HashSet<string> listedKeys = new HashSet<string>(StringComparer.Ordinal);
            foreach (EyeSuiteImageRecord row in listed) {
                long fingerprint = EyeSuiteImageKeys.RowFingerprint(row);
                string key = EyeSuiteImagePlanner.FirstSeenKey(row);
                listedKeys.Add(key);
                if (mLastFingerprint.TryGetValue(row.ImageKey, out long previous) && previous != fingerprint) {
                    if (mChanged.Add(key)) {
                        changed = true;
                    }
                }
                mLastFingerprint[row.ImageKey] = fingerprint;
            }
            // A family that is no longer listed no longer counts as changed.
            if (mChanged.RemoveWhere(key => !listedKeys.Contains(key)) > 0) {
                changed = true;
            }
            return EyeSuiteImagePlanner.UpdateFirstSeen(mFirstSeen, listed, nowUtcTicks) || changed;
        }

        public void Clear() {
            mFirstSeen.Clear();
            mLastFingerprint.Clear();
            mChanged.Clear();
            mPresentAtFirstRead = null;
        }

        public Dictionary<string, long> CopyFirstSeen() {
            return new Dictionary<string, long>(mFirstSeen, StringComparer.Ordinal);
        }

        public HashSet<uint> CopyPresentAtFirstRead() {
            return mPresentAtFirstRead == null ? null : new HashSet<uint>(mPresentAtFirstRead);
        }

        public HashSet<string> CopyChangedWhileWatched() {
            return new HashSet<string>(mChanged, StringComparer.Ordinal);
        }
    }
}
