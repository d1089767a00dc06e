/*
 * Runs the CellChek tab of the settings page, plus the size and timer handling of the Keratograph
 * section. A page load sends a PATIENT_LIST query through App.oCloudAPI on the thread pool and
 * saves the rows into the local CellChekBrowsePictures table. It then builds one view model per
 * exam and starts a file check and a cloud check in the background, and both write their statuses
 * back onto the same picture objects. The counter mCellChekPageGeneration and the source
 * mCellChekPageCts are shared by every step. Any step that resumes after a newer load or a clear
 * drops its result instead of touching the table. Manual Send and Open actions mark lines as they
 * go, and ApplyCellChekManualStates and RunDueCellChekRechecks feed later changes back in.
 */
using LORVIDEX.Core.Classes;
using LORVIDEX.Core.Interfaces;
using LORVIDEX.Core.Garvilia;
using LORVIDEX.Core.Oculus;
using LORVIDEX.Core.OptosAdvance;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.ViewManagement;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Navigation;
using AlbeRo.Classes;
using Microsoft.UI.Xaml.Controls;
using LORVIDEX.Core.Classes.DICOM;

namespace AlbeRo
{
    public sealed partial class ConfigPage : Page
    {
        #region CellChek tab

        /// <summary>
        /// Empties the table and shows the given sentence in its place. Cancelling the page token
        /// and raising the generation makes any load, file check or cloud check still running give
        /// up at its next check. Resetting the loaded flag, the reload flag and the version to -1
        /// makes the next gate pass do a fresh first load, starting at page 0.
        /// </summary>
        private void ClearCellChekRows(string sentence)
        {
            using (App.EnterUiSection("ConfigPage.CellChek.ListClear"))
            {
                if (mCellChekPageCts != null)
                {
                    mCellChekPageCts.Cancel();
                    mCellChekPageCts = null;
                }
                // Raised before the rows are cleared, so a load that resumes after this point
                // finds a different generation and returns without writing rows back.
                mCellChekPageGeneration++;
                mCellChekPatients.Clear();
                mCellChekRecheckDue.Clear();
                mCellChekListLoadedOnce = false;
                mCellChekReloadWanted = false;
                // -1 is below every snapshot version the connector reports, so it can never match
                // and count as already loaded.
                mCellChekLoadedVersion = -1;
                txtCellChekPage.Text = string.Empty;
                btnCellChekPrevPage.IsEnabled = false;
                btnCellChekNextPage.IsEnabled = false;
                txtCellChekBrowseStatus.Text = sentence;
            }
        }

        /// <summary>The message shown in the list's place, matched to the reason: the
        /// switch is off, or it is on but CellChek's database has not been read yet.</summary>
        private static string CellChekWaitingSentence()
        {
            // The switch is tested first, so while it is off the user is pointed at the switch
            // even if the connector service still exists.
            if (!App.aCellChekConnectorEnabled)
                return "Turn on 'Watch CellChek on this PC' above to fill this table.";
            if (!CellChekConnectorService.IsRunningIfCreated)
                return "Fills once DradeZa has read CellChek's database (see the line above).";
            return "Loading CellChek's list…";
        }

        /// <summary>Hands a patient's picture lines to the ItemsControl that shows them.</summary>
        private void CellChekLines_DataContextChanged(FrameworkElement sender, Windows.UI.Xaml.DataContextChangedEventArgs args)
        {
            // When the templated element gets a DataContext that is not an exam view model, such
            // as null on recycling, ItemsSource becomes null and the old picture lines are
            // dropped.
            var control = sender as ItemsControl;
            if (control == null) return;
            var vm = args.NewValue as CellChekPatientVm;
            control.ItemsSource = vm?.Lines;
        }

        /// <summary>Leaving for another tab: the page checks stop here.</summary>
        private void UnwireCellChekChecks()
        {
            // Only the token is cancelled here, and the source stays in mCellChekPageCts.
            // Background checks holding that token stop at their next cancellation point, and the
            // next page load replaces the source.
            mCellChekPageCts?.Cancel();
        }

        /// <summary>
        /// Re-reads the connector's readiness and the data freshness when this tab is
        /// picked, then fills, reloads or clears the table accordingly.
        /// </summary>
        private async Task RefreshCellChekTableGateAsync()
        {
            var service = CellChekConnectorService.Instance;
            service.RefreshStartupReadinessFromConfig();
            // The freshness probe is awaited before the page state is read, so every decision
            // below uses state as it is after the probe.
            bool fresh = await WatchedHostDataSupport.AssessFreshnessAsync(service.HostInstanceName);
            // Gives up if the page was unloaded during the probe or a browse started meanwhile,
            // since that browse sets the table and the status itself.
            if (!this.IsLoaded || mCellChekBrowseInFlight) return;
            service = CellChekConnectorService.Instance;   // the picked model can change while the probe runs
            // The table may only fill when all three hold: a snapshot exists (version 0 or more),
            // the host reports its cloud licence as served, and the data is fresh.
            bool gateOk = service.SnapshotVersion >= 0 && CellChekConnectorService.HostSaysServed(service.CloudLicenseState) && fresh;
            if (!gateOk)
            {
                bool stale = !fresh;
                // If anything was shown, wanted or scheduled for a recheck, the rows are wiped.
                // Otherwise only the status text changes, and the stale sentence is remembered so
                // UpdateCellChekListStatus can append it to later status lines.
                if (mCellChekListLoadedOnce || mCellChekReloadWanted || mCellChekRecheckDue.Count > 0)
                {
                    ClearCellChekRows(stale ? WatchedHostDataSupport.StaleSentence : CellChekWaitingSentence());
                }
                else
                {
                    mCellChekStaleSentence = stale ? WatchedHostDataSupport.StaleSentence : null;
                    txtCellChekBrowseStatus.Text = stale ? WatchedHostDataSupport.StaleSentence : CellChekWaitingSentence();
                }
                UpdateCellChekBrowseEnabled();
                return;
            }
            mCellChekStaleSentence = null;
            // A snapshot that moved on since the last load forces a reload. For example, a list
            // loaded at version 3 with the service now at version 4 sets mCellChekReloadWanted.
            if (mCellChekListLoadedOnce && mCellChekLoadedVersion != service.SnapshotVersion)
                mCellChekReloadWanted = true;
            if (!mCellChekListLoadedOnce || mCellChekReloadWanted)
                await RunCellChekListAsync(0);
            UpdateCellChekBrowseEnabled();
        }

        /// <summary>The period buttons.</summary>
        private IEnumerable<Button> CellChekWindowButtons()
        {
            // The fixed set of period buttons that ApplyCellChekWindowButtons styles and
            // UpdateCellChekBrowseEnabled enables or disables together.
            return new[] { btnCellChekWindowToday, btnCellChekWindow7d, btnCellChekWindow30d, btnCellChekWindowAll };
        }

        private void ApplyCellChekWindowButtons()
        {
            // The buttons are null until the XAML has been built, so nothing is styled before
            // then.
            if (btnCellChekWindowToday == null) return;
            string window = OptosAdvanceBrowse.WindowTag(mCellChekWindow);
            foreach (Button button in CellChekWindowButtons())
            {
                // A button is active when its Tag matches the current window's tag, ignoring case.
                // It gets the accent style, every other button gets a null style (the default
                // look), and if the resource is missing all of them get null.
                bool active = string.Equals(button.Tag as string, window, StringComparison.OrdinalIgnoreCase);
                button.Style = active && Application.Current.Resources.TryGetValue("AccentButtonStyle", out object style)
                    ? style as Style
                    : null;
            }
        }

