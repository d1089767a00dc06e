/*
 * Groups connection edges for display. Build splits the edges by direction and runs CollapseSide
 * on the inbound side and then on the outbound side. On each side, any kind with more than
 * MaxUngroupedPerSide edges is replaced by one synthetic group edge, and the other edges pass
 * through in input order. Both CollapseSide calls write into one shared dictionary that maps each
 * group edge's Id to the Ids of the edges it replaced. A group edge carries the most severe
 * evaluation among its members, as ranked by SeverityRank.
 */
using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.Connections
{
    public sealed class ConnectionGraphSnapshot
    {
        /// <summary>
        /// A kind with 5 or fewer edges on one side stays as individual edges; with 6 or more it
        /// collapses into a single group edge for that side.
        /// </summary>
        public const int MaxUngroupedPerSide = 5;

        public IReadOnlyList<ConnectionEdge> InboundEdges;
        public IReadOnlyList<ConnectionEdge> OutboundEdges;
        /// <summary>
        /// Has an entry only for group edges, keyed by the group Id; edges that were not grouped
        /// have no entry here.
        /// </summary>
        public IReadOnlyDictionary<string, IReadOnlyList<string>> GroupMembers;
        public DateTimeOffset GeneratedAtUtc;

        public static ConnectionGraphSnapshot Build(IEnumerable<ConnectionEdge> edges, DateTimeOffset nowUtc)
        {
            // Null entries throw while the input is being partitioned, before any grouping starts,
            // so the call either fails or returns a complete snapshot.
            if (edges == null)
                throw new ArgumentNullException("edges");
            var inbound = new List<ConnectionEdge>();
            var outbound = new List<ConnectionEdge>();
            foreach (var edge in edges)
            {
                if (edge == null)
                    throw new ArgumentException("Edge list may not contain null entries.", "edges");
                // Every direction value other than Inbound is put on the outbound side.
                if (edge.Direction == ConnectionEdgeDirection.Inbound)
                    inbound.Add(edge);
                else
                    outbound.Add(edge);
            }
            // Both sides can share this dictionary because the group Id includes the direction, so
            // an inbound group and an outbound group of the same kind get different keys.
            var groupMembers = new Dictionary<string, IReadOnlyList<string>>();
            var inboundSide = CollapseSide(inbound, ConnectionEdgeDirection.Inbound, groupMembers);
            var outboundSide = CollapseSide(outbound, ConnectionEdgeDirection.Outbound, groupMembers);
            return new ConnectionGraphSnapshot
            {
                InboundEdges = inboundSide,
                OutboundEdges = outboundSide,
                GroupMembers = groupMembers,
                GeneratedAtUtc = nowUtc
            };
        }

        private static IReadOnlyList<ConnectionEdge> CollapseSide(
            List<ConnectionEdge> sideEdges,
            ConnectionEdgeDirection direction,
            Dictionary<string, IReadOnlyList<string>> groupMembers)
        {
            // The first pass counts edges per kind so that the second pass knows, at an edge's
            // first appearance, whether its kind will be grouped.
            var countsByKind = new Dictionary<ConnectionEdgeKind, int>();
            foreach (var edge in sideEdges)
            {
                int existing;
                countsByKind.TryGetValue(edge.Kind, out existing);
                countsByKind[edge.Kind] = existing + 1;
            }
            var result = new List<ConnectionEdge>();
            var groupRepresentativeByKind = new Dictionary<ConnectionEdgeKind, ConnectionEdge>();
            var memberIdsByKind = new Dictionary<ConnectionEdgeKind, List<string>>();
            // The group edge takes the position of its kind's first member. Example: inputs A1,
            // B1, A2..A6 give B1 kept and the A group placed where A1 stood.
            foreach (var edge in sideEdges)
            {
                if (countsByKind[edge.Kind] <= MaxUngroupedPerSide)
                {
                    result.Add(edge);
                    continue;
                }
                ConnectionEdge representative;
                if (!groupRepresentativeByKind.TryGetValue(edge.Kind, out representative))
                {
                    // For 7 edges of a kind X, the Id is "group:Inbound:X" and the DisplayName is
                    // "X (7)". The evaluation starts as the first member's evaluation.
                    representative = new ConnectionEdge
                    {
                        Id = "group:" + direction.ToString() + ":" + edge.Kind.ToString(),
                        Kind = edge.Kind,
                        Direction = direction,
                        DisplayName = edge.Kind.ToString() + " (" + countsByKind[edge.Kind].ToString() + ")",
                        Evaluation = edge.Evaluation
                    };
                    groupRepresentativeByKind[edge.Kind] = representative;
                    memberIdsByKind[edge.Kind] = new List<string>();
                    result.Add(representative);
                }
                else if (SeverityRank(edge.Evaluation) > SeverityRank(representative.Evaluation))
                {
                    // Only a strictly higher rank replaces the evaluation, so on a tie the
                    // earliest member's evaluation is kept.
                    representative.Evaluation = edge.Evaluation;
                }
                memberIdsByKind[edge.Kind].Add(edge.Id);
            }
            foreach (var pair in memberIdsByKind)
            {
                var representative = groupRepresentativeByKind[pair.Key];
                // The list stored here is the same one filled during the loop, so it holds every
                // member Id in input order.
                groupMembers[representative.Id] = pair.Value;
            }
            return result;
        }

        /// <summary>
        /// The order is Err 4, Warn 3, Pending 2, Idle 1, any other status 0, and null -1. So any
        /// non-null evaluation outranks a null one held by the group.
        /// </summary>
        private static int SeverityRank(ConnectionEdgeEvaluation evaluation)
        {
            if (evaluation == null)
                return -1;
            switch (evaluation.Status)
            {
                case ConnectionEdgeStatus.Err:
                    return 4;
                case ConnectionEdgeStatus.Warn:
                    return 3;
                case ConnectionEdgeStatus.Pending:
                    return 2;
                case ConnectionEdgeStatus.Idle:
                    return 1;
                default:
                    return 0;
            }
        }
    }
}
