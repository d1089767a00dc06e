/*
 * Event handlers for the patient-selection page. They run a search when Enter is pressed, open a
 * clicked patient, filter the results list by a clicked device, and forward the photo and
 * duplicate-review buttons. navigationHelper_LoadState prepares the page: it adjusts the layout,
 * restores saved search fields, then either searches from navigation parameters or restores the
 * quick search, and finally starts the dashboard loaders. The handlers share mPatients, which
 * backs listViewResults.ItemsSource, and StorageMgr.Instance.CurrentPatient, which is set before
 * navigating away. LoadState logs its phase timings as telemetry.
 */
#region using
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.UI;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;

// The Basic Page item template is documented at https://go.microsoft.com/fwlink/?LinkId=234237

using AlbeRo.Classes;
using AlbeRo.Entities;
using AlbeRo.Common;
using Windows.UI.Xaml.Shapes;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.UI.Notifications;
using Windows.UI.Xaml.Media.Imaging;
using System.Windows.Input;
using Newtonsoft.Json.Linq;

using Windows.Storage.FileProperties;
using FellowOakDicom.Imaging;
using System.Threading.Tasks;
using Windows.UI.Xaml.Resources;
using System.Diagnostics;
using static AlbeRo.Classes.ConfigService;
using Windows.UI.Popups;
using Windows.System;
using AlbeRo.Controls;
using Windows.UI.Xaml.Media.Animation;
#endregion

using Key = Windows.System.VirtualKey;

namespace AlbeRo
{
    public sealed partial class SelectPatientPage : Page
    {
        private async void Search_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            // Other keys are ignored, so typing only edits the fields and a search runs only on
            // Enter.
            if (e.Key == Key.Enter)
            {
                await SearchForPatients(true);
            }
        }

        /// <summary>
        /// Entries with no first name or an empty Id open the web app instead of a patient. For
        /// example, an item whose Id is Guid.Empty never reaches StorageMgr.
        /// </summary>
        private async void ListViewResults_ItemClick(object sender, ItemClickEventArgs e)
        {
            var newVal = (Patient)e.ClickedItem;

            if (newVal.Firstname == null || newVal.Id == Guid.Empty)
            {
                await Windows.System.Launcher.LaunchUriAsync(new Uri(App.WebAppUrl));
                return;
            }

            try
            {
                // Loads the stored record by Id. If that returns null, the clicked list item is
                // used as it is, so selection still works from the list data.
                var selectedPatient = await StorageMgr.Instance.GetPatient(newVal.Id, true);
                if (selectedPatient == null)
                {
                    selectedPatient = newVal;
                }

                if (selectedPatient == null || selectedPatient.Id == Guid.Empty)
                {
                    return;
                }

                // CurrentPatient is assigned before NavigateAfterPatientSelected is called.
                StorageMgr.Instance.CurrentPatient = selectedPatient;
                NavigateAfterPatientSelected();
            }
            catch (Exception ex)
            {
                // The same text is used for the dialog body, the telemetry event and both Slack
                // arguments, so all three reports match.
                string errorMsg = "Error loading patient";

                Utils.ShowSimpleDialogAsync("Support has been contacted", errorMsg);

                App.LogTelemetry(errorMsg, ex);
                App.LogSlack(errorMsg, errorMsg, ex);
            }
        }

        /// <summary>
        /// Clicks on anything other than a Device fall through to the empty else branch and change
        /// nothing. A device click clears the quick search and the scope pill, filters the
        /// currently visible patients, re-sorts them and rebinds the list.
        /// </summary>
        private async void btnItemClick(object sender, ItemClickEventArgs e)
        {
            if (e.ClickedItem is Device clickedDevice)
            {
                ForgetQuickSearch();
                ApplyScopePillState(deviceId: null);

                UpdateListViewProgressRing(true, "Filtering " + clickedDevice.Name + " patients...");

                ObservableCollection<Patient> patients = null;

                // The snapshot is taken from mPatients before it is replaced, so the filter works
                // on the list the user was looking at.
                var cachedPatients = SnapshotVisiblePatients(mPatients);
                Stopwatch sw = Stopwatch.StartNew();
                // GetDeviceFilteredCandidateListAsync receives this dictionary and can add its own
                // metrics. elapsedMs and matchCount are written into it afterwards and sent in the
                // same telemetry event.
                var met = new Dictionary<string, double>();

                patients = await this.GetDeviceFilteredCandidateListAsync(
                    clickedDevice,
                    cachedPatients,
                    met);

                mPatients = this.SortPatientsByCurrentSort(patients);

                this.listViewResults.ItemsSource = mPatients;
                this.searchAllLocationsMessage.Visibility = Visibility.Collapsed;

                sw.Stop();
                met["elapsedMs"] = sw.ElapsedMilliseconds;
                // A null result counts as 0 matches.
                met["matchCount"] = mPatients?.Count ?? 0;
                App.LogTelemetry(
                    "DeviceFilterLoadStateMs",
                    null,
                    new Dictionary<string, string>
                    {
                        ["deviceId"] = clickedDevice.Id.ToString(),
                        ["deviceName"] = clickedDevice.Name ?? ""
                    },
                    met);

                // For a device named "X", an empty or null result gives "No X Patients Found", and
                // one or more matches gives "X Patients".
                string resultsHeaderText = mPatients != null && mPatients.Count > 0
                    ? clickedDevice.Name + " Patients"
                    : "No " + clickedDevice.Name + " Patients Found";

                this.resultsHeaderIcon.Visibility = Visibility.Visible;
                this.UpdateListViewProgressRing(false, resultsHeaderText);

                this.UpdateTodayStats();
            }
            else
            {
                return;
            }

        }

