namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>
    /// The import cursor's rules for one index entry: why an entry cannot be imported, and
    /// whether it predates the baseline (the moment the connector started on this store).
    /// </summary>
    public static class HeyexCursorPolicy
    {
        /// <summary>
        /// True when the entry was taken before the baseline: its exam time, or its .sdb
        /// write time when no exam time is known. An entry with neither counts as before.
        /// </summary>
        public static bool IsBaseline(HeyexSeriesIndexEntry entry, long baselineUtcTicks)
        {
            if (entry == null)
            {
                return false;
            }
            long taken = entry.ExamUtcTicks > 0 ? entry.ExamUtcTicks : entry.SdbLastWriteUtcTicks;
            return taken < baselineUtcTicks;
        }

        /// <summary>
        /// The skip-reason token (see <see cref="HeyexBrowse.ReasonText"/>) for an entry that
        /// cannot be imported; empty for a convertible entry.
        /// </summary>
        public static string SkipReasonFor(HeyexSeriesIndexEntry entry)
        {
            if (entry == null || entry.IsConvertible)
            {
                return string.Empty;
            }
            if (entry.Kind == HeyexIndexKind.ImagePoolOther)
            {
                return "notImage";
            }
            if (entry.Kind == HeyexIndexKind.Heyex1 && HeyexDatabase.IsOctaType(entry.TypeId))
            {
                return "octa";
            }
            if (entry.Kind == HeyexIndexKind.Heyex1 && !entry.IsOct)
            {
                return "notOct";
            }
            if (!entry.HasSdb)
            {
                return "noSdb";
            }
            if (entry.Kind == HeyexIndexKind.ImagePoolOp && entry.PairedSid != 0)
            {
                return "pairedIr";
            }
            // A Heyex1 OCT with its .sdb but no B-scans.
            return "notOct";
        }
    }
}