        /// <summary>Keeps the browse controls enabled only when the connector has a
        /// snapshot and no browse is running, and says why the table is empty.</summary>
        private void UpdateCellChekBrowseEnabled()
        {
            // Skips the work while the controls don't exist yet.
            if (btnCellChekSearch == null) return;
            bool snapshotReady = CellChekConnectorService.Instance.SnapshotVersion >= 0;
            bool idle = !mCellChekBrowseInFlight;
            btnCellChekSearch.IsEnabled = snapshotReady && idle;
            btnCellChekRefreshList.IsEnabled = snapshotReady && idle;
            // The search box depends only on the snapshot, so it stays editable during a browse.
            // Pressing Enter then stores the query, but RunCellChekListAsync returns at once while
            // a browse is in flight.
            txtCellChekSearch.IsEnabled = snapshotReady;
            cmbCellChekFilter.IsEnabled = snapshotReady && idle;
            foreach (Button button in CellChekWindowButtons()) button.IsEnabled = snapshotReady && idle;
            // The explanation is written only when nothing is shown and nothing is loading, so it
            // never replaces rows or a running browse's status.
            if (!snapshotReady && !mCellChekBrowseInFlight && mCellChekPatients.Count == 0)
            {
                // The connector's own reason when it has one; otherwise the generic line.
                string dropped = App.aCellChekConnectorEnabled ? CellChekConnectorService.Instance.SnapshotDropSentence : null;
                txtCellChekBrowseStatus.Text = dropped ?? (App.aCellChekConnectorEnabled
                    ? "Fills once DradeZa has read CellChek's database (see the line above)."
                    : "Turn on 'Watch CellChek on this PC' above to fill this table.");
            }
            else if (snapshotReady && !mCellChekListLoadedOnce && !mCellChekBrowseInFlight)
            {
                // A snapshot is there and the list has not loaded yet.
                txtCellChekBrowseStatus.Text = "Loading CellChek's list…";
            }
        }

        private async void CellChekWindow_Click(object sender, RoutedEventArgs e)
        {
            // The period comes from the clicked button's string Tag; a click without one is
            // ignored.
            if (!(sender is Button button) || !(button.Tag is string tag)) return;
            CancelCellChekCloudChecks();
            mCellChekWindow = CellChekBrowse.WindowFromTag(tag);
            // The same tag is also written into the app-wide App.aGarviliaQuery through
            // SetWindowTag, so the period is kept outside this page as well.
            App.aGarviliaQuery = CellChekBrowse.SetWindowTag(App.aGarviliaQuery, tag);
            ApplyCellChekWindowButtons();
            mCellChekRecheckDue.Clear();   // the list is rebuilt; the pause belongs to the old rows
            // Changing the period always returns to the first page.
            await RunCellChekListAsync(0);
        }

        private async void CellChekFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only string items carry a filter label; any other selection, including none, leaves
            // the list as it is.
            if (cmbCellChekFilter.SelectedItem is string label)
            {
                CancelCellChekCloudChecks();
                mCellChekFilter = CellChekBrowse.FilterFromLabel(label);
                await RunCellChekListAsync(0);
            }
        }

        private void CellChekSearch_KeyDown(object sender, Windows.UI.Xaml.Input.KeyRoutedEventArgs e)
        {
            if (e.Key == Windows.System.VirtualKey.Enter)
            {
                // Marking the key as handled keeps Enter from reaching other handlers. The click
                // handler gets null event args, which it does not read.
                e.Handled = true;
                CellChekSearch_Click(sender, null);
            }
        }

        private async void CellChekSearch_Click(object sender, RoutedEventArgs e)
        {
            CancelCellChekCloudChecks();
            // The query text is captured only when a search runs, so paging keeps the last
            // searched text even if the box has been edited since.
            mCellChekQuery = txtCellChekSearch.Text;
            await RunCellChekListAsync(0);
        }

        /// <summary>Reads the whole list again after the user confirms.</summary>
        private async void CellChekRefreshList_Click(object sender, RoutedEventArgs e)
        {
            if (!ConfirmAlarm("No matching questions appeared.")) return;
            CancelCellChekCloudChecks();
            // Resetting freshness and the loaded flag makes this load count as a first load. When
            // it succeeds, mCellChekListLoadedOnce becomes true again.
            CellChekConnectorService.Instance.ResetDataFreshness();
            mCellChekListLoadedOnce = false;
            await RunCellChekListAsync(0);
        }

        /// <summary>
        /// Paging back from page 0 asks for -1, which RunCellChekListAsync clamps to 0. The Next
        /// button is only enabled while more rows remain (see the page count step).
        /// </summary>
        private async void CellChekPrevPage_Click(object sender, RoutedEventArgs e) { CancelCellChekCloudChecks(); await RunCellChekListAsync(mCellChekPageIndex - 1); }
        private async void CellChekNextPage_Click(object sender, RoutedEventArgs e) { CancelCellChekCloudChecks(); await RunCellChekListAsync(mCellChekPageIndex + 1); }

        private void CellChekShowPictures_Changed(object sender, RoutedEventArgs e)
        {
            // A missing checkbox counts as checked. The new visibility is pushed to every exam
            // already on the page, and BuildCellChekPatient applies the flag to later loads.
            mCellChekShowPictures = chkCellChekShowPictures == null || chkCellChekShowPictures.IsChecked == true;
            var visibility = mCellChekShowPictures ? Visibility.Visible : Visibility.Collapsed;
            foreach (var vm in mCellChekPatients) vm.LinesVisibility = visibility;
        }

