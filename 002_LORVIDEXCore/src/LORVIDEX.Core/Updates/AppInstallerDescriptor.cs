using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace LORVIDEX.Core.Updates
{
    /// <summary>One package the descriptor names, exactly as the XML spells it.</summary>
    public sealed class AppInstallerPackageRef
    {
        /// <summary>The package's Name attribute.</summary>
        public string Name { get; set; }

        /// <summary>The package's Publisher attribute, exactly (case included - it is a name).</summary>
        public string Publisher { get; set; }

        /// <summary>The package's Version attribute, four-part.</summary>
        public Version Version { get; set; }

        /// <summary>The ProcessorArchitecture attribute, or null when the descriptor omits it.</summary>
        public string ProcessorArchitecture { get; set; }

        /// <summary>The Uri attribute, absolute (validated at parse time).</summary>
        public Uri Uri { get; set; }
    }

    /// <summary>
    /// The plan the App Installer descriptor describes: its version, its main package or bundle
    /// and its dependencies.
    /// </summary>
    public sealed class AppInstallerDescriptor
    {
        /// <summary>The feed's own Version attribute.</summary>
        public Version FeedVersion { get; set; }

        /// <summary>The main package or bundle entry, whichever the descriptor spelled.</summary>
        public AppInstallerPackageRef Main { get; set; }

        /// <summary>True when the feed spelled MainBundle rather than MainPackage.</summary>
        public bool MainIsBundle { get; set; }

        /// <summary>The Dependencies/Package and Dependencies/Bundle entries, empty when the feed names none.</summary>
        public List<AppInstallerPackageRef> Dependencies { get; } = new List<AppInstallerPackageRef>();

        /// <summary>
        /// Parses the plan the descriptor itself names. Every package must be named, carry a
        /// four-part Version and an absolute Uri, or the whole descriptor is refused with a reason.
        /// </summary>
        public static bool TryParse(string descriptorXml, out AppInstallerDescriptor descriptor, out string error)
        {
            descriptor = null;
            error = null;
            Version feedVersion;
            if (!AppInstallerFeed.TryReadVersion(descriptorXml, out feedVersion))
            {
                error = "not an App Installer descriptor with a four-part Version";
                return false;
            }

            XmlReaderSettings settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                IgnoreComments = true,
                IgnoreProcessingInstructions = true,
            };
            XDocument document;
            try
            {
                string trimmed = descriptorXml.TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
                using (StringReader text = new StringReader(trimmed))
                using (XmlReader reader = XmlReader.Create(text, settings))
                {
                    document = XDocument.Load(reader);
                }
            }
            catch (XmlException fault)
            {
                error = "descriptor XML unreadable: " + fault.Message;
                return false;
            }

            AppInstallerDescriptor result = new AppInstallerDescriptor { FeedVersion = feedVersion };
            foreach (XElement element in document.Root.Elements())
            {
                string name = element.Name.LocalName;
                if (name == "MainBundle" || name == "MainPackage")
                {
                    if (result.Main != null)
                    {
                        error = "descriptor names more than one main package";
                        return false;
                    }
                    string reason;
                    result.Main = ReadPackage(element, out reason);
                    if (result.Main == null)
                    {
                        error = name + ": " + reason;
                        return false;
                    }
                    result.MainIsBundle = name == "MainBundle";
                }
                else if (name == "Dependencies")
                {
                    foreach (XElement dependency in element.Elements())
                    {
                        if (dependency.Name.LocalName != "Package" && dependency.Name.LocalName != "Bundle")
                        {
                            continue;
                        }
                        string reason;
                        AppInstallerPackageRef parsed = ReadPackage(dependency, out reason);
                        if (parsed == null)
                        {
                            error = "Dependencies/" + dependency.Name.LocalName + ": " + reason;
                            return false;
                        }
                        result.Dependencies.Add(parsed);
                    }
                }
            }

            if (result.Main == null)
            {
                error = "descriptor has no MainBundle or MainPackage";
                return false;
            }
            descriptor = result;
            return true;
        }

        /// <summary>Reads one Package/Bundle element, reporting the first missing or malformed attribute.</summary>
        private static AppInstallerPackageRef ReadPackage(XElement element, out string error)
        {
            error = null;
            string name = (string)element.Attribute("Name");
            string publisher = (string)element.Attribute("Publisher");
            string version = (string)element.Attribute("Version");
            string uri = (string)element.Attribute("Uri");
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(publisher))
            {
                error = "Name or Publisher missing";
                return null;
            }
            Version four;
            if (!AppInstallerFeed.TryParseFourPart(version, out four))
            {
                error = "Version missing or not four-part (" + (version ?? "none") + ")";
                return null;
            }
            Uri absolute;
            if (string.IsNullOrWhiteSpace(uri) || !Uri.TryCreate(uri.Trim(), UriKind.Absolute, out absolute))
            {
                error = "Uri missing or not absolute (" + (uri ?? "none") + ")";
                return null;
            }
            string architecture = (string)element.Attribute("ProcessorArchitecture");
            return new AppInstallerPackageRef
            {
                Name = name.Trim(),
                Publisher = publisher.Trim(),
                Version = four,
                ProcessorArchitecture = string.IsNullOrWhiteSpace(architecture) ? null : architecture.Trim(),
                Uri = absolute,
            };
        }
    }

    /// <summary>One packaged app this machine has installed.</summary>
    public sealed class InstalledDependency
    {
        /// <summary>The installed package's Name, exactly.</summary>
        public string Name { get; set; }

        /// <summary>The installed package's Version, exactly.</summary>
        public Version Version { get; set; }
    }

    /// <summary>One package the feedless plan will fetch and add.</summary>
    public sealed class FeedlessDownloadItem
    {
        /// <summary>The package Name the descriptor names, exactly.</summary>
        public string Name { get; set; }

        /// <summary>The package Publisher the descriptor names, exactly (case included).</summary>
        public string Publisher { get; set; }

        /// <summary>The package version the descriptor names.</summary>
        public Version Version { get; set; }

        /// <summary>The resolved absolute Uri to download from.</summary>
        public Uri Uri { get; set; }

        /// <summary>The file name to save this package under inside the staging directory.</summary>
        public string FileName { get; set; }

        /// <summary>True for the main package.</summary>
        public bool IsMain { get; set; }
    }

    /// <summary>
    /// The plan one feedless update run commits to: one main package plus the dependencies
    /// this machine still needs.
    /// </summary>
    public sealed class FeedlessUpdatePlan
    {
        /// <summary>Null when the plan is good to run; otherwise the fixed token naming why the plan was refused.</summary>
        public string BlockReason { get; set; }

        /// <summary>Human-readable detail for a blocked plan.</summary>
        public string Detail { get; set; }

        /// <summary>The version the named build promises, once the descriptor parsed.</summary>
        public Version TargetVersion { get; set; }

        /// <summary>The single main package. Null until the descriptor parses.</summary>
        public FeedlessDownloadItem Main { get; set; }

        /// <summary>The dependencies this machine lacks, in descriptor order.</summary>
        public List<FeedlessDownloadItem> Dependencies { get; } = new List<FeedlessDownloadItem>();

        /// <summary>The dependency names the machine already had at or above the named version.</summary>
        public List<string> SatisfiedDependencies { get; } = new List<string>();

        /// <summary>True when nothing blocked the plan.</summary>
        public bool CanRun { get { return BlockReason == null; } }
    }
}
