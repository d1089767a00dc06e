// Stand-in for the clinic's cloud, for local runs and tests (not the real service).
// Serves, on 127.0.0.1 only, what 003 (the agent) calls: the Auth0 token endpoint, the image API
// under ApiUrl, the blob store behind the upload URLs, the update feed and App Insights v2/track; and for
// 001 (the app) the same token endpoint, the patient, image and activity-feed routes its ApiService calls, and the Mobile
// Services tables its client inserts into.
// It answers from what it was sent (see CloudStore.cs); nothing is canned.
//
//   dotnet run --project stubs/CloudApi -- --urls http://127.0.0.1:5080
//       [--data DIR]            keep state in DIR (state.json, blobs/) as well as in memory
//       [--feed DIR]            serve DIR/agent.json and the zips next to it under /update/
//       [--refresh-token X]     seed a refresh token (repeatable), subject "auth0|local-user"
//       [--claims K=V;K=V]      the app's claims for the seeded tokens (email, tenantid, locationid, tenantstatus)
//       [--token-lifetime SEC]  access/id token lifetime, default 3600
//
// Licence: neither 001 nor 003 asks the cloud over HTTP whether a device or feature is licensed
// (001's CloudLicenseState / HostSaysServed / stop*IfNotLicensedAsync have no HTTP route), so
// there is no licence route here. If one is ever added, it must answer "not licensed", always,
// with no option, setting or test endpoint to change that.
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

string? Opt(string name) => OptAll(name).LastOrDefault();
IEnumerable<string> OptAll(string name)
{
    for (int i = 0; i < args.Length; i++)
    {
        if (args[i] == name && i + 1 < args.Length) yield return args[++i];
        else if (args[i].StartsWith(name + "=", StringComparison.Ordinal)) yield return args[i][(name.Length + 1)..];
    }
}

string urls = Opt("--urls") ?? "http://127.0.0.1:5080";
foreach (var url in urls.Split(';', StringSplitOptions.RemoveEmptyEntries))
{
    if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Host != "127.0.0.1")
    {
        Console.Error.WriteLine($"CloudApi: refusing to listen on '{url}': only http(s)://127.0.0.1:PORT is allowed.");
        return 2;
    }
}
string? feedDir = Opt("--feed") is { } f ? Path.GetFullPath(f) : null;
int tokenLifetime = int.TryParse(Opt("--token-lifetime"), out var lt) && lt > 0 ? lt : 3600;

var store = new CloudStore(Opt("--data") is { } d ? Path.GetFullPath(d) : null);
var tokens = new Tokens();
// The app reads these from the access token under https://claims.example/ (AuthenticationService.ConfigureAppForUser).
string[] appClaims = { "email", "tenantid", "locationid", "tenantstatus" };
var seededClaims = (Opt("--claims") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries).Select(kv => kv.Split('=', 2))
    .Where(kv => kv.Length == 2 && appClaims.Contains(kv[0].Trim())).ToDictionary(kv => kv[0].Trim(), kv => kv[1].Trim());
foreach (var rt in OptAll("--refresh-token")) store.AddRefreshToken(rt, "auth0|local-user", null, seededClaims);

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.UseUrls(urls);   // overrides ASPNETCORE_URLS / HTTP_PORTS, so nothing binds beyond 127.0.0.1
builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = 512L * 1024 * 1024);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);   // names as written
var app = builder.Build();
app.Lifetime.ApplicationStarted.Register(() =>
    Console.WriteLine($"CloudApi (stand-in cloud) listening on {string.Join(", ", app.Urls)}" +
        $" data={Opt("--data") ?? "(memory)"} feed={feedDir ?? "(none)"}"));

var safeName = new Regex("^[A-Za-z0-9][A-Za-z0-9._-]*$");
string BaseUrl(HttpRequest req) => $"{req.Scheme}://{req.Host}";

