using System;

namespace LORVIDEX.Core.Identity
{
    /// <summary>
    /// What a C-FIND answer may include, decided once and read by both the answer and
    /// its failure comment so the two cannot disagree.
    /// </summary>
    public sealed class PatientListAccessDecision
    {
        internal PatientListAccessDecision(bool answerFromOfficeCharts, bool registeredButNotPinned,
            string skipReason)
        {
            AnswerFromOfficeCharts = answerFromOfficeCharts;
            RegisteredButNotPinned = registeredButNotPinned;
            SkipReason = skipReason;
        }

        /// <summary>Query Unified and put its charts first. Granted only to a registered
        /// peer calling from the address it registered.</summary>
        public bool AnswerFromOfficeCharts { get; }

        /// <summary>The caller is registered but did not call from its registered host.</summary>
        public bool RegisteredButNotPinned { get; }

        /// <summary>Why the caller was not granted, or null when it was.</summary>
        public string SkipReason { get; }
    }

    /// <summary>
    /// The rule that keeps the patient list from becoming a read path into the office
    /// database: only a registered peer calling from its registered address is answered
    /// from office charts.
    /// </summary>
    public static class PatientListAccess
    {
        public const string SkipNotPinned = "not-registered:row-host-not-caller-ip";

        /// <summary>What to put in the C-FIND Failure comment when the caller was not
        /// granted office charts: it is the line the workstation will show, so it must
        /// say what to do, not restate the skip reason.</summary>
        public const string NotPinnedComment =
            "Set this device's Host to its IP: DradeZa Config > DICOM";

        public static PatientListAccessDecision Decide(QueryRetrievePeerDecision gate, string remoteHost)
        {
            if (gate == null)
                return new PatientListAccessDecision(false, false, "not-registered:unknown");

            if (gate.Reason == "registered-peer")
            {
                if (!QueryRetrievePeerGate.IsSameIpLiteral(gate.RegisteredHost, remoteHost))
                    return new PatientListAccessDecision(false, true, SkipNotPinned);

                return new PatientListAccessDecision(true, false, null);
            }

            return new PatientListAccessDecision(false, gate.IsRegistered,
                "not-registered:" + (gate.Reason ?? "unknown"));
        }

        /// <summary>What the operator should see on the Query/Retrieve row, from the same
        /// decision the answer was built from. Null when there is nothing to report.</summary>
        public static string FailureComment(PatientListAccessDecision access,
            string officeSearchSkipReason, int officeAnswers, int localAnswers)
        {
            if (access == null)
                return null;

            if (access.AnswerFromOfficeCharts)
            {
                if (officeSearchSkipReason == null || officeAnswers != 0)
                    return null;
                return DescribeOfficeSearchSkip(officeSearchSkipReason);
            }

            if (!access.RegisteredButNotPinned || localAnswers != 0)
                return null;
            return NotPinnedComment;
        }

        /// <summary>Why the office was not asked, in words a nurse can act on.</summary>
        public static string DescribeOfficeSearchSkip(string skipReason)
        {
            switch (skipReason)
            {
                case "signed-out": return "DradeZa is signed out: sign in on its PC";
                case "no-location": return "DradeZa has no location: choose one on its PC";
                case "timeout": return "DradeZa: Unified did not answer in 10 s, retry";
                default: return "DradeZa could not search Unified, retry";
            }
        }

        /// <summary>
        /// Whether a C-MOVE may go back to where the request came from: only for a
        /// registered peer whose requested destination is its own calling AE.
        /// </summary>
        public static bool MayMoveBackToCaller(QueryRetrievePeerDecision gate, string requestedDestination,
            string callingAe)
        {
            return gate != null
                && gate.Reason == "registered-peer"
                && AeTitle.Equals(requestedDestination, callingAe);
        }
    }
}
