/*
 * Prepares a ClientDeathRecord for sending as an Application Insights event: AcknowledgementKey
 * gives an identity that changes whenever the record's evidence changes, and CreateEnvelope builds
 * the JSON payload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace LORVIDEX.Core.Diagnostics
{
    public static class ClientDeathTelemetry
    {
        public static string AcknowledgementKey(ClientDeathRecord record)
        {
            // Joining the cause flag, status, code, module and bucket with "|" means an enriched
            // record gets a new key while the same evidence reproduces the same one.
            var raw = record.CauseKnown + "|" + record.WindowsEvidenceStatus + "|" + record.ExceptionCode + "|" + record.FaultingModule + "|" + record.BucketId;
            // The key is the event ID, a dot, then the lowercase hex SHA-256 of that string.
            using (var sha = SHA256.Create()) return record.EventId + "." + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(raw))).Replace("-", "").ToLowerInvariant();
        }
        public static string CreateEnvelope(ClientDeathRecord record, string machineName, string packageVersion, string instrumentationKey)
        {
            // Optional fields become empty strings so every property is present; causeKnown is
            // written as lowercase true or false.
            var properties = new Dictionary<string, string> { ["eventId"] = record.EventId, ["sessionId"] = record.SessionId, ["cause"] = record.Cause, ["causeKnown"] = record.CauseKnown.ToString().ToLowerInvariant(), ["exceptionCode"] = record.ExceptionCode ?? "", ["faultingModule"] = record.FaultingModule ?? "", ["bucketId"] = record.BucketId ?? "", ["section"] = record.Section ?? "", ["windowsEvidenceStatus"] = record.WindowsEvidenceStatus, ["machineName"] = machineName, ["appVersion"] = packageVersion ?? "" };
            var measurements = new Dictionary<string, double> { ["minutesAlive"] = record.MinutesAlive };
            if (record.AppMemoryMB.HasValue) measurements["appMemoryMB"] = record.AppMemoryMB.Value;
            // The event name embeds the instrumentation key without hyphens, time is the detection
            // time in round-trip format, and the machine name fills both the device and
            // role-instance tags.
            return JsonConvert.SerializeObject(new { name = "Microsoft.ApplicationInsights." + instrumentationKey.Replace("-", "") + ".Event", time = record.DetectedUtc.ToString("o"), iKey = instrumentationKey, tags = new Dictionary<string, string> { ["ai.device.id"] = machineName, ["ai.cloud.roleInstance"] = machineName, ["ai.session.id"] = record.SessionId, ["ai.application.ver"] = packageVersion ?? "", ["ai.cloud.role"] = "LORVIDEX.Agent" }, data = new { baseType = "EventData", baseData = new { ver = 2, name = "ClientDeathRecorded", properties, measurements } } });
        }
    }
}
