using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AlbeRo.Classes
{
    /// <summary>The device folders adopted from a share code: their grants and recorded paths.</summary>
    public static partial class ConfigService
    {
        /// <summary>Grants the Optos store folder at the path for the connector to read (in the background; a problem is recorded).</summary>
        public static void SetOptosLocalStorePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }
            GrantInBackground(async () =>
            {
                string problem = await SetOptosLocalStoreFolderFromPathAsync(path.Trim()).ConfigureAwait(false);
                if (problem != null)
                {
                    App.LogTelemetry("Optos folder not granted", null, new Dictionary<string, string> { { "reason", problem } }, null);
                }
            }, "Optos folder not granted");
        }

        /// <summary>Grants the EyeSuite photos folder at the path (in the background; a failure is recorded).</summary>
        public static void SetEyeSuiteImagesGrantFromPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }
            GrantInBackground(() => SetEyeSuiteImagesFolderFromPathAsync(path.Trim()), "EyeSuite photos folder not granted");
        }

        /// <summary>Records the path the EyeSuite photos grant is for.</summary>
        public static void SetEyeSuiteImagesGrantPath(string path)
        {
            App.WriteSettingText(GrantPathKeyPrefix + EyeSuiteImagesToken, (path ?? string.Empty).Trim());
        }

        /// <summary>Runs a folder grant off the caller's way; a failure is recorded.</summary>
        private static void GrantInBackground(Func<Task> grant, string telemetryName)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    await grant().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    App.LogTelemetry(telemetryName, ex, null, null);
                }
            });
        }
    }
}
