/*
 * Handles the gallery grid page's toolbar buttons and loads bitmaps for its images. The RGB,
 * export, TrialKit and delete handlers pass their work to page methods, and export and TrialKit
 * failures are reported in an OK dialog. Delete shows a confirmation flyout for one selected image
 * and a confirmation dialog for several. Of the helpers, one decodes a file into a
 * WriteableBitmap, one loads HD bitmaps for a list of Img objects, marking each one's status and
 * logging counts, and one loads thumbnails and then queues a warmup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.UI.Input.Inking;
using Windows.UI.ViewManagement;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Navigation;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Windows.Storage;
using Windows.Foundation.Collections;
using Windows.System;
using Windows.Storage.FileProperties;
using Windows.UI.Core;
using Windows.ApplicationModel.DataTransfer;
using Newtonsoft.Json;
using AlbeRo.Classes;
using AlbeRo.Entities;
using static AlbeRo.Entities.Img;
using Windows.UI.Xaml.Input;
using Windows.Devices.Enumeration;
using Windows.ApplicationModel;
using Windows.UI.Xaml;


namespace AlbeRo
{
    public sealed partial class GalleryGridPage : BasePage
    {
        private async void UpdateSelectedListButton_Click(object sender, RoutedEventArgs e)
        {
            if (mSelectedImg != null)
            {
                int pages = mSelectedImg.TotalPages;
            }
        }

        private async void RgbButton_Click(object sender, RoutedEventArgs e)
        {
            await RgbSelected();
        }

        /// <summary>
        /// The exception text is kept in message and shown after the catch, so an empty message
        /// means the export succeeded and no dialog appears.
        /// </summary>
        private async void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            string message = string.Empty;

            try
            {
                await ExportSelected();
            }
            catch (Exception ex)
            {
                message = ex.Message;
            }

            if (!string.IsNullOrEmpty(message))
            {
                Utils.ShowOKDialogAsync(message, "Export Error");
            }
        }

        /// <summary>
        /// A failure is both sent to telemetry with its exception and shown to the user.
        /// </summary>
        private async void SendSelectedToTrialKitMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await SendSelectedToTrialKitAsync();
            }
            catch (Exception ex)
            {
                App.LogTelemetry("GalleryGridPage.SendSelectedToTrialKit failed", ex, null, null);
                Utils.ShowOKDialogAsync(ex.Message, "TrialKit Error");
            }
        }

        /// <summary>
        /// The ISO value goes to the camera as an "ISOSelected" command, and ConfigureAwait(false)
        /// lets the continuation run off the UI context.
        /// </summary>
        private static async Task SelectIsoAsync(string iso)
        {
            await CameraMgr.Instance.SendCommand("ISOSelected", iso).ConfigureAwait(false);
        }

        /// <summary>
        /// The selection count picks the path: zero does nothing, one opens the flyout and more
        /// than one asks through a dialog.
        /// </summary>
        private async void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            if (GalleryGridView.SelectedItems == null)
            {
                return;
            }

            int count = GalleryGridView.SelectedItems.Count;
            if (count == 1)
            {
                // The flyout needs an element to anchor to, so with no selected element nothing is
                // shown.
                if (mSelectedImageElement != null)
                {
                    try
                    {
                        (Resources["ImageDeleteConfirmationFlyout"] as Flyout).ShowAt(mSelectedImageElement);
                    }
                    catch
                    {
                    }
                }
            }
            else if (count > 1)
            {
                StatusBarItemsPerPageSlider.Value = 4;
                StatusBarLayoutButton.Label = "Layout: 16x";

                // With 3 selected, for example, the title reads "Delete 3 images?", and the
                // deletion and thumbnail refresh run only if the user confirms.
                if (await Utils.ShowContinueDialogAsync(string.Format("Are you sure you want to delete these {0} selected images?", count), string.Format("Delete {0} images?", count)))
                {
                    await DeleteSelectedGalleryImgsAsync();
                    UpdateSelectedThumbnails();
                }
            }
        }

        /// <summary>
        /// Decodes at the file's native size with no rotation, with EXIF orientation ignored and
        /// without color management, so the pixels come out as stored.
        /// </summary>
        private static async Task<WriteableBitmap> LoadWriteableBitmapFromPathAsync(string source)
        {
            StorageFile file = await StorageFile.GetFileFromPathAsync(source);
            using (IRandomAccessStream stream = await file.OpenAsync(FileAccessMode.Read))
            {
                BitmapDecoder decoder = await BitmapDecoder.CreateAsync(stream);
                BitmapTransform transform = new BitmapTransform();
                transform.Rotation = BitmapRotation.None;
                uint width = decoder.PixelWidth;
                uint height = decoder.PixelHeight;

                PixelDataProvider pixelData = await decoder.GetPixelDataAsync(
                    BitmapPixelFormat.Bgra8,
                    BitmapAlphaMode.Straight,
                    transform,
                    ExifOrientationMode.IgnoreExifOrientation,
                    ColorManagementMode.DoNotColorManage);

                // Bgra8 uses 4 bytes per pixel, so a 100x50 image gives 20,000 bytes, and the copy
                // writes as many bytes as the bitmap's pixel buffer holds.
                WriteableBitmap bitmap = new WriteableBitmap((int)width, (int)height);
                byte[] pixels = pixelData.DetachPixelData();
                using (Stream pixelStream = bitmap.PixelBuffer.AsStream())
                {
                    pixelStream.Write(pixels, 0, (int)pixelStream.Length);
                }
                return bitmap;
            }
        }

        /// <summary>
        /// A null or empty list returns at once, without logging telemetry.
        /// </summary>
        private static async Task LoadUnsavedHdBitmapsAsync(List<Img> imgsToLoad)
        {
            if (imgsToLoad == null || imgsToLoad.Count == 0)
            {
                return;
            }

            int loaded = 0;
            int failed = 0;
            ImgLoadMgr loader = new ImgLoadMgr();

            foreach (Img img in imgsToLoad)
            {
                // A bitmap only 1 pixel high or less counts as not loaded, so it is loaded again
                // and not skipped.
                if (img.HdBitmap != null && img.HdBitmap.PixelHeight > 1)
                {
                    continue;
                }

                // IsInProgress stays set while the load runs, and the finally block clears it even
                // when the load throws.
                img.IsInProgress = true;
                try
                {
                    await loader.LoadBitmapWithDecryptionAndCacheingAsync(img, false);
                    if (img.HdBitmap != null && img.HdBitmap.PixelHeight > 1)
                    {
                        img.Status = string.Empty;
                        loaded++;
                    }
                    else
                    {
                        // "Refresh" marks an image whose load finished without a usable bitmap,
                        // the same status the catch sets.
                        img.Status = "Refresh";
                        failed++;
                    }
                }
                catch (Exception ex)
                {
                    img.Status = "Refresh";
                    failed++;
                    Dictionary<string, string> properties = new Dictionary<string, string>();
                    properties.Add("imageId", img.Id.ToString("D"));
                    properties.Add("fileType", img.FileType ?? "unknown");
                    App.LogTelemetry("GalleryUnsavedHdLoad failed", ex, properties, null);
                }
                finally
                {
                    img.IsInProgress = false;
                }
            }

            // "requested" counts every image in the list, skipped ones included, so with 5 images
            // of which 2 were already loaded and 3 load now, the log shows requested 5, loaded 3,
            // failed 0.
            Dictionary<string, double> metrics = new Dictionary<string, double>();
            metrics.Add("requested", imgsToLoad.Count);
            metrics.Add("loaded", loaded);
            metrics.Add("failed", failed);
            App.LogTelemetry("GalleryUnsavedHdLoad", null, null, metrics);
        }

        private async Task LoadThumbnailsAsync()
        {
            // Thumbnail load errors are dropped here so the warmup below is still queued.
            try
            {
                await StorageMgr.Instance.GetThumbnailBitmapsAsync();
            }
            catch (Exception)
            {
            }

            QueueOctThumbnailWarmup();
        }
    }
}
