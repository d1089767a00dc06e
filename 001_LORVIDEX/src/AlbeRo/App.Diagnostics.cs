using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Diagnostics;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Windows.Storage;
using Windows.UI.Xaml;

namespace AlbeRo
{
    /// <summary>
    /// Telemetry (Application Insights) and the support log: unified-imaging\diagnostics\support.log
    /// in LocalState, one line per event, "[time] category=… message=… user=… [exception=…]", the
    /// format the connections dashboard reads back. Nothing here throws into its caller.
    /// </summary>
    public sealed partial class App : Application
    {
        public const string SupportLogFileName = "support.log";

        /// <summary>The event name of exceptions reported without a more specific one.</summary>
        public const string TelemetryGenericExceptionName = "UnhandledException";

        /// <summary>How long a send may hold up closing the app (an update restart, a suspend).</summary>
        public static readonly TimeSpan TelemetrySendBeforeCloseBound = TimeSpan.FromSeconds(2);

        /// <summary>The part of the suspend deadline the telemetry send leaves to the rest of the suspend.</summary>
        public static readonly TimeSpan TelemetrySendSuspendMargin = TimeSpan.FromMilliseconds(500);

        public static readonly DateTimeOffset aSessionStartedAtUtc = DateTimeOffset.UtcNow;

        /// <summary>The Application Insights client; its endpoint is the TelemetryUrl setting (<see cref="ApplyTelemetryEndpoint"/>).</summary>
        public static readonly TelemetryClient aTelemetry = CreateTelemetryClient();

        public static TelemetryClient TelemetryClient
        {
            get { return aTelemetry; }
        }

        private static readonly TelemetryFlushRequest sTelemetryFlush = new TelemetryFlushRequest(
            () => aTelemetry.Flush(),
            work => Task.Run(work));

        private static DiagnosticLogWriter aDiagnosticLog;

        private static readonly UiSectionTracker sUiSections = new UiSectionTracker();
        private static string sWorkSection = string.Empty;

        /// <summary>The instrumentation key of the envelopes where the configuration names none (the agent's, AgentTelemetryChannel); the endpoint is <see cref="TelemetryUrl"/>.</summary>
        private const string TelemetryInstrumentationKey = "00000000-0000-0000-0000-000000000000";

        private static TelemetryClient CreateTelemetryClient()
        {
            TelemetryConfiguration configuration = TelemetryConfiguration.CreateDefault();
            if (string.IsNullOrEmpty(configuration.InstrumentationKey))
            {
                configuration.ConnectionString = "InstrumentationKey=" + TelemetryInstrumentationKey;
            }
            var client = new TelemetryClient(configuration);
            client.Context.Session.Id = Guid.NewGuid().ToString("N");
            client.Context.Device.OperatingSystem = Environment.OSVersion.VersionString;
            return client;
        }

