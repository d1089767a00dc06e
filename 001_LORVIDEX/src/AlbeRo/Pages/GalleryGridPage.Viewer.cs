using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using AlbeRo.Classes;
using AlbeRo.Common;
using AlbeRo.Entities;
using Windows.Foundation;
using Windows.System;
using Windows.UI.Core;
using Windows.UI.Input;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Shapes;

namespace AlbeRo
{
    /// <summary>
    /// The gallery's open images: which one is active, fit and zoom, the grid/zoom view modes, synchronised scrolling,
    /// mouse pan and zoom, dragging panes, and finding the elements of an image's cell.
    /// </summary>
    public sealed partial class GalleryGridPage : BasePage
    {
        private const string FILE_TYPE_OCT = "OCT";
        private const string FILE_TYPE_JPG = "JPG";

        private const double MousePanStartDistance = 4.0;
        private Point mMousePanStartPoint;
        private double mMousePanStartHorizontalOffset;
        private double mMousePanStartVerticalOffset;
        private float mMousePanStartZoom;

        /// <summary>Makes <paramref name="image"/>'s cell the active one (its image becomes mSelectedImg); <paramref name="visible"/> scrolls it into view.</summary>
        private void SetActiveImage(Image image, bool visible = false)
        {
            if (image == null)
            {
                return;
            }
            mSelectedImageElement = image;
            if (image.DataContext is Img img)
            {
                mSelectedImg = img;
                if (visible && GalleryGridView != null && mSelectedImgs.Contains(img))
                {
                    GalleryGridView.ScrollIntoView(img);
                }
            }
        }

        /// <summary>The zoom view lets each open image zoom and pan on its own; the grid view zooms the whole grid.</summary>
        private void ToggleViewMode(ViewModes viewMode)
        {
            mViewMode = viewMode;
            if (GalleryGridView != null)
            {
                GalleryGridView.SelectionMode = viewMode == ViewModes.ImageZoom && !mIsSyncEnabled ? ListViewSelectionMode.Single : ListViewSelectionMode.Multiple;
            }
            foreach (Img img in mSelectedImgs.ToList())
            {
                ToggleImgViewMode(img, viewMode);
            }
            InitImgGrid();
        }

        /// <summary>In the grid view an image's own viewer is reset to fit; in the zoom view it keeps its zoom.</summary>
        private void ToggleImgViewMode(Img img, ViewModes viewMode)
        {
            Image image = GetGalleryImageElement(img);
            ScrollViewer viewer = image == null ? null : FindVisualParent<ScrollViewer>(image);
            if (viewer == null)
            {
                return;
            }
            viewer.ZoomMode = viewMode == ViewModes.ImageZoom ? ZoomMode.Enabled : ZoomMode.Disabled;
            if (viewMode == ViewModes.GridZoom)
            {
                FitWidth(image, false);
                viewer.ChangeView(0, 0, 1f, true);
            }
        }

        /// <summary>True when the image shows whole in its viewer (not zoomed in).</summary>
        private bool IsFitMode(Image image)
        {
            ScrollViewer viewer = image == null ? null : FindVisualParent<ScrollViewer>(image);
            return viewer == null || viewer.ZoomFactor <= 1.05f;
        }

        /// <summary>Stretches the image to its viewer's width (<paramref name="fitWidth"/>) or back to showing it whole.</summary>
        private void FitWidth(Image image, bool fitWidth)
        {
            if (image == null)
            {
                return;
            }
            ScrollViewer viewer = FindVisualParent<ScrollViewer>(image);
            image.Stretch = fitWidth ? Stretch.UniformToFill : Stretch.Uniform;
            if (viewer != null)
            {
                image.Width = fitWidth ? viewer.ViewportWidth : double.NaN;
            }
        }