        /// <summary>Reads one page of exams. A failed read clears the table and the
        /// screen says why.</summary>
        private async Task RunCellChekListAsync(int pageIndex)
        {
            // A second request while a page is loading is dropped, not queued.
            if (mCellChekBrowseInFlight) return;
            // With the connector switched off, the table is emptied and the paging buttons are
            // disabled without any query being sent.
            if (!App.aCellChekConnectorEnabled)
            {
                using (App.EnterUiSection("ConfigPage.CellChek.ListDisabled"))
                {
                    mCellChekPatients.Clear();
                    txtCellChekPage.Text = string.Empty;
                    txtCellChekBrowseStatus.Text = "Turn on 'Watch CellChek on this PC' above to show and send CellChek exams.";
                    btnCellChekPrevPage.IsEnabled = false;
                    btnCellChekNextPage.IsEnabled = false;
                }
                UpdateCellChekBrowseEnabled();
                return;
            }

            // Cancels the previous page's work and takes a new generation number. Every await
            // below compares this local copy with the field before it writes anything.
            if (mCellChekPageCts != null)
            {
                mCellChekPageCts.Cancel();
                mCellChekPageCts = null;
            }
            mCellChekPageGeneration++;
            int generation = mCellChekPageGeneration;
            // Set before the await so the browse controls disable and the gate and the recheck
            // timer keep away until the finally clears it.
            mCellChekBrowseInFlight = true;
            // No Search / Refresh while the list is loading.
            UpdateCellChekBrowseEnabled();
            CancellationTokenSource? cts = null;
            CancellationToken pageToken = CancellationToken.None;
            try
            {
                txtCellChekBrowseStatus.Text = "Talking to SQL Server bridge (VtApi.item)…";
                query cQuery;
                using (App.EnterUiSection("ConfigPage.CellChek.ListBuild"))
                {
                    cQuery = new query
                    {
                        query_type = "PATIENT_LIST",
                        patient_query = BuildCellChekNewListQuery(mCellChekQuery, mCellChekWindow, mCellChekFilter),
                        patient_query_max_records = mCellChekPageSize,
                        patient_query_offset = Math.Max(0, pageIndex) * mCellChekPageSize,
                        aETitle = LORVIDEX.Core.Constants.AppName,
                        ips = App.aCloudInstances ?? new List<SourcePacsInstance>(),
                        hostInstanceName = CellChekConnectorService.Instance.HostInstanceName,
                        abt_guicd = App.aCloudGuid
                    };
                }
                // The source is stored in the field before the query runs, so a later clear or
                // load can cancel it. pageToken keeps the token for the background checks started
                // after the finally.
                cts = new CancellationTokenSource();
                pageToken = cts.Token;
                mCellChekPageCts = cts;
                var result = await System.Threading.Tasks.Task.Run(() => App.oCloudAPI.PatientsQuery(cQuery, exportToCsv: false, cts.Token, App.aCloudMaxResults));
                // If another load or a clear started during the query, its results are dropped.
                // The finally still clears the in-flight flag, and the background checks are not
                // started.
                if (generation != Volatile.Read(ref mCellChekPageGeneration))
                    return;

                // The first column of each row is its key, and the manual send states are looked
                // up by these keys.
                List<string> rowIds = result.data.dataArray.Select(r => r[0]).ToList();
                Dictionary<string, string> resultsByKey = new Dictionary<string, string>(StringComparer.Ordinal);
                Dictionary<string, CellChekReportLine> reportsByPictureKey = new Dictionary<string, CellChekReportLine>(StringComparer.Ordinal);
                Dictionary<string, CellChekManualSend> manual = new Dictionary<string, CellChekManualSend>(StringComparer.Ordinal);
                using (App.EnterUiSection("ConfigPage.CellChek.ListRowSave"))
                {
                    // A single snapshot is taken so every picture and report on the page is built
                    // against the same connector state.
                    var snapshot = CellChekConnectorService.Instance.SnapshotState();
                    using (var cmd = App.oCellChekDbCon.CreateCommand())
                    {
                        // The delete and all the inserts share one transaction committed at the
                        // end, so the table holds only this page's rows. An exception before the
                        // commit goes to the catch below, which empties the table on screen.
                        cmd.CommandText = "DELETE FROM CellChekBrowsePictures;";
                        using (var tr = App.oCellChekDbCon.BeginTransaction(System.Data.IsolationLevel.ReadUncommitted))
                        {
                            cmd.Transaction = tr;
                            cmd.ExecuteNonQuery();
                            foreach (var dr in result.data.dataArray)
                            {
                                // A row becomes a picture if it can, otherwise a report line; rows
                                // that are neither are not saved and get no result or report
                                // entry.
                                if (CellChekBrowsePage.TryBuildPicture(dr, snapshot, out var picture))
                                {
                                    // The command that ran the delete is reused, so its text must
                                    // be set again before each insert.
                                    cmd.CommandText = CellChekBrowsePage.InsertPictureSql;
                                    picture.AddParams(cmd);
                                    cmd.ExecuteNonQuery();
                                    // Keyed per picture, not per exam: CellChek checks each eye,
                                    // so one exam can carry two results.
                                    resultsByKey[picture.Key] = picture.ResultsText;
                                }
                                else if (CellChekBrowsePage.TryBuildReportLine(dr, snapshot, out var report))
                                {
                                    cmd.CommandText = CellChekBrowsePage.InsertPictureSql;
                                    report.AddParams(cmd);
                                    cmd.ExecuteNonQuery();
                                    // Reports are indexed by the picture they belong to; if two
                                    // rows name the same picture, the later one wins.
                                    reportsByPictureKey[report.PictureKey] = report;
                                }
                            }
                            tr.Commit();
                        }
                    }
                    // If the manual states can't be read, the error is only logged and the rows
                    // are shown without them (the dictionary stays empty).
                    try
                    {
                        manual = CellChekBrowsePage.SelectManualSendStates(App.oCellChekDbCon, rowIds, snapshot);
                    }
                    catch (Exception ex)
                    {
                        App.logger.LogError("ConfigPage.CellChek.ManualStates", ex);
                    }
                    try
                    {
                        // Marks the page's rows that are already online; a failure here is logged
                        // and does not stop the page from showing.
                        CellChekConnectorService.Instance.MarkOnlineAlreadyInDradeZa(result.data.dataArray);
                    }
                    catch (Exception ex)
                    {
                        App.logger.LogError("ConfigPage.CellChek.DradeZaStates", ex);
                    }
                }

                var patients = new List<CellChekPatientVm>(result.data.dataArray.Count);
                using (App.EnterUiSection("ConfigPage.CellChek.ListBind"))
                {
                    foreach (var dr in result.data.dataArray)
                    {
                        // TryBuild returns null for rows that don't form an exam, and those rows
                        // get no view model.
                        var patient = CellChekBrowsePage.TryBuild(dr);
                        if (patient != null)
                            patients.Add(BuildCellChekPatient(patient, resultsByKey, reportsByPictureKey, manual));
                    }
                }

                int totalPatients = 0;
                string totalLong;
                using (App.EnterUiSection("ConfigPage.CellChek.ListCountQuery"))
                {
                    // The total is counted with the same query on the thread pool but without the
                    // page token. A newer load started during the count still discards this page.
                    totalLong = await System.Threading.Tasks.Task.Run(() => App.oCloudAPI.PatientsQueryTotalRecordCount(cQuery));
                    if (generation != Volatile.Read(ref mCellChekPageGeneration))
                        return;
                }
                // If the count does not parse, the total stays 0, so the page says no matching
                // exams were found and Next is disabled.
                int.TryParse(totalLong, out totalPatients);

                using (App.EnterUiSection("ConfigPage.CellChek.ListRows"))
                {
                    // The visible rows are replaced only after both queries have finished, so the
                    // table never shows a half-built page.
                    mCellChekPatients.Clear();
                    foreach (var vm in patients) mCellChekPatients.Add(vm);
                    mCellChekListLoadedOnce = true;
                    mCellChekReloadWanted = false;
                    // Recording the version here lets RefreshCellChekTableGateAsync notice when
                    // the snapshot moves on.
                    mCellChekLoadedVersion = CellChekConnectorService.Instance.SnapshotVersion;
                    mCellChekPageIndex = Math.Max(0, pageIndex);
                    txtCellChekPage.Text = totalPatients == 0 ? "No matching CellChek exams found."
                        : totalPatients == 1 ? "1 exam"
                        : totalPatients + " exams";
                    btnCellChekPrevPage.IsEnabled = mCellChekPageIndex > 0;
                    // For example, with page size 25 and 60 exams: at index 1, 2 × 25 = 50 is
                    // below 60, so Next is on; at index 2, 75 is not, so Next is off.
                    btnCellChekNextPage.IsEnabled = (mCellChekPageIndex + 1) * mCellChekPageSize < totalPatients;
                    // A prompt returned by the server replaces the generated "Showing x of y"
                    // line, and UpdateCellChekListStatus reuses this text as its base.
                    mCellChekLastScope = string.IsNullOrEmpty(result.data.prompt)
                        ? "Showing " + mCellChekPatients.Count + " of " + totalPatients + " exams."
                        : result.data.prompt;
                    txtCellChekBrowseStatus.Text = mCellChekLastScope + " Cloud/status: checking files…";
                }
            }
            catch (Exception ex)
            {
                // Any failure in the query, the local save or the count ends here. The host named
                // in the message is the first cloud instance, or "?" if there is none. The return
                // skips the background checks, but the finally still runs.
                App.logger.LogError("ConfigPage.CellChek.ListQuery", ex);
                using (App.EnterUiSection("ConfigPage.CellChek.ListFailRows"))
                {
                    mCellChekPatients.Clear();
                    txtCellChekPage.Text = string.Empty;
                    txtCellChekBrowseStatus.Text = "Couldn't reach CellChek's database on '"
                        + (App.aCloudInstances?.FirstOrDefault()?.Host ?? "?")
                        + "' to read the exam list, so nothing could be shown. Open Optos Advance or CellChek on that PC to see what is wrong (DradeZa retries by itself). "
                        + ex.Message;
                    btnCellChekPrevPage.IsEnabled = false;
                    btnCellChekNextPage.IsEnabled = false;
                }
                UpdateCellChekBrowseEnabled();
                return;
            }
            finally
            {
                // In the normal path the source is still the current one and is kept so that later
                // clears can cancel it. It is disposed only when a clear or a newer load has
                // already replaced or dropped it.
                if (cts != null && mCellChekPageCts != cts)
                    cts.Dispose();
                // Cleared on every exit so that later loads are not blocked by the guard at the
                // top.
                mCellChekBrowseInFlight = false;
                UpdateCellChekBrowseEnabled();
            }

            // The file check and the cloud check are not awaited and run side by side. Both carry
            // this page's generation and token, so a newer load or a clear stops them from
            // writing.
            _ = RunCellChekFileCheckAsync(
                new CellChekBrowsePage(mCellChekPatients.SelectMany(vm => vm.Patient.Pictures).ToList(), 0, 0, Const.CellChekCloudReady.None),
                generation,
                pageToken);
            _ = RunCellChekCloudCheckAsync(mCellChekPatients.Select(vm => vm.Patient).ToList(), generation, pageToken);
        }

