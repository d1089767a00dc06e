using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>
    /// What a capture's sidecar, print or name says of its patient, in the keys the intake reads: lastname, firstname,
    /// dob, emrid, eye, capturedate (and fatime for an FA series). A sidecar may describe several pages (walk-ins of a
    /// day): each page is one entry, numbered from 1. Null when nothing was found.
    /// </summary>
    public static class DataExtraction
    {
        private const string ExtractedMarker = "_-extracted-_";
        private const int MaxShortStemLength = 64;

        private static readonly Dictionary<string, string> sKeyNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "lastname", "lastname" }, { "surname", "lastname" }, { "familyname", "lastname" }, { "patientlastname", "lastname" }, { "namelast", "lastname" },
            { "firstname", "firstname" }, { "givenname", "firstname" }, { "patientfirstname", "firstname" }, { "namefirst", "firstname" },
            { "dob", "dob" }, { "birthdate", "dob" }, { "dateofbirth", "dob" }, { "patientbirthdate", "dob" }, { "birthday", "dob" },
            { "emrid", "emrid" }, { "patientid", "emrid" }, { "mrn", "emrid" }, { "chartnumber", "emrid" }, { "patid", "emrid" },
            { "eye", "eye" }, { "laterality", "eye" }, { "side", "eye" }, { "imagelaterality", "eye" },
            { "capturedate", "capturedate" }, { "examdate", "capturedate" }, { "acquisitiondate", "capturedate" }, { "studydate", "capturedate" },
            { "acquisitiondatetime", "capturedate" }, { "examdatetime", "capturedate" },
            { "fatime", "fatime" }, { "elapsedtime", "fatime" },
        };

        private static readonly string[] sNameKeys = { "patientname", "name", "fullname" };

        /// <summary>A Canon camera's .imageinfo sidecar (XML, or "key=value" / "key: value" lines).</summary>
        public static async Task<Dictionary<int, Dictionary<string, string>>> ParseImageInfo(StorageFile imageInfoFile)
        {
            string text = await ReadTextAsync(imageInfoFile);
            return ParseXmlText(text) ?? ParseKeyValueText(text);
        }

        /// <summary>An Optopol OCT's exam XML.</summary>
        public static async Task<Dictionary<int, Dictionary<string, string>>> ParseOptopolXml(StorageFile xmlFile)
        {
            return ParseXmlText(await ReadTextAsync(xmlFile));
        }

        /// <summary>Any device's patient XML; every repeat of a key starts a new page.</summary>
        public static async Task<Dictionary<int, Dictionary<string, string>>> ParseXml(StorageFile xmlFile)
        {
            return ParseXmlText(await ReadTextAsync(xmlFile));
        }

        /// <summary>The readable "key: value" lines of a device print (.prn).</summary>
        public static async Task<Dictionary<int, Dictionary<string, string>>> ExtractPrnData(StorageFile prnFile)
        {
            byte[] bytes = await ReadBytesAsync(prnFile);
            return ParseKeyValueText(Encoding.ASCII.GetString(bytes));
        }

        /// <summary>
        /// The patient a working name carries: "{last}_{first}_{dob}_{emrid}_{eye}_{capturedate}_-extracted-_…" (as the
        /// intake writes extracted data into a name), else the eye token (OD/OS/OU) of the name; null when neither.
        /// </summary>
        public static Task<Dictionary<string, string>> ExtractByFileName(StorageFile file)
        {
            return Task.FromResult(ExtractFromName(Path.GetFileNameWithoutExtension(file?.Name ?? string.Empty)));
        }

        /// <summary>
        /// A shorter working name: its stem cut to 64 characters plus a hash of the whole name, its folder tag
        /// ("_-TAG-_") and extension kept; empty when it would not be shorter.
        /// </summary>
        public static string ShortenFileName(string fileName, string fileType)
        {
            string name = fileName ?? string.Empty;
            string extension = !string.IsNullOrEmpty(fileType) && name.EndsWith(fileType, StringComparison.OrdinalIgnoreCase) ? fileType : Path.GetExtension(name);
            string stem = name.Substring(0, name.Length - extension.Length);
            string tag = string.Empty;
            int tagStart = stem.LastIndexOf("_-", StringComparison.Ordinal);
            if (tagStart >= 0 && stem.EndsWith("-_", StringComparison.Ordinal))
            {
                tag = stem.Substring(tagStart);
                stem = stem.Substring(0, tagStart);
            }
            if (stem.Length <= MaxShortStemLength)
            {
                return string.Empty;
            }
            string shorter = stem.Substring(0, MaxShortStemLength).TrimEnd(' ', '.', '_') + "~" + Hash(name) + tag + extension;
            return shorter.Length < name.Length ? shorter : string.Empty;
        }

        /// <summary>The start of the Optopol exam XML names that belong to an image: its working key without the folder tag and image number.</summary>
        public static string BuildOptopolXmlFilenamePrefix(string workingKey)
        {
            string stem = workingKey ?? string.Empty;
            int tagStart = stem.IndexOf("_-", StringComparison.Ordinal);
            if (tagStart >= 0)
            {
                stem = stem.Substring(0, tagStart);
            }
            int lastUnderscore = stem.LastIndexOf('_');
            if (lastUnderscore > 0 && stem.Substring(lastUnderscore + 1).All(char.IsDigit))
            {
                stem = stem.Substring(0, lastUnderscore);
            }
            return stem;
        }

        internal static Dictionary<string, string> ExtractFromName(string stem)
        {
            if (string.IsNullOrEmpty(stem))
            {
                return null;
            }

            int marker = stem.IndexOf(ExtractedMarker, StringComparison.OrdinalIgnoreCase);
            if (marker > 0)
            {
                string[] parts = stem.Substring(0, marker).Split('_');
                if (parts.Length >= 6)
                {
                    var data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        { "lastname", parts[0] }, { "firstname", parts[1] }, { "dob", parts[2] },
                        { "emrid", parts[3] }, { "eye", parts[4] }, { "capturedate", parts[5] }
                    };
                    return data;
                }
            }

            string eye = stem.Split('_', '-', ' ').FirstOrDefault(t => t == "OD" || t == "OS" || t == "OU");
            return eye == null ? null : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "eye", eye } };
        }

        internal static Dictionary<int, Dictionary<string, string>> ParseXmlText(string text)
        {
            if (string.IsNullOrWhiteSpace(text) || text.TrimStart()[0] != '<')
            {
                return null;
            }

            XDocument document;
            try
            {
                document = XDocument.Parse(text);
            }
            catch (XmlException)
            {
                return null;
            }

            var fields = new List<KeyValuePair<string, string>>();
            foreach (XElement element in document.Descendants())
            {
                foreach (XAttribute attribute in element.Attributes())
                {
                    fields.Add(new KeyValuePair<string, string>(attribute.Name.LocalName, attribute.Value));
                }
                if (!element.HasElements)
                {
                    fields.Add(new KeyValuePair<string, string>(element.Name.LocalName, element.Value));
                }
            }
            return Paginate(fields);
        }

        internal static Dictionary<int, Dictionary<string, string>> ParseKeyValueText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            var fields = new List<KeyValuePair<string, string>>();
            foreach (string raw in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string line = raw.Trim();
                int split = line.IndexOfAny(new[] { '=', ':' });
                if (split > 0 && split < line.Length - 1)
                {
                    fields.Add(new KeyValuePair<string, string>(line.Substring(0, split).Trim(), line.Substring(split + 1).Trim()));
                }
            }
            return Paginate(fields);
        }

        /// <summary>Maps the fields to the intake's keys in order; a key seen again on the current page starts the next page.</summary>
        private static Dictionary<int, Dictionary<string, string>> Paginate(IEnumerable<KeyValuePair<string, string>> fields)
        {
            var pages = new Dictionary<int, Dictionary<string, string>>();
            var page = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, string> field in fields)
            {
                string value = (field.Value ?? string.Empty).Trim();
                if (value.Length == 0)
                {
                    continue;
                }
                string name = new string(field.Key.Where(char.IsLetterOrDigit).ToArray());
                foreach (KeyValuePair<string, string> mapped in Map(name, value))
                {
                    if (page.ContainsKey(mapped.Key))
                    {
                        pages.Add(pages.Count + 1, page);
                        page = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    }
                    page[mapped.Key] = mapped.Value;
                }
            }
            if (page.Count > 0)
            {
                pages.Add(pages.Count + 1, page);
            }
            return pages.Count == 0 ? null : pages;
        }

        private static IEnumerable<KeyValuePair<string, string>> Map(string name, string value)
        {
            if (sKeyNames.TryGetValue(name, out string key))
            {
                yield return new KeyValuePair<string, string>(key, value);
            }
            else if (sNameKeys.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                // "LAST^FIRST" (DICOM style) or "Last, First".
                string[] parts = value.Contains('^') ? value.Split('^') : value.Split(',');
                yield return new KeyValuePair<string, string>("lastname", parts[0].Trim());
                if (parts.Length > 1 && parts[1].Trim().Length > 0)
                {
                    yield return new KeyValuePair<string, string>("firstname", parts[1].Trim());
                }
            }
        }

        private static async Task<string> ReadTextAsync(StorageFile file)
        {
            if (file == null)
            {
                return null;
            }
            byte[] bytes = await ReadBytesAsync(file);
            using (var reader = new StreamReader(new MemoryStream(bytes), Encoding.UTF8, detectEncodingFromByteOrderMarks: true))
            {
                return reader.ReadToEnd();
            }
        }

        private static async Task<byte[]> ReadBytesAsync(StorageFile file)
        {
            if (file == null)
            {
                return new byte[0];
            }
            using (Stream stream = await file.OpenStreamForReadAsync())
            using (var memory = new MemoryStream())
            {
                await stream.CopyToAsync(memory);
                return memory.ToArray();
            }
        }

        private static string Hash(string value)
        {
            unchecked
            {
                uint hash = 2166136261;
                foreach (char ch in value.ToUpperInvariant())
                {
                    hash = (hash ^ ch) * 16777619;
                }
                return hash.ToString("x8", CultureInfo.InvariantCulture);
            }
        }
    }
}
