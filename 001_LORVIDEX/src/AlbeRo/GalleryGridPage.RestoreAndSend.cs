/*
 * Restores a requested image into the gallery's selection and display, queues the selected images
 * for sending to TrialKit, and handles several toolbar and drag actions. Restoring waits briefly
 * for the image to show up in mImgs, selects it in the thumbnail strip, and adds it to the display
 * directly if the selection did not already show it. Sending sorts each selected image by its
 * TrialKit send state, asks the user before resending or skipping, queues the rest, shows a
 * summary flyout, and starts a watch tagged with a new sequence number. Starting the FA timer
 * removes today's FA markers, resets the camera manager's FA counters and drops a new marker
 * before the one-second timer starts.
 */
using Auth0.OidcClient;
using CSJ2K;
using AlbeRo.Classes;
using AlbeRo.Entities;
using Newtonsoft.Json.Linq;
using SixLabors.ImageSharp;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Windows.ApplicationModel.Core;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.ViewManagement;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;

namespace AlbeRo
{
    public sealed partial class GalleryGridPage : BasePage
    {
        /// <summary>
        /// Returns true once the image is found, even if neither the strip selection nor the direct
        /// display worked; returns false for an empty id, a null collection, or an image still
        /// missing after the retries.
        /// </summary>
        private async Task<bool> TryRestoreGalleryRequestedImgAsync(Guid requestedImgId)
        {
            if (requestedImgId == Guid.Empty || mImgs == null)
                return false;

            Img img = mImgs.FirstOrDefault(mi => mi != null && mi.Id == requestedImgId);

            // Polls up to 8 more times at 250 ms each, so the wait for the image to appear in
            // mImgs tops out at about 2 seconds.
            for (int retry = 0; img == null && retry < 8; retry++)
            {
                await Task.Delay(250);
                img = mImgs.FirstOrDefault(mi => mi != null && mi.Id == requestedImgId);
            }

            if (img == null)
            {
                App.LogTelemetry("GalleryRequestedImgNotFound", null, new Dictionary<string, string>
                {
                    { "imgCount", mImgs.Count.ToString(CultureInfo.InvariantCulture) }
                });
                return false;
            }

            bool selectedInStrip = false;
            if (GalleryThumbnailGridView?.SelectedItems != null)
            {
                try
                {
                    // Clearing first makes the requested image the only selection in the strip.
                    GalleryThumbnailGridView.SelectedItems.Clear();
                    if (!GalleryThumbnailGridView.SelectedItems.Contains(img))
                        GalleryThumbnailGridView.SelectedItems.Add(img);

                    // Layout is updated before ScrollIntoView so the scroll acts on the current
                    // item layout.
                    GalleryThumbnailGridView.UpdateLayout();
                    GalleryThumbnailGridView.ScrollIntoView(img);
                    selectedInStrip = true;
                }
                catch (Exception ex)
                {
                    App.LogTelemetry("GalleryRequestedImgStripSelectFailed", ex);
                }
            }

            if (selectedInStrip)
            {
                await Task.Delay(50);
            }

            bool displayed = mSelectedImgs != null && mSelectedImgs.Contains(img);
            // Images still in progress are never added directly. If the strip selection failed,
            // mSelectedImgs is cleared so the image is inserted first into an empty display.
            if (!displayed && !img.IsInProgress)
            {
                if (!selectedInStrip && mSelectedImgs != null)
                    mSelectedImgs.Clear();

                await AddAndScrollToImgAsync(img, insertFirst: true);
                displayed = mSelectedImgs != null && mSelectedImgs.Contains(img);
            }

            App.LogTelemetry("GalleryRequestedImgRestored", null, new Dictionary<string, string>
            {
                { "selectedInStrip", selectedInStrip ? "true" : "false" },
                { "displayed", displayed ? "true" : "false" },
                { "modality", img.ModalityName ?? "(none)" },
                { "fileType", img.FileType ?? "(none)" }
            });
            return true;
        }

