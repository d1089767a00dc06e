using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace LORVIDEX.Core.ImageNet5
{
    /// <summary>
    /// One candidate root from a grouped view: the parent folder an operator would share, and
    /// the child locations it covers.
    /// </summary>
    public sealed class ImageNet5RootGroup
    {
        internal ImageNet5RootGroup(string parent, IReadOnlyList<string> children, bool isParent)
        {
            this.Parent = parent;
            this.Children = children;
            this.IsParent = isParent;
        }

        public string Parent { get; }

        public int ChildCount => this.Children.Count;

        /// <summary>
        /// The first child beneath the parent, or the parent itself when there is none.
        /// </summary>
        public string SampleChild => this.Children.Count > 0 ? this.Children[0] : this.Parent;

        /// <summary>
        /// True when at least one child is a location below the parent rather than the parent
        /// itself.
        /// </summary>
        public bool IsParent { get; }

        public IReadOnlyList<string> Children { get; }
    }

    /// <summary>
    /// Groups ImageNet5 location values under their shareable parent folder, so
    /// a recorder can offer one granted root per tree rather than one per scan date.
    /// </summary>
    public static class ImageNet5RootGrouping
    {
        /// <summary>
        /// Date-named acquisition folders: eight date digits, a <c>T</c>, six time digits.
        /// </summary>
        private static readonly Regex StampLeaf = new Regex("^\\d{8}T\\d{6}$", RegexOptions.CultureInvariant);

        public static bool IsStampLeaf(string leaf)
        {
            return !string.IsNullOrEmpty(leaf) && StampLeaf.IsMatch(leaf);
        }

        /// <summary>
        /// The folder an operator would share for one location: its parent when the leaf is a
        /// scan stamp, otherwise the location itself, and also the location itself when there
        /// is no parent above it.
        /// </summary>
        /// <remarks>
        /// Never climbs two levels.
        /// </remarks>
        public static string ParentOf(string declaredLocation)
        {
            var normalized = ImageNet5PathResolver.Normalize(declaredLocation);
            if (normalized.Length == 0 || !IsStampLeaf(LeafOf(normalized)))
            {
                return normalized;
            }

            // ParentOf refuses to take \\server\share down to \\server alone, so the cut
            // returns null there and the location stands.
            return ImageNet5PathResolver.ParentOf(normalized) ?? normalized;
        }

        /// <summary>
        /// Groups distinct locations by share parent, parents and children in the order they
        /// were first seen, comparing case-insensitively.
        /// </summary>
        public static IReadOnlyList<ImageNet5RootGroup> GroupByParent(IEnumerable<string> declaredLocations)
        {
            var parents = new List<string>();
            var children = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var truncated = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (declaredLocations != null)
            {
                foreach (var declared in declaredLocations)
                {
                    var normalized = ImageNet5PathResolver.Normalize(declared);
                    if (normalized.Length == 0 || !seen.Add(normalized))
                    {
                        continue;
                    }

                    var parent = ParentOf(normalized);
                    if (!children.TryGetValue(parent, out var list))
                    {
                        list = new List<string>();
                        children[parent] = list;
                        parents.Add(parent);
                    }

                    list.Add(normalized);

                    if (!string.Equals(parent, normalized, StringComparison.OrdinalIgnoreCase))
                    {
                        truncated.Add(parent);
                    }
                }
            }

            var groups = new List<ImageNet5RootGroup>(parents.Count);
            foreach (var parent in parents)
            {
                groups.Add(new ImageNet5RootGroup(parent, children[parent].AsReadOnly(), truncated.Contains(parent)));
            }

            return groups.AsReadOnly();
        }

        /// <summary>
        /// An example SMB share name for a parent. UNC parents are returned as they are; any
        /// other parent is offered as a share named after its last component on a placeholder
        /// server, a bare drive letter losing its colon.
        /// </summary>
        public static string SuggestShareExample(string parent)
        {
            var normalized = ImageNet5PathResolver.Normalize(parent);
            if (normalized.Length == 0 || normalized.StartsWith(@"\\", StringComparison.Ordinal))
            {
                return normalized;
            }

            var leaf = LeafOf(normalized);
            if (leaf.Length == 2 && leaf[1] == ':')
            {
                // A drive root is named by its letter alone.
                leaf = leaf.Substring(0, 1);
            }

            return @"\\" + ServerPlaceholder + @"\" + leaf;
        }

        // Deliberately not a real hostname.
        private const string ServerPlaceholder = "server";

        private static string LeafOf(string normalized)
        {
            var cut = normalized.LastIndexOf('\\');
            return cut >= 0 ? normalized.Substring(cut + 1) : normalized;
        }
    }
}
