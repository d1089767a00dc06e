/*
 * Immutable records describing one selectable report and one exam entry. The report choice fills
 * missing text with empty strings, falls back to its printout unit's exams, and works out its key,
 * whether it can be sent or previewed, and its send mode.
 */
using System.Collections.Generic;

namespace LORVIDEX.Core.EyeSuite.Connector
{
    public sealed class EyeSuiteReportChoice
    {
        public EyeSuiteReportChoice(string typeId, string label, string detail, EyeSuitePrintoutUnit unit, IReadOnlyList<EyeSuiteExamRecord> exams, EyeSuiteReportState state, string stateText, bool canSend, bool isCalculated)
        {
            TypeId = typeId;
            Label = label ?? string.Empty;
            Detail = detail ?? string.Empty;
            Unit = unit;
            // A null exams list falls back to the unit's exams, or to an empty array when there is
            // no unit.
            Exams = exams ?? (unit != null ? unit.Exams : new EyeSuiteExamRecord[0]);
            State = state;
            StateText = stateText ?? string.Empty;
            // Sending needs a unit and a non-calculated report, whatever canSend says.
            CanSend = canSend && unit != null && !isCalculated;
            IsCalculated = isCalculated;
        }
        public string TypeId { get; }
        public string Label { get; }
        public string Detail { get; }
        public EyeSuitePrintoutUnit Unit { get; }
        /// <summary>
        /// Null when the choice has no unit.
        /// </summary>
        public string Key { get { return Unit != null ? Unit.Key : null; } }
        public IReadOnlyList<EyeSuiteExamRecord> Exams { get; }
        public EyeSuiteReportState State { get; }
        public string StateText { get; }
        public bool CanSend { get; }
        public bool IsCalculated { get; }
        public bool CanPreview { get { return Exams.Count > 0; } }
        public EyeSuiteSendMode SendMode
        {
            get
            {
                if (!CanSend)
                    return EyeSuiteSendMode.None;
                // Sent or InDradeZa gives Again, Saving gives None, and any other state gives Now,
                // all only when CanSend is true.
                return State == EyeSuiteReportState.Sent || State == EyeSuiteReportState.InDradeZa ? EyeSuiteSendMode.Again : State == EyeSuiteReportState.Saving ? EyeSuiteSendMode.None : EyeSuiteSendMode.Now;
            }
        }
    }
    public sealed class EyeSuiteReportExam
    {
        public EyeSuiteReportExam(uint examKey, string eye, System.DateTime? time, string program, bool deleted)
        {
            ExamKey = examKey;
            Eye = eye;
            Time = time;
            Program = program;
            Deleted = deleted;
        }
        public uint ExamKey { get; }
        public string Eye { get; }
        public System.DateTime? Time { get; }
        public string Program { get; }
        public bool Deleted { get; }
    }
}
