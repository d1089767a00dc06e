// The Clinical trials tab: the trial subject mapping's preview and the TrialKit form's previews, hints and the study
// settings fetched from the account. The handlers the view names are in Views/Pages/ConfigPage.xaml.cs,
// LanroRex/AlbeRo/DevicesConfig/ConfigPage.cs and AlbeRo/ConfigPage.9.xaml.cs; the members they call are here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using AlbeRo.Classes;
using LORVIDEX.Core.Trial;
using Newtonsoft.Json.Linq;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace AlbeRo
{
    public sealed partial class ConfigPage : Page
    {
        /// <summary>Shows what the trial subject mapping makes of its first example code (name, EMR id, label), or why it cannot.</summary>
        private void UpdateTrialPreview()
        {
            var preset = new TrialSubjectMappingPreset
            {
                IsEnabled = toggleTrialMode.IsOn,
                FlexibleExampleMatching = chkTrialAnyOrder.IsChecked == true,
                CodeExamples = txtTrialCodeExamples.Text,
                CodePattern = txtTrialCodePattern.Text,
                FirstNameTemplate = txtTrialFirstName.Text,
                LastNameTemplate = txtTrialLastName.Text,
                EmrIdTemplate = txtTrialEmrId.Text,
                DateOfBirthSentinel = txtTrialDobSentinel.Text,
                DisplayLabelTemplate = txtTrialLabel.Text,
                DeviceFilter = txtTrialDeviceFilter.Text
            };
            string example = preset.GetFirstExample();
            if (string.IsNullOrWhiteSpace(example))
            {
                txtTrialPreview.Text = "Add an example subject code to see what it becomes.";
                return;
            }

            if (!preset.MatchesCode(example))
            {
                txtTrialPreview.Text = "The example " + example + " does not match the code pattern.";
                return;
            }

            TrialSubjectDraft draft = preset.MakeDraft(example);
            txtTrialPreview.Text = draft == null
                ? "The example " + example + " makes no subject."
                : example + " → " + JoinDisplayParts(" · ", new[] { draft.LastName, draft.FirstName, "EMR " + draft.EmrId, draft.DisplayLabel });
        }

        /// <summary>Says how long a photo waits for its TrialKit subject and how often it is checked, from the four wait fields.</summary>
        private void UpdateTrialKitWaitSchedulePreview()
        {
            string days = NormalizeConfigText(txtTrialKitWaitWindowDays.Text);
            string first = NormalizeConfigText(txtTrialKitWaitFirstCheckMinutes.Text);
            string spacing = NormalizeConfigText(txtTrialKitWaitCheckSpacingMinutes.Text);
            string fastHours = NormalizeConfigText(txtTrialKitWaitFastWindowHours.Text);
            if (days == null && first == null && spacing == null && fastHours == null)
            {
                txtTrialKitWaitSchedulePreview.Text = "A photo whose subject is not in TrialKit yet waits with the standard schedule.";
                return;
            }

            txtTrialKitWaitSchedulePreview.Text = "A photo whose subject is not in TrialKit yet waits "
                + (days == null ? "the standard time" : "up to " + days + " day(s)")
                + (first == null ? string.Empty : "; first check after " + first + " minute(s)")
                + (spacing == null ? string.Empty : "; then every " + spacing + " minute(s)")
                + (fastHours == null ? string.Empty : " during the first " + fastHours + " hour(s)")
                + ".";
        }

        /// <summary>Says how a scanned subject ID is turned into TrialKit's, from the two examples.</summary>
        private void UpdateTrialKitIdPreview()
        {
            string scanned = NormalizeConfigText(txtTrialKitIdScanned.Text);
            string trialKit = NormalizeConfigText(txtTrialKitIdTrialKit.Text);
            // No rule when an example is missing or the two don't match one: the IDs go as scanned.
            TrialKitSubjectIdRule rule = scanned == null || trialKit == null ? null : TrialKitSubjectIdRule.FromExamples(scanned, trialKit);
            txtTrialKitIdPreview.Text = rule == null
                ? "Scanned subject IDs are sent to TrialKit as they are."
                : rule.Describe();
        }

        /// <summary>Lists the device rules (which device's photos go to which form and field).</summary>
        private void LoadTrialKitDeviceRoutes()
        {
            List<TrialKitDeviceRoute> routes = TrialKitDeviceRouting.Parse(App.aTrialKitDeviceRoutes);
            txtTrialKitDeviceRoutes.Text = routes.Count == 0
                ? "Every device uses the default form and field."
                : string.Join("\n", routes.Select(route => route.DeviceName + " → form " + route.FormId + ", field " + route.FieldId));
        }

        /// <summary>Says whether a TrialKit password or access key is kept on this PC (never the secret itself).</summary>
        private void UpdateTrialKitSecretHints()
        {
            bool password = !string.IsNullOrEmpty(TrialKitService.ReadSecret("password"));
            bool accessKey = !string.IsNullOrEmpty(TrialKitService.ReadSecret("accesskey"));
            txtTrialKitSecretHint.Text = password || accessKey
                ? "A TrialKit " + (accessKey ? "access key" : "password") + " is saved on this PC."
                : "No TrialKit password or access key is saved on this PC yet.";
        }

        /// <summary>The check card is live once TrialKit sync is on and the numbers it needs are filled in.</summary>
        private void UpdateTrialRailState()
        {
            bool ready = toggleTrialKitSync.IsOn
                && NormalizeConfigText(txtTrialKitHostId.Text) != null
                && NormalizeConfigText(txtTrialKitStudyId.Text) != null
                && NormalizeConfigText(txtTrialKitSiteId.Text) != null;
            railTestCard.Opacity = ready ? 1d : 0.5d;
            btnTrialKitTest.IsEnabled = toggleTrialKitSync.IsOn;
        }

        /// <summary>Asks which of the account's TrialKit studies to use; null when the user cancels.</summary>
        private async Task<JObject> PickTrialKitStudyAsync(JArray items)
        {
            List<JObject> studies = items.OfType<JObject>().ToList();
            var list = new ListView
            {
                ItemsSource = studies.Select(study => study.Value<string>("studylabel") ?? study.Value<string>("studyid") ?? "(unnamed study)").ToList(),
                SelectionMode = ListViewSelectionMode.Single,
                SelectedIndex = 0
            };
            var dialog = new ContentDialog
            {
                Title = "Choose the TrialKit study",
                Content = list,
                PrimaryButtonText = "Use this study",
                CloseButtonText = "Cancel"
            };
            ContentDialogResult answer = await dialog.ShowAsync();
            return answer == ContentDialogResult.Primary && list.SelectedIndex >= 0 ? studies[list.SelectedIndex] : null;
        }

        /// <summary>Fills the TrialKit form with a study's settings from the account and saves them.</summary>
        private void ApplyTrialKitStudyConfig(JObject cfg)
        {
            void Take(TextBox box, string key)
            {
                string value = cfg.Value<string>(key);
                if (value != null)
                {
                    box.Text = value.Trim();
                }
            }

            Take(txtTrialKitEmail, "email");
            Take(txtTrialKitHostId, "hostid");
            Take(txtTrialKitStudyId, "studyid");
            Take(txtTrialKitSiteId, "siteid");
            Take(txtTrialKitFormId, "formid");
            Take(txtTrialKitFieldId, "fieldid");
            Take(txtTrialKitIntervalId, "intervalid");
            JToken routes = cfg["deviceroutes"];
            if (routes is JArray)
            {
                App.aTrialKitDeviceRoutes = routes.ToString(Newtonsoft.Json.Formatting.None);
            }

            if (!SaveTrialKitSettingsFromUi())
            {
                txtTrialKitFetchStatus.Text = "The study settings were filled in but not saved: " + txtTrialKitStatus.Text;
                return;
            }

            UpdateTrialKitIdPreview();
            UpdateTrialKitDiscoveredNameHints();
            LoadTrialKitDeviceRoutes();
            UpdateTrialRailState();
            txtTrialKitFetchStatus.Text = "Filled in the settings of \"" + (cfg.Value<string>("studylabel") ?? "the study") + "\". Press Test to check them.";
        }
    }
}
