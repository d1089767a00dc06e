/*
 * Enums for patient matching: name-evidence outcome, match disposition, match tier, and
 * merge-resolution status.
 */
using System.ComponentModel.DataAnnotations;

namespace LORVIDEX.Core.Patients
{
    public enum NameEvidenceOutcome
    {
        Attach,
        WaitForEvidence,
        NeedsPerson
    }

    public enum PatientMatchDisposition
    {
        AttachExisting,
        RouteToReview,
        FallThrough,
        MintNew
    }

    public enum PatientMatchTier
    {
        /// <summary>
        /// None is member 0, the default tier; T1Exact to T3ReviewQueue are 1 to 3.
        /// </summary>
        None,
        T1Exact,
        T2SwappedName,
        T3ReviewQueue
    }

    public enum PatientMergeResolutionStatus
    {
        NotFound,
        Resolved,
        Ambiguous,
        Cycle
    }
}
