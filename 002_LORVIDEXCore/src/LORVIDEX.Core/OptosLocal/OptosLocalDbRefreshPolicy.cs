using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.OptosLocal
{
    /// <summary>
    /// The snapshot-refresh decision, answered from file stamps alone without reading any
    /// candidate database, plus the back-off after failed refreshes.
    /// </summary>
    public sealed class OptosLocalDbRefreshPolicy
    {
        /// <summary>
        /// The freshness window: a snapshot at least this old is refreshed even when no stamp
        /// has moved.
        /// </summary>
        public const long DefaultMaxSnapshotAgeTicks = 3_000_000_000L; // 5 minutes

        /// <summary>
        /// First delay after a refresh fails, doubled on each further consecutive failure.
        /// </summary>
        public const long InitialFailureDelayTicks = 20_000_000L; // 2 seconds

        /// <summary>Backoff ceiling for repeated failures.</summary>
        public const long MaximumFailureDelayTicks = 600_000_000L; // 60 seconds

        /// <summary>
        /// Minimum rest between consecutive refreshes while the observed stamp keeps moving.
        /// </summary>
        public const long DefaultMinStampRefreshIntervalTicks = 50_000_000L; // 5 seconds

        public OptosLocalDbRefreshPolicy() : this(DefaultMaxSnapshotAgeTicks)
        {
        }

        public OptosLocalDbRefreshPolicy(long maxSnapshotAgeTicks)
        {
            if (maxSnapshotAgeTicks < 0)
                throw new ArgumentOutOfRangeException("maxSnapshotAgeTicks");
            MaxSnapshotAgeTicks = maxSnapshotAgeTicks;
        }

        public long MaxSnapshotAgeTicks { get; private set; }

        /// <summary>0 unless the most recent refresh attempt failed and has not succeeded yet.</summary>
        public int ConsecutiveFailures { get; private set; }

        /// <summary>
        /// Delay the caller should wait before its next refresh attempt, doubling from
        /// <see cref="InitialFailureDelayTicks"/> up to <see cref="MaximumFailureDelayTicks"/>.
        /// Zero while no refresh is owed after a failure.
        /// </summary>
        public long NextAttemptDelayTicks { get; private set; }

        /// <summary>
        /// True when the observed stamp (size or last write) differs from the snapshot's, or
        /// when the freshness window has elapsed since the last refresh.
        /// </summary>
        public bool ShouldRefresh(
            long observedSizeBytes,
            long observedLastWriteUtcTicks,
            long snapshotSizeBytes,
            long snapshotLastWriteUtcTicks,
            long nowUtcTicks,
            long lastRefreshUtcTicks)
        {
            return ShouldRefresh(
                observedSizeBytes,
                observedLastWriteUtcTicks,
                snapshotSizeBytes,
                snapshotLastWriteUtcTicks,
                nowUtcTicks,
                lastRefreshUtcTicks,
                true);
        }

        /// <summary>
        /// As above, except that a moved stamp forces a refresh only while
        /// <paramref name="identityWorkPending"/> is true; otherwise only the freshness window
        /// counts.
        /// </summary>
        public bool ShouldRefresh(
            long observedSizeBytes,
            long observedLastWriteUtcTicks,
            long snapshotSizeBytes,
            long snapshotLastWriteUtcTicks,
            long nowUtcTicks,
            long lastRefreshUtcTicks,
            bool identityWorkPending)
        {
            ValidateNonNegative(observedSizeBytes, "observedSizeBytes");
            ValidateNonNegative(observedLastWriteUtcTicks, "observedLastWriteUtcTicks");
            ValidateNonNegative(snapshotSizeBytes, "snapshotSizeBytes");
            ValidateNonNegative(snapshotLastWriteUtcTicks, "snapshotLastWriteUtcTicks");
            ValidateNonNegative(nowUtcTicks, "nowUtcTicks");
            ValidateNonNegative(lastRefreshUtcTicks, "lastRefreshUtcTicks");

            if (identityWorkPending
                && (observedSizeBytes != snapshotSizeBytes
                    || observedLastWriteUtcTicks != snapshotLastWriteUtcTicks))
                return true;

            return nowUtcTicks >= lastRefreshUtcTicks
                   && nowUtcTicks - lastRefreshUtcTicks >= MaxSnapshotAgeTicks;
        }

        /// <summary>
        /// When the stamp moved: true if no refresh has happened yet, otherwise once at least
        /// <see cref="DefaultMinStampRefreshIntervalTicks"/> have passed since the last one.
        /// When the stamp is unchanged: true once the freshness window has elapsed.
        /// </summary>
        public bool ShouldRefreshForStampChange(
            long observedSizeBytes,
            long observedLastWriteUtcTicks,
            long snapshotSizeBytes,
            long snapshotLastWriteUtcTicks,
            long nowUtcTicks,
            long lastRefreshUtcTicks)
        {
            ValidateNonNegative(observedSizeBytes, "observedSizeBytes");
            ValidateNonNegative(observedLastWriteUtcTicks, "observedLastWriteUtcTicks");
            ValidateNonNegative(snapshotSizeBytes, "snapshotSizeBytes");
            ValidateNonNegative(snapshotLastWriteUtcTicks, "snapshotLastWriteUtcTicks");
            ValidateNonNegative(nowUtcTicks, "nowUtcTicks");
            ValidateNonNegative(lastRefreshUtcTicks, "lastRefreshUtcTicks");

            if (observedSizeBytes != snapshotSizeBytes
                || observedLastWriteUtcTicks != snapshotLastWriteUtcTicks)
            {
                if (lastRefreshUtcTicks == 0L)
                    return true;
                return nowUtcTicks >= lastRefreshUtcTicks
                       && nowUtcTicks - lastRefreshUtcTicks >= DefaultMinStampRefreshIntervalTicks;
            }
            return nowUtcTicks >= lastRefreshUtcTicks
                   && nowUtcTicks - lastRefreshUtcTicks >= MaxSnapshotAgeTicks;
        }

        /// <summary>
        /// Decides how much of the snapshot a refresh needs to re-read, from the last directory
        /// listing (<paramref name="observed"/>) and the set the snapshot was decoded from
        /// (<paramref name="snapshot"/>).
        /// <list type="bullet">
        /// <item><description><see cref="OptosLocalDbRefreshScope.None"/> — nothing observed has
        /// moved and the freshness window has not elapsed.</description></item>
        /// <item><description><see cref="OptosLocalDbRefreshScope.SelectedOnly"/> — only the
        /// selected database's stamp moved, or the freshness window elapsed.</description></item>
        /// <item><description><see cref="OptosLocalDbRefreshScope.Full"/> — no snapshot, no
        /// selected name, a selected name missing from either list, lists of different length,
        /// or another candidate whose stamp moved or disappeared.</description></item>
        /// </list>
        /// </summary>
        public OptosLocalDbRefreshScope DecideRefreshScope(
            IReadOnlyList<OptosLocalDbCandidateStamp> observed,
            IReadOnlyList<OptosLocalDbCandidateStamp> snapshot,
            string selectedFileName,
            long nowUtcTicks,
            long lastRefreshUtcTicks)
        {
            return DecideRefreshScope(
                observed,
                snapshot,
                selectedFileName,
                nowUtcTicks,
                lastRefreshUtcTicks,
                false);
        }

        /// <summary>
        /// As above; when <paramref name="pickProvisional"/> is true a
        /// <see cref="OptosLocalDbRefreshScope.SelectedOnly"/> answer is raised to
        /// <see cref="OptosLocalDbRefreshScope.Full"/>.
        /// </summary>
        public OptosLocalDbRefreshScope DecideRefreshScope(
            IReadOnlyList<OptosLocalDbCandidateStamp> observed,
            IReadOnlyList<OptosLocalDbCandidateStamp> snapshot,
            string selectedFileName,
            long nowUtcTicks,
            long lastRefreshUtcTicks,
            bool pickProvisional)
        {
            OptosLocalDbRefreshScope scope = DecideRefreshScopeCore(
                observed, snapshot, selectedFileName, nowUtcTicks, lastRefreshUtcTicks);
            if (pickProvisional && scope == OptosLocalDbRefreshScope.SelectedOnly)
                return OptosLocalDbRefreshScope.Full;
            return scope;
        }

        /// <summary>
        /// True when some candidate other than the selected one, and not among
        /// <paramref name="usableFileNames"/>, carries a last-write stamp at least as new as the
        /// selected database's. False when the selected database is not among the candidates.
        /// </summary>
        public static bool IsPickProvisional(
            string selectedFileName,
            IReadOnlyList<OptosLocalDbCandidateStamp> candidates,
            IEnumerable<string> usableFileNames)
        {
            if (selectedFileName == null)
                throw new ArgumentNullException("selectedFileName");
            if (candidates == null)
                throw new ArgumentNullException("candidates");
            if (usableFileNames == null)
                throw new ArgumentNullException("usableFileNames");

            OptosLocalDbCandidateStamp selected = FindStamp(candidates, selectedFileName);
            if (selected == null)
                return false;

            var usable = new HashSet<string>(usableFileNames, StringComparer.OrdinalIgnoreCase);
            foreach (OptosLocalDbCandidateStamp candidate in candidates)
            {
                if (!string.Equals(candidate.FileName, selectedFileName, StringComparison.OrdinalIgnoreCase)
                    && !usable.Contains(candidate.FileName)
                    && candidate.LastWriteUtcTicks >= selected.LastWriteUtcTicks)
                    return true;
            }
            return false;
        }

        private OptosLocalDbRefreshScope DecideRefreshScopeCore(
            IReadOnlyList<OptosLocalDbCandidateStamp> observed,
            IReadOnlyList<OptosLocalDbCandidateStamp> snapshot,
            string selectedFileName,
            long nowUtcTicks,
            long lastRefreshUtcTicks)
        {
            if (observed == null)
                throw new ArgumentNullException("observed");
            ValidateNonNegative(nowUtcTicks, "nowUtcTicks");
            ValidateNonNegative(lastRefreshUtcTicks, "lastRefreshUtcTicks");

            if (snapshot == null || selectedFileName == null)
                return OptosLocalDbRefreshScope.Full;

            OptosLocalDbCandidateStamp selectedObserved = FindStamp(observed, selectedFileName);
            OptosLocalDbCandidateStamp selectedSnapshot = FindStamp(snapshot, selectedFileName);

            if (selectedObserved == null || selectedSnapshot == null)
                return OptosLocalDbRefreshScope.Full;
            if (observed.Count != snapshot.Count)
                return OptosLocalDbRefreshScope.Full;
            foreach (OptosLocalDbCandidateStamp candidate in snapshot)
            {
                if (candidate == null)
                    throw new ArgumentException("Stamp collections cannot contain null entries.", "snapshot");
                OptosLocalDbCandidateStamp observedCandidate = FindStamp(observed, candidate.FileName);
                if (observedCandidate == null)
                    return OptosLocalDbRefreshScope.Full;
                // A replaced selected database is the one stamp expected to move.
                if (!string.Equals(candidate.FileName, selectedFileName, StringComparison.OrdinalIgnoreCase)
                    && !observedCandidate.SameStampAs(candidate))
                    return OptosLocalDbRefreshScope.Full;
            }

            if (!selectedObserved.SameStampAs(selectedSnapshot))
                return OptosLocalDbRefreshScope.SelectedOnly;

            if (nowUtcTicks < lastRefreshUtcTicks
                || nowUtcTicks - lastRefreshUtcTicks < MaxSnapshotAgeTicks)
                return OptosLocalDbRefreshScope.None;

            return OptosLocalDbRefreshScope.SelectedOnly;
        }

        private static OptosLocalDbCandidateStamp FindStamp(
            IReadOnlyList<OptosLocalDbCandidateStamp> stamps,
            string fileName)
        {
            for (int index = 0; index < stamps.Count; index++)
            {
                OptosLocalDbCandidateStamp candidate = stamps[index];
                if (candidate == null)
                    throw new ArgumentException("Stamp collections cannot contain null entries.", "stamps");
                if (string.Equals(candidate.FileName, fileName, StringComparison.OrdinalIgnoreCase))
                    return candidate;
            }
            return null;
        }

        /// <summary>
        /// Records a refresh attempt that did not produce a usable snapshot. Returns the delay
        /// the caller should wait before trying again.
        /// </summary>
        public long OnRefreshFailed()
        {
            if (ConsecutiveFailures < int.MaxValue)
                ConsecutiveFailures++;

            if (NextAttemptDelayTicks == 0)
                NextAttemptDelayTicks = InitialFailureDelayTicks;
            else if (NextAttemptDelayTicks >= MaximumFailureDelayTicks / 2)
                NextAttemptDelayTicks = MaximumFailureDelayTicks;
            else
                NextAttemptDelayTicks *= 2;

            return NextAttemptDelayTicks;
        }

        /// <summary>A usable snapshot is in hand; stop backing off.</summary>
        public void OnRefreshSucceeded()
        {
            ConsecutiveFailures = 0;
            NextAttemptDelayTicks = 0L;
        }

        private static void ValidateNonNegative(long value, string parameterName)
        {
            if (value < 0)
                throw new ArgumentOutOfRangeException(parameterName);
        }
    }
}
