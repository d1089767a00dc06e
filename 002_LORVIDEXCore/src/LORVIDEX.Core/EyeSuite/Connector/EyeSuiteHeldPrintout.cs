using System;

namespace LORVIDEX.Core.EyeSuite.Connector
{
    /// <summary>
    /// Value type for a remembered HELD disposition of a printout: the exam it belongs to,
    /// the reason it was held, when that was decided, and the printout's key.
    /// </summary>
    public sealed class EyeSuiteHeldPrintout
    {
        internal EyeSuiteHeldPrintout(uint examKey, EyeSuiteHoldReason reason,
            DateTime? capturedAt, string printoutKey)
        {
            ExamKey = examKey;
            Reason = reason;
            CapturedAt = capturedAt;
            PrintoutKey = printoutKey;
        }

        /// <summary>The exam key of the held printout.</summary>
        public uint ExamKey { get; }

        /// <summary>Which condition produced the HELD note.</summary>
        public EyeSuiteHoldReason Reason { get; }

        /// <summary>When the condition was decided, if known.</summary>
        public DateTime? CapturedAt { get; }

        /// <summary>The printout key, if known.</summary>
        public string PrintoutKey { get; }
    }
}
