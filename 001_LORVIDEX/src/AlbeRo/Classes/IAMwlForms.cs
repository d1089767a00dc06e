using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlbeRo.Entities;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace AlbeRo.Classes
{
    /// <summary>The small prompts the worklist tab asks with.</summary>
    public static class UIUtils
    {
        private static string sLastPatientId;

        /// <summary>
        /// Asks for a Patient ID (MRN); true when one was typed and confirmed. The ID typed is then read with
        /// <see cref="GetSimplePatientPromptID"/>. With <paramref name="allowBlank"/> an empty answer is accepted.
        /// </summary>
        public static async Task<bool> SimplePatientPromptDialog(FrameworkElement owner, bool selectAll, bool allowBlank)
        {
            var box = new TextBox
            {
                PlaceholderText = "Patient ID",
                Text = selectAll ? sLastPatientId ?? string.Empty : string.Empty,
            };
            var dialog = new ContentDialog
            {
                Title = "Add a patient to the worklist",
                Content = box,
                PrimaryButtonText = "Add",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
            };
            if (owner?.XamlRoot != null)
            {
                dialog.XamlRoot = owner.XamlRoot;
            }

            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            {
                return false;
            }

            string typed = box.Text?.Trim();
            if (string.IsNullOrEmpty(typed) && !allowBlank)
            {
                return false;
            }

            sLastPatientId = typed;
            return true;
        }

        /// <summary>The Patient ID the last prompt was answered with.</summary>
        public static string GetSimplePatientPromptID() => sLastPatientId;
    }

    /// <summary>The worklist's patient list as the worklist tab edits it.</summary>
    public static class IAMwlForms
    {
        /// <summary>
        /// Puts the patient with this Patient ID on today's worklist: the chart is found by its ID, and scheduled when
        /// exactly one active chart has it. False when none (or several) do.
        /// </summary>
        public static async Task<bool> AddConfiguredPatientId(string patientId)
        {
            if (string.IsNullOrWhiteSpace(patientId))
            {
                return false;
            }

            string wanted = patientId.Trim();
            List<Patient> matches = ((await ApiService.Instance.LoadTrialPatientsByEmrIdAsync(wanted)) ?? new System.Collections.ObjectModel.ObservableCollection<Patient>())
                .Where(p => p != null && !p.IsHidden && string.Equals(p.EMRId?.Trim(), wanted, StringComparison.OrdinalIgnoreCase))
                .GroupBy(p => p.Id)
                .Select(group => group.First())
                .ToList();
            if (matches.Count != 1)
            {
                await App.AppendSupportDiagnosticAsync("ConnectionsDashboard",
                    "stage=worklist-add-patient-id-unmatched matches=" + matches.Count, null);
                return false;
            }

            string operatorName = null;
            try
            {
                operatorName = App.aAuth0User?.Profile?["name"]?.ToString();
            }
            catch (Exception)
            {
                // No signed-in name: the entry is recorded without one.
            }

            return await LocalDicomModalityWorklistService.Instance.AddScheduleEntryAsync(
                matches.First(),
                "manual",
                operatorName,
                "ConnectionsDashboard.add-patient-id");
        }
    }
}
