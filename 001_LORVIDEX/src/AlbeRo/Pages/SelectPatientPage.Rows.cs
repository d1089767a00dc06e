using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using AlbeRo.Classes;
using AlbeRo.Entities;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace AlbeRo
{
    /// <summary>The select-patient page's list rows: unsaved, today's activity, the device filter's candidates, quick search results.</summary>
    public sealed partial class SelectPatientPage : Page
    {
        /// <summary>The tenant and location an image-activity fetch was started for; its answer is dropped when the user has switched since.</summary>
        private sealed partial class ImageActivityFetchScope
        {
            public int tenantId;
            public string locationId;
        }

        /// <summary>
        /// One row per patient of the images waiting on this computer (StorageMgr.UnsavedImgs): a patient's images by its id,
        /// images with no patient yet by the names they carry (such a row has no id; opening it goes to the web app's Unassigned list).
        /// </summary>
        private ObservableCollection<Patient> BuildUnsavedPatientRows()
        {
            var rows = new ObservableCollection<Patient>();
            IEnumerable<Img> imgs = (StorageMgr.Instance.UnsavedImgs ?? new ObservableCollection<Img>()).Where(i => i != null).ToList();
            foreach (IGrouping<string, Img> group in imgs.GroupBy(i => i.PatientId != Guid.Empty
                ? i.PatientId.ToString("N")
                : string.Join("|", i.PatientLastName ?? string.Empty, i.PatientFirstName ?? string.Empty, i.PatientEmrId ?? string.Empty, i.PatientDob)))
            {
                Img latest = group.OrderByDescending(i => i.CaptureDate).First();
                rows.Add(new Patient
                {
                    Id = latest.PatientId,
                    Lastname = latest.PatientLastName,
                    Firstname = latest.PatientFirstName,
                    EMRId = latest.PatientEmrId,
                    DOB = latest.PatientDob,
                    Gender = latest.PatientGender,
                    LastCaptureDate = latest.CaptureDate,
                    LastCreated = latest.CreatedAt,
                    ModalityName = latest.ModalityName,
                    ModalityCount = group.Count(),
                });
            }
            return rows;
        }

        /// <summary>The activity feed's patients with activity today, newest first.</summary>
        private ObservableCollection<Patient> BuildTodayActivityPatients()
        {
            long dayStart = DateTimeUtils.ConvertDateTimeToMillis(DateTime.Now.Date);
            return SortPatientsByRecentActivity((mRecentActivity ?? new ObservableCollection<Patient>())
                .Where(p => IsVisiblePatient(p) && !IsPatientSuppressed(p.Id) && Math.Max(p.LastCaptureDate, p.ActivityNewestCaptureMillis) >= dayStart)
                .Select(p => BuildActivityPatientRow(p, null)));
        }

        /// <summary>Who a device filter looks at first: the rows shown and the activity feed's patients, once each.</summary>
        private ObservableCollection<Patient> BuildDeviceFilterCandidatePatients(IEnumerable<Patient> visiblePatients)
        {
            var seen = new HashSet<Guid>();
            var candidates = new ObservableCollection<Patient>();
            foreach (Patient patient in (visiblePatients ?? Enumerable.Empty<Patient>()).Concat(mRecentActivity ?? Enumerable.Empty<Patient>()))
            {
                if (IsVisiblePatient(patient) && patient.Id != Guid.Empty && !IsPatientSuppressed(patient.Id) && seen.Add(patient.Id))
                {
                    candidates.Add(ClonePatient(patient));
                }
            }
            return candidates;
        }

        private static Task LogDeviceFilterMissAsync(Device device, int candidateCount, int allPatientCount)
        {
            return App.AppendSupportDiagnosticAsync("DeviceFilter",
                $"stage=no-patients deviceId={device?.Id} deviceName={device?.Name} deviceImageCount={device?.ImageCount ?? 0} " +
                $"candidates={candidateCount} allPatients={allPatientCount} locationId={App.aLocationId}");
        }

        /// <summary>A slow recents load: shows the list already held (the rows shown, else the last recent patients) under <paramref name="header"/>.</summary>
        private string BindRecentPatientsFallback(string header)
        {
            if (mPatients == null || mPatients.Count == 0)
            {
                mPatients = mRecentPatientRoster != null ? SortPatientsByCurrentSort(mRecentPatientRoster) : new ObservableCollection<Patient>();
            }
            listViewResults.ItemsSource = mPatients;
            searchAllLocationsMessage.Visibility = Visibility.Collapsed;
            UpdateTodayStats();
            return mPatients.Count > 0 ? header : "No Recent Patients";
        }

        /// <summary>Shows a quick search's answer, if it is still the search on screen, and starts dating its rows from the activity feed.</summary>
        private void BindQuickSearchResults(IEnumerable<Patient> results, int searchGeneration, int pageGeneration, int tenantId, string locationId)
        {
            if (!IsCurrentQuickSearch(searchGeneration, pageGeneration, tenantId, locationId))
            {
                return;
            }

            mPatientRevision++;
            mPatients = SortPatientsByCurrentSort(SnapshotVisiblePatients(results).Select(ClonePatient));
            listViewResults.ItemsSource = mPatients;
            mQuickSearchRowsShown = true;
            ReenableAddAfterRecentLoad();
            searchAllLocationsMessage.Visibility = App.aSearchAllLocations ? Visibility.Collapsed : Visibility.Visible;
            UpdateListViewProgressRing(false, mPatients.Count > 0 ? "Search Results" : "No Patients Found");

            if (!mQuickSearchDatingStarted && mPatients.Count > 0)
            {
                mQuickSearchDatingStarted = true;
                _ = DateQuickSearchRowsAsync(pageGeneration, tenantId, locationId);
            }
        }

        /// <summary>
        /// Completes the activity rows: the names and birth data of the patients known in <paramref name="roster"/>, and for rows
        /// still without a save time or modality, those of their newest image (fetched for the tenant and location of the load).
        /// </summary>
        private async Task<ObservableCollection<Patient>> PrepareActivityRowsAsync(List<Patient> rows, Dictionary<Guid, Patient> roster, int tenantId, string locationId)
        {
            foreach (Patient row in rows)
            {
                if (roster.TryGetValue(row.Id, out Patient known))
                {
                    row.Lastname = known.Lastname ?? row.Lastname;
                    row.Firstname = known.Firstname ?? row.Firstname;
                    row.MiddleInitial = known.MiddleInitial ?? row.MiddleInitial;
                    row.EMRId = known.EMRId ?? row.EMRId;
                    row.DOB = known.DOB != 0 ? known.DOB : row.DOB;
                    row.Gender = known.Gender ?? row.Gender;
                }
            }

            List<Patient> incomplete = rows.Where(r => r.Id != Guid.Empty && (r.LastCreated == DateTimeOffset.MinValue || string.IsNullOrWhiteSpace(r.ModalityName))).ToList();
            var scope = new ImageActivityFetchScope { tenantId = tenantId, locationId = locationId };
            foreach (Patient row in incomplete)
            {
                ObservableCollection<Img> images = await FetchImageActivitySafeAsync(row.Id, scope);
                Img latest = images?.Where(i => i != null && !i.IsHidden).OrderByDescending(i => i.CreatedAt).ThenByDescending(i => i.CaptureDate).FirstOrDefault();
                if (latest != null)
                {
                    row.LastCaptureDate = Math.Max(row.LastCaptureDate, latest.CaptureDate);
                    if (latest.CreatedAt != DateTimeOffset.MinValue)
                    {
                        row.LastCreated = latest.CreatedAt;
                    }
                    row.ModalityName = latest.ModalityName ?? row.ModalityName;
                }
            }
            return SortPatientsByRecentActivity(rows);
        }
    }
}
