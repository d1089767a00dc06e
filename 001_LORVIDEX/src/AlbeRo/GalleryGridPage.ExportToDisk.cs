/*
 * Copies the selected gallery images to a disk folder, pairs OCT images with the images their
 * frames reference by DICOM SOP instance UID, handles drops onto the grid, and passes zoom-view
 * key presses to OCT frame handling. Export uses a configured root folder, or asks the user for
 * one when there is none or manual export is set. For each selected Img it then finds a local
 * source file, copies it, queues a push under the copied file's name, and can also write XML. The
 * two resolve methods work in opposite directions, and both keep whichever candidate
 * IsPreferredThumbnailPairCandidate favours.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using DataGrid = Windows.UI.Xaml.Controls.Grid;
using Windows.System;
using Windows.Storage;
using Windows.Storage.Pickers;
using Xaml = Windows.UI.Xaml;
using AlbeRo.Entities;
using AlbeRo.Classes;
using Windows.UI.Input;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using FellowOakDicom;

// The Blank Page item template is documented at https://go.microsoft.com/fwlink/?LinkId=234238

namespace AlbeRo
{
    public sealed partial class GalleryGridPage : BasePage
    {
        #region Public Functions

        public async Task FinalizeGalleryImgExportToDisk()
        {
            // An empty selection shows the no-selection flyout and never opens a picker.
            if ((GalleryGridView.SelectedItems.Count > 0))
            {
                StorageFolder folder = await ConfigService.GetExportRootFolder(false);

                if (((folder == null)
                            || App.aManualExport))
                {
                    FolderPicker folderPicker = new FolderPicker();
                    folderPicker.SuggestedStartLocation = PickerLocationId.ComputerFolder;
                    folderPicker.ViewMode = PickerViewMode.List;
                    // A folder picker needs at least one file type filter before it can be shown.
                    folderPicker.FileTypeFilter.Add(".jpg");

                    // Cancelling the picker returns null, which skips the whole export block
                    // below.
                    folder = await folderPicker.PickSingleFolderAsync();
                }

                // folder assignment means user didn't cancel?
                if ((folder != null))
                {
                    ImgLoadMgr lImgLoadMgr = new ImgLoadMgr();
                    int lQueuedCount = 0;

                    foreach (Img img in GalleryGridView.SelectedItems)
                    {
                        // The name is built once per image and used both as the copy target and in
                        // the error dialog.
                        string lExportFileName = StorageMgr.BuildExportFileName(img, StorageMgr.Instance.CurrentPatient, null);
                        // The HD URL is preferred, so a blank HdImgUrl falls back to ImgUrl.
                        string lExportSource = !String.IsNullOrWhiteSpace(img.HdImgUrl) ? img.HdImgUrl : img.ImgUrl;
                        // A null result means the source is neither cached nor downloadable.
                        // Telemetry records which URL kind was tried, the user is told, and only
                        // this image is skipped.
                        StorageFile fileSource = await lImgLoadMgr.EnsureLocalCacheFileAsync(lExportSource, false);
                        if (fileSource == null)
                        {
                            App.LogTelemetry("GalleryExport source unavailable", null, new System.Collections.Generic.Dictionary<string, string>
                            {
                                { "imageId", img.Id.ToString("D") },
                                { "fileType", img.FileType ?? "unknown" },
                                { "sourceUrlKind", !String.IsNullOrWhiteSpace(img.HdImgUrl) ? "hd" : !String.IsNullOrWhiteSpace(img.ImgUrl) ? "display" : "none" }
                            }, null);
                            await Utils.ShowOKDialogAsync($"Could not export {lExportFileName}: the original file is not available locally and could not be downloaded. Skipping this image.", "Export Error");
                            continue;
                        }

                        string lExportErrorMessage = string.Empty;
                        StorageFile lDestinationFile = null;
                        try
                        {
                            // GenerateUniqueName avoids overwriting an existing file, so the
                            // copied file's Name can differ from lExportFileName. That is why the
                            // push below uses lDestinationFile.Name.
                            lDestinationFile = await fileSource.CopyAsync(folder, lExportFileName, NameCollisionOption.GenerateUniqueName);
                        }
                        catch (Exception ex)
                        {
                            lExportErrorMessage = ex.Message;
                            App.LogTelemetry("GalleryExport copy failed", ex, new System.Collections.Generic.Dictionary<string, string>
                            {
                                { "imageId", img.Id.ToString("D") },
                                { "fileType", img.FileType ?? "unknown" }
                            }, null);
                        }

                        // After a failed copy, the exception message is shown and the image is
                        // skipped, so no push and no XML happen for it.
                        if (!String.IsNullOrEmpty(lExportErrorMessage))
                        {
                            await Utils.ShowOKDialogAsync(lExportErrorMessage, "Export Error");
                            continue;
                        }

                        if (lDestinationFile != null)
                        {
                            // Only successful copies are counted, and this count decides whether
                            // the completion flyout appears.
                            lQueuedCount += 1;
                            await StorageMgr.Instance.TryQueueTrialKitPushAsync(
                                img,
                                StorageMgr.Instance.CurrentPatient,
                                folder,
                                lDestinationFile.Name,
                                false);
                        }

                        // XML is written per image after the copy step, and only when the app-wide
                        // flag is set.
                        if (App.aExportXML)
                        {
                            await StorageMgr.Instance.ExportImgXML(img, StorageMgr.Instance.CurrentPatient);
                        }

                        lExportFileName = null;
                        lExportErrorMessage = null;
                        lDestinationFile = null;
                    }

                    // If every image was skipped, the user sees only the per-image error dialogs
                    // and no completion flyout.
                    if (lQueuedCount > 0)
                    {
                        (Resources["ImageExportCompleteFlyout"] as Flyout).ShowAt(StatusBarActionsButton);
                    }
                    lImgLoadMgr = null;
                }
                folder = null;
            }
            else
            {
                (Resources["NoSelectedImagesFlyout"] as Flyout).ShowAt(StatusBarActionsButton);
            }
        }

        /// <summary>
        /// Starting from an OCT image, this counts how many frames reference each SOP instance UID.
        /// Frames referencing A, A, B give A→2 and B→1. Each candidate's own UID is looked up in
        /// that map, and the count becomes the frame index for the preference check. An image with
        /// no frames returns (null, 0).
        /// </summary>
        private async Task<Tuple<Img, int>> ResolveSelectedThumbnailPairAsync(Img octImg)
        {
            if ((octImg?.OctFrames == null)
                        || (octImg.OctFrames.Count == 0))
            {
                return new Tuple<Img, int>(null, 0);
            }

            // The lookup ignores case, the same way the reverse search compares UIDs with
            // OrdinalIgnoreCase.
            Dictionary<string, int> lFrameLookup = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (OctFrameMetadata lOctFrame in octImg.OctFrames)
            {
                // Null frames and frames without a referenced UID are left out of the counts.
                if ((lOctFrame == null) || String.IsNullOrWhiteSpace(lOctFrame.ReferencedSopInstanceUid)) continue;

                int lFrameCount = 0;
                // On a miss, TryGetValue leaves the count at 0, so a UID's first frame stores 1.
                lFrameLookup.TryGetValue(lOctFrame.ReferencedSopInstanceUid, out lFrameCount);
                lFrameLookup[lOctFrame.ReferencedSopInstanceUid] = lFrameCount + 1;
            }

            Img lBestSelectedImg = null;
            int lBestSelectedFrameIndex = 0;

            foreach (Img lCandidateImg in EnumerateThumbnailPairCandidates(octImg))
            {
                // The candidate's DICOM identity is loaded before its UID is read. Candidates are
                // awaited one at a time.
                await EnsureDicomIdentityAsync(lCandidateImg);
                if (String.IsNullOrWhiteSpace(lCandidateImg.DicomSopInstanceUid)) continue;

                int lFrameIndex = 0;
                // Candidates whose UID no frame references are skipped, so the result stays (null,
                // 0) when nothing matches.
                if (!lFrameLookup.TryGetValue(lCandidateImg.DicomSopInstanceUid, out lFrameIndex)
                            || (lFrameIndex <= 0))
                {
                    continue;
                }

                // The first qualifying candidate is compared against a null best with index 0.
                // After that, the preference rule decides every replacement.
                if (IsPreferredThumbnailPairCandidate(lFrameIndex, lCandidateImg, lBestSelectedFrameIndex, lBestSelectedImg, octImg))
                {
                    lBestSelectedImg = lCandidateImg;
                    lBestSelectedFrameIndex = lFrameIndex;
                }
            }

            return new Tuple<Img, int>(lBestSelectedImg, lBestSelectedFrameIndex);
        }

        /// <summary>
        /// Works in the reverse direction: starting from a referenced image, this finds the OCT
        /// candidate whose frames reference its UID most favourably. It returns (null, 0) when the
        /// image has no UID.
        /// </summary>
        private async Task<Tuple<Img, int>> ResolveOctFrameContextAsync(Img referenceImg)
        {
            if ((referenceImg == null) || String.IsNullOrWhiteSpace(referenceImg.DicomSopInstanceUid))
            {
                return new Tuple<Img, int>(null, 0);
            }

            Img lBestOctImg = null;
            int lBestFrameIndex = 0;

            foreach (Img lCandidateImg in EnumerateThumbnailPairCandidates(referenceImg))
            {
                // Frame navigation data is preloaded so that OctFrames can be read for this
                // candidate.
                await EnsureOctFrameNavigationAsync(lCandidateImg, OctFrameDataRequestSource.Preload);

                if ((lCandidateImg.OctFrames == null) || (lCandidateImg.OctFrames.Count == 0)) continue;

                // The count of frames referencing the image's UID serves as the frame index, the
                // same meaning it has in ResolveSelectedThumbnailPairAsync.
                int lFrameIndex = lCandidateImg.OctFrames.Count(f => String.Equals(f.ReferencedSopInstanceUid, referenceImg.DicomSopInstanceUid, StringComparison.OrdinalIgnoreCase));
                if (lFrameIndex <= 0) continue;

                if (IsPreferredThumbnailPairCandidate(lFrameIndex, lCandidateImg, lBestFrameIndex, lBestOctImg, referenceImg))
                {
                    lBestOctImg = lCandidateImg;
                    lBestFrameIndex = lFrameIndex;
                }
            }

            return new Tuple<Img, int>(lBestOctImg, lBestFrameIndex);
        }

        /// <summary>
        /// This is an async void event handler, so the drop completes before the awaited loading
        /// finishes.
        /// </summary>
        private async void GalleryGridView_Drop(object sender, Xaml.DragEventArgs e)
        {
            string lFileName = await GetImgIdFromDropEventArgsAsync(e);
            if (TryResolveDraggedImg(lFileName, out Img resolvedImg))
            {
                if (mSelectedImgs.Contains(resolvedImg))
                {
                    int tIndex = mSelectedImgs.IndexOf(resolvedImg);
                    // Promote the dragged Img to the end.
                    int tNewestIndex = Math.Max(0, mSelectedImgs.Count - 1);
                    if ((tIndex >= 0) && (tIndex != tNewestIndex))
                    {
                        mSelectedImgs.Move(tIndex, tNewestIndex);
                        // The viewer is refreshed only when the order actually changed.
                        RefreshViewerStateAfterPaneReorder("GalleryGridView_Drop");
                    }
                    return;
                }
                else
                {
                    // The drop flag is set before the thumbnail selection changes, so it is
                    // already true while that change is processed. The dropped image's bitmap is
                    // then loaded.
                    mFromGalleryGridViewDrop = true;
                    GalleryThumbnailGridView.SelectedItems.Add(resolvedImg);
                    ImgLoadMgr lImgLoadMgr = new ImgLoadMgr();
                    await lImgLoadMgr.LoadBitmapWithDecryptionAndCacheingAsync(resolvedImg, false);
                }
            }
        }

        #endregion

        #region Zoom View Support
        private async void GalleryGridViewImageScroll_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            // Keys are handled only in image zoom mode, when the sender is a ScrollViewer bound to
            // an Img.
            if (mViewMode != ViewModes.ImageZoom) return;
            if (!(sender is ScrollViewer lScrollViewer)) return;

            Img lImg = lScrollViewer.DataContext as Img;
            if (lImg == null) return;

            Image lImage = GetScrollViewerImage(lScrollViewer);

            // Handled is set only when the helper reports that it used the key, so other keys keep
            // routing normally.
            if (await TryHandleOctFrameKeyAsync(e.Key, lImg, lImage))
            {
                e.Handled = true;
            }
        }
        #endregion
    }
}