        /// <summary>Zooms <paramref name="viewer"/> to <paramref name="zoom"/> keeping <paramref name="point"/> (viewer coordinates) where it is.</summary>
        private void SetScrollViewerZoomAtPoint(ScrollViewer viewer, Point point, float zoom)
        {
            if (viewer == null)
            {
                return;
            }
            zoom = Math.Max(viewer.MinZoomFactor, Math.Min(viewer.MaxZoomFactor, zoom));
            float oldZoom = viewer.ZoomFactor;
            double contentX = (viewer.HorizontalOffset + point.X) / oldZoom;
            double contentY = (viewer.VerticalOffset + point.Y) / oldZoom;
            viewer.ChangeView(Math.Max(0, contentX * zoom - point.X), Math.Max(0, contentY * zoom - point.Y), zoom);
        }

        /// <summary>One mouse-wheel step of zoom at the pointer (120 = one notch, 10 % per notch).</summary>
        private void ZoomImageAtPoint(ScrollViewer viewer, Point point, int wheelDelta)
        {
            if (viewer == null || wheelDelta == 0)
            {
                return;
            }
            float factor = (float)Math.Pow(1.1, wheelDelta / 120.0);
            SetScrollViewerZoomAtPoint(viewer, point, viewer.ZoomFactor * factor);
        }

        /// <summary>Gives every other open image's viewer the zoom and position of <paramref name="source"/> (sync on).</summary>
        private void SyncSelectedScrollViewers(ScrollViewer source)
        {
            if (source == null || !mIsSyncEnabled)
            {
                return;
            }
            foreach (ScrollViewer viewer in mSyncedScrollViewers.ToList())
            {
                if (viewer != null && viewer != source)
                {
                    viewer.ChangeView(source.HorizontalOffset, source.VerticalOffset, source.ZoomFactor, true);
                }
            }
        }

        /// <summary>Turns synchronised viewing on: every open image's viewer follows the others, several images may be selected.</summary>
        private void EnableViewerSync(bool selectAll)
        {
            mIsSyncEnabled = true;
            mSyncedScrollViewers.Clear();
            foreach (Img img in mSelectedImgs)
            {
                Image image = GetGalleryImageElement(img);
                ScrollViewer viewer = image == null ? null : FindVisualParent<ScrollViewer>(image);
                if (viewer != null && !mSyncedScrollViewers.Contains(viewer))
                {
                    mSyncedScrollViewers.Add(viewer);
                }
            }
            if (GalleryGridView != null)
            {
                GalleryGridView.SelectionMode = ListViewSelectionMode.Multiple;
                if (selectAll)
                {
                    foreach (Img img in mSelectedImgs.Where(i => !GalleryGridView.SelectedItems.Contains(i)).ToList())
                    {
                        GalleryGridView.SelectedItems.Add(img);
                    }
                }
            }
        }

        /// <summary>Turns synchronised viewing off; <paramref name="keepSelection"/> leaves the selected images selected.</summary>
        private void DisableViewerSync(bool keepSelection)
        {
            mIsSyncEnabled = false;
            mSyncedScrollViewers.Clear();
            if (GalleryGridView != null)
            {
                if (!keepSelection)
                {
                    GalleryGridView.SelectedItems.Clear();
                }
                GalleryGridView.SelectionMode = mViewMode == ViewModes.ImageZoom ? ListViewSelectionMode.Single : ListViewSelectionMode.Multiple;
            }
        }

        /// <summary>
        /// The cell an event came from: its element, the viewer and image inside it, and the image it shows. False when the
        /// sender is not inside an image's cell.
        /// </summary>
        private bool TryResolveGalleryInteractionContext(object sender, out FrameworkElement element, out ScrollViewer viewer, out Image image, out Img img)
        {
            element = sender as FrameworkElement;
            viewer = null;
            image = null;
            img = element?.DataContext as Img;
            if (element == null || img == null)
            {
                return false;
            }

            viewer = element as ScrollViewer ?? FindVisualChild<ScrollViewer>(element) ?? FindVisualParent<ScrollViewer>(element);
            image = element as Image ?? FindChildControl<Image>(element, "galleryImage") as Image ?? FindVisualChild<Image>(element);
            return viewer != null && image != null;
        }

