// Stand-in for the cloud's presence routes as 001 calls them (not the real service): PresenceBeaconService posts each
// PC's beacon and NodeHealthReader reads the nodes back as its peers (Core's PresenceNodesJson reads the answer).
//
//   cloud (Bearer from /oauth/token, through the caller's filter):
//     POST Presence/beacon {nodeId, deviceName, role, appVersion}   the node's last beacon is kept with the time it came
//     GET  Presence/nodes -> {nodes:[{nodeId, deviceName, role, appVersion, lastSeenUtc, secondsSinceSeen, derivedState}]}
//
// derivedState comes from the last-seen time: the app beacons every 5 minutes, so a node heard within two beacons is
// "online", within 30 minutes "stale", and "offline" after that.
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

sealed class PresenceStandIn
{
    static readonly TimeSpan OnlineWithin = TimeSpan.FromMinutes(10);
    static readonly TimeSpan StaleWithin = TimeSpan.FromMinutes(30);

    readonly object mLock = new();
    readonly Dictionary<string, (JsonObject Beacon, DateTimeOffset SeenUtc)> mNodes = new(StringComparer.OrdinalIgnoreCase);

    public void Map(RouteGroupBuilder cloudApi)
    {
        cloudApi.MapPost("Presence/beacon", async (HttpRequest req) =>
        {
            JsonNode? body;
            try { body = JsonNode.Parse(await new StreamReader(req.Body).ReadToEndAsync()); }
            catch (JsonException) { body = null; }
            if (body is not JsonObject beacon || Text(beacon, "nodeId") is not { Length: > 0 } nodeId)
                return Results.BadRequest(new { error = "expected {nodeId, deviceName, role, appVersion}" });
            lock (mLock) mNodes[nodeId] = ((JsonObject)beacon.DeepClone(), DateTimeOffset.UtcNow);
            return Results.Json(new { nodeId });
        });

        cloudApi.MapGet("Presence/nodes", () =>
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            lock (mLock)
            {
                var nodes = mNodes.OrderBy(n => n.Key, StringComparer.Ordinal).Select(n =>
                {
                    TimeSpan since = now - n.Value.SeenUtc;
                    return new JsonObject
                    {
                        ["nodeId"] = n.Key,
                        ["deviceName"] = Text(n.Value.Beacon, "deviceName") ?? "",
                        ["role"] = Text(n.Value.Beacon, "role") ?? "",
                        ["appVersion"] = Text(n.Value.Beacon, "appVersion") ?? "",
                        ["lastSeenUtc"] = n.Value.SeenUtc.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                        ["secondsSinceSeen"] = (int)since.TotalSeconds,
                        ["derivedState"] = since <= OnlineWithin ? "online" : since <= StaleWithin ? "stale" : "offline",
                    };
                });
                return Results.Json(new JsonObject { ["nodes"] = new JsonArray(nodes.ToArray<JsonNode?>()) });
            }
        });
    }

    static string? Text(JsonObject o, string name) =>
        o.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value?.ToString().Trim();
}