        /// <summary>
        /// Turns one exam into its on-screen lines, copying manual states and CellChek's saved
        /// results onto each picture. Each report line is added after the pictures mapped to it,
        /// and each report key appears only once.
        /// </summary>
        private CellChekPatientVm BuildCellChekPatient(CellChekBrowsePatient patient, IReadOnlyDictionary<string, string> resultsByKey, IReadOnlyDictionary<string, CellChekReportLine> reportsByPictureKey, IReadOnlyDictionary<string, CellChekManualSend> manual)
        {
            var vm = new CellChekPatientVm
            {
                Patient = patient,
                LinesVisibility = mCellChekShowPictures ? Visibility.Visible : Visibility.Collapsed
            };

            // One exam on screen: each picture's line, then its report's line once the
            // next picture belongs to another report (or none), each report only once.
            CellChekReportLine pendingReport = null;
            // Example: pictures A and C map to report R and B has none. The lines are A, then R
            // (emitted when B arrives), then B, then C. R is not added again at the end because
            // its key is already in this set.
            var shownReports = new HashSet<string>(StringComparer.Ordinal);
            foreach (var picture in patient.Pictures)
            {
                // A null dictionary or a missing key both mean the picture has no report.
                if (reportsByPictureKey == null || !reportsByPictureKey.TryGetValue(picture.Key, out var reportForThisPicture))
                    reportForThisPicture = null;
                // Reports are compared by object identity, so the pending report is emitted as
                // soon as a picture maps to a different object or to none, provided its key has
                // not been shown.
                if (pendingReport != null && !ReferenceEquals(pendingReport, reportForThisPicture) && shownReports.Add(pendingReport.Key))
                {
                    vm.Lines.Add(BuildCellChekReportLine(vm, pendingReport, manual));
                }
                pendingReport = reportForThisPicture;

                // The state is written onto the shared picture object, so the background checks
                // and the send buttons see it too.
                if (manual != null && manual.TryGetValue(picture.Key, out var picState))
                    picture.ManualSend = picState;
                // A picture without saved results shows "not analysed" only when it has a cell
                // picture; otherwise the column stays empty.
                string pictureResults = resultsByKey != null && resultsByKey.TryGetValue(picture.Key, out var r) ? r : string.Empty;
                vm.Lines.Add(new CellChekLineVm
                {
                    Owner = vm,
                    Picture = picture,
                    ExamTime = picture.ExamDate.ToString("g", CultureInfo.CurrentCulture),
                    ExamTimeTooltip = picture.ExamDate.ToString("F", CultureInfo.CurrentCulture) + " (CellChek's clock)",
                    ExamNumber = picture.ExamNumber.ToString(CultureInfo.CurrentCulture),
                    Eye = picture.Eye,
                    Results = pictureResults.Length > 0 ? pictureResults : (picture.HasCellPicture ? "not analysed in CellChek" : string.Empty),
                    ResultsTooltip = pictureResults.Length > 0
                        ? "CellChek's own results for this eye, as CellChek saved them (DradeZa does not calculate them)."
                        : "CellChek has no analysis saved for this picture."
                });
            }
            // Adds the report that followed the last picture, unless its key was already shown.
            if (pendingReport != null && shownReports.Add(pendingReport.Key))
            {
                vm.Lines.Add(BuildCellChekReportLine(vm, pendingReport, manual));
            }
            return vm;
        }

        /// <summary>The report's line of an exam.</summary>
        private static CellChekLineVm BuildCellChekReportLine(CellChekPatientVm owner, CellChekReportLine report, IReadOnlyDictionary<string, CellChekManualSend> manual)
        {
            // Like the picture lines, the manual state is copied onto the report object itself,
            // keyed by the report's own key.
            if (manual != null && manual.TryGetValue(report.Key, out var state))
                report.ManualSend = state;
            return new CellChekLineVm
            {
                Owner = owner,
                Report = report,
                ExamTime = report.ExamDate.ToString("g", CultureInfo.CurrentCulture),
                ExamTimeTooltip = report.ExamDate.ToString("F", CultureInfo.CurrentCulture) + " (CellChek's clock)",
                ExamNumber = report.ExamNumber.ToString(CultureInfo.CurrentCulture),
                Eye = "Report",
                Results = "CellChek-style report (PDF, both eyes)",
                ResultsTooltip = "One page per exam, made by DradeZa from CellChek's saved results and files (nothing is recalculated). It goes after the exam's pictures."
            };
        }

        /// <summary>
        /// Rebuilds the status line from the last scope sentence plus counts over the pictures on
        /// this page that have a cell picture. Statuses outside the four groups, such as
        /// WaitingForCloudStatus, count in none. For example, 3 Complete and 1 NotInPacs gives "…
        /// This page: 3 sent or already in DradeZa, 1 waiting." Held and problem counts appear only
        /// when above zero.
        /// </summary>
        private void UpdateCellChekListStatus(bool checking)
        {
            var allPictures = mCellChekPatients.SelectMany(vm => vm.Patient.Pictures).Where(p => p.HasCellPicture).ToList();
            int sent = allPictures.Count(p => p.Status == CellChekPictureStatus.Complete || p.Status == CellChekPictureStatus.AlreadyInPacs || p.Status == CellChekPictureStatus.AlreadyInPacsPatientDetailsDiffer);
            int waiting = allPictures.Count(p => p.Status == CellChekPictureStatus.NotInPacs);
            int held = allPictures.Count(p => p.Status == CellChekPictureStatus.HeldUntilPatientKnown);
            int problems = allPictures.Count(p => p.Status == CellChekPictureStatus.AnalysisMissing || p.Status == CellChekPictureStatus.FileMissing);
            string status = mCellChekLastScope;
            if (allPictures.Count > 0)
            {
                status += " This page: " + sent + " sent or already in DradeZa, " + waiting + " waiting"
                        + (held > 0 ? ", " + held + " held back" : string.Empty)
                        + (problems > 0 ? ", " + problems + " with a picture problem" : string.Empty)
                        + (checking ? " (checking…)." : ".");
            }
            // A stale-data sentence left by the gate is appended on every rebuild until the gate
            // passes and clears it.
            if (!string.IsNullOrEmpty(mCellChekStaleSentence))
            {
                status = status + " " + mCellChekStaleSentence;
            }
            txtCellChekBrowseStatus.Text = status;
        }

