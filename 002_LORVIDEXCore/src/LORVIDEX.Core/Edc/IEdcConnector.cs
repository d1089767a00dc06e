/*
 * Abstracts one connector behind a kind string, a capability flag set and async calls that each
 * take a cancellation token. The record reference returned by EnsureImagingRecordAsync is the type
 * that ReadRecordAsync reads.
 */
namespace LORVIDEX.Core.Edc
{
    using System.Threading;
    using System.Threading.Tasks;

    public interface IEdcConnector
    {
        string Kind
        {
            get;
        }

        /// <summary>
        /// A combined flag value; test single bits with a bitwise and, e.g. (Capabilities &amp;
        /// EdcCapabilities.ReadRecord) != 0.
        /// </summary>
        EdcCapabilities Capabilities
        {
            get;
        }

        Task<EdcOperationResult> VerifyConnectionAsync(CancellationToken cancellationToken);

        Task<EdcSubjectResolution> ResolveSubjectAsync(string externalSubjectId, CancellationToken cancellationToken);

        Task<EdcRecordRef> EnsureImagingRecordAsync(EdcSubjectRef subject, CancellationToken cancellationToken);

        Task<EdcOperationResult> UploadFileAsync(EdcFileUploadRequest request, CancellationToken cancellationToken);

        Task<EdcOperationResult> ReadRecordAsync(EdcRecordRef record, CancellationToken cancellationToken);
    }
}
