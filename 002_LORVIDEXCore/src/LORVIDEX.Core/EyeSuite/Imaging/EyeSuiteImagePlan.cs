using System.Collections.Generic;
using System.Linq;
using LORVIDEX.Core.EyeSuite.Connector;

namespace LORVIDEX.Core.EyeSuite.Imaging
{
    /// <summary>The photos to send in order, with the evaluation they came from.</summary>
    public sealed class EyeSuiteImagePlan
    {
        public EyeSuiteImagePlan(IReadOnlyList<EyeSuiteImageItem> pending, EyeSuiteImagePlanCounts counts,
                                 IReadOnlyList<EyeSuiteImageEvaluation> evaluated, bool ledgerMissing,
                                 EyeSuitePauseReason pauseReason)
        {
            Pending = pending;
            Counts = counts;
            Evaluated = evaluated;
            LedgerMissing = ledgerMissing;
            PauseReason = pauseReason;
        }

        public IReadOnlyList<EyeSuiteImageItem> Pending { get; }
        public EyeSuiteImagePlanCounts Counts { get; }
        public IReadOnlyList<EyeSuiteImageEvaluation> Evaluated { get; }
        public bool LedgerMissing { get; }
        public EyeSuitePauseReason PauseReason { get; }

        /// <summary>No history photo is still to go or paused, and no file is missing for hours.</summary>
        public bool IsCaughtUp
        {
            get
            {
                return !LedgerMissing && Counts.HistoryPending == 0 && Counts.Paused == 0
                       && Counts.WaitingForPrintoutHistory == 0
                       && Counts.HeldFor(EyeSuiteImageHold.FileUnavailable) == 0;
            }
        }
    }

    /// <summary>One photo to send, under its ledger key.</summary>
    public sealed class EyeSuiteImageItem
    {
        public EyeSuiteImageItem(string key, EyeSuiteImageIdentity identity, bool isToday)
        {
            Key = key;
            Identity = identity;
            IsToday = isToday;
        }

        public string Key { get; }
        public EyeSuiteImageIdentity Identity { get; }
        public bool IsToday { get; }
        public EyeSuiteImageRecord Image => Identity.Image;
    }

    /// <summary>How the photos were decided, counted.</summary>
    public sealed class EyeSuiteImagePlanCounts
    {
        public static readonly EyeSuiteImagePlanCounts Empty = new EyeSuiteImagePlanCounts();

        public int Images { get; internal set; }
        public int Stills { get; internal set; }
        public int Videos { get; internal set; }
        public int Edited { get; internal set; }
        public int AlreadySent { get; internal set; }
        public int SentFromThisPc { get; internal set; }
        public int ChangedSinceSent { get; internal set; }
        public int Settling { get; internal set; }
        public int OutsideWindow { get; internal set; }
        public int TodayPending { get; internal set; }
        public int HistoryPending { get; internal set; }
        public int Paused { get; internal set; }
        public int WaitingForPrintoutHistory { get; internal set; }

        /// <summary>Pending photos whose file has a known problem right now.</summary>
        public int FileWaiting { get; internal set; }
        public int FileUnavailableNoChecksum { get; internal set; }
        public int SaveFailed { get; internal set; }
        public IReadOnlyDictionary<EyeSuiteImageHold, int> Held { get; internal set; } = new Dictionary<EyeSuiteImageHold, int>();
        public IReadOnlyDictionary<EyeSuiteImageFileProblem, int> FileProblems { get; internal set; } = new Dictionary<EyeSuiteImageFileProblem, int>();

        public int HeldBack => Held.Values.Sum();

        /// <summary>Not sent and not held: what goes by itself, now or later.</summary>
        public int Waiting => TodayPending + HistoryPending + Settling + Paused + WaitingForPrintoutHistory;

        public int HeldFor(EyeSuiteImageHold hold)
        {
            int count;
            return Held.TryGetValue(hold, out count) ? count : 0;
        }
    }
}
