/*
 * Supplies print pages on demand, decides whether two DICOM OCT images belong together, opens and
 * closes paired frame views, steps frames from the keyboard in zoom mode, deletes images and
 * resets the camera session. Print pages come from a shared cache read under a lock, and any page
 * missing from it is generated. Pairing checks run from cheap field comparisons to loading DICOM
 * identity and comparing sets of referenced SOP instance UIDs. Deletion removes images from the
 * in-memory lists before calling storage, and ignores errors from deleting the serialized file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Printing;

using AlbeRo.Classes;
using AlbeRo.Entities;

namespace AlbeRo
{
    public sealed partial class GalleryGridPage : BasePage
    {
        /// <summary>
        /// Handles the async print page request event.
        /// </summary>
        async void PrintDocument_AddPages(object sender, AddPagesEventArgs e)
        {
            // The sender is the PrintDocument whose AddPages event fired, and pages are added to
            // it in order from 0 to print_NumberOfPages - 1.
            PrintDocument printDoc = (PrintDocument)sender;

            for (int i = 0; i < this.print_NumberOfPages; i++)
            {
                UIElement page = null;
                bool pageFound;

                // The lock covers only the cache lookup, not the awaited generation below.
                lock (printSync)
                {
                    pageFound = pageCollection.TryGetValue(i, out page);
                }
                if (!pageFound)
                    page = await this.GeneratePage(i + 1, this.currentPageDescription);
                printDoc.AddPage(page);
            }
            // Completion is signalled only after every page is added, and the page description is
            // cleared afterwards, so pages generated during this call still use it.
            printDoc.AddPagesComplete();
            this.currentPageDescription = null;
        }
        /// <summary>
        /// Returns true when two images look like parts of one OCT acquisition, trying the cheapest
        /// tests first: null, same Id, dirty state and non-DCM file type.
        /// </summary>
        async Task<bool> AreOctImagesLikelyPairedAsync(Img leftImg, Img rightImg)
        {
            if (leftImg == null || rightImg == null)
                return false;

            if (leftImg.Id == rightImg.Id)
                return true;

            // Dirty images are rejected before any DICOM identity is loaded.
            if (leftImg.IsDirty || rightImg.IsDirty)
                return false;

            if (!string.Equals(leftImg.FileType, "DCM", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(rightImg.FileType, "DCM", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Identity is loaded for both images first so that the UID comparisons below can read
            // it.
            await EnsureDicomIdentityAsync(leftImg);
            await EnsureDicomIdentityAsync(rightImg);

            // A blank left UID never counts as a match, even when the right UID is also blank.
            if (!string.IsNullOrWhiteSpace(leftImg.DicomSopInstanceUid) &&
                string.Equals(leftImg.DicomSopInstanceUid, rightImg.DicomSopInstanceUid, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Each set holds UIDs gathered for one image, and a pair matches when either image's
            // own UID appears in the other image's set.
            var leftReferencedSopInstanceUids = await BuildOctIntegritySopSetAsync(leftImg);
            var rightReferencedSopInstanceUids = await BuildOctIntegritySopSetAsync(rightImg);

            if (!string.IsNullOrWhiteSpace(leftImg.DicomSopInstanceUid) &&
                rightReferencedSopInstanceUids.Contains(leftImg.DicomSopInstanceUid))
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(rightImg.DicomSopInstanceUid) &&
                leftReferencedSopInstanceUids.Contains(rightImg.DicomSopInstanceUid))
            {
                return true;
            }

            // As a last resort the sets must share a UID, so {A, B} and {B, C} pair on B, while an
            // empty set gives false.
            return leftReferencedSopInstanceUids.Count > 0 &&
                rightReferencedSopInstanceUids.Count > 0 &&
                leftReferencedSopInstanceUids.Overlaps(rightReferencedSopInstanceUids);
        }
        async Task<bool> IsOctPairAvailableAsync(Img img)
        {
            if (img == null)
                return false;

            // A pair is available only when frame data loads and there is more than one frame URL,
            // so a single-frame image returns false.
            var frameDataLoaded = await EnsureOctFrameNavigationAsync(img, OctFrameDataRequestSource.UserInitiated);
            return frameDataLoaded && img.FrameUrls != null && img.FrameUrls.Count > 1;
        }
        async Task EnterOctPairViewerAsync(Img img, int requestedFrameIndex = 0)
        {
            if (img == null)
                return;

            // Shows the requested frame on the image's gallery element, activates that image and
            // synchronizes the selection.
            await TryDisplayFrameAsync(
                img,
                requestedFrameIndex,
                this.GetGalleryImageElement(img),
                activateImage: true,
                synchronizeSelection: true);
        }
        private async Task CloseThumbnailPairAsync(IEnumerable<Img> openFamilyImgs, Img sourceImg, Img pairedImg)
        {
            // The family list is deduplicated, and an empty list returns before any state changes.
            var familyImgList = CreateDistinctImgList(openFamilyImgs);
            if (familyImgList.Count == 0)
                return;
            var familyImgIdSet = new HashSet<Guid>(familyImgList.Select(img => img.Id));
            // Selections outside the family are captured before mSelectedImgs is trimmed, so they
            // are kept for the follow-up selection.
            var nonFamilySelectedImgs = mSelectedImgs == null
                ? new List<Img>()
                : mSelectedImgs
                    .Where(img => img != null && !familyImgIdSet.Contains(img.Id))
                    .ToList();

            foreach (var img in familyImgList)
            {
                if (img == null)
                    continue;

                img.HdBitmap = null;
            }

            if (mSelectedImgs != null)
            {
                // Iterating backwards keeps RemoveAt from shifting indices that have not been
                // visited yet.
                for (var i = mSelectedImgs.Count - 1; i >= 0; i--)
                {
                    if (familyImgIdSet.Contains(mSelectedImgs[i].Id))
                        mSelectedImgs.RemoveAt(i);
                }
            }

            this.mSyncedScrollViewers.Clear();
            this.ClearReferenceLines(null);

            // When no other image stays selected, the pair session ends and every selection is
            // cleared.
            if (nonFamilySelectedImgs.Count == 0)
            {
                this.mIsThumbnailPairSessionActive = false;
                this.mSelectedImg = null;
                this.mSelectedImageElement = null;
                this.ApplyProgrammaticThumbnailSelection(null);
                this.GalleryGridView?.SelectedItems?.Clear();

                await this.AppendThumbnailPairOpenResultDiagnosticAsync("close-complete", sourceImg, pairedImg, 0, nonFamilySelectedImgs.Count);
                await this.ScheduleOctReferenceOverlayUpdateAsync("btnThumbnailOpenPair_Click");
                return;
            }

            // The first remaining selection becomes the primary image, and the session stays
            // active for the rest.
            var followupSelectionImg = nonFamilySelectedImgs.FirstOrDefault();
            this.mIsThumbnailPairSessionActive = true;
            this.mSelectedImg = followupSelectionImg;
            this.ApplyProgrammaticThumbnailSelection(followupSelectionImg, nonFamilySelectedImgs);
            if (this.mIsSyncEnabled)
            {
                this.EnableViewerSync(true);
            }
            else
            {
                // Without sync, the gallery selection is applied and layout is updated before the
                // element lookup, so the follow-up element can become the active image.
                this.ApplyProgrammaticGallerySelection(followupSelectionImg, nonFamilySelectedImgs);
                this.GalleryGridView?.UpdateLayout();
                var followupElement = this.GetGalleryImageElement(followupSelectionImg);
                if (followupElement != null)
                    this.SetActiveImage(followupElement, visible: true);
            }

            await this.AppendThumbnailPairOpenResultDiagnosticAsync("close-complete", sourceImg, pairedImg, 0, nonFamilySelectedImgs.Count);
            await this.ScheduleOctReferenceOverlayUpdateAsync("btnThumbnailOpenPair_Click");
        }
        private async void GalleryGridPage_PreviewKeyDown(object sender, Windows.UI.Core.KeyEventArgs args)
        {
            // Keys act only in zoom mode and only when no editable control has focus, so typing in
            // a text field does not step frames.
            if (this.mViewMode != ViewModes.ImageZoom || this.IsEditableControlFocused())
                return;

            // Left, Up and PageUp step back one frame, and Right, Down and PageDown step forward;
            // any other key returns without work.
            var frameNavigationDirection = 0;
            switch (args.VirtualKey)
            {
                case Windows.System.VirtualKey.Left:
                case Windows.System.VirtualKey.Up:
                case Windows.System.VirtualKey.PageUp:
                    frameNavigationDirection = -1;
                    break;
                case Windows.System.VirtualKey.Right:
                case Windows.System.VirtualKey.Down:
                case Windows.System.VirtualKey.PageDown:
                    frameNavigationDirection = 1;
                    break;
                default:
                    return;
            }

            var navigationTargetImg = this.GetActiveFrameNavigationImg();
            if (navigationTargetImg == null)
                return;

            await this.StepOctFrameAsync(navigationTargetImg, frameNavigationDirection);
        }
        private async Task DeleteThumbnailImgAsync(Img selectedImg)
        {
            // The in-memory lists are updated before storage, and a failed file deletion is
            // ignored so the data store step still runs.
            this.mImgs.Remove(this.mSelectedImg);
            this.UpdateSelectedThumbnails();
            this.mSelectedImgs.Remove(this.mSelectedImg);

            try
            {
                await StorageMgr.Instance.DeleteSerializedImgFileAsync(selectedImg);
            }
            catch
            {
            }

            // Only images that are not dirty are hidden and deleted from the data store.
            if (!selectedImg.IsDirty)
            {
                selectedImg.IsHidden = true;
                await StorageMgr.Instance.CallDataStoreAsync(
                    StorageMgr.DataStoreMethod.DeleteImgAsync,
                    new DataStoreMethodArgs { Img = selectedImg });
            }
        }
        private async Task DeleteSelectedGalleryImgsAsync()
        {
            // Ids are copied into a list first because the loop below removes images from the
            // collections.
            var selectedImgIds = this.GalleryGridView.SelectedItems
                .Cast<Img>()
                .Select(img => img.Id)
                .ToList();

            foreach (var selectedImgId in selectedImgIds)
            {
                // The image is looked up in mSelectedImgs, and an Id with no match there is
                // skipped.
                var selectedImg = mSelectedImgs
                    .Where(i => i.Id == selectedImgId)
                    .FirstOrDefault();

                if (selectedImg == null)
                    continue;

                this.mSelectedImgs.Remove(selectedImg);

                this.mImgs.Remove(selectedImg);

                if (!selectedImg.IsDirty)
                {
                    selectedImg.IsHidden = true;
                    await StorageMgr.Instance.CallDataStoreAsync(
                        StorageMgr.DataStoreMethod.DeleteImgAsync,
                        new DataStoreMethodArgs { Img = selectedImg });
                }

                // Here the data store deletion comes before the file deletion, and file errors are
                // ignored per image so the loop continues.
                try
                {
                    await StorageMgr.Instance.DeleteSerializedImgFileAsync(selectedImg);
                }
                catch
                {
                }
            }
        }
        private async Task ResetAsync()
        {
            // ConfigureAwait(false) lets the continuation run off the UI thread, and nothing
            // follows it in this method.
            await CameraMgr.Instance.SendCommand("CloseSession", null).ConfigureAwait(false);
        }
    }
}
