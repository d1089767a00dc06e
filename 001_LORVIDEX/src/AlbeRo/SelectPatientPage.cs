/*
 * Loads and applies the recent-patient list, searches by device, and offers trial subjects on the
 * patient-selection page. BindRecentPatientsAsync binds the recent-patient list first and then
 * starts EnrichRecentPatientsAfterPaintAsync without awaiting it. That method fills missing image
 * metadata from per-patient image activity, which FetchImageActivitySafeAsync fetches one call at
 * a time through a shared gate. GetDeviceFilteredCandidateListAsync runs a scoped device pass and
 * widens to all patients only when that pass finds nothing. OfferTrialSubjectAsync turns a scanned
 * code into a trial-subject draft and lets the user choose how to use it.
 */
using LORVIDEX.Core.Trial;
using AlbeRo.Classes;
using AlbeRo.Entities;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.Extensibility.Implementation;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.ApplicationModel.Core;
using Windows.Data.Xml.Dom;
using Windows.Devices;
using Windows.Devices.PointOfService;
using Windows.Devices.Radios;
using Windows.Foundation;
using Windows.Security.Cryptography;
using Windows.System.Threading;
using Windows.UI.Core;
using Windows.UI.Input;
using Windows.UI.Text;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Automation;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Documents;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Animation;
using Windows.UI.Xaml.Navigation;

// The Blank Page item template is documented at https://go.microsoft.com/fwlink/?LinkID=390556

namespace AlbeRo
{
    public sealed partial class SelectPatientPage : Page
    {
        private sealed partial class ImageActivityFetchScope
        {
        }

        /// <summary>
        /// Returns null rather than throwing when the fetch fails or the tenant or location
        /// changed, so callers treat stale or failed results the same as no images.
        /// </summary>
        private static async Task<ObservableCollection<Img>> FetchImageActivitySafeAsync(
            Guid id,
            ImageActivityFetchScope scope)
        {
            // Every fetch waits on the same static gate, and the finally block releases it on
            // every path, including the early return and the catch.
            await sImageActivityFetchGate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Checked before the call so no request is made for a scope the app has already
                // left.
                if (scope.tenantId != (App.aTenantId ?? 0)
                    || !string.Equals(scope.locationId, App.aLocationId, StringComparison.Ordinal))
                    return null;

                ObservableCollection<Img> images = await ApiService.Instance
                    .LoadPatientImageActivityAsync(id)
                    .ConfigureAwait(false);
                // Checked again after the await, because the tenant or location can change while
                // the request is in flight.
                return scope.tenantId == (App.aTenantId ?? 0)
                    && string.Equals(scope.locationId, App.aLocationId, StringComparison.Ordinal)
                    ? images
                    : null;
            }
            catch
            {
                return null;
            }
            finally
            {
                sImageActivityFetchGate.Release();
            }
        }

