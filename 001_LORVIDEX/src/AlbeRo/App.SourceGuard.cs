using System;
using System.Collections.Generic;

namespace AlbeRo
{
    public sealed partial class App
    {
        /// <summary>
        /// Reports a connector's source guard (a hold on its scanning) to telemetry: which guard, whether it
        /// is on, why, and the guard's own figures.
        /// </summary>
        public static void ReportSourceGuardActivity(string guardName, bool active, string reason, IDictionary<string, double> metrics)
        {
            LogTelemetry("ConnectorSourceGuard", null, new Dictionary<string, string>
            {
                { "guard", guardName ?? string.Empty },
                { "active", active ? "true" : "false" },
                { "reason", reason ?? string.Empty }
            }, metrics);
        }
    }
}