        private async Task RunCellChekFileCheckAsync(CellChekBrowsePage page, int generation, CancellationToken ct)
        {
            try
            {
                var snapshot = CellChekConnectorService.Instance.SnapshotState();
                // The file check runs on the thread pool against a fresh snapshot. It is abandoned
                // if the token is cancelled or a newer generation started while it ran.
                var checkedPage = await System.Threading.Tasks.Task.Run(() => CellChekBrowsePage.CheckFiles(page.Pictures, snapshot, ct), ct);
                if (ct.IsCancellationRequested || mCellChekPageGeneration != generation) return;

                using (App.EnterUiSection("ConfigPage.CellChek.ListFileRows"))
                {
                    // Each picture line's text status is refreshed from its picture's enum; report
                    // lines have no picture and keep their status.
                    foreach (var vm in mCellChekPatients)
                        foreach (var line in vm.Lines)
                            if (line.Picture != null) line.Status = line.Picture.Status.ToString();
                }

                using (App.EnterUiSection("ConfigPage.CellChek.ListFileStatus"))
                {
                    UpdateCellChekListStatus(false);
                }

                // Patients waiting for a recheck whose pictures changed are published
                // again and checked in the cloud once more.
                var changed = mCellChekPatients
                    .Where(vm => mCellChekRecheckDue.ContainsKey(vm.Patient.Key))
                    .Where(vm => vm.Patient.Pictures.Any(p => page.Pictures.Exists(q => q.Key == p.Key && q.Status != p.Status)
                        || (p.Status == CellChekPictureStatus.NotInPacs && p.CloudLastSentStudyDate != null)))
                    .Select(vm => vm.Patient)
                    .ToList();
                if (changed.Count > 0)
                {
                    using (App.EnterUiSection("ConfigPage.CellChek.ListFileChanged"))
                    {
                        foreach (var patient in changed)
                        {
                            // The changed patient's state is published again, and its saved manual
                            // send rows are pushed to the connector.
                            PublishCellChekPictureState(patient);
                            foreach (var row in CellChekBrowsePage.SelectManualStateRows(App.oCellChekDbCon, patient.Pictures.Select(p => p.Key)))
                                CellChekConnectorService.Instance.MarkOnlineManualSendState(row.Key, row.State, row.Text);
                        }
                    }
                    // Only the changed patients are checked in the cloud again, under the same
                    // generation and token.
                    _ = RunCellChekCloudCheckAsync(changed, generation, ct);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                App.logger.LogError("ConfigPage.CellChek.ListFileCheck", ex);
            }
        }

        private async Task RunCellChekCloudCheckAsync(IReadOnlyList<CellChekBrowsePatient> patients, int generation, CancellationToken ct)
        {
            try
            {
                await System.Threading.Tasks.Task.Run(() =>
                {
                    bool foundNewAccession = false;
                    // Patients without a usable identity are skipped. Cancellation is checked
                    // before each patient, and a cancellation from inside the per-patient check is
                    // rethrown so the whole batch stops.
                    foreach (var patient in patients.Where(p => p.HasUsableIdentity))
                    {
                        ct.ThrowIfCancellationRequested();
                        try
                        {
                            CellChekBrowsePage.CheckPatientInCloud(App.oCloudAPI, patient, ct);
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception ex)
                        {
                            // One patient's failed cloud check is logged and that person's cached
                            // picture status is invalidated; the loop then moves on to the next
                            // patient.
                            App.logger.LogError("ConfigPage.CellChek.CloudCheck", ex);
                            PictureStatus.Invalidate(patient.LastName, patient.FirstName, patient.DateOfBirth);
                            continue;
                        }
                        bool pictureChanged = false;
                        foreach (var picture in patient.Pictures)
                        {
                            // Only pictures still NotInPacs are handled. A picture with no
                            // accession is marked as already present when the cloud has a
                            // last-sent study date. A picture with an accession whose upload is
                            // stalled beyond CellChekCloudUploadStallAfter has its analysis
                            // resent, and it is flagged when the resend is accepted.
                            if (picture.Status != CellChekPictureStatus.NotInPacs)
                                continue;
                            // A picture without an accession may still be in DradeZa:
                            // the cloud's LastSentStudyDate shows it was filed.
                            if (!PictureStatus.TryGetAccession(picture.Mrn, picture.ExamDate, out _))
                            {
                                if (!picture.CloudLastSentStudyDate.HasValue) continue;
                                foundNewAccession |= CellChekConnectorService.Instance.MarkOnlineAlreadyInDradeZa(new List<string> { picture.Key });
                                if (picture.Status != CellChekPictureStatus.NotInPacs)
                                    pictureChanged = true;
                                continue;
                            }
                            if (!CellChekBrowsePage.IsUploadStalled(picture, CellChekCloudUploadStallAfter))
                                continue;
                            if (CellChekConnectorService.Instance.TryResendCellChekAnalysis(PictureStatus.ExpectedCellChekLocalFileName(picture.Mrn, picture.ExamDate, picture.Eye), picture.Key))
                                picture.UploadStalled = true;
                        }
                        // Checks the whole batch, not just this patient, for any candidate that
                        // still needs a cloud recheck; patients already in the recheck map are
                        // passed with the flag off.
                        bool stillWaiting = patients.Any(candidate => CellChekBrowsePage.IsCloudRecheckCandidate(candidate, !mCellChekRecheckDue.ContainsKey(candidate.Key)));
                        bool sameQuestionChanged = pictureChanged && !foundNewAccession;
                        // A picture change counts as "same question changed" only while no new
                        // accession has been found earlier in this batch.
                        ArmCellChekCloudRecheckPause(patient, sameQuestionChanged || stillWaiting, pictureChanged);
                        bool changed = UpdateCellChekPictureStatuses(patient) || pictureChanged;
                        // Once any patient changes, foundNewAccession stays true for the rest of
                        // the loop, so later patients no longer count as "same question changed".
                        if (changed || foundNewAccession) foundNewAccession = true;
                    }
                    return foundNewAccession;
                }, ct);

                // After the batch, every picture line takes its picture's current status and the
                // status line is rebuilt without the "checking…" suffix.
                using (App.EnterUiSection("ConfigPage.CellChek.ListCloudRows"))
                {
                    foreach (var vm in mCellChekPatients)
                        foreach (var line in vm.Lines)
                            if (line.Picture != null) line.Status = line.Picture.Status.ToString();
                    UpdateCellChekListStatus(false);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                App.logger.LogError("ConfigPage.CellChek.ListCloudCheck", ex);
            }
        }

        private async void CellChekSend_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The button's Tag carries the line. A line with neither a patient nor a report is
                // ignored.
                if (!(sender is Button btn) || !(btn.Tag is CellChekLineVm vm)
                    ||(vm.Patient == null && vm.Report == null)) return;
                App.logger.LogError("CellChek.Config", "Menu: clicked Send for "
                    + (vm.Patient != null
                        ? ("patient " + (vm.Patient.LastName ?? "") + ", " + (vm.Patient.FirstName ?? ""))
                        : ("exam report of " + CellChekConnectorService.MrnOfPictureKey(vm.Report.Key))));
                if (vm.Patient == null)
                {
                    MarkCellChekReportManually(vm, CellChekManualSendState.Sending, "Sending…");
                    // The one-millisecond delay yields once, so the "Sending…" mark can show
                    // before the send runs.
                    await System.Threading.Tasks.Task.Delay(1);
                    SendCellChekReport(vm);
                }
                else
                {
                    MarkCellChekPatientManually(vm.Patient, CellChekManualSendState.Sending, "Sending…");
                    await System.Threading.Tasks.Task.Delay(1);
                    SendCellChekPatient(vm.Patient);
                }
                // Runs only after a send that did not throw.
                CellChekConnectorService.Instance.MarkRecentPictureMoves();
            }
            catch (Exception ex)
            {
                App.logger.LogError("ConfigPage.CellChek.ManualSend", ex);
                // The sender is matched again because the variables from the try block are out of
                // scope. The failure message is shown on the patient or the report line, whichever
                // the button belonged to.
                if (sender is Button btn && btn.Tag is CellChekLineVm vm)
                {
                    if (vm.Patient != null)
                        MarkCellChekPatientManually(vm.Patient, CellChekManualSendState.Failed, "Send failed (" + ex.Message + ").");
                    else if (vm.Report != null)
                        MarkCellChekReportManually(vm, CellChekManualSendState.Failed, "Send failed (" + ex.Message + ").");
                }
            }
        }

