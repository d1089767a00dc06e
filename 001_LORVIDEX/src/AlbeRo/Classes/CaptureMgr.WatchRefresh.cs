using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Ingest;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.Search;
using Windows.System.Threading;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Starting and stopping the watch as a whole (RefreshWatchProcess), the once-a-minute health tick that checks it
    /// (self-heal, timed inbox sweep, heartbeat), and the wake that runs a pass when a kept working file is due again.
    /// </summary>
    public static partial class CaptureMgr
    {
        private static ThreadPoolTimer sPingFolderTimer;
        private static readonly object sPingFolderTimerLock = new object();

        /// <summary>Capture from the inbox is set up: an inbox is known or granted.</summary>
        private static bool CheckScanningEnabledAndShowPopup()
        {
            bool enabled = ConfigService.WatchFolder != null || mWatchFolder != null;
            if (!enabled)
            {
                try
                {
                    enabled = StorageApplicationPermissions.FutureAccessList.ContainsItem("InboxRootToken");
                }
                catch (Exception)
                {
                    enabled = false;
                }
            }
            if (!enabled)
            {
                _ = AppendCapturePipelineDiagnosticAsync("watch-not-configured", "No inbox is set, so nothing is watched. Choose the inbox under Settings.");
            }
            return enabled;
        }

        /// <summary>Someone is signed in; when not and <paramref name="interactive"/>, the user is told.</summary>
        private static bool CheckAuthAndShowPopup(bool interactive)
        {
            bool authenticated = StorageMgr.CheckIfAuthenticated();
            if (!authenticated && interactive)
            {
                _ = Utils.ShowOKDialogAsync("Please sign in again so that new captures can be saved.", "Not signed in");
            }
            return authenticated;
        }

        /// <summary>The app's capture folders (working folder and image inbox) are there to write to.</summary>
        private static bool CheckForValidDbFileAndShowPopup(string caller)
        {
            bool valid = aWorkingFolder != null && aImgInboxFolder != null;
            if (!valid)
            {
                _ = AppendCapturePipelineDiagnosticAsync("working-folder-missing",
                    $"The capture folders are not set up (working={(aWorkingFolder != null)} imginbox={(aImgInboxFolder != null)}); {caller} does not watch.");
            }
            return valid;
        }

        /// <summary>The signed-in tenant may capture (production or pre-production).</summary>
        private static bool CheckIfTenantSelected(bool interactive)
        {
            bool selected = App.aTenantStatus == TenantStatus.Production || App.aTenantStatus == TenantStatus.Preprod;
            if (!selected && interactive)
            {
                _ = Utils.ShowOKDialogAsync("This account has no practice that may save images.", "No practice");
            }
            return selected;
        }

        /// <summary>Stops the inbox and working-folder queries; a start already under way sees the stop and arms nothing.</summary>
        private static void StopWatchingFolder()
        {
            Interlocked.Increment(ref sWatchStops);
            StorageFileQueryResult query = Interlocked.Exchange(ref newFileQuery, null);
            if (query != null)
            {
                query.ContentsChanged -= WatchFolderContentsChanged;
            }
            DropWorkingWatch();
            Interlocked.Exchange(ref sWorkingWatchArmedTicks, 0L);
        }

        private static void StopPingFolderTimer()
        {
            lock (sPingFolderTimerLock)
            {
                sPingFolderTimer?.Cancel();
                sPingFolderTimer = null;
            }
        }

        /// <summary>Starts the watch (inbox query, working query, first round) and the health tick.</summary>
        private static async Task InicializeFolderWatcherAsync()
        {
            AllowWatchStarts();
            await WatchFolder(true);
            StartPingFolderTimer();
        }

        /// <summary>Once every sweep interval: self-heal a dead watch, sweep the inbox when due, report the heartbeat.</summary>
        private static void StartPingFolderTimer()
        {
            lock (sPingFolderTimerLock)
            {
                if (sPingFolderTimer != null)
                {
                    return;
                }
                sPingFolderTimer = ThreadPoolTimer.CreatePeriodicTimer(_ =>
                {
                    NudgeWatchSelfHealIfDead();
                    ReportWatchFolderHeartbeat();
                }, InboxSweepCheck.SweepInterval);
            }
        }

        /// <summary>
        /// The wake armed by ArmWorkingRetryWake: after <paramref name="delay"/> a pass runs for the kept files now due,
        /// unless a newer wake (another <paramref name="generation"/>) took its place or it was cancelled.
        /// </summary>
        private static async Task WaitForWorkingRetryDueAsync(TimeSpan delay, long generation, CancellationToken cancel)
        {
            try
            {
                await Task.Delay(delay, cancel).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            lock (sWorkingRetryWakeLock)
            {
                if (generation != Interlocked.Read(ref sWorkingRetryWakeGeneration))
                {
                    return;
                }
                sWorkingRetryWakeDueTicks = 0;
            }

            Interlocked.Increment(ref sWorkingRetryWakes);
            if (!StartWorkingFolderPass())
            {
                ArmWorkingRetryWake(followUp: true);
            }
        }

        /// <summary>A capture-pipeline event: telemetry with its severity, and a line in the support diagnostics. It never throws.</summary>
        private static void LogDiagnosticEventSafe(string stage, string message, Dictionary<string, string> properties, LogSeverityLevel severity)
        {
            try
            {
                var all = properties == null ? new Dictionary<string, string>() : new Dictionary<string, string>(properties);
                all["stage"] = stage ?? string.Empty;
                all["message"] = message ?? string.Empty;
                App.LogTelemetry("CapturePipeline " + (stage ?? string.Empty), null, all, severity);
                _ = AppendCapturePipelineDiagnosticAsync(stage, message + " " + string.Join(" ", properties == null ? new string[0] : properties.Select(p => p.Key + "=" + p.Value).ToArray()));
            }
            catch
            {
            }
        }
    }
}