        /// <summary>The rectangle a cell shows while another image is dragged over it.</summary>
        private Rectangle FindGalleryDragOverlay(FrameworkElement element, ScrollViewer viewer, Image image)
        {
            DependencyObject cell = (DependencyObject)FindVisualParent<GridViewItem>(element) ?? element;
            return FindChildControl<Rectangle>(cell, "galleryDragOverlay") as Rectangle ?? FindVisualChild<Rectangle>(cell);
        }

        /// <summary>The image a drag carries: its id, or its index in the patient's images (older drags).</summary>
        private bool TryResolveDraggedImg(string dragged, out Img img)
        {
            img = null;
            if (string.IsNullOrWhiteSpace(dragged) || mImgs == null)
            {
                return false;
            }
            if (Guid.TryParse(dragged, out Guid id))
            {
                img = mImgs.FirstOrDefault(i => i.Id == id);
            }
            else if (int.TryParse(dragged, out int index) && index >= 0 && index < mImgs.Count)
            {
                img = mImgs[index];
            }
            return img != null;
        }

        /// <summary>After open panes changed places: the synced viewers, the active image and the reference lines follow.</summary>
        private void RefreshViewerStateAfterPaneReorder(string reason)
        {
            GalleryGridView?.UpdateLayout();
            if (mIsSyncEnabled)
            {
                EnableViewerSync(false);
            }
            Image active = mSelectedImg == null ? null : GetGalleryImageElement(mSelectedImg);
            if (active != null)
            {
                SetActiveImage(active);
            }
            _ = ScheduleOctReferenceOverlayUpdateAsync(reason);
        }

        /// <summary>The image inside an image's viewer.</summary>
        private Image GetScrollViewerImage(ScrollViewer viewer)
        {
            return viewer == null ? null : (viewer.Content as Image ?? FindVisualChild<Image>(viewer));
        }

        /// <summary>Opens <paramref name="img"/> in the gallery (first when <paramref name="insertFirst"/>), loads its picture and scrolls to it.</summary>
        private async Task AddAndScrollToImgAsync(Img img, bool scrollTo = true, bool insertFirst = false)
        {
            if (img == null || img.IsFAMarker)
            {
                return;
            }
            if (!mSelectedImgs.Contains(img))
            {
                if (insertFirst)
                {
                    mSelectedImgs.Insert(0, img);
                }
                else
                {
                    mSelectedImgs.Add(img);
                }
            }
            if (img.HdBitmap == null || img.HdBitmap.PixelHeight <= 1)
            {
                await new ImgLoadMgr().LoadBitmapWithDecryptionAndCacheingAsync(img, false);
            }
            if (scrollTo)
            {
                GalleryGridView?.UpdateLayout();
                GalleryGridView?.ScrollIntoView(img);
            }
            UpdateImageCount();
        }

        /// <summary>Closes an image taken off the thumbnail selection.</summary>
        private void DeselectImage(Img img)
        {
            if (img == null)
            {
                return;
            }
            mSelectedImgs.Remove(img);
            img.HdBitmap = null;
            if (mSelectedImg == img)
            {
                mSelectedImg = null;
                mSelectedImageElement = null;
            }
            UpdateImageCount();
            _ = ScheduleOctReferenceOverlayUpdateAsync(nameof(DeselectImage));
        }

        /// <summary>The open / total image count in the status line.</summary>
        private void UpdateImageCount()
        {
            if (savedStatusMsg != null && mImgs != null)
            {
                savedStatusMsg.Text = $"{mSelectedImgs.Count} of {mImgs.Count} images open";
            }
        }

        /// <summary>The thumbnail strip again from the patient's images (after one was removed).</summary>
        private void UpdateThumbnails()
        {
            if (mImgs == null)
            {
                return;
            }
            RefreshThumbnailsCVS(mImgs
                .Where(i => !i.IsFAMarker)
                .GroupBy(i => i.GetCaptureDateLocalized())
                .OrderByDescending(g => g.Key)
                .Select(g => new GalleryThumbnailGroup(g.Key, g))
                .ToList());
            UpdateImageCount();
        }

