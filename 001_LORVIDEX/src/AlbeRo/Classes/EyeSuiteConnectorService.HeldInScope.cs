using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LORVIDEX.Core.EyeSuite.Connector;

namespace AlbeRo.Classes
{
    public sealed partial class EyeSuiteConnectorService
    {
        private enum SendOutcome
        {
            HandedOver,
            AlreadyInCloud,
            NotYet,
            Skipped,
            Failed,
            AlreadyWaiting,
            Refused,
            ChartHeld,
            FolderHeld,
        }

        private async Task ReconcileHeldInScopeAsync(EyeSuiteTransferPlan plan)
        {
            if (mLedger == null || mDatabaseId == null || plan == null) return;
            var databaseId = mDatabaseId;

            var before = PrintoutsHeldInScopeFor(databaseId);
            var watching = new HashSet<uint>(before.Keys);
            var remember = new List<EyeSuiteHeldPrintout>();
            var forget = new List<uint>();
            var skipped = new List<uint>();
            // Only an answered look may change the record. A skipped exam (its header
            // unread) and a boundary we did not get MDB-verified asserted nothing, so
            // they keep their commitment; forgetting them on that basis made the mark
            // toggle off and on with every pass at a refused boundary.
            if (!EyeSuiteTransferPlanner.UpdateHeldInScope(watching,
                plan, remember, forget, skipped))
            {
                return;
            }

            try
            {
                var now = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                foreach (var held in remember)
                {
                    EyeSuitePrintoutHeldInScope.Remember(mLedger, databaseId, held.ExamKey,
                        held.Reason, now);
                }
                foreach (var forgotten in forget.Concat(skipped))
                {
                    EyeSuitePrintoutHeldInScope.Forget(mLedger, databaseId, forgotten);
                }
            }
            catch (Exception write)
            {
                // A ledger write that failed changed nothing on disk, so this pass's in-memory
                // decision must not stand in for it - drop it and let the next pass read and
                // decide again. Cleared wholesale rather than emptied so a slot the refresh
                // never reached keeps its prior value and does not read as cleared.
                mPrintoutsHeldInScope = null;
                await RecordThrottledStageAsync("eyesuite-held-in-scope-write-failed",
                    "The printouts held in scope could not be noted in the ledger; the next " +
                    "pass tries again. exceptionType=" + write.GetType().Name).ConfigureAwait(false);
                return;
            }

            mPrintoutsHeldInScope = EyeSuitePrintoutHeldInScope.Read(mLedger, databaseId);
            mLedgerDirty = true;
            TouchSnapshot();
            await FlushLedgerAsync().ConfigureAwait(false);
            var mark = mPrintoutsHeldInScope.Count;
            // Every mark landed and every cleared recollection filed from this pass's own
            // collection - the ledger is the record. Mark changes counted from the read after
            // (a second capture could file the same key twice); telemetry leaves the device.
            foreach (var held in remember)
            {
                ConnectorOwedTelemetry.Owed("eyesuite", OwedLane,
                    EyeSuitePrintoutHeldInScope.KeyFor(databaseId, held.ExamKey),
                    held.Reason.ToString(), held.CapturedAt, mark);
            }

            foreach (var cleared in forget)
            {
                before.TryGetValue(cleared, out var row);
                if (!mOwedSentVia.TryGetValue(cleared, out var route)) route = "ledger";
                mOwedSentVia.Remove(cleared);
                ConnectorOwedTelemetry.Saved(
                    "eyesuite",
                    OwedLane,
                    EyeSuitePrintoutHeldInScope.KeyFor(databaseId, cleared),
                    row?.Reason.ToString(),
                    row?.SinceUtcTicks ?? 0,
                    0,
                    route,
                    mark);
            }

            foreach (var cleared in skipped)
            {
                before.TryGetValue(cleared, out var row);
                mOwedSentVia.Remove(cleared);
                ConnectorOwedTelemetry.Gone(
                    "eyesuite",
                    OwedLane,
                    EyeSuitePrintoutHeldInScope.KeyFor(databaseId, cleared),
                    row?.Reason.ToString(),
                    row?.SinceUtcTicks ?? 0,
                    0,
                    mark);
            }
        }
    }
}
