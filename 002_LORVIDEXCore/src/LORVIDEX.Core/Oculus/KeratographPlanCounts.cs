namespace LORVIDEX.Core.Oculus
{
    /// <summary>
    /// The Keratograph plan in numbers, as the card and the history status show it.
    /// </summary>
    public sealed class KeratographPlanCounts
    {
        public static readonly KeratographPlanCounts Empty = new KeratographPlanCounts(0, 0, 0, 0, 0, 0, 0, 0, 0, 0);

        public KeratographPlanCounts(int exams, int alreadySent, int todayPending, int historyPending,
            int outsideHistoryWindow, int heldBack, int heldNoName, int heldNoBirthDate, int heldNoExamFile, int heldOwed)
        {
            Exams = exams;
            AlreadySent = alreadySent;
            TodayPending = todayPending;
            HistoryPending = historyPending;
            OutsideHistoryWindow = outsideHistoryWindow;
            HeldBack = heldBack;
            HeldNoName = heldNoName;
            HeldNoBirthDate = heldNoBirthDate;
            HeldNoExamFile = heldNoExamFile;
            HeldOwed = heldOwed;
        }

        public int Exams { get; }
        public int AlreadySent { get; }
        public int TodayPending { get; }
        public int HistoryPending { get; }
        public int OutsideHistoryWindow { get; }
        public int HeldBack { get; }
        public int HeldNoName { get; }
        public int HeldNoBirthDate { get; }
        public int HeldNoExamFile { get; }
        public int HeldOwed { get; }

        /// <summary>
        /// The numbers of a plan. The plan carries no owed exams, so <see cref="HeldOwed"/> is 0.
        /// </summary>
        public static KeratographPlanCounts FromPlan(KeratographTransferPlan plan)
        {
            if (plan == null) return Empty;
            int today = 0;
            foreach (KeratographTransferItem item in plan.Pending)
                if (item != null && item.IsToday) today++;
            int held = 0;
            foreach (var pair in plan.Held)
                if (pair.Key != KeratographParkReason.None) held += pair.Value;
            return new KeratographPlanCounts(plan.Exams, plan.AlreadySent, today, plan.Pending.Count - today,
                plan.OutsideWindow, held, HeldFor(plan, KeratographParkReason.MissingName),
                HeldFor(plan, KeratographParkReason.MissingOrInvalidBirthDate),
                HeldFor(plan, KeratographParkReason.NoExamFile), 0);
        }

        private static int HeldFor(KeratographTransferPlan plan, KeratographParkReason reason)
        {
            int count;
            return plan.Held.TryGetValue(reason, out count) ? count : 0;
        }
    }
}
