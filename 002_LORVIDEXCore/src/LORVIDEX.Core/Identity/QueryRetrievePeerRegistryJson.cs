using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace LORVIDEX.Core.Identity
{
    public static class QueryRetrievePeerRegistryJson
    {
        /// <summary>
        /// Null/whitespace file text is a missing registry (<c>null</c>); anything else
        /// goes through <see cref="Parse"/> (which returns null for unreadable JSON).
        /// </summary>
        public static List<QueryRetrievePeer> ParseFileText(string fileText)
        {
            return string.IsNullOrWhiteSpace(fileText) ? null : Parse(fileText);
        }

        /// <summary>
        /// Converts the Registry store's resolved remote-system value into peer rows.
        /// A null/whitespace store or value yields an empty list (an empty registry);
        /// unreadable JSON yields <c>null</c> (the registry could not be read).
        /// Rows without a usable AE title are skipped.
        /// </summary>
        public static List<QueryRetrievePeer> Parse(object stored)
        {
            var rows = new List<QueryRetrievePeer>();
            if (stored == null) return rows;
            var json = stored.ToString();
            if (string.IsNullOrWhiteSpace(json)) return rows;

            // Only JSON arrays of rows are a registry; anything else fails to deserialize.
            List<Row> rowArray;
            try
            {
                rowArray = JsonConvert.DeserializeObject<List<Row>>(json);
            }
            catch
            {
                // An unreadable store is "not readable", distinct from an empty registry.
                return null;
            }
            if (rowArray == null) return null;

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var parsed in rowArray)
            {
                if (parsed == null) continue;
                var title = string.IsNullOrWhiteSpace(parsed.AETitle) ? null : parsed.AETitle.Trim();
                // Only rows with an AE title, a host and a port within the TCP range are
                // resolvable peers.
                if (title == null || string.IsNullOrWhiteSpace(parsed.Host)
                    || parsed.Port <= 0 || parsed.Port > 65535) continue;
                if (!seen.Add(title)) continue; // first row wins on duplicate AE titles
                rows.Add(new QueryRetrievePeer(
                    title, parsed.IsEnabled, parsed.IsMarkedOffline, parsed.Host.Trim()));
            }
            return rows;
        }

        private sealed class Row
        {
            public string AETitle { get; set; }
            public string Host { get; set; }
            public int Port { get; set; }
            public bool IsEnabled { get; set; } = true;
            public bool IsMarkedOffline { get; set; } = false;
        }
    }
}
