using System.Collections.Generic;

namespace LORVIDEX.Core.EyeSuite.Connector
{
    /// <summary>How printing one unit came out: the PDF, or why there is none, with the records read on the way.</summary>
    public sealed class EyeSuitePrintResult
    {
        public EyeSuitePrintResult(EyeSuitePrintOutcome outcome, byte[] pdf, IDictionary<uint, string> recordShas,
                                   IDictionary<uint, long> recordLengths, uint? problemExamKey, string detail,
                                   bool evaluatedUntrained = false)
        {
            Outcome = outcome;
            Pdf = pdf;
            RecordShas = new Dictionary<uint, string>(recordShas ?? new Dictionary<uint, string>());
            RecordLengths = new Dictionary<uint, long>(recordLengths ?? new Dictionary<uint, long>());
            ProblemExamKey = problemExamKey;
            Detail = detail;
            EvaluatedUntrained = evaluatedUntrained;
        }

        public EyeSuitePrintOutcome Outcome { get; }

        /// <summary>True when the unit was printed.</summary>
        public bool IsPrinted => Outcome == EyeSuitePrintOutcome.Printed;
        public byte[] Pdf { get; }

        /// <summary>Each exam's record SHA-256 and length, for the exams read before the outcome.</summary>
        public IReadOnlyDictionary<uint, string> RecordShas { get; }
        public IReadOnlyDictionary<uint, long> RecordLengths { get; }

        /// <summary>The exam the outcome is about; null when it is about the whole unit.</summary>
        public uint? ProblemExamKey { get; }
        public string Detail { get; }

        /// <summary>The exam has test locations without a value, so it may still be running.</summary>
        public bool EvaluatedUntrained { get; }
    }
}