        private async Task SendSelectedToTrialKitAsync()
        {
            // With nothing selected, a flyout is shown and nothing is queued.
            if (GalleryGridView.SelectedItems.Count == 0)
            {
                Flyout flyout = Resources["NoSelectedImagesFlyout"] as Flyout;
                flyout.ShowAt(StatusBarActionsButton);
                return;
            }

            Patient patient = StorageMgr.Instance.CurrentPatient;
            // Returns silently without an EMRId, because both the send-state lookup and the export
            // file names depend on it.
            if (patient == null || string.IsNullOrWhiteSpace(patient.EMRId))
                return;

            List<Img> imgsToQueue = new List<Img>();
            List<Img> imgsAlreadySent = new List<Img>();
            int imgsAlreadySending = 0;
            foreach (Img img in GalleryGridView.SelectedItems)
            {
                string fileName = StorageMgr.BuildExportFileName(img, patient);
                // "sent" images are held back for confirmation, "sending" ones are only counted,
                // and any other state is queued.
                string sendState = TrialKitService.GallerySendState(patient.EMRId, fileName);
                if (sendState == "sent")
                    imgsAlreadySent.Add(img);
                else if (sendState == "sending")
                    imgsAlreadySending++;
                else
                    imgsToQueue.Add(img);
            }

            // Reached only when every selected image is already sent or sending. If all are
            // "sending", both lists are empty, no dialog appears and the flyout reports only the
            // in-flight count.
            if (imgsToQueue.Count == 0 && imgsAlreadySent.Count > 0)
            {
                string already = imgsAlreadySent.Count == 1
                    ? "This photo was already sent to TrialKit."
                    : "All " + imgsAlreadySent.Count + " selected photos were already sent to TrialKit.";

                bool proceed = await Utils.ShowContinueDialogAsync(
                    already + " Sending again adds a duplicate copy to the subject's form. Send again anyway?",
                    "Already in TrialKit");
                if (!proceed)
                    return;

                // Making imgsToQueue refer to the same list as imgsAlreadySent marks this as a
                // deliberate resend. The ReferenceEquals checks below rely on that reference
                // identity.
                imgsToQueue = imgsAlreadySent;
            }
            else if (imgsAlreadySent.Count > 0)
            {
                // Example: 2 sent and 1 new gives "2 of the selected photos are already in
                // TrialKit and will be skipped … Send the 1 new photo now?"
                string alreadyInKit = imgsAlreadySent.Count + " of the selected photos " + (imgsAlreadySent.Count == 1 ? "is" : "are");

                bool proceed = await Utils.ShowContinueDialogAsync(
                    alreadyInKit + " already in TrialKit and will be skipped — to send one again on purpose, select only that photo. Send the " + (imgsToQueue.Count == 1 ? "1 new photo" : imgsToQueue.Count + " new photos") + " now?",
                    "Send to TrialKit");
                if (!proceed)
                    return;
            }

            // alreadyInKit is true only on the confirmed resend path.
            foreach (Img img in imgsToQueue)
                await StorageMgr.Instance.TryQueueTrialKitFromLocalAsync(img, patient, alreadyInKit: ReferenceEquals(imgsToQueue, imgsAlreadySent));

            App.LogTelemetry("TrialKitSync gallery send", null, new Dictionary<string, string>
            {
                { "queued", imgsToQueue.Count.ToString() },
                { "skippedAlreadySent", ReferenceEquals(imgsToQueue, imgsAlreadySent) ? "0" : imgsAlreadySent.Count.ToString() },
                { "alreadySending", imgsAlreadySending.ToString() }
            });

            // Example: 2 queued, 1 skipped and 1 sending gives "2 photos are on the way to
            // TrialKit · 1 already there (skipped) · 1 already being sent."
            List<string> phraseParts = new List<string>();
            if (imgsToQueue.Count > 0)
                phraseParts.Add((imgsToQueue.Count == 1 ? "1 photo is" : imgsToQueue.Count + " photos are") + " on the way to TrialKit");
            if (!ReferenceEquals(imgsToQueue, imgsAlreadySent) && imgsAlreadySent.Count > 0)
                phraseParts.Add(imgsAlreadySent.Count + " already there (skipped)");
            if (imgsAlreadySending > 0)
                phraseParts.Add(imgsAlreadySending + " already being sent");

            Flyout queuedFlyout = Resources["TrialKitQueuedFlyout"] as Flyout;
            TextBlock queuedText = queuedFlyout?.Content as TextBlock;
            // The flyout appears only when its content is a TextBlock.
            if (queuedText != null)
            {
                queuedText.Text = string.Join(" · ", phraseParts) + ". Track progress under Config > Clinical Trials > Sync activity.";
                queuedFlyout.ShowAt(StatusBarActionsButton);
            }

            if (imgsToQueue.Count > 0)
            {
                List<string> queuedFileNames = new List<string>();
                foreach (Img img in imgsToQueue)
                    queuedFileNames.Add(StorageMgr.BuildExportFileName(img, patient));
                // Every send increments the sequence, and the new value is passed to the watch.
                // The watch is not awaited, so this method returns while it runs.
                int watchSequence = ++mTrialKitSendWatchSequence;
                WatchTrialKitSendAsync(patient.EMRId, queuedFileNames, watchSequence);
            }
        }

