// Stand-in for TrialKit (the trial EDC) as 001's TrialKitService calls it, and for the cloud's
// TrialKit journal mirror and activity feed. Not the real service: it answers from what it holds.
//
//   directory (toc):  POST /trialkit/toc/11 (form email, password, accesskey, hostid) -> {token, api_url}
//                     GET  /trialkit/toc/10 -> the account's current host and study
//   host API (Bearer token from toc/11), under /trialkit/host/api/:
//     GET study/12, study/17, site/1, subject/1/{site}, subject/3/{sub}/{form}, subject/4/{sub}, form/11/{trans},
//         image/3/{form}/{field}/{trans}
//     POST form/17 (record upsert), image/3/{form}/{field}/{trans}/{seq} (multipart photo)
//   cloud (Bearer from /oauth/token, through the caller's filter): POST TrialKit/journal, GET TrialKit/activity
//   seeding for local runs and tests: POST /test/trialkit {accounts, studies, sites, subjects, visits, records},
//   POST /test/trialkit/activity {intentid, retryrequestedutc | takenoverutc, takenoverby, ...}, GET /test/trialkit
//
// A photo for a record the study does not hold is refused (404 with an error body), as TrialKit does.
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

sealed class TrialKitStandIn
{
    readonly object mLock = new();
    readonly JsonArray mAccounts = new();   // {email, password, accesskey, host_id, study_id}
    readonly JsonArray mStudies = new();    // {study_id, study_name}
    readonly JsonArray mSites = new();      // {site_id, site_number, site_name}
    readonly JsonArray mSubjects = new();   // {sub_id, profile_id, site_id}
    readonly JsonArray mVisits = new();     // {sub_id, int_id, int_name, start, end, form_list:[{form_id}]}
    readonly Dictionary<long, JsonObject> mRecords = new();   // trans_id -> {trans_id, sub_id, form_id, int_id, vd_field, field_value_list}
    readonly List<JsonObject> mFiles = new();                 // {form_id, fld_id, trans_id, sequence, fname, size, bytes(base64)}
    readonly Dictionary<string, string> mSessions = new();    // token -> email
    readonly Dictionary<string, JsonObject> mJournal = new(StringComparer.OrdinalIgnoreCase);   // "intentid|status|transitionutc" -> line
    long mNextTrans = 1000;

