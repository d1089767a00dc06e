/*
 * Moves OCT images between frames, either to a given frame index or to the frame whose reference
 * line lies nearest a click on a reference image, and reads image ids from drag-and-drop data and
 * files from the inbox folder. A click goes into TryNavigateToReferencedOctFrameAsync, which
 * projects the reference line of every matching frame onto the overlay host, keeps the best match,
 * logs a diagnostic outcome and then calls TryDisplayFrameAsync. That method clamps the index,
 * loads the frame bitmap while img.IsInProgress is set, and puts the old index back if loading
 * fails.
 */
using System; using System.Collections; using System.Collections.Concurrent; using System.Collections.Generic; using System.Collections.ObjectModel; using System.ComponentModel; using System.Diagnostics; using System.IO; using System.Linq; using System.Runtime.InteropServices.WindowsRuntime; using System.Security.Cryptography; using System.Text; using System.Threading; using System.Threading.Tasks; using System.Web;
using Windows.UI.Xaml.Input;
using Windows.System;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI.Text;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Navigation;
using Windows.Graphics.Display;
using Windows.Graphics.Imaging;
using AlbeRo.Entities;
using AlbeRo.Classes;
using System.Runtime.InteropServices;
using Windows.UI.Xaml.Hosting;
using Windows.Foundation.Metadata;
using Windows.UI.ViewManagement;
using Windows.Storage.Search;

#nullable enable

