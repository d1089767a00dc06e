using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LORVIDEX.Core.Heidelberg;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>How a skipped-patient line names what did not match.</summary>
    public enum IngestPatientLineStyle
    {
        /// <summary>A general line: "the patient details do not match".</summary>
        General,
        /// <summary>A line that says which detail did not match, when it is known.</summary>
        Specific
    }

    /// <summary>The sentences an import says for what it set aside.</summary>
    public static class IngestSkippedMessage
    {
        /// <summary>
        /// The sentence for a scan set aside because its patient details did not match the patient it is filed under:
        /// with <see cref="IngestPatientLineStyle.Specific"/> the reason found, else a general sentence.
        /// </summary>
        public static string QuarantinePatientLine(string reason, IngestPatientLineStyle style)
        {
            if (style == IngestPatientLineStyle.Specific && !string.IsNullOrWhiteSpace(reason))
            {
                return "set aside, " + reason.Trim().TrimEnd('.');
            }
            return "set aside, its patient details do not match the patient it is filed under";
        }

        /// <summary>
        /// Adds one line for the HEYEX ImagePool scans whose data packet (the .sdb) is not there, so they could not be
        /// read: the scans named with <paramref name="patientLabelOf"/>, joined with <paramref name="delimiter"/>.
        /// </summary>
        public static void HeyexDamagedPacketSummary(IEnumerable<HeyexSeriesIndexEntry> entries, List<string> lines,
            Func<HeyexSeriesIndexEntry, string> patientLabelOf, string delimiter)
        {
            if (entries == null || lines == null)
            {
                return;
            }
            List<HeyexSeriesIndexEntry> damaged = entries.Where(e => e != null && e.IsImagePool && !e.HasSdb).ToList();
            if (damaged.Count == 0)
            {
                return;
            }
            IEnumerable<string> names = damaged.Select(e => patientLabelOf != null ? patientLabelOf(e) : e.FolderName);
            lines.Add("Skipped — " + (damaged.Count == 1 ? "1 scan" : damaged.Count.ToString(CultureInfo.InvariantCulture) + " scans")
                + " whose data packet HEYEX has not written: " + string.Join(delimiter ?? ", ", names) + ".");
        }
    }
}
