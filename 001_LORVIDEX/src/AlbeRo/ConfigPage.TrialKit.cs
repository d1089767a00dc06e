using System;
using System.Globalization;
using System.Linq;
using AlbeRo.Classes;
using LORVIDEX.Core.Edc;
using Windows.UI.Xaml.Controls;

namespace AlbeRo
{
    /// <summary>The TrialKit section: its settings read back from the page, and the last connection check kept and shown again.</summary>
    public sealed partial class ConfigPage : Page
    {
        private const string TrialKitLastCheckKey = "trialkit.lastcheck";

        /// <summary>
        /// Saves the TrialKit fields to the settings the TrialKit service reads and applies the enrollment wait's schedule;
        /// false (with why in the status line) when a wait number is not one the schedule takes.
        /// </summary>
        private bool SaveTrialKitSettingsFromUi()
        {
            TrialKitEnrollmentWaitSettings waitSettings = TrialKitEnrollmentWaitSettings.Parse(
                txtTrialKitWaitWindowDays.Text, txtTrialKitWaitFirstCheckMinutes.Text,
                txtTrialKitWaitFastWindowHours.Text, txtTrialKitWaitCheckSpacingMinutes.Text, out string waitProblem);
            if (waitSettings == null)
            {
                txtTrialKitStatus.Text = waitProblem;
                return false;
            }

            App.aTrialKitEnabled = toggleTrialKitSync.IsOn;
            App.aTrialKitEmail = (txtTrialKitEmail.Text ?? string.Empty).Trim();
            App.aTrialKitHostId = (txtTrialKitHostId.Text ?? string.Empty).Trim();
            App.aTrialKitStudyId = (txtTrialKitStudyId.Text ?? string.Empty).Trim();
            App.aTrialKitSiteId = (txtTrialKitSiteId.Text ?? string.Empty).Trim();
            App.aTrialKitFormId = (txtTrialKitFormId.Text ?? string.Empty).Trim();
            App.aTrialKitFieldId = (txtTrialKitFieldId.Text ?? string.Empty).Trim();
            App.aTrialKitIntervalId = (txtTrialKitIntervalId.Text ?? string.Empty).Trim();
            App.aTrialKitCreateRecords = chkTrialKitCreateRecords.IsChecked == true;
            App.aTrialKitCompleteForms = chkTrialKitCompleteForms.IsChecked == true;
            App.aTrialKitOutOfWindowUnscheduled = cmbTrialKitOutOfWindow.SelectedIndex == 1;
            App.aTrialKitIdExampleScanned = (txtTrialKitIdScanned.Text ?? string.Empty).Trim();
            App.aTrialKitIdExampleTrialKit = (txtTrialKitIdTrialKit.Text ?? string.Empty).Trim();
            App.aTrialKitWaitWindowDays = (txtTrialKitWaitWindowDays.Text ?? string.Empty).Trim();
            App.aTrialKitWaitCheckSpacingMinutes = (txtTrialKitWaitCheckSpacingMinutes.Text ?? string.Empty).Trim();
            App.aTrialKitWaitFirstCheckMinutes = (txtTrialKitWaitFirstCheckMinutes.Text ?? string.Empty).Trim();
            App.aTrialKitWaitFastWindowHours = (txtTrialKitWaitFastWindowHours.Text ?? string.Empty).Trim();
            TrialKitEnrollmentWait.Configure(waitSettings);
            return true;
        }

        /// <summary>When the check found the one TrialKit host this sign-in acts as and none is set, that host is taken.</summary>
        private void ApplyTrialKitActingAsDiscovery(TrialKitService.TrialKitTestReport report)
        {
            if (report == null || report.HostChoices.Count != 1 || !string.IsNullOrWhiteSpace(App.aTrialKitHostId))
            {
                return;
            }

            TrialKitHostChoice host = report.HostChoices[0];
            App.aTrialKitHostId = host.HostId ?? string.Empty;
            txtTrialKitHostId.Text = App.aTrialKitHostId;
        }

        /// <summary>Keeps the outcome of the last check (when, whether all passed, where it stopped) to show when the page opens again.</summary>
        private void PersistTrialKitCheck(TrialKitService.TrialKitTestReport report)
        {
            if (report == null)
            {
                return;
            }

            string summary = DateTimeOffset.Now.ToString("g", CultureInfo.CurrentCulture) + ": "
                + (report.AllOk ? "every check passed" : "stopped at " + (report.FirstFailedStep ?? "a step"));
            App.WriteSettingText(TrialKitLastCheckKey, summary);
        }

        /// <summary>Shows the last check kept.</summary>
        private void RenderPersistedTrialKitCheck()
        {
            string summary = App.ReadSettingText(TrialKitLastCheckKey);
            if (!string.IsNullOrWhiteSpace(summary) && string.IsNullOrWhiteSpace(txtTrialKitTestHint.Text))
            {
                txtTrialKitTestHint.Text = "Last check " + summary + ".";
            }
        }

        /// <summary>Says which TrialKit host the IDs on the page name, as the last check found them.</summary>
        private void UpdateTrialKitDiscoveredNameHints()
        {
            string host = (App.aTrialKitHostId ?? string.Empty).Trim();
            txtTrialKitFetchStatus.Text = host.Length == 0
                ? "No TrialKit host chosen yet: press Test to find it."
                : "TrialKit host " + host + (string.IsNullOrWhiteSpace(App.aTrialKitStudyId) ? string.Empty : ", study " + App.aTrialKitStudyId.Trim()) + ".";
        }
    }
}
