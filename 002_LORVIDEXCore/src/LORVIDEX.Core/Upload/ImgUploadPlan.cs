/*
 * Builds the three file names for one image from its Guid and pairs them with upload URIs supplied
 * by the caller. Create fills every property, taking each name from the static Build helpers, so
 * all three names carry the same image id.
 */
using System;

namespace LORVIDEX.Core.Upload
{
    /// <summary>
    /// The upload targets and file names used for a device-referenced image.
    /// </summary>
    public sealed class ImgUploadPlan
    {
        public Guid ImageId { get; set; }
        public string HdUploadUri { get; set; }
        public string ThumbnailUploadUri { get; set; }
        public string ConvertedUploadUri { get; set; }
        public string HdFileName { get; set; }
        public string ThumbnailFileName { get; set; }
        public string ConvertedFileName { get; set; }

        public static string BuildHdFileName(Guid imageId, string fileType)
        {
            // A null file type becomes empty, and whitespace, leading dots and case are
            // normalised: " .jpg" gives "JPG", so the name is "HD_<guid>.JPG". A null or blank
            // type still leaves a trailing dot.
            string extension = (fileType ?? string.Empty).Trim().TrimStart('.').ToUpperInvariant();
            return "HD_" + imageId + "." + extension;
        }

        public static string BuildThumbnailFileName(Guid imageId)
        {
            // The thumbnail is always named as a PNG, whatever the source file type is.
            return "THUMBNAIL_" + imageId + ".PNG";
        }

        public static string BuildConvertedFileName(Guid imageId)
        {
            // The converted name has no prefix, only the Guid and ".PNG".
            return imageId + ".PNG";
        }

        public static ImgUploadPlan Create(
            Guid imageId,
            string fileType,
            string hdUploadUri,
            string thumbnailUploadUri,
            string convertedUploadUri)
        {
            // The URIs are stored exactly as passed in, with no check.
            return new ImgUploadPlan
            {
                ImageId = imageId,
                HdUploadUri = hdUploadUri,
                ThumbnailUploadUri = thumbnailUploadUri,
                ConvertedUploadUri = convertedUploadUri,
                HdFileName = BuildHdFileName(imageId, fileType),
                ThumbnailFileName = BuildThumbnailFileName(imageId),
                ConvertedFileName = BuildConvertedFileName(imageId),
            };
        }
    }
}
