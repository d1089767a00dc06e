/*
 * Loads the EyeSuite patient list for the configuration page, checks whether HEYEX rows are
 * already in the cloud, and looks for the HEYEX server. RunEyeSuiteListAsync lets one list load
 * run at a time: a visible request that arrives during a load is kept as a single pending request
 * and replayed after it. RunEyeSuiteListOnceAsync builds a query from the shared window, filter
 * and search fields, asks the connector service for a page, then rebuilds or merges the patient
 * rows and starts a background cloud check for the rows that need one. Page generation counters
 * let late cloud-check results be dropped once the list has been rebuilt. FindHeyexServerAsync
 * refuses to overlap with itself or other HEYEX actions and gives each run its own cancellation
 * source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Core;
using Windows.Storage;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.Popups;
using Windows.UI.Text;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Navigation;
using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.Heidelberg;
using AlbeRo.Classes;
using Newtonsoft.Json;

namespace AlbeRo
{
    /// <summary>
    /// IA Receiver App's Configure page
    /// </summary>
    public sealed partial class ConfigPage : Page
    {
        private async Task RunEyeSuiteListAsync(int pageIndex, EyeSuiteListMode mode)
        {
            // Nothing can load until the search box exists and the table has been wired, so early
            // calls are dropped rather than queued.
            if (txtEyeSuiteSearch == null || !mEyeSuiteTableWired)
            {
                return;
            }

            if (mEyeSuiteBrowseInFlight)
            {
                // Only visible requests are remembered, and a newer one overwrites an older one,
                // so just the latest mode and page survive; quiet background refreshes that arrive
                // mid-load are discarded.
                if (mode != EyeSuiteListMode.Quiet)
                {
                    mEyeSuitePendingMode = mode;
                    mEyeSuitePendingPage = pageIndex;
                }

                return;
            }

            await RunEyeSuiteListOnceAsync(pageIndex, mode);
            // Pending state is cleared before each replay, so a request arriving during that
            // replay queues again and the loop keeps going until none is left.
            while (mEyeSuitePendingMode.HasValue && !mEyeSuiteBrowseInFlight)
            {
                EyeSuiteListMode pendingMode = mEyeSuitePendingMode.Value;
                int pendingPage = mEyeSuitePendingPage;
                mEyeSuitePendingMode = null;
                await RunEyeSuiteListOnceAsync(pendingPage, pendingMode);
            }
        }

        private async Task RunEyeSuiteListOnceAsync(int pageIndex, EyeSuiteListMode mode)
        {
            bool quiet = mode == EyeSuiteListMode.Quiet;
            // A negative page index is clamped, e.g. -1 becomes page 0.
            var query = new EyeSuiteBrowseQuery
            {
                Window = mEyeSuiteWindow,
                Filter = mEyeSuiteFilter,
                Search = txtEyeSuiteSearch.Text,
                PageIndex = ((pageIndex >= 0) ? pageIndex : 0)
            };
            string text = OptosVisitScopeWords(mEyeSuiteWindow);
            // A filter of 0 adds nothing; any other filter adds its label in lower case inside
            // parentheses.
            string text2 = ((mEyeSuiteFilter != 0) ? (" (" + LORVIDEX.Core.EyeSuite.Connector.EyeSuiteBrowse.FilterLabel(mEyeSuiteFilter).ToLowerInvariant() + ")") : string.Empty);
            string text3 = (string.IsNullOrWhiteSpace(query.Search) ? string.Empty : (" for \"" + query.Search.Trim() + "\""));
            // For example, the visit-scope words, then " (label)" when filtered, then for "smith"
            // when the search box holds " smith ".
            string scopeWords = text + text2 + text3;
            // These flags are set before the first await, so a call that arrives during the load
            // sees it as in flight.
            mEyeSuiteBrowseInFlight = true;
            mEyeSuiteBrowseQuiet = quiet;
            mEyeSuiteListLoadedOnce = true;
            mEyeSuiteReloadUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            // A visible load resets the deferred-reload state, cancels the cloud checks still
            // running for the old page, and disables paging; a quiet load leaves the current rows
            // and controls alone so a background refresh does not flicker.
            if (!quiet)
            {
                mEyeSuiteReloadWanted = false;
                mEyeSuiteDeferredSinceUtcTicks = 0L;
                if (mEyeSuitePageCts != null)
                {
                    mEyeSuitePageCts.Cancel();
                    // Nulling the source makes the later check code create a fresh one for the new
                    // page.
                    mEyeSuitePageCts = null;
                }

                mEyeSuiteCheckingPatients.Clear();
                UpdateEyeSuiteBrowseEnabled();
                btnEyeSuitePrevPage.IsEnabled = false;
                btnEyeSuiteNextPage.IsEnabled = false;
                txtEyeSuiteBrowseStatus.Text = "Loading…";
            }

            try
            {
                try
                {
                    EyeSuiteBrowseResult eyeSuiteBrowseResult = await InUiSection("ConfigPage.EyeSuite.List", () => AlbeRo.Classes.EyeSuiteConnectorService.Instance.BrowseAsync(query));
                    using (App.EnterUiSection(quiet ? "ConfigPage.EyeSuite.ListUpdate" : "ConfigPage.EyeSuite.ListShow"))
                    {
                        if (!eyeSuiteBrowseResult.Ok)
                        {
                            // A failed quiet refresh keeps the rows already shown and only reports
                            // the failure in the status line.
                            if (quiet && mEyeSuitePatients.Count > 0)
                            {
                                txtEyeSuiteBrowseStatus.Text = eyeSuiteBrowseResult.FailureSentence;
                                mEyeSuiteReloadWanted = false;
                                return;
                            }

                            // Raising the generation makes any cloud check still running for the
                            // old rows ignore its results; version -1 marks the list as not
                            // loaded.
                            mEyeSuitePageGeneration++;
                            mEyeSuitePatients.Clear();
                            mEyeSuiteLoadedVersion = -1;
                            txtEyeSuitePage.Text = string.Empty;
                            txtEyeSuiteBrowseStatus.Text = eyeSuiteBrowseResult.FailureSentence;
                            return;
                        }

                        EyeSuiteBrowsePage page = eyeSuiteBrowseResult.Page;
                        IReadOnlyDictionary<string, EyeSuiteManualSend> reuse = AlbeRo.Classes.EyeSuiteConnectorService.Instance.GetManualSendStates();
                        string name = AlbeRo.Classes.EyeSuiteConnectorService.Instance.TableDeviceName;
                        long utcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                        var checkNow = new System.Collections.Generic.List<EyeSuiteBrowsePatient>();
                        bool lazyPatientCheck;
                        if (quiet)
                        {
                            // When the patient order changed and the pointer is over the list, the
                            // merge is put off; the first deferral stamps the time, and later
                            // quiet loads return early until EyeSuiteMaxDeferUnderPointer has
                            // passed, after which the merge goes ahead even under the pointer.
                            if (!SamePatientOrder(page) && mEyeSuitePointerOverList)
                            {
                                if (mEyeSuiteDeferredSinceUtcTicks == 0L)
                                {
                                    mEyeSuiteDeferredSinceUtcTicks = utcTicks;
                                }

                                if (utcTicks - mEyeSuiteDeferredSinceUtcTicks < EyeSuiteMaxDeferUnderPointer.Ticks)
                                {
                                    return;
                                }
                            }

                            mEyeSuiteDeferredSinceUtcTicks = 0L;
                            mEyeSuiteReloadWanted = false;
                            // The merge fills checkNow itself, and its checks are never lazy.
                            MergeEyeSuitePage(page, eyeSuiteBrowseResult, reuse, name, utcTicks, checkNow);
                            lazyPatientCheck = false;
                        }
                        else
                        {
                            // A full rebuild queues a patient for checking when the mode is
                            // Refresh or when ApplyKnownEyeSuiteCloud returns false.
                            mEyeSuitePageGeneration++;
                            mEyeSuitePatients.Clear();
                            foreach (EyeSuiteBrowsePatient patient in page.Patients)
                            {
                                bool flag = ApplyKnownEyeSuiteCloud(patient, name, utcTicks);
                                mEyeSuitePatients.Add(BuildEyeSuitePatient(patient, eyeSuiteBrowseResult, reuse));
                                if (mode == ConfigPage.EyeSuiteListMode.Refresh || !flag)
                                {
                                    checkNow.Add(patient);
                                }
                            }

                            lazyPatientCheck = mode != ConfigPage.EyeSuiteListMode.Refresh;
                        }

                        mEyeSuitePageIndex = page.PageIndex;
                        mEyeSuiteLoadedVersion = eyeSuiteBrowseResult.Version;
                        mEyeSuiteStaleSentence = eyeSuiteBrowseResult.StaleSentence;
                        // The zero-based index is shown from one, e.g. index 2 of 5 pages reads
                        // "Page 3 of 5"; a single page shows no text.
                        txtEyeSuitePage.Text = ((page.PageCount > 1) ? ("Page " + (page.PageIndex + 1).ToString(System.Globalization.CultureInfo.CurrentCulture) + " of " + page.PageCount.ToString(System.Globalization.CultureInfo.CurrentCulture)) : string.Empty);
                        btnEyeSuitePrevPage.IsEnabled = page.HasPrevious;
                        btnEyeSuiteNextPage.IsEnabled = page.HasNext;
                        // For example, 1 patient with 3 printouts and no photos gives "1 patient,
                        // 3 printouts " followed by the scope words and a period; zero patients
                        // gives "No EyeSuite visual fields " followed by the scope words.
                        mEyeSuiteLastScope = ((page.TotalPatients != 0) ? (page.TotalPatients.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + ((page.TotalPatients == 1) ? " patient, " : " patients, ") + page.TotalUnits.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + ((page.TotalUnits == 1) ? " printout " : " printouts ") + ((page.TotalPhotos > 0) ? ("and " + page.TotalPhotos.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + ((page.TotalPhotos == 1) ? " photo " : " photos ")) : string.Empty) + scopeWords + ".") : ("No EyeSuite visual fields " + scopeWords + "."));
                        if (checkNow.Count > 0)
                        {
                            // An existing source is reused, so quiet merges share a token with
                            // checks already running; after a visible load it was nulled above, so
                            // a new one is made.
                            if (mEyeSuitePageCts == null)
                            {
                                mEyeSuitePageCts = new CancellationTokenSource();
                            }

                            // Not awaited: the check runs in the background and uses the
                            // generation to tell whether the rows it updates are still current.
                            RunEyeSuiteCloudCheckAsync(checkNow, mEyeSuitePageGeneration, lazyPatientCheck, mEyeSuitePageCts.Token);
                        }

                        // The status reports checking while earlier checks are still counted or
                        // new ones have just been started.
                        UpdateEyeSuiteListStatus(mEyeSuiteChecksInFlight > 0 || checkNow.Count > 0);
                    }
                }
                catch (Exception ex)
                {
                    // Only the status line reports the error; the finally block still clears the
                    // in-flight flags.
                    txtEyeSuiteBrowseStatus.Text = "Listing failed (" + ex.GetType().Name + "). Send support log if it repeats.";
                }
            }
            finally
            {
                // Clearing the flag here is what lets the replay loop in RunEyeSuiteListAsync run
                // a pending request.
                mEyeSuiteBrowseInFlight = false;
                mEyeSuiteBrowseQuiet = false;
                UpdateEyeSuiteBrowseEnabled();
            }
        }

        /// <summary>
        /// Runs the table gate and logs any exception to telemetry instead of passing it to the
        /// caller.
        /// </summary>
        private async Task RefreshEyeSuiteTableAsync()
        {
            try
            {
                await RunEyeSuiteTableGateSafelyAsync();
            }
            catch (Exception exception)
            {
                App.LogTelemetry("EyeSuite table refresh failed", exception, null, null);
            }
        }

        private async Task RunHeyexCloudCheckAsync(int generation, IReadOnlyList<HeyexBrowseRow> rows, bool quiet)
        {
            Dictionary<HeyexBrowseRow, HeyexRowVm> byRow;
            using (App.EnterUiSection("ConfigPage.Heyex.CloudCheck"))
            {
                // Each row object may belong to only one view model, since ToDictionary throws on
                // a duplicate key.
                byRow = mHeyexRows
                    .Where(vm => vm.Row != null)
                    .ToDictionary(vm => vm.Row, vm => vm);
                foreach (HeyexRowVm heyexRowVm in mHeyexRows.Where(vm => vm.Row != null && !vm.Row.AlreadyImported))
                {
                    // A quiet check keeps any presence already known; only Unknown or Checking
                    // rows, or every non-imported row on a visible check, are shown as Checking.
                    if (!quiet || heyexRowVm.Row.CloudPresence == HeyexCloudPresence.Unknown || heyexRowVm.Row.CloudPresence == HeyexCloudPresence.Checking)
                    {
                        heyexRowVm.Row.CloudPresence = HeyexCloudPresence.Checking;
                        heyexRowVm.StatusText = DescribeHeyexInDradeZa(heyexRowVm.Row);
                    }
                }
            }

            // Progress captures the current synchronization context when it is created, so updates
            // are posted back to it; an update that arrives after the generation has changed is
            // dropped.
            var progress = new Progress<HeyexBrowseRow>(updated =>
            {
                if (generation != mHeyexPageGeneration) return;
                HeyexRowVm match;
                if (byRow.TryGetValue(updated, out match))
                {
                    ApplyHeyexCloud(match);
                }
            });

            try
            {
                // Errors from the resolver are swallowed, and the rows keep whatever state they
                // reached.
                await InUiSection("ConfigPage.Heyex.CloudCheck", () => HeyexConnectorService.Instance.ResolveCloudPresenceAsync(rows, progress));
            }
            catch (Exception)
            {
            }

            // Status and selection controls are refreshed only if the page was not rebuilt during
            // the check.
            if (generation == mHeyexPageGeneration)
            {
                UpdateHeyexListStatus(false);
                UpdateHeyexSelectionControls();
            }
        }

        private async Task FindHeyexServerAsync(bool automatic)
        {
            // The search does not start while another search, a use action or the folder picker is
            // active, or before the button exists.
            if (mHeyexFindInFlight || mHeyexUseInFlight || mHeyexPickerActive || btnFindHeyexServer == null)
            {
                return;
            }

            mHeyexFindInFlight = true;
            mHeyexFindRerunWanted = false;
            mHeyexFindCancelRequested = false;
            btnFindHeyexServer.IsEnabled = false;
            // The found list is bound to its collection once, on the first search.
            if (listHeyexFound != null && listHeyexFound.ItemsSource == null)
            {
                listHeyexFound.ItemsSource = mHeyexFound;
            }

            mHeyexFound.Clear();
            listHeyexFound.Visibility = Visibility.Collapsed;
            // An automatic search tries the listed server names; a manual one scans the network.
            txtHeyexFindStatus.Text = (automatic ? ("Looking for the HEYEX server by name (" + string.Join(", ", LORVIDEX.Core.Heidelberg.HeyexServerDiscovery.AutomaticServerNames) + ")… You can also press Choose HEYEX folder.") : "Looking for the HEYEX server on this PC's network (up to a minute)…");
            // The source is stored in a field so a cancel request from elsewhere can reach this
            // run.
            var cancel = new CancellationTokenSource();
            mHeyexFindCancel = cancel;
            bool cancelled = false;
            try
            {
                try
                {
                    HeyexServerFindResult result = await InUiSection("ConfigPage.Heyex.Find", () => FindHeyexServers(automatic, cancel));
                    using (App.EnterUiSection("ConfigPage.Heyex.FindShow"))
                    {
                        // Either the cancel flag or the token marks the run as cancelled, and the
                        // result is then thrown away; an automatic run also resets the shared
                        // automatic-find timestamp.
                        if (mHeyexFindCancelRequested || cancel.IsCancellationRequested)
                        {
                            cancelled = true;
                            txtHeyexFindStatus.Text = string.Empty;
                            if (automatic)
                            {
                                Volatile.Write(ref sHeyexAutoFindUtcTicks, 0L);
                            }
                        }
                        else
                        {
                            ShowHeyexFound(result);
                        }
                    }
                }
                catch (Exception ex)
                {
                    txtHeyexFindStatus.Text = "Finding the HEYEX server failed (" + ex.GetType().Name + "). Press Choose HEYEX folder and pick it yourself.";
                }
            }
            finally
            {
                // The field is cleared only if it still holds this run's source, so a newer run's
                // source is not lost.
                if (mHeyexFindCancel == cancel)
                {
                    mHeyexFindCancel = null;
                }

                cancel.Dispose();
                btnFindHeyexServer.IsEnabled = true;
                mHeyexFindInFlight = false;
            }

            // The rerun happens after the finally block, when the in-flight flag and button are
            // already reset.
            if (cancelled && mHeyexFindRerunWanted)
            {
                await AutoFindHeyexServerAsync();
            }
        }
    }
}
