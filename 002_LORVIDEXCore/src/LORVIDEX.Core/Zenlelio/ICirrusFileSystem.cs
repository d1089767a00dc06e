using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace LORVIDEX.Core.Zenlelio
{
    /// <summary>
    /// Read-only view of the Zenlelio ingest bucket.
    ///
    /// Implementations only expose listing and reading. There is no method
    /// here that creates, writes, renames, or deletes a file.
    /// </summary>
    public interface ICirrusFileSystem
    {
        /// <summary>Top-level folders in the ingest bucket.</summary>
        Task<IReadOnlyList<CirrusFolderStamp>> ListBucketsAsync(CancellationToken cancellationToken);

        /// <summary>All objects for a given top-level folder.</summary>
        Task<IReadOnlyList<CirrusFileStamp>> ListBucketAsync(string bucket, CancellationToken cancellationToken);

        /// <summary>Stat a single object.</summary>
        Task<CirrusFileStamp> StatFileAsync(string bucket, string name, CancellationToken cancellationToken);

        /// <summary>
        /// Open a read stream.
        /// </summary>
        Task<Stream> OpenReadAsync(string bucket, string name, CancellationToken cancellationToken);
    }
}