// ---- Auth0: POST /oauth/token (grant_type=refresh_token), with refresh-token rotation ----
IResult OAuthError(int status, string error, string description) =>
    Results.Json(new { error, error_description = description }, statusCode: status);

app.MapPost("/oauth/token", async (HttpRequest req) =>
{
    if (!req.HasFormContentType) return OAuthError(400, "invalid_request", "Expected an application/x-www-form-urlencoded body.");
    var form = await req.ReadFormAsync();
    if (form["grant_type"] != "refresh_token") return OAuthError(400, "unsupported_grant_type", "Only grant_type=refresh_token is served.");
    string? refreshToken = form["refresh_token"], clientId = form["client_id"], audience = form["audience"];
    if (string.IsNullOrEmpty(refreshToken) || string.IsNullOrEmpty(clientId))
        return OAuthError(400, "invalid_request", "refresh_token and client_id are required.");
    if (store.Rotate(refreshToken, clientId) is not { } spent)
        return OAuthError(403, "invalid_grant", "Unknown or invalid refresh token.");

    long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    string issuer = BaseUrl(req) + "/";
    var accessClaims = new JsonObject
    {
        ["iss"] = issuer, ["sub"] = spent.Grant.Sub, ["aud"] = string.IsNullOrEmpty(audience) ? issuer : audience,
        ["azp"] = clientId, ["iat"] = now, ["exp"] = now + tokenLifetime, ["scope"] = "openid profile offline_access",
    };
    foreach (var (name, value) in spent.Grant.Claims) accessClaims["https://claims.example/" + name] = value;
    string accessToken = tokens.SignJwt("at+jwt", accessClaims);
    string idToken = tokens.SignJwt("JWT", new JsonObject
    {
        ["iss"] = issuer, ["sub"] = spent.Grant.Sub, ["aud"] = clientId, ["iat"] = now, ["exp"] = now + tokenLifetime,
    });
    return Results.Json(new
    {
        access_token = accessToken, id_token = idToken, refresh_token = spent.Next,
        token_type = "Bearer", expires_in = tokenLifetime, scope = "openid profile offline_access",
    });
});

// ---- For local runs and tests only: seed a refresh token, read what was kept ----
app.MapPost("/test/refresh-tokens", async (HttpRequest req) =>
{
    var body = await ReadJsonAsync(req) as JsonObject ?? new JsonObject();
    var claims = appClaims.Where(c => body[c] is not null).ToDictionary(c => c, c => body[c]!.ToString());
    string token = store.AddRefreshToken((string?)body["refresh_token"], (string?)body["sub"] ?? "auth0|local-user", (string?)body["client_id"], claims);
    return Results.Json(new { refresh_token = token }, statusCode: 201);
});
app.MapGet("/test/state", () => Results.Json(store.Snapshot()));

// ---- The image API under ApiUrl: Bearer access token issued here and not expired, else 401 ----
var api = app.MapGroup("/").AddEndpointFilter(async (ctx, next) =>
{
    string? auth = ctx.HttpContext.Request.Headers.Authorization;
    if (auth is not null && auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && tokens.ValidateJwt(auth[7..].Trim(), "at+jwt"))
        return await next(ctx);
    ctx.HttpContext.Response.Headers.WWWAuthenticate = "Bearer error=\"invalid_token\"";
    return Results.Unauthorized();
});

api.MapGet("Image/upload", (HttpRequest req, string? id, string? filetype) =>
{
    if (!Guid.TryParse(id, out var imageId)) return Results.BadRequest(new { error = "id must be a GUID" });
    string ext = (filetype ?? "").Trim().TrimStart('.').ToUpperInvariant();
    if (!safeName.IsMatch(ext)) return Results.BadRequest(new { error = "filetype is required" });
    string b = BaseUrl(req);
    return Results.Json(new
    {
        ImgUrl = tokens.BlobSas(b, "images", $"{imageId}.PNG"),
        ThumbnailUrl = tokens.BlobSas(b, "thumbnails", $"THUMBNAIL_{imageId}.PNG"),
        HdImgUrl = tokens.BlobSas(b, "hdimages", $"HD_{imageId}.{ext}"),
    });
});

