using System;
using System.Collections.Generic;
using System.Globalization;

namespace LORVIDEX.Core.ImageNet5
{
    /// <summary>
    /// One path prefix mapping: what ImageNet5 recorded as the image location, and where this
    /// host actually sees it.
    /// </summary>
    public sealed class ImageNet5GrantedRoot
    {
        public ImageNet5GrantedRoot(string declaredLocation, string grantedPath)
        {
            if (string.IsNullOrWhiteSpace(declaredLocation))
            {
                throw new ArgumentException("The declared location is required.", nameof(declaredLocation));
            }

            if (string.IsNullOrWhiteSpace(grantedPath))
            {
                throw new ArgumentException("The granted path is required.", nameof(grantedPath));
            }

            this.DeclaredLocation = declaredLocation.Trim();
            this.GrantedPath = grantedPath.Trim();
        }

        /// <summary>
        /// The prefix exactly as ImageNet5 recorded it.
        /// </summary>
        public string DeclaredLocation { get; }

        /// <summary>
        /// The directory this host reaches the same files under — a drive letter or a UNC path.
        /// </summary>
        public string GrantedPath { get; }
    }

    /// <summary>
    /// Turns an ImageNet5 row into the capture file on disk.
    ///
    /// The recorded location is a prefix to rewrite against the granted roots, and the file
    /// name resolves against it.
    /// </summary>
    public static partial class ImageNet5PathResolver
    {
        public static readonly string[] OctExtensions = { ".fda", ".fds", ".fas" };

        private const char Separator = '\\';

        /// <summary>
        /// Resolves one image to a candidate path, or null when the row names no location or
        /// no file.
        /// </summary>
        public static string Resolve(
            string location,
            string fileName,
            string fileExt,
            IEnumerable<ImageNet5GrantedRoot> grantedRoots)
        {
            if (string.IsNullOrWhiteSpace(location) || string.IsNullOrWhiteSpace(fileName))
            {
                return null;
            }

            var root = RewriteLocation(location, grantedRoots);
            return Combine(root, fileName.Trim() + (fileExt ?? string.Empty).Trim());
        }

        /// <summary>
        /// Candidate OCT paths for one ImageNet5 detail row: the bare stem under its own
        /// location, once per extension in <see cref="OctExtensions"/>.
        ///
        /// Returns null when either part is missing.
        /// </summary>
        public static string[] ResolveOct(string root, string datasetIdent)
        {
            return ResolveOct(root, datasetIdent, null);
        }

        public static string[] ResolveOct(string root, int datasetIdent)
        {
            return ResolveOct(root, datasetIdent.ToString(CultureInfo.InvariantCulture), null);
        }

        public static string[] ResolveOct(
            string root,
            string datasetIdent,
            IEnumerable<ImageNet5GrantedRoot> grantedRoots)
        {
            if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(datasetIdent))
            {
                return null;
            }

            var resolvedRoot = RewriteLocation(root, grantedRoots);
            var stem = datasetIdent.Trim();
            var candidates = new string[OctExtensions.Length];
            for (var index = 0; index < OctExtensions.Length; index++)
            {
                candidates[index] = Combine(resolvedRoot, stem + OctExtensions[index]);
            }

            return candidates;
        }

        /// <summary>
        /// The disk directory a portable archive's payload is staged under: "Folder_" and the
        /// disk number as four or more decimal digits.
        /// </summary>
        /// <remarks>
        /// Disk numbering starts at 1; zero and negatives return null.
        /// </remarks>
        public static string ArchiveDiskFolderName(int diskNumber)
        {
            return diskNumber >= 1
                ? "Folder_" + diskNumber.ToString("D4", CultureInfo.InvariantCulture)
                : null;
        }

