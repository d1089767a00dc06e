using System;

namespace LORVIDEX.Core.Zenlelio
{
    /// <summary>One exam whose numbers still have to be put onto the cloud exam.</summary>
    public sealed class CirrusNumbersEntry
    {
        public string MapSop { get; set; }
        public string OtherMapSop { get; set; }
        public string WorkingName { get; set; }
        public string Eye { get; set; }
        public DateTime? ScanLocal { get; set; }

        /// <summary>The vendor archive folder that holds the analysis.</summary>
        public string AnalysisBucket { get; set; }
        public string AnalysisName { get; set; }

        /// <summary>The serialized canonical block; built once so a retry sends the same numbers.</summary>
        public string Json { get; set; }

        public CirrusNumbersState State { get; set; }
        public DateTime CreatedUtc { get; set; }
        public DateTime NextUtc { get; set; }
        public int Tries { get; set; }
        public DateTime? LastTryUtc { get; set; }

        /// <summary>Consecutive kept "your id is not in this folder" refusals.</summary>
        public int KeptIdRefusals { get; set; }

        /// <summary>When this entry last read a sign on the patient's exam.</summary>
        public DateTime? LookAgainUtc { get; set; }

        /// <summary>The cloud identity, for diagnostics only.</summary>
        public Guid? ImageId { get; set; }
        public Guid? CloudPatientId { get; set; }
        public Guid? AnnotationId { get; set; }

        public string LastOutcome { get; set; }
        public DateTime? DoneUtc { get; set; }
    }
}
