// Stand-in for the clinic's cloud, for local runs and tests (not the real service).
// What the stand-in keeps: refresh tokens, image records, patients, locations/modalities/devices/modality types, blobs, thumbnail and save requests,
// telemetry envelopes, Mobile Services table rows. Kept in memory and, when a data folder is given (--data DIR), also in
// DIR/state.json and DIR/blobs/<container>/<name>, so a restart keeps them.
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

sealed class RefreshGrant
{
    public string Sub { get; set; } = "";
    public string? ClientId { get; set; }   // bound on first use, then carried over on rotation
    public Dictionary<string, string> Claims { get; set; } = new();   // the app's claims (email, tenantid, locationid, tenantstatus)
}

sealed class BlobInfo
{
    public string ContentType { get; set; } = "application/octet-stream";
    public long Length { get; set; }
    public string? FileName { get; set; }   // the "Filename" header the agent sends
    public DateTimeOffset PutUtc { get; set; }
}

sealed class CloudState
{
    public Dictionary<string, RefreshGrant> RefreshTokens { get; set; } = new();
    public Dictionary<string, JsonNode?> Images { get; set; } = new();          // id -> Image/new body (or a saved unsaved image)
    public Dictionary<string, JsonNode?> UnsavedImages { get; set; } = new();   // id -> UnsavedImage record
    public Dictionary<string, JsonNode?> Patients { get; set; } = new();        // id -> patient record (001's PatientDTO)
    public Dictionary<string, List<JsonNode?>> Entities { get; set; } = new();  // "Location" | "Modality" | "Device" -> records
    public List<JsonNode?> ThumbnailRequests { get; set; } = new();
    public List<JsonNode?> Saves { get; set; } = new();
    public Dictionary<string, BlobInfo> Blobs { get; set; } = new();            // "container/name" -> info
    public List<JsonNode?> Telemetry { get; set; } = new();
    public Dictionary<string, Dictionary<string, JsonNode?>> Tables { get; set; } = new();   // table -> id -> {Item, Parameters, InsertedUtc}
}

sealed class CloudStore
{
    readonly object mLock = new();
    readonly string? mDataDir;
    readonly CloudState mState = new();
    readonly Dictionary<string, byte[]> mBlobBytes = new();
    static readonly JsonSerializerOptions sJson = new() { WriteIndented = true };

    public CloudStore(string? dataDir)
    {
        mDataDir = dataDir;
        if (mDataDir is null) return;
        Directory.CreateDirectory(mDataDir);
        string statePath = Path.Combine(mDataDir, "state.json");
        if (File.Exists(statePath))
            mState = JsonSerializer.Deserialize<CloudState>(File.ReadAllText(statePath)) ?? new CloudState();
        foreach (var key in mState.Blobs.Keys.ToList())
        {
            string file = Path.Combine(mDataDir, "blobs", key);
            if (File.Exists(file)) mBlobBytes[key] = File.ReadAllBytes(file);
            else mState.Blobs.Remove(key);
        }
    }

    static string NewRefreshToken() => Tokens.B64Url(RandomNumberGenerator.GetBytes(32));

    public string AddRefreshToken(string? token, string sub, string? clientId, Dictionary<string, string>? claims = null)
    {
        lock (mLock)
        {
            token = string.IsNullOrWhiteSpace(token) ? NewRefreshToken() : token.Trim();
            mState.RefreshTokens[token] = new RefreshGrant { Sub = sub, ClientId = clientId, Claims = claims ?? new() };
            Save();
            return token;
        }
    }

    /// <summary>Spends a refresh token: null if unknown (or bound to another client), else the grant and its successor.</summary>
    public (RefreshGrant Grant, string Next)? Rotate(string token, string clientId)
    {
        lock (mLock)
        {
            if (!mState.RefreshTokens.TryGetValue(token, out var grant)) return null;
            if (grant.ClientId is not null && grant.ClientId != clientId) return null;
            mState.RefreshTokens.Remove(token);
            var next = NewRefreshToken();
            var carried = new RefreshGrant { Sub = grant.Sub, ClientId = clientId, Claims = grant.Claims };
            mState.RefreshTokens[next] = carried;
            Save();
            return (carried, next);
        }
    }

    public bool IsKnownImage(string id)
    {
        lock (mLock) return mState.Images.ContainsKey(id) || mState.UnsavedImages.ContainsKey(id);
    }

    /// <summary>Keeps an Image/new record; false when the id was already posted (assigned or unsaved).</summary>
    public bool AddImage(string id, JsonObject record)
    {
        lock (mLock)
        {
            if (mState.Images.ContainsKey(id) || mState.UnsavedImages.ContainsKey(id)) return false;
            mState.Images[id] = record;
            Save();
            return true;
        }
    }

    /// <summary>Keeps an image record under its id, the fields sent merged over the one held (an unsaved one becomes assigned); answers the record kept.</summary>
    public JsonObject PutImage(string id, JsonObject record)
    {
        lock (mLock)
        {
            JsonNode? held = mState.Images.TryGetValue(id, out var saved) ? saved : mState.UnsavedImages.GetValueOrDefault(id);
            mState.UnsavedImages.Remove(id);
            var merged = Merge(held as JsonObject, record);
            mState.Images[id] = merged;
            Save();
            return (JsonObject)merged.DeepClone();
        }
    }

