using AlbeRo.Classes;
using AlbeRo.Entities;
using Microsoft.ApplicationInsights;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.System;
using Windows.UI.Core;
using Windows.UI.Text;
using Windows.UI.ViewManagement;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Interop;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Navigation;
using Windows.UI.Xaml.Shapes;

namespace AlbeRo
{
    public sealed partial class GalleryGridPage : BasePage
    {
        private async void ImageDoubleTappedEventHandler(object sender, DoubleTappedRoutedEventArgs e)
        {
            if (!TryResolveGalleryInteractionContext(sender, out _, out var scrollViewer, out var image, out var item))
            {
                return;
            }

            SetActiveImage(image);

            switch (mViewMode)
            {
                case ViewModes.GridZoom:
                    mGalleryScrollViewer ??= (ScrollViewer)FindChildControl<ScrollViewer>(GalleryGridView, "ScrollViewer");
                    GalleryImageDbClickHandler(e.GetPosition(mGalleryScrollViewer));
                    break;
                case ViewModes.ImageZoom:
                    DoubleTapZoom(scrollViewer);
                    if (mIsSyncEnabled)
                    {
                        foreach (ScrollViewer scrlViewer in mSyncedScrollViewers)
                        {
                            if (scrlViewer != scrollViewer)
                                DoubleTapZoom(scrlViewer, !IsFitMode(image));
                        }
                    }

                    await Task.Delay(30);

                    // Unfortunately tapped event occurs after double-tap event - Therefore we fake the click to highlight selection.
                    if (!GalleryGridView.SelectedItems.Contains(item))
                        GalleryGridView.SelectedItems.Add(item);
                    break;
                default:
                    break;
            }
            e.Handled = true;
        }

        // =====================================================================
        // Drag & Drop Handlers
        // =====================================================================
        private async void GalleryImg_Drop(object sender, DragEventArgs e)
        {
            AlbeRo.Entities.Img img;
            string toParse = await GetImgIdFromDropEventArgsAsync(e);
            if (TryResolveDraggedImg(toParse, out img))
            {
                if (!TryResolveGalleryInteractionContext(sender, out var interactionElement, out var scrollViewer, out var image, out var item))
                {
                    return;
                }

                Guid droppedOnElementImgId = item.Id;
                bool imgOrderchanged = mSelectedImgs.Contains(img);
                int i1 = imgOrderchanged ? mSelectedImgs.IndexOf(img) : -1;
                int i2 = mSelectedImgs.IndexOf(item);

                Rectangle dragOverlay = FindGalleryDragOverlay(interactionElement, scrollViewer, image);
                if (dragOverlay != null)
                    dragOverlay.Visibility = Visibility.Collapsed;

                if (droppedOnElementImgId == img.Id)
                    return;

                if (imgOrderchanged)
                {
                    if (i1 >= 0 && i2 >= 0 && i1 != i2)
                    {
                        mSelectedImgs.Move(i1, i2);
                        RefreshViewerStateAfterPaneReorder(nameof(GalleryImg_Drop));
                    }
                }
                else
                {
                    // In the case of tile position is changed by drag'n'drop, we actually have to remove the dropped tile from the gallery view representation of the selectedimgs
                    // then add it at the desired idx in the selectedimgs in order to move it.
                    GalleryThumbnailGridView.SelectedItems.Remove(item); // Since the "add &scroll" methods are intelligent enough to not re-add already added image, we need to explicitly remove it. Doesn't hurt in other circumstances.

                    // Sanity check as idx can become -1 or 'count' leading to exceptions. Unclear how this can happen...Maybe an UI change causes a deselect, but no indexchange event, or cause
                    // the event is fired with a little delay during which other actions already moved the index?
                    if (i2 > mSelectedImgs.Count)
                        i2 = mSelectedImgs.Count;
                    if (i2 < 0)
                        i2 = 0;

                    mSelectedImgs.Insert(i2, img); // Either way, add it at the desired idx. From this point of view, it doesn't matter if the dropped one is already in the collection or really new to it.
                    await new ImgLoadMgr().LoadBitmapWithDecryptionAndCacheingAsync(img, false);                      // Ensures our new img will get attached to the selection
                    GalleryThumbnailGridView.SelectedItems.Add(img); // .. and must be marked/focused
                }
            }
        }

