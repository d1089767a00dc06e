using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace LORVIDEX.Core.Zenlelio
{
    /// <summary>
    /// The two listings a probe of the CIRRUS archive asks for: the bucket folders it can see, each with its write
    /// stamp, and the files of one bucket with theirs (the caller picks the newest).
    /// </summary>
    public static class CirrusPachyScanner
    {
        public static Task<IReadOnlyList<CirrusFolderStamp>> EnumerateVisibleFolderStampsAsync(ICirrusFileSystem fs, CancellationToken cancellationToken)
        {
            return fs.ListBucketsAsync(cancellationToken);
        }

        public static Task<IReadOnlyList<CirrusFileStamp>> GetNewestFileStampAsync(ICirrusFileSystem fs, string bucket, CancellationToken cancellationToken)
        {
            return fs.ListBucketAsync(bucket, cancellationToken);
        }
    }
}