        /// <summary>The thumbnail tray's height for the window (<paramref name="height"/> x <paramref name="width"/>): a third of a portrait window, a quarter of a landscape one.</summary>
        private void InitThumbnailsGrid(double height, double width)
        {
            if (GalleryThumbnailGrid == null || height <= 0)
            {
                return;
            }
            GalleryThumbnailGrid.Height = height > width ? height / 3 : height / 4;
        }

        /// <summary>Sizes the gallery's cells for the number of open images per page (the layout slider).</summary>
        private void InitImgGrid()
        {
            if (GalleryGridView == null || GalleryGridView.ActualWidth <= 0)
            {
                return;
            }
            // The status bar's layout slider: 0..4 for 1, 2, 4, 8, 16 images per page.
            int step = StatusBarItemsPerPageSlider == null ? 0 : (int)Math.Max(0, Math.Min(4, Math.Round(StatusBarItemsPerPageSlider.Value)));
            int perPage = 1 << step;
            int columns = (int)Math.Ceiling(Math.Sqrt(perPage));
            int rows = (int)Math.Ceiling(perPage / (double)columns);
            double cellWidth = Math.Floor(GalleryGridView.ActualWidth / columns) - 4;
            double cellHeight = Math.Floor(Math.Max(1, GalleryGridView.ActualHeight) / rows) - 4;
            if (CellSizeRect != null)
            {
                CellSizeRect.Width = Math.Max(1, cellWidth);
                CellSizeRect.Height = Math.Max(1, cellHeight);
            }
        }

        private bool CanStartMousePan(ScrollViewer viewer, PointerPoint point)
        {
            return viewer != null && point != null && point.PointerDevice.PointerDeviceType == Windows.Devices.Input.PointerDeviceType.Mouse
                && mViewMode == ViewModes.ImageZoom && viewer.ZoomFactor > 1.01f;
        }

        private bool CanStartMouseZoom(ScrollViewer viewer, PointerPoint point)
        {
            return viewer != null && point != null && point.PointerDevice.PointerDeviceType == Windows.Devices.Input.PointerDeviceType.Mouse
                && mViewMode == ViewModes.ImageZoom && DateTimeOffset.UtcNow >= mSuppressRightTapUntil;
        }

        /// <summary>
        /// Starts a mouse gesture on a viewer: with the left button it pans (a tap when the mouse hardly moves), with the
        /// right button it zooms by the vertical movement. <paramref name="isImmediate"/> starts it without the tap threshold.
        /// </summary>
        private void BeginMousePan(FrameworkElement element, ScrollViewer viewer, PointerPoint point, Pointer pointer, bool useRightButton, bool isImmediate)
        {
            mMousePanInteractionElement = element;
            mMousePanScrollViewer = viewer;
            mMousePanPointerId = point.PointerId;
            mMousePanUsesRightButton = useRightButton;
            mMousePanStartPoint = point.Position;
            mMousePanStartHorizontalOffset = viewer.HorizontalOffset;
            mMousePanStartVerticalOffset = viewer.VerticalOffset;
            mMousePanStartZoom = viewer.ZoomFactor;
            mIsMousePanPending = !isImmediate;
            mIsMousePanning = isImmediate;
            element.CapturePointer(pointer);
            element.PointerMoved -= MousePanElement_PointerMoved;
            element.PointerMoved += MousePanElement_PointerMoved;
        }

        private void MousePanElement_PointerMoved(object sender, PointerRoutedEventArgs e)
        {
            if (mMousePanInteractionElement == null || mMousePanScrollViewer == null)
            {
                return;
            }
            PointerPoint point = e.GetCurrentPoint(mMousePanInteractionElement);
            if (point.PointerId != mMousePanPointerId)
            {
                return;
            }
            double dx = point.Position.X - mMousePanStartPoint.X;
            double dy = point.Position.Y - mMousePanStartPoint.Y;
            if (mIsMousePanPending && Math.Sqrt(dx * dx + dy * dy) >= MousePanStartDistance)
            {
                mIsMousePanPending = false;
                mIsMousePanning = true;
            }
            if (!mIsMousePanning)
            {
                return;
            }
            if (mMousePanUsesRightButton)
            {
                float zoom = (float)(mMousePanStartZoom * Math.Pow(1.01, -dy));
                SetScrollViewerZoomAtPoint(mMousePanScrollViewer, TransformPointBetweenElements(mMousePanInteractionElement, mMousePanScrollViewer, mMousePanStartPoint), zoom);
            }
            else
            {
                mMousePanScrollViewer.ChangeView(mMousePanStartHorizontalOffset - dx, mMousePanStartVerticalOffset - dy, null, true);
            }
            if (mIsSyncEnabled)
            {
                SyncSelectedScrollViewers(mMousePanScrollViewer);
            }
            e.Handled = true;
        }

