using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Diagnostics;

namespace LORVIDEX.Agent;

internal static class AgentTelemetryChannel
{
    public static string Url => AgentSettingsStore.TelemetryUrl;
    public const string InstrumentationKey = "00000000-0000-0000-0000-000000000000";

    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(10)
    };

    public enum Outcome
    {
        Sent,
        Refused,
        Retry
    }

    public static async Task<Outcome> PostEventAsync(string eventName, IDictionary<string, string> properties,
        string machineName, string agentVersion, DateTimeOffset sentUtc, CancellationToken cancellation)
    {
        try
        {
            var envelope = AppCrashRecords.CreateEventEnvelope(eventName, properties, machineName, agentVersion, InstrumentationKey, sentUtc);
            using var response = await Http.PostAsync(Url, new StringContent(envelope, Encoding.UTF8, "application/json"), cancellation);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                return Outcome.Sent;
            }

            // 400 is a non-retryable envelope refusal; any other response
            // is reported as retryable.
            return response.StatusCode == HttpStatusCode.BadRequest ? Outcome.Refused : Outcome.Retry;
        }
        catch
        {
            return Outcome.Retry;
        }
    }

    public static string HostName()
    {
        try
        {
            return Dns.GetHostName();
        }
        catch
        {
            return null;
        }
    }
}
