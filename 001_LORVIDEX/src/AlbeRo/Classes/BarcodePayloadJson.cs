/*
 * Turns JSON text into a flat map from property name to string by walking objects recursively,
 * taking only the first element of each array and storing each leaf under its nearest property
 * name. The first value found for a name wins, so a later duplicate, even from a nested object, is
 * dropped.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace AlbeRo.Classes
{
    public static class BarcodePayloadJson
    {
        public static IDictionary<string, string> Flatten(string raw)
        {
            JToken token = JToken.Parse(raw);
            var values = new Dictionary<string, string>();
            FlattenToken(null, token, values);
            // Input with no usable leaves gives null instead of an empty map.
            return values.Count > 0 ? values : null;
        }

        private static void FlattenToken(string name, JToken token, Dictionary<string, string> values)
        {
            JObject obj = token as JObject;
            if (obj != null)
            {
                foreach (JProperty p in obj.Properties())
                {
                    FlattenToken(p.Name, p.Value, values);
                }

                return;
            }

            JArray arr = token as JArray;
            if (arr != null)
            {
                if (arr.Count > 0)
                {
                    FlattenToken(name, arr[0], values);
                }

                return;
            }

            // A bare top-level value has no name and is never stored.
            if (name != null)
            {
                string value = token?.ToString();
                if (!string.IsNullOrWhiteSpace(value) && !values.ContainsKey(name))
                {
                    values[name] = value;
                }
            }
        }
    }
}