        /// <summary>
        /// Candidate OCT paths for a dataset staged on a portable archive disk: the
        /// bare stem under <c>Folder_NNNN</c> at the archive root.
        /// </summary>
        public static string[] ResolveOctArchive(string archiveRoot, int diskNumber, string datasetIdent)
        {
            var disk = ArchiveDiskFolderName(diskNumber);
            if (disk == null || string.IsNullOrWhiteSpace(archiveRoot) || string.IsNullOrWhiteSpace(datasetIdent))
            {
                return null;
            }

            return ResolveOct(Combine(RewriteLocation(archiveRoot, null), disk), datasetIdent);
        }

        /// <summary>
        /// Replaces the longest declared prefix the location sits under with its granted path.
        ///
        /// Returns the normalized location unchanged when nothing matches — it may already be a
        /// path this host can reach.
        /// </summary>
        public static string RewriteLocation(string location, IEnumerable<ImageNet5GrantedRoot> grantedRoots)
        {
            var normalized = Normalize(location);
            if (normalized.Length == 0)
            {
                return normalized;
            }

            ImageNet5GrantedRoot best = null;
            string bestLabel = null;
            if (grantedRoots != null)
            {
                foreach (var root in grantedRoots)
                {
                    if (root == null)
                    {
                        continue;
                    }

                    var declared = Normalize(root.DeclaredLocation);
                    if (declared.Length == 0 || !Covers(declared, normalized))
                    {
                        continue;
                    }

                    // Strict greater-than keeps the earlier-offered root on a tie.
                    if (bestLabel == null || declared.Length > bestLabel.Length)
                    {
                        best = root;
                        bestLabel = declared;
                    }
                }
            }

            if (best == null)
            {
                return normalized;
            }

            var granted = Normalize(best.GrantedPath);
            var rest = normalized.Substring(bestLabel.Length);
            return granted + rest;
        }

        /// <summary>
        /// Trimmed, with backslash separators and no trailing separator.
        /// </summary>
        internal static string Normalize(string path)
        {
            if (path == null)
            {
                return string.Empty;
            }

            var trimmed = path.Trim().Replace('/', Separator);
            var end = trimmed.Length;
            while (end > 0 && trimmed[end - 1] == Separator)
            {
                end--;
            }

            return end == 0 && trimmed.Length > 0 ? trimmed : trimmed.Substring(0, end);
        }

        /// <summary>
        /// The location, then each parent above it, as long as <see cref="ParentOf"/> offers one.
        /// </summary>
        public static IEnumerable<string> EnumerateAncestors(string location)
        {
            var current = Normalize(location);
            if (current.Length == 0)
            {
                yield break;
            }

            while (true)
            {
                yield return current;

                var parent = ParentOf(current);
                if (parent == null)
                {
                    yield break;
                }

                current = parent;
            }
        }

        /// <summary>
        /// Null once the location is already a root — a UNC path at <c>\\server\share</c> or
        /// above, or a path with no separator to cut at.
        /// </summary>
        internal static string ParentOf(string normalized)
        {
            if (string.IsNullOrEmpty(normalized))
            {
                return null;
            }

            var cut = normalized.LastIndexOf(Separator);
            if (cut <= 0)
            {
                return null;
            }

            var separators = 0;
            foreach (var ch in normalized)
            {
                if (ch == Separator)
                {
                    separators++;
                }
            }

            // A UNC path floors at \\server\share; a drive path floors at X:.
            var floor = normalized.StartsWith(@"\\", StringComparison.Ordinal) ? 3 : 0;
            if (separators <= floor)
            {
                return null;
            }

            return normalized.Substring(0, cut);
        }

        /// <summary>
        /// Component boundaries both sides — <c>D:\imagesetter</c> must never match a
        /// <c>D:\image</c> root.
        /// </summary>
        private static bool Covers(string declared, string location)
        {
            if (location.Length < declared.Length)
            {
                return false;
            }

            if (string.Compare(location, 0, declared, 0, declared.Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                return false;
            }

            return location.Length == declared.Length || location[declared.Length] == Separator;
        }

        private static string Combine(string root, string leaf)
        {
            if (root.Length == 0)
            {
                return leaf;
            }

            return root[root.Length - 1] == Separator ? root + leaf : root + Separator + leaf;
        }
    }
}