api.MapPost("Image/new", async (HttpRequest req) =>
{
    if (await ReadJsonAsync(req) is not JsonObject record || ImageId(record, "Id") is not { } id)
        return Results.BadRequest(new { error = "expected a JSON image record with a GUID Id" });
    return store.AddImage(id, record) ? Results.Json(record) : Results.Conflict(new { error = "image already posted", Id = id });
});

// The app's image update (ApiService InsertImg: PUT Image/ with the image's record, CaptureDate sent as null): inserts it,
// or merges the fields sent (not null) over the one held.
api.MapPut("Image", async (HttpRequest req) =>
{
    if (await ReadJsonAsync(req) is not JsonObject record || ImageId(record, "Id") is not { } id)
        return Results.BadRequest(new { error = "expected a JSON image record with a GUID Id" });
    return Results.Json(store.PutImage(id, record));
});

// ApiService.DeleteImageAsync (the gallery's delete of a saved image): DELETE Image/{id}; 404 when no saved image has that id.
api.MapDelete("Image/{id}", (string id) =>
    Guid.TryParse(id, out var g) && store.RemoveImage(g.ToString()) ? Results.NoContent() : Results.NotFound(new { error = "unknown image", Id = id }));

// ApiService.GetDicomImageIdentityAsync / GetOctImageMetadataAsync: GET Image/dicomtags?id= answers the DICOM fields the
// image's record holds (the UIDs, Rows, Columns, Frames of a DICOM or OCT image) and its FileType; 404 for an unknown image.
string[] dicomFields = { "StudyInstanceUid", "SeriesInstanceUid", "SopInstanceUid", "SopClassUid", "FileType", "Rows", "Columns", "Frames" };
api.MapGet("Image/dicomtags", (string? id) =>
{
    if (!Guid.TryParse(id, out var g) || store.Image(g.ToString()) is not { } record) return Results.NotFound(new { error = "unknown image", Id = id });
    var tags = new JsonObject();
    foreach (var name in dicomFields)
        if (Prop(record, name) is { } value) tags[name] = value.DeepClone();
    return Results.Json(tags);
});

// ApiService.GetAllFrameUrlsAsync: GET Image/frames?id= answers the frames the image's record holds ([{url}] or [url]), [] when none.
api.MapGet("Image/frames", (string? id) =>
    Guid.TryParse(id, out var g) && store.Image(g.ToString()) is { } record
        ? Results.Json(Prop(record, "Frames")?.DeepClone() as JsonArray ?? new JsonArray())
        : Results.NotFound(new { error = "unknown image", Id = id }));

api.MapPost("UnsavedImage", async (HttpRequest req) =>
{
    var list = (await ReadJsonAsync(req) as JsonObject)?["UnsavedImages"] as JsonArray;
    var records = list?.Select(n => n is JsonObject o && ImageId(o, "id") is { } id ? (id, o) : default).ToList();
    if (records is null || records.Count == 0 || records.Any(r => r.id is null))
        return Results.BadRequest(new { error = "expected {UnsavedImages:[...]} with a GUID id in each record" });
    var taken = store.AddUnsaved(records.Select(r => (r.id!, r.o!)).ToList());
    return taken.Count == 0 ? Results.Json(new { UnsavedImages = list }) : Results.Conflict(new { error = "image already posted", Ids = taken });
});

api.MapPut("Image/thumbnails", async (HttpRequest req) =>
{
    if (await ReadJsonAsync(req) is not JsonObject body || Prop(body, "ImageIds") is not JsonArray ids || ids.Count == 0)
        return Results.BadRequest(new { error = "expected {PatientId, ImageIds:[...]}" });
    var unknown = ids.Select(n => Guid.TryParse(n?.ToString(), out var g) ? g.ToString() : null)
        .Where(id => id is null || !store.IsKnownImage(id)).ToList();
    if (unknown.Count > 0) return Results.NotFound(new { error = "unknown image ids", ImageIds = unknown });
    body["ReceivedUtc"] = DateTimeOffset.UtcNow;
    store.AddThumbnailRequest(body);
    return Results.Json(body);
});