    public void Map(WebApplication app, RouteGroupBuilder cloudApi)
    {
        app.MapPost("/test/trialkit", async (HttpRequest req) =>
        {
            if (JsonNode.Parse(await new StreamReader(req.Body).ReadToEndAsync()) is not JsonObject seed) return Results.BadRequest(new { error = "expected a JSON object" });
            lock (mLock)
            {
                foreach (var (name, list) in new[] { ("accounts", mAccounts), ("studies", mStudies), ("sites", mSites), ("subjects", mSubjects), ("visits", mVisits) })
                    foreach (var item in (seed[name] as JsonArray ?? new JsonArray()).ToList()) list.Add(item?.DeepClone());
                foreach (var item in (seed["records"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                {
                    long trans = long.TryParse(item["trans_id"]?.ToString(), out var t) ? t : ++mNextTrans;
                    var record = (JsonObject)item.DeepClone();
                    record["trans_id"] = trans;
                    record["field_value_list"] ??= new JsonArray();
                    mRecords[trans] = record;
                    mNextTrans = Math.Max(mNextTrans, trans);
                }
            }
            return Results.Json(new { ok = true }, statusCode: 201);
        });
        app.MapPost("/test/trialkit/activity", async (HttpRequest req) =>
        {
            // What the web app marks on a mirrored line: a retry request or a server takeover.
            if (JsonNode.Parse(await new StreamReader(req.Body).ReadToEndAsync()) is not JsonObject mark || mark["intentid"]?.ToString() is not { Length: > 0 } intent)
                return Results.BadRequest(new { error = "expected {intentid, ...}" });
            lock (mLock)
            {
                var line = mJournal.Values.Where(l => Same(l["intentid"], intent)).OrderBy(l => l["transitionutc"]?.ToString(), StringComparer.Ordinal).LastOrDefault();
                if (line is null) return Results.NotFound(new { error = "no mirrored line for that intent" });
                foreach (var (name, value) in mark) if (name != "intentid") line[name] = value?.DeepClone();
                return Results.Json(line);
            }
        });
        app.MapGet("/test/trialkit", () => { lock (mLock) return Results.Json(new { records = mRecords.Values.Select(r => r.DeepClone()).ToList(), files = mFiles.Select(f => Without(f, "bytes")).ToList(), journal = mJournal.Values.Select(j => j.DeepClone()).ToList() }); });

        app.MapPost("/trialkit/toc/11", async (HttpRequest req) =>
        {
            if (!req.HasFormContentType) return Error(400, "expected a form body");
            var form = await req.ReadFormAsync();
            lock (mLock)
            {
                var account = mAccounts.OfType<JsonObject>().FirstOrDefault(a => Same(a["email"], form["email"]) && a["password"]?.ToString() == form["password"] && a["accesskey"]?.ToString() == form["accesskey"]);
                if (account is null) return Error(401, "invalid email, password or access key");
                string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
                mSessions[token] = account["email"]!.ToString();
                return Results.Json(new { token, api_url = $"{req.Scheme}://{req.Host}/trialkit/host/api" });
            }
        });
        app.MapGet("/trialkit/toc/10", (HttpRequest req) =>
        {
            lock (mLock)
            {
                if (Account(req) is not { } account) return Error(401, "not signed in");
                return Results.Json(new { curr_host_id = account["host_id"]?.ToString(), curr_study_id = account["study_id"]?.ToString() });
            }
        });

        var host = app.MapGroup("/trialkit/host/api").AddEndpointFilter(async (ctx, next) =>
        {
            lock (mLock) if (Account(ctx.HttpContext.Request) is null) return Error(401, "session token missing or unknown");
            return await next(ctx);
        });
        host.MapGet("study/12", () => List(mStudies));
        host.MapGet("study/17", () => { lock (mLock) return Results.Json(mFiles.Select(f => Without(f, "bytes")).ToList()); });
        host.MapGet("site/1", () => List(mSites));
        host.MapGet("subject/1/{site}", (string site) => { lock (mLock) return Results.Json(mSubjects.OfType<JsonObject>().Where(s => Same(s["site_id"], site)).Select(s => s.DeepClone()).ToList()); });
        host.MapGet("subject/3/{sub}/{form}", (string sub, string form) =>
        {
            lock (mLock) return Results.Json(mRecords.Values.Where(r => Same(r["sub_id"], sub) && Same(r["form_id"], form))
                .Select(r => new JsonObject { ["trans_id"] = r["trans_id"]!.DeepClone(), ["form_id"] = r["form_id"]!.DeepClone(), ["int_id"] = r["int_id"]?.DeepClone() }).ToList());
        });
        host.MapGet("subject/4/{sub}", (string sub) => { lock (mLock) return Results.Json(mVisits.OfType<JsonObject>().Where(v => Same(v["sub_id"], sub)).Select(v => v.DeepClone()).ToList()); });
        host.MapGet("form/11/{trans}", (long trans) => { lock (mLock) return mRecords.TryGetValue(trans, out var r) ? Results.Json(r) : Error(404, $"no record {trans}"); });
        host.MapPost("form/17", async (HttpRequest req) =>
        {
            if (JsonNode.Parse(await new StreamReader(req.Body).ReadToEndAsync()) is not JsonObject body) return Error(400, "expected a JSON record");
            lock (mLock)
            {
                string sub = body["sub_id"]?.ToString() ?? "";
                if (!mSubjects.OfType<JsonObject>().Any(s => Same(s["sub_id"], sub))) return Error(404, $"no subject {sub}");
                JsonObject record;
                if (long.TryParse(body["trans_id"]?.ToString(), out var trans))
                {
                    if (!mRecords.TryGetValue(trans, out record!)) return Error(404, $"no record {trans}");
                }
                else
                {
                    trans = ++mNextTrans;
                    record = new JsonObject { ["trans_id"] = trans, ["sub_id"] = sub, ["form_id"] = body["form_id"]?.ToString(), ["int_id"] = body["int_id"]?.ToString(), ["field_value_list"] = new JsonArray() };
                    mRecords[trans] = record;
                }
                var fields = (JsonArray)record["field_value_list"]!;
                foreach (var value in (body["field_value_list"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                {
                    var existing = fields.OfType<JsonObject>().FirstOrDefault(f => Same(f["fld_id"], value["fld_id"]?.ToString()));
                    if (existing is null) fields.Add(value.DeepClone());
                    else existing["fld_value"] = value["fld_value"]?.DeepClone();
                }
                return Results.Json(new { pk_id = trans.ToString(), form_status = "saved" });
            }
        });
        host.MapPost("image/3/{form}/{field}/{trans}/{seq}", async (HttpRequest req, string form, string field, long trans, int seq) =>
        {
            if (!req.HasFormContentType) return Error(400, "expected a multipart photo");
            var upload = (await req.ReadFormAsync()).Files.FirstOrDefault();
            if (upload is null || upload.Length == 0) return Error(400, "no file in the request");
            using var bytes = new MemoryStream();
            await upload.CopyToAsync(bytes);
            lock (mLock)
            {
                if (!mRecords.TryGetValue(trans, out var record) || !Same(record["form_id"], form)) return Error(404, $"no record {trans} on form {form}");
                string fname = upload.FileName.Trim('"');
                mFiles.RemoveAll(f => Same(f["trans_id"], trans.ToString()) && Same(f["fld_id"], field) && (int?)f["sequence"] == seq);
                mFiles.Add(new JsonObject { ["form_id"] = form, ["fld_id"] = field, ["trans_id"] = trans.ToString(), ["sequence"] = seq, ["fname"] = fname, ["size"] = bytes.Length, ["bytes"] = Convert.ToBase64String(bytes.ToArray()) });
                var fields = (JsonArray)record["field_value_list"]!;
                fields.Add(new JsonObject { ["fld_id"] = field, ["fld_value"] = fname, ["_uid_"] = seq, ["fname"] = fname });
                return Results.Json(new { pk_id = trans.ToString(), fname, sequence = seq });
            }
        });
        host.MapGet("image/3/{form}/{field}/{trans}", (string form, string field, string trans) =>
        {
            lock (mLock)
            {
                var file = mFiles.LastOrDefault(f => Same(f["form_id"], form) && Same(f["fld_id"], field) && Same(f["trans_id"], trans));
                return file is null ? Error(404, "no file") : Results.File(Convert.FromBase64String(file["bytes"]!.ToString()), "application/octet-stream", file["fname"]?.ToString());
            }
        });

        // The clinic cloud's mirror of each station's TrialKit journal, and the activity feed read back from it.
        cloudApi.MapPost("TrialKit/journal", async (HttpRequest req) =>
        {
            if (JsonNode.Parse(await new StreamReader(req.Body).ReadToEndAsync()) is not JsonArray lines) return Results.BadRequest(new { error = "expected a JSON array of journal lines" });
            var results = new JsonArray();
            int accepted = 0, duplicate = 0, rejected = 0;
            lock (mLock)
            {
                foreach (var node in lines)
                {
                    string? intent = (node as JsonObject)?["intentid"]?.ToString(), status = (node as JsonObject)?["status"]?.ToString();
                    if (string.IsNullOrEmpty(intent) || string.IsNullOrEmpty(status) || string.IsNullOrEmpty((node as JsonObject)?["nodeid"]?.ToString()))
                    {
                        rejected++;
                        results.Add(new JsonObject { ["intentid"] = intent, ["outcome"] = "rejected", ["reason"] = "intentid, nodeid and status are required" });
                        continue;
                    }
                    string key = intent + "|" + status + "|" + node!["transitionutc"];
                    if (mJournal.ContainsKey(key)) { duplicate++; results.Add(new JsonObject { ["intentid"] = intent, ["outcome"] = "duplicate" }); continue; }
                    mJournal[key] = (JsonObject)node.DeepClone();
                    accepted++;
                    results.Add(new JsonObject { ["intentid"] = intent, ["outcome"] = "accepted" });
                }
            }
            return Results.Json(new { accepted, duplicate, rejected, results });
        });
        cloudApi.MapGet("TrialKit/activity", (string? nodeid, string? status, bool? takenover, int? pagesize) =>
        {
            lock (mLock)
            {
                var newest = mJournal.Values.Where(l => nodeid is null || Same(l["nodeid"], nodeid))
                    .GroupBy(l => l["intentid"]!.ToString(), StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.OrderBy(l => l["transitionutc"]?.ToString(), StringComparer.Ordinal).Last())
                    .Where(l => status is null || Same(l["status"], status))
                    .Where(l => takenover != true || l["takenoverutc"] is not null)
                    .Take(Math.Clamp(pagesize ?? 200, 1, 1000)).Select(l => l.DeepClone()).ToList();
                return Results.Json(new { items = newest });
            }
        });
    }

    JsonObject? Account(HttpRequest req)
    {
        string auth = req.Headers.Authorization.ToString();
        string token = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth[7..].Trim() : "";
        return mSessions.TryGetValue(token, out var email) ? mAccounts.OfType<JsonObject>().FirstOrDefault(a => Same(a["email"], email)) : null;
    }

    IResult List(JsonArray list) { lock (mLock) return Results.Json(list.Select(n => n?.DeepClone()).ToList()); }
    static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);
    static bool Same(JsonNode? node, string? value) => string.Equals(node?.ToString().Trim(), value?.Trim(), StringComparison.OrdinalIgnoreCase);
    static JsonObject Without(JsonObject o, string name) { var copy = (JsonObject)o.DeepClone(); copy.Remove(name); return copy; }
}
