/*
 * PeerNode holds one PC as listed in the site's presence data. PresenceNodesJson.TryParse reads
 * that list from JSON with a top-level "nodes" array. Strings are trimmed, and the derived state
 * is lower-cased so it can be compared with the Online/Stale/Offline constants. lastSeenUtc is
 * kept as UTC ticks when it parses. On any failure the caller gets an empty list and false.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace LORVIDEX.Core.Health
{
    /// One PC as the site has seen it.
    public sealed class PeerNode
    {
        public const string Online = "online";
        public const string Stale = "stale";
        public const string Offline = "offline";
        public const string WindowsApp = "windows-app";
        public const string WindowsAgent = "windows-agent";

        public string NodeId = "";
        public string DeviceName = "";
        public string Role = "";
        public string AppVersion = "";
        public string State = "";
        /// <summary>
        /// The parser never sets this field, so parsed nodes keep "cloud".
        /// </summary>
        public string Source = "cloud";
        /// <summary>
        /// Stays 0 when lastSeenUtc is missing or does not parse.
        /// </summary>
        public long LastSeenUtcTicks;
        public int SecondsSinceSeen;
    }

    public static class PresenceNodesJson
    {
        public static bool TryParse(string json, out List<PeerNode> nodes)
        {
            // nodes is never null on return, even on false.
            nodes = new List<PeerNode>();
            if (string.IsNullOrWhiteSpace(json)) return false;
            try
            {
                var root = JObject.Parse(json);
                var arr = root["nodes"] as JArray;
                // A missing or non-array "nodes" fails, while an empty array succeeds with no
                // nodes.
                if (arr == null) return false;
                foreach (var item in arr)
                {
                    var node = new PeerNode
                    {
                        NodeId = ((string)item["nodeId"] ?? "").Trim(),
                        DeviceName = ((string)item["deviceName"] ?? "").Trim(),
                        Role = ((string)item["role"] ?? "").Trim(),
                        AppVersion = ((string)item["appVersion"] ?? "").Trim(),
                        SecondsSinceSeen = (int?)item["secondsSinceSeen"] ?? 0,
                        State = ((string)item["derivedState"] ?? "").Trim().ToLowerInvariant(),
                    };
                    DateTime seen;
                    // Times without a zone are taken as UTC, and times with an offset are
                    // converted to UTC.
                    if (DateTime.TryParse((string)item["lastSeenUtc"], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out seen))
                        node.LastSeenUtcTicks = seen.Ticks;
                    nodes.Add(node);
                }
                return true;
            }
            catch (Exception)
            {
                // Replaces any nodes added before the failure, so a partial list is never
                // returned.
                nodes = new List<PeerNode>();
                return false;
            }
        }
    }
}
