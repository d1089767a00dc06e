using System;
using System.Collections.Generic;
using System.Linq;
using AlbeRo.Classes;
using AlbeRo.Entities;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;

namespace AlbeRo
{
    /// <summary>
    /// Saves the changed images to the current patient through StorageMgr.SaveImgAsync (which persists them and
    /// starts their upload). With no current patient it first sends the user to SelectPatientPage, which comes back here.
    /// </summary>
    public sealed partial class SaveImgsPage : Page
    {
        public SaveImgsPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            App.aCurrentView = typeof(SaveImgsPage);
            listDirtyImgs.ItemsSource = DirtyImgs();
            Patient patient = StorageMgr.Instance.CurrentPatient;
            txtStatus.Text = patient == null ? "Pick or add the patient these images belong to." : "Save to " + patient.LastFirstToString + "?";
        }

        private static List<Img> DirtyImgs()
        {
            return StorageMgr.Instance.ChangedImgs.Concat(StorageMgr.Instance.Imgs ?? Enumerable.Empty<Img>())
                .Where(i => i.IsDirty).GroupBy(i => i.Id).Select(g => g.First()).ToList();
        }

        private async void btnSave_Click(object sender, RoutedEventArgs e)
        {
            Patient patient = StorageMgr.Instance.CurrentPatient;
            if (patient == null)
            {
                GlobalHandlers.GlobalNavToPage(Frame, typeof(SelectPatientPage));
                return;
            }

            btnSave.IsEnabled = false;
            int saved = 0, failed = 0;
            foreach (Img img in DirtyImgs())
            {
                txtStatus.Text = $"Saving {saved + failed + 1}...";
                bool ok;
                try
                {
                    ok = await StorageMgr.Instance.SaveImgAsync(img, patient);
                }
                catch (Exception ex)
                {
                    App.LogTelemetry("SaveImgsPage.Save failed", ex);
                    ok = false;
                }
                if (ok) { img.IsDirty = false; saved++; } else { failed++; }
            }
            btnSave.IsEnabled = true;

            if (failed == 0)
            {
                StorageMgr.Instance.ClearDirtyImgs();
                GlobalHandlers.GlobalNavToPage(Frame, typeof(GalleryGridPage), true);
                return;
            }
            listDirtyImgs.ItemsSource = DirtyImgs();
            txtStatus.Text = $"{saved} saved, {failed} not saved. They stay in the unsaved list.";
        }

        private void btnDiscard_Click(object sender, RoutedEventArgs e)
        {
            foreach (Img img in DirtyImgs())
            {
                img.IsDirty = false;
            }
            StorageMgr.Instance.ClearDirtyImgs();
            GlobalHandlers.GlobalNavToPage(Frame, StorageMgr.Instance.CurrentPatient != null ? typeof(GalleryGridPage) : typeof(SelectPatientPage), true);
        }
    }
}
