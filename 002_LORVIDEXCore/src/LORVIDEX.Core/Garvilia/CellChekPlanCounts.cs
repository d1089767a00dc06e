namespace LORVIDEX.Core.Garvilia
{
    /// <summary>
    /// The CellChek plan in numbers, as the card and the history status show it.
    /// </summary>
    public sealed class CellChekPlanCounts
    {
        public static readonly CellChekPlanCounts Empty = new CellChekPlanCounts(0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0);

        public CellChekPlanCounts(int exams, int pictures, int alreadySent, int todayPending, int historyPending,
            int outsideHistoryWindow, int heldBack, int heldNoName, int heldNoBirthDate, int heldDeleted, int heldOwed)
        {
            Exams = exams;
            Pictures = pictures;
            AlreadySent = alreadySent;
            TodayPending = todayPending;
            HistoryPending = historyPending;
            OutsideHistoryWindow = outsideHistoryWindow;
            HeldBack = heldBack;
            HeldNoName = heldNoName;
            HeldNoBirthDate = heldNoBirthDate;
            HeldDeleted = heldDeleted;
            HeldOwed = heldOwed;
        }

        public int Exams { get; }
        public int Pictures { get; }
        public int AlreadySent { get; }
        public int TodayPending { get; }
        public int HistoryPending { get; }
        public int OutsideHistoryWindow { get; }
        public int HeldBack { get; }
        public int HeldNoName { get; }
        public int HeldNoBirthDate { get; }
        public int HeldDeleted { get; }
        public int HeldOwed { get; }

        /// <summary>
        /// The numbers of a plan over <paramref name="exams"/> exams. The plan carries no owed
        /// pictures, so <see cref="HeldOwed"/> is 0.
        /// </summary>
        public static CellChekPlanCounts FromPlan(CellChekTransferPlan plan, int exams)
        {
            if (plan == null) return Empty;
            int today = 0;
            foreach (CellChekTransferItem item in plan.Pending)
                if (item != null && item.IsToday) today++;
            int held = 0;
            foreach (var pair in plan.Held)
                if (pair.Key != CellChekParkReason.None) held += pair.Value;
            return new CellChekPlanCounts(exams, plan.Pictures, plan.AlreadySent, today, plan.Pending.Count - today,
                plan.OutsideWindow, held, HeldFor(plan, CellChekParkReason.MissingName),
                HeldFor(plan, CellChekParkReason.MissingOrInvalidBirthDate),
                HeldFor(plan, CellChekParkReason.DeletedInCellChek), 0);
        }

        private static int HeldFor(CellChekTransferPlan plan, CellChekParkReason reason)
        {
            int count;
            return plan.Held.TryGetValue(reason, out count) ? count : 0;
        }
    }
}