    /// <summary>The held record with each field sent (names ignoring case) put over it; fields sent as null leave the held value.</summary>
    public static JsonObject Merge(JsonObject? held, JsonObject sent)
    {
        var merged = (JsonObject?)held?.DeepClone() ?? new JsonObject();
        foreach (var (name, value) in sent)
        {
            if (value is null) continue;
            foreach (var key in merged.Select(p => p.Key).Where(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase)).ToList()) merged.Remove(key);
            merged[name] = value.DeepClone();
        }
        return merged;
    }

    /// <summary>A saved image's record (a copy); null when none is held.</summary>
    public JsonObject? Image(string id)
    {
        lock (mLock) return mState.Images.TryGetValue(id, out var record) ? (JsonObject?)record?.DeepClone() : null;
    }

    /// <summary>DELETE Image/{id}: forgets a saved image's record; false when none is held.</summary>
    public bool RemoveImage(string id)
    {
        lock (mLock) { bool had = mState.Images.Remove(id); if (had) Save(); return had; }
    }

    /// <summary>An unsaved image's record (a copy); null when it is not unsaved.</summary>
    public JsonObject? UnsavedImage(string id)
    {
        lock (mLock) return mState.UnsavedImages.TryGetValue(id, out var record) ? (JsonObject?)record?.DeepClone() : null;
    }

    /// <summary>Keeps all UnsavedImage records, or none: returns the ids already posted.</summary>
    public List<string> AddUnsaved(List<(string Id, JsonObject Record)> records)
    {
        lock (mLock)
        {
            var taken = records.Select(r => r.Id)
                .Where(id => mState.Images.ContainsKey(id) || mState.UnsavedImages.ContainsKey(id)).ToList();
            if (taken.Count > 0) return taken;
            foreach (var (id, record) in records) mState.UnsavedImages[id] = record;
            Save();
            return taken;
        }
    }

    public void AddThumbnailRequest(JsonObject request)
    {
        lock (mLock) { mState.ThumbnailRequests.Add(request); Save(); }
    }

    /// <summary>UnsavedImage/save: moves the unsaved record, with the fields given (its patient), into the saved images; null when it is not unsaved.</summary>
    public JsonNode? SaveUnsaved(string id, JsonObject patientFields)
    {
        lock (mLock)
        {
            if (!mState.UnsavedImages.Remove(id, out var held)) return null;
            var record = Merge(held as JsonObject, patientFields);
            mState.Images[id] = record;
            mState.Saves.Add(new JsonObject { ["ImageId"] = id, ["SavedUtc"] = DateTimeOffset.UtcNow });
            Save();
            return record;
        }
    }

    public void PutBlob(string container, string name, byte[] bytes, string contentType, string? fileName)
    {
        string key = container + "/" + name;
        lock (mLock)
        {
            mBlobBytes[key] = bytes;
            mState.Blobs[key] = new BlobInfo { ContentType = contentType, Length = bytes.Length, FileName = fileName, PutUtc = DateTimeOffset.UtcNow };
            if (mDataDir is not null)
            {
                string file = Path.Combine(mDataDir, "blobs", container, name);
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                File.WriteAllBytes(file, bytes);
            }
            Save();
        }
    }

    public (byte[] Bytes, string ContentType)? GetBlob(string container, string name)
    {
        string key = container + "/" + name;
        lock (mLock)
            return mBlobBytes.TryGetValue(key, out var bytes) ? (bytes, mState.Blobs[key].ContentType) : null;
    }

    /// <summary>Keeps a row inserted into a Mobile Services table; false when the table already has that id.</summary>
    public bool AddTableRow(string table, string id, JsonNode item, JsonObject parameters)
    {
        lock (mLock)
        {
            if (!mState.Tables.TryGetValue(table, out var rows)) mState.Tables[table] = rows = new();
            if (rows.ContainsKey(id)) return false;
            rows[id] = new JsonObject { ["Item"] = item, ["Parameters"] = parameters, ["InsertedUtc"] = DateTimeOffset.UtcNow };
            Save();
            return true;
        }
    }

    public void AddTelemetry(IEnumerable<JsonNode> envelopes)
    {
        lock (mLock) { mState.Telemetry.AddRange(envelopes); Save(); }
    }

    /// <summary>Keeps a patient record (POST Patient, /test/patients; PUT Patient/{id} merges the fields sent over the one held); false when the id is taken and not replacing.</summary>
    public bool PutPatient(string id, JsonObject record, bool replace)
    {
        lock (mLock)
        {
            if (!replace && mState.Patients.ContainsKey(id)) return false;
            if (replace && !mState.Patients.ContainsKey(id)) return false;
            if (replace) record = Merge(mState.Patients[id] as JsonObject, record);
            foreach (var key in record.Select(p => p.Key).Where(k => k != "Id" && k.Equals("Id", StringComparison.OrdinalIgnoreCase)).ToList()) record.Remove(key);
            record["Id"] = id;
            mState.Patients[id] = record;
            Save();
            return true;
        }
    }

    public void AddEntities(string kind, IEnumerable<JsonObject> records)
    {
        lock (mLock)
        {
            if (!mState.Entities.TryGetValue(kind, out var list)) mState.Entities[kind] = list = new();
            list.AddRange(records.Select(r => (JsonNode?)r.DeepClone()));
            Save();
        }
    }

    public List<JsonObject> EntitiesOf(string kind)
    {
        lock (mLock) return mState.Entities.TryGetValue(kind, out var list) ? list.OfType<JsonObject>().Select(r => (JsonObject)r.DeepClone()).ToList() : new();
    }

    public bool RemovePatient(string id)
    {
        lock (mLock) { bool had = mState.Patients.Remove(id); if (had) Save(); return had; }
    }

    public List<JsonObject> Patients()
    {
        lock (mLock) return mState.Patients.Values.OfType<JsonObject>().Select(p => (JsonObject)p.DeepClone()).ToList();
    }

    /// <summary>The image records (assigned, and unsaved ones that were saved) whose PatientId is the given one.</summary>
    public List<JsonObject> ImagesOf(string patientId)
    {
        lock (mLock) return mState.Images.Values.OfType<JsonObject>()
            .Where(i => string.Equals(i.FirstOrDefault(p => string.Equals(p.Key, "PatientId", StringComparison.OrdinalIgnoreCase)).Value?.ToString(), patientId, StringComparison.OrdinalIgnoreCase))
            .Select(i => (JsonObject)i.DeepClone()).ToList();
    }

    /// <summary>What tests may read (refresh tokens are only counted).</summary>
    public JsonNode Snapshot()
    {
        lock (mLock)
        {
            var node = JsonSerializer.SerializeToNode(mState)!.AsObject();
            node["RefreshTokens"] = mState.RefreshTokens.Count;
            return node;
        }
    }

    void Save()   // called under mLock
    {
        if (mDataDir is null) return;
        string path = Path.Combine(mDataDir, "state.json");
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(mState, sJson));
        File.Move(path + ".tmp", path, overwrite: true);
    }
}

