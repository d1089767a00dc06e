using System;
using System.Linq;
using AlbeRo.Common;
using AlbeRo.Entities;
using Windows.ApplicationModel.DataTransfer;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Input;

namespace AlbeRo
{
    /// <summary>
    /// The view's handlers that the first commit's Connect() wires and no other piece holds: the thumbnail tray's buttons,
    /// group headers and pair buttons, the layout slider, and an open image's drag handle and pointer capture. Each hands
    /// on to the members the other pieces already have.
    /// </summary>
    public sealed partial class GalleryGridPage : BasePage
    {
        /// <summary>The pair button shows on a thumbnail whose image has a pair (checked again when its image changes).</summary>
        private void btnThumbnailOpenPair_Loaded(object sender, RoutedEventArgs e)
        {
            PairThumbnailButton_Click(sender as Button);
        }

        private void btnThumbnailOpenPair_DataContextChanged(FrameworkElement sender, DataContextChangedEventArgs args)
        {
            PairThumbnailButton_Click(sender as Button);
        }

        /// <summary>A group header selects the group's thumbnails: their images open.</summary>
        private void btnThumbnailGroupHeader_Click(object sender, RoutedEventArgs e)
        {
            if (!((sender as FrameworkElement)?.DataContext is GalleryThumbnailGroup group))
            {
                return;
            }
            foreach (Img img in group.Where(i => !GalleryThumbnailGridView.SelectedItems.Contains(i)).ToList())
            {
                GalleryThumbnailGridView.SelectedItems.Add(img);
            }
        }

        /// <summary>The thumbnails grouped by type (modality name), as AddImgToThumbnailGroups keeps string-keyed groups.</summary>
        private void btnGroupThumbnailsByType_Click(object sender, RoutedEventArgs e)
        {
            if (mImgs == null)
            {
                return;
            }
            RefreshThumbnailsCVS(mImgs
                .Where(i => !i.IsFAMarker)
                .GroupBy(i => i.ModalityName ?? string.Empty)
                .OrderBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => new GalleryThumbnailGroup(g.Key, g))
                .ToList());
        }

        /// <summary>The thumbnails grouped by capture day, newest first.</summary>
        private void btnGroupThumbnailsByDate_Click(object sender, RoutedEventArgs e)
        {
            UpdateThumbnails();
        }

        private void btnFilterBarUnselectAll_Click(object sender, RoutedEventArgs e)
        {
            CloseAll();
        }

        /// <summary>The layout slider (0..4 for 1, 2, 4, 8, 16 images per page): its label, and the cells sized for it.</summary>
        private void StatusBarItemsPerPageSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            int step = (int)Math.Max(0, Math.Min(4, Math.Round(e.NewValue)));
            StatusBarLayoutButton.Label = "Layout: " + (1 << step) + "x";
            InitImgGrid();
        }

        /// <summary>Dragging an open image by its handle carries its id, which GalleryImg_Drop / GalleryGridView_Drop read first.</summary>
        private void GalleryPaneDragHandle_DragStarting(UIElement sender, DragStartingEventArgs args)
        {
            if ((sender as FrameworkElement)?.DataContext is Img img)
            {
                args.Data.SetData("imgId", img.Id.ToString());
                args.Data.RequestedOperation = DataPackageOperation.Move;
            }
        }

        /// <summary>A mouse pan or zoom whose pointer capture was lost ends.</summary>
        private void GalleryImg_PointerCaptureLost(object sender, PointerRoutedEventArgs e)
        {
            if (sender == mMousePanInteractionElement)
            {
                EndMousePan(releasePointerCapture: false);
            }
        }
    }
}
