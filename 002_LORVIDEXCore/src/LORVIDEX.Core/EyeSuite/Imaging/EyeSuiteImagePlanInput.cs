using System;
using System.Collections.Generic;
using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.OptosLocal;

namespace LORVIDEX.Core.EyeSuite.Imaging
{
    /// <summary>Everything the photo planner reads: the image table, the ledger and what the host remembers.</summary>
    public sealed class EyeSuiteImagePlanInput
    {
        public IReadOnlyList<EyeSuiteImageRecord> Images { get; set; }

        public IReadOnlyDictionary<uint, int> PatientGenders { get; set; }

        public string DatabaseId { get; set; }

        public IReadOnlyDictionary<string, EyeSuiteLedgerFact> Ledger { get; set; }

        public IEnumerable<string> ReservedKeys { get; set; }

        public DateTime NowLocal { get; set; }

        /// <summary>Zero when the planner is to derive it from <see cref="NowLocal"/>.</summary>
        public long NowUtcTicks { get; set; }

        public bool HasSentBefore { get; set; }

        public EyeSuitePauseReason Pause { get; set; }

        /// <summary>The file problems remembered per photo key.</summary>
        public IReadOnlyDictionary<string, EyeSuiteImageFileHold> FileHolds { get; set; }

        /// <summary>When each photo was first seen, keyed by <see cref="EyeSuiteImagePlanner.FirstSeenKey"/>.</summary>
        public IReadOnlyDictionary<string, long> FirstSeenUtcTicks { get; set; }

        public IReadOnlyCollection<uint> PresentAtFirstRead { get; set; }

        public IReadOnlyCollection<string> ChangedWhileWatched { get; set; }

        /// <summary>The image keys remembered as held in scope.</summary>
        public IReadOnlyCollection<uint> HeldInScope { get; set; }

        public EyeSuiteImagePlanOptions Options { get; set; }
    }

    public sealed class EyeSuiteImagePlanOptions
    {
        public EyeSuiteImageGateOptions Gate { get; set; }

        public OptosLocalBackfillWindow HistoryWindow { get; set; }

        public DateTime? CatchUpSinceLocal { get; set; }

        public bool NewestFirst { get; set; }

        /// <summary>History photos wait while the visual fields' history is still going out.</summary>
        public bool PrintoutHistoryPending { get; set; }

        public bool SavesOnThisPc { get; set; }

        public TimeSpan SettleTime { get; set; } = EyeSuiteImagePlanner.SettleTime;
    }

    /// <summary>A file problem remembered for one photo row, valid while the row's fingerprint is unchanged.</summary>
    public sealed class EyeSuiteImageFileHold
    {
        public EyeSuiteImageFileHold(EyeSuiteImageFileProblem problem, long rowFingerprint, bool gaveUp)
        {
            Problem = problem;
            RowFingerprint = rowFingerprint;
            GaveUp = gaveUp;
        }

        public EyeSuiteImageFileProblem Problem { get; }

        public long RowFingerprint { get; }

        /// <summary>True once the file has been looked for long enough that the photo is held.</summary>
        public bool GaveUp { get; }

        /// <summary>A problem looked at again only at the long interval: a file too large, or not the one recorded.</summary>
        public bool IsLasting => Problem == EyeSuiteImageFileProblem.TooLarge || Problem == EyeSuiteImageFileProblem.CrcMismatch;
    }
}