        /// <summary>Copies the connector's send states onto this screen's lines when its
        /// version has changed. A line that has just become done schedules a cloud
        /// recheck of its patient.</summary>
        private void ApplyCellChekManualStates(CellChekConnectorService service)
        {
            // Does nothing when the connector's version has not changed. While the page is empty,
            // the version is not recorded either, so the states are applied once rows exist.
            int version = service.ManualSendVersion;
            if (version == mCellChekManualVersionSeen || mCellChekPatients.Count == 0) return;
            mCellChekManualVersionSeen = version;
            var states = service.GetManualSendStates();
            using (App.EnterUiSection("ConfigPage.CellChek.SendStates"))
            {
                foreach (var vm in mCellChekPatients)
                {
                    bool changed = false;
                    foreach (var line in vm.Lines)
                    {
                        // A line with no entry gets null here, which clears a state it had before.
                        states.TryGetValue(line.Key, out var fresh);
                        var previous = line.ManualSend;
                        if (!SameManualSend(previous, fresh))
                        {
                            line.ManualSend = fresh;
                            changed = true;
                            // Only a change into Done triggers a recheck. The person's cached
                            // cloud data is dropped and a recheck is scheduled at now plus
                            // CellChekRecheckAfterSend, in UTC ticks (10,000,000 per second), the
                            // same clock RunDueCellChekRechecks compares against.
                            if (fresh != null && fresh.State == CellChekManualSendState.Done
                                && (previous == null || previous.State != CellChekManualSendState.Done)
                                && vm.Patient.HasUsableIdentity)
                            {
                                OptosAdvanceConnectorService.Instance.InvalidatePersonCloud(vm.Patient.LastName, vm.Patient.FirstName, vm.Patient.DateOfBirth);
                                mCellChekRecheckDue[vm.Patient.Key] = DateTimeOffset.UtcNow.UtcDateTime.Ticks + CellChekRecheckAfterSend.Ticks;
                            }
                        }
                    }
                    // Refresh runs once per exam, after all of its lines have been updated.
                    if (changed) vm.Refresh();
                }
            }
        }

        private static bool SameManualSend(CellChekManualSend a, CellChekManualSend b)
        {
            // Two nulls count as equal and a single null as different. Otherwise the state and the
            // text must both match, and the text is compared ordinally.
            if (a == null || b == null) return a == null && b == null;
            return a.State == b.State && string.Equals(a.Text, b.Text, StringComparison.Ordinal);
        }

        /// <summary>Runs the cloud rechecks whose time has come. Skipped, with the entries
        /// kept, while a browse runs.</summary>
        private void RunDueCellChekRechecks()
        {
            if (mCellChekRecheckDue.Count == 0 || mCellChekBrowseInFlight) return;
            long now = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            // Entries whose time is at or before now are due. Each is removed even when its
            // patient is no longer on the page, so keys from an older page don't stay behind.
            var due = mCellChekRecheckDue.Where(pair => pair.Value <= now).Select(pair => pair.Key).ToList();
            if (due.Count == 0) return;
            var queue = new List<CellChekBrowsePatient>();
            foreach (var key in due)
            {
                mCellChekRecheckDue.Remove(key);
                var vm = mCellChekPatients.FirstOrDefault(candidate => string.Equals(candidate.Patient.Key, key, StringComparison.Ordinal));
                if (vm != null && vm.Patient.HasUsableIdentity)
                {
                    OptosAdvanceConnectorService.Instance.InvalidatePersonCloud(vm.Patient.LastName, vm.Patient.FirstName, vm.Patient.DateOfBirth);
                    queue.Add(vm.Patient);
                }
            }
            if (queue.Count > 0)
            {
                // The recheck uses the current generation and the current page's token, or no
                // token when there is no source, so a later load or clear stops it.
                var token = mCellChekPageCts == null ? CancellationToken.None : mCellChekPageCts.Token;
                _ = RunCellChekCloudCheckAsync(queue, mCellChekPageGeneration, token);
            }
        }

        private async void CellChekOpenPatient_Click(object sender, RoutedEventArgs e)
        {
            // Only lines that carry a patient can open one; report-only lines are ignored here.
            if (!(sender is Button btn) || !(btn.Tag is CellChekLineVm vm) || vm.Patient == null)
                return;
            await OpenCellChekPatientAsync(vm, imgId: null);
        }

