/*
 * Handles additions to the page's image collections. When an image is added to mImgs, it is placed
 * into the thumbnail groups, the grid's binding source is reset so the view rebuilds, and the
 * previous selection is restored by Id. A non-marker image is then scrolled to and FATimerLap is
 * called. Additions to the scroll collection scroll to the new index. Static throttles, a lock
 * object and two small data holders are declared here as well.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using Windows.UI.Xaml.Controls;
using LORVIDEX.Core.Net;
using AlbeRo.Classes;
using AlbeRo.Entities;

namespace AlbeRo
{
    public sealed partial class GalleryGridPage : BasePage
    {
        private static readonly TimeSpan NegativePairVerdictTtl = TimeSpan.FromSeconds(20);
        /// <summary>
        /// Static, so every page instance shares it; at most two holders at once.
        /// </summary>
        private static readonly SemaphoreSlim sOctThumbnailWarmupThrottle = new SemaphoreSlim(2, 2);
        /// <summary>
        /// Also static; allows only one holder at a time.
        /// </summary>
        private static readonly SemaphoreSlim sOctThumbnailRenderThrottle = new SemaphoreSlim(1, 1);
        private static object printSync = new object();

        private void OnImgsCollectionChanged(object s, NotifyCollectionChangedEventArgs args)
        {
            if (args.Action == NotifyCollectionChangedAction.Add)
            {
                // Captured before the source is cleared so the same list can be reassigned
                // afterwards.
                object thumbnailSource = ThumbnailsCVS.Source;

                // The group insert runs only for an index inside mImgs.
                if (args.NewStartingIndex >= 0
                    && args.NewStartingIndex < mImgs.Count)
                {
                    AddImgToThumbnailGroups(thumbnailSource as List<GalleryThumbnailGroup>, mImgs[args.NewStartingIndex]);
                }

                // Selection is kept as Ids because mSelectedImgs is cleared before the rebind, and
                // items are matched again afterwards.
                List<Guid> selectedIds = new List<Guid>();
                if (mSelectedImgs.Count > 0)
                {
                    foreach (Img img in mSelectedImgs)
                    {
                        selectedIds.Add(img.Id);
                    }
                }
                mSelectedImgs.Clear();

                try
                {
                    // Going through null makes the CollectionViewSource see a real change;
                    // reassigning the same reference on its own raises no property change.
                    ThumbnailsCVS.Source = null;
                    ThumbnailsCVS.Source = thumbnailSource;
                }
                catch (Exception E)
                {
                    Utils.WriteErrorLogAsync("ManageImgsPage", E.Message, "Thumbnails failed to load. Saving or transferring an image from new page broke something.");
                }

                if (selectedIds.Count > 0)
                {
                    foreach (var imgId in selectedIds)
                    {
                        Img match = null;
                        try
                        {
                            // SingleOrDefault throws when two images share an Id; the empty catch
                            // leaves match null, so such an Id is not reselected.
                            match = mImgs.Where(i => i.Id == imgId).SingleOrDefault();
                        }
                        catch { }

                        if (match != null)
                            GalleryThumbnailGridView.SelectedItems.Insert(0, match);
                    }
                }

                Img newImg = mImgs[args.NewStartingIndex];
                // Marker images are added without scrolling or a timer lap.
                if (newImg.IsFAMarker == false)
                {
                    AddAndScrollToThumbnail(newImg);
                    FATimerLap();
                }
            }
        }

        private void OnScrollCollectionChanged(object s, NotifyCollectionChangedEventArgs args)
        {
            if (args.Action == NotifyCollectionChangedAction.Add)
            {
                ScrollToImg(args.NewStartingIndex);
            }
        }

        private bool IsSelectedImg(Img img)
        {
            // A null img gives false; mSelectedImg itself must be non-null.
            return (img != null && img.Id == mSelectedImg.Id);
        }

        /// <summary>
        /// A cached yes/no answer plus the instant it stops being valid.
        /// </summary>
        private sealed class ThumbnailPairVerdict
        {
            public bool HasPair;
            public DateTimeOffset ExpiresUtc;
        }

        private sealed class ReferenceLineProjection
        {
            public double OffsetX { get; set; }
            public double OffsetY { get; set; }
            public double HostWidth { get; set; }
            public double HostHeight { get; set; }
            public double RenderedWidth { get; set; }
            public double RenderedHeight { get; set; }
            public double CoordinateWidth { get; set; }
            public double CoordinateHeight { get; set; }
            public double RawRow1 { get; set; }
            public double RawColumn1 { get; set; }
            public double RawRow2 { get; set; }
            public double RawColumn2 { get; set; }
            public double X1 { get; set; }
            public double Y1 { get; set; }
            public double X2 { get; set; }
            public double Y2 { get; set; }
        }
    }
}
