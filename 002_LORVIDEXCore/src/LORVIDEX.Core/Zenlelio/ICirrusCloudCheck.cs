using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace LORVIDEX.Core.Zenlelio
{
    public interface ICirrusCloudCheck
    {
        /// <summary>
        /// The cloud facts for a single candidate patient.
        /// </summary>
        Task<CirrusCloudFacts> GetFactsAsync(CirrusPatientIdentity patient, CancellationToken cancellationToken);
    }
}
