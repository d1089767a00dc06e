using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace LORVIDEX.Core.Zenlelio
{
    public interface ICirrusHandoffProbe
    {
        /// <summary>
        /// Resolve a handoff intent into probe answers by key.
        /// </summary>
        Task<IReadOnlyDictionary<string, CirrusProbeAnswer>> ProbeAsync(CirrusHandoffIntent intent, CancellationToken cancellationToken);
    }
}
