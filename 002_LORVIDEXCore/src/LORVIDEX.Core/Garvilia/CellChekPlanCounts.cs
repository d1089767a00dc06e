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
    }
}