        private async Task EnrichRecentPatientsAfterPaintAsync(ObservableCollection<Patient> patients)
        {
            // A null or empty list has nothing to enrich and makes no fetch.
            if (patients == null || patients.Count == 0)
                return;

            List<Patient> candidates;
            using (App.EnterUiSection("SelectPatient.ImageMetadata.SelectRows"))
            {
                // Only visible, non-suppressed patients with a real id are kept, and only those
                // missing at least one of creation time, capture date or modality name, so
                // complete rows cost no request.
                candidates = patients
                    .Where(x => IsVisiblePatient(x) && x.Id != Guid.Empty && !IsPatientSuppressed(x.Id))
                    .Where(x => x.LastCreated == DateTimeOffset.MinValue
                        || x.LastCaptureDate <= 0L
                        || string.IsNullOrWhiteSpace(x.ModalityName))
                    .ToList();
            }

            if (candidates.Count == 0)
                return;

            // The map is keyed by patient id. A missing key, null or empty collection skips that
            // patient and leaves its fields as they were.
            var imageMap = await FetchImageActivityMapAsync(candidates.Select(x => x.Id));
            using (App.EnterUiSection("SelectPatient.ImageMetadata.Apply"))
            {
                foreach (Patient patient in candidates)
                {
                    if (!imageMap.TryGetValue(patient.Id, out ObservableCollection<Img> images) || images == null || images.Count == 0)
                        continue;

                    // Hidden and null images are dropped before choosing, so they never set the
                    // patient's dates or counts.
                    List<Img> editable = images.Where(x => x != null && !x.IsHidden).ToList();
                    // The newest image by CreatedAt wins, and CaptureDate breaks ties. For
                    // example, two images created at the same instant with capture dates 5 and 9
                    // give the one with 9.
                    Img latestImage = editable
                        .OrderByDescending(x => x.CreatedAt)
                        .ThenByDescending(x => x.CaptureDate)
                        .FirstOrDefault();
                    if (latestImage == null)
                        continue;

                    patient.LastCaptureDate = latestImage.CaptureDate;
                    // A MinValue creation time is not copied, so a valid LastCreated is not
                    // overwritten with an empty one.
                    if (latestImage.CreatedAt != DateTimeOffset.MinValue)
                        patient.LastCreated = latestImage.CreatedAt;

                    if (!string.IsNullOrWhiteSpace(latestImage.ModalityName))
                    {
                        patient.ModalityName = latestImage.ModalityName;
                        // Counts only visible images sharing the latest image's modality. If three
                        // images are visible and two share that modality, the count is 2.
                        patient.ModalityCount = editable.Count(x => x.ModalityName == latestImage.ModalityName);
                    }
                    else if (patient.ModalityCount == 0)
                    {
                        // Without a modality name, an existing count is kept, and the total
                        // visible count is used only when none was set.
                        patient.ModalityCount = editable.Count;
                    }
                }
            }
        }

        private async Task<string> BindRecentPatientsAsync()
        {
            ObservableCollection<Patient> recent;
            using (App.EnterUiSection("SelectPatient.BindRecentPatients.Snapshot"))
            {
                // The roster is built from ClonePatient results over a visible snapshot and stored
                // in mRecentPatientRoster before sorting.
                recent = new ObservableCollection<Patient>(
                    SnapshotVisiblePatients(StorageMgr.Instance.Patients)
                        .Select(ClonePatient));
                mRecentPatientRoster = recent;
            }

            using (App.EnterUiSection("SelectPatient.BindRecentPatients.Bind"))
            {
                mPatients = SortPatientsByCurrentSort(recent);
                listViewResults.ItemsSource = mPatients;
                UpdateTodayStats();
                searchAllLocationsMessage.Visibility = Visibility.Collapsed;
            }

            // Not awaited, so the list shows at once and rows update as metadata arrives.
            _ = EnrichRecentPatientsAfterPaintAsync(mPatients);
            // The returned text is a header chosen by whether the sorted list has any rows.
            return mPatients.Count > 0 ? "Recent Patients" : "No Recent Patients";
        }
        private async Task<ObservableCollection<Patient>> GetDeviceFilteredCandidateListAsync(
            Device selectedDevice,
            ObservableCollection<Patient> visiblePatients,
            Dictionary<string, double> metrics = null)
        {
            var latestFiltered = new ObservableCollection<Patient>();
            // A null device yields an empty list with no loading and no metrics.
            if (selectedDevice == null)
                return latestFiltered;

            var scopedStopwatch = Stopwatch.StartNew();
            // Recent activity must be loaded before candidates are built from it.
            await EnsureRecentActivityLoaded();

            int candidateCount = 0;
            var candidates = BuildDeviceFilterCandidatePatients(visiblePatients);
            candidateCount = candidates?.Count ?? 0;
            latestFiltered = await BuildRecentActivityPatientsAsync(candidates, selectedDevice);
            if (metrics != null)
            {
                metrics["scopedPassMs"] = scopedStopwatch.ElapsedMilliseconds;
                metrics["scopedCandidateCount"] = candidateCount;
                metrics["fallbackUsed"] = 0;
            }

            // The fallback runs only when the scoped pass found nothing and the device reports at
            // least one image. A device with an ImageCount of zero returns the empty result
            // directly.
            if (latestFiltered.Count > 0 || selectedDevice.ImageCount <= 0)
                return latestFiltered;

            try
            {
                long fallbackStartMs = scopedStopwatch.ElapsedMilliseconds;
                UpdateListViewProgressRing(true, $"Checking all patients for {selectedDevice.Name}...");
                // Loads every patient for the current location, so the broadened pass can match
                // patients outside the recent set.
                await StorageMgr.Instance.CallDataStoreAsync(
                    StorageMgr.DataStoreMethod.LoadAllPatientsAsync,
                    new DataStoreMethodArgs
                    {
                        LocationId = App.aLocationId
                    });

                var broadened = SnapshotVisiblePatients(StorageMgr.Instance.Patients);
                int allPatientCount = broadened.Count;
                // Applies recent-activity metadata to the broadened snapshot before it is matched
                // against the device.
                ApplyRecentActivityMetadata(broadened);
                latestFiltered = await BuildRecentActivityPatientsAsync(broadened, selectedDevice);
                if (metrics != null)
                {
                    metrics["fallbackUsed"] = 1;
                    // fallbackMs is measured from the same stopwatch, so it excludes the time
                    // spent on the scoped pass.
                    metrics["fallbackMs"] = scopedStopwatch.ElapsedMilliseconds - fallbackStartMs;
                    metrics["allPatientCount"] = allPatientCount;
                }
                if (latestFiltered.Count == 0)
                    await LogDeviceFilterMissAsync(selectedDevice, candidateCount, allPatientCount);
            }
            catch
            {
                // ignore (we'll treat as "not found")
            }

            return latestFiltered;
        }