namespace AlbeRo
{
    public sealed partial class GalleryGridPage : BasePage
    {
        /// <summary>
        /// Returns true only when the frame actually changed and a usable bitmap loaded. It returns
        /// false for a null img, missing frame data, a target equal to the current frame, or a
        /// failed load.
        /// </summary>
        private async Task<bool> TryDisplayFrameAsync(Img img, int targetIndex, Image? image = null, bool activateImage = false, bool synchronizeSelection = false)
        {
            if (img == null)
                return false;

            // Frame data must be made ready first, because FrameUrls is read right after it.
            if (!await EnsureOctFrameNavigationAsync(img, OctFrameDataRequestSource.UserInitiated) || img.FrameUrls == null || img.FrameUrls.Count == 0)
                return false;

            if (image == null)
                image = GetGalleryImageElement(img);

            // Activation happens before the index check, so the image is activated even when no
            // frame change follows.
            if (activateImage)
                SetActiveImage(image, true);

            // The index is clamped to the valid range: with 10 frames, 12 becomes 9 and -3 becomes
            // 0. If the clamped value equals the current frame, nothing is loaded.
            targetIndex = Math.Max(0, Math.Min(img.FrameUrls.Count - 1, targetIndex));
            if (targetIndex == img.CurrentFrameIndex)
                return false;

            img.IsInProgress = true;
            var previousIndex = img.CurrentFrameIndex;
            try
            {
                // The new index is assigned before loading. On every failure path below it is set
                // back to previousIndex.
                img.CurrentFrameIndex = targetIndex;

                await new ImgLoadMgr().LoadBitmapWithDecryptionAndCacheingAsync(img, false);
                // A bitmap with PixelHeight of 1 or less counts as no real frame, so the old index
                // is restored.
                if (img.HdBitmap != null && img.HdBitmap.PixelHeight > 1)
                {
                    img.Status = string.Empty;
                    // Warming is started but not awaited, so this method returns without waiting
                    // for the other frames.
                    _ = WarmOctFramesAsync(img);
                    await ScheduleOctReferenceOverlayUpdateAsync("TryDisplayFrameAsync");
                    if (synchronizeSelection)
                        await SynchronizeSelectedFramePartnerAsync(img, targetIndex);
                    return true;
                }
                else
                {
                    img.CurrentFrameIndex = previousIndex;
                }
            }
            catch (Exception ex)
            {
                img.CurrentFrameIndex = previousIndex;
                // The exception is logged and not rethrown, so the caller sees false.
                await Utils.WriteErrorLogAsync(Utils.ErrorCategory.Image.ToString(), ex.Message, "TryStepFrameAsync: failed loading OCT frame " + targetIndex + " for " + img.Id);
            }
            finally
            {
                img.IsInProgress = false;
            }

            return false;
        }
        private async Task TryNavigateToReferencedOctFrameAsync(Image referenceImage, Point clickPosition)
        {
            if (!(referenceImage?.DataContext is Img referenceImg))
                return;

            // The DICOM identity is loaded so that the reference image's SOP instance UID is
            // available for matching.
            await EnsureDicomIdentityAsync(referenceImg);

            if (string.IsNullOrWhiteSpace(referenceImg.DicomSopInstanceUid))
            {
                await AppendOctReferenceNavigationDiagnosticAsync("skip:no-reference-sop", referenceImg, GetActiveOctOverlaySource());
                return;
            }

            var currentOctRef = GetActiveOctOverlaySource();
            // The click is converted into overlay host coordinates, the same space as the
            // projected reference lines, so the distances can be compared.
            var overlayHostPoint = TransformPointToOverlayHost(referenceImage, clickPosition);
            Img? bestMatchImg = null;
            int bestMatchFrameIndex = -1;
            // The best-match state starts empty: no image, index -1 and the largest distance.
            double bestMatchDistance = double.MaxValue;
            int matchingOctCount = 0;
            int matchingFrameCount = 0;

            foreach (var candidateImg in EnumerateDisplayedOctNavigationCandidates(referenceImg))
            {
                if (!await EnsureOctFrameNavigationAsync(candidateImg, OctFrameDataRequestSource.UserInitiated))
                    continue;

                if (candidateImg.OctFrames == null || candidateImg.OctFrames.Count == 0)
                    continue;

                var octMatchFound = false;

                foreach (var octFrame in candidateImg.OctFrames)
                {
                    if (octFrame == null)
                        continue;

                    // SOP UIDs are compared without regard to case. A frame counts in
                    // matchingFrameCount even if its line cannot be projected later.
                    if (!string.Equals(octFrame.ReferencedSopInstanceUid, referenceImg.DicomSopInstanceUid, StringComparison.OrdinalIgnoreCase))
                        continue;

                    octMatchFound = true;
                    matchingFrameCount++;

                    if (!TryProjectReferenceLine(referenceImg,
                        referenceImage,
                        candidateImg,
                        octFrame.ReferencedSopInstanceUid,
                        octFrame.ReferenceCoordinates,
                        out var projectedLine))
                    {
                        continue;
                    }

                    var distance = GetDistanceFromPointToLineSegment(overlayHostPoint, projectedLine.X1, projectedLine.Y1, projectedLine.X2, projectedLine.Y2);
                    // IsPreferredOctNavigationMatch decides whether this frame replaces the
                    // current best, given the distance, the best so far and the active overlay
                    // source.
                    if (!IsPreferredOctNavigationMatch(distance, candidateImg, octFrame, bestMatchDistance, bestMatchImg, bestMatchFrameIndex, currentOctRef, referenceImg))
                        continue;

                    bestMatchDistance = distance;
                    bestMatchFrameIndex = octFrame.FrameZeroBasedIndex;
                    bestMatchImg = candidateImg;
                }

                // matchingOctCount counts candidate volumes with at least one frame whose UID
                // matched.
                if (octMatchFound)
                    matchingOctCount++;
            }

            if (bestMatchImg == null || bestMatchFrameIndex < 0)
            {
                // The reason tells two cases apart: frames matched by UID but none could be
                // projected, or no OCT referenced this image at all.
                await AppendOctReferenceNavigationDiagnosticAsync(matchingFrameCount > 0 ? "skip:no-projected-match" : "skip:no-matching-oct", referenceImg, currentOctRef,
                    null, -1, double.NaN,
                    matchingOctCount, matchingFrameCount);
                return;
            }

            // If the best match is already the active OCT on the same frame, no navigation is
            // done.
            if (currentOctRef != null &&
                bestMatchImg.Id == currentOctRef.Id &&
                bestMatchFrameIndex == bestMatchImg.CurrentFrameIndex)
            {
                await AppendOctReferenceNavigationDiagnosticAsync("skip:already-active-frame", referenceImg, currentOctRef,
                    bestMatchImg, bestMatchFrameIndex, bestMatchDistance,
                    matchingOctCount, matchingFrameCount);
                return;
            }

            await AppendOctReferenceNavigationDiagnosticAsync("navigate", referenceImg, currentOctRef,
                bestMatchImg, bestMatchFrameIndex, bestMatchDistance,
                matchingOctCount, matchingFrameCount);
            // The target image is activated and the selected partner is synchronized to the new
            // frame.
            await TryDisplayFrameAsync(bestMatchImg, bestMatchFrameIndex, GetGalleryImageElement(bestMatchImg), true, true);
        }

        /// <summary>
        /// Tries the custom "imgId" format, then "imgIndex", then plain text. The result can be an
        /// index string rather than an id. It returns an empty string, never null, when nothing is
        /// found.
        /// </summary>
        private async Task<String> GetImgIdFromDropEventArgsAsync(DragEventArgs? e)
        {
            var dataPackage = e?.Data;
            if (dataPackage == null)
                return string.Empty;

            try
            {
                var dataView = dataPackage.GetView();
                if (dataView == null)
                    return string.Empty;

                var id = await dataView.GetTextAsync("imgId");
                if (!string.IsNullOrWhiteSpace(id))
                    return id;

                var idx = await dataView.GetTextAsync("imgIndex");
                if (!string.IsNullOrWhiteSpace(idx))
                    return idx;
            }
            catch
            {
            }

            // A second attempt with a fresh view is made when the custom formats were empty or
            // threw.
            try
            {
                var dataView = dataPackage.GetView();
                if (dataView == null)
                    return string.Empty;

                return await dataView.GetTextAsync() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns null for a blank name or when GetFileAsync throws, for example when the file
        /// does not exist.
        /// </summary>
        private static async Task<StorageFile?> TryGetFileFromAppFolderAsync(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                return null;

            try
            {
                return await App.aImgInboxFolder.GetFileAsync(fileName);
            }
            catch { }

            return null;
        }
    }
}
