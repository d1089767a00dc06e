/*
 * Plain property containers for the outcome of a batch of rule runs and for each rule's own
 * result; nothing here fills or checks them, including whether the counts agree.
 */
using System;
using System.Collections.Generic;

namespace AlbeRo.Classes
{
    internal sealed class DicomAutomationRunnerBatchResult
    {
        public int CandidateRuleCount { get; set; }
        public int ExecutedRuleCount { get; set; }
        public int SucceededRuleCount { get; set; }
        public int FailedRuleCount { get; set; }
        public int SkippedRuleCount { get; set; }
        /// <summary>
        /// Starts as an empty array, so an unset result reads as zero rules, not null; the setter
        /// still accepts null.
        /// </summary>
        public IReadOnlyList<DicomAutomationRuleRunResult> RuleResults { get; set; } = Array.Empty<DicomAutomationRuleRunResult>();
    }

    internal sealed class DicomAutomationRuleRunResult
    {
        public string RuleId { get; set; }
        public string Status { get; set; }
        public string Detail { get; set; }
        /// <summary>
        /// Stored as a string; no timestamp format is enforced here.
        /// </summary>
        public string LastRunAt { get; set; }
        public int QueryResultCount { get; set; }
        public int RetrieveAttemptCount { get; set; }
        public int RegisteredInstanceCount { get; set; }
        public int AcceptedInstanceCount { get; set; }
    }
}
