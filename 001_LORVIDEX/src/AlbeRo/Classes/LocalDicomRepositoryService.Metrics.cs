using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace AlbeRo.Classes
{
    /// <summary>The support metrics of the cloud-received path (stage timings and hold counters) and its log helpers.</summary>
    internal sealed partial class LocalDicomRepositoryService
    {
        /// <summary>Received instances held this session, by reason (read with Interlocked.Read).</summary>
        private long _deviceCrossPatientBlocked;
        private long _wrongPatientRejected;
        private long _invalidDicomRejected;

        /// <summary>A repository support metric: one telemetry event carrying the value and its dimensions.</summary>
        private static void EmitRepositorySupportMetric(string metricName, long value, IDictionary<string, object> dimensions)
        {
            var properties = new Dictionary<string, string> { { "metric", metricName ?? "(unknown)" } };
            foreach (KeyValuePair<string, object> dimension in dimensions ?? new Dictionary<string, object>())
            {
                properties[dimension.Key] = Convert.ToString(dimension.Value, CultureInfo.InvariantCulture) ?? "(none)";
            }

            App.LogTelemetry("DicomRepositorySupportMetric", null, properties, new Dictionary<string, double> { { "value", value } });
        }

        private static Stopwatch EmitPostExtractStageStartMetric(string sourceKind)
        {
            return Stopwatch.StartNew();
        }

        private static void EmitPostExtractStageEndMetric(string sourceKind, Stopwatch bench, string outcome)
        {
            EmitStageMetric("post-extract", bench, 0, sourceKind, outcome);
        }

        private static Stopwatch EmitCloudImageDoneStageStartMetric(int frameNumber, string sourceKind)
        {
            return Stopwatch.StartNew();
        }

        private static void EmitCloudImageDoneStageEndMetric(Stopwatch bench, int frameNumber, string sourceKind, string outcome)
        {
            EmitStageMetric("cloud-image-done", bench, frameNumber, sourceKind, outcome);
        }

        private static void EmitStageMetric(string stage, Stopwatch bench, int frameNumber, string sourceKind, string outcome)
        {
            bench?.Stop();
            App.LogTelemetry(
                "DicomRepositoryStage",
                null,
                new Dictionary<string, string>
                {
                    { "stage", stage },
                    { "sourceKind", NormalizeText(sourceKind) ?? "(none)" },
                    { "outcome", NormalizeText(outcome) ?? "(none)" }
                },
                new Dictionary<string, double>
                {
                    { "elapsedMs", bench?.ElapsedMilliseconds ?? 0 },
                    { "frameNumber", frameNumber }
                });
        }

        /// <summary>A cloud download is verified when the cloud answered 2xx and no failure was recorded.</summary>
        private static bool HasVerifiedDicomResponse(int httpStatusCode, string failureDetail, string responseBody)
        {
            return httpStatusCode >= 200 && httpStatusCode < 300
                && NormalizeText(failureDetail) == null;
        }

        /// <summary>The first 12 characters of the row's content hash, for the support log.</summary>
        private static string ResolveSha256Prefix(LocalDicomIndexRecord row)
        {
            string sha = NormalizeText(row?.ContentSha256);
            return sha == null ? "-" : sha.Substring(0, Math.Min(12, sha.Length));
        }

        /// <summary>A path as the support log keeps it: the file name only.</summary>
        private static string SanitizeDiagnosticPath(string path)
        {
            string text = NormalizeText(path);
            return text == null ? "-" : Path.GetFileName(text);
        }
    }
}
