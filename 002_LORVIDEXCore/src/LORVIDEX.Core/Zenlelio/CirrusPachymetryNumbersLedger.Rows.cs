using System;
using System.Collections.Generic;
using System.Linq;

namespace LORVIDEX.Core.Zenlelio
{
    public sealed partial class CirrusPachymetryNumbersLedger
    {
        /// <summary>The outcome a send writes when the cloud refused the block.</summary>
        public const string RefusedOutcome = "refused";

        /// <summary>The outcome a send writes when the cloud does not take the block type yet.</summary>
        public const string ServerNotReadyOutcome = "server-not-ready";

        /// <summary>One due entry, named by its map, for a pass that reads each entry again under the lock.</summary>
        public sealed class Row
        {
            public Row(string mapSop)
            {
                MapSop = mapSop;
            }

            public string MapSop { get; }
        }

        /// <summary>The entries due now, in <see cref="Due(DateTime, DateTime, int)"/>'s order (today in this PC's time zone).</summary>
        public IEnumerable<Row> Due(DateTime nowUtc)
        {
            DateTime now = Utc(nowUtc);
            return Due(now, now.ToLocalTime(), int.MaxValue).Select(e => new Row(e.MapSop));
        }

        /// <summary>Pending entries the cloud last refused.</summary>
        public int RefusedCount
        {
            get
            {
                return mEntries.Values.Count(e => e.State == CirrusNumbersState.Pending
                    && (string.Equals(e.LastOutcome, RefusedOutcome, StringComparison.Ordinal)
                        || string.Equals(e.LastOutcome, ServerNotReadyOutcome, StringComparison.Ordinal)));
            }
        }

        /// <summary>Pending entries of earlier days that have been tried and are still waiting for the cloud.</summary>
        public int HistoricalAwaitingEntryCount
        {
            get
            {
                DateTime today = DateTime.Now.Date;
                return mEntries.Values.Count(e => e.State == CirrusNumbersState.Pending && WasTried(e)
                    && e.ScanLocal.HasValue && e.ScanLocal.Value.Date < today);
            }
        }
    }
}
