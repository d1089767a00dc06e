using System;

namespace LORVIDEX.Core.Reconciliation
{
    /// <summary>
    /// Decides the outcome of an auto-save patient resolution — which path
    /// resolved the patient, or which stage failed — with no UI, Windows.* or
    /// database dependency, so each path and each refusal is tested directly.
    /// </summary>
    public static class AutoSaveResolutionRules
    {
        /// <summary>
        /// Failure stage names, so diagnostics can report which lookup failed
        /// from a log line alone.
        /// </summary>
        public const string StageReconciledLoadFailed = "reconciled-patient-load-failed";
        public const string StageExistingLookupNull = "patient-existing-lookup-null";
        public const string StageExistingLookupFailed = "patient-existing-lookup-failed";
        public const string StageUnresolved = "patient-resolution-null";

        /// <summary>
        /// The ordering and both fail-closed branches. A reconciled verdict
        /// that cannot be loaded fails even when an existing patient matched.
        /// </summary>
        public static ResolutionOutcome Resolve(
            bool hasReconciledVerdict,
            bool reconciledPatientLoaded,
            bool matchedExistingPatient,
            bool insertReturnedExistingId,
            bool existingPatientLoaded)
        {
            if (hasReconciledVerdict)
            {
                return reconciledPatientLoaded
                    ? ResolutionOutcome.Attach(ResolutionPath.ReconciledVerdict)
                    : ResolutionOutcome.Fail(StageReconciledLoadFailed);
            }
            if (matchedExistingPatient)
            {
                return ResolutionOutcome.Attach(ResolutionPath.MatchedExisting);
            }
            if (!insertReturnedExistingId)
            {
                return ResolutionOutcome.Attach(ResolutionPath.CreatedNew);
            }
            return existingPatientLoaded
                ? ResolutionOutcome.Attach(ResolutionPath.DuplicateInsertExisting)
                : ResolutionOutcome.Fail(StageExistingLookupNull);
        }

        /// <summary>
        /// Exactly one of Attached or a named failure stage is set.
        /// </summary>
        public sealed class ResolutionOutcome
        {
            private ResolutionOutcome(bool attached, ResolutionPath? path, string failureStage)
            {
                Attached = attached;
                Path = path;
                FailureStage = failureStage;
            }

            public bool Attached { get; }

            public ResolutionPath? Path { get; }

            public string FailureStage { get; }

            public static ResolutionOutcome Attach(ResolutionPath path)
            {
                return new ResolutionOutcome(true, path, null);
            }

            public static ResolutionOutcome Fail(string failureStage)
            {
                if (string.IsNullOrWhiteSpace(failureStage))
                {
                    throw new ArgumentException(
                        "A failure must name its stage.", "failureStage");
                }
                return new ResolutionOutcome(false, null, failureStage);
            }
        }

        public enum ResolutionPath
        {
            ReconciledVerdict,
            MatchedExisting,
            CreatedNew,
            DuplicateInsertExisting
        }
    }
}
