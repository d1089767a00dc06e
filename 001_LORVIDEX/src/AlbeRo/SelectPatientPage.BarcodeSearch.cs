/*
 * Finds a barcode scanner on the device and reads one scan from it, and runs the patient searches
 * that fill the results list on the patient-selection page. Both searches follow the same path:
 * clear the quick search and scope pill, ask StorageMgr to load matching patients, take a snapshot
 * of the visible ones, add recent-activity metadata, sort them, and bind the result to
 * listViewResults. The mPatients field holds whatever list is currently built or shown. A status
 * string carries the outcome to a finally block, so the progress ring always stops with fitting
 * text.
 */
using AlbeRo.Classes;
using AlbeRo.Entities;

using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Devices.PointOfService;
using Windows.Foundation;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace AlbeRo
{
    public sealed partial class SelectPatientPage : Page
    {
        /// <summary>
        /// The patient list the searches build and bind to listViewResults; each search replaces it
        /// with a fresh snapshot.
        /// </summary>
        private ObservableCollection<Patient> mPatients;

        // =====================================================================
        // SEARCH — fields & events.
        // =====================================================================

        public string mLastname  { get; set; }

        public string mFirstname { get; set; }

        public string mEmrId     { get; set; }

        /// <summary>
        /// Returns the trimmed text of a single scan. It returns null when no scanner is found, the
        /// claim fails, two minutes pass, the scan is blank or any step throws; the failure cases
        /// that need the user's attention show a message first.
        /// </summary>
        private async System.Threading.Tasks.Task<string> PromptForBarcodeTextAsync()
        {
            BarcodeScanner scanner = null;
            // Errors while listing devices are swallowed, so scanner stays null and the user sees
            // the no-camera message instead.
            try
            {
                DeviceInformationCollection scanners =
                    await DeviceInformation.FindAllAsync(BarcodeScanner.GetDeviceSelector(PosConnectionTypes.Local));

                foreach (var device in scanners)
                {
                    var candidate = await BarcodeScanner.FromIdAsync(device.Id);
                    if (candidate == null)
                    {
                        continue;
                    }

                    // A camera-backed scanner wins at once, and otherwise the first non-null
                    // scanner is kept as a fallback. For example, with [A without video, B with
                    // video], A is stored first, then B replaces it and the loop stops.
                    if (!string.IsNullOrEmpty(candidate.VideoDeviceId))
                    {
                        scanner = candidate;
                        break;
                    }

                    if (scanner == null)
                    {
                        scanner = candidate;
                    }
                }
            }
            catch
            {
            }

            if (scanner == null)
            {
                await ShowScanMessageAsync("No camera was found for scanning. A USB barcode scanner in keyboard mode still works in the text box.");
                return null;
            }

            ClaimedBarcodeScanner claimedScanner = null;
            try
            {
                claimedScanner = await scanner.ClaimScannerAsync();
                // A null claim is treated as the device being held by another app.
                if (claimedScanner == null)
                {
                    await ShowScanMessageAsync("The camera is in use by another app. Close it and try again.");
                    return null;
                }

                // Turns the DataReceived event into an awaitable task. TrySet calls are used so
                // that a later report cannot throw on an already completed task.
                TaskCompletionSource<string> scanCompletion = new TaskCompletionSource<string>();
                TypedEventHandler<ClaimedBarcodeScanner, BarcodeScannerDataReceivedEventArgs> dataReceivedHandler = null;
                EventHandler<ClaimedBarcodeScanner> releaseDeviceRequestedHandler = null;

                dataReceivedHandler = async (sender, args) =>
                {
                    try
                    {
                        // Decodes the label bytes as UTF-8. A missing or empty label gives an
                        // empty string, which is later returned as null.
                        string value = args.Report.ScanDataLabel != null && args.Report.ScanDataLabel.Length > 0
                            ? System.Text.Encoding.UTF8.GetString(args.Report.ScanDataLabel.ToArray()).Trim()
                            : string.Empty;

                        scanCompletion.TrySetResult(value);
                    }
                    catch (Exception ex)
                    {
                        scanCompletion.TrySetException(ex);
                    }
                    // The handler only needs async to fit its declared shape; it finishes
                    // synchronously.
                    await System.Threading.Tasks.Task.CompletedTask;
                };

                releaseDeviceRequestedHandler = (sender, args) =>
                {
                    // Keeps the claim when another app asks for the scanner, so a scan in progress
                    // is not cut off.
                    args.RetainDevice();
                };

                claimedScanner.DataReceived += dataReceivedHandler;
                claimedScanner.ReleaseDeviceRequested += releaseDeviceRequestedHandler;

                // Set before enabling, so the scanner stops delivering data after the first report
                // and only one scan completes the task.
                claimedScanner.IsDisabledOnDataReceived = true;
                await claimedScanner.EnableAsync();

                bool usingInlineCamera = false;
                // The video preview is shown only for camera scanners. The returned flag later
                // decides whether HideVideoPreview is called.
                if (!string.IsNullOrEmpty(scanner.VideoDeviceId))
                {
                    usingInlineCamera = await claimedScanner.ShowVideoPreviewAsync();
                }

                await claimedScanner.StartSoftwareTriggerAsync();

                // Waits at most 120000 ms, which is two minutes, for whichever finishes first: the
                // scan or the timeout.
                Task timeoutTask = System.Threading.Tasks.Task.Delay(120000);
                Task completedTask = await System.Threading.Tasks.Task.WhenAny(scanCompletion.Task, timeoutTask);

                // A failure to stop the trigger is ignored so that a captured value can still be
                // returned.
                try
                {
                    await claimedScanner.StopSoftwareTriggerAsync();
                }
                catch
                {
                }

                if (usingInlineCamera)
                {
                    claimedScanner.HideVideoPreview();
                }

                if (completedTask == scanCompletion.Task)
                {
                    // The task is complete at this point. If the handler set an exception instead,
                    // Result throws, and the outer catch shows that failure.
                    string scanValue = scanCompletion.Task.Result;
                    return string.IsNullOrWhiteSpace(scanValue) ? null : scanValue.Trim();
                }

                return null;
            }
            catch (Exception ex)
            {
                await ShowScanMessageAsync("Camera scanning failed: " + ex.Message);
                return null;
            }
            finally
            {
                // Releases the claim on every path after claiming, including the early return and
                // the timeout.
                claimedScanner?.Dispose();
            }
        }

        /// <summary>
        /// First looks for the id among the patients already held; a match is shown alone without
        /// calling the data store. Otherwise it loads the patient by id and shows whatever
        /// StorageMgr.Instance.Patients holds afterwards.
        /// </summary>
        private async Task SearchForPatient(Guid patientId)
        {
            ForgetQuickSearch();
            ApplyScopePillState(null);
            resultsHeaderIcon.Visibility = Visibility.Collapsed;

            mPatients = SnapshotVisiblePatients(StorageMgr.Instance.Patients);
            // SingleOrDefault gives null when no patient has this id, and that sends the method on
            // to the data-store lookup below.
            Patient patient = mPatients.SingleOrDefault(p => p.Id == patientId);
            if (patient != null)
            {
                mPatients = new ObservableCollection<Patient> { patient };
                await EnsureRecentActivityLoaded();
                ApplyRecentActivityMetadata(mPatients);
                mPatients = SortPatientsByCurrentSort(mPatients);
                listViewResults.ItemsSource = mPatients;
                resultsHeaderIcon.Visibility = Visibility.Visible;
                UpdateListViewProgressRing(false, "Results");
                UpdateTodayStats();
                return;
            }

            // Declared outside the try so the finally block shows the final text: "Results", "No
            // Matching Patients Found", or the retry text after a logged error.
            string status = "Searching...";
            UpdateListViewProgressRing(true, status);
            try
            {
                try
                {
                    await StorageMgr.Instance.CallDataStoreAsync(StorageMgr.DataStoreMethod.LoadPatientFromQueryAsync,
                        new DataStoreMethodArgs { PatientId = patientId });

                    if (mPatients != null)
                        mPatients.Clear();
                    mPatients = SnapshotVisiblePatients(StorageMgr.Instance.Patients);

                    await EnsureRecentActivityLoaded();
                    ApplyRecentActivityMetadata(mPatients);
                    mPatients = SortPatientsByCurrentSort(mPatients);
                    listViewResults.ItemsSource = mPatients;
                    UpdateTodayStats();

                    // The header icon appears in both branches; only the status text differs.
                    if (mPatients.Count > 0)
                    {
                        status = "Results";
                        resultsHeaderIcon.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        status = "No Matching Patients Found";
                        resultsHeaderIcon.Visibility = Visibility.Visible;
                    }
                }
                catch (Exception ex)
                {
                    App.LogTelemetry("SelectPatientPage.SearchForPatient failed", ex, null, null);
                    status = "Search didn't finish — try again";
                }
            }
            finally
            {
                UpdateListViewProgressRing(false, status);
            }
        }

        /// <summary>
        /// With useFormFields true, the criteria are read from the form, and all-blank criteria
        /// fall back to today's patients. With false, the criteria already in the properties are
        /// handed to SetFormValues and searched as they are.
        /// </summary>
        private async Task SearchForPatients(bool useFormFields)
        {
            ForgetQuickSearch();
            ApplyScopePillState(null);
            txtFocusTarget.Focus(FocusState.Programmatic);

            if (useFormFields)
            {
                GetFormValues();
                if (string.IsNullOrWhiteSpace(mLastname) && string.IsNullOrWhiteSpace(mFirstname) && string.IsNullOrWhiteSpace(mEmrId))
                {
                    await SearchForTodaysPatients();
                    return;
                }
            }
            else
            {
                SetFormValues();
            }

            resultsHeaderIcon.Visibility = Visibility.Collapsed;
            string status = "Searching...";
            UpdateListViewProgressRing(true, status);
            try
            {
                try
                {
                    // An empty location id is passed when every location should be searched;
                    // otherwise the app's current location is used.
                    string locationId = App.aSearchAllLocations ? string.Empty : App.aLocationId;
                    await StorageMgr.Instance.CallDataStoreAsync(StorageMgr.DataStoreMethod.LoadPatientsFromQueryAsync,
                        new DataStoreMethodArgs
                        {
                            LastName = mLastname,
                            FirstName = mFirstname,
                            EmrId = mEmrId,
                            LocationId = locationId
                        });

                    if (mPatients != null)
                        mPatients.Clear();
                    mPatients = SnapshotVisiblePatients(StorageMgr.Instance.Patients);

                    await EnsureRecentActivityLoaded();
                    ApplyRecentActivityMetadata(mPatients);
                    mPatients = SortPatientsByCurrentSort(mPatients);
                    listViewResults.ItemsSource = mPatients;
                    UpdateTodayStats();

                    // The hint is shown only when the search was limited to the current location.
                    searchAllLocationsMessage.Visibility = !App.aSearchAllLocations ? Visibility.Visible : Visibility.Collapsed;

                    if (mPatients.Count > 0)
                    {
                        status = "Results";
                        resultsHeaderIcon.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        status = "No Matching Patients Found";
                        resultsHeaderIcon.Visibility = Visibility.Visible;
                    }
                }
                catch (Exception ex)
                {
                    App.LogTelemetry("SelectPatientPage.SearchForPatients failed", ex, null, null);
                    status = "Search didn't finish — try again";
                }
            }
            finally
            {
                UpdateListViewProgressRing(false, status);
            }
        }
    }
}