        private async Task OfferTrialSubjectAsync(TrialSubjectMappingPreset preset, bool offerEnable, string code)
        {
            // The caller's preset stays untouched until the user confirms. When offering to
            // enable, a separate enabled copy is used to build the draft.
            TrialSubjectMappingPreset effectivePreset = preset;
            if (offerEnable)
            {
                effectivePreset = new TrialSubjectMappingPreset
                {
                    IsEnabled = true,
                    CodePattern = preset.CodePattern,
                    FirstNameTemplate = preset.FirstNameTemplate,
                    LastNameTemplate = preset.LastNameTemplate,
                    EmrIdTemplate = preset.EmrIdTemplate,
                    DateOfBirthSentinel = preset.DateOfBirthSentinel,
                    DisplayLabelTemplate = preset.DisplayLabelTemplate,
                    DeviceFilter = preset.DeviceFilter
                };
            }

            TrialSubjectDraft draft = effectivePreset.MakeDraft(code);
            // A code the preset cannot turn into a draft goes into the EMR field instead.
            if (draft == null)
            {
                txtEmrId.Text = code;
                return;
            }

            var dialog = new ContentDialog
            {
                Title = "Use Trial Subject?",
                Content = $"\"{draft.DisplayLabel}\" will be found or created as an anonymized trial subject. No real patient demographics will be used.",
                PrimaryButtonText = offerEnable ? "Enable and Use Trial Subject" : "Use Trial Subject",
                SecondaryButtonText = "Fill Patient Form",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary
            };
            ContentDialogResult result = await dialog.ShowAsync();
            // Choosing the secondary button also falls back to the patient form with the code
            // filled in.
            if (result == ContentDialogResult.Secondary)
            {
                txtEmrId.Text = code;
                return;
            }

            // Cancel or dismissal changes nothing, and an enable offer is not saved.
            if (result != ContentDialogResult.Primary)
                return;

            if (offerEnable)
            {
                // Only a confirmed primary choice enables the real preset, assigns it to the app
                // and saves it before connecting.
                preset.IsEnabled = true;
                App.aTrialSubjectPreset = preset;
                App.SaveTrialSubjectPreset();
            }

            await ConnectTrialSubjectAsync(draft);
        }
    }
}
