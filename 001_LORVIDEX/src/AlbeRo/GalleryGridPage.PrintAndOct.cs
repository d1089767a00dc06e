/*
 * Builds print preview pages on demand and supports OCT image pairing, frame stepping and
 * pair-button checks for the gallery. The preview handler looks up a cached page in pageCollection
 * under printSync, builds it with GeneratePage if missing, drops it if requestCount has changed
 * during that await, then attaches it to PrintingRoot and hands it to the PrintDocument.
 * CreateLinkedImageList grows a family of selected images outward from a source and paired image
 * using AreOctImagesLikelyPairedAsync. The remaining methods collect the SOP UIDs referenced by an
 * image's OCT frames, turn arrow and page keys into frame steps, and cache one pair-availability
 * task per image id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.UI;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Navigation;
using Windows.UI.Xaml.Printing;
using Windows.System;
using Windows.UI.Core;
using Windows.UI.Input;
using Windows.Graphics.Imaging;
using AlbeRo.Classes;
using AlbeRo.Entities;
using fo_dicom = global::FellowOakDicom;
using fo_dicom_imaging = global::FellowOakDicom.Imaging;

namespace AlbeRo
{
    public sealed partial class GalleryGridPage : BasePage
    {
        private async void PrintTaskRequested_PrintPreviewPageRequested(object sender, GetPreviewPageEventArgs e)
        {
            // Determine the view being asked for and set the page accordingly.
            // We do not need to call the page's global layout here as its size
            // was decided when we laid out the pages to print.
            long thisRequest = 0;
            // thisRequest holds the requestCount seen at entry, so the check after the await below
            // can tell whether a newer preview request has started.
            Interlocked.Exchange(ref thisRequest, requestCount);
            var pageIndex = e.PageNumber;

            bool isContained = false;
            UIElement page;

            // check whether the requested page is already in the collection.
            lock (printSync)
            {
                // PageNumber counts from 1 while pageCollection keys count from 0, so page 1 is
                // stored under key 0.
                isContained = pageCollection.TryGetValue(pageIndex - 1, out page);
            }

            if (!isContained)
            {
                try
                {
                    // On an exception nothing is cached or previewed; the log write and dialog run
                    // without being awaited, and the handler returns.
                    page = await this.GeneratePage(pageIndex, this.currentPageDescription); // {{Asynchronous call to create print page.}}
                }
                catch (Exception ex)
                {
                    _ = Utils.WriteErrorLogAsync(Utils.ErrorCategory.Print.ToString(), ex.Message.ToString(), "Failed to generate print preview");
                    _ = Utils.ShowSimpleDialogAsync("Not enough memory to generate printout.\nPlease retry and select fewer images to print.", "Printing Error");
                    return;
                }

                // Check whether the requested page is still the one we need.
                if (Interlocked.CompareExchange(ref thisRequest, thisRequest, requestCount) != requestCount)
                {
                    return;
                }

                // add the complete page to the page collection
                lock (printSync)
                {
                    pageCollection[pageIndex - 1] = page;
                    // add the page to print to the UI Tree
                    this.PrintingRoot.Children.Add(page);

                    // Measuring and laying out PrintingRoot right away gives the new page a size
                    // before SetPreviewPage uses it.
                    this.PrintingRoot.InvalidateMeasure();
                    this.PrintingRoot.UpdateLayout();
                }
            }

            PrintDocument printDoc = (PrintDocument)sender;
            try
            {
                // If setting the preview fails, the same log entry and dialog as a failed build
                // are shown; the page stays cached and in PrintingRoot.
                printDoc.SetPreviewPage(pageIndex, page);
            }
            catch (Exception ex)
            {
                _ = Utils.WriteErrorLogAsync(Utils.ErrorCategory.Print.ToString(), ex.Message.ToString(), "Failed to generate print preview");
                _ = Utils.ShowSimpleDialogAsync("Not enough memory to generate printout.\nPlease retry and select fewer images to print.", "Printing Error");
                return;
            }
        }

        private async Task<List<Img>> CreateLinkedImageList(Img sourceImg, Img pairedImg)
        {
            // Only images in the current selection can join the family; an empty selection returns
            // an empty list.
            var distinctImgs = this.CreateDistinctImgList(this.mSelectedImgs);
            if (distinctImgs.Count == 0)
            {
                return new List<Img>();
            }

            var distinctImgById = distinctImgs.ToDictionary(img => img.Id);

            var familyIds = new HashSet<Guid>();
            var queue = new Queue<Img>();

            // The source and paired images seed the search only if they are themselves selected;
            // otherwise the result can come back empty.
            if (sourceImg != null && distinctImgById.TryGetValue(sourceImg.Id, out var selectedSourceImg))
            {
                familyIds.Add(selectedSourceImg.Id);
                queue.Enqueue(selectedSourceImg);
            }

            // HashSet.Add returns false when the paired id equals the source id, so the same image
            // is never queued twice.
            if (pairedImg != null && distinctImgById.TryGetValue(pairedImg.Id, out var selectedPairedImg) && familyIds.Add(selectedPairedImg.Id))
            {
                queue.Enqueue(selectedPairedImg);
            }

            // Breadth-first search: each dequeued image is checked against every selected image
            // not yet in the family, so pairing carries through chains. If A pairs with B and B
            // with C, C joins through B even if A and C do not pair directly.
            while (queue.Count > 0)
            {
                var currentImg = queue.Dequeue();
                foreach (var candidate in distinctImgs)
                {
                    if (candidate == null || familyIds.Contains(candidate.Id))
                    {
                        continue;
                    }

                    if (await this.AreOctImagesLikelyPairedAsync(currentImg, candidate))
                    {
                        familyIds.Add(candidate.Id);
                        queue.Enqueue(candidate);
                    }
                }
            }

            // Keep selection/filmstrip ordering stable after family expansion.
            return distinctImgs.Where(img => familyIds.Contains(img.Id)).ToList();
        }

        private async Task<HashSet<string>> BuildOctIntegritySopSetAsync(Img img)
        {
            var validSopUids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Null, dirty or non-DCM images (compared case-insensitively) give an empty set
            // without loading frames.
            if (img == null || img.IsDirty || !string.Equals(img.FileType, "DCM", StringComparison.OrdinalIgnoreCase))
            {
                return validSopUids;
            }

            // Frame data is loaded with the Preload source first, since OctFrames may not be
            // filled in yet.
            await this.EnsureOctFrameNavigationAsync(img, OctFrameDataRequestSource.Preload);
            if (img.OctFrames == null || img.OctFrames.Count == 0)
            {
                return validSopUids;
            }

            foreach (var frame in img.OctFrames)
            {
                // Blank UIDs are skipped, and the case-insensitive set collapses repeats that
                // differ only in letter case.
                if (frame != null && !string.IsNullOrWhiteSpace(frame.ReferencedSopInstanceUid))
                {
                    validSopUids.Add(frame.ReferencedSopInstanceUid);
                }
            }

            return validSopUids;
        }

        /// <summary>
        /// Async handler for image keyboard events. Steps the OCT frames of the
        /// given image for arrow and page keys.
        /// </summary>
        internal async Task<bool> TryHandleOctFrameKeyAsync(Windows.System.VirtualKey key, Img img, Image image)
        {
            // Determine navigation direction from the pressed key
            int? direction = null;
            // Back keys give -1 and forward keys +1; any other key returns false so the caller can
            // handle it.
            switch (key)
            {
                case VirtualKey.PageUp:
                case VirtualKey.Left:
                case VirtualKey.Up:
                    direction = -1;
                    break;
                case VirtualKey.PageDown:
                case VirtualKey.Right:
                case VirtualKey.Down:
                    direction = 1;
                    break;
            }

            if (!direction.HasValue)
            {
                return false;
            }

            return await this.AnimateOctCineAsync(img, image, direction.Value);
        }

        /// <summary>
        /// Determines if a static thumbnail PAIR button should be displayed for this image.
        /// </summary>
        private async Task<bool> IsThumbnailPairButtonEligibleAsync(Img img)
        {
            // The synchronous check rules out images first, and a stored live verdict is used
            // before any async work starts.
            if (!this.IsThumbnailPairButtonEligible(img))
            {
                return false;
            }

            if (this.TryGetLivePairVerdict(img.Id, out var eligible))
            {
                return eligible;
            }

            // The task is stored before it is awaited, so calls for the same image id while it is
            // still running await that same task instead of starting another.
            if (!this.mThumbnailPairAvailabilityTasks.TryGetValue(img.Id, out var pairAvailabilityTask))
            {
                pairAvailabilityTask = this.ApplyThumbnailPairAvailabilityAsync(img);
                this.mThumbnailPairAvailabilityTasks[img.Id] = pairAvailabilityTask;
            }

            return await pairAvailabilityTask;
        }
    }
}
