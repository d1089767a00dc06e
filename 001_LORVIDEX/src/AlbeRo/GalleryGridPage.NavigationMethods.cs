/*
 * Handles leaving the gallery page, slider-driven frame changes, opening a pair of thumbnails in
 * the zoom viewer, and printing. On back navigation, unsaved images are either queued as unsaved
 * before returning to search, or placed in StorageMgr's dirty list and sent to SaveImgsPage.
 * Opening a pair orders the two images and expands them into a display list capped at eight. It
 * then switches to zoom mode and either replaces or extends the open set before syncing selection,
 * the active image and diagnostics. The print handlers fill StorageMgr's print list and then hand
 * off to the shared print navigation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Graphics.Printing;
using Windows.Graphics.Printing.OptionDetails;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.Input;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.Web.Http;
using AlbeRo.Classes;
using AlbeRo.Entities;
using Newtonsoft.Json;

namespace AlbeRo {
    public sealed partial class GalleryGridPage : BasePage {
        #region Navigation Methods
        /// <summary>
        /// Dirty means changed, not ignored and not currently saving. When mImgs is null, the
        /// dirtyImgs list from an earlier call is used as it stands. A dialog result other than
        /// "continue" or "save" leaves the user on this page.
        /// </summary>
        protected override async Task OnBackPressed(BackPressedEventArgs e) {
            if (mImgs != null) dirtyImgs = mImgs.Where(i => i.IsDirty && !i.ignored && !i.IsSaving).ToList();
            if (dirtyImgs.Count > 0) {
                string command = await Utils.ShowContinueSaveDialogAsync("Some images have not been saved. Do you still want to leave this patient?\nThese images will be marked as Unsaved.", "Unsaved Images Detected");
                if (command == "continue") {
                    // Each image is marked ignored before it is queued. If queuing fails, that
                    // flag is reset and the loop stops without navigating, so images already
                    // handled stay queued and later ones are left untouched.
                    foreach (Img i in dirtyImgs) {
                        i.ignored = true;
                        bool queued = await StorageMgr.Instance.SerializeUnsavedImgAsync(i, false);
                        if (!queued) {
                            i.ignored = false;
                            await Utils.ShowOKDialogAsync("The image metadata could not be safely updated. The existing queued copy was retained.", "Image still unsaved");
                            return;
                        }
                        await StorageMgr.Instance.SaveUnassignedImgAsync(i, false);
                    }
                    GlobalHandlers.GlobalSearchButtonHandler(this.Frame);
                }
                else if (command == "save") {
                    // The shared dirty list is cleared first so SaveImgsPage receives only this
                    // page's images.
                    StorageMgr.Instance.ClearDirtyImgs();
                    bool hasDirtyImgs = false;
                    foreach (Img i in dirtyImgs) {
                        StorageMgr.Instance.AddDirtyImg(i);
                        hasDirtyImgs = true;
                    }
                    if (hasDirtyImgs) GlobalHandlers.GlobalNavToPage(this.Frame, typeof(SaveImgsPage));
                    else GlobalHandlers.GlobalSearchButtonHandler(this.Frame);
                }
            }
            else {
                GlobalHandlers.GlobalSearchButtonHandler(this.Frame);
            }
        }

        /// <summary>
        /// The slider value is rounded to a frame index, so 2.6 selects frame 3. Busy images and
        /// moves that land on the current frame are ignored. The already-selected element is reused
        /// when it shows this image; otherwise the gallery element is looked up.
        /// </summary>
        private async void PicViewer_ValueChanged(object sender, Windows.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e) {
            var img = (sender as Slider)?.DataContext as Img;
            if (img == null || img.IsInProgress)
                return;

            int sliderIndex = (int)Math.Round(e.NewValue);

            if (sliderIndex == img.CurrentFrameIndex)
                return;

            Image targetImageElement = mSelectedImageElement?.DataContext == img
                ? mSelectedImageElement
                : GetGalleryImageElement(img);

            await TryDisplayFrameAsync(img, sliderIndex, targetImageElement, activateImage: true, synchronizeSelection: true);
        }

        /// <summary>
        /// Queues the duplicate-patient hint refresh on the dispatcher at Normal priority instead
        /// of running it inside the vector-change notification.
        /// </summary>
        private async void SelectedItems_ListChanging(IObservableVector<object> sender, IVectorChangedEventArgs e) {
            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, new DispatchedHandler(UpdatePatientDuplicateHint));
        }

    

        /// <summary>
        /// Returns quietly on null input or an empty ordered list. missingImgCount comes from the
        /// expansion step and is only reported to diagnostics.
        /// </summary>
        private async Task OpenThumbnailPairAsync(Img sourceImg, Img pairedImg) {
            if (sourceImg == null || pairedImg == null)
                return;

            List<Img> displayOrder = OrderThumbnailPairForDisplay(sourceImg, pairedImg);
            if (displayOrder.Count == 0)
                return;

            int missingImgCount = 0;
            List<Img> imgsToOpen = BuildThumbnailPairDisplayOrder(displayOrder, out missingImgCount);
            if (imgsToOpen.Count == 0)
                return;

            // More than eight images are refused. A "skip:capacity" diagnostic records the number
            // already open before the user is told.
            if (imgsToOpen.Count > 8) {
                await AppendThumbnailPairOpenResultDiagnosticAsync("skip:capacity", sourceImg, pairedImg, 0, mSelectedImgs?.Count ?? 0);
                await Utils.ShowSimpleDialogAsync("Up to 4 pairs / 8 images can stay open at once. Close one pair before adding another.", "Viewer Full");
                return;
            }

            if (mViewMode != ViewModes.ImageZoom)
                ToggleViewMode(ViewModes.ImageZoom);

            ApplyThumbnailPairLayoutForCount(imgsToOpen.Count);

            // A new session starts when no pair session is active or nothing is open. The
            // programmatic flag covers clearing the current selection, and the finally block
            // resets it even if a clear step throws.
            bool replacePairSession = !mIsThumbnailPairSessionActive || mSelectedImgs == null || mSelectedImgs.Count == 0;
            if (replacePairSession) {
                mIsProgrammaticThumbnailSelectionChange = true;
                try {
                    ClearReferenceLines();
                    CloseAll();
                    GalleryGridView?.SelectedItems?.Clear();
                }
                finally {
                    mIsProgrammaticThumbnailSelectionChange = false;
                }
            }
            else {
                ClearReferenceLines();
            }

            // When extending, images already open are skipped, and the open set is then reordered
            // to follow the pair's display order.
            foreach (Img imgToOpen in imgsToOpen) {
                if (!replacePairSession && mSelectedImgs.Contains(imgToOpen))
                    continue;

                await AddAndScrollToImgAsync(imgToOpen, true);
            }

            if (!replacePairSession)
                ReorderDisplayedImgs(imgsToOpen);

            mIsThumbnailPairSessionActive = true;
            ApplyProgrammaticThumbnailSelection(sourceImg, imgsToOpen);
            ApplyProgrammaticGallerySelection(sourceImg, imgsToOpen);

            // Layout is forced before the element lookup so the newly added items can be found.
            // The source image then becomes active and is fitted to width.
            GalleryGridView?.UpdateLayout();

            var sourceImgElement = GetGalleryImageElement(sourceImg);
            if (sourceImgElement != null) {
                SetActiveImage(sourceImgElement, true);
                FitWidth(sourceImgElement, true);
            }

            await AppendThumbnailPairOpenResultDiagnosticAsync("open-complete", sourceImg, pairedImg, missingImgCount, imgsToOpen.Count);
            await ScheduleOctReferenceOverlayUpdateAsync("btnThumbnailOpenPair_Click");
        }

        #region Web Language Methods
        private async Task CameraSettings(string camDescription) {
            // ConfigureAwait(false) lets the rest of the method continue off the UI context.
            await CameraMgr.Instance.SendCommand("OpenSession", camDescription).ConfigureAwait(false);
        }
        #endregion
        #region Print Methods
        /// <summary>
        /// Prints only the single current image. With nothing selected, the NoSelectionFlyout is
        /// anchored to the status-bar actions button. The print list is cleared up front so earlier
        /// entries never carry over.
        /// </summary>
        private async void PrintSelectedItemsTap(object sender, TappedRoutedEventArgs e) {
            try {
                StorageMgr.Instance.ClearPrintImgs();
                if (mSelectedImg == null) {
                    var flyout = Resources["NoSelectionFlyout"] as Flyout;
                    flyout.ShowAt(StatusBarActionsButton);
                }
                else {
                    StorageMgr.Instance.AddPrintImg(mSelectedImg);
                    await GlobalHandlers.GlobalTopAppBarImgPrint(this.Frame);
                }
            }
            catch (Exception ex) {
                // Errors are logged and swallowed; this is an async void handler, so nothing else
                // could observe them.
                Utils.WriteErrorLogAsync(Utils.ErrorCategory.Print.ToString(), ex.Message.ToString(), "PrintSelected() failed");
            }
        }
        /// <summary>
        /// Multi-selection version: every image in mSelectedImgs goes into the print list before
        /// navigating. It uses the same flyout and logging as the single-image handler.
        /// </summary>
        private async void PrintSelectedItems(object sender, RoutedEventArgs e) {
            try {
                StorageMgr.Instance.ClearPrintImgs();
                if (mSelectedImgs.Count == 0) {
                    var flyout = Resources["NoSelectionFlyout"] as Flyout;
                    flyout.ShowAt(StatusBarActionsButton);
                }
                else {
                    foreach (Img img in mSelectedImgs) {
                        StorageMgr.Instance.AddPrintImg(img);
                    }
                    await GlobalHandlers.GlobalTopAppBarImgPrint(this.Frame);
                }
            }
            catch (Exception ex) {
                Utils.WriteErrorLogAsync(Utils.ErrorCategory.Print.ToString(), ex.Message.ToString(), "PrintSelected() failed");
            }
        }
        #endregion
        #endregion
    }
}