// ApiService.AutoSaveUnassignedImgAsync: saves an unsaved image to the patient its record names (patientemrid, or
// patientlastname + patientfirstname + patientdob, as Patient/match finds them), creating that patient when none matches;
// answers the saved record with its PatientId and PatientName ("First Last"). 404 when it is not unsaved.
api.MapPost("UnsavedImage/save", async (HttpRequest req) =>
{
    if (await ReadJsonAsync(req) is not JsonObject body || ImageId(body, "ImageId") is not { } id)
        return Results.BadRequest(new { error = "expected {ImageId}" });
    if (store.UnsavedImage(id) is not { } record) return Results.NotFound(new { error = "not an unsaved image", ImageId = id });
    string? S(string name) => string.IsNullOrWhiteSpace(Prop(record, name)?.ToString()) ? null : Prop(record, name)!.ToString().Trim();
    string? last = S("PatientLastName"), first = S("PatientFirstName"), emr = S("PatientEmrId"), dob = S("PatientDob");
    if (emr is null && (last is null || first is null))
        return Results.BadRequest(new { error = "the unsaved image names no patient (an EMR id, or a last and first name)", ImageId = id });
    var patient = MatchPatient(last, first, emr, dob);
    if (patient is null)
    {
        string patientId = Guid.NewGuid().ToString();
        patient = new JsonObject
        {
            ["FirstName"] = first, ["LastName"] = last, ["EmrId"] = emr, ["LocationId"] = S("LocationId"),
            ["DateOfBirth"] = DobDate(dob) is { } date ? date.ToString("yyyy-MM-ddT00:00:00Z") : null, ["CreatedAt"] = DateTimeOffset.UtcNow.ToString("o"),
        };
        store.PutPatient(patientId, patient, replace: false);
    }
    var fields = new JsonObject
    {
        ["PatientId"] = Prop(patient, "Id")!.ToString(),
        ["PatientName"] = $"{Prop(patient, "FirstName")} {Prop(patient, "LastName")}".Trim(),
    };
    return store.SaveUnsaved(id, fields) is { } saved ? Results.Json(saved) : Results.NotFound(new { error = "not an unsaved image", ImageId = id });
});

// ---- Patients (001's ApiService): search, today, list, match, create, update, delete; and the patient's images ----
bool Has(JsonObject o, string name, string? value) =>
    !string.IsNullOrWhiteSpace(value) && (Prop(o, name)?.ToString() ?? "").Contains(value.Trim(), StringComparison.OrdinalIgnoreCase);
bool AtLocation(JsonObject o, string? locationId) =>
    string.IsNullOrEmpty(locationId) || string.Equals(Prop(o, "LocationId")?.ToString(), locationId, StringComparison.OrdinalIgnoreCase);

