/*
 * Supports OCT series on the gallery page: building small first-frame tile previews from locally
 * cached multi-frame DICOM files, stepping cine frames, forwarding a TV selection to the camera
 * manager, and drawing reference lines from OCT frames onto the selected images they reference.
 * Preview rendering shares one static semaphore that bounds concurrent renders. Overlay updates go
 * through ScheduleOctReferenceOverlayUpdateAsync, which coalesces requests with a pending flag, a
 * reason field and a lock before calling the core projection routine. The pair-thumbnail handler
 * re-evaluates its button's visibility, first synchronously and then asynchronously.
 */
using AlbeRo.Classes;
using AlbeRo.Entities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;
using Windows.Foundation;
using Windows.Storage.Streams;
using Windows.Security.Credentials;
using Windows.Storage;
using Windows.Storage.Search;
using Windows.UI;
using Windows.UI.Popups;
using Windows.UI.ViewManagement;
using Windows.UI.Text;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;

namespace AlbeRo
{
    public sealed partial class GalleryGridPage : BasePage
    {
        private static async Task<bool> TryRenderOctFirstFrameFromObjectsOctDicomAsync(AlbeRo.Entities.Img img)
        {
            // Materialize a first-frame DICOM from the locally cached series file
            // and decode it as a gallery tile preview.
            if (img == null)
            {
                return false;
            }

            // The cached copy is looked up by the blob filename of HdImgUrl with its query string
            // removed; a missing file or one that is not .dcm (case-insensitive) yields false
            // without rendering.
            var localDicomFile = await TryGetFileFromAppFolderAsync(Utils.GetQuerylessBlobFilename(img.HdImgUrl));
            if (localDicomFile == null ||
                !string.Equals(localDicomFile.FileType, ".DCM", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The declared frame count is read off the UI thread; a count of 0 or 1 returns false,
            // so only multi-frame series get a rendered first-frame preview here.
            if (await Task.Run(() => HasMeaningfulDeclaredDicomFrameCount(localDicomFile.Path)) <= 1)
            {
                return false;
            }

            StorageFile renderedDicom;
            await sOctThumbnailRenderThrottle.WaitAsync();
            try
            {
                // Checked after acquiring the throttle because another caller may have set a
                // usable thumbnail while this one waited; then no second render happens and the
                // result is still true.
                if (HasUsableThumbnailBitmap(img))
                {
                    return true;
                }

                var imgLoadMgr = new ImgLoadMgr();
                // Rendering runs on the thread pool at width 160, matching the DecodePixelWidth
                // used below.
                renderedDicom = await Task.Run(() => imgLoadMgr
                    .TryRenderOctFirstFrameFromObjectsOctDicomAsync(localDicomFile.Path, 160));
            }
            finally
            {
                // Released in finally so a failed render cannot hold the throttle and stall every
                // later preview.
                sOctThumbnailRenderThrottle.Release();
            }

            if (renderedDicom == null)
            {
                return false;
            }

            var bitmap = new BitmapImage();
            bitmap.DecodePixelWidth = 160;
            using (var stream = await renderedDicom.OpenAsync(FileAccessMode.Read))
            {
                await bitmap.SetSourceAsync(stream);
            }

            // A height of 0 or 1 pixel is treated as a failed decode and leaves the tile's
            // existing thumbnail untouched.
            if (bitmap.PixelHeight <= 1)
            {
                return false;
            }

            // Use the rendered first frame as the tile preview.
            img.ThumbnailBitmap = bitmap;
            // Records ThumbnailUrl as the source of the current bitmap, even though the bitmap was
            // rendered from the HD DICOM file.
            img.LastLoadedThumbnailSourceUrl = img.ThumbnailUrl;
            return true;
        }

        private async Task<bool> AnimateOctCineAsync(Img img, Image image, int frameDelta)
        {
            if (img == null || frameDelta == 0) return false;
            // For example, index 5 with delta -1 asks for frame 4; this method does no range check
            // on the target.
            int targetFrame = img.CurrentFrameIndex + frameDelta;

            return await TryDisplayFrameAsync(img, targetFrame, image, true, true);
        }

        private static async Task TryHandleBlockingOctTestTvChangeAsync(string tv)
        {
            // Sends the TV value as a TvSelected command to the shared CameraMgr instance;
            // ConfigureAwait(false) lets the continuation skip the UI context, which is harmless
            // because nothing follows.
            await AlbeRo.Classes.CameraMgr.Instance.SendCommand("TvSelected", tv).ConfigureAwait(false);
        }

        private async Task ScheduleOctReferenceOverlayUpdateAsync(string reason)
        {
            var normalizedReason = string.IsNullOrWhiteSpace(reason) ? "unspecified" : reason;
            // Reason and pending flag are recorded before the lock attempt so a call that finds an
            // update already running is still picked up by that running loop.
            mPendingOctReferenceOverlayReason = normalizedReason;
            mOctReferenceOverlayUpdatePending = true;

            // A zero timeout makes this non-blocking: only one loop runs at a time, and later
            // callers return at once instead of queueing.
            if (!await mOctReferenceOverlayUpdateLock.WaitAsync(0))
            {
                return;
            }

            try
            {
                while (mOctReferenceOverlayUpdatePending)
                {
                    var pendingReason = mPendingOctReferenceOverlayReason;
                    // The flag is cleared before the await, so requests arriving during a pass
                    // trigger one more pass; three calls during one pass cost a single extra pass
                    // using the last reason given. The reason resets to coalesced so a pass
                    // without a fresh reason is labelled that way.
                    mOctReferenceOverlayUpdatePending = false;
                    mPendingOctReferenceOverlayReason = "coalesced";
                    await UpdateOctReferenceLineOverlayCoreAsync(pendingReason);
                }
            }
            finally
            {
                // Released in finally; a lock left held would make every future schedule call
                // return without updating.
                mOctReferenceOverlayUpdateLock.Release();
            }
        }

        private async Task UpdateOctReferenceLineOverlayCoreAsync(string reason)
        {
            try
            {
                var octSources = CreateDistinctImgList(EnumerateOctOverlaySources());

                if (octSources.Count == 0)
                {
                    // With no sources, existing lines are cleared before returning, so stale lines
                    // do not outlive their source.
                    ClearReferenceLines();
                    System.Diagnostics.Debug.WriteLine("UpdateOctReferenceLineOverlayCoreAsync: no selected or hovered OCT B-scan sources available");
                    return;
                }

                // Lines are cleared before projecting so each pass redraws from scratch rather
                // than mixing with lines from earlier passes.
                ClearReferenceLines();
                var renderedAtLeastOne = false;
                var projectedTargetIds = new HashSet<Guid>();

                foreach (var octImg in octSources)
                {
                    // The frame whose SOP instance UID matches the image's own UID wins; otherwise
                    // CurrentFrameIndex is used only when it lies within OctFrames, and out of
                    // range gives null.
                    var currentFrame = octImg.OctFrames.FirstOrDefault(f => f.SopInstanceUID.Equals(octImg.DicomSopInstanceUid)) ??
                        ((octImg.CurrentFrameIndex >= 0 && octImg.CurrentFrameIndex < octImg.OctFrames.Count)
                            ? octImg.OctFrames[octImg.CurrentFrameIndex]
                            : null);

                    // A frame needs a referenced SOP instance UID and at least four reference
                    // coordinate values; anything less is logged and skipped.
                    if (currentFrame == null ||
                        string.IsNullOrWhiteSpace(currentFrame.ReferencedSopInstanceUid) ||
                        currentFrame.ReferenceCoordinates == null ||
                        currentFrame.ReferenceCoordinates.Count < 4)
                    {
                        await AppendOctReferenceOverlayDiagnosticAsync("skip:no-current-frame", reason, octImg, currentFrame, null, null, null);
                        continue;
                    }

                    Img targetImg = null;
                    foreach (var candidateTargetImg in EnumerateOctReferenceCandidates(octImg))
                    {
                        // Identity is ensured before comparing because a candidate's
                        // DicomSopInstanceUid may not be loaded yet; the first case-insensitive
                        // match is taken.
                        await EnsureDicomIdentityAsync(candidateTargetImg);
                        if (string.Equals(candidateTargetImg.DicomSopInstanceUid, currentFrame.ReferencedSopInstanceUid, StringComparison.OrdinalIgnoreCase))
                        {
                            targetImg = candidateTargetImg;
                            break;
                        }
                    }

                    // Lines are drawn only on images that are currently selected.
                    if (targetImg == null || !mSelectedImgs.Contains(targetImg))
                    {
                        await AppendOctReferenceOverlayDiagnosticAsync("skip:no-target-image", reason, octImg, currentFrame, null, targetImg, null);
                        continue;
                    }

                    // Only the first source referencing a given target draws on it; later sources
                    // for the same target are skipped so they do not overwrite that line.
                    if (!projectedTargetIds.Add(targetImg.Id))
                    {
                        await AppendOctReferenceOverlayDiagnosticAsync("skip:duplicate-target", reason, octImg, currentFrame, null, targetImg, null);
                        continue;
                    }

                    var targetElement = GetGalleryImageElement(targetImg);
                    // The target must be laid out with positive size and have its HD bitmap
                    // loaded, since the projection is given both the element and the image.
                    if (targetElement == null || targetImg.HdBitmap == null || targetElement.ActualWidth <= 0 || targetElement.ActualHeight <= 0)
                    {
                        await AppendOctReferenceOverlayDiagnosticAsync("skip:target-not-ready", reason, octImg, currentFrame, targetElement, targetImg, null);
                        continue;
                    }

                    ReferenceLineProjection projection;
                    if (!TryProjectReferenceLine(targetImg, targetElement, octImg, currentFrame.ReferencedSopInstanceUid, currentFrame.ReferenceCoordinates, out projection))
                    {
                        await AppendOctReferenceOverlayDiagnosticAsync("skip:projection-failed", reason, octImg, currentFrame, targetElement, targetImg, null);
                        continue;
                    }

                    targetImg.SetReferenceLine(projection.X1, projection.Y1, projection.X2, projection.Y2);
                    renderedAtLeastOne = true;
                    await AppendOctReferenceOverlayDiagnosticAsync("projected", reason, octImg, currentFrame, targetElement, targetImg, projection);
                }

                if (!renderedAtLeastOne)
                {
                    ClearReferenceLines();
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so the scheduling loop above keeps running
                // and its lock is released normally.
                await Utils.WriteErrorLogAsync(Utils.ErrorCategory.Image.ToString(), ex.Message, "UpdateOctReferenceLineOverlayAsync: failed updating OCT reference line overlay");
            }
        }

        private async void PairThumbnailButton_Click(Button button)
        {
            if (button != null)
            {
                // Validate visibility again here
                var img = button.DataContext as AlbeRo.Entities.Img;
                // Visibility is recomputed synchronously first so the button reacts at once; the
                // slower async eligibility check can still hide it afterwards.
                button.Visibility = IsThumbnailPairButtonVisible(img) ? Visibility.Visible : Visibility.Collapsed;
                if (button.Visibility == Visibility.Visible && IsThumbnailPairButtonEligible(img))
                {
                    var canResolvePairedThumbnail = await IsThumbnailPairButtonEligibleAsync(img);
                    // During the await the button may be rebound to another Img, so the async
                    // result is applied only if its DataContext still has the same Id.
                    var refreshedImg = button.DataContext as AlbeRo.Entities.Img;
                    if (refreshedImg != null && img != null && refreshedImg.Id == img.Id)
                    {
                        button.Visibility = canResolvePairedThumbnail ? Visibility.Visible : Visibility.Collapsed;
                    }
                }
            }
        }
    }
}
