using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LORVIDEX.Core.OptosLocal
{
    /// <summary>
    /// Pure planning half of the local store scanner: classifies path observations against the
    /// ledger and the live backfill window. No file I/O — callers hand in
    /// <see cref="MonacoFileObservation"/> values, so every rule here is testable without a
    /// Monaco laptop.
    /// </summary>
    public static class MonacoStoreScanner
    {
        private const string DicomExtension = ".dcm";
        private const string HeadersSegment = "Headers";

        /// <summary>
        /// Parses the capture timestamp out of a Monaco study-root folder name.
        /// </summary>
        /// <remarks>
        /// The capture timestamp is the text after the folder name's last dot: 17 decimal
        /// digits, yyyyMMddHHmmssfff, in the laptop's local time.
        ///
        /// Returns false when the name carries no parseable capture timestamp; the planner
        /// then falls back on last-write time converted to local.
        /// </remarks>
        public static bool TryParseStudyCaptureLocal(string studyFolderName, out DateTime capturedLocal)
        {
            capturedLocal = default(DateTime);
            if (string.IsNullOrWhiteSpace(studyFolderName))
                return false;

            int dot = studyFolderName.LastIndexOf('.');
            string capture = dot >= 0 ? studyFolderName.Substring(dot + 1) : studyFolderName;
            if (capture.Length != 17 || !capture.All(char.IsDigit))
                return false;

            return DateTime.TryParseExact(
                capture,
                "yyyyMMddHHmmssfff",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out capturedLocal);
        }

        /// <summary>
        /// Plans which observed files are new candidates, ordered newest capture first.
        /// </summary>
        /// <param name="current">Every observation from this pass; companion files are skipped.</param>
        /// <param name="previous">Observations from the prior pass, for the "seen twice" half of upload-stability detection.</param>
        /// <param name="ledger">The allow-list; a path already in it with the same size and stamp is skipped.</param>
        /// <param name="liveWindow">The live backfill window; observations outside it are ignored.</param>
        /// <param name="nowLocalTicks">"Now" in the laptop's local clock, for the window check. Local on purpose: Monaco writes capture timestamps in local time.</param>
        /// <param name="maxCandidates">Per-pass candidate cap; the excess waits for the next pass.</param>
        public static MonacoScanResult Plan(
            IEnumerable<MonacoFileObservation> current,
            IReadOnlyDictionary<string, MonacoFileObservation> previous,
            OptosLocalSeenLedger ledger,
            OptosLocalBackfillWindow liveWindow,
            long nowLocalTicks,
            int maxCandidates)
        {
            if (current == null)
                throw new ArgumentNullException("current");
            if (previous == null)
                throw new ArgumentNullException("previous");
            if (ledger == null)
                throw new ArgumentNullException("ledger");
            if (liveWindow == null)
                throw new ArgumentNullException("liveWindow");
            if (maxCandidates < 0)
                throw new ArgumentOutOfRangeException("maxCandidates");

            var candidates = new List<MonacoScanCandidate>();
            var inWindow = 0;
            var done = 0;
            var unstable = 0;

            foreach (MonacoFileObservation observation in current)
            {
                if (observation == null)
                    throw new ArgumentException("Observations cannot contain null entries.", "current");
                if (!IsEligibleDicomPath(observation.RelativePath))
                    continue;
                if (observation.IsCompanion)
                    continue;

                DateTime captured;
                if (!TryParseStudyCaptureLocal(FirstSegment(observation.RelativePath), out captured))
                    captured = new DateTime(observation.LastWriteUtcTicks, DateTimeKind.Utc).ToLocalTime();

                if (!liveWindow.Includes(captured, nowLocalTicks))
                    continue;
                inWindow++;

                OptosLocalSeenLedgerRow row;
                if (ledger.TryGet(observation.RelativePath, out row)
                    && row.SizeBytes == observation.SizeBytes
                    && row.LastWriteUtcTicks == observation.LastWriteUtcTicks)
                {
                    // Already ingested with the same size and stamp.
                    done++;
                    continue;
                }

                MonacoFileObservation before;
                bool seenBefore = previous.TryGetValue(observation.RelativePath, out before)
                    && before.SizeBytes == observation.SizeBytes
                    && before.LastWriteUtcTicks == observation.LastWriteUtcTicks;
                if (!seenBefore)
                {
                    // Possibly mid-write: wait for a second identical observation.
                    unstable++;
                    continue;
                }

                candidates.Add(new MonacoScanCandidate(
                    observation.RelativePath, observation.SizeBytes, captured));
            }

            // Newest capture first; the relative path is the deterministic tiebreak.
            List<MonacoScanCandidate> capped = candidates
                .OrderByDescending(candidate => candidate.CapturedLocal.Ticks)
                .ThenBy(candidate => candidate.RelativePath, StringComparer.OrdinalIgnoreCase)
                .Take(maxCandidates)
                .ToList();
            return new MonacoScanResult(capped, inWindow, done, unstable);
        }

        /// <summary>
        /// Whether a path is an eligible Monaco DICOM image: a .dcm file with no "Headers"
        /// directory anywhere in its path.
        /// </summary>
        public static bool IsEligibleDicomPath(string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
                return false;
            if (!relativePath.EndsWith(DicomExtension, StringComparison.OrdinalIgnoreCase))
                return false;

            string[] segments = relativePath.Split(
                new[] { '\\', '/' },
                StringSplitOptions.RemoveEmptyEntries);
            // Any "Headers" directory in the path rules the file out.
            for (int index = 0; index < segments.Length - 1; index++)
            {
                if (string.Equals(segments[index], HeadersSegment, StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            return true;
        }

        private static string FirstSegment(string relativePath)
        {
            int separator = relativePath.IndexOfAny(new[] { '\\', '/' });
            return separator >= 0 ? relativePath.Substring(0, separator) : relativePath;
        }
    }
}