api.MapPost("Patient/search", async (HttpRequest req) =>
{
    if (await ReadJsonAsync(req) is not JsonObject q) return Results.BadRequest(new { error = "expected a JSON object of search fields" });
    string? S(string k) => Prop(q, k)?.ToString();
    string? query = S("query"), last = S("lastname"), first = S("firstname"), emr = S("emrid");
    if (new[] { query, last, first, emr }.All(string.IsNullOrWhiteSpace))
        return Results.BadRequest(new { error = "a search needs a name, an EMR id or a query" });
    string? loc = S("searchAllLocations") == "True" ? null : S("locationid");
    return Results.Json(store.Patients().Where(p => AtLocation(p, loc) && (!string.IsNullOrWhiteSpace(query)
        ? Has(p, "LastName", query) || Has(p, "FirstName", query) || Has(p, "EmrId", query)
        : (string.IsNullOrWhiteSpace(last) || Has(p, "LastName", last)) && (string.IsNullOrWhiteSpace(first) || Has(p, "FirstName", first))
          && (string.IsNullOrWhiteSpace(emr) || string.Equals(Prop(p, "EmrId")?.ToString(), emr.Trim(), StringComparison.OrdinalIgnoreCase)))).ToList());
});
api.MapGet("Patient/today", (string? locationid) =>
{
    // today's patients: created today, or with an image captured today (UTC day)
    long dayStart = new DateTimeOffset(DateTime.UtcNow.Date, TimeSpan.Zero).ToUnixTimeMilliseconds();
    bool Today(JsonObject p) => (DateTimeOffset.TryParse(Prop(p, "CreatedAt")?.ToString(), out var c) && c.UtcDateTime.Date == DateTime.UtcNow.Date)
        || store.ImagesOf(Prop(p, "Id")!.ToString()).Any(i => long.TryParse(Prop(i, "CaptureDate")?.ToString(), out var t) && t >= dayStart);
    return Results.Json(store.Patients().Where(p => AtLocation(p, locationid) && Today(p)).ToList());
});
api.MapGet("Patient", (string? locationid, string? id) =>
    Results.Json(store.Patients().Where(p => AtLocation(p, locationid) && (id is null || string.Equals(Prop(p, "Id")?.ToString(), id, StringComparison.OrdinalIgnoreCase))).ToList()));
// The date of birth the app sends (epoch milliseconds of the date's midnight UTC, DateTimeUtils.ConvertDOBToMillis; 0 for none)
// and the one a patient record holds (PatientDTO.DateOfBirth), as a calendar date.
DateTime? DobDate(string? millis) =>
    long.TryParse(millis, out var ms) && ms != 0 ? DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime.Date : null;
DateTime? RecordDob(JsonObject p) =>
    DateTime.TryParse(Prop(p, "DateOfBirth")?.ToString(), System.Globalization.CultureInfo.InvariantCulture,
        System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var d) ? d.Date : null;
// By EMR id when one is given; else by last name, first name and date of birth.
JsonObject? MatchPatient(string? lastname, string? firstname, string? emrid, string? dateofbirth) =>
    store.Patients().FirstOrDefault(p => !string.IsNullOrWhiteSpace(emrid)
        ? string.Equals(Prop(p, "EmrId")?.ToString(), emrid.Trim(), StringComparison.OrdinalIgnoreCase)
        : string.Equals(Prop(p, "LastName")?.ToString(), lastname?.Trim(), StringComparison.OrdinalIgnoreCase)
          && string.Equals(Prop(p, "FirstName")?.ToString(), firstname?.Trim(), StringComparison.OrdinalIgnoreCase)
          && RecordDob(p) == DobDate(dateofbirth));
api.MapGet("Patient/match", (string? lastname, string? firstname, string? emrid, string? dateofbirth) =>
    MatchPatient(lastname, firstname, emrid, dateofbirth) is { } m ? Results.Json(m) : Results.Json<object?>(null));

// The activity feed (ApiService.LoadRecentActivityAsync, LoadRecentActivityWindowAsync): one row per patient, newest first,
// the patient's record with PatientId, ModalityCount, ModalityName (of the newest image) and LastCaptureDate, from the
// images kept for them. v2/recent: the images captured between utcStart and utcEnd at the location (every location with
// allLocations=true); fullrecent: every patient of the location, with or without images.
long CaptureOf(JsonObject i) => long.TryParse(Prop(i, "CaptureDate")?.ToString(), out var t) ? t : 0L;
JsonObject ActivityRow(JsonObject p, List<JsonObject> images)
{
    var newest = images.OrderByDescending(CaptureOf).FirstOrDefault();
    p["PatientId"] = Prop(p, "Id")?.ToString();
    p["ModalityCount"] = images.Select(i => Prop(i, "ModalityName")?.ToString()).Where(n => !string.IsNullOrEmpty(n)).Distinct(StringComparer.OrdinalIgnoreCase).Count();
    p["ModalityName"] = newest is null ? null : Prop(newest, "ModalityName")?.ToString();
    p["LastCaptureDate"] = newest is null ? null : CaptureOf(newest);
    return p;
}
long ActivityOf(JsonObject row) => Math.Max((long?)row["LastCaptureDate"] ?? 0L,
    DateTimeOffset.TryParse(Prop(row, "CreatedAt")?.ToString(), out var c) ? c.ToUnixTimeMilliseconds() : 0L);