        // Get photos from iOS
        private async void btnPhotoFromiOS_Click(object sender, RoutedEventArgs e)
        {
            await GlobalHandlers.GlobalGetFileButtonHandler();
        }

        // Get photos with camera
        private async void btnPhotoCamera_Click(object sender, RoutedEventArgs e)
        {
            await GlobalHandlers.GlobalCameraButtonHandler();
        }

        private void CancelProgressArc_Tapped(object sender, TappedRoutedEventArgs e)
        {
        }

        private void ReloadList_Tapped(object sender, TappedRoutedEventArgs e)
        {
        }

        /// <summary>
        /// The manual check runs first, so the badge and the review dialog both show its fresh
        /// results.
        /// </summary>
        private async void LightningTransferButton_Click(object sender, RoutedEventArgs e)
        {
            await DuplicatePatientAlertService.Instance.RunManualCheckAsync();
            UpdateDuplicateBadge();
            await DuplicatePatientReviewDialog.ShowAsync(this.Frame);
        }

        /// <summary>
        /// The stopwatch splits the load into preamble, search, cache and dashboard-kickoff phases
        /// for the telemetry at the end.
        /// </summary>
        private async void navigationHelper_LoadState(object sender, LoadStateEventArgs e)
        {
            Stopwatch sw = Stopwatch.StartNew();

            using (App.EnterUiSection("SelectPatient.LoadState.Layout"))
            {
                // Portrait means height is greater than width. A XAML element can have only one
                // parent, so the activity feed and the unsaved button are removed from Panel1
                // before being added to SearchForm.
                if (Window.Current.Bounds.Height > Window.Current.Bounds.Width)
                {
                    ToggleActionBarCompactMode(true);
                    Panel1.Children.Remove(boxActivityFeed);
                    SearchForm.Children.Add(boxActivityFeed);
                    Panel1.Children.Remove(btnUnsaved);
                    SearchForm.Children.Add(btnUnsaved);
                }
                else
                {
                    ToggleActionBarCompactMode(false);
                }
            }

            App.aCurrentView = typeof(SelectPatientPage);

            using (App.EnterUiSection("SelectPatient.LoadState.Initialize"))
            {
                StatusMark.AttachTo(canvasLiveTower);
                // Started without awaiting, so the load goes on while the scheduled IDs arrive.
                _ = LoadScheduledTodayIdsAsync();
                // Local mode returns here, skipping the authentication check, state restore,
                // search, dashboard loaders and timing telemetry.
                if (App.local)
                {
                    LoadLocalMode();
                    return;
                }
            }

            // With an expired session, the page hands off to timeout handling and stops, so no
            // patient data is loaded.
            if (!StorageMgr.CheckIfAuthenticated())
            {
                await StorageMgr.HandleSessionTimeoutAsync(
                    "SelectPatientPage.navigationHelper_LoadState",
                    "Detected expired auth state while loading the dashboard.",
                    true);
                return;
            }

            using (App.EnterUiSection("SelectPatient.LoadState.RestoreState"))
            {
                txtActionBarUsername.Text = App.aAuth0User.Profile["name"].ToString();
                // Each saved key is optional and restored only if present, so a partial saved
                // state fills just those fields.
                if (e.PageState != null)
                {
                    if (e.PageState.ContainsKey("lastname"))
                    {
                        txtLastname.Text = e.PageState["lastname"].ToString();
                    }
                    if (e.PageState.ContainsKey("firstname"))
                    {
                        txtFirstname.Text = e.PageState["firstname"].ToString();
                    }
                    if (e.PageState.ContainsKey("middleinitial"))
                    {
                        txtMiddleInitial.Text = e.PageState["middleinitial"].ToString();
                    }
                    if (e.PageState.ContainsKey("dobmillis"))
                    {
                        DateTimeUtils.ConvertMillisToDateTimeOffset(Convert.ToInt64(e.PageState["dobmillis"]));
                    }
                    if (e.PageState.ContainsKey("emrid"))
                    {
                        txtEmrId.Text = e.PageState["emrid"].ToString();
                    }
                }
            }

            long preambleMs = sw.ElapsedMilliseconds;

            ParamsDTO parameters = null;
            // The exact type match means a subclass of ParamsDTO would not be accepted as
            // parameters.
            if (e.NavigationParameter != null && e.NavigationParameter.GetType() == typeof(ParamsDTO))
            {
                parameters = (ParamsDTO)e.NavigationParameter;
            }

            if (parameters != null)
            {
                mSendingPage = parameters.SendingPage;

                // Coming from LoginPage with a patient id opens that single patient. Coming from
                // LoginPage with a non-blank last name, first name or EMR id runs a field search.
                // Every other case restores the quick search.
                if (mSendingPage == typeof(LoginPage) && parameters.PatientId != Guid.Empty)
                {
                    await SearchForPatient(parameters.PatientId);
                }
                else if (mSendingPage == typeof(LoginPage)
                    && !(string.IsNullOrWhiteSpace(parameters.Lastname)
                        && string.IsNullOrWhiteSpace(parameters.Firstname)
                        && string.IsNullOrWhiteSpace(parameters.EMRId)))
                {
                    mLastname = parameters.Lastname;
                    mFirstname = parameters.Firstname;
                    mMiddleInitial = parameters.MiddleInitial;
                    mDobMillis = parameters.DOBMillis;
                    mEmrId = parameters.EMRId;
                    // A missing EMR id is stored as an empty string.
                    if (mEmrId == null)
                    {
                        mEmrId = string.Empty;
                    }

                    await SearchForPatients(false);
                }
                else
                {
                    await RestoreQuickSearchAsync();
                }
            }
            else
            {
                await RestoreQuickSearchAsync();
            }

            long searchDoneMs = sw.ElapsedMilliseconds;

            // Sets the DOB picker's upper limit to the current date and time, so later birth years
            // cannot be picked.
            dateDOB.MaxYear = DateTimeOffset.Now;
            // Not awaited, so cacheMs measures only the queueing of the housekeeping, not the work
            // itself.
            Task.Run(() => RunCacheHousekeepingAfterPaintAsync());

            long cacheDoneMs = sw.ElapsedMilliseconds;

            using (App.EnterUiSection("SelectPatient.LoadState.DashboardKickoff"))
            {
                // dashboardKickoffMs covers these calls up to the point where each returns.
                CountUnsavedImgs();
                LoadActivityFeed();
                LoadDeviceStats(false);
                LoadLocations();
                StartLiveRefreshTimer();
                ConfigService.ReadCurrentUserName();

                sw.Stop();
                long elapsedMs = sw.ElapsedMilliseconds;
                // For example, preamble 40 ms, search done at 340 ms, cache at 345 ms and a total
                // of 400 ms give searchMs 300, cacheMs 5 and dashboardKickoffMs 55.
                App.LogTelemetry(
                    "SelectPatientLoadStateMs",
                    null,
                    null,
                    new Dictionary<string, double>
                    {
                        ["elapsedMs"] = elapsedMs,
                        ["preambleMs"] = preambleMs,
                        ["searchMs"] = searchDoneMs - preambleMs,
                        ["cacheMs"] = cacheDoneMs - searchDoneMs,
                        ["dashboardKickoffMs"] = elapsedMs - cacheDoneMs
                    });
            }
        }

        private async void btnTodaysPatients_Click(object sender, RoutedEventArgs e)
        {
            // Unlike btnAllPatients_Click, this does not call ForgetQuickSearch first.
            await SearchForTodaysPatients();
        }

        private async void btnAllPatients_Click(object sender, RoutedEventArgs e)
        {
            // The quick search is cleared first so the full list is not narrowed by an earlier
            // query.
            ForgetQuickSearch();
            await ShowAllPatients();
        }
    }
}
