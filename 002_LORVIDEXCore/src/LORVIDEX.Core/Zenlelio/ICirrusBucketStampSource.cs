using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace LORVIDEX.Core.Zenlelio
{
    public interface ICirrusBucketStampSource
    {
        /// <summary>Top-level bucket (patient folder) names only.</summary>
        Task<IReadOnlyList<string>> ListBucketNamesAsync(CancellationToken cancellationToken);

        /// <summary>Single-bucket listing for one patient's folder.</summary>
        Task<CirrusFolderStamp> StatBucketAsync(string bucket, CancellationToken cancellationToken);
    }
}
