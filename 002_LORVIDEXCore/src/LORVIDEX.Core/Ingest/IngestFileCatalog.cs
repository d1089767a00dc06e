using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>
    /// Which file types can be imported, and the device tags (_-DEVICE-_) carried in file names.
    /// </summary>
    public static class IngestFileCatalog
    {
        /// <summary>
        /// Extensions the import accepts (with a leading period, any letter case).
        /// </summary>
        public static readonly IReadOnlyList<string> SupportedExtensions = new[]
        {
            ".prn", ".jpg", ".jpeg", ".png", ".bmp", ".pdf", ".tif", ".tiff", ".nikon", ".canon",
            ".xml", ".imageinfo", ".dcm", ".pre", ".jps", ".avi", ".mp4"
        };

        /// <summary>
        /// True when the supplied extension is one of <see cref="SupportedExtensions"/> (case-insensitive,
        /// with or without a leading period in the input).
        /// </summary>
        public static bool IsSupportedExtension(string extension)
        {
            if (string.IsNullOrWhiteSpace(extension))
                return false;

            string ext = extension.Trim();
            if (!ext.StartsWith(".", StringComparison.Ordinal))
                ext = "." + ext;

            foreach (string allowed in SupportedExtensions)
            {
                if (string.Equals(allowed, ext, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Builds the device tag for a device or subfolder name, e.g. _-OPTOPOL-_.
        /// </summary>
        public static string BuildDeviceTag(string deviceOrSubfolderName)
        {
            if (string.IsNullOrWhiteSpace(deviceOrSubfolderName))
                return null;

            return "_-" + deviceOrSubfolderName.Trim().ToUpperInvariant() + "-_";
        }

        /// <summary>
        /// Extracts the uppercase device tag from a file name; returns null when no tag is present.
        /// </summary>
        public static string TryGetDeviceTag(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                return null;

            int prefixIndex = fileName.IndexOf("_-", StringComparison.Ordinal);
            if (prefixIndex < 0)
                return null;

            int suffixIndex = fileName.IndexOf("-_", prefixIndex + 2, StringComparison.Ordinal);
            if (suffixIndex <= prefixIndex + 2)
                return null;

            string tag = fileName.Substring(prefixIndex + 2, suffixIndex - prefixIndex - 2).Trim();
            return tag.Length == 0 ? null : tag.ToUpperInvariant();
        }
    }
}