        // =====================================================================
        // View zoom / Pan / Rotate etc
        // =====================================================================
        private async void GalleryGridView_PointerPressed(object sender, PointerRoutedEventArgs e)
        {
            if (!TryResolveGalleryInteractionContext(sender, out var interactionElement, out var viewer, out var image, out var img))
            {
                return;
            }
            SetActiveImage(image, true);

            var pointerPoint = e.GetCurrentPoint(interactionElement);
            bool isPrimaryButtonPressed = pointerPoint.Properties.PointerUpdateKind == Windows.UI.Input.PointerUpdateKind.LeftButtonPressed ||
                pointerPoint.Properties.IsLeftButtonPressed;
            bool isSecondaryButtonPressed = pointerPoint.Properties.PointerUpdateKind == Windows.UI.Input.PointerUpdateKind.RightButtonPressed ||
                pointerPoint.Properties.IsRightButtonPressed;

            if (isPrimaryButtonPressed && CanStartMousePan(viewer, pointerPoint))
            {
                BeginMousePan(interactionElement, viewer, pointerPoint, e.Pointer, useRightButton: false, isImmediate: false);
                e.Handled = true;
                return;
            }

            if (isSecondaryButtonPressed && CanStartMouseZoom(viewer, pointerPoint))
            {
                BeginMousePan(interactionElement, viewer, pointerPoint, e.Pointer, useRightButton: true, isImmediate: true);
                return;
            }

            if (isPrimaryButtonPressed)
            {
                var octPoint = TransformPointBetweenElements(interactionElement, image, pointerPoint.Position);
                if (IsPointWithinElementBounds(image, octPoint))
                {
                    await TryNavigateToReferencedOctFrameAsync(image, octPoint);
                }
            }
        }

        private async void GalleryGridView_PointerReleased(object sender, PointerRoutedEventArgs e)
        {
            if (!TryResolveGalleryInteractionContext(sender, out var interactionElement, out var viewer, out var image, out var img))
            {
                return;
            }

            if (interactionElement != mMousePanInteractionElement || viewer != mMousePanScrollViewer)
            {
                return;
            }

            var pointerPoint = e.GetCurrentPoint(interactionElement);
            if (pointerPoint.PointerId != mMousePanPointerId)
            {
                return;
            }

            bool wasMousePanTap = mIsMousePanPending;
            bool wasMouseDragged = mIsMousePanning;
            bool wasRightButtonGesture = mMousePanUsesRightButton;
            var releasePosition = pointerPoint.Position;
            EndMousePan(releasePointerCapture: true);

            if (wasMousePanTap && !wasMouseDragged && !wasRightButtonGesture)
            {
                var octPoint = TransformPointBetweenElements(interactionElement, image, releasePosition);
                if (IsPointWithinElementBounds(image, octPoint))
                {
                    await TryNavigateToReferencedOctFrameAsync(image, octPoint);
                }
            }

            if (wasMouseDragged && wasRightButtonGesture)
            {
                mSuppressRightTapUntil = DateTimeOffset.UtcNow.AddMilliseconds(250);
            }

            e.Handled = wasMouseDragged;
        }

        private async void GalleryGridView_PointerWheelChanged(object sender, PointerRoutedEventArgs e)
        {
            if (mViewMode != ViewModes.ImageZoom)
            {
                return;
            }

            if (!TryResolveGalleryInteractionContext(sender, out var interactionElement, out ScrollViewer scrlViewer, out var image, out var img))
            {
                return;
            }

            SetActiveImage(image);

            var pointerPoint = e.GetCurrentPoint(interactionElement);
            int wheelDelta = pointerPoint.Properties.MouseWheelDelta;
            if (wheelDelta == 0)
            {
                return;
            }

            bool canUseOctFrameWheelNavigation = await CanUseOctFrameWheelNavigationAsync(img);
            if (!IsModifierDown(VirtualKey.Control) && canUseOctFrameWheelNavigation)
            {
                int offset = wheelDelta > 0 ? -1 : 1;
                if (await AnimateOctCineAsync(img, image, offset))
                {
                    e.Handled = true;
                }
                return;
            }

            var zoomFocusPoint = TransformPointBetweenElements(interactionElement, scrlViewer, pointerPoint.Position);
            ZoomImageAtPoint(scrlViewer, zoomFocusPoint, wheelDelta);
            if (mIsSyncEnabled)
            {
                SyncSelectedScrollViewers(scrlViewer);
                SyncSelectedScrollViewersSettledAsync(scrlViewer);
            }
            e.Handled = true;
        }