        #region Telemetry
        /// <summary>Sends the telemetry to the endpoint the TelemetryUrl setting names (read at launch, as the agent reads its own).</summary>
        public static void ApplyTelemetryEndpoint()
        {
            try
            {
                string url = TelemetryUrl;
                if (!string.IsNullOrWhiteSpace(url))
                {
                    aTelemetry.TelemetryConfiguration.TelemetryChannel.EndpointAddress = url.Trim();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Tracks an event, or the exception when one is given, with its properties and metrics.
        /// </summary>
        public static void LogTelemetry(string name, Exception exception = null, IDictionary<string, string> properties = null, IDictionary<string, double> measurements = null)
        {
            try
            {
                string eventName = string.IsNullOrWhiteSpace(name) ? TelemetryGenericExceptionName : name;
                var allProperties = properties == null
                    ? new Dictionary<string, string>()
                    : new Dictionary<string, string>(properties);
                allProperties["appVersion"] = version ?? string.Empty;
                if (!string.IsNullOrEmpty(UiSection))
                {
                    allProperties["uiSection"] = UiSection;
                }

                if (exception != null)
                {
                    var exceptionTelemetry = new ExceptionTelemetry(exception) { Message = eventName };
                    foreach (KeyValuePair<string, string> pair in allProperties)
                    {
                        exceptionTelemetry.Properties[pair.Key] = pair.Value;
                    }
                    if (measurements != null)
                    {
                        foreach (KeyValuePair<string, double> pair in measurements)
                        {
                            exceptionTelemetry.Metrics[pair.Key] = pair.Value;
                        }
                    }
                    aTelemetry.TrackException(exceptionTelemetry);
                }
                else
                {
                    aTelemetry.TrackEvent(eventName, allProperties, measurements == null ? null : new Dictionary<string, double>(measurements));
                }
            }
            catch
            {
            }
        }

        /// <summary>Tracks an event with its data (the older name of the properties argument).</summary>
        public static void LogTelemetry(string name, IDictionary<string, string> messageData)
        {
            LogTelemetry(name, null, messageData, null);
        }

        /// <summary>Tracks how long a step took, as the metric elapsedMs.</summary>
        public static void LogPerformance(string name, long elapsedMilliseconds, IDictionary<string, string> properties = null)
        {
            LogTelemetry(name, null, properties, new Dictionary<string, double> { { "elapsedMs", elapsedMilliseconds } });
        }

        /// <summary>
        /// An alert for the support team: tracked in telemetry (with its title and emoji code) and
        /// written to the support log.
        /// </summary>
        public static void LogSlack(string message, string title = null, Exception exception = null, string emojiCode = null)
        {
            var properties = new Dictionary<string, string>
            {
                { "alert", "support" },
                { "title", title ?? string.Empty },
                { "message", message ?? string.Empty },
                { "emoji", emojiCode ?? string.Empty }
            };
            LogTelemetry("SupportAlert " + (title ?? message ?? string.Empty), exception, properties, null);
            _ = AppendSupportDiagnosticAsync("SupportAlert", "title=" + (title ?? string.Empty) + " detail=" + (message ?? string.Empty), exception);
        }

        /// <summary>Records an exception of a background step at once, in the support log and telemetry.</summary>
        public static void TryErrorHistoryNow(string where, Exception exception)
        {
            LogTelemetry("ErrorHistory " + (where ?? string.Empty), exception, new Dictionary<string, string> { { "where", where ?? string.Empty } }, null);
            _ = AppendSupportDiagnosticAsync("ErrorHistory", "where=" + (where ?? string.Empty), exception);
        }

        /// <summary>Asks for the buffered telemetry to be sent soon; returns at once.</summary>
        public static void SendTelemetrySoon()
        {
            try
            {
                sTelemetryFlush.Request();
            }
            catch
            {
            }
        }

        /// <summary>Sends the buffered telemetry, waiting at most <paramref name="bound"/>; false when the bound ran out.</summary>
        public static Task<bool> SendTelemetryAsync(TimeSpan bound)
        {
            return sTelemetryFlush.RequestAndWaitAsync(bound);
        }

        /// <summary>The app's memory figures, in MB, added to <paramref name="into"/> when it is given.</summary>
        public static Dictionary<string, double> ReadMemoryMetrics(IDictionary<string, double> into = null)
        {
            const double MB = 1024.0 * 1024.0;
            var metrics = new Dictionary<string, double>(StringComparer.Ordinal);
            try
            {
                metrics["managedMB"] = Math.Round(GC.GetTotalMemory(false) / MB, 1);
                using (Process process = Process.GetCurrentProcess())
                {
                    metrics["workingSetMB"] = Math.Round(process.WorkingSet64 / MB, 1);
                    metrics["privateMB"] = Math.Round(process.PrivateMemorySize64 / MB, 1);
                }
            }
            catch
            {
            }

            try
            {
                metrics["appMemoryUsageMB"] = Math.Round(Windows.System.MemoryManager.AppMemoryUsage / MB, 1);
                metrics["appMemoryLimitMB"] = Math.Round(Windows.System.MemoryManager.AppMemoryUsageLimit / MB, 1);
            }
            catch
            {
            }

            if (into != null)
            {
                foreach (KeyValuePair<string, double> pair in metrics)
                {
                    into[pair.Key] = pair.Value;
                }
            }
            return metrics;
        }

        /// <summary>A step that took longer than this is written to the support log.</summary>
        public static readonly TimeSpan HostDiagnosticSlowThreshold = TimeSpan.FromSeconds(10);

        private static long sOutputFilesWritten;

        /// <summary>Files the connectors have written this session (DICOM frames, converted copies).</summary>
        public static long OutputFilesWritten
        {
            get { return Interlocked.Read(ref sOutputFilesWritten); }
        }

        /// <summary>Counts one file a connector has written.</summary>
        public static void RecordOutputFile()
        {
            Interlocked.Increment(ref sOutputFilesWritten);
        }

        /// <summary>Writes the step to support.log (category Host) when it ran longer than <see cref="HostDiagnosticSlowThreshold"/>.</summary>
        public static void AppendHostDiagnosticIfSlow(string step, DateTimeOffset beganUtc, DateTimeOffset endedUtc, string description)
        {
            TimeSpan took = endedUtc - beganUtc;
            if (took < HostDiagnosticSlowThreshold)
            {
                return;
            }
            _ = AppendSupportDiagnosticAsync("Host", "step=" + (step ?? string.Empty) + " took=" + Math.Round(took.TotalMilliseconds).ToString(CultureInfo.InvariantCulture) + "ms " + (description ?? string.Empty));
        }

        /// <summary>
        /// Runs <paramref name="work"/>; an exception it throws goes to <paramref name="exThrownCatchBy"/>
        /// (or to the error history when none is given), never to the caller.
        /// </summary>
        public static async Task AsyncTryCatchAllHandler(Func<Task> work, Func<Exception, Task> exThrownCatchBy = null)
        {
            try
            {
                await work();
            }
            catch (Exception ex)
            {
                if (exThrownCatchBy == null)
                {
                    TryErrorHistoryNow("AsyncTryCatchAllHandler", ex);
                    return;
                }
                try
                {
                    await exThrownCatchBy(ex);
                }
                catch (Exception handlerException)
                {
                    TryErrorHistoryNow("AsyncTryCatchAllHandler", handlerException);
                }
            }
        }

        /// <summary>The trace id of the operation running now (the telemetry operation when no activity is open).</summary>
        public static string GetActiveTraceId()
        {
            Activity activity = Activity.Current;
            return activity != null ? activity.TraceId.ToString() : aTelemetry.Context.Operation.Id;
        }

        /// <summary>The memory figures as text, with a leading space so it can follow other text.</summary>
        public static string DescribeMemory()
        {
            var text = new System.Text.StringBuilder();
            foreach (KeyValuePair<string, double> pair in ReadMemoryMetrics())
            {
                text.Append(' ').Append(pair.Key).Append('=').Append(pair.Value.ToString("0.#", CultureInfo.InvariantCulture));
            }
            return text.ToString();
        }
        #endregion

        #region Support log
        /// <summary>The writer of the diagnostics folder (support.log and the other logs).</summary>
        public static DiagnosticLogWriter DiagnosticLog
        {
            get
            {
                DiagnosticLogWriter writer = Volatile.Read(ref aDiagnosticLog);
                if (writer == null)
                {
                    string folder;
                    try
                    {
                        folder = Path.Combine(ApplicationData.Current.LocalFolder.Path, aAppDataRootPath, aDiagnosticsPath);
                    }
                    catch
                    {
                        folder = Path.Combine(Path.GetTempPath(), aAppDataRootPath, aDiagnosticsPath);
                    }
                    Interlocked.CompareExchange(ref aDiagnosticLog, new DiagnosticLogWriter(folder), null);
                    writer = Volatile.Read(ref aDiagnosticLog);
                }
                return writer;
            }
        }

        /// <summary>
        /// Appends one line to support.log; returns the line as written, or null when the log
        /// refused it.
        /// </summary>
        public static Task<string> AppendSupportDiagnosticAsync(string category, string message, Exception exception = null)
        {
            try
            {
                string line = FormatSupportLine(category, message, exception);
                return Task.FromResult(DiagnosticLog.Enqueue(SupportLogFileName, line + Environment.NewLine) ? line : null);
            }
            catch
            {
                return Task.FromResult<string>(null);
            }
        }

        /// <summary>Appends a sign-in/session event to support.log, under the category Auth.</summary>
        public static Task AppendAuthDiagnosticAsync(string source, string message, Exception exception = null)
        {
            return AppendSupportDiagnosticAsync("Auth", "source=" + (source ?? "(none)") + " detail=" + (message ?? string.Empty), exception);
        }

        private static string FormatSupportLine(string category, string message, Exception exception)
        {
            string user = aAuth0User?.Profile?["name"]?.ToString();
            string line = "[" + DateTimeOffset.Now.ToString("o", CultureInfo.InvariantCulture) + "]"
                + " category=" + OneLine(string.IsNullOrWhiteSpace(category) ? "General" : category)
                + " message=" + OneLine(message)
                + " user=" + OneLine(string.IsNullOrWhiteSpace(user) ? "(none)" : user);
            if (exception != null)
            {
                line += " exception=" + exception.GetType().Name + ": " + OneLine(exception.Message)
                    + " hresult=0x" + exception.HResult.ToString("X8", CultureInfo.InvariantCulture);
            }
            return line;
        }

        private static string OneLine(string text)
        {
            return (text ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
        }
        #endregion

        #region Sections
        /// <summary>The innermost UI section open now (empty outside any).</summary>
        public static string UiSection
        {
            get { return sUiSections.Current; }
        }

        /// <summary>
        /// Marks a stretch of UI-thread work; the section is what telemetry and the breadcrumbs
        /// name while it runs. Dispose the result to leave it.
        /// </summary>
        public static IDisposable EnterUiSection(string name)
        {
            try
            {
                return sUiSections.Enter(name);
            }
            catch
            {
                return UiSectionTracker.EmptyScope;
            }
        }

        /// <summary>The background step the connectors are in now ("cirrus:copy …", "heyex:pass" …).</summary>
        public static string WorkSection
        {
            get { return Volatile.Read(ref sWorkSection); }
            set { Volatile.Write(ref sWorkSection, value ?? string.Empty); }
        }
        #endregion
    }
}
