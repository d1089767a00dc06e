using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using AlbeRo.Classes;
using AlbeRo.Common;
using AlbeRo.Entities;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.UI.Core;
using Windows.UI.Input;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;

namespace AlbeRo
{
    /// <summary>
    /// The gallery page's frame: the app-wide elements it shows (live tower, shot overlay), its first layout and the
    /// load of the patient's images, the window and edge events, the back button, files dropped on it.
    /// </summary>
    public sealed partial class GalleryGridPage : BasePage
    {
        private ProgressRing aLiveTowerProgressRing;
        private TextBlock aLiveTowerProgressText;
        private Grid aLiveTowerProgressTextGrid;
        private Grid aShotOverlayContainerGrid;
        private Image aShotOverlayImage;
        private TappedEventHandler aShotOverlayImage_Tapped;
        private EdgeGesture edgeGesture;

        /// <summary>
        /// The first layout for the window's size, then the visit itself (NavigationHelper_LoadState: the patient's images,
        /// the thumbnail groups, the open images) with this navigation's parameter.
        /// </summary>
        private Task InitInitialLayoutAsync()
        {
            Windows.Foundation.Rect bounds = Window.Current?.Bounds ?? new Windows.Foundation.Rect();
            ToggleActionBarCompactMode(bounds.Height > bounds.Width);
            InitThumbnailsGrid(bounds.Height, bounds.Width);
            InitImgGrid();
            ApplyThumbnailOverlayLayout();
            StorageMgr.Instance.LastTimeStarted = DateTime.Now;

            LoadStateEventArgs visit = navigationHelper?.LastLoadState;
            if (visit?.NavigationParameter is ParamsDTO)
            {
                NavigationHelper_LoadState(navigationHelper, visit);
            }
            return Task.CompletedTask;
        }

        /// <summary>The window was resized: the reference lines and synchronised viewers follow the new layout.</summary>
        private void App_OnViewportResized(object sender, WindowSizeChangedEventArgs e)
        {
            InitImgGrid();
            if (mIsSyncEnabled && mSelectedImageElement != null)
            {
                SyncSelectedScrollViewers(FindVisualParent<ScrollViewer>(mSelectedImageElement));
            }
            _ = ScheduleOctReferenceOverlayUpdateAsync(nameof(App_OnViewportResized));
        }

        /// <summary>Keeps the view mode and the sync choice for a return to the page.</summary>
        private void navigationHelper_SaveState(object sender, SaveStateEventArgs e)
        {
            e.PageState["viewMode"] = mViewMode.ToString();
            e.PageState["syncEnabled"] = mIsSyncEnabled;
        }

        /// <summary>The edge gesture (swipe from the screen edge, or Win+Z) opens and closes the thumbnails.</summary>
        private void InitEdgeGestures()
        {
            if (edgeGesture == null)
            {
                return;
            }
            edgeGesture.Starting += EdgeGesture_Starting;
            edgeGesture.Completed += EdgeGesture_Completed;
            edgeGesture.Canceled += EdgeGesture_Canceled;
        }

        /// <summary>The page's back button: the same as the system back request (unsaved images are asked about).</summary>
        private Task OnBackButtonAsync()
        {
            return OnBackPressed(null);
        }

        /// <summary>The user works in the gallery: the leave-without-saving prompt stays due.</summary>
        private void UpdateLastContactTimeOnUserActivity()
        {
            StorageMgr.Instance.LastTimeStarted = DateTime.Now;
        }

        /// <summary>Shows the active image large in the shot overlay.</summary>
        private async Task OpenShotOverlayAsync()
        {
            Img img = mSelectedImg ?? mSelectedImgs.FirstOrDefault();
            if (img?.HdBitmap == null || aShotOverlayImage == null)
            {
                return;
            }
            aShotOverlayImage.Source = img.HdBitmap;
            await App.ShowShotOverlayImage(true);
        }

        /// <summary>Loads the display picture of an unsaved DICOM image (its grey-level window applied by the loader).</summary>
        private async Task ApplyGrayscaleSettings(Guid imageId)
        {
            Img img = dirtyImgs?.FirstOrDefault(i => i.Id == imageId) ?? mImgs?.FirstOrDefault(i => i.Id == imageId);
            if (img == null)
            {
                return;
            }
            await new ImgLoadMgr().LoadBitmapWithDecryptionAndCacheingAsync(img, false);
            img.IsHdBitmapLoaded = img.HdBitmap != null && img.HdBitmap.PixelHeight > 1;
        }

        /// <summary>
        /// Files dropped on the gallery are taken in for the patient in view: images directly, a package (.zip, .iax) by
        /// each image it holds.
        /// </summary>
        private async Task LoadIAPackageFilesAndShowImgsSetAsync(DataPackageView dataView)
        {
            IReadOnlyList<IStorageItem> items = await dataView.GetStorageItemsAsync();
            int taken = 0;
            foreach (StorageFile file in items.OfType<StorageFile>())
            {
                string type = (file.FileType ?? string.Empty).ToLowerInvariant();
                if (type == ".zip" || type == ".iax")
                {
                    foreach (StorageFile packed in await UnpackDroppedPackageAsync(file))
                    {
                        if (await CaptureMgr.HandleNewImgFileAsync(packed) != null)
                        {
                            taken++;
                        }
                    }
                }
                else if (await CaptureMgr.HandleNewImgFileAsync(file) != null)
                {
                    taken++;
                }
            }
            StatusTimeBarText = taken == 1 ? "1 image added." : taken + " images added.";
        }

        private static async Task<List<StorageFile>> UnpackDroppedPackageAsync(StorageFile package)
        {
            var files = new List<StorageFile>();
            StorageFolder target = await ApplicationData.Current.TemporaryFolder.CreateFolderAsync(
                "dropped-" + Guid.NewGuid().ToString("N"), CreationCollisionOption.OpenIfExists);
            try
            {
                using (Stream stream = await package.OpenStreamForReadAsync())
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries.Where(e => !string.IsNullOrEmpty(e.Name)
                        && LORVIDEX.Core.Ingest.IngestFileCatalog.IsSupportedExtension(Path.GetExtension(e.Name))))
                    {
                        StorageFile file = await target.CreateFileAsync(entry.Name, CreationCollisionOption.GenerateUniqueName);
                        using (Stream source = entry.Open())
                        using (Stream destination = await file.OpenStreamForWriteAsync())
                        {
                            await source.CopyToAsync(destination);
                        }
                        files.Add(file);
                    }
                }
            }
            catch (InvalidDataException ex)
            {
                App.LogTelemetry("GalleryDroppedPackageUnreadable", ex);
            }
            return files;
        }
    }
}