/// <summary>HS256 tokens and SAS-like blob signatures, with a key made at start (tokens die with the process).</summary>
sealed class Tokens
{
    readonly byte[] mKey = RandomNumberGenerator.GetBytes(32);
    static readonly JsonSerializerOptions sPlain = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };   // "at+jwt", not "at\u002Bjwt"

    public static string B64Url(byte[] bytes) => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    static byte[] FromB64Url(string s) =>
        Convert.FromBase64String(s.Replace('-', '+').Replace('_', '/').PadRight(s.Length + (4 - s.Length % 4) % 4, '='));

    byte[] Mac(string text) => HMACSHA256.HashData(mKey, Encoding.UTF8.GetBytes(text));

    /// <summary>typ "at+jwt" for access tokens (RFC 9068), "JWT" for id tokens.</summary>
    public string SignJwt(string typ, JsonObject payload)
    {
        string head = B64Url(Encoding.UTF8.GetBytes(new JsonObject { ["alg"] = "HS256", ["typ"] = typ }.ToJsonString(sPlain)));
        string body = B64Url(Encoding.UTF8.GetBytes(payload.ToJsonString(sPlain)));
        return head + "." + body + "." + B64Url(Mac(head + "." + body));
    }

    /// <summary>True when the token was signed here, has the given typ and has not expired.</summary>
    public bool ValidateJwt(string token, string typ)
    {
        try
        {
            var parts = token.Split('.');
            if (parts.Length != 3) return false;
            if (!CryptographicOperations.FixedTimeEquals(Mac(parts[0] + "." + parts[1]), FromB64Url(parts[2]))) return false;
            var head = JsonNode.Parse(FromB64Url(parts[0]))!;
            var body = JsonNode.Parse(FromB64Url(parts[1]))!;
            return (string?)head["typ"] == typ
                && (long)body["exp"]! > DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }
        catch (Exception e) when (e is FormatException or JsonException or InvalidOperationException or NullReferenceException)
        {
            return false;
        }
    }

    string BlobSig(string container, string name, string sp, string se) => B64Url(Mac($"blob\n{container}/{name}\n{sp}\n{se}"));

    /// <summary>A write URL for one blob on this server, valid for an hour.</summary>
    public string BlobSas(string baseUrl, string container, string name)
    {
        string se = DateTimeOffset.UtcNow.AddHours(1).ToString("yyyy-MM-ddTHH:mm:ssZ");
        return $"{baseUrl}/blob/{container}/{name}?sv=2020-10-02&sr=b&sp=cw&se={Uri.EscapeDataString(se)}&sig={BlobSig(container, name, "cw", se)}";
    }

    public bool CheckBlobSas(string container, string name, string? sp, string? se, string? sig)
    {
        if (sp is null || se is null || sig is null || !sp.Contains('w')) return false;
        if (!DateTimeOffset.TryParse(se, out var expiry) || expiry <= DateTimeOffset.UtcNow) return false;
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(BlobSig(container, name, sp, se)), Encoding.UTF8.GetBytes(sig));
    }
}
