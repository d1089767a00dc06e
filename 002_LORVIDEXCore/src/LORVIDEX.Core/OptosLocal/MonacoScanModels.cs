using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace LORVIDEX.Core.OptosLocal
{
    /// <summary>
    /// One file seen in the local store during a scan pass.
    /// </summary>
    public sealed class MonacoFileObservation
    {
        public MonacoFileObservation(
            string relativePath,
            long sizeBytes,
            long lastWriteUtcTicks,
            bool isCompanion = false)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
                throw new ArgumentException("Relative path is required.", "relativePath");

            RelativePath = relativePath;
            SizeBytes = sizeBytes;
            LastWriteUtcTicks = lastWriteUtcTicks;
            IsCompanion = isCompanion;
        }

        public string RelativePath { get; }

        public long SizeBytes { get; }

        public long LastWriteUtcTicks { get; }

        public bool IsCompanion { get; }
    }

    /// <summary>
    /// A file the planner found new and stable, with its capture time in local time.
    /// </summary>
    public sealed class MonacoScanCandidate
    {
        internal MonacoScanCandidate(string relativePath, long sizeBytes, DateTime capturedLocal)
        {
            RelativePath = relativePath;
            SizeBytes = sizeBytes;
            CapturedLocal = capturedLocal;
        }

        public string RelativePath { get; }

        public long SizeBytes { get; }

        public DateTime CapturedLocal { get; }
    }

    /// <summary>
    /// The outcome of one planning pass: the capped candidates and the pass's counts.
    /// </summary>
    public sealed class MonacoScanResult
    {
        public MonacoScanResult(
            IEnumerable<MonacoScanCandidate> candidates,
            int inWindowTotal,
            int alreadyIngested,
            int skippedUnstable)
        {
            Candidates = new ReadOnlyCollection<MonacoScanCandidate>(candidates.ToList());
            InWindowTotal = inWindowTotal;
            AlreadyIngested = alreadyIngested;
            SkippedUnstable = skippedUnstable;
            PendingCount = inWindowTotal - alreadyIngested;
        }

        public IReadOnlyList<MonacoScanCandidate> Candidates { get; }

        /// <summary>Eligible files whose capture time falls inside the live window.</summary>
        public int InWindowTotal { get; }

        /// <summary>In-window files the ledger already holds with the same size and stamp.</summary>
        public int AlreadyIngested { get; }

        /// <summary>In-window files not yet seen twice with the same size and stamp.</summary>
        public int SkippedUnstable { get; }

        /// <summary>In-window files not yet ingested.</summary>
        public int PendingCount { get; }
    }
}
