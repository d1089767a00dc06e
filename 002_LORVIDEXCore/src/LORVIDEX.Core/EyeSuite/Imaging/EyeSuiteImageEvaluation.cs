using LORVIDEX.Core.EyeSuite.Connector;

namespace LORVIDEX.Core.EyeSuite.Imaging
{
    /// <summary>One photo as the planner sees it: its decision, why, and what the ledger knows of it.</summary>
    public sealed class EyeSuiteImageEvaluation
    {
        internal EyeSuiteImageEvaluation() { }

        public EyeSuiteImageRecord Image { get; internal set; }
        public string Key { get; internal set; }
        public EyeSuiteImageDecision Decision { get; internal set; }
        public EyeSuiteImageHold Hold { get; internal set; }
        public EyeSuiteImageFileProblem FileProblem { get; internal set; }

        /// <summary>Null when the photo was decided before its identity was needed.</summary>
        public EyeSuiteImageIdentity Identity { get; internal set; }

        /// <summary>The ledger row the photo counts as sent under, and its key.</summary>
        public EyeSuiteLedgerFact Ledger { get; internal set; }
        public string SentKey { get; internal set; }

        /// <summary>Handed over and not saved yet.</summary>
        public bool HandedOver { get; internal set; }
        public bool ChangedSinceSent { get; internal set; }
        public EyeSuiteImageSaveFailure SaveFailure { get; internal set; }
        public EyeSuitePauseReason PauseReason { get; internal set; }
        public bool InScope { get; internal set; }
        public bool InScopeByMemory { get; internal set; }
        public bool RememberInScope { get; internal set; }
        public bool IsToday { get; internal set; }

        /// <summary>Found in DradeZa and so handled without being sent.</summary>
        public bool InCloud => Ledger != null && Ledger.HandledWithoutSend;
    }
}
