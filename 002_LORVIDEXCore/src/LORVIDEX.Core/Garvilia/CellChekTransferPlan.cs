using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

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
            Identity = identity;
            Exam = identity.Exam;
            EyeResult = identity.EyeResult;
            IsToday = isToday;
        }

        public CellChekIdentity Identity { get; }
        public CellChekExam Exam { get; }
        public CellChekEyeResult EyeResult { get; }
        public bool IsToday { get; }

        /// <summary>This picture's seen-ledger key (<see cref="KeyOf"/>).</summary>
        public string Key => KeyOf(Exam, EyeResult);

        /// <summary>The picture's seen-ledger key: the exam's CellChek number and the eye.</summary>
        public static string KeyOf(CellChekExam exam, CellChekEyeResult eye)
        {
            if (exam == null) throw new ArgumentNullException(nameof(exam));
            if (eye == null) throw new ArgumentNullException(nameof(eye));
            return "cellchek|" + exam.Number.ToString(CultureInfo.InvariantCulture)
                + "|" + (eye.Eye ?? string.Empty).Trim().ToUpperInvariant();
        }

        /// <summary>
        /// The DradeZa working name of the picture, shaped like the report's
        /// (<see cref="Report.CellChekReport.WorkingNameOf"/>): the exam's all-digit StudyId, else
        /// its date, then the exam number and the eye; a send again carries the first eight hex
        /// digits of the picture's SHA-256, so it never shares the first copy's name.
        /// </summary>
        public static string WorkingNameOf(CellChekExam exam, CellChekEyeResult eye, string marker, string revisionSha256 = null)
        {
            if (exam == null) throw new ArgumentNullException(nameof(exam));
            if (eye == null) throw new ArgumentNullException(nameof(eye));
            var study = (exam.StudyId ?? string.Empty).Trim();
            var stem = study.Length > 0 && study.All(c => c >= '0' && c <= '9')
                ? study
                : exam.ExamDate.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            var name = "cellchek_" + stem + "_" + exam.Number.ToString(CultureInfo.InvariantCulture)
                + "_" + (eye.Eye ?? string.Empty).Trim().ToUpperInvariant();
            if (revisionSha256 != null)
            {
                if (revisionSha256.Length < 8 || !revisionSha256.Substring(0, 8).All(Uri.IsHexDigit))
                    throw new ArgumentException("A revision needs the picture's SHA-256 (hex).", nameof(revisionSha256));
                name += "-r" + revisionSha256.Substring(0, 8).ToLowerInvariant();
            }
            return name + (marker ?? string.Empty) + ".jpg";
        }
    }
}
