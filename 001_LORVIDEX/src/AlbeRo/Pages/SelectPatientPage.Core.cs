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
    /// <summary>The select-patient page's shared helpers (list state, scope pills, sort, stats) and its action bar.</summary>
    public sealed partial class SelectPatientPage : Page
    {
        // patients deleted here: kept out of lists still holding them until the cloud's lists no longer do
        private static readonly HashSet<Guid> sSuppressedPatientIds = new HashSet<Guid>();

        private void UpdateListViewProgressRing(bool busy, string status)
        {
            progressRing.IsActive = busy;
            progressRing.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            txtListViewResultsHeader.Text = status ?? string.Empty;
        }

        /// <summary>True while the answer of a load started at <paramref name="pageGeneration"/> still belongs on screen: same visit, tenant and location.</summary>
        private bool IsCurrentPageRequest(int pageGeneration, int tenantId, string locationId)
        {
            return pageGeneration == mPageGeneration
                && tenantId == App.aTenantId.GetValueOrDefault()
                && string.Equals(locationId ?? string.Empty, App.aLocationId ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                && App.aCurrentView == typeof(SelectPatientPage);
        }

        private bool IsCurrentQuickSearch(int searchGeneration, int pageGeneration, int tenantId, string locationId)
        {
            return searchGeneration == mQuickSearchGeneration && IsCurrentPageRequest(pageGeneration, tenantId, locationId);
        }

        private void ForgetQuickSearch()
        {
            mQuickSearchTimer?.Stop();
            mQuickSearchGeneration++;
            mLastQuickSearchQuery = null;
            mQuickSearchOwnsList = false;
            mQuickSearchRowsShown = false;
            sQuickSearchMemory = null;
        }

        private string QuickSearchText()
        {
            return (txtQuickSearch.Text ?? string.Empty).Trim();
        }

        private static string CurrentUserName()
        {
            return App.aAuth0User?.Profile?["name"]?.ToString() ?? string.Empty;
        }

        private static bool IsVisiblePatient(Patient patient)
        {
            return patient != null && !patient.IsHidden;
        }

        private static bool IsPatientSuppressed(Guid patientId)
        {
            lock (sSuppressedPatientIds)
            {
                return sSuppressedPatientIds.Contains(patientId);
            }
        }

        private static void SuppressPatient(Guid patientId)
        {
            lock (sSuppressedPatientIds)
            {
                sSuppressedPatientIds.Add(patientId);
            }
        }

        private static ObservableCollection<Patient> SnapshotVisiblePatients(IEnumerable<Patient> patients)
        {
            return new ObservableCollection<Patient>((patients ?? Enumerable.Empty<Patient>()).ToList()
                .Where(p => IsVisiblePatient(p) && !IsPatientSuppressed(p.Id)));
        }

        private static Patient ClonePatient(Patient p)
        {
            return new Patient
            {
                Id = p.Id, TenantId = p.TenantId, LocationId = p.LocationId, Lastname = p.Lastname, Firstname = p.Firstname,
                MiddleInitial = p.MiddleInitial, DOB = p.DOB, EMRId = p.EMRId, CreatedAt = p.CreatedAt, IsHidden = p.IsHidden,
                Gender = p.Gender, LastCaptureDate = p.LastCaptureDate, LastCreated = p.LastCreated,
                ActivityNewestCaptureMillis = p.ActivityNewestCaptureMillis, ModalityCount = p.ModalityCount, ModalityName = p.ModalityName,
            };
        }

        /// <summary>Sorts by the active sort ("exam": last capture, "saved": last saved, "name"); no active sort keeps the order the list came in.</summary>
        private ObservableCollection<Patient> SortPatientsByCurrentSort(IEnumerable<Patient> patients)
        {
            List<Patient> list = (patients ?? Enumerable.Empty<Patient>()).ToList();
            IOrderedEnumerable<Patient> sorted;
            switch (mActiveSort)
            {
                case "exam":
                    sorted = mSortAscending ? list.OrderBy(p => Math.Max(p.LastCaptureDate, p.ActivityNewestCaptureMillis)) : list.OrderByDescending(p => Math.Max(p.LastCaptureDate, p.ActivityNewestCaptureMillis));
                    break;
                case "saved":
                    sorted = mSortAscending ? list.OrderBy(p => p.LastCreated) : list.OrderByDescending(p => p.LastCreated);
                    break;
                case "name":
                    sorted = mSortAscending ? list.OrderBy(p => p.Lastname).ThenBy(p => p.Firstname) : list.OrderByDescending(p => p.Lastname).ThenByDescending(p => p.Firstname);
                    break;
                default:
                    return new ObservableCollection<Patient>(list);
            }
            return new ObservableCollection<Patient>(sorted);
        }

        /// <summary>Marks the active scope pill (all, today, recent, unsaved); a device filter (<paramref name="deviceId"/>) or a search leaves none active.</summary>
        private void ApplyScopePillState(string scope = null, string deviceId = null)
        {
            mActiveScope = deviceId == null ? scope : null;
            foreach (var pill in new[] { (scopeAll, ScopeAll), (scopeToday, ScopeToday), (scopeRecent, ScopeRecent), (scopeUnsaved, ScopeUnsaved) })
            {
                if (pill.Item1 != null)
                {
                    pill.Item1.Opacity = pill.Item2 == mActiveScope ? 1.0 : 0.6;
                    pill.Item1.BorderThickness = new Thickness(pill.Item2 == mActiveScope ? 2 : 0);
                }
            }
        }

        internal Task LoadActivityFeed()
        {
            return LoadActivityFeedAsync();
        }

        private Task EnsureRecentActivityLoaded()
        {
            return EnsureActivityFeedLoadedAsync();
        }

        /// <summary>Copies each patient's latest activity (last capture, modality) from the activity feed onto the rows.</summary>
        private void ApplyRecentActivityMetadata(IEnumerable<Patient> rows)
        {
            if (rows == null || mRecentActivity == null) return;
            Dictionary<Guid, Patient> byId = mRecentActivity.Where(p => p != null).GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.First());
            foreach (Patient row in rows)
            {
                if (row != null && byId.TryGetValue(row.Id, out Patient activity))
                {
                    row.ActivityNewestCaptureMillis = activity.ActivityNewestCaptureMillis;
                    row.LastCaptureDate = Math.Max(row.LastCaptureDate, activity.LastCaptureDate);
                    row.ModalityCount = activity.ModalityCount;
                    row.ModalityName = activity.ModalityName ?? row.ModalityName;
                }
            }
        }

        /// <summary>Today's stats from the activity feed: patients seen today and images saved today.</summary>
        private void UpdateTodayStats()
        {
            long dayStart = DateTimeUtils.ConvertDateTimeToMillis(DateTime.Now.Date);
            List<Patient> today = (mRecentActivity ?? new ObservableCollection<Patient>())
                .Where(p => IsVisiblePatient(p) && Math.Max(p.LastCaptureDate, p.ActivityNewestCaptureMillis) >= dayStart).ToList();
            txtTodayPatientsStat.Text = today.Count.ToString();
            txtTodaySavedStat.Text = today.Sum(p => Math.Max(p.ModalityCount, 0)).ToString();
        }

        private void ApplyUnsavedCount(int unsavedCount, int capturedTodayCount)
        {
            mUnsavedCount = unsavedCount;
            txtBtnUnsaved.Text = unsavedCount.ToString();
            txtTodayUnsavedStat.Text = unsavedCount.ToString();
            txtTodayCapturedStat.Text = capturedTodayCount.ToString();
        }

        private void comboGender_Loaded(object sender, RoutedEventArgs e)
        {
            comboGender.ItemsSource = Genders.genders;
            if (comboGender.SelectedIndex < 0)
            {
                comboGender.SelectedIndex = 0;
            }
        }

        // ---- action bar ----

        private void btnActionBarGlobalConfig_Click(object sender, RoutedEventArgs e)
        {
            GlobalHandlers.GlobalConfigButtonHandler(Frame);
        }

        private void btnActionBarGlobalConnections_Click(object sender, RoutedEventArgs e)
        {
            GlobalHandlers.GlobalNavToPage(Frame, typeof(ConnectionsDashboardPage));
        }

        private void btnActionBarGlobalPatient_Click(object sender, RoutedEventArgs e)
        {
            if (StorageMgr.Instance.CurrentPatient != null)
            {
                GlobalHandlers.GlobalNavToPage(Frame, typeof(GalleryGridPage), true);
            }
        }

        private void btnActionBarGlobalUnsaved_Click(object sender, RoutedEventArgs e)
        {
            GlobalHandlers.NavToManageImgsPage(Frame, typeof(ManageImgsPage));
        }

        private void menuActionBarGlobalMoreSettings_Click(object sender, RoutedEventArgs e)
        {
            GlobalHandlers.GlobalSettingsButtonHandler();
        }

        private void menuActionBarGlobalMoreLogout_Click(object sender, RoutedEventArgs e)
        {
            GlobalHandlers.GlobalLogoutButtonHandler(Frame);
        }

        private void menuActionBarGlobalMoreCheckDuplicates_Click(object sender, RoutedEventArgs e)
        {
            ShowDuplicateReview(sender, e);
        }

        /// <summary>Exports the patients picked in the results list (all their modalities) as a DICOM package to a folder the user picks.</summary>
        private async void menuActionBarGlobalMoreExport_Click(object sender, RoutedEventArgs e)
        {
            List<Patient> picked = listViewResults.SelectedItems.OfType<Patient>().ToList();
            if (picked.Count == 0)
            {
                await Utils.ShowOKDialogAsync("Pick the patients to export in the list first.", "Export");
                return;
            }
            try
            {
                var export = new ExportService(status => App.PostLiveTower(true, status, true, true));
                await export.ExportPatientsAsDicomPackage(picked, new List<string>(), true);
            }
            catch (Exception ex)
            {
                App.LogTelemetry("Export failed", ex);
                await Utils.ShowOKDialogAsync(ex.Message, "Export Error");
            }
        }
    }
}
