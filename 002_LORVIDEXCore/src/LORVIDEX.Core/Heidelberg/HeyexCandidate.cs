namespace LORVIDEX.Core.Heidelberg
{
    public sealed class HeyexCandidate
    {
        public HeyexCandidate(HeyexSeriesIndexEntry entry, bool isBackfill)
            : this(entry, isBackfill, false)
        {
        }

        public HeyexCandidate(HeyexSeriesIndexEntry entry, bool isBackfill, bool isOwedRetry)
        {
            Entry = entry;
            IsBackfill = isBackfill;
            IsOwedRetry = isOwedRetry;
        }

        public HeyexSeriesIndexEntry Entry { get; }
        public bool IsBackfill { get; }
        /// <summary>True when this series is owed from an earlier pass and is being tried again.</summary>
        public bool IsOwedRetry { get; }
    }

}
