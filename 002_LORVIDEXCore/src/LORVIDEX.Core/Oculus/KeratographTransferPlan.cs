using System;
using System.Collections.Generic;
using System.Globalization;

namespace LORVIDEX.Core.Oculus
{
    /// <summary>
    /// What <see cref="KeratographTransferPlanner"/> decided: the exams to send in order, the counts,
    /// and every exam's evaluation.
    /// </summary>
    public sealed class KeratographTransferPlan
    {
        public KeratographTransferPlan(IReadOnlyList<KeratographTransferItem> pending, int exams, int notKeratograph,
            int alreadySent, int notAPicture, int outsideWindow, IReadOnlyDictionary<KeratographParkReason, int> held,
            IReadOnlyList<KeratographExamEvaluation> evaluated)
        {
            Pending = pending ?? new KeratographTransferItem[0];
            Exams = exams;
            NotKeratograph = notKeratograph;
            AlreadySent = alreadySent;
            NotAPicture = notAPicture;
            OutsideWindow = outsideWindow;
            Held = held ?? new Dictionary<KeratographParkReason, int>();
            Evaluated = evaluated ?? new KeratographExamEvaluation[0];
        }

        /// <summary>The exams to send, today's first, then the history walk.</summary>
        public IReadOnlyList<KeratographTransferItem> Pending { get; }

        /// <summary>The keratograph exams planned, each once.</summary>
        public int Exams { get; }

        /// <summary>Rows of the station export that are not keratographs.</summary>
        public int NotKeratograph { get; }

        public int AlreadySent { get; }
        public int NotAPicture { get; }
        public int OutsideWindow { get; }
        public IReadOnlyDictionary<KeratographParkReason, int> Held { get; }
        public IReadOnlyList<KeratographExamEvaluation> Evaluated { get; }
    }

    /// <summary>One keratograph exam to send: an exam whose identity resolved.</summary>
    public sealed partial class KeratographTransferItem
    {
        public KeratographTransferItem(KeratographIdentity identity, bool isToday)
        {
            if (identity == null) throw new ArgumentNullException(nameof(identity));
            Exam = identity.Exam;
            IsToday = isToday;
        }

        public KeratographExam Exam { get; }
        public bool IsToday { get; }

        /// <summary>The exam's seen-ledger key: <see cref="KeratographLedger.ExamKeyPrefix"/> and the exam id.</summary>
        public static string KeyOf(KeratographExam exam)
        {
            if (exam == null) throw new ArgumentNullException(nameof(exam));
            return KeratographLedger.ExamKeyPrefix + exam.ExamId.ToString(CultureInfo.InvariantCulture);
        }
    }
}