        #region GalleryGridView
        private async void GalleryGridView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (mIsProgrammaticThumbnailSelectionChange)
                return;

            // Pair / FA-Autopair Logic:
            // If the selectionchange occurs (and was triggered) because of a removal of the item or its index, then
            // the pair-session is finished...
            if (e.AddedItems.Count > 0 || e.RemovedItems.Count > 0)
                mIsThumbnailPairSessionActive = false;

            bool syncState = true;
            if (e.AddedItems.Count > 0)
            {
                foreach (var img in e.AddedItems)
                {
                    Img imgTapped = (Img)img;

                    if (imgTapped.IsFAMarker)
                    {
                        syncState = false;

                        foreach (var imgFind in mImgs) // Determine corresponding img from non-visible UWP collection to get details required i.e. StandardImageDirty, as we use GalleryStandards to sync, to avoid creating infinit add-scroll-add-scroll loops
                        {
                            if (imgFind.IsFAMarker)
                                continue;
                            if (String.IsNullOrEmpty(imgFind.ModalityName))
                                continue;
                            if (imgFind.GetCaptureDateStringLocalized() == imgTapped.GetCaptureDateStringLocalized() && (imgFind.ModalityName.ToUpper() == "FUNDUS" || imgFind.ModalityName.ToUpper() == "PHOTOGRAPHY" || imgFind.ModalityName.ToUpper() == "POSTERIOR PHOTOGRAPHY"))
                            { // Pair found, no need for update, will be taken care of in addandscroll, and if not, this is ok too
                                if (!mSelectedImgs.Contains(imgFind))
                                    GalleryThumbnailGridView.SelectedItems.Add(imgFind);
                            }
                        }

                        if (mSelectedImgs.Count > 0)
                        { // Since we add pairs here in the same loop and since no further 'update' is called when adding in the above way, we need to manually scroll
                            GalleryGridView.ScrollIntoView(mSelectedImgs[0]);
                        }
                        continue;
                    }
                    else
                    {
                        await AddAndScrollToImgAsync(imgTapped, scrollTo: true);
                    }

                    // Update 'pair' info for the added img as well (we set it to unknwon here and let the update-engine determinen the right value).
                    if (imgTapped.IsDirty)
                    {
                        if (!String.IsNullOrEmpty(imgTapped.ModalityName))
                        {
                            if (imgTapped.ModalityName.ToUpper() == "FUNDUS" || imgTapped.ModalityName.ToUpper() == "PHOTOGRAPHY" || imgTapped.ModalityName.ToUpper() == "POSTERIOR PHOTOGRAPHY")
                                syncState = false;
                        }
                    }

                }
            }

            if (e.RemovedItems.Count > 0)
            {
                foreach (var img in e.RemovedItems)
                {
                    DeselectImage((Img)img);
                }
            }

            if (CameraMgr.Instance.ShootingMode == CameraMgr.ShootingModes.FA)
                syncState = false;

            if (App.aSmartGridOn && syncState) // do not sync to ascii or cirrus layout / do not sync if one of the images is from CFP/SLO
            {
                switch (mSelectedImgs.Count)
                {
                    case 0:
                    case 1:
                        StatusBarItemsPerPageSlider.Value = 0;
                        StatusBarLayoutButton.Label = "Layout: 1x";
                        break;
                    case 2:
                        StatusBarItemsPerPageSlider.Value = 1;
                        StatusBarLayoutButton.Label = "Layout: 2x";
                        break;
                    case 3:
                    case 4:
                        StatusBarItemsPerPageSlider.Value = 2;
                        StatusBarLayoutButton.Label = "Layout: 4x";
                        break;
                    case 5:
                    case 6:
                    case 7:
                    case 8:
                        StatusBarItemsPerPageSlider.Value = 3;
                        StatusBarLayoutButton.Label = "Layout: 8x";
                        break;
                    default: // >8
                        StatusBarItemsPerPageSlider.Value = 4;
                        StatusBarLayoutButton.Label = "Layout: 16x";
                        break;
                }
            }
        }
        #endregion
    }
}
