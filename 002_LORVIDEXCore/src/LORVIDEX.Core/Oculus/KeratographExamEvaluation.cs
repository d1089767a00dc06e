using System;

namespace LORVIDEX.Core.Oculus
{
    /// <summary>
    /// One keratograph exam as the planner judged it, kept for every exam so the record and the held memory can read it.
    /// </summary>
    public sealed class KeratographExamEvaluation
    {
        internal KeratographExamEvaluation() { }

        public string Key { get; internal set; }
        public KeratographPlanDecision Decision { get; internal set; }
        public KeratographParkReason ParkReason { get; internal set; }
        public DateTime ExamDate { get; internal set; }
        public bool InScope { get; internal set; }
        public bool InScopeByMemory { get; internal set; }
        public bool RememberInScope { get; internal set; }
    }
}
