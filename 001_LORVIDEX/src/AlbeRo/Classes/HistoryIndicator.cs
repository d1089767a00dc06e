using System;
using System.Collections.Generic;
using LORVIDEX.Core.Ingest;
using Windows.Storage;
using Windows.UI.Xaml;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Where things stand: what is already on its way to your server and still
    /// catching up (Heyex, IMAGEnet), and tracking EyeSuite's printout
    /// history. Only when the connector is on and configured.
    ///
    /// The connectors already knew all of this. The information was never the
    /// problem. What was off was which statement the office got. Held for the
    /// viewer is not tracking being off, and when your own PC is cleaning its
    /// disk that is reason enough, so this now tells you.
    /// </summary>
    static class HistoryIndicator
    {
        // How often it asks. The status dot's own refresh. That store
        // reads in one round trip and everything it shows changes on
        // one, so asking faster would only burn work.
        static readonly TimeSpan Tick = TimeSpan.FromSeconds(3);

        static DispatcherTimer sTimer;

        // Today's saved-here tally, read once from the local settings and
        // saved again whenever a new row is counted.
        static readonly UnifiedTodayTally sUnifiedToday = ReadUnifiedToday();

        #region Unified today count (saved here)

        const string UnifiedTodaySetting = "unifiedToday";

        static readonly object sUnifiedSaveLock = new object();

        static UnifiedTodayTally ReadUnifiedToday()
        {
            try
            {
                string saved = ApplicationData.Current.LocalSettings.Values[UnifiedTodaySetting] as string;
                return UnifiedTodayTally.Parse(saved);
            }
            catch
            {
                return UnifiedTodayTally.Parse(null);
            }
        }

        /// <summary>
        /// Count a saved-here row by the current time. Once per unique Guid,
        /// persisted whenever the tally changes.
        /// </summary>
        public static void NoteUnified(Guid imageId, int tenantId)
        {
            try
            {
                lock (sUnifiedSaveLock)
                {
                    bool changed = sUnifiedToday.Note(imageId, tenantId, DateTime.Now);
                    if (changed)
                        ApplicationData.Current.LocalSettings.Values[UnifiedTodaySetting] = sUnifiedToday.Saved;
                }
            }
            catch (Exception ex)
            {
                App.LogTelemetry("HistoryIndicator unified count failed", ex, null, null);
            }
        }

        #endregion Unified today count (saved here)

        /// <summary>
        /// Starts once, at app start. Calling it again is harmless.
        /// </summary>
        public static void Start()
        {
            try
            {
                if (sTimer != null)
                    return;

                sTimer = new DispatcherTimer();
                sTimer.Tick += (sender, args) => Refresh();
                sTimer.Interval = Tick;
                sTimer.Start();

                Refresh();
            }
            catch (Exception ex)
            {
                App.LogTelemetry("HistoryIndicator start failed", ex, null, null);
            }
        }

        /// <summary>
        /// Why the history is waiting, in this order. Held for uploads
        /// before low disk: while your PC is uploading first-run work,
        /// its disk space check reports the data folder's live size,
        /// which is precisely what your held archives are, and a space
        /// warning there would tell the office a true thing at the wrong
        /// time. Low disk is the one that matters when the queues are empty.
        /// </summary>
        /// <returns>The one reason, or <see cref="HistoryPauseReason.None"/>.</returns>
        public static HistoryPauseReason CurrentReason()
        {
            bool imageNetHeldForUploads = false;
            try
            {
                imageNetHeldForUploads = App.aImageNet5ConnectorEnabled
                    && ImageNet5ConnectorService.Instance.HistoryHeldForUploadsState;
            }
            catch
            {
                // A tidy line, never a crash warning.
            }

            return HistoryLaneStatus.Reason(
                CaptureMgr.IsLiveLaneBusy,
                DiskSpaceGuard.HistoryPaused,
                imageNetHeldForUploads,
                App.IsKnownOffline,
                ScheduledUpdateService.HistoryYieldsForUpdate);
        }

        /// <summary>
        /// The whole picture in one read: the reason each source is
        /// waiting, the honest line to show under Print files and tell
        /// the help user, and now the per-source status set. The three
        /// never disagree because they are read together.
        /// </summary>
        public static HistoryStatusView CurrentView()
        {
            // Only while signed in, since the status menu item is not
            // offered then either.
            if (!StorageMgr.CheckIfAuthenticated())
                return HistoryStatusView.Quiet;

            HistoryFilesSnapshot files = CaptureMgr.HistoryFiles.Snapshot();
            HistoryPauseReason reason = CurrentReason();

            IReadOnlyList<HistorySourceStatus> sources = HistorySourceReader.Read();

            // The node health reader sees the same completed state as the
            // sentence, never a mid-walk partial.
            NodeHealthReader.NoteHistory(files, reason, sources);

            return HistoryStatusView.Build(
                files, reason, DateTimeOffset.UtcNow, TimeZoneInfo.Local, sources,
                sUnifiedToday.Count(App.aTenantId, DateTime.Now));
        }

        /// <summary>
        /// The honest line to show under the queue count and tell the
        /// help user. Never a blank that means two opposite things.
        /// Empty while signed out. Same source as the badge, so the menu
        /// item can never say something the dot contradicts.
        /// </summary>
        public static string Line()
        {
            if (!StorageMgr.CheckIfAuthenticated())
                return string.Empty;

            // Same source as the status item.
            HistoryFilesSnapshot files = CaptureMgr.HistoryFiles.Snapshot();
            HistoryPauseReason reason = CurrentReason();

            return HistoryStatusView.Build(
                files, reason, DateTimeOffset.UtcNow, TimeZoneInfo.Local).CardSentence;
        }

        static void Refresh()
        {
            try
            {
                StatusMark.Show(CurrentView());
            }
            catch (Exception ex)
            {
                App.LogTelemetry("HistoryIndicator refresh failed", ex, null, null);
            }
        }

    }
}
