/*
 * Holds the outcome of a disc read: a failure code with detail, the object read, and the clinical
 * facts. Success needs both no failure and facts.
 */
namespace LORVIDEX.Core.Zenlelio
{
    public sealed class CirrusDiscReadResult
    {
        public CirrusDiscReadFailure Failure { get; internal set; }
        public string Detail { get; internal set; }
        public CirrusObject Object { get; internal set; }

        /// <summary>True when the clinical facts were reached.</summary>
        public bool Success
        {
            get { return Failure == 0 && Facts != null; }
        }

        public CirrusDiscFacts Facts { get; internal set; }
    }
}
