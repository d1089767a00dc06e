/*
 * Builds the main and detail text of the HEYEX results card from one HeyexWalkProgress snapshot,
 * formatting every number with the current culture's group separators. A null snapshot gives a
 * fixed placeholder from each method.
 */
using System.Globalization;

namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>
    /// The text the results card shows for HEYEX: its main line and its detail line, built from a walk's counts.
    /// </summary>
    public static class HeyexCountsCardLine
    {
        /// <summary>Shown while no walk has reported yet.</summary>
        public const string Counting = "Counting HEYEX's scans…";

        /// <summary>
        /// The opening words depend on whether the older folders are fully listed. Outside
        /// HeyexBackfillMode.All, the history count is described as not brought in and
        /// historyPaused is ignored.
        /// </summary>
        public static string Line(HeyexWalkProgress walk, bool historyListed, HeyexBackfillMode mode, bool historyPaused)
        {
            if (walk == null) return Counting;
            var text = (historyListed ? "HEYEX: " : "HEYEX so far (older folders still being listed): ")
                + Count(walk.Patients, "patient", "patients") + ", "
                + Count(walk.Total, "scan", "scans") + ". In DradeZa: " + Count(walk.PatientsIn, "patient", "patients")
                + ", " + Count(walk.Decided, "scan", "scans") + ". Owed: " + Number(walk.Owed) + ". ";
            if (mode != HeyexBackfillMode.All)
                return text + "Older scans not brought in: " + Number(walk.HistoryLeft) + " (Also bring in scans from: Nothing older).";
            return text + "History left: " + Number(walk.HistoryLeft) + (historyPaused ? " (paused: the disk is nearly full)." : ".");
        }

        /// <summary>
        /// The fixed sentences come first, then the optional ones: IR photos only when some are
        /// left, the listing note only while history is still being listed, and the time only when
        /// countedWhen is non-empty.
        /// </summary>
        public static string Detail(HeyexWalkProgress walk, bool historyListed, string countedWhen)
        {
            if (walk == null) return "The counts appear once HEYEX's scans have been read.";
            var detail = "Brought in by this PC (saved here; the upload may still be on its way): " + Number(walk.Converted)
                + ". Already in DradeZa when this PC got to them (found in the cloud, or HEYEX's second copy of a saved scan): " + Number(walk.Skipped)
                + ". A patient counts as in DradeZa once one of their scans is. New scans still to bring in: "
                + Number(walk.LiveLeft)
                + ". Owed scans did not come in on their last try; each is tried again by itself, at most an hour apart.";
            if (walk.IrPhotosLeft > 0)
                detail += " IR photos still to come in on their own: " + Number(walk.IrPhotosLeft) + " (not in the scan counts).";
            if (!historyListed)
                detail += " HEYEX 2's older folders are still being listed in the background; the HEYEX numbers grow until that is done.";
            if (!string.IsNullOrEmpty(countedWhen)) detail += " Counted " + countedWhen + ".";
            return detail;
        }

        private static string Count(int n, string singular, string plural)
        {
            // Only exactly 1 takes the singular, so 0 gives "0 scans".
            return Number(n) + " " + (n == 1 ? singular : plural);
        }

        /// <summary>The number with group separators, in the current culture.</summary>
        private static string Number(int n)
        {
            // "N0" gives no decimals: 12345 becomes "12,345" under en-US, while other cultures use
            // their own separator.
            return n.ToString("N0", CultureInfo.CurrentCulture);
        }
    }
}
