/*
 * Builds the status text on the configuration page's connector and device-sharing sections. The
 * CellChek refresh shows the watched folder, connector health and per-exam counts. It reuses a
 * cached folder path and limits a fresh folder lookup to five seconds. The Cirrus refresh records
 * the chosen folder, and the connector-list refresh builds facts on a worker thread, then redraws
 * only when the view signature changes. Every refresh path starts with a plain boolean in-flight
 * field that drops or queues overlapping calls, and each one clears its flag in a finally block.
 */
using AlbeRo.Classes;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Windows.UI.Xaml.Controls;

// The Blank Page item template is documented at https://go.microsoft.com/fwlink/?LinkId=234238

namespace AlbeRo
{
    public sealed partial class ConfigPage : Page
    {
        /// <summary>
        /// Fills the folder line, health line and counts line. It returns early with empty counts
        /// when watching is off, when no folder grant exists, or when the last plan has zero exams.
        /// </summary>
        private async Task RefreshCellChekStatus()
        {
            // Only one refresh at a time.
            if (mCellChekRefreshInFlight) return;
            // The flag is cleared in the finally block, so an exception or early return cannot
            // leave later refreshes blocked.
            mCellChekRefreshInFlight = true;
            try
            {
                bool hasGrant = ConfigService.HasCellChekRootGrant();
                // Reuse the cached path while it is fresh instead of opening the folder on every refresh.
                string cellChekPath = null;
                long nowTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                // The cache is fresh only while a grant exists and the stored timestamp is younger
                // than CellChekFolderCacheTtl. A null path from a failed lookup is cached too, so
                // the "cannot open" text stays until the TTL expires.
                bool cacheFresh = hasGrant
                    && nowTicks - mCellChekFolderCacheUtcTicks < CellChekFolderCacheTtl.Ticks;
                if (cacheFresh)
                {
                    cellChekPath = mCellChekFolderPathCache;
                }
                else if (hasGrant)
                {
                    try
                    {
                        // Give the folder lookup at most 5 s.
                        var getRoot = ConfigService.GetCellChekRootFolder();
                        // Task.WhenAny returns whichever task finished first. The reference check
                        // tells whether the folder lookup beat the five-second delay. Losing the
                        // race does not cancel the lookup.
                        if (ReferenceEquals(await Task.WhenAny(getRoot, Task.Delay(TimeSpan.FromSeconds(5))), getRoot))
                        {
                            var root = await getRoot;
                            cellChekPath = root?.Path;
                        }
                        else
                        {
                            // After a timeout the lookup keeps running. This continuation reads
                            // its Exception so a later fault counts as observed, and cellChekPath
                            // stays null.
                            _ = getRoot.ContinueWith(
                                t => { _ = t.Exception; },
                                TaskContinuationOptions.OnlyOnFaulted);
                        }
                    }
                    catch
                    {
                        // A thrown lookup is handled like a timeout.
                        cellChekPath = null;
                    }
                    // The result is stored with the tick count taken at the start of this refresh,
                    // even when it is null.
                    mCellChekFolderPathCache = cellChekPath;
                    mCellChekFolderCacheUtcTicks = nowTicks;
                }
                // Three states are shown: no grant, a grant whose folder cannot be resolved now,
                // or the resolved path.
                txtCellChekFolderPath.Text = !hasGrant
                    ? "not set"
                    : (cellChekPath ?? "linked (cannot open it right now)");
                // This check comes after the folder line is set, so the folder path still shows
                // when watching is off.
                if (!App.aCellChekConnectorEnabled)
                {
                    txtCellChekHealth.Text = "CellChek watching is off.";
                    txtCellChekCounts.Text = string.Empty;
                    return;
                }
                if (!hasGrant)
                {
                    txtCellChekHealth.Text = CellChekConnectorService.SentenceFor("folder not chosen");
                    txtCellChekCounts.Text = string.Empty;
                    return;
                }
                var svc = CellChekConnectorService.Instance;
                var health = svc.HealthState;
                var lastPoll = svc.LastPollUtc;
                var text = CellChekConnectorService.SentenceFor(health);
                // MinValue means no poll has happened yet, so the "Last checked" clause is left
                // out.
                if (lastPoll != DateTimeOffset.MinValue)
                {
                    text += " Last checked " + lastPoll.ToLocalTime().ToString("h:mm:ss tt", CultureInfo.CurrentCulture) + ".";
                }
                txtCellChekHealth.Text = text;
                var plan = svc.LastPlan;
                if (plan.Exams == 0)
                {
                    txtCellChekCounts.Text = string.Empty;
                    return;
                }
                // The waiting figure is TodayPending plus HistoryPending, so 3 and 12 give "15
                // waiting to send". N0 adds group separators for the current culture.
                var counts =
                    plan.Exams.ToString("N0", CultureInfo.CurrentCulture) + " exams in CellChek · "
                    + plan.Pictures.ToString("N0", CultureInfo.CurrentCulture) + " cell pictures · "
                    + plan.AlreadySent.ToString("N0", CultureInfo.CurrentCulture) + " already in DradeZa · "
                    + (plan.TodayPending + plan.HistoryPending).ToString("N0", CultureInfo.CurrentCulture) + " waiting to send";
                if (plan.OutsideHistoryWindow > 0)
                {
                    counts += " · " + plan.OutsideHistoryWindow.ToString("N0", CultureInfo.CurrentCulture)
                        + " older than the history choice";
                }
                // The held-back total is always shown. The breakdown lists only nonzero reasons,
                // and if all three are zero there are no parentheses.
                if (plan.HeldBack > 0)
                {
                    var parts = new List<string>();
                    if (plan.HeldNoName > 0) parts.Add(plan.HeldNoName.ToString("N0", CultureInfo.CurrentCulture) + " with no name in CellChek");
                    if (plan.HeldNoBirthDate > 0) parts.Add(plan.HeldNoBirthDate.ToString("N0", CultureInfo.CurrentCulture) + " with no usable birth date");
                    if (plan.HeldDeleted > 0) parts.Add(plan.HeldDeleted.ToString("N0", CultureInfo.CurrentCulture) + " deleted in CellChek");
                    counts += ". Not sent: " + plan.HeldBack.ToString("N0", CultureInfo.CurrentCulture)
                        + (parts.Count > 0 ? " (" + string.Join(", ", parts) + ")" : string.Empty);
                }
                if (svc.MissingPictureCount > 0L)
                {
                    counts += " · " + svc.MissingPictureCount.ToString("N0", CultureInfo.CurrentCulture)
                        + " pictures not in CellChek's Image folder (looked for again)";
                }
                if (svc.ErrorCount > 0L)
                {
                    counts += " · errors " + svc.ErrorCount.ToString("N0", CultureInfo.CurrentCulture);
                }
                // This period closes the first sentence. The owed, report and measurement items
                // that follow are separate sentences appended after it.
                counts += ".";
                // The wording switches between singular and plural at exactly one.
                if (plan.HeldOwed > 0)
                {
                    counts += " " + plan.HeldOwed.ToString("N0", CultureInfo.CurrentCulture)
                        + (plan.HeldOwed == 1
                            ? " owed: a held picture that will send by itself once fixed in CellChek."
                            : " owed: held pictures that will send by themselves once fixed in CellChek.");
                }
                if (svc.ReportsWaitingCount > 0L)
                {
                    counts += " Exam reports waiting to send: "
                        + svc.ReportsWaitingCount.ToString("N0", CultureInfo.CurrentCulture) + ".";
                }
                if (svc.MeasurementsSentCount > 0L || svc.MeasurementsWaitingForServer)
                {
                    counts += " CellChek's numbers: "
                        + svc.MeasurementsSentCount.ToString("N0", CultureInfo.CurrentCulture) + " sent to Unified"
                        + (svc.MeasurementsWaitingForServer ? " · waiting for the Unified server update" : string.Empty)
                        + ".";
                }
                // The assembled counts go through WithHistoryLine before display.
                txtCellChekCounts.Text = WithHistoryLine(counts);
            }
            finally
            {
                mCellChekRefreshInFlight = false;
            }
        }

