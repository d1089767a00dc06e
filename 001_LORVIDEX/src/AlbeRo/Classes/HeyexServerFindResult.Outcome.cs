using System.Collections.Generic;
using System.Linq;
using LORVIDEX.Core.Heidelberg;

namespace AlbeRo.Classes
{
    internal sealed partial class HeyexServerFindResult : IHeyexServerFindOutcome
    {
        /// <summary>How many candidates were ranked as the HEYEX server.</summary>
        public int RankedCount
        {
            get { return Ranked == null ? 0 : Ranked.Count; }
        }

        /// <summary>One line per computer looked at, for the support log.</summary>
        public IEnumerable<string> Details
        {
            get
            {
                return (Looked ?? new HeyexServerCandidate[0])
                    .Where(candidate => candidate != null)
                    .Select(HeyexServerDiscovery.DescribeCandidate);
            }
        }
    }
}