        private async Task SnapPhotoAsync()
        {
            // ConfigureAwait(false) lets the continuation run off the UI thread; nothing follows
            // the call.
            await CameraMgr.Instance.SendCommand("SnapPhoto", null).ConfigureAwait(false);
        }

        private async Task StartFATimer_Click(object sender, RoutedEventArgs e)
        {
            // Any existing timer is stopped and released before a new one is created.
            if (mFATimer != null)
            {
                if (mFATimer.IsEnabled)
                    mFATimer.Stop();

                mFATimer = null;
            }

            // remove any FA markers from today
            List<Img> faImgs = mImgs.Where(i => i.GetCaptureDateStringLocalized() == DateTime.Today.ToString("d") && i.IsFAMarker).ToList();
            // Matching is by text: the capture date string is compared with today's short date in
            // the current culture. ToList makes a copy, so removing items from mImgs inside this
            // loop is allowed.
            foreach (Img img in faImgs)
            {
                if (img.IsFAMarker)
                {
                    mImgs.Remove(img);
                    await StorageMgr.Instance.DeleteSerializedImgFileAsync(img);
                }
            }

            // initialize and start new timer
            mFATimer = new DispatcherTimer();
            mFATimer.Stop();

            // The counters are zeroed before the first tick so the FA timing starts from zero.
            CameraMgr.Instance.FASecondsTotal = 0;
            CameraMgr.Instance.FAMinutesTotal = 0;
            CameraMgr.Instance.FASecondsInterval = 0;
            CameraMgr.Instance.FAMinutesInterval = 0;

            mFATimer.Interval = TimeSpan.FromSeconds(1);
            mFATimer.Tick += new EventHandler<object>(FATimer_Tick);

            // The new marker is dropped after the counters are reset and before the timer starts.
            await StorageMgr.Instance.DropFAMarkerAsync();

            mFATimer.Start();
            btnStartFATimer.Label = "Restart FA";
        }

        private async void GalleryThumbnailGridView_Drop(object sender, DragEventArgs e)
        {
            // An async void event handler that hands the drop to RemoveSelectedImgByDrag.
            await RemoveSelectedImgByDrag(sender, e);
        }

        private async Task SendImgToPrevNextFrameAsync(Img img, int delta)
        {
            if (img == null)
                return;

            // delta is passed unchanged, together with the image's gallery element, to the OCT
            // cine animation; a null image does nothing.
            await AnimateOctCineAsync(img, GetGalleryImageElement(img), delta);
        }
    }
}