api.MapGet("Patient/v2/recent", (string? locationid, long? utcStart, long? utcEnd, bool? allLocations) =>
{
    string? loc = allLocations == true ? null : locationid;
    return Results.Json(store.Patients()
        .Select(p => ActivityRow(p, store.ImagesOf(Prop(p, "Id")!.ToString()).Where(i => CaptureOf(i) >= (utcStart ?? long.MinValue)
            && CaptureOf(i) <= (utcEnd ?? long.MaxValue) && (AtLocation(i, loc) || AtLocation(p, loc))).ToList()))
        .Where(r => r["LastCaptureDate"] is not null).OrderByDescending(ActivityOf).ToList());
});
api.MapGet("Patient/fullrecent", (string? locationid) =>
    Results.Json(store.Patients()
        .Select(p => (p, images: store.ImagesOf(Prop(p, "Id")!.ToString())))
        .Where(x => AtLocation(x.p, locationid) || x.images.Any(i => AtLocation(i, locationid)))
        .Select(x => ActivityRow(x.p, x.images)).OrderByDescending(ActivityOf).ToList()));
api.MapPost("Patient", async (HttpRequest req) =>
{
    if (await ReadJsonAsync(req) is not JsonObject p || ImageId(p, "Id") is not { } id) return Results.BadRequest(new { error = "expected a patient with a GUID Id" });
    p["CreatedAt"] ??= DateTimeOffset.UtcNow.ToString("o");
    return store.PutPatient(id, p, replace: false) ? Results.Json(p, statusCode: 201) : Results.Conflict(new { error = "patient already exists", Id = id });
});
// ApiService.UpdatePatient sends some of the patient's fields (no location, no creation date): they are merged over the record held.
api.MapPut("Patient/{id}", async (HttpRequest req, string id) =>
    Guid.TryParse(id, out var g) && await ReadJsonAsync(req) is JsonObject p && store.PutPatient(g.ToString(), p, replace: true)
        ? Results.Json(store.Patients().First(k => Prop(k, "Id")?.ToString() == g.ToString())) : Results.NotFound(new { error = "unknown patient", Id = id }));
api.MapDelete("Patient/{id}", (string id) => Guid.TryParse(id, out var g) && store.RemovePatient(g.ToString()) ? Results.NoContent() : Results.NotFound(new { error = "unknown patient", Id = id }));
api.MapGet("Image", (string? patientid) =>
    Guid.TryParse(patientid, out var g) ? Results.Json(store.ImagesOf(g.ToString())) : Results.BadRequest(new { error = "patientid must be a GUID" }));

// Locations, modalities and devices (what the app matches an image's device against), filtered by location
foreach (var kind in new[] { "Location", "Modality", "Device" })
    api.MapGet(kind, (string? locationid) => Results.Json(store.EntitiesOf(kind).Where(e => kind == "Location" || AtLocation(e, locationid)).ToList()));
