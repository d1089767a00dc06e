/*
 * Code-behind handlers for a patient selection page. They load patients with unsaved images into
 * the results list, and add, update or delete patients through the StorageMgr data-store
 * dispatcher. They also resolve scanned codes, toggle a patient's entry on today's worklist, and
 * start searches. The handlers share page state: mPatients feeds the list view, mPatientId and the
 * form fields describe the patient being edited, and mScheduledTodayIds mirrors which rows are
 * scheduled today. The Add button's caption acts as the mode flag: "UPDATE" means edit the loaded
 * patient, and anything else means insert a new one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Core;
using Windows.ApplicationModel.Activation;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.UI.Core;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Markup;
using AlbeRo.Classes;
using AlbeRo.Entities;
using Microsoft.ApplicationInsights;
using Newtonsoft.Json;
using Windows.System;

using System.Threading.Tasks;
using Windows.Media;
using LORVIDEX.Core.Scheduling;


namespace AlbeRo
{
    public sealed partial class SelectPatientPage : Page
    {

       
 
        private async Task ShowUnsavedPatients()
        {
            // The Unsaved scope pill is set before any loading starts, so the UI shows the chosen
            // scope even if the load fails.
            ApplyScopePillState(SelectPatientPage.ScopeUnsaved);
            resultsHeaderIcon.Visibility = Visibility.Collapsed;
            var ringMessage = "Loading Unsaved Images...";
            UpdateListViewProgressRing(true, ringMessage);

            try
            {
                // Unsaved images are loaded before the rows are built, since
                // BuildUnsavedPatientRows is called right after this load completes.
                await StorageMgr.Instance.LoadUnsavedImgsAsync();
                this.mPatients = SortPatientsByCurrentSort(BuildUnsavedPatientRows());
                this.listViewResults.ItemsSource = this.mPatients;
                this.searchAllLocationsMessage.Visibility = Visibility.Collapsed;
                // If UnsavedImgs is null, the previous count is kept rather than reset to zero.
                this.mUnsavedCount = StorageMgr.Instance.UnsavedImgs != null ? StorageMgr.Instance.UnsavedImgs.Count : this.mUnsavedCount;
                ringMessage = this.mPatients.Count > 0 ? "Patients With Unsaved Images" : "No Unsaved Images";
                UpdateTodayStats();
            }
            catch (Exception ex)
            {
                App.LogTelemetry("SelectPatientPage.ShowUnsavedPatients failed", ex);
                // On failure the list and count keep their earlier values, and only the ring
                // message reports the error.
                ringMessage = "Couldn't load unsaved images — try again";
            }
            finally
            {
                // Runs on both success and failure, so the progress ring is always hidden with
                // whichever message was chosen last.
                UpdateListViewProgressRing(false, ringMessage);
            }
        }
        private async void AddPatientToCore(object sender, RoutedEventArgs e)
        {
            var btn = (Button)sender;
            // The sender and btnAdd are both disabled to block a second submit while validation
            // and the store call are awaited. btnAdd is re-enabled here only when validation
            // fails.
            btn.IsEnabled = false;
            this.btnAdd.IsEnabled = false;

            if (await ValidateFields())
            {
                var p = new Patient
                {
                    Lastname = this.mLastname.Trim(),
                    Firstname = this.mFirstname.Trim(),
                    MiddleInitial = this.mMiddleInitial.Trim(),
                    DOB = this.mDobMillis,
                    EMRId = this.mEmrId.Trim(),
                    Gender = Genders.genders.Where(x => x.Value == this.mGender?.Value).FirstOrDefault()?.Value
                };



                var btnText = this.btnAdd.Content.ToString().ToUpper();
                // The caption is upper-cased first, so "Update" and "UPDATE" both select the
                // update path.
                if (btnText == "UPDATE")
                {
                    p.Id = this.mPatientId;
                    // Reusing mPatientId makes the upsert overwrite the loaded patient instead of
                    // creating a new record.
                    await StorageMgr.Instance.CallDataStoreAsync(StorageMgr.DataStoreMethod.UpsertPatientAsync, new DataStoreMethodArgs { Patient = p });
                    await this.SearchForPatients(true);
                    // These lines return the form to add mode: Add caption, width 124, Cancel and
                    // Delete hidden, Search shown.
                    this.btnAdd.Content = "Add";
                    this.btnAdd.Width = 124;
                    this.btnCancel.Visibility = Visibility.Collapsed;
                    this.btnDelete.Visibility = Visibility.Collapsed;
                    this.btnSearch.Visibility = Visibility.Visible;
                }
                else
                {
                    await StorageMgr.Instance.CallDataStoreAsync(StorageMgr.DataStoreMethod.InsertPatientAsync, new DataStoreMethodArgs { Patient = p });
                    btn.IsEnabled = true;
                    //got here from ManageImgsPage because there x was no patient
                    //should be CurrentPatient now so go back there
                    if (StorageMgr.Instance.CurrentPatient != null)
                    {
                        GlobalHandlers.GlobalNavToPage(this.Frame, typeof(GalleryGridPage));
                        return;
                    }
                    else if (this.mSendingPage == typeof(SaveImgsPage))
                    { //went here from SaveImgsPage
                        GlobalHandlers.GlobalNavToPage(this.Frame, typeof(SaveImgsPage));
                        return;
                    }
                    else
                    {
                        if (App.aCurrentView != null)
                        {
                            GlobalHandlers.GlobalNavToPage(this.Frame, App.aCurrentView);
                        }
                        else
                        {
                            GlobalHandlers.GlobalNavToPage(this.Frame, typeof(GalleryGridPage));
                        }
                    }
                }
            }
            else
            {
                this.btnAdd.IsEnabled = true;
            }

        }
        private async void ShowScanDialog(object sender, RoutedEventArgs e)
        {
           
            var txt = await ScanPatientCodeAsync();

            // A cancelled or blank scan ends here. Any other text is trimmed before the barcode is
            // resolved.
            if (string.IsNullOrWhiteSpace(txt))
                return;

            await TryResolveTrialBarcodeAsync(txt.Trim());
        }

        private async void DeletePatientFromCore(object sender, RoutedEventArgs e)
        {
            var results = await Utils.ShowCustomChoiceDialogAsync("Are you sure you want to delete this patient?", "Delete Patient", "Cancel", "Delete", false);
            // Deletion goes ahead for every dialog result other than "1".
            if (results != "1")
            {
                Patient p = new Patient();
                p.Id = this.mPatientId;
                await StorageMgr.Instance.CallDataStoreAsync(StorageMgr.DataStoreMethod.DeletePatientAsync, new DataStoreMethodArgs { Patient = p });
                // The deleted id is suppressed before today's patients are reloaded.
                SuppressPatient(p.Id);
                await this.SearchForTodaysPatients();
                this.btnAdd.Content = "Add";
                this.btnAdd.Width = 124;
                this.btnCancel.Visibility = Visibility.Collapsed;
                this.btnDelete.Visibility = Visibility.Collapsed;
                this.btnSearch.Visibility = Visibility.Visible;
                // Clearing the form after the reload leaves no deleted patient's data in the edit
                // fields.
                this.ClearFormValues();
            }
        }

        private async void GoToPatientImgGallery()
        {

            GlobalHandlers.NavToManageImgsPage(this.Frame, typeof(ManageImgsPage));

        }

        

        private async void ShowDuplicateReview(object sender, RoutedEventArgs e)
        {
            await DuplicatePatientReviewDialog.ShowAsync(this.Frame);
        }

        // Scheduling toggle on each worklist row. Adds the patient to (or removes from) today's
        // schedule without opening anything.
        private async void ShedulePatientRowSchedule(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            var p = (btn?.DataContext) as Patient;
            // Rows without a Patient data context, or with an empty Guid, are ignored.
            if (btn == null || p == null || p.Id == Guid.Empty)
                return;

            // Scheduling needs an active location. Without one, the user is offered the
            // Connections dashboard and the method returns.
            if (string.IsNullOrWhiteSpace(App.aLocationId))
            {
                if (await Utils.ShowContinueDialogAsync(
                        "The worklist isn't running on this machine because no active location is set. Open Connections → MWL to set it up?",
                        "Worklist Not Available"))
                {
                    GlobalHandlers.GlobalNavToPage(this.Frame, typeof(ConnectionsDashboardPage));
                }
                return;
            }

            // Row buttons call async toggles but an async-void handler kills the process on failure.
            btn.IsEnabled = false;
            try
            {
                // mScheduledTodayIds decides the toggle direction. It is changed only after the
                // service call returns, so a thrown call leaves the set and the button visual
                // unchanged.
                if (this.mScheduledTodayIds.Contains(p.Id))
                {
                    await LocalDicomModalityWorklistService.Instance.RemoveScheduleEntryAsync(p.Id, "SelectPatientPage.schedule-toggle");
                    this.mScheduledTodayIds.Remove(p.Id);
                    ApplyScheduleToggleVisual(btn, false);
                    // The finally block still runs on this early return, so the button is
                    // re-enabled here too.
                    return;
                }

                var added = await LocalDicomModalityWorklistService.Instance.AddScheduleEntryAsync(
                    p,
                    "manual",
                    App.aAuth0User?.Profile["name"]?.ToString(),
                    "SelectPatientPage.schedule-toggle");
                // A false result leaves the row unscheduled and shows a dialog that points to the
                // MWL panel.
                if (added)
                {
                    this.mScheduledTodayIds.Add(p.Id);
                    ApplyScheduleToggleVisual(btn, true);
                    // A patient with no PID can never be matched by cameras, so adding them
                    // to the worklist is dead on arrival — say so.
                    if (!WorklistScheduleRules.IsServeableIdentity(p.EMRId))
                    {
                        await App.DisplayActivityMessage(true, "Added - won't appear on cameras until this patient has a Patient ID (MRN)", $"{p.Firstname} {p.Lastname}", p.Id);
                    }
                }
                else
                {
                    await Utils.ShowSimpleDialogAsync("The patient could not be added to today's worklist. Check the MWL panel under Config → DICOM Support → MWL for details.", "Worklist Add Failed");
                }
            }
            catch (Exception ex)
            {
                // The patient id is logged in "N" format: 32 hex digits with no hyphens.
                App.LogTelemetry("MwlScheduleToggleFailed", ex, new Dictionary<string, string> { { "patientId", p.Id.ToString("N") } });
            }
            finally
            {
                // Runs on every path, including errors, so the row button never stays disabled.
                btn.IsEnabled = true;
            }
        }

        private async void SearchForPatients(object sender, RoutedEventArgs e)
        {
            // The argument true is passed on to the parameterised SearchForPatients overload.
            await this.SearchForPatients(true);
        }

        private async void CheckForEndKey_WhenLastnameFocus(object sender, KeyRoutedEventArgs e)
        {
            // The key name is compared in upper case against "END". Any other key does nothing.
            if (e.Key.ToString().ToUpper() == "END")
            {
                // The cached patient list is cleared before today's patients are searched. The
                // null-conditional call skips the clear when the list is not set.
                StorageMgr.Instance.Patients?.Clear();
                await this.SearchForTodaysPatients();
            }
        }
    }
}
