/*
 * Converts raw source-database codes into labels and decisions: eye, gender, live status, media
 * and storage usage names, photo file types, and the OCT-session thumbnail procedure. It also
 * checks whether a PNG byte array is complete by scanning its tail. All members are static, with
 * no mutable state, so the helpers can be called in any order.
 */
using System;
using System.Globalization;

namespace LORVIDEX.Core.ImageNet5
{
    public static class ImageNet5Codes
    {
        public const string LedgerHeader = "# imagenet5-ledger v1";
        /* Loaded for neither (or both) eyes. */
        public const string UnknownEye = "OU";
        /* The acquisition app stores each OCT session's thumbnail under this
         * procedure. */
        public const string OctSessionPhotoProcedureName = "3DOCT00";

        /* IMAGE.IMAGE_USAGE: 0 is the still photograph. */
        public const int MediaUsagePhoto = 0;
        /* STORAGE_MEDIA.STORAGE_USAGE: 5 non-DICOM OCT data. */
        public const int StorageUsageOctData = 5;
        /// <summary>
        /// Lists the same six extensions as PhotoFileExtensions, written as a quoted SQL list; the
        /// next constant omits the JPEG pair.
        /// </summary>
        internal const string PhotoFileExtensionsSql = "'.jpg', '.jpeg', '.png', '.bmp', '.tif', '.tiff'";
        internal const string AddedPhotoFileExtensionsSql = "'.png', '.bmp', '.tif', '.tiff'";
        public const string PhotoTypesLabel = "jpg,png,bmp,tif";
        /* How far back from the end of the data the IEND chunk is searched. */
        public const int PngEndSearchBytes = 4096;
        private static readonly string[] PhotoFileExtensions =
        {
            ".jpg",
            ".jpeg",
            ".png",
            ".bmp",
            ".tif",
            ".tiff"
        };
        /// <summary>
        /// With the signature length, the length of this 12-byte sequence sets the minimum data
        /// size PngHasEnd accepts.
        /// </summary>
        private static readonly byte[] PngEndChunk =
        {
            0x00, 0x00, 0x00, 0x00, 0x49, 0x45, 0x4E, 0x44,
            0xAE, 0x42, 0x60, 0x82
        };
        /// <summary>
        /// The leading signature bytes are never part of the search window.
        /// </summary>
        private const int PngSignatureLength = 8;

        /* Eye laterality: 1 = left (OS), 2 = right (OD), 0 = unknown. */
        public static string? EyeType(int? eyeType)
        {
            if (eyeType == null) return null;
            // Codes outside 0–2 give null, whereas 0 gives UnknownEye.
            switch (eyeType.Value)
            {
                case 1: return "OS";
                case 2: return "OD";
                case 0: return UnknownEye;
                default: return null;
            }
        }

        /* OCT eye text: R/OD, L/OS or OU. */
        public static string? OctEye(string? eye)
        {
            if (string.IsNullOrWhiteSpace(eye)) return null;
            // Unlike NormalizeEye, "RIGHT", "LEFT" and "BOTH" are not accepted here.
            switch (eye.Trim().ToUpperInvariant())
            {
                case "R":
                case "OD":
                    return "OD";
                case "L":
                case "OS":
                    return "OS";
                case UnknownEye:
                    return UnknownEye;
                default:
                    return null;
            }
        }

        public static bool IsLive(int? status, bool? display)
        {
            /* Only source images that are present and visible. */
            return status != null && status.Value == 1 && display != null && display.Value;
        }

        public static string? Gender(int? gender)
        {
            if (gender == null) return null;
            switch (gender.Value)
            {
                case 1: return "M";
                case 2: return "F";
                default: return null;
            }
        }

        /* True for still image rows (usage 0) whose file extension is an
         * image type. */
        public static bool IsPhoto(int? usage, string? fileExt)
        {
            // The extension must include its leading dot: ".JPG" passes case-insensitively, but
            // "jpg" does not.
            if (usage == null || usage.Value != MediaUsagePhoto || string.IsNullOrWhiteSpace(fileExt)) return false;
            var ext = fileExt!.Trim();
            foreach (var photoExt in PhotoFileExtensions)
            {
                if (string.Equals(ext, photoExt, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /* A complete PNG ends in IEND; it is searched for near the end. */
        public static bool PngHasEnd(byte[]? png)
        {
            // Data shorter than 20 bytes (8 + 12) cannot hold both parts and returns false.
            if (png == null || png.Length < PngSignatureLength + PngEndChunk.Length) return false;
            // Example: for 10,000 bytes the search runs from offset 9,988 down to 5,904; for 100
            // bytes it runs down to offset 8. The sequence may appear anywhere in that window, not
            // only at the very end.
            var searchStart = Math.Max(PngSignatureLength, png.Length - PngEndSearchBytes);
            for (var offset = png.Length - PngEndChunk.Length; offset >= searchStart; offset--)
            {
                var matched = 0;
                while (matched < PngEndChunk.Length && png[offset + matched] == PngEndChunk[matched]) matched++;
                if (matched == PngEndChunk.Length) return true;
            }
            return false;
        }

        /* A photograph stored under the OCT session procedure code is the vendor's
         * session thumbnail, not a standalone image of the patient. */
        public static bool IsOctSessionPhoto(string? procedureName)
        {
            // Exact trimmed, case-insensitive equality is used, not a substring match.
            return !string.IsNullOrWhiteSpace(procedureName)
                && string.Equals(procedureName!.Trim(), OctSessionPhotoProcedureName, StringComparison.OrdinalIgnoreCase);
        }

        public static string UsageName(int usage)
        {
            switch (usage)
            {
                case MediaUsagePhoto: return "Normal";
                case 1: return "Annotation";
                case 2: return "Overlay";
                // Codes 3, 4 and 5 share one label.
                case 3: return "Legacy";
                case 4: return "Legacy";
                case 5: return "Legacy";
                case 6: return "Schema";
                case 7: return "Video";
                case 8: return "FDS";
                case 9: return "FDA";
                case 10: return "1WS";
                case 11: return "PWS";
                case 12: return "WFD";
                case 13: return "KRP";
                case 14: return "PDF";
                case 100: return "Report";
                // Unlisted codes are formatted with the invariant culture, e.g. 42 becomes
                // "Unknown(42)" under every locale.
                default: return "Unknown(" + usage.ToString(CultureInfo.InvariantCulture) + ")";
            }
        }

        public static string StorageUsageName(int usage)
        {
            switch (usage)
            {
                case 0: return "Main";
                case 1: return "Reference";
                case 2: return "Archive";
                case 3: return "Log";
                case 4: return "Thumbnail";
                case StorageUsageOctData: return "OctData";
                // Unlisted storage codes use the same invariant "Unknown(n)" form.
                default: return "Unknown(" + usage.ToString(CultureInfo.InvariantCulture) + ")";
            }
        }
    }
}
