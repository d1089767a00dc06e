using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Zenlelio;

namespace AlbeRo.Classes
{
    internal sealed partial class CirrusFileSystemAdapter
    {
        /// <summary>The archive header of an opened archive file (no pixel data is read), off the caller's thread.</summary>
        public Task<CirrusReadResult> ReadHeaderAsync(Stream stream, string name, CancellationToken cancellationToken)
        {
            return Task.Run(() => CirrusArchiveReader.ReadHeader(stream, name), cancellationToken);
        }
    }
}
