/*
 * Handlers and helpers for the gallery page that debounce overlay and scroll-viewer updates, reset
 * zoom on double tap, reload OCT thumbnails and work out whether each thumbnail has a paired
 * image. The debounced methods all follow one pattern: each call bumps a shared request counter,
 * waits, and carries on only if no newer call has bumped the counter since. The pair logic keeps a
 * per-image verdict cache and a table of in-flight checks. The queued pair refresh drops cached
 * verdicts and re-invokes each affected thumbnail's pair-button handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI.Core;
using Windows.UI.Input;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Documents;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Navigation;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Runtime.CompilerServices;
using AlbeRo.Entities;
using AlbeRo.Classes;

namespace AlbeRo
{
    public sealed partial class GalleryGridPage : BasePage
    {
        private async Task UpdateOctReferenceLineOverlaySettledAsync(string reason)
        {
            // Only the last call in a burst reaches the update. A call that arrives within the 150
            // ms wait makes the earlier call's id stale, so the earlier call returns.
            var requestId = Interlocked.Increment(ref mSettledOctReferenceOverlayRequestId);
            await Task.Delay(150);
            if (requestId != mSettledOctReferenceOverlayRequestId)
                return;

            // A blank reason becomes "unspecified", so the tag passed on is "unspecified:settled".
            await ScheduleOctReferenceOverlayUpdateAsync((string.IsNullOrWhiteSpace(reason) ? "unspecified" : reason) + ":settled");
        }

        private async Task SyncSelectedScrollViewersSettledAsync(ScrollViewer sourceScv)
        {
            if (!mIsSyncEnabled || sourceScv == null)
                return;

            var requestId = Interlocked.Increment(ref mSettledViewerSyncRequestId);
            await Task.Delay(16);
            // Sync is checked again after the delay because it may have been switched off while
            // this call was waiting.
            if (requestId != mSettledViewerSyncRequestId || !mIsSyncEnabled)
                return;

            SyncSelectedScrollViewers(sourceScv);
        }

        private async Task RedrawCurrentWindowAndLogAsync(Img img)
        {
            try
            {
                // Clears the recorded HD source URL so the reload starts without it. The thumbnail
                // refresh below passes true where this call passes false.
                img.LastLoadedHdSourceUrl = null;
                await new AlbeRo.Classes.ImgLoadMgr().LoadBitmapWithDecryptionAndCacheingAsync(img, false);
            }
            catch (Exception ex)
            {
                // A failed redraw is logged and swallowed, so the caller's flow is not
                // interrupted.
                App.LogTelemetry("Gallery ZENLELIO window redraw failed", ex);
            }
        }

        private async void GalleryImageDbClickHandler(Point tapPoint)
        {
            if (mGalleryScrollViewer == null)
                mGalleryScrollViewer = (ScrollViewer)FindChildControl<ScrollViewer>(GalleryGridView, "ScrollViewer");

            float oldZoomFactor = mGalleryScrollViewer.ZoomFactor;

            // A tap at (0,0) counts as no point, so the viewport centre is used instead.
            if (tapPoint.X == 0 && tapPoint.Y == 0)
            {
                tapPoint.X = mGalleryScrollViewer.ViewportWidth / 2;
                tapPoint.Y = mGalleryScrollViewer.ViewportHeight / 2;
            }
            double newX = 0;
            double newY = 0;

            // Convert.ToInt32 rounds, so a zoom of 0.4 takes this branch and 0.6 takes the next.
            // Both branches give the same result; for example, offset 400, tap 200 and zoom 2 give
            // (400-200)/2 = 100. At exactly 1.0 both stay 0 and the view moves to the origin.
            if (Convert.ToInt32(oldZoomFactor) < 1)
            {
                newX = (mGalleryScrollViewer.HorizontalOffset - tapPoint.X) / oldZoomFactor;
                newY = (mGalleryScrollViewer.VerticalOffset - tapPoint.Y) / oldZoomFactor;
            }
            else if (oldZoomFactor != 1.0f)
            {
                newX = (mGalleryScrollViewer.HorizontalOffset - tapPoint.X) / oldZoomFactor;
                newY = (mGalleryScrollViewer.VerticalOffset - tapPoint.Y) / oldZoomFactor;
            }


            await Task.Delay(100);

            // Zoom.
            mGalleryScrollViewer.ChangeView(newX, newY, 1.0f);
        }


        

        public async Task RefreshCamera()
        {
            // ConfigureAwait(false) means any continuation may run off the UI thread.
            await AlbeRo.Classes.CameraMgr.Instance.SendCommand("RefreshCamera").ConfigureAwait(false);
        }

        public async Task RefreshOctThumbnailAsync(Img img)
        {
            // Images with no frame URLs are skipped without a load attempt.
            if (img == null || img.FrameUrls == null || img.FrameUrls.Count == 0)
                return;

            try
            {
                var imgLoadMgr = new ImgLoadMgr();
                await imgLoadMgr.LoadBitmapWithDecryptionAndCacheingAsync(img, true);
            }
            catch (Exception ex)
            {
                await Utils.WriteErrorLogAsync(
                    Utils.ErrorCategory.Image.ToString(),
                    ex.Message,
                    "RefreshOctThumbnailAsync: failed loading OCT thumbnail for " + img.Id.ToString());
            }
        }

        private async void QueueOctThumbnailRefreshAsync(Img warmedImg)
        {
            // Warmed images from every call during the 400 ms window are collected here. Only the
            // last call processes them, together as one batch.
            if (warmedImg != null)
                mPairRefreshWarmedImgs.Add(warmedImg);

            var refreshId = Interlocked.Increment(ref mPairButtonRefreshRequestId);
            await Task.Delay(400);
            if (refreshId != mPairButtonRefreshRequestId || GalleryThumbnailGridView == null)
                return;

            var warmed = mPairRefreshWarmedImgs.ToList();
            mPairRefreshWarmedImgs.Clear();

            try
            {
                var foundCount = 0;
                foreach (var item in GalleryThumbnailGridView.Items)
                {
                    var host = item as Img;
                    if (host == null || !IsThumbnailPairButtonEligible(host))
                        continue;

                    // Only thumbnails matching a warmed image are refreshed, either by the same id
                    // or by being eye-pair compatible with it.
                    if (!warmed.Any(w => w.Id == host.Id || AreViewerEyesPairCompatible(w, host)))
                        continue;

                    bool liveVerdict;
                    // A live positive verdict means the button is already right, so it is left
                    // alone.
                    if (TryGetLivePairVerdict(host.Id, out liveVerdict) && liveVerdict)
                        continue;

                    // Dropping the cached verdict makes the click handler recompute availability
                    // rather than reuse the old answer.
                    mThumbnailPairAvailabilityCache.Remove(host.Id);

                    var container = GalleryThumbnailGridView.ContainerFromItem(item);
                    // Items with no realized container have no button to update and are skipped.
                    if (container == null)
                        continue;

                    var button = FindChildControl<Button>(container, "btnThumbnailOpenPair") as Button;
                    if (button == null)
                        continue;

                    foundCount++;
                    PairThumbnailButton_Click(button);
                }
            }
            catch (Exception)
            {
                // Pair-button refresh is non-critical
            }
        }

        private async Task GalleryGridView_DropOnRecycleBinAsync(object sender, DragEventArgs e)
        {
            string srcUUID = await GetImgIdFromDropEventArgsAsync(e);

            if (TryResolveDraggedImg(srcUUID, out var img))
            {
                // Dropping onto the recycle bin only removes the image from the current selection.
                // An id that does not resolve changes nothing.
                mSelectedImgs.Remove(img);
            }
        }

        private async Task<Tuple<Img, int, bool>> ResolveThumbnailPairAsync(Img sourceImg)
        {
            // Dirty and non-DICOM images never have a pair. They yield (null, 0, false).
            if (sourceImg == null || sourceImg.IsDirty)
                return new Tuple<Img, int, bool>(null, 0, false);

            if (!string.Equals(sourceImg.FileType, "DCM", StringComparison.OrdinalIgnoreCase))
                return new Tuple<Img, int, bool>(null, 0, false);

            await EnsureDicomIdentityAsync(sourceImg);

            await EnsureOctFrameNavigationAsync(sourceImg, OctFrameDataRequestSource.Preload);
            // The third tuple item is true when frame navigation produced at least one OCT frame.
            // That choice decides which resolver looks for the pair.
            var isFdaOctPair = sourceImg.OctFrames != null && sourceImg.OctFrames.Count > 0;

            var referencedPair = isFdaOctPair
                ? await ResolveSelectedThumbnailPairAsync(sourceImg)
                : await ResolveOctFrameContextAsync(sourceImg);
            // With no pair found, the frame number defaults to 0.
            return new Tuple<Img, int, bool>(referencedPair?.Item1, referencedPair?.Item2 ?? 0, isFdaOctPair);
        }

        private async Task<bool> ApplyThumbnailPairAvailabilityAsync(Img img)
        {
            try
            {
                var pair = await ResolveThumbnailPairAsync(img);
                var hasPair = pair?.Item1 != null;

                if (img != null)
                {
                    // A positive verdict never expires. A negative one expires after
                    // NegativePairVerdictTtl, so it is checked again later.
                    mThumbnailPairAvailabilityCache[img.Id] = new ThumbnailPairVerdict
                    {
                        HasPair = hasPair,
                        ExpiresUtc = hasPair ? DateTimeOffset.MaxValue : DateTimeOffset.UtcNow + NegativePairVerdictTtl
                    };

                    if (hasPair && pair.Item1 != null)
                    {
                        // Pairing works both ways, so the partner image is also cached as having a
                        // pair.
                        mThumbnailPairAvailabilityCache[pair.Item1.Id] = new ThumbnailPairVerdict
                        {
                            HasPair = true,
                            ExpiresUtc = DateTimeOffset.MaxValue
                        };
                    }
                }

                return hasPair;
            }
            catch (Exception)
            {
                // On an exception, false is returned and nothing is cached.
                return false;
            }
            finally
            {
                // The in-flight entry is removed whatever the outcome, so a later request for this
                // image can start a new check.
                if (img != null)
                    mThumbnailPairAvailabilityTasks.Remove(img.Id);
            }
        }
    }
}
