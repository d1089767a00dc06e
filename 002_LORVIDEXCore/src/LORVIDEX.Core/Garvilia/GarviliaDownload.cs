/*
 * Holds the outcome of judging one CellChek picture: its key, plan decision, park reason, exam
 * date and scope flags. Only code in the same assembly can create it or set its properties.
 */
using System;

namespace LORVIDEX.Core.Garvilia
{
    public sealed class CellChekPictureEvaluation
    {
        internal CellChekPictureEvaluation() { }

        public string Key { get; internal set; }
        public CellChekPlanDecision Decision { get; internal set; }
        public CellChekParkReason ParkReason { get; internal set; }
        public DateTime ExamDate { get; internal set; }
        public bool DeletedInCellChek { get; internal set; }
        public bool InScope { get; internal set; }
        public bool InScopeByMemory { get; internal set; }
        public bool RememberInScope { get; internal set; }
    }
}
