using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using AlbeRo.Classes;
using AlbeRo.Entities;
using Windows.UI.Xaml.Controls;

namespace AlbeRo
{
    /// <summary>The select-patient page's list rows (activity copies, their order, their dates) and the search form's values.</summary>
    public sealed partial class SelectPatientPage : Page
    {
        /// <summary>The rows' dates in one string, to tell whether applying the activity feed changed anything.</summary>
        private static string DatesSignature(IEnumerable<Patient> patients)
        {
            return string.Join("|", (patients ?? Enumerable.Empty<Patient>()).Where(p => p != null)
                .Select(p => p.Id.ToString("N") + ":" + p.LastCaptureDate + ":" + p.ActivityNewestCaptureMillis + ":" + p.LastCreated.UtcTicks));
        }

        /// <summary>An image of the device's, captured today: what the device filter of the activity list shows.</summary>
        private static bool IsDuringCapture(Img img, Device device)
        {
            if (img == null || device == null || img.DeviceId != device.Id || img.CaptureDate <= 0)
            {
                return false;
            }
            return DateTimeOffset.FromUnixTimeMilliseconds(img.CaptureDate).ToLocalTime().Date == DateTime.Now.Date;
        }

        /// <summary>A copy of the patient for an activity list; with <paramref name="latestImage"/>, its capture, save time and modality.</summary>
        private static Patient BuildActivityPatientRow(Patient patient, Img latestImage)
        {
            if (patient == null)
            {
                return null;
            }
            Patient row = ClonePatient(patient);
            if (latestImage != null)
            {
                row.LastCaptureDate = latestImage.CaptureDate;
                row.LastCreated = latestImage.CreatedAt != DateTimeOffset.MinValue ? latestImage.CreatedAt : patient.LastCreated;
                row.ModalityName = latestImage.ModalityName ?? patient.ModalityName;
            }
            return row;
        }

        /// <summary>Newest activity first.</summary>
        private static ObservableCollection<Patient> SortPatientsByRecentActivity(IEnumerable<Patient> patients)
        {
            return new ObservableCollection<Patient>((patients ?? Enumerable.Empty<Patient>()).Where(p => p != null)
                .OrderByDescending(p => p.SortDate));
        }

        /// <summary>The rows in the sort the user picked (the incoming order when none).</summary>
        private ObservableCollection<Patient> SortPatients(IEnumerable<Patient> patients)
        {
            return SortPatientsByCurrentSort(patients);
        }

        /// <summary>Copies each patient's latest activity from <paramref name="activity"/> onto the (copied) rows.</summary>
        private static void ApplyRecentActivityMetadataToSnapshot(IEnumerable<Patient> rows, IEnumerable<Patient> activity)
        {
            if (rows == null || activity == null) return;
            Dictionary<Guid, Patient> byId = activity.Where(p => p != null).GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.First());
            foreach (Patient row in rows)
            {
                if (row != null && byId.TryGetValue(row.Id, out Patient latest))
                {
                    row.ActivityNewestCaptureMillis = latest.ActivityNewestCaptureMillis;
                    row.LastCaptureDate = Math.Max(row.LastCaptureDate, latest.LastCaptureDate);
                    row.ModalityCount = latest.ModalityCount;
                    row.ModalityName = latest.ModalityName ?? row.ModalityName;
                }
            }
        }

        /// <summary>The typing pause of the quick search ended: search what is typed (two characters or more).</summary>
        private async void QuickSearchTimer_Tick(object sender, object e)
        {
            mQuickSearchTimer?.Stop();
            try
            {
                await RunQuickSearchAsync(QuickSearchText(), 2);
            }
            catch (Exception ex)
            {
                App.LogTelemetry("SelectPatientPage.QuickSearch failed", ex);
            }
        }

        /// <summary>
        /// When the list shows a quick search, runs it again over all locations and answers true; false when there is
        /// no quick search to widen (the caller then searches with the form).
        /// </summary>
        private bool TryRerunQuickSearchWider()
        {
            string query = QuickSearchText();
            if (!mQuickSearchOwnsList || string.IsNullOrWhiteSpace(query))
            {
                return false;
            }
            _ = RunWiderQuickSearchAsync(query, mQuickSearchGeneration);
            return true;
        }

        /// <summary>
        /// The images-per-device panel: the location's devices with the image count the cloud keeps for each, most
        /// first. <paramref name="reload"/> reads the device list from the cloud again first.
        /// </summary>
        private async Task LoadDeviceStats(bool reload)
        {
            if (reload || StorageMgr.Instance.Devices == null)
            {
                await StorageMgr.Instance.LoadDevicesAsync(App.aLocationId, false);
            }
            List<Device> devices = (StorageMgr.Instance.Devices ?? new ObservableCollection<Device>())
                .Where(d => d != null && d.ImageCount > 0)
                .OrderByDescending(d => d.ImageCount)
                .ToList();
            listStatsImagesPerDevice.ItemsSource = devices;
            txtDeviceStatsHeader.Text = devices.Count > 0 ? "Images per device" : "No device images";
        }

        /// <summary>Reads the search form into the page's fields, without checking them (a search needs only some).</summary>
        private void GetFormValues()
        {
            mLastname = txtLastname.Text?.Trim() ?? string.Empty;
            mFirstname = txtFirstname.Text?.Trim() ?? string.Empty;
            mMiddleInitial = txtMiddleInitial.Text?.Trim() ?? string.Empty;
            mEmrId = txtEmrId.Text?.Trim() ?? string.Empty;
            mGender = comboGender.SelectedItem as Gender;
            mDobMillis = dateDOB.SelectedDate.HasValue
                ? DateTimeUtils.ConvertDateTimeToMillis(DateTimeUtils.GetDateZeroTime(dateDOB.SelectedDate.Value.DateTime))
                : 0L;
        }

        /// <summary>Puts the page's fields back into the search form.</summary>
        private void SetFormValues()
        {
            txtLastname.Text = mLastname ?? string.Empty;
            txtFirstname.Text = mFirstname ?? string.Empty;
            txtMiddleInitial.Text = mMiddleInitial ?? string.Empty;
            txtEmrId.Text = mEmrId ?? string.Empty;
            if (mGender != null)
            {
                comboGender.SelectedItem = Genders.genders.FirstOrDefault(g => g.Value == mGender.Value);
            }
            if (mDobMillis != 0)
            {
                DateTimeOffset dob = DateTimeOffset.FromUnixTimeMilliseconds(mDobMillis);
                dateDOB.SelectedDate = dob;
                txtDobMonth.Text = dob.Month.ToString("D2");
                txtDobDay.Text = dob.Day.ToString("D2");
                txtDobYear.Text = dob.Year.ToString("D4");
            }
        }

        /// <summary>Empties the search form and the page's fields.</summary>
        private void ClearFormValues()
        {
            mPatientId = Guid.Empty;
            mLastname = mFirstname = mMiddleInitial = mEmrId = string.Empty;
            mDobMillis = 0L;
            mGender = null;
            txtLastname.Text = txtFirstname.Text = txtMiddleInitial.Text = txtEmrId.Text = string.Empty;
            txtDobMonth.Text = txtDobDay.Text = txtDobYear.Text = string.Empty;
            dateDOB.SelectedDate = null;
            comboGender.SelectedItem = null;
        }
    }
}
