using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlbeRo.Entities;
using LORVIDEX.Core.Patients;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The review of the patient pairs that look like one patient twice: one line per pair with why. Merging is done in the
    /// web app (the first button opens it); with a frame, the second button opens the picked pair's first patient here.
    /// </summary>
    public static class DuplicatePatientReviewDialog
    {
        public static Task ShowAsync(Frame frame)
        {
            return ShowAsync(DuplicatePatientAlertService.Instance.GetCachedCandidates(), frame);
        }

        public static async Task ShowAsync(IReadOnlyList<DuplicatePatientCandidate> candidates, Frame frame = null)
        {
            candidates = candidates ?? new List<DuplicatePatientCandidate>();
            var list = new ListView
            {
                SelectionMode = ListViewSelectionMode.Single,
                ItemsSource = candidates.Select(Describe).ToList(),
            };
            var dialog = new ContentDialog
            {
                Title = candidates.Count == 0 ? "No Duplicate Patients" : "Possible Duplicate Patients",
                Content = candidates.Count == 0
                    ? new TextBlock { Text = "No patients of this location look like the same patient twice.", TextWrapping = TextWrapping.Wrap }
                    : list,
                PrimaryButtonText = candidates.Count == 0 ? string.Empty : "Merge in Web App",
                SecondaryButtonText = candidates.Count == 0 || frame == null ? string.Empty : "Open Patient",
                CloseButtonText = "Close",
            };

            DuplicatePatientAlertService.Instance.NoteReviewOpen(dialog);
            ContentDialogResult result;
            try
            {
                result = await dialog.ShowAsync();
            }
            finally
            {
                DuplicatePatientAlertService.Instance.NoteReviewOpen(null);
            }

            if (result == ContentDialogResult.Primary)
            {
                await Windows.System.Launcher.LaunchUriAsync(new Uri(App.WebAppUrl));
            }
            else if (result == ContentDialogResult.Secondary && frame != null)
            {
                DuplicatePatientCandidate picked = list.SelectedIndex >= 0 ? candidates[list.SelectedIndex] : candidates[0];
                Patient patient = DuplicatePatientAlertService.Instance.FindPatient(picked.PatientIdA)
                    ?? await StorageMgr.Instance.GetPatient(picked.PatientIdA, true);
                if (patient != null)
                {
                    StorageMgr.Instance.CurrentPatient = patient;
                    GlobalHandlers.GlobalNavToPage(frame, typeof(GalleryGridPage));
                }
            }
        }

        private static string Describe(DuplicatePatientCandidate candidate)
        {
            string why = candidate.Reason == DuplicateMatchReason.EmrExact ? "same EMR id" : "same name and birth date";
            return Name(candidate.PatientIdA) + "  and  " + Name(candidate.PatientIdB) + "  (" + why + ")";
        }

        private static string Name(Guid patientId)
        {
            Patient patient = DuplicatePatientAlertService.Instance.FindPatient(patientId);
            return patient == null ? patientId.ToString("D") : patient.LastFirstToString + " " + patient.EmrIdDOBToString;
        }
    }
}
