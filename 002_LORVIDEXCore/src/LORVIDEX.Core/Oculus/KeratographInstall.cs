/*
 * Turns the text of the install's settings file into a read-only snapshot of the install. Parse
 * first fills in defaults derived from the install root, then overwrites them with values from the
 * root's Data element and from any numbered device elements, but only when the XML loads. Load
 * limits the text size and refuses DTDs, while Value, IsTrue, IsSafeRooted and TrimSlash normalise
 * single fields. RelativeToRoot is a standalone helper that maps a path to its backslash tail
 * under a root.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace LORVIDEX.Core.Oculus
{
    /// <summary>
    /// A Keratograph install as GO.XML describes it: its [Data] folders, connection string,
    /// enabled databases and topography devices.
    /// </summary>
    public sealed class KeratographInstall
    {
        /// <summary>
        /// Fallback root used when Parse gets a blank root, and by DatabasePath when DatabaseFolder
        /// is null.
        /// </summary>
        public const string DefaultRoot = "C:\\TOPO";

        /// <summary>The install's settings file.</summary>
        public const string SettingsFileName = "GO.XML";

        /// <summary>The database file inside the database folder.</summary>
        public const string DatabaseFileName = "catalog.mdb";

        /// <summary>
        /// Joined to the root in Parse and kept until MainBitmapFolder supplies a rooted value.
        /// </summary>
        public const string DefaultBitmapFolderName = "TOPO.BMP";

        /// <summary>DeviceNumber values read as a topography device.</summary>
        public const int KeratographDeviceNumber = 30;

        /// <summary>
        /// Accepted alongside 30 when Parse decides whether a device element is a topography
        /// device.
        /// </summary>
        public const int Keratograph16BitDeviceNumber = 10;

        /// <summary>
        /// 1 &lt;&lt; 20 is 1,048,576; Load compares this with text.Length, so the limit counts
        /// characters of the string.
        /// </summary>
        public const int MaxSettingsBytes = 1 << 20;

        /// <summary>
        /// Private, so instances come only from Parse, whose initializer uses the private setters.
        /// </summary>
        private KeratographInstall()
        {
        }

        /// <summary>False when the file is missing, unreadable or has no [Data] section.</summary>
        public bool Recognized { get; private set; }

        /// <summary>The [Data] connection string; empty when GO.XML names none.</summary>
        public string ConnectionString { get; private set; }

        /// <summary>
        /// Parse trims the connection string, so a whitespace-only value becomes empty and this
        /// reads false.
        /// </summary>
        public bool UsesSqlServer
        {
            get { return !string.IsNullOrWhiteSpace(ConnectionString); }
        }

        /// <summary>
        /// These three folders start as root-derived defaults and are replaced only by rooted
        /// values from Data, with trailing slashes trimmed.
        /// </summary>
        public string DatabaseFolder { get; private set; }

        public string BitmapFolder { get; private set; }

        public string DataFolder { get; private set; }

        /// <summary>A topography device (30 or 10) or one named "Keratograph..." exists in the install.</summary>
        public bool KeratographDeviceFound { get; private set; }

        /// <summary>
        /// Can only become true for a device that also sets KeratographDeviceFound.
        /// </summary>
        public bool KeratographDeviceEnabled { get; private set; }

        /// <summary>How many of DatabaseEnabled1 to DatabaseEnabled99 are set.</summary>
        public int OtherDatabasesEnabled { get; private set; }

        /// <summary>The configured startup database; -1 when absent.</summary>
        public int StartupDatabaseIndex { get; private set; }

        /// <summary>catalog.mdb inside the database folder.</summary>
        public string DatabasePath
        {
            // For example, DatabaseFolder "D:\\Data" gives "D:\\Data\\catalog.mdb".
            get { return Path.Combine(DatabaseFolder ?? DefaultRoot, DatabaseFileName); }
        }

        /// <summary>
        /// Never returns null; when the XML is blank, too large or malformed, it returns the
        /// defaults with Recognized false.
        /// </summary>
        public static KeratographInstall Parse(string installRoot, string goXmlText)
        {
            // For example, " D:\\TOPO\\ " becomes "D:\\TOPO".
            string root = string.IsNullOrWhiteSpace(installRoot) ? DefaultRoot : TrimSlash(installRoot);
            KeratographInstall install = new KeratographInstall
            {
                ConnectionString = string.Empty,
                DatabaseFolder = root,
                BitmapFolder = Path.Combine(root, DefaultBitmapFolderName),
                DataFolder = Path.Combine(root, "TOPO.DAT"),
                StartupDatabaseIndex = -1
            };

            XDocument document = Load(goXmlText);
            XElement data = document == null || document.Root == null ? null : document.Root.Element("Data");
            // Returning here also skips the device scan, so both device flags stay false.
            if (data == null) return install;
            install.Recognized = true;

            install.ConnectionString = (Value(data, "ConnectionString") ?? string.Empty).Trim();

            string folder = Value(data, "DatabaseFolder");
            string bitmaps = Value(data, "MainBitmapFolder");
            string mainData = Value(data, "MainDataFolder");
            // The three roots are trust anchors: a relative value from config is dropped rather
            // than resolved against whatever isn't the install's own.
            if (IsSafeRooted(folder)) install.DatabaseFolder = TrimSlash(folder);
            if (IsSafeRooted(bitmaps)) install.BitmapFolder = TrimSlash(bitmaps);
            if (IsSafeRooted(mainData)) install.DataFolder = TrimSlash(mainData);

            int enabled = 0;
            // Absent keys give null, which IsTrue reads as false; keys numbered 0 or above 99 are
            // never looked at.
            for (int index = 1; index <= 99; index++)
            {
                if (IsTrue(Value(data, "DatabaseEnabled" + index.ToString(CultureInfo.InvariantCulture)))) enabled++;
            }
            install.OtherDatabasesEnabled = enabled;

            int startup;
            // A missing or non-numeric value leaves -1, so an absent entry and an explicit "-1"
            // look the same afterwards.
            if (int.TryParse(Value(data, "StartupDatabaseIndex"), NumberStyles.Integer,
                             CultureInfo.InvariantCulture, out startup))
                install.StartupDatabaseIndex = startup;

            // Only direct children of the root named Device plus digits match, such as Device3 or
            // Device12; "Device" alone and "DeviceX" are skipped.
            foreach (XElement device in document.Root.Elements().Where(element => IsDeviceElementName(element.Name.LocalName)))
            {
                int deviceNumber;
                bool topographyNumber = int.TryParse(Value(device, "DeviceNumber"), NumberStyles.Integer,
                                                     CultureInfo.InvariantCulture, out deviceNumber)
                    && (deviceNumber == KeratographDeviceNumber || deviceNumber == Keratograph16BitDeviceNumber);
                string deviceName = Value(device, "Name") ?? string.Empty;
                // Either test is enough: number 30 or 10, or a name beginning "Keratograph" in any
                // case.
                if (!topographyNumber && !deviceName.StartsWith("Keratograph", StringComparison.OrdinalIgnoreCase))
                    continue;
                install.KeratographDeviceFound = true;
                // Flags only ever switch on, so one enabled matching device is enough and later
                // disabled ones do not clear it.
                if (IsTrue(Value(device, "Enabled"))) install.KeratographDeviceEnabled = true;
            }
            return install;
        }

        /// <summary>
        /// The backslash-separated tail of a path under root, with nothing traversal-shaped in it;
        /// empty for root itself and null for anything outside.
        /// </summary>
        public static string RelativeToRoot(string path, string root)
        {
            // Trace: path "C:\\TOPO\\TOPO.BMP\\a.bmp" with root "C:/TOPO/" gives trunk "C:\\TOPO",
            // prefix "C:\\TOPO\\" and tail "TOPO.BMP\\a.bmp".
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(root)) return null;
            string value = TrimSlash(path).Replace('/', '\\');
            string trunk = TrimSlash(root).Replace('/', '\\');
            if (string.Equals(value, trunk, StringComparison.OrdinalIgnoreCase)) return string.Empty;
            // A drive root such as "C:\\" keeps its slash through TrimSlash, so no second
            // separator is added.
            string prefix = trunk.EndsWith("\\", StringComparison.Ordinal) ? trunk : trunk + "\\";
            if (!value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return null;
            string tail = value.Substring(prefix.Length);
            foreach (string part in tail.Split('\\'))
            {
                // Empty parts come from doubled separators such as "a\\\\b"; these, "." and ".."
                // each reject the whole path.
                if (part.Length == 0 || part == "." || part == "..") return null;
            }
            return tail;
        }

        private static XDocument Load(string text)
        {
            if (string.IsNullOrWhiteSpace(text) || text.Length > MaxSettingsBytes) return null;
            try
            {
                XmlReaderSettings settings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null,
                    IgnoreComments = true
                };
                // A leading byte-order-mark character is stripped before the reader sees the text.
                using (XmlReader reader = XmlReader.Create(new StringReader(text.TrimStart('\uFEFF')), settings))
                {
                    return XDocument.Load(reader);
                }
            }
            catch (XmlException)
            {
                // Both caught exceptions become null, which Parse treats as an unrecognized file.
                return null;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        private static bool IsDeviceElementName(string localName)
        {
            // Requires at least one character after "Device".
            if (localName == null || localName.Length <= "Device".Length) return false;
            if (!localName.StartsWith("Device", StringComparison.Ordinal)) return false;
            for (int index = "Device".Length; index < localName.Length; index++)
            {
                // Only ASCII digits '0' to '9' count.
                if (localName[index] < '0' || localName[index] > '9') return false;
            }
            return true;
        }

        private static string Value(XElement parent, string name)
        {
            XElement element = parent.Element(name);
            // Null means the element is absent; trimming lets padded numbers and flags still
            // parse.
            return element == null || element.Value == null ? null : element.Value.Trim();
        }

        private static bool IsTrue(string value)
        {
            // Accepts "true" in any letter case or exactly "1"; values such as "yes" read as
            // false.
            return string.Equals(value, bool.TrueString, StringComparison.OrdinalIgnoreCase) || value == "1";
        }

        private static bool IsSafeRooted(string value)
        {
            // Values with invalid path characters are rejected before IsPathRooted, and any
            // ArgumentException it throws also gives false.
            if (string.IsNullOrWhiteSpace(value) || value.IndexOfAny(Path.GetInvalidPathChars()) >= 0) return false;
            try
            {
                return Path.IsPathRooted(value);
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        private static string TrimSlash(string value)
        {
            string result = value.Trim();
            // The length check keeps drive roots like "C:\\" intact; "D:\\TOPO\\/" becomes
            // "D:\\TOPO".
            while (result.Length > 3 && (result.EndsWith("\\", StringComparison.Ordinal) || result.EndsWith("/", StringComparison.Ordinal)))
                result = result.Substring(0, result.Length - 1);
            return result;
        }
    }
}
