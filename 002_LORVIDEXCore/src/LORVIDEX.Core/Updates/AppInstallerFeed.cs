using System;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace LORVIDEX.Core.Updates
{
    /// <summary>
    /// What an App Installer feed's freshness says about the installed package.
    /// </summary>
    public enum AppInstallerFeedAvailability
    {
        /// <summary>The feed offers something newer than the installed package.</summary>
        UpdateAvailable,

        /// <summary>The feed offers nothing newer.</summary>
        NoUpdates,

        /// <summary>The descriptor could not be read as an App Installer feed with a usable version.</summary>
        Malformed
    }

    /// <summary>
    /// Reads the App Installer descriptor to learn which version is newest and whether it is
    /// newer than the installed package.
    /// </summary>
    /// <remarks>
    /// The XML is read with DTD processing prohibited and no external resolver, so it cannot be
    /// steered into reading anything the caller did not name.
    /// </remarks>
    public static class AppInstallerFeed
    {
        /// <summary>
        /// Reads the four-part Version attribute of the root AppInstaller element. The root is
        /// matched on its local name, so a document-level namespace does not hide it.
        /// </summary>
        public static bool TryReadVersion(string descriptorXml, out Version version)
        {
            version = null;
            if (string.IsNullOrWhiteSpace(descriptorXml))
            {
                return false;
            }

            try
            {
                string trimmed = descriptorXml.TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
                XmlReaderSettings settings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null,
                    IgnoreComments = true,
                    IgnoreProcessingInstructions = true,
                };

                XDocument document;
                using (StringReader text = new StringReader(trimmed))
                using (XmlReader reader = XmlReader.Create(text, settings))
                {
                    document = XDocument.Load(reader);
                }

                XElement root = document.Root;
                if (root == null || !string.Equals(root.Name.LocalName, "AppInstaller", StringComparison.Ordinal))
                {
                    return false;
                }
                XAttribute attribute = root.Attribute("Version");
                if (attribute == null)
                {
                    return false;
                }
                return TryParseFourPart(attribute.Value, out version);
            }
            catch (XmlException)
            {
                return false;
            }
        }

        /// <summary>
        /// The freshness verdict for a feed body compared with the installed version.
        /// </summary>
        public static AppInstallerFeedAvailability Evaluate(
            string descriptorXml,
            Version installed,
            out Version feedVersion)
        {
            if (!TryReadVersion(descriptorXml, out feedVersion))
            {
                return AppInstallerFeedAvailability.Malformed;
            }
            if (installed == null)
            {
                return AppInstallerFeedAvailability.Malformed;
            }
            return feedVersion.CompareTo(Normalize(installed)) <= 0
                ? AppInstallerFeedAvailability.NoUpdates
                : AppInstallerFeedAvailability.UpdateAvailable;
        }

        /// <summary>The fixed manifest result tag a verdict maps to.</summary>
        public static string ResultTag(AppInstallerFeedAvailability availability)
        {
            switch (availability)
            {
                case AppInstallerFeedAvailability.UpdateAvailable:
                    return "update-available";
                case AppInstallerFeedAvailability.NoUpdates:
                    return "no-updates";
                default:
                    return "error";
            }
        }

        /// <summary>
        /// Parses exactly the four unsigned integer parts an App Installer Version carries.
        /// </summary>
        public static bool TryParseFourPart(string text, out Version version)
        {
            version = null;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            string[] parts = text.Trim().Split('.');
            if (parts.Length != 4)
            {
                return false;
            }
            int[] numbers = new int[4];
            for (int index = 0; index < 4; index++)
            {
                if (!int.TryParse(
                    parts[index],
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out numbers[index]))
                {
                    return false;
                }
            }
            version = new Version(numbers[0], numbers[1], numbers[2], numbers[3]);
            return true;
        }

        /// <summary>Makes a version four-part, turning unset parts into zero.</summary>
        private static Version Normalize(Version value)
        {
            int major = Math.Max(0, value.Major);
            int minor = Math.Max(0, value.Minor);
            int build = Math.Max(0, value.Build);
            int revision = Math.Max(0, value.Revision);
            return new Version(major, minor, build, revision);
        }
    }
}
