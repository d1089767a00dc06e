using System;
using System.Collections.Generic;
using AlbeRo.Classes;

namespace AlbeRo
{
    /// <summary>Telemetry with a severity (the capture pipeline's warnings and errors).</summary>
    public sealed partial class App
    {
        /// <summary>Tracks an event, or the exception when one is given, with its severity as the property "severity".</summary>
        public static void LogTelemetry(string name, Exception exception, IDictionary<string, string> properties, LogSeverityLevel severity)
        {
            var all = properties == null ? new Dictionary<string, string>() : new Dictionary<string, string>(properties);
            all["severity"] = severity.ToString();
            LogTelemetry(name, exception, all, null);
        }
    }
}
