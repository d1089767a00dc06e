using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LORVIDEX.Core.Patients;

namespace AlbeRo.Classes
{
    /// <summary>The surviving patient of a merged one, proven by exactly one chain of merge audit records.</summary>
    internal sealed class ExactPatientMergeResolution
    {
        public Guid SourcePatientId { get; set; }
        public Guid DestinationPatientId { get; set; }
        public int ChainLength { get; set; }
        public string EvidenceSource { get; set; }
    }

    /// <summary>
    /// Finds where a patient went when the cloud merged it away: the merge links from the audit log
    /// (<see cref="ApiService.GetPatientMergeLinksAsync"/>) followed by <see cref="PatientMergeRecoveryPolicy"/>.
    /// Answers null unless the chain ends in exactly one surviving patient.
    /// </summary>
    internal sealed class PatientMergeResolutionService
    {
        private static readonly Lazy<PatientMergeResolutionService> sInstance =
            new Lazy<PatientMergeResolutionService>(() => new PatientMergeResolutionService());

        public static PatientMergeResolutionService Instance => sInstance.Value;

        private PatientMergeResolutionService()
        {
        }

        public async Task<ExactPatientMergeResolution> TryResolveExactAsync(Guid sourcePatientId)
        {
            if (sourcePatientId == Guid.Empty)
                return null;

            IReadOnlyList<PatientMergeLink> links = await ApiService.Instance.GetPatientMergeLinksAsync(sourcePatientId).ConfigureAwait(false);
            PatientMergeResolution resolution = PatientMergeRecoveryPolicy.ResolveTerminalDestination(sourcePatientId, links);
            if (resolution == null || !resolution.IsResolved)
                return null;

            return new ExactPatientMergeResolution
            {
                SourcePatientId = sourcePatientId,
                DestinationPatientId = resolution.DestinationPatientId,
                ChainLength = resolution.ChainLength,
                EvidenceSource = "audit-log-merge"
            };
        }
    }
}