        /// <summary>Ends the mouse gesture (and the pointer capture when asked).</summary>
        private void EndMousePan(bool releasePointerCapture)
        {
            if (mMousePanInteractionElement != null)
            {
                mMousePanInteractionElement.PointerMoved -= MousePanElement_PointerMoved;
                if (releasePointerCapture)
                {
                    mMousePanInteractionElement.ReleasePointerCaptures();
                }
            }
            mIsMousePanPending = false;
            mIsMousePanning = false;
            mMousePanUsesRightButton = false;
            mMousePanInteractionElement = null;
            mMousePanScrollViewer = null;
        }

        /// <summary><paramref name="point"/> in <paramref name="from"/>'s coordinates, in <paramref name="to"/>'s.</summary>
        private static Point TransformPointBetweenElements(UIElement from, UIElement to, Point point)
        {
            if (from == null || to == null || from == to)
            {
                return point;
            }
            try
            {
                return from.TransformToVisual(to).TransformPoint(point);
            }
            catch (ArgumentException)
            {
                return point;
            }
        }

        private static bool IsPointWithinElementBounds(FrameworkElement element, Point point)
        {
            return element != null && point.X >= 0 && point.Y >= 0 && point.X <= element.ActualWidth && point.Y <= element.ActualHeight;
        }

        /// <summary>The mouse wheel steps an OCT's frames (instead of zooming) when the image has frames to step through.</summary>
        private async Task<bool> CanUseOctFrameWheelNavigationAsync(Img img)
        {
            return img != null && await EnsureOctFrameNavigationAsync(img, OctFrameDataRequestSource.UserInitiated) && img.HasFrameNavigation;
        }

        private static bool IsModifierDown(VirtualKey key)
        {
            return (CoreWindow.GetForCurrentThread()?.GetKeyState(key) & CoreVirtualKeyStates.Down) == CoreVirtualKeyStates.Down;
        }

        private static T FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            DependencyObject current = child == null ? null : VisualTreeHelper.GetParent(child);
            while (current != null && !(current is T))
            {
                current = VisualTreeHelper.GetParent(current);
            }
            return current as T;
        }

        private static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null)
            {
                return null;
            }
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is T found)
                {
                    return found;
                }
                T deeper = FindVisualChild<T>(child);
                if (deeper != null)
                {
                    return deeper;
                }
            }
            return null;
        }

        /// <summary>Space on a focused button clicks it; true when it did.</summary>
        private static bool TryClickFocusedButton(CoreWindow window)
        {
            if (FocusManager.GetFocusedElement() is Button button && button.IsEnabled)
            {
                var peer = new Windows.UI.Xaml.Automation.Peers.ButtonAutomationPeer(button);
                peer.Invoke();
                return true;
            }
            return false;
        }

        /// <summary>Keeps the order of <see cref="StorageMgr.Imgs"/> newest picture first, by moving items (its observers stay attached).</summary>
        private static void OrderImgsByPictureNumber(ObservableCollection<Img> imgs)
        {
            if (imgs == null)
            {
                return;
            }
            List<Img> ordered = imgs.OrderByDescending(i => i.PictureNumber).ThenByDescending(i => i.CaptureDate).ToList();
            for (int target = 0; target < ordered.Count; target++)
            {
                int current = imgs.IndexOf(ordered[target]);
                if (current != target)
                {
                    imgs.Move(current, target);
                }
            }
        }
    }
}
