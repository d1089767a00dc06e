using System;
using System.Collections.Generic;
using LORVIDEX.Core.OptosLocal;

namespace LORVIDEX.Core.EyeSuite.Connector
{
    /// <summary>Everything the printout planner reads: the exam list, the ledger and the host's pause.</summary>
    public sealed class EyeSuitePlanInput
    {
        public IReadOnlyList<EyeSuiteExamRecord> Exams { get; set; }

        public string DatabaseId { get; set; }

        public IReadOnlyDictionary<string, EyeSuiteLedgerFact> Ledger { get; set; }

        /// <summary>Keys handed over and not saved yet.</summary>
        public IEnumerable<string> ReservedKeys { get; set; }

        /// <summary>Keys the host holds back itself; they are not planned to go.</summary>
        public IEnumerable<string> HeldAtHostKeys { get; set; }

        public DateTime NowLocal { get; set; }

        public bool HasSentBefore { get; set; }

        public EyeSuitePauseReason Pause { get; set; }

        public EyeSuitePlanOptions Options { get; set; }

        /// <summary>Exam keys remembered as held in scope: their printouts stay in scope past the history window.</summary>
        public IReadOnlyCollection<uint> HeldInScope { get; set; }
    }

    public sealed class EyeSuitePlanOptions
    {
        /// <summary>How long a lone exam of today waits for the other eye. A guess at a visit's length.</summary>
        public TimeSpan FellowEyeWait { get; set; } = TimeSpan.FromMinutes(30);

        public EyeSuiteEyeMode EyeMode { get; set; }

        public bool AlsoSendEyePages { get; set; }

        public bool AlsoSendTrends { get; set; }

        public bool AlsoSendClusterTrends { get; set; }

        public bool AlsoSendSeries { get; set; }

        /// <summary>Someone confirmed the Series settings on the EyeSuite PC are the defaults.</summary>
        public bool SeriesLayoutConfirmed { get; set; }

        public OptosLocalBackfillWindow HistoryWindow { get; set; }

        public DateTime? CatchUpSinceLocal { get; set; }

        public bool NewestFirst { get; set; }
    }

    /// <summary>How a visit's two eyes are printed.</summary>
    public enum EyeSuiteEyeMode
    {
        /// <summary>A right and a left eye of one day on one page.</summary>
        Both
    }
}
