using System;

namespace LORVIDEX.Core.Setup
{
    /// <summary>
    /// The field standard, mirrored from Install-DradeZaField.ps1:
    /// one known place on every workstation.
    /// </summary>
    public static class StandardInbox
    {
        public const string DriveRoot = @"C:\";

        public const string RootPath = @"C:\unified_imaging";

        public const string RootFolderName = "unified_imaging";

        public const string InboxFolderName = "inbox";

        public const string InboxPath = @"C:\unified_imaging\inbox";

        /// <summary>
        /// The installer's structured result, next to the inbox under the
        /// standard root.
        /// </summary>
        public const string InstallerResultPath = @"C:\unified_imaging\setup\field-setup-result.json";

        public const string InstallerResultFileName = "field-setup-result.json";

        public static bool IsStandardInbox(string path)
        {
            return PathEquals(path, InboxPath);
        }

        /// <summary>
        /// "Use existing folder…" may target the standard ROOT or a drive root
        /// rather than the inbox itself. Resolve the intent before any writes.
        /// Unknown paths are used verbatim (custom per-product inbox).
        /// </summary>
        public static StandardInboxPickPlan PlanForPickedFolder(string pickedPath)
        {
            if (PathEquals(pickedPath, DriveRoot))
            {
                return StandardInboxPickPlan.CreateRootAndInbox;
            }
            if (PathEquals(pickedPath, RootPath))
            {
                return StandardInboxPickPlan.CreateInbox;
            }
            return StandardInboxPickPlan.UseAsIs;
        }

        private static bool PathEquals(string a, string b)
        {
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
            {
                return false;
            }

            string x = a.Trim();
            string y = b.Trim();
            // Normalize trailing separators except the drive root itself.
            if (x.Length > 3)
            {
                x = x.TrimEnd('\\', '/');
            }
            if (y.Length > 3)
            {
                y = y.TrimEnd('\\', '/');
            }
            if (x.Length == 2 && x[1] == ':')
            {
                x += "\\";
            }
            if (y.Length == 2 && y[1] == ':')
            {
                y += "\\";
            }

            return string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
        }
    }
}
