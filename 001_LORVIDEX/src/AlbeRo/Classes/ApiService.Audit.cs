using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Helpers of the source audits (the raw Patient/today capture, the AuditLog merge history): reading the
    /// items of an answer whatever its wrapping, and writing the audit artifacts into the audit folder.
    /// </summary>
    public partial class ApiService
    {
        private static readonly string[] sAuditItemArrayNames = { "items", "value", "patients", "data", "results", "records" };

        /// <summary>The rows of a Patient/today answer: the array itself, or the first array property of a wrapping object.</summary>
        private static List<JObject> ResolvePatientTodayAuditItems(JToken root, out string rootKind)
        {
            if (root == null || root.Type == JTokenType.Null)
            {
                rootKind = "empty";
                return new List<JObject>();
            }
            if (root is JArray rootArray)
            {
                rootKind = "array";
                return rootArray.OfType<JObject>().ToList();
            }
            if (root is JObject rootObject)
            {
                foreach (string name in sAuditItemArrayNames)
                {
                    if (TryGetAuditPropertyValue(rootObject, name, out JToken value) && value is JArray wrapped)
                    {
                        rootKind = "object." + name;
                        return wrapped.OfType<JObject>().ToList();
                    }
                }
                rootKind = "object";
                return new List<JObject> { rootObject };
            }
            rootKind = root.Type.ToString();
            return new List<JObject>();
        }

        private static Dictionary<string, object> BuildPatientTodayAuditSummary(string requestUrl, string source, HttpResponseMessage response,
            string responseContent, JToken root, string rootKind, List<JObject> items, string parseError)
        {
            items = items ?? new List<JObject>();
            return new Dictionary<string, object>
            {
                ["collectedAtLocal"] = DateTimeOffset.Now.ToString("o"),
                ["requestUrl"] = requestUrl,
                ["source"] = source,
                ["statusCode"] = (int)response.StatusCode,
                ["isSuccessStatusCode"] = response.IsSuccessStatusCode,
                ["bodyLength"] = responseContent?.Length ?? 0,
                ["bodyKind"] = root?.Type.ToString() ?? "Unparsed",
                ["rootKind"] = rootKind,
                ["parseError"] = parseError,
                ["itemCount"] = items.Count,
                ["itemsWithoutId"] = items.Count(i => !Guid.TryParse(GetAuditItemString(i, "id", "patientid", "patientId"), out _)),
                ["itemsWithoutName"] = items.Count(i => string.IsNullOrWhiteSpace(GetAuditItemString(i, "lastname", "lastName"))),
                ["itemsWithoutEmrId"] = items.Count(i => string.IsNullOrWhiteSpace(GetAuditItemString(i, "emrid", "emrId"))),
                ["fieldNames"] = items.SelectMany(i => i.Properties().Select(p => p.Name)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList()
            };
        }

        private static bool TryGetAuditPropertyValue(JObject item, string name, out JToken value)
        {
            value = null;
            if (item == null || !item.TryGetValue(name, StringComparison.OrdinalIgnoreCase, out value) || value == null || value.Type == JTokenType.Null)
            {
                value = null;
                return false;
            }
            return true;
        }

        /// <summary>The first of the named properties that holds a non-empty value, as text.</summary>
        private static string GetAuditItemString(JObject item, params string[] names)
        {
            foreach (string name in names)
            {
                if (TryGetAuditPropertyValue(item, name, out JToken value))
                {
                    string text = value.Type == JTokenType.String ? (string)value : value.ToString(Formatting.None);
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        return text.Trim();
                    }
                }
            }
            return null;
        }

        private static bool GetAuditItemBoolean(JObject item, params string[] names)
        {
            foreach (string name in names)
            {
                if (TryGetAuditPropertyValue(item, name, out JToken value))
                {
                    if (value.Type == JTokenType.Boolean)
                    {
                        return (bool)value;
                    }
                    if (bool.TryParse(value.ToString(), out bool parsed))
                    {
                        return parsed;
                    }
                }
            }
            return false;
        }

        private static async Task<StorageFile> WriteAuditJsonFileAsync(StorageFolder folder, string fileName, object content)
        {
            return await WriteAuditTextFileAsync(folder, fileName, JsonConvert.SerializeObject(content, Formatting.Indented));
        }

        private static async Task<StorageFile> WriteAuditTextFileAsync(StorageFolder folder, string fileName, string text)
        {
            StorageFile file = await folder.CreateFileAsync(fileName, CreationCollisionOption.ReplaceExisting);
            await FileIO.WriteTextAsync(file, text ?? string.Empty);
            return file;
        }
    }
}