        /// <summary>
        /// Looks up the chosen Cirrus folder and then renders it. A call that arrives while a
        /// lookup is in flight returns without rendering.
        /// </summary>
        private async Task RefreshCirrusSetup()
        {
            // Only one lookup at a time.
            if (mCirrusFolderLineInFlight) return;
            mCirrusFolderLineInFlight = true;
            // The start time is stored before the await, so it marks when this lookup began.
            mCirrusFolderLineUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            try
            {
                string chosenPath;
                try
                {
                    chosenPath = await CirrusConnectorService.Instance.GetChosenFolderPathAsync();
                }
                catch
                {
                    // On failure the path becomes an empty string. mCirrusFolderKnown is still set
                    // true, so the render treats the lookup as done.
                    chosenPath = string.Empty;
                }
                mCirrusChosenPath = chosenPath;
                mCirrusFolderKnown = true;
            }
            finally
            {
                mCirrusFolderLineInFlight = false;
            }
            // RenderCirrus runs after the flag is cleared. Lookup exceptions are caught above, so
            // it runs on every call that got past the in-flight check.
            RenderCirrus(false);
        }

        /// <summary>
        /// Serialize concurrent connector refreshes. A refresh that arrives
        /// while one is running queues a single follow-up instead.
        /// </summary>
        private async Task RefreshConnectorsSoon()
        {
            // Once the page has been left, refreshes do nothing.
            if (mConnectorsNavigatedAway) return;
            if (mConnectorsRefreshInFlight)
            {
                // Any number of overlapping calls collapse into one queued follow-up.
                mConnectorsRefreshAgain = true;
                return;
            }
            mConnectorsRefreshInFlight = true;
            // The queue flag is reset at the start, so only requests made during this run trigger
            // a follow-up.
            mConnectorsRefreshAgain = false;
            try
            {
                try
                {
                    // ReadConnectorFacts runs on the thread pool. If the page was left during the
                    // await, or facts is null, drawing is skipped and mConnectorFacts keeps its
                    // earlier value.
                    var facts = await Task.Run(() => ReadConnectorFacts());
                    if (mConnectorsNavigatedAway || facts == null) return;
                    mConnectorFacts = facts;
                    using (App.EnterUiSection("ConfigPage.Connectors.Draw"))
                    {
                        var view = LORVIDEX.Core.Connectors.ConnectorList.Build(
                            LORVIDEX.Core.Connectors.ConnectorCatalog.All,
                            ConnectorFactsFor);
                        // The signature joins the view's signature, the expanded state and the
                        // shown list. A full redraw happens only when it changes, but switches and
                        // tabs are synced on every pass.
                        var signature = view.Signature + "|" + mConnectorsMoreOpen + "|" +
                                        string.Join(",", mConnectorsShown);
                        if (!string.Equals(signature, mConnectorsSignature, StringComparison.Ordinal))
                        {
                            DrawConnectors(view);
                            mConnectorsSignature = signature;
                        }
                        SyncConnectorSwitches();
                        ApplyConnectorTabs(false);
                    }
                }
                catch (Exception exRefresh)
                {
                    // Errors are logged and not rethrown. The finally block still clears the flag,
                    // so a queued follow-up can run.
                    App.LogTelemetry("Connectors list refresh failed", exRefresh);
                }
            }
            finally
            {
                mConnectorsRefreshInFlight = false;
            }
            if (mConnectorsRefreshAgain && !mConnectorsNavigatedAway)
            {
                // The follow-up is not awaited. With the in-flight flag now false, it proceeds
                // past the guard.
                _ = RefreshConnectorsSoon();
            }
        }

