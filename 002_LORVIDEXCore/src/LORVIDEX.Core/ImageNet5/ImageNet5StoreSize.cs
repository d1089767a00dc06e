using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace LORVIDEX.Core.ImageNet5
{
    /// <summary>
    /// Where this store's own files live, taken from StandardStorage rows rather
    /// than by scanning the disk. A store that has no storage rows yet has no files
    /// to measure, so nothing here reads the file system.
    /// </summary>
    public static class ImageNet5StoreSize
    {
        /// <summary>Folder_DDDD is how DradeZa names the archive disks this
        /// store wrote on a removable drive.</summary>
        private static readonly Regex ArchiveDiskFolder = new Regex(@"^Folder_\d{4}$",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        public static readonly string PhotoPattern =
            PatternOf(new[] { ".jpg", ".jpeg", ".png", ".bmp", ".tif", ".tiff" });

        public static readonly string OctPattern = PatternOf(ImageNet5PathResolver.OctExtensions);

        public static bool IsArchiveDiskFolder(string name)
        {
            return !string.IsNullOrEmpty(name) && ArchiveDiskFolder.IsMatch(name);
        }

        /// <summary>The photo roots (usage 0 or 1), deduplicated, in the store's own order.</summary>
        public static IReadOnlyList<string> PhotoRoots(IEnumerable<ImageNet5StorageRoot> roots)
        {
            return Distinct((roots ?? Enumerable.Empty<ImageNet5StorageRoot>())
                .Where(r => r != null && (r.Usage == 0 || r.Usage == 1))
                .Select(r => r.Location));
        }

        /// <summary>
        /// The one OCT root, or null when this system has none measurable. The store
        /// writes OD/OS/OT folders to each OCT root in turn, so a fallback drive still
        /// holds part of the set. When more than one root remains the answer would only
        /// be "some of it", so none is given — it never adds the two together.
        /// </summary>
        public static string OctRoot(IEnumerable<ImageNet5StorageRoot> roots)
        {
            List<ImageNet5StorageRoot> octs = (roots ?? Enumerable.Empty<ImageNet5StorageRoot>())
                .Where(r => r != null && r.Usage == 5
                    && !string.IsNullOrWhiteSpace(r.Location))
                .ToList();

            IReadOnlyList<string> distinct = Distinct(octs.Select(r => r.Location));
            if (distinct.Count <= 1)
                return distinct.Count == 1 ? distinct[0] : null;

            // More than one root is a choice, not an answer. An available root wins when
            // it settles one; otherwise nothing is honest to show.
            IReadOnlyList<string> preferred = Distinct(
                octs.Where(r => r.Available != false).Select(r => r.Location));

            return preferred.Count == 1 ? preferred[0] : null;
        }

        /// <summary>
        /// A ';'-joined search pattern for a set of extensions, blanks skipped. Each set
        /// is counted by its own pattern and nothing is summed.
        /// </summary>
        private static string PatternOf(IEnumerable<string> extensions)
        {
            return string.Join(";", extensions
                .Where(e => !string.IsNullOrWhiteSpace(e))
                .Select(e => "*" + e.Trim()));
        }

        private static IReadOnlyList<string> Distinct(IEnumerable<string> locations)
        {
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<string> result = new List<string>();
            foreach (string location in locations)
            {
                if (string.IsNullOrWhiteSpace(location))
                    continue;

                // The same place reached through a rewritten location counts once.
                string key = ImageNet5PathResolver.RewriteLocation(location, null);
                if (seen.Add(key))
                    result.Add(location.Trim());
            }
            return result.AsReadOnly();
        }
    }
}
