using System;

namespace LORVIDEX.Core.ImageNet5
{
    public sealed partial class ImageNet5StorageRoot
    {
        /// <summary>
        /// Checks the OCT DATA root recorded beside an archive pick: nothing recorded is fine; a token with no
        /// location, or a location that is not a full drive or share path, is refused.
        /// </summary>
        public static void EnsureAcceptable(string? location, string? token)
        {
            if (string.IsNullOrWhiteSpace(location))
            {
                if (!string.IsNullOrWhiteSpace(token))
                    throw new InvalidOperationException("An OCT DATA root access token is recorded without its location.");
                return;
            }
            string path = ImageNet5PathResolver.RewriteLocation(location, null);
            bool share = path.StartsWith("\\\\", StringComparison.Ordinal);
            bool drive = path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && path[2] == '\\';
            if (!share && !drive)
                throw new InvalidOperationException("The recorded OCT DATA root is not a full path: " + location);
        }
    }

    public static partial class ImageNet5PathResolver
    {
        /// <summary>
        /// Refuses a folder that is neither <paramref name="containingRoot"/> nor under it; an empty
        /// containing root sets no bound.
        /// </summary>
        public static void EnsureWithinContainingRoot(string? containingRoot, string? folder)
        {
            if (string.IsNullOrWhiteSpace(containingRoot))
                return;
            string root = RewriteLocation(containingRoot, null).TrimEnd('\\');
            string path = RewriteLocation(folder ?? string.Empty, null).TrimEnd('\\');
            if (string.Equals(path, root, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase))
                return;
            throw new InvalidOperationException("The folder " + folder + " is not under " + containingRoot + ".");
        }
    }
}
