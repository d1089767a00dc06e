using System;
using System.Collections.Generic;
using System.Linq;

namespace LORVIDEX.Core.OptosLocal
{
    /// <summary>Where the Optos catch-up stands: the photos of the window, what is in, what is still to go.</summary>
    public sealed class OptosLocalReconcileStatus
    {
        /// <summary>Photos of the database's manifest inside the backfill window.</summary>
        public int InWindowTotal { get; internal set; }
        /// <summary>Photos of the window this PC brought in (its ledger holds them as ingested).</summary>
        public int Came { get; internal set; }
        /// <summary>Photos of the window found already there (in the cloud, or handled without a copy).</summary>
        public int AlreadyThere { get; internal set; }
        /// <summary>Photos of the window that are in: those that came and those already there.</summary>
        public int AlreadySynced => Came + AlreadyThere;
        /// <summary>Photos of the window still to bring in.</summary>
        public int PendingCount { get; internal set; }
        /// <summary>Rows of the window that name no secondary file, so nothing on disk can be copied.</summary>
        public int NotOnDisk { get; internal set; }
        /// <summary>Rows of the window whose patient cannot be resolved: skipped.</summary>
        public int SkippedUnresolvable { get; internal set; }
    }

    /// <summary>One catch-up pass: the secondary file names to copy next, in order, and the status.</summary>
    public sealed class OptosLocalReconcilePlan
    {
        internal OptosLocalReconcilePlan(List<string> candidates, OptosLocalReconcileStatus status)
        {
            Candidates = candidates;
            Status = status;
        }

        public IReadOnlyList<string> Candidates { get; }
        public OptosLocalReconcileStatus Status { get; }
    }

    public static class OptosLocalReconcilePlanner
    {
        /// <summary>
        /// Plans the catch-up over the database manifest: each resolvable row inside the window that the ledger
        /// has not ingested and that is not handled already is pending; at most maxCandidates of them, newest or
        /// oldest capture first, are the pass's candidates.
        /// </summary>
        public static OptosLocalReconcilePlan Plan(IEnumerable<VantageManifestEntry> manifest, OptosLocalSeenLedger ledger,
            OptosLocalBackfillWindow window, long nowLocalTicks, int maxCandidates, Func<string, bool> isHandled,
            bool newestFirst, Func<string, bool> isAlreadyThere)
        {
            var status = new OptosLocalReconcileStatus();
            var pending = new List<VantageManifestEntry>();
            if (manifest != null && window != null)
            {
                foreach (VantageManifestEntry entry in manifest)
                {
                    if (entry == null || !window.Includes(entry.CapturedLocal, nowLocalTicks)) continue;
                    status.InWindowTotal++;
                    if (!entry.IsResolvable)
                    {
                        status.SkippedUnresolvable++;
                        continue;
                    }
                    if (string.IsNullOrEmpty(entry.SecondaryFileName))
                    {
                        status.NotOnDisk++;
                        continue;
                    }
                    OptosLocalSeenLedgerRow row;
                    if (ledger != null && ledger.TryGet(entry.SecondaryFileName, out row) && row.IngestedUtcTicks > 0)
                    {
                        status.Came++;
                        continue;
                    }
                    if (isAlreadyThere != null && isAlreadyThere(entry.SecondaryFileName))
                    {
                        status.AlreadyThere++;
                        continue;
                    }
                    if (isHandled != null && isHandled(entry.SecondaryFileName))
                    {
                        status.Came++;
                        continue;
                    }
                    pending.Add(entry);
                }
            }
            status.PendingCount = pending.Count;
            IEnumerable<VantageManifestEntry> ordered = newestFirst
                ? pending.OrderByDescending(e => e.CapturedLocal)
                : pending.OrderBy(e => e.CapturedLocal);
            List<string> candidates = ordered.Take(Math.Max(0, maxCandidates))
                .Select(e => e.SecondaryFileName).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            return new OptosLocalReconcilePlan(candidates, status);
        }
    }
}
