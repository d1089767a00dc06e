using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using LORVIDEX.Core.Hosting;

namespace LORVIDEX.Agent;

/// <summary>
/// Tiny JSON settings store for the agent daemon.
/// File: %LOCALAPPDATA%\DradeZa\agent\agent-settings.json
/// </summary>
internal static class AgentSettingsStore
{
    private const string SettingsFileName = "agent-settings.json";

    /// <summary>The telemetry endpoint (App Insights v2/track); "TelemetryUrl" in agent-settings.json replaces it.</summary>
    public static string TelemetryUrl { get; private set; } = "https://eastus-8.in.applicationinsights.azure.com/v2/track";

    /// <summary>
    /// Resolve the agent's data root: explicit settings.DataRootPath, else
    /// %LOCALAPPDATA%\DradeZa\agent.
    /// </summary>
    public static string ResolveDataRoot(AgentSettings? settings = null)
    {
        if (!string.IsNullOrWhiteSpace(settings?.DataRootPath)) return settings!.DataRootPath!;
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(local, "DradeZa", "agent");
    }

    public static AgentSettings LoadOrCreate(string dataRoot)
    {
        string path = Path.Combine(dataRoot, SettingsFileName);
        if (File.Exists(path))
        {
            try
            {
                string text = File.ReadAllText(path);
                AgentSettings? loaded = JsonSerializer.Deserialize<AgentSettings>(text, SerializerOptions);
                TelemetryUrl = JsonNode.Parse(text)?["TelemetryUrl"]?.GetValue<string>() ?? TelemetryUrl;
                if (loaded is not null) return loaded;
            }
            catch
            {
                return AgentSettings.CreateDefault();
            }
        }

        var fresh = AgentSettings.CreateDefault();
        Directory.CreateDirectory(dataRoot);
        File.WriteAllText(path, JsonSerializer.Serialize(fresh, SerializerOptions));
        return fresh;
    }

    private static readonly JsonSerializerOptions SerializerOptions = CreateSerializerOptions();

    private static JsonSerializerOptions CreateSerializerOptions()
    {
        return new JsonSerializerOptions
        {
            WriteIndented = true,
            // best-effort: an unknown value reads as int.MaxValue instead of failing the load
            Converters = { new TolerantClientSupervisionModeConverter() },
        };
    }

    /// <summary>
    /// <see cref="ClientSupervisionMode"/> round-trips best-effort: an unknown name or an
    /// unexpected token reads as <c>int.MaxValue</c> rather than failing settings load.
    /// Values are written as names.
    /// </summary>
    private sealed class TolerantClientSupervisionModeConverter : JsonConverter<ClientSupervisionMode>
    {
        public override ClientSupervisionMode Read(
            ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.String)
            {
                return Enum.TryParse(reader.GetString(), ignoreCase: true, out ClientSupervisionMode named)
                    ? named
                    : (ClientSupervisionMode)int.MaxValue;
            }

            if (reader.TokenType == JsonTokenType.Number && reader.TryGetInt32(out int value))
            {
                return (ClientSupervisionMode)value;
            }

            return (ClientSupervisionMode)int.MaxValue;
        }

        public override void Write(Utf8JsonWriter writer, ClientSupervisionMode value, JsonSerializerOptions options)
        {
            writer.WriteStringValue(value.ToString());
        }
    }
}