        /// <summary>
        /// Sets the device's SharedLocalPath only when the chosen folder differs from the inbox
        /// root, then refreshes device sharing in either case.
        /// </summary>
        private async Task UpdateSharedLocalPathAsync(string localFolderPath, AlbeRo.Entities.Device device, string localFolderName)
        {
            var inboxFolder = await InUiSection("ConfigPage.Folders.SharedPath", () => ConfigService.GetInboxRootFolder());
            // ToLower uses the current culture, so the comparison ignores case. When the paths
            // match, SharedLocalPath is left unchanged.
            if (localFolderPath.ToLower() != inboxFolder.Path.ToLower())
            {
                using (App.EnterUiSection("ConfigPage.Folders.SharedPath"))
                {
                    device.SharedLocalPath = ConfigService.BuildSharedPath(localFolderName); // only set if the shared path is not the inbox
                }
            }
            await RefreshDeviceSharingAsync();
        }

        /// <summary>
        /// Reads this run's sharing result and shows it.
        /// </summary>
        private async Task ApplySharingResultAsync()
        {
            // Stores this page in the static sSharingPage field.
            sSharingPage = this;
            LORVIDEX.Core.Ingest.ShareSetupResult result = null;
            try
            {
                // The result may be null. Passwords are taken over only when it is present, but
                // RefreshDevicesPanel and DescribeSharingRun still receive the null.
                result = AlbeRo.Classes.DeviceSharingService.ReadResult();
                if (result != null)
                {
                    TakeOverPasswords(result);
                }
                // Stale files are deleted only when no sharing run is active.
                if (!mSharingRunning)
                {
                    AlbeRo.Classes.DeviceSharingService.DeleteStaleFiles();
                }
                ShowSharePassword();
                await RefreshDevicesPanel(result);
                // The status text is replaced, and the setup button re-enabled, only when no run
                // is in progress.
                if (!mSharingRunning && txtDeviceSharingStatus != null)
                {
                    txtDeviceSharingStatus.Text = DescribeSharingRun(result);
                }
                if (btnSetUpSharing != null)
                {
                    btnSetUpSharing.IsEnabled = !mSharingRunning;
                }
            }
            catch (Exception ex)
            {
                // Failures are logged under the Config category. Any UI updates made before the
                // exception stay in place.
                await Utils.WriteErrorLogAsync(
                    Utils.ErrorCategory.Config.ToString(),
                    ex.Message,
                    "Device sharing refresh failed");
            }
        }
    }
}
