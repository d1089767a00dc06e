using System;
using System.Globalization;
using System.Threading.Tasks;

namespace AlbeRo.Classes
{
    /// <summary>The per-connector stage logs in the diagnostics folder, beside support.log.</summary>
    internal static class TelemetryFileNames
    {
        public const string ImageNet5 = "imagenet5-stages.log";
    }

    /// <summary>
    /// Writes a connector's stage lines ("[time] stage=… detail=…") to its own log in the
    /// diagnostics folder, through the app's diagnostic log writer; never throws.
    /// </summary>
    internal sealed class TelemetryService
    {
        private static readonly TelemetryService sCurrent = new TelemetryService();

        public static TelemetryService Current
        {
            get { return sCurrent; }
        }

        /// <summary>Appends one stage line to <paramref name="fileName"/>; false when the log refused it.</summary>
        public Task<bool> RecordStageAsync(string fileName, string stage, string detail)
        {
            try
            {
                string line = "[" + DateTimeOffset.Now.ToString("o", CultureInfo.InvariantCulture) + "] stage=" + (stage ?? string.Empty)
                    + " detail=" + (detail ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ') + Environment.NewLine;
                return Task.FromResult(App.DiagnosticLog.Enqueue(fileName, line));
            }
            catch
            {
                return Task.FromResult(false);
            }
        }
    }
}
