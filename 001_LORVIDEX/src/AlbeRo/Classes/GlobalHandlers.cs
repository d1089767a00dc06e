using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Graphics.Printing;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace AlbeRo.Classes
{
    /// <summary>What a page hands the next one: who sent it, the patient and image to show, a search to run.</summary>
    public sealed class ParamsDTO
    {
        public Type SendingPage { get; set; }
        public Guid PatientId { get; set; }
        public Guid? ImgId { get; set; }
        public string Lastname { get; set; }
        public string Firstname { get; set; }
        public string MiddleInitial { get; set; }
        public string EMRId { get; set; }
        public long DOBMillis { get; set; }
        public string Server { get; set; }
        public string ID { get; set; }
        public string ExamID { get; set; }
        public string SeriesUID { get; set; }
        public string ObjectUID { get; set; }
    }

    /// <summary>
    /// The navigation between the app's pages and the buttons every page's action bar carries
    /// (search, settings, camera, get file, print, views, export, config, logout).
    /// </summary>
    public static class GlobalHandlers
    {
        /// <summary>What ManageImgsPage is opened with.</summary>
        public sealed class ManageImgsParams
        {
            public Type SendingPage { get; set; }
            public bool ClickedByUser { get; set; }
            public bool Transferring { get; set; }
        }

        /// <summary>
        /// Navigates to <paramref name="page"/>; the page loads the current patient by id whenever there is one,
        /// and <paramref name="imgId"/> names the image to bring into view.
        /// </summary>
        public static bool GlobalNavToPage(Frame frame, Type page, bool passPatientId = false, Guid? imgId = null)
        {
            if (frame == null || page == null)
            {
                return false;
            }

            var parameters = new ParamsDTO
            {
                SendingPage = frame.CurrentSourcePageType,
                ImgId = imgId
            };
            Entities.Patient patient = StorageMgr.Instance.CurrentPatient;
            if (patient != null)
            {
                parameters.PatientId = patient.Id;
            }

            App.aCurrentView = page;
            return frame.Navigate(page, parameters);
        }

        /// <summary>Navigates to <paramref name="page"/> on the UI thread's frame (after a sign-in or a resume).</summary>
        public static Task<bool> NavToPage(Frame frame, Type page)
        {
            return Task.FromResult(GlobalNavToPage(frame, page));
        }

        public static bool NavToManageImgsPage(Frame frame, Type page, bool clickedByUser = true, bool transferring = false)
        {
            if (frame == null || page == null)
            {
                return false;
            }

            return frame.Navigate(page, new ManageImgsParams
            {
                SendingPage = frame.CurrentSourcePageType,
                ClickedByUser = clickedByUser,
                Transferring = transferring
            });
        }

        /// <summary>Search: back to patient selection, leaving the current patient.</summary>
        public static void GlobalSearchButtonHandler(Frame frame)
        {
            StorageMgr.Instance.CurrentPatient = null;
            GlobalNavToPage(frame, typeof(SelectPatientPage));
        }

        public static void GlobalSettingsButtonHandler()
        {
            new AppSettingsFlyout().Show();
        }

        public static void ShowAppSettingsOptions()
        {
            new AppSettingsFlyout().btnOptions_Click(null, null);
        }

        public static void GlobalConfigButtonHandler(Frame frame)
        {
            GlobalNavToPage(frame, typeof(ConfigPage));
        }

        /// <summary>Picks an image file (or a .prn print) and takes it in for the current patient.</summary>
        public static Task GlobalGetFileButtonHandler()
        {
            return CaptureMgr.CaptureImagesAsync();
        }

        public static Task ImportPickerButtonHandler()
        {
            return GlobalGetFileButtonHandler();
        }

        /// <summary>Takes a photo with the PC's camera and takes it in for the current patient.</summary>
        public static Task GlobalCameraButtonHandler()
        {
            return CaptureMgr.CaptureCamImgAsync(Window.Current.Content);
        }

        public static Task CameraPickerButtonHandler()
        {
            return GlobalCameraButtonHandler();
        }

        /// <summary>Opens the print dialog; the page registered for printing lays the selected images out.</summary>
        public static async Task GlobalTopAppBarImgPrint(Frame frame)
        {
            try
            {
                await PrintManager.ShowPrintUIAsync();
            }
            catch (Exception ex)
            {
                await Utils.ShowOKDialogAsync("Printing is not available right now: " + ex.Message, "Print");
            }
        }

        /// <summary>The gallery's plain grid.</summary>
        public static void GlobalGalleryViewButtonHandler(Frame frame)
        {
            App.aSmartGridOn = false;
            GlobalNavToPage(frame, typeof(GalleryGridPage), true);
        }

        /// <summary>The gallery with the smart grid: the selected images laid out side by side.</summary>
        public static void GlobalSideBySideViewButtonHandler(Frame frame)
        {
            App.aSmartGridOn = true;
            GlobalNavToPage(frame, typeof(GalleryGridPage), true);
        }

        /// <summary>Exports the current patient's images (every modality shown) as a DICOM package to a picked folder.</summary>
        public static async void GlobalExportButtonHandler(Frame frame)
        {
            Entities.Patient patient = StorageMgr.Instance.CurrentPatient;
            if (patient == null)
            {
                return;
            }

            try
            {
                List<string> modalities = StorageMgr.Instance.Imgs.Select(img => img.ModalityName ?? string.Empty).Distinct().ToList();
                var export = new ExportService(status => App.PostLiveTower(true, status, true, true));
                await export.ExportPatientsAsDicomPackage(new List<Entities.Patient> { patient }, modalities, true);
            }
            catch (Exception ex)
            {
                App.LogTelemetry("Export failed", ex);
                await Utils.ShowOKDialogAsync(ex.Message, "Export Error");
            }
        }

        /// <summary>Signs out, forgets the patient in view and returns to the sign-in page.</summary>
        public static async void GlobalLogoutButtonHandler(Frame frame)
        {
            try
            {
                await AuthenticationService.Logout();
            }
            catch (Exception ex)
            {
                await App.AppendAuthDiagnosticAsync("GlobalHandlers.Logout", "Sign-out failed.", ex);
            }

            StorageMgr.Instance.ClearDirtyImgs();
            StorageMgr.Instance.CurrentPatient = null;
            if (frame != null)
            {
                frame.Navigate(typeof(LoginPage));
                frame.BackStack.Clear();
            }
        }
    }
}