// The DICOM modality types (ApiService.GetDicomModalityTypesAsync, read by StorageMgr.LoadModalitiesAsync): those kept ({id, name}).
api.MapGet("ModalityType", () => Results.Json(store.EntitiesOf("ModalityType")));
api.MapGet("Device/types", () => Results.Json(store.EntitiesOf("DeviceType")));
// What the app creates when an image names a modality or device the location does not have yet:
// POST Modality {name, locationId}, POST Device {Name, locationid, ModalityId?, DeviceTypeId?, ModalityTypeName?}
foreach (var kind in new[] { "Modality", "Device" })
    api.MapPost(kind, async (HttpRequest req) =>
    {
        if (await ReadJsonAsync(req) is not JsonObject e || string.IsNullOrWhiteSpace(Prop(e, "Name")?.ToString()))
            return Results.BadRequest(new { error = $"expected a {kind.ToLowerInvariant()} with a Name" });
        string id = ImageId(e, "Id") ?? Guid.NewGuid().ToString();
        foreach (var key in e.Select(p => p.Key).Where(k => k.Equals("Id", StringComparison.OrdinalIgnoreCase)).ToList()) e.Remove(key);
        e["Id"] = id;
        store.AddEntities(kind, new[] { e });
        return Results.Json(e, statusCode: 201);
    });
app.MapPost("/test/entities/{kind}", async (HttpRequest req, string kind) =>
{
    if (kind is not ("Location" or "Modality" or "Device" or "DeviceType" or "ModalityType") || await ReadJsonAsync(req) is not JsonArray list)
        return Results.BadRequest(new { error = "POST a JSON array to /test/entities/Location|Modality|Device|DeviceType|ModalityType" });
    store.AddEntities(kind, list.OfType<JsonObject>());
    return Results.StatusCode(201);
});

// For local runs and tests only: seed patients ({Patients:[{Id?, FirstName, LastName, EmrId, LocationId, ...}]})
app.MapPost("/test/patients", async (HttpRequest req) =>
{
    var list = (await ReadJsonAsync(req) as JsonObject)?["Patients"] as JsonArray;
    if (list is null) return Results.BadRequest(new { error = "expected {Patients:[...]}" });
    var ids = new List<string>();
    foreach (var p in list.OfType<JsonObject>().Select(p => (JsonObject)p.DeepClone()))
    {
        string id = ImageId(p, "Id") ?? Guid.NewGuid().ToString();
        p["CreatedAt"] ??= DateTimeOffset.UtcNow.ToString("o");
        if (store.PutPatient(id, p, replace: false)) ids.Add(id);
    }
    return Results.Json(new { Ids = ids }, statusCode: 201);
});

// ---- Blob store behind the upload URLs: PUT needs the signature from Image/upload; GET needs none ----
app.MapPut("/blob/{container}/{name}", async (HttpRequest req, string container, string name) =>
{
    if (!safeName.IsMatch(container) || !safeName.IsMatch(name)) return Results.BadRequest(new { error = "InvalidResourceName" });
    if (!tokens.CheckBlobSas(container, name, req.Query["sp"], req.Query["se"], req.Query["sig"]))
        return Results.Json(new { error = "AuthenticationFailed" }, statusCode: 403);
    if (!string.Equals(req.Headers["x-ms-blob-type"], "BlockBlob", StringComparison.OrdinalIgnoreCase))
        return Results.BadRequest(new { error = "MissingRequiredHeader", header = "x-ms-blob-type" });
    using var bytes = new MemoryStream();
    await req.Body.CopyToAsync(bytes);
    store.PutBlob(container, name, bytes.ToArray(), req.ContentType ?? "application/octet-stream", req.Headers["Filename"]);
    return Results.StatusCode(201);
});
app.MapGet("/blob/{container}/{name}", (string container, string name) =>
    store.GetBlob(container, name) is { } blob ? Results.File(blob.Bytes, blob.ContentType) : Results.NotFound(new { error = "BlobNotFound" }));

