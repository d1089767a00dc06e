using System;

namespace LORVIDEX.Core.Upload
{
    /// <summary>
    /// Result of one device-referenced upload. Callers must display this object,
    /// not replace it with an unconditional success message.
    /// </summary>
    public sealed class UploadOutcome
    {
        public bool Succeeded { get; set; }
        public string Stage { get; set; }
        public Guid ImageId { get; set; }
        public int FilesUploaded { get; set; }
        public long BytesUploaded { get; set; }

        /// <summary>
        /// True when the API was asked to generate PNG, converted PNG and thumbnail.
        /// </summary>
        public bool ServerThumbnailsRequested { get; set; }
        public string Error { get; set; }

        public string Describe()
        {
            return string.Format(
                "imageId={0} stage={1} succeeded={2} files={3} bytes={4} serverThumbnails={5}{6}",
                ImageId,
                Stage ?? "(none)",
                Succeeded,
                FilesUploaded,
                BytesUploaded,
                ServerThumbnailsRequested,
                string.IsNullOrWhiteSpace(Error) ? string.Empty : " error=" + Error);
        }
    }
}
