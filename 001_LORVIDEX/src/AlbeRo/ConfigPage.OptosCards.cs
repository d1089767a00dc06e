/*
 * Refreshes two settings cards on the config page, each showing a background photo-copy connector:
 * the folder is looked up off the UI thread, folder errors and the enabled flag are mapped to a
 * health word, and health, counters, owed and catch-up text are written into page controls. Each
 * card method guards against running twice at once with its own in-flight flag, which is cleared
 * in a finally block so an exception cannot leave the card stuck. After rendering, the Advance
 * card awaits the table-gate refresh and then a visits reload. That reload pulls the current list
 * page again only when the copied count has moved and the debounce interval has passed.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.OptosAdvance;
using LORVIDEX.Core.OptosLocal;
using AlbeRo.Classes;

namespace AlbeRo
{
    public sealed partial class ConfigPage : Page
    {
        private async Task RefreshOptosAdvanceCardAsync()
        {
            // Returns early if a refresh is already running, so overlapping calls do not render
            // the card twice. A null path control also stops it, before the flag is set.
            if (mOptosAdvanceRefreshInFlight || txtOptosAdvanceFolderPath == null)
            {
                return;
            }
            // The flag is set before the first await and cleared only in the finally at the end. A
            // second call arriving during the folder lookup therefore returns at once.
            mOptosAdvanceRefreshInFlight = true;
            StorageFolder folder = null;
            string folderError = null;
            try
            {
                // The folder lookup runs on the thread pool so it does not block the UI thread.
                // Any exception is turned into folderError below, and folder stays null.
                folder = await Task.Run(() => ConfigService.GetOptosAdvanceStoreFolder());
            }
            catch (Exception ex)
            {
                // Only an access-denied failure keeps its own wording; every other exception is
                // reported as "path missing".
                folderError = IsAccessDenied(ex) ? "access denied" : "path missing";
            }
            try
            {
                var service = OptosAdvanceConnectorService.Instance;
                using (App.EnterUiSection("ConfigPage.OptosAdvance.Render"))
                {
                    // A folder whose Path is blank is treated the same as no folder at all.
                    bool hasFolder = folder != null && !string.IsNullOrWhiteSpace(folder.Path);
                    CheckOptosAdvanceChosenFolderWhenDue(hasFolder ? folder : null);
                    OptosAdvanceCardView card = BuildOptosAdvanceCardView(hasFolder ? folder.Path : null, folderError != null);
                    mOptosAdvanceCardView = card;
                    txtOptosAdvanceFound.Text = card.FoundLine ?? string.Empty;
                    txtOptosAdvanceFound.Visibility = card.FoundLine == null ? Visibility.Collapsed : Visibility.Visible;
                    btnChooseOptosAdvanceFolder.Content = card.IsFirstPick ? "Use this folder" : "Choose OptosAdvance folder...";
                    txtOptosAdvanceFolderPath.Text = hasFolder ? folder.Path : "not set";
                    txtOptosAdvanceFolderHint.Visibility = card.IsFirstPick && mOptosAdvancePickerFallback ? Visibility.Visible : Visibility.Collapsed;

                    // Precedence: a disabled connector shows "disabled" even if the lookup failed.
                    // After that comes the lookup error, then "path missing" when the lookup
                    // returned null without throwing, and only otherwise the service's own health
                    // state.
                    string health = folderError ?? service.CurrentHealthState;
                    if (!App.aOptosAdvanceConnectorEnabled)
                    {
                        health = "disabled";
                    }
                    else if (folder == null && folderError == null)
                    {
                        health = "path missing";
                    }

                    // DateTimeOffset.MinValue stands for "no poll yet", so the "g" short date-time
                    // is shown only after a real poll.
                    string lastChecked = service.LastPollUtc != DateTimeOffset.MinValue
                        ? "Last checked " + service.LastPollUtc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)
                        : "Not checked yet";

                    // The older-photos clause is left out when the count is zero or negative, or
                    // when OptosAdvanceOwedGuard.OweRowsBeforeFloor is set.
                    string olderLeftOut = service.IndexLiveOutsideWindowCount <= 0L || OptosAdvanceOwedGuard.OweRowsBeforeFloor
                        ? ""
                        : " · " + service.IndexLiveOutsideWindowCount.ToString("N0", CultureInfo.CurrentCulture) + " older photos left out (widen \"Also bring in photos from\" to bring them in)";

                    // On a first pick with no folder, a "not chosen yet" sentence replaces the
                    // health message. The rest is always appended, for example "… Not checked yet
                    // · since the app started: copied 0 · errors 0."
                    txtOptosAdvanceHealth.Text =
                        (card.IsFirstPick && health == "path missing" ? "The OptosAdvance folder is not chosen yet." : BuildOptosAdvanceHealthMessage(health, service.StorePath)) +
                        " " + lastChecked +
                        " · since the app started: copied " + service.CopiedCount.ToString("N0", CultureInfo.CurrentCulture) +
                        " · errors " + service.ErrorCount.ToString("N0", CultureInfo.CurrentCulture) +
                        olderLeftOut + ".";

                    // The owed line is filled only while the connector is enabled; otherwise
                    // OwedCardLine.None is passed.
                    ShowOwedLine(panelOptosAdvanceOwed, txtOptosAdvanceOwed, lnkOptosAdvanceOwed,
                        App.aOptosAdvanceConnectorEnabled ? OwedCardLine.For(service.OwedCount, "photo", "photos", "OptosAdvance folder") : OwedCardLine.None);
                    RenderOptosAdvanceStatusLine(card);
                }

                // These run after the render section is closed, each in its own named section. The
                // table gate is awaited first, so the visits reload sees its result.
                await InUiSection("ConfigPage.OptosAdvance.TableGate", () => RefreshOptosAdvanceTableGateAsync());
                await InUiSection("ConfigPage.OptosAdvance.VisitsReload", () => RefreshOptosVisitsOnCopyAsync());

                using (App.EnterUiSection("ConfigPage.OptosAdvance.RenderCatchUp"))
                {
                    MonacoScanResult catchUpStatus = service.CurrentCatchUpStatus;
                    OptosAdvanceCatchUpProgress catchUpProgress = service.CurrentCatchUpProgress;
                    // Catch-up text precedence: a backfill window of "off" (any case) wins, then
                    // live progress, then "checking" while no scan status exists, then the counts.
                    // Example in an English culture: AlreadyIngested 1200, InWindowTotal 1500,
                    // PendingCount 300 gives "Catch-up: 1,200 of 1,500 photos in range are in ·
                    // 300 to go."
                    if (string.Equals(App.aOptosAdvanceBackfillWindow, "off", StringComparison.OrdinalIgnoreCase))
                    {
                        txtOptosAdvanceBackfill.Text = "Catch-up is off — only new photos are brought in.";
                    }
                    else if (catchUpProgress != null)
                    {
                        txtOptosAdvanceBackfill.Text = DescribeOptosAdvanceCatchUp(catchUpProgress);
                    }
                    else if (catchUpStatus == null)
                    {
                        txtOptosAdvanceBackfill.Text = "Catch-up: checking the folder…";
                    }
                    else
                    {
                        txtOptosAdvanceBackfill.Text = catchUpStatus.PendingCount <= 0
                            ? "Catch-up: up to date · " + catchUpStatus.AlreadyIngested.ToString("N0", CultureInfo.CurrentCulture) +
                              " of " + catchUpStatus.InWindowTotal.ToString("N0", CultureInfo.CurrentCulture) + " photos in range are in."
                            : "Catch-up: " + catchUpStatus.AlreadyIngested.ToString("N0", CultureInfo.CurrentCulture) +
                              " of " + catchUpStatus.InWindowTotal.ToString("N0", CultureInfo.CurrentCulture) + " photos in range are in · " +
                              catchUpStatus.PendingCount.ToString("N0", CultureInfo.CurrentCulture) + " to go.";
                    }
                    // The disk-pause wrapper is applied first, and the history-line wrapper is
                    // applied to its result.
                    txtOptosAdvanceBackfill.Text = WithHistoryLine(WithDiskPause(txtOptosAdvanceBackfill.Text));
                }
            }
            finally
            {
                mOptosAdvanceRefreshInFlight = false;
            }
        }

        private async Task RefreshOptosLocalCardAsync()
        {
            // Same re-entry guard as the Advance card, using the Local card's own flag and path
            // control.
            if (mOptosLocalRefreshInFlight || txtOptosLocalFolderPath == null)
            {
                return;
            }
            mOptosLocalRefreshInFlight = true;
            StorageFolder folder = null;
            string folderError = null;
            try
            {
                folder = await Task.Run(() => ConfigService.GetOptosLocalStoreFolder());
            }
            catch (Exception ex)
            {
                folderError = IsAccessDenied(ex) ? "access denied" : "path missing";
            }
            try
            {
                using (App.EnterUiSection("ConfigPage.OptosLocal.Render"))
                {
                    txtOptosLocalFolderPath.Text = folder == null || string.IsNullOrWhiteSpace(folder.Path) ? "not set" : folder.Path;
                    var service = OptosLocalConnectorService.Instance;
                    // Same health precedence as the Advance card: disabled, then lookup error,
                    // then null folder, then service state.
                    string health = folderError ?? service.CurrentHealthState;
                    if (!App.aOptosLocalConnectorEnabled)
                    {
                        health = "disabled";
                    }
                    else if (folder == null && folderError == null)
                    {
                        health = "path missing";
                    }

                    string lastChecked = service.LastPollUtc != DateTimeOffset.MinValue
                        ? "Last checked " + service.LastPollUtc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)
                        : "Not checked yet";

                    string healthMessage = BuildOptosLocalHealthMessage(health);
                    string selectionDetail = service.CurrentDatabaseSelectionDetail;
                    // When the database version is not recognized and the selection detail starts
                    // with "Found " (case-sensitive), that detail replaces the generic health
                    // message.
                    if (string.Equals(health, "database version not recognized", StringComparison.OrdinalIgnoreCase) &&
                        !string.IsNullOrEmpty(selectionDetail) && selectionDetail.StartsWith("Found ", StringComparison.Ordinal))
                    {
                        healthMessage = selectionDetail + " Send support log.";
                    }

                    // The retry clause appears only when RetryWaitingCount is positive. Copied,
                    // Unassigned and error counts are always shown, even when they are zero.
                    txtOptosLocalHealth.Text = healthMessage + " " + lastChecked +
                        " · since the app started: copied " + service.IngestedCount.ToString("N0", CultureInfo.CurrentCulture) +
                        " · sent to Unassigned " + service.ParkedCount.ToString("N0", CultureInfo.CurrentCulture) +
                        " · errors " + service.ErrorCount.ToString("N0", CultureInfo.CurrentCulture) +
                        (service.RetryWaitingCount > 0 ? " · " + service.RetryWaitingCount.ToString("N0", CultureInfo.CurrentCulture) + " unreadable, will retry (see support log)" : "") +
                        ".";

                    ShowOwedLine(panelOptosLocalOwed, txtOptosLocalOwed, lnkOptosLocalOwed,
                        App.aOptosLocalConnectorEnabled ? OwedCardLine.For(service.OwedCount, "photo", "photos", "Optos folder") : OwedCardLine.None);

                    // A missing diagnostics object and a blank version string both show "version
                    // unavailable".
                    VantageDatabaseDiagnostics diagnostics = service.CurrentDatabaseDiagnostics;
                    string databaseVersion = diagnostics == null || string.IsNullOrWhiteSpace(diagnostics.DatabaseVersion) ? "version unavailable" : diagnostics.DatabaseVersion;
                    txtOptosLocalVersion.Text = "Optos database version: " + databaseVersion;

                    OptosLocalReconcileStatus backfillStatus = service.CurrentBackfillStatus;
                    if (string.Equals(App.aOptosLocalBackfillWindow, "off", StringComparison.OrdinalIgnoreCase))
                    {
                        txtOptosLocalBackfill.Text = "Catch-up is off — only new photos are brought in.";
                    }
                    else if (backfillStatus == null)
                    {
                        txtOptosLocalBackfill.Text = "Catch-up: checking the folder…";
                    }
                    else
                    {
                        // This suffix is added to both the up-to-date text and the in-progress
                        // text.
                        string missingOnDisk = service.BackfillMissingOnDiskCount > 0
                            ? " · " + service.BackfillMissingOnDiskCount.ToString("N0", CultureInfo.CurrentCulture) + " on record but not on this PC"
                            : string.Empty;
                        // Only the in-progress wording includes the history-order words, e.g.
                        // "Catch-up, <order>: 40 of 100 photos in range are in · 60 to go."
                        txtOptosLocalBackfill.Text = backfillStatus.PendingCount <= 0
                            ? "Catch-up: up to date · " + backfillStatus.AlreadySynced.ToString("N0", CultureInfo.CurrentCulture) +
                              " of " + backfillStatus.InWindowTotal.ToString("N0", CultureInfo.CurrentCulture) + " photos in range are in" + missingOnDisk + "."
                            : "Catch-up, " + HistoryOrderWords() + ": " + backfillStatus.AlreadySynced.ToString("N0", CultureInfo.CurrentCulture) +
                              " of " + backfillStatus.InWindowTotal.ToString("N0", CultureInfo.CurrentCulture) + " photos in range are in · " +
                              backfillStatus.PendingCount.ToString("N0", CultureInfo.CurrentCulture) + " to go" + missingOnDisk + ".";
                    }
                    txtOptosLocalBackfill.Text = WithHistoryLine(WithDiskPause(txtOptosLocalBackfill.Text));

                    string statement = null;
                    // An exception from building the statement is swallowed and leaves statement
                    // null. That hides the panel rather than breaking the rest of the card.
                    try
                    {
                        statement = service.BuildAccountedForStatement();
                    }
                    catch (Exception)
                    {
                    }
                    panelOptosLocalStatement.Visibility = statement == null ? Visibility.Collapsed : Visibility.Visible;
                    txtOptosLocalStatement.Text = statement ?? string.Empty;
                }
            }
            finally
            {
                mOptosLocalRefreshInFlight = false;
            }
        }

        private async Task RefreshOptosVisitsOnCopyAsync()
        {
            // No reload while the table is unwired, not yet loaded once, busy browsing or
            // importing, or not ready.
            if (!mOptosAdvanceTableWired || !mOptosAdvanceListLoadedOnce || mOptosAdvanceBrowseInFlight || mOptosAdvanceImportInFlight || !OptosAdvanceTableReady)
            {
                return;
            }
            // If nothing has been copied since the last table load, there is nothing new to show.
            // This value is not updated here, so a change skipped by the debounce below is still
            // seen on a later call.
            if (OptosVisitSourceCopiedCount == mOptosAdvanceCopiedAtLastTableLoad)
            {
                return;
            }
            // Ticks are compared in UTC, so a change of local time cannot shorten or stretch the
            // debounce.
            long nowTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            if (nowTicks - mOptosVisitReloadUtcTicks < OptosVisitReloadDebounce.Ticks)
            {
                return;
            }
            // The timestamp is stored before the await, so calls that arrive while the list is
            // loading are debounced too.
            mOptosVisitReloadUtcTicks = nowTicks;
            // Reloads the page the user is on (mOptosAdvancePageIndex) rather than jumping back to
            // the first page.
            await RunOptosAdvanceListAsync(mOptosAdvancePageIndex);
        }
    }
}