// ---- Mobile Services tables (001's MobileServiceClient): POST /tables/{table}, X-ZUMO-AUTH = an id token issued here ----
app.MapPost("/tables/{table}", async (HttpRequest req, string table) =>
{
    if (!tokens.ValidateJwt(req.Headers["X-ZUMO-AUTH"].ToString().Trim(), "JWT"))
        return Results.Json(new { error = "The request could not be completed. (Unauthorized)" }, statusCode: 401);
    if (!safeName.IsMatch(table) || await ReadJsonAsync(req) is not JsonObject item)
        return Results.BadRequest(new { error = "expected a JSON object" });
    if (Prop(item, "id")?.ToString() is not { Length: > 0 } id) item["id"] = id = Guid.NewGuid().ToString();
    var parameters = new JsonObject(req.Query.Select(q => KeyValuePair.Create(q.Key, (JsonNode?)q.Value.ToString())));
    return store.AddTableRow(table, id, item.DeepClone(), parameters)
        ? Results.Json(item, statusCode: 201) : Results.Conflict(new { error = $"An item with id '{id}' already exists." });
});

// ---- Update feed: /update/agent.json and the zips beside it, from --feed DIR ----
app.MapGet("/update/{file}", (string file) =>
{
    if (feedDir is null || !safeName.IsMatch(file)) return Results.NotFound();
    string path = Path.Combine(feedDir, file);
    if (!File.Exists(path)) return Results.NotFound();
    string type = Path.GetExtension(file).ToLowerInvariant() switch
    {
        ".json" => "application/json", ".zip" => "application/zip", _ => "application/octet-stream",
    };
    return Results.File(path, type);
});

// ---- App Insights: POST /v2/track (one envelope, a JSON array, or newline-delimited) ----
app.MapPost("/v2/track", async (HttpRequest req) =>
{
    Stream body = req.Headers.ContentEncoding.ToString().Contains("gzip") ? new GZipStream(req.Body, CompressionMode.Decompress) : req.Body;
    string text = (await new StreamReader(body).ReadToEndAsync()).Trim();
    List<JsonNode?> items;
    try { items = JsonNode.Parse(text) is JsonArray array ? array.ToList() : new() { JsonNode.Parse(text) }; }
    catch (JsonException)
    {
        try { items = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(l => JsonNode.Parse(l)).ToList(); }
        catch (JsonException) { items = new(); }
    }
    if (items.Count == 0)
        return Results.Json(new { itemsReceived = 0, itemsAccepted = 0, errors = new[] { new { index = 0, statusCode = 400, message = "Invalid JSON" } } }, statusCode: 400);

    var errors = new List<object>();
    var accepted = new List<JsonNode>();
    for (int i = 0; i < items.Count; i++)
    {
        var missing = new[] { "name", "time", "iKey", "data" }.FirstOrDefault(k => items[i] is not JsonObject o || o[k] is null);
        if (missing is null) accepted.Add(items[i]!);
        else errors.Add(new { index = i, statusCode = 400, message = $"Field '{missing}' on type 'Envelope' is required but missing or empty." });
    }
    store.AddTelemetry(accepted);
    int status = errors.Count == 0 ? 200 : accepted.Count == 0 ? 400 : 206;
    return Results.Json(new { itemsReceived = items.Count, itemsAccepted = accepted.Count, errors }, statusCode: status);
});

// ---- TrialKit (the trial EDC) and the cloud's TrialKit journal mirror: TrialKitStandIn.cs ----
new TrialKitStandIn().Map(app, api);

// ---- Presence (the app's beacons and the nodes read back): Presence.cs ----
new PresenceStandIn().Map(api);

await app.RunAsync();
return 0;

static async Task<JsonNode?> ReadJsonAsync(HttpRequest req)
{
    try { return JsonNode.Parse(await new StreamReader(req.Body).ReadToEndAsync()); }
    catch (JsonException) { return null; }
}

static JsonNode? Prop(JsonObject o, string name) =>
    o.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value;

static string? ImageId(JsonObject o, string name) =>
    Guid.TryParse(Prop(o, name)?.ToString(), out var g) && g != Guid.Empty ? g.ToString() : null;
