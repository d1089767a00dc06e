using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.OptosAdvance;
using LORVIDEX.Core.OptosLocal;

namespace AlbeRo.Classes
{
    // What the settings page and the watchdog call on the Optos Advance connector besides Start/Stop.
    public sealed partial class OptosAdvanceConnectorService
    {
        /// <summary>The Database folder found inside the chosen OptosAdvance folder, once its layout is known.</summary>
        public string StoreDatabaseFolderPath
        {
            get { return mIndexStoreDatabasePath; }
        }

        /// <summary>The health the card shows (see <see cref="CurrentHealthState"/>).</summary>
        public string LastHealthState
        {
            get { return CurrentHealthState; }
        }

        /// <summary>One sentence of what the connector did since the app started.</summary>
        public string LastBatchSummary
        {
            get
            {
                return "Since the app started: " + CopiedCount.ToString("N0", CultureInfo.CurrentCulture) + " OptosAdvance photos copied, "
                    + Interlocked.Read(ref mIndexCloudSkipCount).ToString("N0", CultureInfo.CurrentCulture) + " already in DradeZa, "
                    + OwedCount.ToString("N0", CultureInfo.CurrentCulture) + " owed, "
                    + ErrorCount.ToString("N0", CultureInfo.CurrentCulture) + " errors.";
            }
        }

        /// <summary>The settings toggle: starts the watcher when switched on, stops it when switched off.</summary>
        public void ApplyEnabled(bool enabled)
        {
            if (enabled)
                Start();
            else
                Stop();
        }

        /// <summary>Forgets what the watcher knew of the store and the index (a new folder was chosen or it was switched off).</summary>
        public void Reset()
        {
            ResetSweepForNewStore();
            lock (mStateLock)
            {
                mIndexCursor = -1L;
                mIndexLane = "folder";
                mIndexIssue = OptosAdvanceIndexIssue.None;
                mIndexStatusLine = null;
                mIndexNormalStatusLine = null;
                mShareUnreachableShown = false;
            }
            Volatile.Write(ref mCurrentStorePath, null);
            Volatile.Write(ref mIndexUnavailableUntilUtcTicks, 0L);
            lock (mCloudCache)
                mCloudCache.Clear();
            mCatchUpCloudBatch.Clear();
            _ = RecordStageAsync("optos-advance-reset", "The watcher forgot the store and index state.");
        }

        /// <summary>Starts the watcher when it is not running (the settings page after a folder or toggle change).</summary>
        public Task EnsureStartedAsync(CancellationToken cancellationToken, string source)
        {
            if (cancellationToken.IsCancellationRequested || IsRunning)
                return Task.CompletedTask;
            _ = RecordStageAsync("optos-advance-watch-ensure", "source=" + (source ?? "(none)"));
            Start();
            return Task.CompletedTask;
        }

        /// <summary>The card's preview line: the visits the index holds today, in the last 7 and 30 days and in all.</summary>
        public async Task<string> LoadLocalCountsAsync(CancellationToken cancellationToken)
        {
            StorePreview preview = await TryBuildIndexPreviewAsync().ConfigureAwait(false);
            if (preview == null || preview.Studies == null || cancellationToken.IsCancellationRequested)
                return string.Empty;
            OptosLocalPreviewCounts counts = preview.Studies;
            return "OptosAdvance " + (preview.CountedInDatabase ? "database" : "folder") + ": "
                + counts.Today.ToString("N0", CultureInfo.CurrentCulture) + " visits today \u00B7 "
                + counts.Last7Days.ToString("N0", CultureInfo.CurrentCulture) + " last 7 days \u00B7 "
                + counts.Last30Days.ToString("N0", CultureInfo.CurrentCulture) + " last 30 days \u00B7 "
                + counts.AllHistory.ToString("N0", CultureInfo.CurrentCulture) + " all time.";
        }

        /// <summary>The visits of the index by window, counted in the database; null when it cannot be read.</summary>
        private static async Task<StorePreview> TryBuildIndexPreviewCoreAsync(string folderPath)
        {
            try
            {
                OptosAdvanceIndexConnectionSettings settings = OptosAdvanceIndexConnectionSettings.FromApp();
                using (OptosAdvanceIndexReader reader = await OptosAdvanceIndexReader.OpenAsync(settings).ConfigureAwait(false))
                {
                    DateTime now = DateTime.Now;
                    long all = await reader.CountVisitsAsync(OptosAdvanceBrowse.SinceLocal(OptosAdvanceBrowseWindow.All, now), null).ConfigureAwait(false);
                    long month = await reader.CountVisitsAsync(now.Date.AddDays(-29), null).ConfigureAwait(false);
                    long week = await reader.CountVisitsAsync(now.Date.AddDays(-6), null).ConfigureAwait(false);
                    long today = await reader.CountVisitsAsync(now.Date, null).ConfigureAwait(false);
                    return new StorePreview
                    {
                        Studies = new OptosLocalPreviewCounts { Today = Clamp(today), Last7Days = Clamp(week), Last30Days = Clamp(month), AllHistory = Clamp(all) },
                        FolderPath = folderPath,
                        CountedInDatabase = true
                    };
                }
            }
            catch
            {
                return null;
            }
        }

        private static int Clamp(long value)
        {
            return value > int.MaxValue ? int.MaxValue : (int)Math.Max(0L, value);
        }

        /// <summary>Whether a TCP connection to the SQL Server port opens within five seconds.</summary>
        private static bool CheckSqlTcpReachable(string host, int port)
        {
            if (string.IsNullOrWhiteSpace(host))
                return false;
            string target = host.Trim() == "." || string.Equals(host.Trim(), "(local)", StringComparison.OrdinalIgnoreCase) ? "localhost" : host.Trim();
            try
            {
                using (var client = new TcpClient())
                    return client.ConnectAsync(target, port).Wait(TimeSpan.FromSeconds(5)) && client.Connected;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>The study preview's bookkeeping: its stage names and the database it counts.</summary>
        private static class ConnectorWorkStage
        {
            internal static string IndexDatabasePath
            {
                get { return Instance.StoreDatabaseFolderPath ?? Instance.StorePath; }
            }

            internal static Task<string> PendingAsync()
            {
                return Task.FromResult("optos-advance-study-preview");
            }

            internal static Task RecordAsync(string stage, string detail)
            {
                return RecordStageAsync(stage, detail);
            }
        }

        /// <summary>Whether the connector's last look at the index failed.</summary>
        private static class CreateService
        {
            internal static bool HasIndexFailure
            {
                get
                {
                    OptosAdvanceIndexIssue? issue = Instance.IndexIssue;
                    return issue.HasValue && issue.Value != OptosAdvanceIndexIssue.None;
                }
            }
        }
    }
}
