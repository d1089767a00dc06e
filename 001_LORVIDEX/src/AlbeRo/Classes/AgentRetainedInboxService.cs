/*
 * A mutable record of one availability flag, three counts and a detail string, with no logic of
 * its own.
 */
using Windows.Storage;

namespace AlbeRo.Classes
{
    internal sealed class AgentRetainedInboxSummary
    {
        public bool Available { get; set; }
        public int AgentPendingFileCount { get; set; }
        public int AppLocalStateInboxFileCount { get; set; }
        public int AppLocalStatePackageCount { get; set; }
        /// <summary>
        /// Stays null until assigned, while the flag defaults to false and the counts to zero.
        /// </summary>
        public string Detail { get; set; }
    }
}
