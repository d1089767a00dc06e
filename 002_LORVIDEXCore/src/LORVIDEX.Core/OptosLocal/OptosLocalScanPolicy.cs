using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.OptosLocal
{
    /// <summary>
    /// Sorts one scan's file observations against the seen ledger. A file the ledger does not hold
    /// is ready only when the previous scan saw it with the same size and stamp (possibly mid-write
    /// otherwise, the rule <see cref="MonacoStoreScanner"/> follows); a file the ledger holds is
    /// unchanged when its size and stamp match the row, changed otherwise.
    /// </summary>
    public sealed class OptosLocalScanPolicy
    {
        private Dictionary<string, OptosLocalFileObservation> mPrevious =
            new Dictionary<string, OptosLocalFileObservation>(StringComparer.OrdinalIgnoreCase);
        private OptosLocalSeenLedger mLedger;

        /// <summary>True once a scan was evaluated, so the ledger of the revisions is known.</summary>
        public bool HasEvaluated => mLedger != null;

        public OptosLocalScanDecision Evaluate(IEnumerable<OptosLocalFileObservation> observations, OptosLocalSeenLedger ledger, long nowUtcTicks)
        {
            if (observations == null)
                throw new ArgumentNullException("observations");
            if (ledger == null)
                throw new ArgumentNullException("ledger");

            var decision = new OptosLocalScanDecision(nowUtcTicks);
            var current = new Dictionary<string, OptosLocalFileObservation>(StringComparer.OrdinalIgnoreCase);
            foreach (OptosLocalFileObservation observation in observations)
            {
                if (observation == null || string.IsNullOrEmpty(observation.FileName))
                    continue;
                current[observation.FileName] = observation;

                OptosLocalSeenLedgerRow row;
                if (ledger.TryGet(observation.FileName, out row))
                {
                    if (row.SizeBytes == observation.SizeBytes && row.LastWriteUtcTicks == observation.LastWriteUtcTicks)
                        decision.AlreadySeenUnchanged.Add(observation);
                    else
                        decision.SeenButChanged.Add(observation);
                    continue;
                }

                OptosLocalFileObservation before;
                if (mPrevious.TryGetValue(observation.FileName, out before)
                    && before.SizeBytes == observation.SizeBytes
                    && before.LastWriteUtcTicks == observation.LastWriteUtcTicks)
                    decision.ReadyToIngest.Add(observation);
                else
                    decision.PendingStability.Add(observation);
            }
            mPrevious = current;
            mLedger = ledger;
            return decision;
        }

        /// <summary>The content still matches the ledger: only the observed size and stamp move.</summary>
        public bool ConfirmUnchanged(string fileName, long sizeBytes, long lastWriteUtcTicks)
        {
            return mLedger != null && mLedger.ConfirmUnchanged(fileName, sizeBytes, lastWriteUtcTicks);
        }

        /// <summary>A changed file was sent again: the ledger row takes the new content.</summary>
        public bool MarkRevision(string fileName, long sizeBytes, long lastWriteUtcTicks, string contentSha256, long ingestedUtcTicks)
        {
            return mLedger != null && mLedger.MarkRevision(fileName, sizeBytes, lastWriteUtcTicks, contentSha256, ingestedUtcTicks);
        }
    }

    /// <summary>One scan sorted by <see cref="OptosLocalScanPolicy.Evaluate"/>.</summary>
    public sealed class OptosLocalScanDecision
    {
        public OptosLocalScanDecision(long evaluatedUtcTicks)
        {
            EvaluatedUtcTicks = evaluatedUtcTicks;
        }

        public long EvaluatedUtcTicks { get; }

        /// <summary>New to the ledger and seen the same by two scans.</summary>
        public List<OptosLocalFileObservation> ReadyToIngest { get; } = new List<OptosLocalFileObservation>();

        /// <summary>New to the ledger, not yet seen the same twice.</summary>
        public List<OptosLocalFileObservation> PendingStability { get; } = new List<OptosLocalFileObservation>();

        /// <summary>In the ledger with the same size and stamp.</summary>
        public List<OptosLocalFileObservation> AlreadySeenUnchanged { get; } = new List<OptosLocalFileObservation>();

        /// <summary>In the ledger, but its size or stamp moved.</summary>
        public List<OptosLocalFileObservation> SeenButChanged { get; } = new List<OptosLocalFileObservation>();
    }
}