        private async void CellChekOpenPicture_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button btn) || !(btn.Tag is CellChekLineVm vm) || vm.Patient == null || vm.Picture == null)
                return;
            // Opening a single picture also needs the line's picture, whose ImgId selects it.
            await OpenCellChekPatientAsync(vm, imgId: vm.Picture.ImgId);
        }

        /// <summary>
        /// Opens the patient, or one picture, in DradeZa's order tab.
        /// </summary>
        private async Task OpenCellChekPatientAsync(CellChekLineVm vm, Guid? imgId)
        {
            try
            {
                var patient = vm.Patient;
                App.logger.LogError("CellChek.Config", "Menu: clicked Open for patient " + (patient.LastName ?? "") + ", " + (patient.FirstName ?? "")
                    + (imgId != null ? ", picture " + imgId.ToString() : ", whole patient")
                    + " (" + (patient.Pictures.Count > 0 ? CellChekBrowsePage.CombinedStatus(patient).ToString() : "no pictures, exam report only") + ")");

                try
                {
                    Guid? pictureId = imgId;
                    // Opening the whole patient picks the patient's primary picture. If there is
                    // none, the report opens if the line has one; otherwise only the status
                    // changes.
                    if (pictureId == null)
                    {
                        // No picture chosen means whichever of his pictures still needs something.
                        pictureId = CellChekBrowsePage.PrimaryPictureId(patient);
                        if (pictureId == null)
                        {
                            // Nothing to send but the report: open the report itself.
                            if (vm.Report != null)
                            {
                                CellChekConnectorService.Instance.OpenCellChekReport(vm.Report.Key);
                                return;
                            }
                            using (App.EnterUiSection("ConfigPage.CellChek.OpenNoPrimary"))
                            {
                                txtCellChekBrowseStatus.Text = "This exam is already in DradeZa — its images opened in a new tab.";
                            }
                            PublishCellChekPictureState(patient);
                            return;
                        }
                    }

                    // A picture id that is not in this patient's list is searched for among the
                    // open order tabs, up to 100 times 50 ms (about 5 seconds). A tab that is
                    // found flashes the accent brush for 250 ms, unless it already has that
                    // colour.
                    var picture = patient.Pictures.FirstOrDefault(p => p.ImgId == pictureId);
                    if (picture == null)
                    {
                        ImageQueryTab tab = null;
                        for (int attempt = 0; attempt < 100 && tab == null; attempt++)
                        {
                            tab = DradeZa.FindCellChekPictureTab(pictureId);
                            if (tab == null) await System.Threading.Tasks.Task.Delay(50);
                        }
                        if (tab != null && Application.Current.Resources.TryGetValue("ButtonBackgroundAccent", out object accent) && accent is Brush brush)
                        {
                            var hilite = tab.Background as SolidColorBrush;
                            var target = brush as SolidColorBrush;
                            if (hilite == null || target == null || hilite.Color != target.Color)
                            {
                                tab.Background = brush;
                                await System.Threading.Tasks.Task.Delay(250);
                                tab.Background = hilite;
                            }
                        }
                        using (App.EnterUiSection("ConfigPage.CellChek.OpenNotSent"))
                        {
                            txtCellChekBrowseStatus.Text = tab != null
                                ? "This picture is already in DradeZa."
                                : "Nothing is ready for that picture yet.";
                        }
                        PublishCellChekPictureState(patient);
                        return;
                    }

                    var snapshot = CellChekConnectorService.Instance.SnapshotState();
                    // When the picture can't be loaded locally right now, the picture line first
                    // asks the host for the patient's details. On success the cache is dropped; a
                    // known accession triggers a resend of the analysis, and otherwise the
                    // picture's records are checked in the cloud.
                    if (!CellChekBrowsePage.TryLoadNow(App.oCellChekDbCon, snapshot, pictureId.Value, out var expectedFileName))
                    {
                        if (vm.Picture != null)
                        {
                            var browsePicture = vm.Picture;
                            browsePicture.Status = CellChekPictureStatus.WaitingForCloudStatus;
                            PublishCellChekPictureState(patient);
                            UpdateCellChekListStatus(true);
                            var (detailsOk, detailsSay) = await ContactCellChekHostAsync(() =>
                                App.oCloudAPI.RequestPatientDetails(patient.LastName, patient.FirstName, patient.DateOfBirth));
                            if (!detailsOk)
                            {
                                browsePicture.Status = CellChekPictureStatus.CloudQueryFailed;
                                browsePicture.StatusDetail = detailsSay;
                                PublishCellChekPictureState(patient);
                                UpdateCellChekListStatus(false);
                                return;
                            }
                            PictureStatus.Invalidate(patient.LastName, patient.FirstName, patient.DateOfBirth);
                            browsePicture.UploadStalled = false;
                            if (PictureStatus.TryGetAccession(browsePicture.Mrn, browsePicture.ExamDate, out _))
                            {
                                CellChekConnectorService.Instance.TryResendCellChekAnalysis(PictureStatus.ExpectedCellChekLocalFileName(browsePicture.Mrn, browsePicture.ExamDate, browsePicture.Eye), browsePicture.Key);
                                UpdateCellChekListStatus(false);
                                return;
                            }
                            browsePicture.Status = CellChekPictureStatus.NotInPacs;
                            PublishCellChekPictureState(patient);
                            try
                            {
                                var cloudPage = CellChekBrowsePage.CheckPictureRecordsInCloud(App.oCloudAPI, patient, new[] { browsePicture });
                                if (cloudPage.Pictures[0].Status != CellChekPictureStatus.NotInPacs)
                                {
                                    browsePicture.Status = cloudPage.Pictures[0].Status;
                                    browsePicture.StatusDetail = cloudPage.Pictures[0].StatusDetail;
                                    PublishCellChekPictureState(patient);
                                    UpdateCellChekListStatus(false);
                                    return;
                                }
                                if (PictureStatus.TryGetAccession(browsePicture.Mrn, browsePicture.ExamDate, out _))
                                {
                                    CellChekConnectorService.Instance.TryResendCellChekAnalysis(PictureStatus.ExpectedCellChekLocalFileName(browsePicture.Mrn, browsePicture.ExamDate, browsePicture.Eye), browsePicture.Key);
                                    UpdateCellChekListStatus(false);
                                    return;
                                }
                            }
                            catch (Exception cloudEx)
                            {
                                App.logger.LogError("ConfigPage.CellChek.OpenBeforeReady.CloudCheck", cloudEx);
                                browsePicture.Status = CellChekPictureStatus.CloudQueryFailed;
                                browsePicture.StatusDetail = cloudEx.Message;
                                PublishCellChekPictureState(patient);
                                UpdateCellChekListStatus(false);
                                return;
                            }
                        }
                        // A cloud open needs a snapshot; without one the status says whether the
                        // switch or CellChek itself is the reason.
                        if (snapshot.Version < 0)
                        {
                            using (App.EnterUiSection("ConfigPage.CellChek.OpenNoSnapshot"))
                            {
                                txtCellChekBrowseStatus.Text = App.aCellChekConnectorEnabled
                                    ? "CellChek has not reported its current database yet. Open CellChek, then press Find again."
                                    : "Turn on 'Watch CellChek on this PC' above to open exams from CellChek.";
                            }
                            PublishCellChekPictureState(patient);
                            return;
                        }
                        // Falls back to finding and opening the picture through the cloud, with
                        // its progress messages shown in the status line.
                        await OpenCellChekCloudPatientAsync(patient.PatientId, pictureId, msg =>
                        {
                            using (App.EnterUiSection("ConfigPage.CellChek.OpenCloudStatus"))
                            {
                                txtCellChekBrowseStatus.Text = msg;
                            }
                        });
                        PublishCellChekPictureState(patient);
                        return;
                    }

                    if (vm.Picture != null)
                    {
                        // A picture line shows "Opening…" while the connector makes sure the
                        // picture is in the image store. If that throws, the line is marked failed
                        // and the exception goes on to the outer catch.
                        vm.Picture.ManualSend = new CellChekManualSend { State = CellChekManualSendState.Sending, Text = "Opening…" };
                        PublishCellChekPictureState(patient);
                    }
                    ManualOpenResult result;
                    try
                    {
                        result = await CellChekConnectorService.Instance.EnsurePictureInImageAnythingAsync(pictureId.Value, expectedFileName);
                    }
                    catch
                    {
                        if (vm.Picture != null)
                        {
                            vm.Picture.ManualSend = new CellChekManualSend { State = CellChekManualSendState.Failed, Text = "Couldn't open it just now" };
                            PublishCellChekPictureState(patient);
                        }
                        throw;
                    }
                    // NoSnapshot clears the line's manual state rather than marking it failed. Any
                    // other result is recorded as Done or Failed, with the connector's description
                    // in the status line.
                    if (result == ManualOpenResult.NoSnapshot)
                    {
                        using (App.EnterUiSection("ConfigPage.CellChek.OpenNoSnapshot"))
                        {
                            txtCellChekBrowseStatus.Text = App.aCellChekConnectorEnabled
                                ? "CellChek has not reported its current database yet. Open CellChek, then press Find again."
                                : "Turn on 'Watch CellChek on this PC' above to open exams from CellChek.";
                        }
                        if (vm.Picture != null)
                        {
                            vm.Picture.ManualSend = null;
                            PublishCellChekPictureState(patient);
                        }
                    }
                    else
                    {
                        if (vm.Picture != null)
                        {
                            vm.Picture.StatusDetail = result == ManualOpenResult.Failed
                                ? "Couldn't open it just now"
                                : "Already in DradeZa — its order tab is open.";
                            vm.Picture.ManualSend = new CellChekManualSend
                            {
                                State = result == ManualOpenResult.Failed ? CellChekManualSendState.Failed : CellChekManualSendState.Done,
                                Text = result == ManualOpenResult.Failed ? "Couldn't open it just now" : "Opened"
                            };
                        }
                        using (App.EnterUiSection("ConfigPage.CellChek.OpenFinal"))
                        {
                            txtCellChekBrowseStatus.Text = CellChekConnectorService.DescribeManualOpenResult(result);
                        }
                        PublishCellChekPictureState(patient);
                    }
                }
                finally
                {
                    // Rebuilds the status line from the page counts on every exit, early returns
                    // included.
                    UpdateCellChekListStatus(false);
                }
            }
            catch (Exception ex)
            {
                using (App.EnterUiSection("ConfigPage.CellChek.OpenFail"))
                {
                    // The message is shown in the status line, stored on the line's StatusDetail
                    // and logged; the exception goes no further.
                    txtCellChekBrowseStatus.Text = "Open failed: " + ex.Message + ". No patient or picture moved to another tab.";
                }
                vm.StatusDetail = ex.Message;
                App.logger.LogError("ConfigPage.CellChek.Open", ex);
            }
        }

        private async Task OpenCellChekCloudPatientAsync(Guid patientId, Guid? imgId, Action<string> say)
        {
            // If the picture's order tab is already open, or appears within about 5 seconds (100 ×
            // 50 ms), nothing is requested.
            if (imgId != null)
            {
                ImageQueryTab tab = null;
                for (int attempt = 0; attempt < 100 && tab == null; attempt++)
                {
                    tab = DradeZa.FindCellChekPictureTab(imgId);
                    if (tab == null) await System.Threading.Tasks.Task.Delay(50);
                }
                if (tab != null)
                {
                    say("This picture is already downloaded into DradeZa; its order tab is open.");
                    return;
                }
            }

            await System.Threading.Tasks.Task.Run(() =>
            {
                // The order name is "CellChek " plus the first 8 of the 32 hex digits of the
                // patient id in "N" form, so an id starting 1234abcd gives "CellChek 1234abcd".
                // The polling loop below rebuilds the same name to find the result.
                string orderName = "CellChek " + patientId.ToString("N").Substring(0, 8);
                var patient = App.oCloudAPI.PatientRead(patientId, App.aCloudInstancesWithoutHistory ?? new List<SourcePacsInstance>(), abt_guicd: App.aCloudGuid);
                // The patient read from the cloud keeps only the single new order, whose message
                // carries the order name.
                patient.orders.Clear();
                var study = new velbeZa_dev.Order
                {
                    firstName = "test",
                    insuranceCarrier = "AlmostFinished",
                    patientLocationNurseStation = "ZYT",
                    nwAction = "NW",
                    orderType = "Radiology",
                    orderedBy = "orders@clinic.example",
                    visitNumber = "ASDF123",
                    timeOrderPlaced = DateTime.Now.ToString(Const.CloudDbDatetimeFormat),
                    message = orderName,
                    orderingLocationFacility = "Test"
                };
                patient.orders.Add(study);
                query cQuery = new query
                {
                    patient = patient,
                    abt_guicd = App.aCloudGuid,
                    aETitle = App.oCloudAPI.AeTitle,
                    hostInstanceName = CellChekConnectorService.Instance.HostInstanceName,
                    ips = App.aCloudInstancesWithoutHistory ?? new List<SourcePacsInstance>(),
                    studyInstanceUidsToQuery = new List<string> { ImportDate.ParseDateTime(study.timeOrderPlaced).ToString() }
                };
                // The server query is only started here and is not awaited; the loop below polls
                // for its outcome.
                App.oCloudAPI.StartStudyQueryFromServerPacsAsync(cQuery);
            });

            say("Looking for the picture in CellChek…");
            CellChekBrowsePatient match = null;
            // Polls up to 100 times with 3-second pauses (about five minutes). It stops early once
            // the match has the wanted picture, or any picture when none was named, and it gives
            // up on the first lookup error.
            for (int attempt = 0; attempt < 100; attempt++)
            {
                string orderName = "CellChek " + patientId.ToString("N").Substring(0, 8);
                match = null;
                try
                {
                    match = CellChekBrowsePage.FindPatientByOrderForName(App.oCloudAPI, patientId, orderName);
                }
                catch (Exception ex)
                {
                    App.logger.LogError("ConfigPage.CellChek.OpenByOrderForName", ex);
                    break;
                }
                if (match != null && ((imgId == null && match.Pictures.Count > 0) || (imgId != null && match.Pictures.Any(p => p.ImgId == imgId))))
                    break;
                await System.Threading.Tasks.Task.Delay(3000);
            }
            // Without a picture id the primary picture is used; with one, the matching picture of
            // the found patient.
            CellChekBrowsePicture picture = (imgId == null || match == null)
                ? CellChekBrowsePage.PrimaryPicture(match)
                : match.Pictures.FirstOrDefault(p => p.ImgId == imgId);
            if (match == null || picture == null)
            {
                say("No patient with that CellChek order showed up in the PACS query cache. If the other PC just came back online, try Open again.");
                return;
            }
            // The found patient's row is updated before the picture opens.
            UpdateCellChekBrowseRow(match);
            await OpenCellChekPictureFromCloudAsync(match, picture);
        }
        #endregion

        #region Keratograph reports

        private void KeratographConfigSection_Loaded(object sender, RoutedEventArgs e)
        {
            using (App.EnterUiSection("ConfigPage.KeratographTab.Hydrate"))
            {
                // mKeratographHydrating is true only while the saved settings are written into the
                // toggle and the period combo.
                mKeratographHydrating = true;
                toggleKeratographConnector.IsOn = App.aKeratographConnectorEnabled;
                cmbKeratographBackfillWindow.SelectedIndex = KeratographCard.WindowIndexOf(App.aKeratographBackfillWindow);
                mKeratographHydrating = false;
            }
            // The 2-second timer is created once and restarted on every load, and the Unloaded
            // handler stops it.
            if (mKeratographTimer == null)
            {
                mKeratographTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                mKeratographTimer.Tick += KeratographTimer_Tick;
            }
            mKeratographTimer.Start();
            RefreshKeratographUi();
        }

        private void KeratographConfigSection_Unloaded(object sender, RoutedEventArgs e)
        {
            mKeratographTimer?.Stop();
        }

        private void KeratographConfigPanel_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The rows are laid out again only when the width crosses KeratographNarrowPanelWidth,
            // not on every resize.
            bool narrow = e.NewSize.Width < KeratographNarrowPanelWidth;
            if (mKeratographRowsNarrow == narrow) return;
            mKeratographRowsNarrow = narrow;
            LayoutKeratographRow(gridKeratographDatabaseRow, txtKeratographDatabaseNote, narrow, 1, new Thickness(0, 0, 16, 0));
            LayoutKeratographRow(gridKeratographNewRow, txtKeratographStateNote, narrow, 2, new Thickness(0));
            LayoutKeratographRow(gridKeratographOlderRow, panelKeratographOlderChoice, narrow, 1, new Thickness(0, 0, 16, 0));
            LayoutKeratographRow(gridKeratographPrintRow, txtKeratographPrintNote, narrow, 1, new Thickness(0, 0, 16, 0));
            LayoutKeratographRow(gridKeratographMapsRow, txtKeratographExportNote, narrow, 1, new Thickness(0, 0, 16, 0));
        }

        /// <summary>
        /// Wide layout: columns of 180, 300 and star, with the note in row 0, column 2, spanning
        /// wideSpan columns. Narrow layout: columns of 140, star and 0, with the note moved below
        /// into row 1, column 1, spanning 2 columns, and padding added above and below the row.
        /// </summary>
        private static void LayoutKeratographRow(Grid row, FrameworkElement note, bool narrow, int wideSpan, Thickness wideMargin)
        {
            row.ColumnDefinitions[0].Width = new GridLength(narrow ? 140 : 180);
            row.ColumnDefinitions[1].Width = narrow ? new GridLength(1, GridUnitType.Star) : new GridLength(300);
            row.ColumnDefinitions[2].Width = narrow ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
            row.Padding = narrow ? new Thickness(0, 10, 0, 10) : new Thickness(0);
            Grid.SetRow(note, narrow ? 1 : 0);
            Grid.SetColumn(note, narrow ? 1 : 2);
            Grid.SetColumnSpan(note, narrow ? 2 : wideSpan);
            note.Margin = narrow ? new Thickness(0, 4, 16, 0) : wideMargin;
        }

        private void KeratographTimer_Tick(object sender, object e)
        {
            // While the app window is hidden, ticks skip the refresh but the timer keeps running.
            if (!IsAppWindowVisible()) return;
            RefreshKeratographUi();
        }

        #endregion
    }
}
