/*
 * Reads a client-status JSON file under a package's local state folder and classifies it as
 * Missing, Partial, Corrupt, UnsupportedFutureSchema or Valid, each with a reason code. The checks
 * run in order: path and existence, up to three read attempts, object shape, schema version "1",
 * presence of every allowed key, then deserialization and value checks. The first failing check
 * returns its result and skips the rest, and a snapshot is returned only when Valid.
 */
using LORVIDEX.Core.Hosting;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace LORVIDEX.Agent;

/// <summary>
/// Snapshot is set only for the Valid state; every other result carries just State and ReasonCode.
/// </summary>
internal sealed class ClientHealthReadResult
{
    public ClientHealthReadState State { get; set; }
    public ClientHealthSnapshot Snapshot { get; set; }
    public string ReasonCode { get; set; }
}

internal sealed class ClientHealthReader : IClientHealthReader
{
    private static readonly string ClientStatusRelativePath = Path.Combine("unified-imaging", "client-status", "client-status.json");

    private static readonly JsonSerializerOptions SerializerOptions = CreateSerializerOptions();

    public async Task<ClientHealthReadResult> ReadAsync(string localStatePath)
    {
        if (string.IsNullOrWhiteSpace(localStatePath))
        {
            // Without a trusted package identity the path cannot be established.
            return Result(ClientHealthReadState.Missing, "local-state-unavailable");
        }

        var path = Path.Combine(localStatePath, ClientStatusRelativePath);
        if (!File.Exists(path))
        {
            return Result(ClientHealthReadState.Missing, "client-health-missing");
        }

        string raw = null;
        Exception lastReadError = null;
        // Up to three attempts; each failed one waits 50 ms, including the last.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                // Sharing Write and Delete lets the producer keep the file open or replace it
                // while it is read.
                using var stream = new FileStream(
                    path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                using var reader = new StreamReader(stream);
                raw = await reader.ReadToEndAsync();
                lastReadError = null;
                break;
            }
            catch (Exception first) when (first is IOException || first is UnauthorizedAccessException)
            {
                // A persistent read failure is reported as a transient condition,
                // NOT as evidence that the artifact is invalid.
                lastReadError = first;
                await Task.Delay(50);
            }
        }

        // An empty or whitespace-only file is classed as Partial, like a read failure, not as
        // Corrupt.
        if (lastReadError != null || string.IsNullOrWhiteSpace(raw))
        {
            return Result(ClientHealthReadState.Partial, "client-health-read-transient");
        }

        try
        {
            using var document = JsonDocument.Parse(raw);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return Result(ClientHealthReadState.Corrupt, "client-health-not-object");
            }

            // The property name must match exactly. A non-string value makes GetString throw
            // InvalidOperationException, which the catch below reports as Corrupt; for example
            // {"SchemaVersion":1} gives "client-health-json-invalid".
            var version = root.TryGetProperty(nameof(ClientHealthSnapshot.SchemaVersion), out var versionElement)
                ? versionElement.GetString()
                : null;
            if (!string.Equals(version, "1", StringComparison.Ordinal))
            {
                return Result(ClientHealthReadState.UnsupportedFutureSchema, "client-schema-unsupported");
            }

            // Only missing keys are checked here; extra keys are not rejected at this step.
            var presentKeys = root.EnumerateObject().Select(property => property.Name).ToHashSet(StringComparer.Ordinal);
            if (ClientHealthSnapshot.AllowedSerializedKeys.Any(key => !presentKeys.Contains(key)))
            {
                // Treat a missing field as a transient producer race only when the
                // supported schema otherwise matches: the version gate above, then
                // complete key coverage here, before the strict constructor decides.
                return Result(ClientHealthReadState.Partial, "client-health-required-field-missing");
            }

            // Uses case-sensitive names and string enums, so keys must have the same casing the
            // presence check required.
            var snapshot = JsonSerializer.Deserialize<ClientHealthSnapshot>(raw, SerializerOptions);
            if (snapshot is null || !snapshot.HasSupportedSchema() || !snapshot.HasValidBoundedValues())
            {
                return Result(ClientHealthReadState.Corrupt, "client-health-values-invalid");
            }

            return new ClientHealthReadResult
            {
                State = ClientHealthReadState.Valid,
                Snapshot = snapshot,
                ReasonCode = "client-health-valid"
            };
        }
        catch (Exception first) when (first is JsonException || first is InvalidOperationException)
        {
            return Result(ClientHealthReadState.Corrupt, "client-health-json-invalid");
        }
    }

    private static ClientHealthReadResult Result(ClientHealthReadState state, string reasonCode) => new()
    {
        State = state,
        ReasonCode = reasonCode
    };

    private static JsonSerializerOptions CreateSerializerOptions() => new()
    {
        PropertyNameCaseInsensitive = false,
        Converters = { new JsonStringEnumConverter() }
    };
}
