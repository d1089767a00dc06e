using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace LORVIDEX.Core.Queueing
{
    /// <summary>
    /// Reads back a queue record written by DataContractSerializer (a .SER file) without deserializing it, so a write can be
    /// checked before it replaces the record: the root element and its version, and GUID elements by name. Each call reads
    /// the stream from its start (when it can seek) and answers false for anything that is not such a record.
    /// </summary>
    public static class AltVersionChecker
    {
        private const string DataContractNamespacePrefix = "http://schemas.datacontract.org/2004/07/";

        /// <summary>
        /// True when the stream's root element is <paramref name="rootName"/>, in <paramref name="expectedNamespace"/> or a
        /// data contract namespace; <paramref name="version"/> is its "version" attribute (1.0 when it has none).
        /// </summary>
        public static bool TryReadSemanticVersion(Stream stream, string expectedNamespace, string rootName, out Version version)
        {
            version = null;
            XElement root = TryLoadRoot(stream, expectedNamespace, rootName);
            if (root == null)
                return false;
            string text = (string)root.Attribute("version");
            if (string.IsNullOrWhiteSpace(text))
            {
                version = new Version(1, 0);
                return true;
            }
            return Version.TryParse(text, out version);
        }

        /// <summary>The GUID in the root's direct child element <paramref name="elementName"/>.</summary>
        public static bool TryExtractDataContractGuidElement(Stream stream, string expectedNamespace, string rootName, string elementName, out Guid value)
        {
            value = Guid.Empty;
            XElement root = TryLoadRoot(stream, expectedNamespace, rootName);
            XElement element = root?.Elements().FirstOrDefault(e => e.Name.LocalName == elementName);
            return element != null && Guid.TryParse(element.Value, out value);
        }

        /// <summary>The GUID in the first element named <paramref name="elementName"/> anywhere under the root.</summary>
        public static bool TryReadFirstDataContractGuidElement(Stream stream, string expectedNamespace, string rootName, string elementName, out Guid value)
        {
            value = Guid.Empty;
            XElement root = TryLoadRoot(stream, expectedNamespace, rootName);
            XElement element = root?.Descendants().FirstOrDefault(e => e.Name.LocalName == elementName);
            return element != null && Guid.TryParse(element.Value, out value);
        }

        private static XElement TryLoadRoot(Stream stream, string expectedNamespace, string rootName)
        {
            if (stream == null)
                return null;
            try
            {
                if (stream.CanSeek)
                    stream.Position = 0;
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, CloseInput = false };
                using (XmlReader reader = XmlReader.Create(stream, settings))
                {
                    XElement root = XElement.Load(reader);
                    string ns = root.Name.NamespaceName;
                    bool namespaceOk = string.IsNullOrEmpty(expectedNamespace)
                        || string.Equals(ns, expectedNamespace, StringComparison.Ordinal)
                        || ns.StartsWith(DataContractNamespacePrefix, StringComparison.Ordinal);
                    return namespaceOk && root.Name.LocalName == rootName ? root : null;
                }
            }
            catch (XmlException)
            {
                return null;
            }
            finally
            {
                if (stream.CanSeek)
                    stream.Position = 0;
            }
        }
    }
}
