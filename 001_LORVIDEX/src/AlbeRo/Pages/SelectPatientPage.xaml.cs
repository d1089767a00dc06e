/*
 * Backs the patient selection page. It validates the name, date of birth, EMR ID and gender inputs
 * into member fields, and turns a scanned code into filled form fields, a trial subject offer or
 * an EMR ID search. It also loads search result rows and the activity feed. Each load captures the
 * page generation, patient revision, tenant and location before awaiting, and drops its results if
 * IsCurrentPageRequest fails or the revision has changed. Data change events rerun the live data
 * refresh.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using LORVIDEX.Core.Patients;
using AlbeRo.Classes;
using AlbeRo.Entities;
using Windows.UI.Xaml.Controls;

namespace AlbeRo
{
    public sealed partial class SelectPatientPage : Page
    {
        /// <summary>
        /// Checks the fields in a fixed order: last name, first name, date of birth, EMR ID, then
        /// length limits. The first failure shows a dialog, focuses the offending box (the date of
        /// birth has no box to focus) and returns false. Member fields read before the failure keep
        /// their new values.
        /// </summary>
        private async Task<bool> ValidateFields()
        {

            // The member field is assigned before it is checked, so it changes even when
            // validation fails.
            mLastname = txtLastname.Text;
            if (string.IsNullOrWhiteSpace(mLastname))
            {
                await Utils.ShowSimpleDialogAsync(
                    "A lastname must be specified before continuing",
                    "Please specify a Lastname");
                txtLastname.Focus(Windows.UI.Xaml.FocusState.Keyboard);
                return false;
            }

            //-----------------
            // validate Firstname
            mFirstname = txtFirstname.Text;
            if (string.IsNullOrWhiteSpace(mFirstname))
            {
                await Utils.ShowSimpleDialogAsync(
                    "A firstname must be specified before continuing",
                    "Please specify a Firstname");
                txtFirstname.Focus(Windows.UI.Xaml.FocusState.Keyboard);
                return false;
            }

            //-----------------
            // validate Middle Initial
            mMiddleInitial = txtMiddleInitial.Text;  // its OK if its empty

            //-----------------
            // validate Date of Birth
            if (txtDobYear.Text.Length == 4 &&
                txtDobMonth.Text.Length == 2 &&
                txtDobDay.Text.Length == 2)
            {
                // For example, month "03", day "07" and year "1985" join to "03/07/1985", which
                // the exact MM/dd/yyyy parse with invariant culture accepts. A month typed as "3"
                // fails the length check, so this block is skipped.
                var dateString = string.Join("/", new string[] {
                    txtDobMonth.Text,
                    txtDobDay.Text,
                    txtDobYear.Text
                });

                bool dateParsed = DateTime.TryParseExact(dateString, 
                    "MM/dd/yyyy", 
                    CultureInfo.InvariantCulture, 
                    DateTimeStyles.None, 
                    out DateTime parsedDate);
                var strippedDate = DateTimeUtils.GetDateZeroTime(parsedDate);
                // An unparseable text date, or one after the picker's MaxYear, clears the picker
                // so the null check below rejects it. Only an accepted date also sets mDobMillis.
                if (!dateParsed || strippedDate > dateDOB.MaxYear)
                {
                    dateDOB.SelectedDate = null;
                }
                else
                {
                    dateDOB.SelectedDate = strippedDate;
                    mDobMillis = DateTimeUtils.ConvertDateTimeToMillis(strippedDate);
                }
            }

            // If the text boxes were not all filled to full length, the picker's existing
            // selection is what gets checked here.
            if (dateDOB.SelectedDate == null)
            {
                await Utils.ShowSimpleDialogAsync(
                    "A date of birth must be specified before continuing",
                    "Please specify Date of Birth");
                return false;
            }

            //--------------------------------

            mEmrId = txtEmrId.Text;
            if (string.IsNullOrWhiteSpace(mEmrId))
            {
                await Utils.ShowSimpleDialogAsync(
                    "An EMRID must be specified before continuing",
                    "Please specify an EMRID");
                txtEmrId.Focus(Windows.UI.Xaml.FocusState.Keyboard);
                return false;
            }

            // Length limits are checked only after every required field is present. A null result
            // means all three values fit.
            PatientFieldLimits.TooLongField tooLong = PatientFieldLimits.FirstTooLong(
                mFirstname,
                mLastname,
                mEmrId);
            if (tooLong != null)
            {
                PatientFieldTooLongException ex = new PatientFieldTooLongException(tooLong);
                await Utils.ShowSimpleDialogAsync(ex.Message, "Too long for Unified");
                // Focus follows the reported field name. Any name other than the two listed sends
                // focus to the EMR ID box.
                switch (tooLong.Name)
                {
                    case "last name":
                        txtLastname.Focus(Windows.UI.Xaml.FocusState.Keyboard);
                        break;
                    case "first name":
                        txtFirstname.Focus(Windows.UI.Xaml.FocusState.Keyboard);
                        break;
                    default:
                        txtEmrId.Focus(Windows.UI.Xaml.FocusState.Keyboard);
                        break;
                }

                return false;
            }

            // Gender is read only after every check has passed, so a failed validation leaves
            // mGender unchanged.
            mGender = (Gender)comboGender.SelectedItem;

            return true;

        }

        /// <summary>
        /// Resolves a scanned code through the <see cref="LORVIDEX.Core.Trial.PatientBarcodeParser"/>
        /// pipeline - a payload with patient fields fills Identifier/First/Last/DOB; an identifier-only payload
        /// that looks like a trial subject ID is offered registration via ConfirmAndResolveTrialSubjectAsync.
        /// Otherwise falls back to the raw EMR-ID search.
        /// </summary>
        private async Task TryResolveTrialBarcodeAsync(string payload)
        {
            // The catch-all around Parse makes a throwing payload follow the same path as a null
            // result.
            LORVIDEX.Core.Trial.ParsedPatientFields parsed = null;
            try { parsed = LORVIDEX.Core.Trial.PatientBarcodeParser.Parse(payload, BarcodePayloadJson.Flatten); }
            catch { /* never let a bad payload crash the scan handler */ }

            if (parsed == null)
            {
                await ShowScanMessageAsync($"No patient fields found in scanned code.");
                return;
            }

            // Fall back to the default preset when none is installed.
            var preset = App.aTrialSubjectPreset ?? LORVIDEX.Core.Trial.TrialSubjectMappingPreset.CreateDefault();

            // An identifier-only code is tried in order: first a preset code match, then a
            // pattern-only match while trial mode is off, and finally treatment as a plain EMR ID.
            if (parsed.IsFallbackIdentifierOnly)
            {
                string normalized = LORVIDEX.Core.Trial.TrialSubjectMappingPreset.NormalizeCode(parsed.Identifier);
                if (preset.MatchesCode(normalized))
                {
                    // Passes false here, while the pattern-only branch below passes true.
                    await OfferTrialSubjectAsync(preset, false, normalized);
                    return;
                }

                if (!preset.IsEnabled && preset.PatternMatchesCode(normalized))
                {
                    // Trial mode is off, but this code looks like a trial subject ID by pattern alone.
                    await OfferTrialSubjectAsync(preset, true, normalized);
                    return;
                }

                // Unrecognized code: fill the identifier and continue with the raw EMR-search workflow below.
                txtEmrId.Text = parsed.Identifier;

                if (preset.IsEnabled)
                {
                    // Trial mode is on but this code doesn't look like a trial subject ID - tell the user
                    // what was expected (first example code).
                    string example = preset.GetFirstExample();
                    // With no example configured, the message falls back to generic wording about
                    // the code format.
                    string expectation = !string.IsNullOrEmpty(example) ? $"a code like {example}" : "the configured trial code format";
                    await ShowScanMessageAsync($"\"{normalized}\" doesn't look like a trial subject ID (expected {expectation}), so no trial subject was created. The code was placed in the EMR ID field and searched instead. You can update the example IDs under Config > Clinical Trials.");
                }

                // Fall back to raw-EMR-ID workflow: search for existing patient, or the user enters details and Adds.
                await SearchForPatients(true);
                // The search has already run, so returning here skips the identity-filling branch.
                return;
            }

            // Full identity payload: fill the form.
            if (!string.IsNullOrEmpty(parsed.FirstName)) txtFirstname.Text = parsed.FirstName;
            // Only non-empty parsed values overwrite the form, so a blank field in the payload
            // keeps what the user typed.
            if (!string.IsNullOrEmpty(parsed.LastName)) txtLastname.Text = parsed.LastName;
            if (!string.IsNullOrEmpty(parsed.Identifier)) txtEmrId.Text = parsed.Identifier;
            // The date is split into zero-padded boxes, for example 1985-03-07 into "03", "07" and
            // "1985". This matches the 2/2/4 lengths ValidateFields requires.
            if (parsed.DateOfBirth.HasValue)
            {
                txtDobMonth.Text = parsed.DateOfBirth.Value.Month.ToString("D2");
                txtDobDay.Text = parsed.DateOfBirth.Value.Day.ToString("D2");
                txtDobYear.Text = parsed.DateOfBirth.Value.Year.ToString("D4");
            }
            // Nothing is validated or saved here. The user must still press Add or Search.
            await ShowScanMessageAsync("Scanned details were filled into the form. Review them, then press Add or Search.");
        }

        /// <summary>
        /// Rebuilds the bound result rows with activity data. It clones the rows and the visible
        /// recent roster, prepares replacements, and swaps them in only if the request is still
        /// current.
        /// </summary>
        private async Task HydrateActivityRowsAsync(ObservableCollection<Patient> boundRows)
        {
            // These are captured before any await so that staleness can be detected afterwards.
            int pageGeneration = mPageGeneration;
            int patientRevision = mPatientRevision;
            int loadTenantId = App.aTenantId.GetValueOrDefault();
            string loadLocationId = App.aLocationId;

            List<Patient> rows;
            Dictionary<Guid, Patient> roster;
            using (App.EnterUiSection("SelectPatient.ActivityRowHydration.Prepare"))
            {
                // Rows are cloned so that preparation works on copies, not on the objects bound to
                // the list.
                rows = boundRows.Select(ClonePatient).ToList();
                // A null roster is treated as empty. GroupBy keeps the first patient per Id, so
                // duplicate Ids cannot make ToDictionary throw.
                roster = (mRecentPatientRoster ?? new ObservableCollection<Patient>())
                    .Where(IsVisiblePatient)
                    .Select(ClonePatient)
                    .GroupBy(p => p.Id)
                    .ToDictionary(g => g.Key, g => g.First());
            }
            // Any exception from preparation or binding is caught, and the list keeps its current
            // rows.
            try
            {
                ObservableCollection<Patient> prepared = await PrepareActivityRowsAsync(rows, roster, loadTenantId, loadLocationId);
                // Results are discarded if the page request changed, the patient revision moved,
                // or mPatients was replaced by a different collection while preparing.
                if (!IsCurrentPageRequest(pageGeneration, loadTenantId, loadLocationId) || patientRevision != mPatientRevision || mPatients != boundRows) return;
                using (App.EnterUiSection("SelectPatient.ActivityRowHydration.Apply"))
                {
                    mPatients = prepared;
                    listViewResults.ItemsSource = mPatients;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Shows a loading header and asks the data store to load recent activity. It then
        /// snapshots and clones the visible patients and binds them if the request is still
        /// current.
        /// </summary>
        private async Task LoadActivityFeedAsync()
        {
            int pageGeneration = mPageGeneration;
            int patientRevision = mPatientRevision;
            int loadTenantId = App.aTenantId.GetValueOrDefault();
            string loadLocationId = App.aLocationId;

            using (App.EnterUiSection("SelectPatient.LoadActivityFeed.Start"))
            {
            txtActivityFeedHeader.Text = "Loading Activity Feed...";
            }
            try
            {
                using (App.EnterUiSection("SelectPatient.LoadActivityFeed.StartLoad"))
                {
                    await StorageMgr.Instance.CallDataStoreAsync(
                        StorageMgr.DataStoreMethod.LoadRecentActivityAsync,
                        new DataStoreMethodArgs());
                }
                // The first staleness check runs right after the store load, before the feed is
                // read.
                if (!IsCurrentPageRequest(pageGeneration, loadTenantId, loadLocationId)) return;

                ObservableCollection<Patient> activity;
                using (App.EnterUiSection("SelectPatient.LoadActivityFeed.Snapshot"))
                {
                activity = new ObservableCollection<Patient>(SnapshotVisiblePatients(StorageMgr.Instance.ActivityFeed).Select(ClonePatient));
                }
                await Task.Run(() => { });
                // The second check also requires the patient revision to be unchanged before
                // binding.
                if (!IsCurrentPageRequest(pageGeneration, loadTenantId, loadLocationId) || patientRevision != mPatientRevision) return;
                using (App.EnterUiSection("SelectPatient.LoadActivityFeed.Bind"))
                {
                mRecentActivity = activity;
                listRecentActivity.ItemsSource = mRecentActivity;
                // blank out the header if empty
                if (mRecentActivity == null || mRecentActivity.Count == 0)
                    txtActivityFeedHeader.Text = string.Empty;
                else
                    txtActivityFeedHeader.Text = "Activity Today";
                // These updates run only on the path where a fresh feed was bound.
                UpdateSecondaryRailVisibility();
                UpdateTodayStats();
                }
            }
            catch (Exception ex)
            {
                // On failure, the header is cleared only when this request is still current, so a
                // newer load's header is left untouched.
                App.LogTelemetry("SelectPatient activity feed load failed", ex);
                if (IsCurrentPageRequest(pageGeneration, loadTenantId, loadLocationId))
                    txtActivityFeedHeader.Text = string.Empty;
            }
        }

        /// <summary>
        /// Each data change notification awaits a live data refresh. An async void signature
        /// matches the event handler delegate.
        /// </summary>
        private async void OnChanged(object sender, DataChangeEventArgs e)
        {
            await RefreshLiveDataAsync();
        }
    }
}
