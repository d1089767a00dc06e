using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using AlbeRo.Classes;
using AlbeRo.Common;
using AlbeRo.Entities;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI.Xaml;

namespace AlbeRo
{
    /// <summary>
    /// The gallery's image jobs beside export and delete: RGB (an image split into its red, green and blue channels,
    /// each taken in as a new image of the patient), following a TrialKit send, and taking in a picked file.
    /// </summary>
    public sealed partial class GalleryGridPage : BasePage
    {
        private static readonly string[] sRgbChannels = { "Red", "Green", "Blue" };

        /// <summary>
        /// Splits each selected image (all open ones when none is selected) into three grey images, one per colour channel
        /// (red, green — the red-free view — and blue), and takes them in as new images of the patient in view.
        /// </summary>
        private async Task RgbSelected()
        {
            List<Img> imgs = (GalleryGridView?.SelectedItems?.Count > 0 ? GalleryGridView.SelectedItems.Cast<Img>() : mSelectedImgs).ToList();
            if (imgs.Count == 0 || StorageMgr.Instance.CurrentPatient == null)
            {
                return;
            }

            int created = 0;
            foreach (Img img in imgs)
            {
                string hdPath = await StorageMgr.Instance.GetLocalHDImgPathAsync(img);
                if (string.IsNullOrEmpty(hdPath) || !File.Exists(hdPath))
                {
                    continue;
                }

                StatusTimeBarText = "Splitting RGB...";
                foreach (StorageFile channelFile in await WriteRgbChannelFilesAsync(img, hdPath))
                {
                    var data = new Dictionary<int, Dictionary<string, string>>
                    {
                        {
                            1, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                            {
                                { "device", img.DeviceName ?? string.Empty },
                                { "eye", img.Eye ?? string.Empty },
                                { "capturedate", DateTimeUtils.ConvertMillisToDateTime(img.CaptureDate).ToLocalTime().ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) }
                            }
                        }
                    };
                    if (await CaptureMgr.HandleNewImgFileAsync(channelFile, data) != null)
                    {
                        created++;
                    }
                }
            }
            StatusTimeBarText = created == 0 ? "No colour image could be split." : created + " channel images added.";
        }

        /// <summary>The three channel images of one picture, as grey PNGs in the app's temporary folder.</summary>
        private static async Task<List<StorageFile>> WriteRgbChannelFilesAsync(Img img, string hdPath)
        {
            var files = new List<StorageFile>();
            StorageFile source = await StorageFile.GetFileFromPathAsync(hdPath);
            byte[] pixels;
            uint width;
            uint height;
            using (IRandomAccessStream stream = await source.OpenAsync(FileAccessMode.Read))
            {
                BitmapDecoder decoder = await BitmapDecoder.CreateAsync(stream);
                width = decoder.OrientedPixelWidth;
                height = decoder.OrientedPixelHeight;
                PixelDataProvider data = await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore,
                    new BitmapTransform(), ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage);
                pixels = data.DetachPixelData();
            }

            StorageFolder folder = await ApplicationData.Current.TemporaryFolder.CreateFolderAsync("rgb", CreationCollisionOption.OpenIfExists);
            for (int channel = 0; channel < 3; channel++)
            {
                // BGRA order: blue 0, green 1, red 2.
                int offset = 2 - channel;
                var grey = new byte[pixels.Length];
                for (int i = 0; i + 3 < pixels.Length; i += 4)
                {
                    byte value = pixels[i + offset];
                    grey[i] = value;
                    grey[i + 1] = value;
                    grey[i + 2] = value;
                    grey[i + 3] = 255;
                }

                StorageFile file = await folder.CreateFileAsync(img.Id.ToString("N") + "_" + sRgbChannels[channel] + ".png", CreationCollisionOption.ReplaceExisting);
                using (IRandomAccessStream output = await file.OpenAsync(FileAccessMode.ReadWrite))
                {
                    BitmapEncoder encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, output);
                    encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, width, height, 96, 96, grey);
                    await encoder.FlushAsync();
                }
                files.Add(file);
            }
            return files;
        }

        /// <summary>
        /// Follows a TrialKit send from the gallery: the chip shows how many of the queued photos arrived, until all did,
        /// two minutes passed, or a newer send (<paramref name="watchSequence"/>) or leaving the page took over.
        /// </summary>
        private async Task WatchTrialKitSendAsync(string emrId, List<string> fileNames, int watchSequence)
        {
            if (fileNames == null || fileNames.Count == 0)
            {
                return;
            }
            DateTimeOffset until = DateTimeOffset.UtcNow.AddMinutes(2);
            int sent = 0;
            while (watchSequence == mTrialKitSendWatchSequence && DateTimeOffset.UtcNow < until)
            {
                sent = fileNames.Count(name => TrialKitService.GallerySendState(emrId, name) == "sent");
                TrialKitSendChipText.Text = sent == fileNames.Count
                    ? (fileNames.Count == 1 ? "Sent to TrialKit" : "All " + fileNames.Count + " sent to TrialKit")
                    : "Sending to TrialKit: " + sent + " of " + fileNames.Count;
                TrialKitSendChip.Visibility = Visibility.Visible;
                if (sent == fileNames.Count)
                {
                    break;
                }
                await Task.Delay(2000);
            }

            if (watchSequence != mTrialKitSendWatchSequence)
            {
                return;
            }
            if (sent < fileNames.Count)
            {
                TrialKitSendChipText.Text = "Still sending to TrialKit (" + sent + " of " + fileNames.Count + "). See Config > Clinical Trials > Sync activity.";
            }
            await Task.Delay(5000);
            if (watchSequence == mTrialKitSendWatchSequence)
            {
                TrialKitSendChip.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Takes in a picked file described as "{camera id}|{protocol}|{manufacturer}|{model}|{valid base data}|{exam view}|{path}"
        /// (an image imported rather than snapped) for the patient in view; the model names the device.
        /// </summary>
        private async Task<Img> AddImgFromNonCameraSource(string input)
        {
            string[] parts = (input ?? string.Empty).Split('|');
            if (parts.Length < 7 || string.IsNullOrWhiteSpace(parts[6]))
            {
                return null;
            }
            StorageFile file = await StorageFile.GetFileFromPathAsync(parts[6]);
            var data = new Dictionary<int, Dictionary<string, string>>
            {
                { 1, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "device", parts[3] } } }
            };
            return await CaptureMgr.HandleNewImgFileAsync(file, data);
        }
    }
}
