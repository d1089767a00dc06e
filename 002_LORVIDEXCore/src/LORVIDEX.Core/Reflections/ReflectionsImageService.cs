using System;

namespace LORVIDEX.Core.Reflections
{
    /// <summary>
    /// The support mail the IMAGEnet card drafts when its setup files are asked for: to the support address the
    /// app's settings give (none until set), with the setup files found in Downloads attached.
    /// </summary>
    public static class ReflectionsImageService
    {
        public const string SetupMailSubject = "IMAGEnet connection setup";

        /// <summary>The setup files the card hands out.</summary>
        private static readonly string[] SupportDownloads = { "CONNECT-ImageNet.cmd", "Enable-ImageNetAccess.ps1" };

        /// <summary>The support address, as the app's settings give it; empty until set.</summary>
        public static string OptosSupportAddress { get; set; } = string.Empty;

        /// <summary>The draft as a mailto: link (address and subject).</summary>
        public static string SetupMailToUri()
        {
            return "mailto:" + Uri.EscapeDataString(OptosSupportAddress ?? string.Empty)
                + "?subject=" + Uri.EscapeDataString(SetupMailSubject);
        }

        /// <summary>Whether a file in Downloads is one of the setup files (a browser may have added " (1)").</summary>
        public static bool SupportDownloadName(string fileName)
        {
            string name = (fileName ?? string.Empty).Trim();
            foreach (string download in SupportDownloads)
            {
                string stem = download.Substring(0, download.LastIndexOf('.'));
                string extension = download.Substring(download.LastIndexOf('.'));
                if (name.StartsWith(stem, StringComparison.OrdinalIgnoreCase)
                    && name.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
    }
}
