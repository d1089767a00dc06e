using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.Transfers
{
    /// <summary>One reason line the writer prints for a gap.</summary>
    public sealed class UnificationReasonLine
    {
        public string Reason { get; set; }
        public int Count { get; set; }
        public string Words { get; set; }
    }

    /// <summary>The report header: who printed it, when, and from which version.</summary>
    public sealed class UnificationReportContext
    {
        public string PcName { get; set; }
        public string Office { get; set; }
        public string AppVersion { get; set; }
        public long GeneratedUtcTicks { get; set; }
        public TimeSpan LocalOffset { get; set; }
        public bool LiveFirst { get; set; }
    }

    /// <summary>One device's finding as printed in the report.</summary>
    public sealed class UnificationDeviceLine
    {
        public UnificationDeviceLine() { SourceBytes = -1L; InUnifiedBytes = -1L; UploadedBytes = -1L; Reasons = new List<UnificationReasonLine>(); }

        // ---- identity and window ----
        public string Connector { get; set; }
        public string Lane { get; set; }
        public string Name { get; set; }
        public string State { get; set; }
        public bool IsComplete { get; set; }
        public string StateWords { get; set; }
        public string Window { get; set; }
        public string RangeWords { get; set; }
        public bool IsWholeHistory { get; set; }
        public string Source { get; set; }
        public int SourceRows { get; set; }

        // ---- counts ----
        public int OnDevice { get; set; }
        public int SentByThisPc { get; set; }
        public int AlreadyThere { get; set; }
        public int InUnified { get; set; }
        public int Waiting { get; set; }
        public int NotInUnified { get; set; }
        public int Unexplained { get; set; }
        public int Parked { get; set; }
        public int Errors { get; set; }
        public string PercentWords { get; set; }

        // ---- the reasons for the gap, one line each, precomputed words ----
        public List<UnificationReasonLine> Reasons { get; }

        // ---- timing ----
        public long StartedUtcTicks { get; set; }
        public long EndedUtcTicks { get; set; }
        public long AsOfUtcTicks { get; set; }
        public double RatePerMinute { get; set; }
        public double EtaMinutes { get; set; }
        public string FinishWords { get; set; }
        public string RateWords { get; set; }
        public long FinishUtcTicks { get; set; }

        /// <summary>The state words for an incomplete row; otherwise the waiting count, if any.</summary>
        public string NoteWords
        {
            get { return !IsComplete ? (StateWords ?? string.Empty) : Waiting > 0 ? UnificationReport.N(Waiting) + " waiting" : string.Empty; }
        }

        /// <summary>The reason lines, in printing order, followed by a note when the gap does not sum.</summary>
        public IReadOnlyList<string> GapWords
        {
            get
            {
                var words = new List<string>();
                foreach (UnificationReasonLine reason in Reasons) words.Add(reason.Words);
                if (Unexplained > 0) words.Add(UnificationReport.N(Unexplained) + " unaccounted for");
                else if (Unexplained < 0) words.Add("counts overlap by " + UnificationReport.N(-Unexplained));
                return words;
            }
        }

        /// <summary>The per-device size line: "X here", "X in Unified", "X uploaded". -1 bytes means unknown, and that word is omitted rather than faked; uploaded bytes read "at least" when fewer rows carry a byte count than were sent.</summary>
        public string SizeWords
        {
            get
            {
                var words = new List<string>();
                if (SourceBytes >= 0L) words.Add(UnificationReport.Size(SourceBytes) + " here");
                if (InUnifiedBytes > 0L) words.Add(UnificationReport.Size(InUnifiedBytes) + " in Unified");
                if (UploadedBytes > 0L) words.Add((UploadedBytesRows >= SentByThisPc ? string.Empty : "at least ") + UnificationReport.Size(UploadedBytes) + " uploaded");
                return string.Join(" · ", words);
            }
        }

        /// <summary>-1 when unknown.</summary>
        public long SourceBytes { get; set; }
        public long InUnifiedBytes { get; set; }
        public long UploadedBytes { get; set; }
        /// <summary>Rows carrying an uploaded byte count.</summary>
        public int UploadedBytesRows { get; set; }
    }
}
