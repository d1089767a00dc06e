// The CellChek table of the settings page. The members that stand as they are in
// AlbeRo/ConfigPage.xaml.cs (another version of this table, out of the build: see the exclude
// note) are carried here; the list itself is LoadCellChekPageAsync (LORVIDEX.Shared/AlbeRo.Core),
// read from CellChekConnectorService.BrowseAsync.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlbeRo.Classes;
using LORVIDEX.Core.Garvilia;
using LORVIDEX.Core.OptosAdvance;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace AlbeRo
{
    public sealed partial class ConfigPage : Page
    {
        #region CellChek tab

        private void ClearCellChekRows(string sentence)
        {
            using (App.EnterUiSection("ConfigPage.CellChek.ListClear"))
            {
                if (mCellChekPageCts != null)
                {
                    mCellChekPageCts.Cancel();
                    mCellChekPageCts = null;
                }
                mCellChekPageGeneration++;
                mCellChekPatients.Clear();
                mCellChekRecheckDue.Clear();
                mCellChekListLoadedOnce = false;
                mCellChekReloadWanted = false;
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
            if (!App.aCellChekConnectorEnabled)
                return "Turn on 'Watch CellChek on this PC' above to fill this table.";
            if (!CellChekConnectorService.IsRunningIfCreated)
                return "Fills once DradeZa has read CellChek's database (see the line above).";
            return "Loading CellChek's list…";
        }

        /// <summary>Leaving for another tab: the page checks stop here.</summary>
        private void UnwireCellChekChecks()
        {
            mCellChekPageCts?.Cancel();
        }

        /// <summary>The period buttons.</summary>
        private IEnumerable<Button> CellChekWindowButtons()
        {
            return new[] { btnCellChekWindowToday, btnCellChekWindow7d, btnCellChekWindow30d, btnCellChekWindowAll };
        }

        private void ApplyCellChekWindowButtons()
        {
            if (btnCellChekWindowToday == null) return;
            string window = OptosAdvanceBrowse.WindowTag(mCellChekWindow);
            foreach (Button button in CellChekWindowButtons())
            {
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
            if (btnCellChekSearch == null) return;
            bool snapshotReady = CellChekConnectorService.Instance.SnapshotVersion >= 0;
            bool idle = !mCellChekBrowseInFlight;
            btnCellChekSearch.IsEnabled = snapshotReady && idle;
            btnCellChekRefreshList.IsEnabled = snapshotReady && idle;
            txtCellChekSearch.IsEnabled = snapshotReady;
            cmbCellChekFilter.IsEnabled = snapshotReady && idle;
            foreach (Button button in CellChekWindowButtons()) button.IsEnabled = snapshotReady && idle;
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

        private void CellChekSearch_KeyDown(object sender, Windows.UI.Xaml.Input.KeyRoutedEventArgs e)
        {
            if (e.Key == Windows.System.VirtualKey.Enter)
            {
                e.Handled = true;
                mCellChekQuery = txtCellChekSearch.Text;
                _ = LoadCellChekPageAsync(0);
            }
        }

        private async void CellChekSearch_Click(object sender, RoutedEventArgs e)
        {
            UnwireCellChekChecks();
            mCellChekQuery = txtCellChekSearch.Text;
            await LoadCellChekPageAsync(0);
        }

        private void CellChekShowPictures_Changed(object sender, RoutedEventArgs e)
        {
            mCellChekShowPictures = chkCellChekShowPictures == null || chkCellChekShowPictures.IsChecked == true;
            var visibility = mCellChekShowPictures ? Visibility.Visible : Visibility.Collapsed;
            foreach (var vm in mCellChekPatients) vm.LinesVisibility = visibility;
        }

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
            var shownReports = new HashSet<string>(StringComparer.Ordinal);
            foreach (var picture in patient.Pictures)
            {
                if (reportsByPictureKey == null || !reportsByPictureKey.TryGetValue(picture.Key, out var reportForThisPicture))
                    reportForThisPicture = null;
                if (pendingReport != null && !ReferenceEquals(pendingReport, reportForThisPicture) && shownReports.Add(pendingReport.Key))
                {
                    vm.Lines.Add(BuildCellChekReportLine(vm, pendingReport, manual));
                }
                pendingReport = reportForThisPicture;

                if (manual != null && manual.TryGetValue(picture.Key, out var picState))
                    picture.ManualSend = picState;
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
            if (pendingReport != null && shownReports.Add(pendingReport.Key))
            {
                vm.Lines.Add(BuildCellChekReportLine(vm, pendingReport, manual));
            }
            return vm;
        }

        /// <summary>The report's line of an exam.</summary>
        private static CellChekLineVm BuildCellChekReportLine(CellChekPatientVm owner, CellChekReportLine report, IReadOnlyDictionary<string, CellChekManualSend> manual)
        {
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

        /// <summary>Copies the connector's send states onto this screen's lines when its
        /// version has changed. A line that has just become done schedules a cloud
        /// recheck of its patient.</summary>
        private void ApplyCellChekManualStates(CellChekConnectorService service)
        {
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
                        states.TryGetValue(line.Key, out var fresh);
                        var previous = line.ManualSend;
                        if (!SameManualSend(previous, fresh))
                        {
                            line.ManualSend = fresh;
                            changed = true;
                            if (fresh != null && fresh.State == CellChekManualSendState.Done
                                && (previous == null || previous.State != CellChekManualSendState.Done)
                                && vm.Patient.HasUsableIdentity)
                            {
                                OptosAdvanceConnectorService.Instance.InvalidatePersonCloud(vm.Patient.LastName, vm.Patient.FirstName, vm.Patient.DateOfBirth);
                                mCellChekRecheckDue[vm.Patient.Key] = DateTimeOffset.UtcNow.UtcDateTime.Ticks + CellChekRecheckAfterSend.Ticks;
                            }
                        }
                    }
                    if (changed) vm.Refresh();
                }
            }
        }

        private static bool SameManualSend(CellChekManualSend a, CellChekManualSend b)
        {
            if (a == null || b == null) return a == null && b == null;
            return a.State == b.State && string.Equals(a.Text, b.Text, StringComparison.Ordinal);
        }

        /// <summary>Runs the cloud rechecks whose time has come. Skipped, with the entries
        /// kept, while a browse runs.</summary>
        private void RunDueCellChekRechecks()
        {
            if (mCellChekRecheckDue.Count == 0 || mCellChekBrowseInFlight) return;
            long now = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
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
                var token = mCellChekPageCts == null ? CancellationToken.None : mCellChekPageCts.Token;
                _ = RunCellChekCloudCheckAsync(queue, mCellChekPageGeneration, token);
            }
        }

        /// <summary>How long a press of Open waits for DradeZa to find the patient.</summary>
        private static readonly TimeSpan CellChekOpenPatientTimeout = TimeSpan.FromSeconds(20);

        /// <summary>How long after a hand send its patient is looked up in DradeZa again.</summary>
        private static readonly TimeSpan CellChekRecheckAfterSend = TimeSpan.FromMinutes(2);

        /// <summary>The connector's hand-send version last copied onto the lines.</summary>
        private int mCellChekManualVersionSeen = -1;

        /// <summary>
        /// Re-reads whether the table may show (the connector holds a snapshot of CellChek's database and
        /// the cloud says this host is served), then fills, reloads or clears the table accordingly.
        /// </summary>
        private async Task RefreshCellChekTableGateAsync()
        {
            var service = CellChekConnectorService.Instance;
            if (!this.IsLoaded || mCellChekBrowseInFlight) return;
            bool gateOk = service.SnapshotVersion >= 0 && CellChekConnectorService.HostSaysServed(service.CloudLicenseState);
            if (!gateOk)
            {
                if (mCellChekListLoadedOnce || mCellChekReloadWanted || mCellChekRecheckDue.Count > 0)
                    ClearCellChekRows(CellChekWaitingSentence());
                else
                    txtCellChekBrowseStatus.Text = CellChekWaitingSentence();
                UpdateCellChekBrowseEnabled();
                return;
            }
            if (mCellChekListLoadedOnce && mCellChekLoadedVersion != service.SnapshotVersion)
                mCellChekReloadWanted = true;
            if (!mCellChekListLoadedOnce || mCellChekReloadWanted)
                await LoadCellChekPageAsync(mCellChekListLoadedOnce ? mCellChekPageIndex : 0);
            UpdateCellChekBrowseEnabled();
        }

        /// <summary>The card and the table now: the connector's state, the hand sends, the rechecks due,
        /// then the table gate.</summary>
        private async Task RefreshCellChekNowAsync()
        {
            await RefreshCellChekStatus();
            ApplyCellChekManualStates(CellChekConnectorService.Instance);
            RunDueCellChekRechecks();
            await RunCellChekTableGateSafelyAsync();
        }

        /// <summary>Every second while the CellChek section shows: the card, the hand sends and the
        /// rechecks due.</summary>
        private async void CellChekHealthTimer_Tick(object sender, object e)
        {
            if (!IsAppWindowVisible()) return;
            try
            {
                await RefreshCellChekStatus();
                ApplyCellChekManualStates(CellChekConnectorService.Instance);
                RunDueCellChekRechecks();
            }
            catch (Exception ex)
            {
                App.LogTelemetry("CellChek card refresh failed", ex, null, null);
            }
        }

        /// <summary>The page's counts line: sent or already in DradeZa, waiting, held back, with a picture problem.</summary>
        private void UpdateCellChekListStatus(bool checking)
        {
            var allPictures = mCellChekPatients.SelectMany(vm => vm.Patient.Pictures).Where(p => p.HasCellPicture).ToList();
            int sent = allPictures.Count(p => p.Status == CellChekPictureStatus.Sent || p.Status == CellChekPictureStatus.InCloud || p.Status == CellChekPictureStatus.Saving);
            int waiting = allPictures.Count(p => p.Status == CellChekPictureStatus.Waiting);
            int held = allPictures.Count(p => p.Status == CellChekPictureStatus.HeldBack);
            int problems = allPictures.Count(p => p.Status == CellChekPictureStatus.FileProblem || p.Status == CellChekPictureStatus.FileMissing);
            string status = mCellChekLastScope;
            if (allPictures.Count > 0)
            {
                status += " This page: " + sent + " sent or already in DradeZa, " + waiting + " waiting"
                        + (held > 0 ? ", " + held + " held back" : string.Empty)
                        + (problems > 0 ? ", " + problems + " with a picture problem" : string.Empty)
                        + (checking ? " (checking…)." : ".");
            }
            if (!string.IsNullOrEmpty(mCellChekStaleSentence))
            {
                status = status + " " + mCellChekStaleSentence;
            }
            txtCellChekBrowseStatus.Text = status;
        }

        /// <summary>Looks whether each picture of the page is in CellChek's Image folder and shows it on its line.</summary>
        private async Task RunCellChekFileCheckAsync(CellChekBrowsePage page, int generation, CancellationToken ct)
        {
            try
            {
                List<string> names = page.Patients.SelectMany(patient => patient.Pictures)
                    .Where(picture => picture.HasCellPicture && !string.IsNullOrWhiteSpace(picture.FileName))
                    .Select(picture => picture.FileName).ToList();
                if (names.Count == 0) return;
                IReadOnlyDictionary<string, CellChekFileState> states = await CellChekConnectorService.Instance.LookTableFilesAsync(names, ct);
                if (ct.IsCancellationRequested || mCellChekPageGeneration != generation) return;

                using (App.EnterUiSection("ConfigPage.CellChek.ListFileRows"))
                {
                    foreach (var vm in mCellChekPatients)
                    {
                        bool changed = false;
                        foreach (var picture in vm.Patient.Pictures)
                        {
                            if (picture.FileName != null && states.TryGetValue(picture.FileName, out var state) && picture.FileState != state)
                            {
                                picture.FileState = state;
                                changed = true;
                            }
                        }
                        if (changed) vm.Refresh();
                    }
                    UpdateCellChekListStatus(false);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                App.LogTelemetry("CellChek table file check failed", ex, null, null);
            }
        }

        /// <summary>Looks each patient of the page up in DradeZa and shows, picture by picture, what is there.</summary>
        private async Task RunCellChekCloudCheckAsync(IReadOnlyList<CellChekBrowsePatient> patients, int generation, CancellationToken ct)
        {
            var progress = new Progress<CellChekPersonCheck>(check =>
            {
                if (ct.IsCancellationRequested || mCellChekPageGeneration != generation || check == null) return;
                using (App.EnterUiSection("ConfigPage.CellChek.ListCloudRows"))
                {
                    CellChekBrowse.ApplyCloud(check.Patient, check.Facts, CellChekConnectorService.Instance.TableDeviceName);
                    PublishCellChekPictureState(check.Patient);
                    UpdateCellChekListStatus(true);
                }
            });
            try
            {
                await CellChekConnectorService.Instance.CheckTablePeopleAsync(patients, progress, ct);
                if (!ct.IsCancellationRequested && mCellChekPageGeneration == generation)
                    UpdateCellChekListStatus(false);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                App.LogTelemetry("CellChek table cloud check failed", ex, null, null);
            }
        }

        /// <summary>What Open is doing for a patient, on the patient's lines and the table's status line.</summary>
        private void SetCellChekCloudStatus(CellChekBrowsePatient patient, string text)
        {
            if (patient == null) return;
            foreach (CellChekPatientVm vm in mCellChekPatients.Where(p => p.Patient != null && string.Equals(p.Patient.Key, patient.Key, StringComparison.Ordinal)))
            {
                foreach (CellChekLineVm line in vm.Lines)
                    line.StatusDetail = text;
            }
            if (!string.IsNullOrEmpty(text))
                txtCellChekBrowseStatus.Text = text;
        }

        #endregion
    }
}
