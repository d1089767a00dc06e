using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace LORVIDEX.Core.Identity
{
    /// <summary>
    /// Everything a C-FIND decided, in one value with one log line.
    /// </summary>
    public sealed class PatientSearchReport
    {
        /// <summary>As the request stated it, quoted in the log line.</summary>
        public string CallingAe { get; set; }

        public string RemoteHost { get; set; }

        /// <summary>The address a row registered this AE title from.</summary>
        public string RegisteredHost { get; set; }

        public string GateReason { get; set; }

        public PatientListAccessDecision Access { get; set; }

        /// <summary>The populated matching keys as DICOM tag numbers, comma separated.</summary>
        public string KeyShape { get; set; }

        /// <summary>The keys' values. Unbounded length, so never a Failure comment.</summary>
        public string KeyValues { get; set; }

        public int OfficeAnswers { get; set; }

        /// <summary>Why the whole search was skipped — not an empty result.</summary>
        public string OfficeSkipReason { get; set; }

        public string Endpoint { get; set; }

        public int ServerCount { get; set; }

        public bool ServerCapReached { get; set; }

        public int NoChartNumber { get; set; }

        public int AmbiguousChartNumber { get; set; }

        public int BuildFailed { get; set; }

        /// <summary>Rows in the store after the by-name match.</summary>
        public int LocalBefore { get; set; }

        /// <summary>Rows actually returned.</summary>
        public int LocalSent { get; set; }

        public string IssuerSent { get; set; }

        public long DurationMs { get; set; }

        /// <summary>Which side's rows actually came back.</summary>
        public string AnsweredFrom
        {
            get
            {
                if (OfficeAnswers > 0) return "unified";
                return LocalSent > 0 ? "local" : "none";
            }
        }

        /// <summary>The one operational line: grep stage=patient-search to read a full query.</summary>
        public string ToSupportLine()
        {
            return string.Format(CultureInfo.InvariantCulture,
                "stage=patient-search callingAe={0} remoteHost={1} gateReason={2} keys={3} unified={4} "
                    + "unifiedSkipped={5} endpoint={6} serverCount={7} noChartNumber={8} serverCapReached={9} "
                    + "local={10} localSent={11} issuerOfPatientId={12} durationMs={13} ambiguousChartNumber={14} "
                    + "registeredHost={15} buildFailed={16} {17}",
                Quote(CallingAe), Quote(RemoteHost),
                GateReason ?? "(none)",
                KeyShape ?? "(unreadable)",
                OfficeAnswers, OfficeSkipReason ?? "(no)",
                Endpoint ?? "(none)",
                ServerCount, NoChartNumber, ServerCapReached ? "true" : "false",
                LocalBefore, LocalSent, IssuerSent ?? "(none)",
                DurationMs, AmbiguousChartNumber,
                Quote(RegisteredHost), BuildFailed,
                KeyValues ?? "(unreadable)");
        }

        /// <summary>The same fields as machine telemetry, prefixed outside the adapter.</summary>
        public IDictionary<string, string> ToTelemetry()
        {
            return new Dictionary<string, string>
            {
                { "callingAe", string.IsNullOrWhiteSpace(CallingAe) ? "(none)" : CallingAe },
                { "remoteHost", string.IsNullOrWhiteSpace(RemoteHost) ? "(none)" : RemoteHost },
                { "registered", Access != null && Access.AnswerFromOfficeCharts ? "true" : "false" },
                { "gateReason", GateReason ?? "(none)" },
                { "keys", KeyShape ?? "(unreadable)" },
                { "searchKeys", KeyValues ?? "(unreadable)" },
                { "answeredFrom", AnsweredFrom },
                { "unifiedCount", OfficeAnswers.ToString(CultureInfo.InvariantCulture) },
                { "unifiedSkipped", OfficeSkipReason ?? "(no)" },
                { "endpoint", Endpoint ?? "(none)" },
                { "serverCount", ServerCount.ToString(CultureInfo.InvariantCulture) },
                { "serverCapReached", ServerCapReached ? "true" : "false" },
                { "localCount", LocalSent.ToString(CultureInfo.InvariantCulture) },
                { "issuerOfPatientId", IssuerSent ?? "(none)" },
                { "durationMs", DurationMs.ToString(CultureInfo.InvariantCulture) },
                { "ambiguousChartNumber", AmbiguousChartNumber.ToString(CultureInfo.InvariantCulture) },
                { "buildFailed", BuildFailed.ToString(CultureInfo.InvariantCulture) }
            };
        }

        private static string Quote(string value)
        {
            if (value == null) return "(none)";
            StringBuilder quoted = new StringBuilder(value.Length + 2);
            quoted.Append('"');
            foreach (char c in value)
            {
                if (c < ' ' || c == 0x7f)
                    quoted.Append("\\x").Append(((int)c).ToString("X2", CultureInfo.InvariantCulture));
                else
                    quoted.Append(c);
            }
            return quoted.Append('"').ToString();
        }
    }
}
