/*
 * Event handlers for the gallery grid page. Each handler reads the clicked element's Img from its
 * DataContext or the page's selection fields, then hands the work to helper methods on the same
 * page. The helpers cover frame stepping, pair resolution and opening, deletion and drag removal.
 * The handlers share the mSelectedImg and mSelectedImageElement fields.
 */
using System;
using System.Threading.Tasks;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Windows.UI.Core;
using Windows.UI.Text;
using Windows.UI.Input;
using Windows.UI.Popups;
using Windows.Storage;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Markup;
using Windows.UI.Xaml.Navigation;
using LORVIDEX.Core;
using AlbeRo.Entities;
using AlbeRo.Classes;
using AlbeRo.Controls;
using System.IO.Compression;

namespace AlbeRo
{
    public sealed partial class GalleryGridPage : BasePage
    {

        #region Control Events
        private async void btnGridView_Click(object sender, RoutedEventArgs e)
        {
            // Forwards the current Frame and the target page type, with both flags off; nothing is
            // awaited here.
            GlobalHandlers.NavToManageImgsPage(Frame, typeof(ManageImgsPage), false, false);
        }

        private async void btnDeleteImg_Click(object sender, RoutedEventArgs e)
        {
            // Deletion runs only when an image is selected, but navigation back below happens
            // either way.
            if (mSelectedImg != null)
            {
                // ConfigureAwait(false) lets the rest of the method resume off the UI thread,
                // which is why GoBack is marshalled through the main view's dispatcher.
                await Delete(mSelectedImg).ConfigureAwait(false);
            }

            try
            {
                // Any exception from dispatching or navigating is discarded, so the async void
                // handler does not throw.
                await Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, () => this.Frame.GoBack());

            }
            catch (Exception) { }
        }


        #endregion

        private async void btnNextFrame_Click(object sender, RoutedEventArgs e)
        {
            // The button sits inside an item template, so its DataContext is the Img of that
            // gallery item; other senders end the handler.
            var img = (sender as FrameworkElement)?.DataContext as AlbeRo.Entities.Img;
            if (img == null) return;

            mSelectedImg = img;
            // The cached element is reused only while it still shows this image; otherwise the
            // element is looked up from the gallery.
            var element = mSelectedImageElement != null && mSelectedImageElement.DataContext == img
                ? mSelectedImageElement
                : GetGalleryImageElement(img);
            // A step of 1 moves one frame forward; the previous-frame handler passes -1.
            await AnimateOctCineAsync(img, element, 1);
        }

        private async void btnPrevFrame_Click(object sender, RoutedEventArgs e)
        {
            var img = (sender as FrameworkElement)?.DataContext as AlbeRo.Entities.Img;
            if (img == null) return;

            mSelectedImg = img;
            var element = mSelectedImageElement != null && mSelectedImageElement.DataContext == img
                ? mSelectedImageElement
                : GetGalleryImageElement(img);
            await AnimateOctCineAsync(img, element, -1);
        }

        private async void btnStartFA_Click(object sender, RoutedEventArgs e)
        {
            await StartFA();
        }

        /// <summary>
        /// Opens the paired image of the clicked thumbnail, or closes the open linked family
        /// when both images are already part of it.
        /// </summary>
        private async void thumbOpenWithIAWin_Click(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            var sourceImg = (btn as FrameworkElement)?.DataContext as AlbeRo.Entities.Img;
            if (sourceImg == null) return;
            var resolveResult = await ResolveThumbnailPairAsync(sourceImg);
            var pairedImg = resolveResult?.Item1;
            // A null resolve result falls back to pass 0 and no trust route, so the diagnostic
            // below can still be written.
            int passUsed = resolveResult?.Item2 ?? 0;
            bool trustRouteUsed = resolveResult?.Item3 ?? false;
            if (pairedImg == null)
            {
                await AppendThumbnailPairOpenDiagnosticAsync("skip:no-pair", sourceImg, trustRouteUsed, null, passUsed);
                await Utils.ShowSimpleDialogAsync(
                    "No paired DICOM image could be resolved for this thumbnail yet.",
                    "Pair Unavailable");
                return;
            }

            await AppendThumbnailPairOpenDiagnosticAsync("open-pair", sourceImg, trustRouteUsed, pairedImg, passUsed);
            var metadataFamily = await CreateLinkedImageList(sourceImg, pairedImg);
            // Closing needs a family of at least two that holds both images; for example, a family
            // of exactly the source and its pair is closed, while one missing the pair is opened
            // instead.
            if (metadataFamily.Count >= 2
                && metadataFamily.Any(i => i == sourceImg)
                && metadataFamily.Any(i => i == pairedImg))
            {
                await CloseThumbnailPairAsync(metadataFamily, sourceImg, pairedImg);
                return;
            }

            await OpenThumbnailPairAsync(sourceImg, pairedImg);
        }

        private async void gridView_Drop(object sender, DragEventArgs e)
        {
            // The grid and the drop zone share one removal routine, which receives the sender and
            // drag arguments unchanged.
            await RemoveSelectedImgByDrag(sender, e);
        }

        /// <summary>
        /// Removes the selected image via drag-and-drop to the "Remove from Open Session" drop zone.
        /// </summary>
        private async void imgRemoveDropTarget_Drop(object sender, DragEventArgs e)
        {
            await RemoveSelectedImgByDrag(sender, e);
        }
    }
}
