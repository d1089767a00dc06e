/*
 * Handles the camera-setting combo boxes and the shooting-mode reset, and loads a patient's exam
 * into a thumbnail gallery when the page is navigated to. Each combo handler checks its own flag
 * on the shared CameraMgr singleton. When that flag is false, one selection change is skipped
 * without calling the camera, and the flag is then set back to true. LoadState reads its inputs by
 * reflection from the navigation parameter, fetches the patient and exam, and checks and scrolls
 * to the requested image. It then sets up the action bar, showing a loading ring until the load
 * finishes or fails.
 */
using AlbeRo.Classes;
using AlbeRo.Common;
using AlbeRo.Controls;
using AlbeRo.Entities;
using AlbeRo.Objects;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.Text;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;

namespace AlbeRo {
    public sealed partial class GalleryGridPage : BasePage {

        /// <summary>
        /// The position of the added item in comboISO.Items is passed to ISOSelected as a string,
        /// so picking the third entry sends "2".
        /// </summary>
        private async void comboISO_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (CameraMgr.Instance.IsISOSelectedIndexHandlerEnabled) {
                CameraMgr.Instance.StatusText = String.Empty;

                // AddedItems is empty when the selection is cleared, so no camera call is made and
                // only the label is reset.
                if (e.AddedItems.Count > 0) {
                    int selectionIndex = comboISO.Items.IndexOf(e.AddedItems[0]);
                    await ISOSelected(selectionIndex.ToString());
                }
                btnActionBarCameraSettings.Label = "Camera";
            }
            // Set back to true in every case, so a false flag skips exactly one change.
            CameraMgr.Instance.IsISOSelectedIndexHandlerEnabled = true;
        }
        /// <summary>
        /// Follows the ISO handler's pattern, using the picture-style flag and
        /// PictureStyleSelected.
        /// </summary>
        private async void comboPictureStyle_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (CameraMgr.Instance.IsPictureStyleSelectedIndexHandlerEnabled) {
                CameraMgr.Instance.StatusText = String.Empty;

                if (e.AddedItems.Count > 0) {
                    int selectionIndex = comboPictureStyle.Items.IndexOf(e.AddedItems[0]);
                    await PictureStyleSelected(selectionIndex.ToString());
                }
                btnActionBarCameraSettings.Label = "Camera";
            }
            CameraMgr.Instance.IsPictureStyleSelectedIndexHandlerEnabled = true;
        }
        /// <summary>
        /// Follows the ISO handler's pattern, using the Tv flag and TvSelected.
        /// </summary>
        private async void comboTv_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (CameraMgr.Instance.IsTvSelectedIndexHandlerEnabled) {
                CameraMgr.Instance.StatusText = String.Empty;

                if (e.AddedItems.Count > 0) {
                    int selectionIndex = comboTv.Items.IndexOf(e.AddedItems[0]);
                    await TvSelected(selectionIndex.ToString());
                }
                btnActionBarCameraSettings.Label = "Camera";
            }
            CameraMgr.Instance.IsTvSelectedIndexHandlerEnabled = true;
        }

        /// <summary>
        /// Unchecks all three shooting-mode radios and tries RefreshCamera only when no cameras are
        /// listed yet.
        /// </summary>
        private async void ResetShootingModes() {
            radioShootingModesColor.IsChecked = false;
            radioShootingModesFA.IsChecked = false;
            radioShootingModesRedFree.IsChecked = false;

            if (Classes.CameraMgr.Instance.Cameras.Count > 0) {
                return;
            }

            // Only the exception message is kept, so an exception whose message is blank or
            // whitespace shows no dialog.
            string ex = String.Empty;
            try {
                await RefreshCamera();
            } catch (Exception e) {
                ex = e.Message;
            }

            if (!String.IsNullOrWhiteSpace(ex)) {
                await Utils.ShowOKDialogAsync("DradeZa could not communicate with the camera. Make sure the camera is powered on and the Camera Manager is running.", "Camera Error");
            }
        }

        /// <summary>
        /// Collects each distinct ModalityName once, in first-seen order, and builds one toggle
        /// button per name that is wired to the filter click handler.
        /// </summary>
        private async Task SetThumbnailHandlers() {
            List<String> filterItems = new List<string>();
            foreach (Img img in mImgs) {
                // Duplicates are skipped, so modalities A, B, A yield the buttons A and B.
                if (!filterItems.Contains(img.ModalityName))
                    filterItems.Add(img.ModalityName);
            }

            foreach (String s in filterItems) {
                AppBarToggleButton newToggleButton = new AppBarToggleButton {
                    Label = s,
                    Tag = s,
                    IsChecked = false
                };
                newToggleButton.Click += btnFilterThumbnailsByType_Click;
            }
        }

        /// <summary>
        /// Both action-bar buttons delegate to the shared GlobalHandlers routines.
        /// </summary>
        private async void btnActionBarGetFile_Click(Object sender, RoutedEventArgs e) {
            await GlobalHandlers.GlobalGetFileButtonHandler();
        }

        private async void btnActionBarCamera_Click(Object sender, RoutedEventArgs e) {
            await GlobalHandlers.GlobalCameraButtonHandler();
        }

        private async void GalleryGridPage_LoadState(object sender, LoadStateEventArgs e) {
            Debug.WriteLine("Exam UI LoadState Entered");
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();
            try {
                // Reflection reads the "imageType" property by name, so a parameter without it
                // fails here and reaches the outer catch.
                myLocalImages = (int)e.NavigationParameter.GetType().GetProperty("imageType").GetValue(e.NavigationParameter);

                Control[] controls = { FindName("appBarLoadingRing") as ProgressRing };

                try {
                    // A null PageState means a fresh navigation rather than a restored one, and
                    // the whole gallery load runs only in that case.
                    if (e.PageState == null) {
                        liConditions.IsEnabled = false;
                        mCameraMgr = CameraMgr.Instance;

                        // Show spinning ring to indicate loading in progress
                        controls[0].Visibility = Visibility.Visible;

                        // retreive server, exam and patient info from desitnation
                        AlbeRo.Classes.ParamsDTO pd = ((AlbeRo.Classes.ParamsDTO)(e.NavigationParameter.GetType().GetProperty("viewerParams").GetValue(e.NavigationParameter)));

                        Debug.WriteLine("Call GetPatient TimeCheck {0}", stopWatch.ElapsedMilliseconds);
                        Patient patient = await Patient.GetPatient(pd.Server, pd.ID);
                        Debug.WriteLine("Call to GetPatient Done TimeCheck {0}", stopWatch.ElapsedMilliseconds);
                        patients.Add(patient);
                        viewSource.Source = patient.Exams;

                        // The exam is linked back to its patient so that PatientID can be read
                        // through ParentPatient below.
                        parentExam = patient.FindExam(pd.ExamID);
                        parentExam.ParentPatient = patient;
                        // The title joins name, MRN and exam date in MM/dd/yyyy format, separated
                        // by " : ".
                        gridTitle.Text = patient.Name + " : " + patient.MRN + " : " + parentExam.Date.ToString("MM/dd/yyyy");
                        gridSubTitle.Text = parentExam.FullModalities;

                        myPatientID = parentExam.ParentPatient.PatientID;

                        // this sets isfirstimage and islastimage...needs to be called before going through the thumbs
                        Debug.WriteLine("Call to ResetThumbControlTags() TimeCheck {0}", stopWatch.ElapsedMilliseconds);
                        ResetThumbControlTags();
                        Debug.WriteLine("Call to ResetThumbControlTags() Done TimeCheck {0}", stopWatch.ElapsedMilliseconds);

                        await SetThumbnailHandlers();

                        Debug.WriteLine("Thumb rendering foreach loop start {0}", stopWatch.ElapsedMilliseconds);
                        // Only the series whose UID matches is examined, and the image whose
                        // SOPInstanceUID matches ObjectUID is checked and scrolled into view.
                        foreach (Series s in parentExam.Series) {
                            if (s.SeriesInstanceUID == pd.SeriesUID) {
                                // A non-blank DicomDirPath marks the collection as loaded from a
                                // DICOMDIR.
                                mImgs.IsLoadedFromDicomdir = !String.IsNullOrWhiteSpace(s.DicomDirPath);

                                foreach (Img img in s.Images) {
                                    if (img.SOPInstanceUID == pd.ObjectUID) {
                                        img.Checked = true;
                                        img.ParentGallery.gridView.ScrollIntoView(img);
                                        // Sort order is ascending when the selected image's
                                        // InstanceNumber equals its IndexNumber.
                                        mImgs.SortAscending = (img.InstanceNumber == img.IndexNumber);
                                    }
                                }
                            }
                        }
                        Debug.WriteLine("Thumb rendering foreach loop done  {0}", stopWatch.ElapsedMilliseconds);

                        // With no object UID given, the first image is selected; an empty
                        // collection makes First throw, which the outer catch reports.
                        if (pd.ObjectUID == null) {
                            mImgs.First().Checked = true;
                            mImgs.First().ParentGallery.gridView.ScrollIntoView(mImgs.First());
                        }

                        //selected image might be the last image...if not then show last checked image...this file may be an externally loaded snapshot from outside the current exam
                        Debug.WriteLine("Last image check start {0}", stopWatch.ElapsedMilliseconds);
                        // Walks the images until the current one is found; reaching the last
                        // gallery thumbnail first means the current image was not among them.
                        foreach (Img img in mImgs) {
                            if (mImgs.Current == img) {
                                break;
                            }
                            if (img == mAllGalleryThumbs.Last()) {
                                // The object is fetched again by that thumbnail's UID, then added
                                // as checked and focused in the same gallery.
                                Img img2 = await Patient.GetExamObject(pd.Server.GetDataService(), pd.ID, pd.ExamID, pd.SeriesUID, img.SOPInstanceUID, imagesOnly: true);
                                img2.ParentGallery = img.ParentGallery;
                                img2.Checked = true;
                                img2.Focused = true;

                                mImgs.Add(img2);

                                img.ParentGallery.gridView.ScrollIntoView(img2);
                            }
                        }
                        Debug.WriteLine("Last image check done   {0}", stopWatch.ElapsedMilliseconds);

                        Debug.WriteLine("Create thumbs run time  {0}", stopWatch.ElapsedMilliseconds);

                        Debug.WriteLine("Call to SetupActionbar TimeCheck {0}", stopWatch.ElapsedMilliseconds);
                        // The action bar is set up only after the thumbnails and selection are in
                        // place.
                        SetupActionbar();
                        Debug.WriteLine("Call to SetupActionbar Done TimeCheck {0}", stopWatch.ElapsedMilliseconds);
                    }
                } finally {
                    // The loading ring is hidden even when loading throws.
                    controls[0].Visibility = Visibility.Collapsed;
                    controls[0] = null;
                    controls = null;
                }
                Debug.WriteLine("Exit Load state TimeCheck {0}", stopWatch.ElapsedMilliseconds);
            } catch (Exception ex) {
                // Any failure, including a missing reflected property, is traced and shown as a
                // generic error dialog.
                Diagnostics.TraceMessage(ex);
                await Utils.ShowOKDialogAsync("Error");
            } finally {
                stopWatch.Stop();
                stopWatch = null;
            }
        }
    }
}
