using System;
using System.Collections.Generic;
using System.Globalization;

namespace LORVIDEX.Core.Garvilia
{
    /// <summary>
    /// What <see cref="CellChekTransferPlanner"/> decided: the pictures to send in order, the counts,
    /// and every picture's evaluation.
    /// </summary>
    public sealed class CellChekTransferPlan
    {
        public CellChekTransferPlan(IReadOnlyList<CellChekTransferItem> pending, int pictures, int alreadySent,
            int outsideWindow, IReadOnlyDictionary<CellChekParkReason, int> held,
            IReadOnlyList<CellChekPictureEvaluation> evaluated)
        {
            Pending = pending ?? new CellChekTransferItem[0];
            Pictures = pictures;
            AlreadySent = alreadySent;
            OutsideWindow = outsideWindow;
            Held = held ?? new Dictionary<CellChekParkReason, int>();
            Evaluated = evaluated ?? new CellChekPictureEvaluation[0];
        }

        /// <summary>The pictures to send, today's first, then the history walk.</summary>
        public IReadOnlyList<CellChekTransferItem> Pending { get; }

        /// <summary>Every picture of every exam.</summary>
        public int Pictures { get; }

        public int AlreadySent { get; }
        public int OutsideWindow { get; }
        public IReadOnlyDictionary<CellChekParkReason, int> Held { get; }
        public IReadOnlyList<CellChekPictureEvaluation> Evaluated { get; }
    }

    /// <summary>One CellChek cell picture to send: an exam's eye whose identity resolved.</summary>
    public sealed class CellChekTransferItem
    {
        public CellChekTransferItem(CellChekIdentity identity, bool isToday)
        {
            if (identity == null) throw new ArgumentNullException(nameof(identity));
            Exam = identity.Exam;
            EyeResult = identity.EyeResult;
            IsToday = isToday;
        }

        public CellChekExam Exam { get; }
        public CellChekEyeResult EyeResult { get; }
        public bool IsToday { get; }

        /// <summary>The picture's seen-ledger key: the exam's CellChek number and the eye.</summary>
        public static string KeyOf(CellChekExam exam, CellChekEyeResult eye)
        {
            if (exam == null) throw new ArgumentNullException(nameof(exam));
            if (eye == null) throw new ArgumentNullException(nameof(eye));
            return "cellchek|" + exam.Number.ToString(CultureInfo.InvariantCulture)
                + "|" + (eye.Eye ?? string.Empty).Trim().ToUpperInvariant();
        }
    }
}
