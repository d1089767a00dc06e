namespace LORVIDEX.Core.EyeSuite.Connector
{
    /// <summary>
    /// The outcome of checking that the connector reads the expected database, with its counts.
    /// </summary>
    public sealed class EyeSuiteDatabaseCheck
    {
        internal EyeSuiteDatabaseCheck(EyeSuiteDatabaseVerdict verdict, int checkedKeys, int matched, int mismatched, int missing)
        {
            Verdict = verdict;
            Checked = checkedKeys;
            Matched = matched;
            Mismatched = mismatched;
            Missing = missing;
        }

        public EyeSuiteDatabaseVerdict Verdict { get; }
        public int Checked { get; }
        public int Matched { get; }
        public int Mismatched { get; }
        public int Missing { get; }

        /// <summary>Only these two verdicts may let replication continue.</summary>
        public bool MayProceed =>
            Verdict == EyeSuiteDatabaseVerdict.SameDatabase
            || Verdict == EyeSuiteDatabaseVerdict.NothingToCheck;
    }
}
