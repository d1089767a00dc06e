using System.Linq;

namespace LORVIDEX.Core.OptosLocal
{
    /// <summary>What an Optos database offers before anything is copied: its visits, those with a named patient, and its schema.</summary>
    public sealed class VantageDatabasePreview
    {
        public VantageDatabasePreview(int candidateVisits, int matchedVisits, string identity)
        {
            CandidateVisits = candidateVisits;
            MatchedVisits = matchedVisits;
            Identity = identity;
        }

        /// <summary>The visits the database lists.</summary>
        public int CandidateVisits { get; }

        /// <summary>The visits whose patient has a family name, given name and birth date.</summary>
        public int MatchedVisits { get; }

        /// <summary>What the schema was recognised as.</summary>
        public string Identity { get; }
    }

    public sealed partial class VantageDatabaseAdapter
    {
        public VantageDatabasePreview BuildPreview()
        {
            var visits = ListVisits();
            int matched = visits.Count(visit => !string.IsNullOrWhiteSpace(visit.FamilyName)
                && !string.IsNullOrWhiteSpace(visit.GivenName) && visit.DateOfBirth.HasValue);
            return new VantageDatabasePreview(visits.Count, matched, Capabilities.Detail);
        }
    }
}
