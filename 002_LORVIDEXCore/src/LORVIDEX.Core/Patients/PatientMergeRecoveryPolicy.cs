/*
 * Decides when a 401 response about a patient should trigger merge recovery, and follows recorded
 * merge links from a source patient to its final destination. Links are grouped by source into
 * distinct destinations, then walked one hop at a time. A visited set and a limit of 16 hops stop
 * loops. Only a Resolved result carries a destination id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LORVIDEX.Core.Patients
{
    public sealed class PatientMergeLink
    {
        public Guid SourcePatientId { get; set; }
        public Guid DestinationPatientId { get; set; }
    }

    public sealed class PatientMergeResolution
    {
        internal PatientMergeResolution(
            PatientMergeResolutionStatus status,
            Guid destinationPatientId,
            int chainLength)
        {
            Status = status;
            DestinationPatientId = destinationPatientId;
            ChainLength = chainLength;
        }

        public PatientMergeResolutionStatus Status { get; private set; }
        public Guid DestinationPatientId { get; private set; }
        public int ChainLength { get; private set; }
        public bool IsResolved
        {
            get { return Status == PatientMergeResolutionStatus.Resolved; }
        }
    }

    public static class PatientMergeRecoveryPolicy
    {
        public const int UnauthorizedStatusCode = 401;
        public const int MaxChainLength = 16;

        /// <summary>
        /// Recovery is attempted only once, for an unauthorized response about a known patient.
        /// </summary>
        public static bool ShouldAttempt(
            int httpStatusCode,
            Guid patientId,
            bool recoveryAlreadyAttempted)
        {
            // When recoveryAlreadyAttempted is true the answer is always false, so recovery never
            // runs twice; Guid.Empty is treated as no patient.
            return httpStatusCode == UnauthorizedStatusCode
                && patientId != Guid.Empty
                && !recoveryAlreadyAttempted;
        }

        /// <summary>
        /// Follows a merge chain without recursion. Each walked source needs exactly one destination;
        /// a cycle, several choices or a chain longer than the limit yields no destination.
        /// </summary>
        public static PatientMergeResolution ResolveTerminalDestination(
            Guid sourcePatientId,
            IEnumerable<PatientMergeLink> links)
        {
            if (sourcePatientId == Guid.Empty || links == null)
            {
                return Result(PatientMergeResolutionStatus.NotFound);
            }

            // Null links and links with an empty id on either side are dropped, and repeated
            // identical links collapse through Distinct, so they don't make a source ambiguous.
            Dictionary<Guid, List<Guid>> destinations = links
                .Where(link => link != null
                    && link.SourcePatientId != Guid.Empty
                    && link.DestinationPatientId != Guid.Empty)
                .GroupBy(link => link.SourcePatientId)
                .ToDictionary(
                    group => group.Key,
                    group => group.Select(link => link.DestinationPatientId).Distinct().ToList());

            Guid current = sourcePatientId;
            // The start is marked as visited, so a link leading back to it is caught as a cycle.
            var walked = new HashSet<Guid> { sourcePatientId };
            int chainLength = 0;
            while (chainLength < MaxChainLength)
            {
                List<Guid> choices;
                if (!destinations.TryGetValue(current, out choices))
                {
                    // A source with no outgoing link at all is NotFound rather than resolved to
                    // itself.
                    if (chainLength == 0)
                    {
                        return Result(PatientMergeResolutionStatus.NotFound);
                    }
                    // Example: links A→B and B→C leave current at C after two hops, so C resolves
                    // with ChainLength 2.
                    return new PatientMergeResolution(
                        PatientMergeResolutionStatus.Resolved,
                        current,
                        chainLength);
                }
                // Grouped lists are never empty, so this means two or more distinct destinations.
                if (choices.Count != 1)
                {
                    return Result(PatientMergeResolutionStatus.Ambiguous, chainLength);
                }

                Guid next = choices[0];
                chainLength++;
                if (!walked.Add(next))
                {
                    // Example: A→B and B→A; the second hop returns to A, giving Cycle with
                    // ChainLength 2.
                    return Result(PatientMergeResolutionStatus.Cycle, chainLength);
                }
                current = next;
            }

            // Reached after 16 hops without checking whether the last destination has further
            // links, and reported as Cycle as well.
            return Result(PatientMergeResolutionStatus.Cycle, chainLength);
        }

        private static PatientMergeResolution Result(
            PatientMergeResolutionStatus status,
            int chainLength = 0)
        {
            // Results that are not Resolved carry Guid.Empty as their destination.
            return new PatientMergeResolution(status, Guid.Empty, chainLength);
        }

    }
}
