using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlbeRo.Classes;
using AlbeRo.Common;
using AlbeRo.Entities;
using Windows.UI.Xaml.Controls;

namespace AlbeRo
{
    /// <summary>
    /// Thumbnail pairs (an OCT and the fundus image its B-scans were taken on, opened side by side) and the warm-up
    /// that renders an OCT's first frame as its thumbnail.
    /// </summary>
    public sealed partial class GalleryGridPage : BasePage
    {
        private const int MaxPairSessionImgs = 8;

        /// <summary>Only a saved DICOM image can have a pair.</summary>
        private bool IsThumbnailPairButtonEligible(Img img)
        {
            return img != null && !img.IsDirty && !img.IsFAMarker && string.Equals(img.FileType, "DCM", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The pair button shows on an eligible thumbnail unless a fresh verdict says it has no pair.</summary>
        private bool IsThumbnailPairButtonVisible(Img img)
        {
            if (!IsThumbnailPairButtonEligible(img))
            {
                return false;
            }
            return !TryGetLivePairVerdict(img.Id, out bool hasPair) || hasPair;
        }

        /// <summary>Two images may pair when their eyes agree or one of them does not say.</summary>
        private static bool AreViewerEyesPairCompatible(Img first, Img second)
        {
            string a = NormalizeEye(first?.Eye);
            string b = NormalizeEye(second?.Eye);
            return a == null || b == null || a == b;
        }

        private static string NormalizeEye(string eye)
        {
            if (string.IsNullOrWhiteSpace(eye))
            {
                return null;
            }
            string value = eye.Trim().ToUpperInvariant();
            if (value == "OD" || value == "R" || value == "RIGHT")
            {
                return "OD";
            }
            if (value == "OS" || value == "L" || value == "LEFT")
            {
                return "OS";
            }
            return null;
        }

        /// <summary>The patient's saved DICOM images that may pair with <paramref name="img"/>, the ones taken nearest in time first.</summary>
        private IEnumerable<Img> EnumerateThumbnailPairCandidates(Img img)
        {
            if (img == null || mImgs == null)
            {
                return Enumerable.Empty<Img>();
            }
            return mImgs
                .Where(i => i != null && i.Id != img.Id && IsThumbnailPairButtonEligible(i) && AreViewerEyesPairCompatible(i, img))
                .OrderBy(i => Math.Abs(i.CaptureDate - img.CaptureDate))
                .ToList();
        }

        /// <summary>More linking B-scans win; with as many, the image taken nearer in time to <paramref name="sourceImg"/>.</summary>
        private static bool IsPreferredThumbnailPairCandidate(int linkCount, Img candidate, int bestLinkCount, Img bestImg, Img sourceImg)
        {
            if (bestImg == null || linkCount > bestLinkCount)
            {
                return true;
            }
            if (linkCount < bestLinkCount)
            {
                return false;
            }
            long sourceTime = sourceImg?.CaptureDate ?? 0;
            return Math.Abs(candidate.CaptureDate - sourceTime) < Math.Abs(bestImg.CaptureDate - sourceTime);
        }

        /// <summary>A pair on screen: the fundus image first, the OCT beside it.</summary>
        private static List<Img> OrderThumbnailPairForDisplay(Img sourceImg, Img pairedImg)
        {
            var pair = new List<Img>();
            foreach (Img img in new[] { sourceImg, pairedImg }.Where(i => i != null).OrderBy(i => i.OctFrames != null && i.OctFrames.Count > 0 ? 1 : 0))
            {
                if (!pair.Contains(img))
                {
                    pair.Add(img);
                }
            }
            return pair;
        }

        /// <summary>
        /// What stays open with the new pair: the images of the pair session already open, then the pair; the pair's images
        /// the patient's list no longer holds are left out and counted in <paramref name="missingImgCount"/>.
        /// </summary>
        private List<Img> BuildThumbnailPairDisplayOrder(List<Img> displayOrder, out int missingImgCount)
        {
            missingImgCount = 0;
            var imgs = new List<Img>();
            if (mIsThumbnailPairSessionActive && mSelectedImgs != null)
            {
                imgs.AddRange(mSelectedImgs);
            }
            foreach (Img img in displayOrder ?? new List<Img>())
            {
                if (mImgs == null || !mImgs.Any(i => i.Id == img.Id))
                {
                    missingImgCount++;
                    continue;
                }
                if (!imgs.Contains(img))
                {
                    imgs.Add(img);
                }
            }
            return imgs.Count > MaxPairSessionImgs && !mIsThumbnailPairSessionActive ? imgs.Take(MaxPairSessionImgs).ToList() : imgs;
        }

        /// <summary>The gallery layout for <paramref name="count"/> open images (1, 2, 4, 8 or 16 per page).</summary>
        private void ApplyThumbnailPairLayoutForCount(int count)
        {
            int step = count <= 1 ? 0 : count == 2 ? 1 : count <= 4 ? 2 : count <= 8 ? 3 : 4;
            if (StatusBarItemsPerPageSlider != null)
            {
                StatusBarItemsPerPageSlider.Value = step;
            }
            if (StatusBarLayoutButton != null)
            {
                StatusBarLayoutButton.Label = "Layout: " + (1 << step) + "x";
            }
            InitImgGrid();
        }

        /// <summary>Puts <paramref name="imgsInOrder"/> first among the open images, in that order.</summary>
        private void ReorderDisplayedImgs(List<Img> imgsInOrder)
        {
            int target = 0;
            foreach (Img img in imgsInOrder ?? new List<Img>())
            {
                int current = mSelectedImgs.IndexOf(img);
                if (current < 0)
                {
                    continue;
                }
                if (current != target)
                {
                    mSelectedImgs.Move(current, target);
                }
                target++;
            }
        }

        /// <summary>Selects <paramref name="imgs"/> in the thumbnail strip without the selection opening or closing anything; none when <paramref name="sourceImg"/> is null.</summary>
        private void ApplyProgrammaticThumbnailSelection(Img sourceImg, IEnumerable<Img> imgs = null)
        {
            if (GalleryThumbnailGridView == null)
            {
                return;
            }
            mIsProgrammaticThumbnailSelectionChange = true;
            try
            {
                GalleryThumbnailGridView.SelectedItems.Clear();
                if (sourceImg == null)
                {
                    return;
                }
                foreach (Img img in (imgs ?? new[] { sourceImg }).Where(i => i != null))
                {
                    GalleryThumbnailGridView.SelectedItems.Add(img);
                }
                GalleryThumbnailGridView.ScrollIntoView(sourceImg);
            }
            finally
            {
                mIsProgrammaticThumbnailSelectionChange = false;
            }
        }

        /// <summary>Selects the open pair in the gallery: all of it when viewing is synchronised, else the source image.</summary>
        private void ApplyProgrammaticGallerySelection(Img sourceImg, IEnumerable<Img> imgs)
        {
            if (GalleryGridView == null || sourceImg == null)
            {
                return;
            }
            mIsProgrammaticThumbnailSelectionChange = true;
            try
            {
                GalleryGridView.SelectedItems.Clear();
                IEnumerable<Img> toSelect = mIsSyncEnabled ? (imgs ?? new[] { sourceImg }) : new[] { sourceImg };
                foreach (Img img in toSelect.Where(i => i != null && mSelectedImgs.Contains(i)))
                {
                    GalleryGridView.SelectedItems.Add(img);
                }
            }
            finally
            {
                mIsProgrammaticThumbnailSelectionChange = false;
            }
            mSelectedImg = sourceImg;
        }

        /// <summary>A new patient in view: the OCT thumbnail warm-up starts over.</summary>
        private void ResetOctThumbnailWarmupVisit()
        {
            mOctThumbnailWarmupCandidateIds.Clear();
            mOctThumbnailWarmupQueuedIds.Clear();
            mOctThumbnailWarmupActiveIds.Clear();
            mOctThumbnailWarmupCompletedIds.Clear();
            mOctThumbnailWarmupRetryIds.Clear();
        }

        /// <summary>
        /// Renders the first frame of each saved multi-frame OCT of the patient (cached locally) as its thumbnail, two at a
        /// time; an OCT that got its thumbnail refreshes the pair buttons.
        /// </summary>
        private void QueueOctThumbnailWarmup()
        {
            if (mImgs == null)
            {
                return;
            }
            foreach (Img img in mImgs.ToList())
            {
                if (!IsThumbnailPairButtonEligible(img) || HasUsableThumbnailBitmap(img)
                    || mOctThumbnailWarmupCompletedIds.Contains(img.Id) || !mOctThumbnailWarmupQueuedIds.Add(img.Id))
                {
                    continue;
                }
                mOctThumbnailWarmupCandidateIds.Add(img.Id);
                _ = WarmOctThumbnailAsync(img);
            }
        }

        private async Task WarmOctThumbnailAsync(Img img)
        {
            await sOctThumbnailWarmupThrottle.WaitAsync();
            mOctThumbnailWarmupActiveIds.Add(img.Id);
            try
            {
                if (await TryRenderOctFirstFrameFromObjectsOctDicomAsync(img))
                {
                    mOctThumbnailWarmupCompletedIds.Add(img.Id);
                    mOctThumbnailWarmupRetryIds.Remove(img.Id);
                    QueueOctThumbnailRefreshAsync(img);
                }
                else
                {
                    mOctThumbnailWarmupRetryIds.Add(img.Id);
                }
            }
            catch (Exception ex)
            {
                mOctThumbnailWarmupRetryIds.Add(img.Id);
                App.LogTelemetry("GalleryOctThumbnailWarmup failed", ex, new Dictionary<string, string> { { "imageId", img.Id.ToString("D") } });
            }
            finally
            {
                mOctThumbnailWarmupActiveIds.Remove(img.Id);
                mOctThumbnailWarmupQueuedIds.Remove(img.Id);
                sOctThumbnailWarmupThrottle.Release();
            }
        }
    }
}
