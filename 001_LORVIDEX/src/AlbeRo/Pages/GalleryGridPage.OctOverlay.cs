using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using AlbeRo.Classes;
using AlbeRo.Common;
using AlbeRo.Entities;
using FellowOakDicom;
using LORVIDEX.Core.Net;
using Windows.Foundation;
using Windows.UI.Xaml.Controls;

namespace AlbeRo
{
    /// <summary>
    /// OCT in the gallery: the frame data and its loading signals, the retry policy of the frame requests, and the
    /// reference line an OCT B-scan draws over the fundus image it was taken on (DICOM Reference Coordinates:
    /// row, column pairs in the referenced image's pixels).
    /// </summary>
    public sealed partial class GalleryGridPage : BasePage
    {
        private string ThumbnailPairSyncScope => mIsSyncEnabled ? "all-open" : "pair-only";

        private static void BeginLoadingSignal(Dictionary<Guid, TaskCompletionSource<bool>> signals, Guid id)
        {
            lock (signals)
            {
                signals[id] = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            }
        }

        private static void CompleteLoadingSignal(Dictionary<Guid, TaskCompletionSource<bool>> signals, Guid id)
        {
            TaskCompletionSource<bool> signal;
            lock (signals)
            {
                if (!signals.TryGetValue(id, out signal))
                {
                    return;
                }
                signals.Remove(id);
            }
            signal.TrySetResult(true);
        }

        /// <summary>Waits until the load of <paramref name="id"/> under way completes, at most <paramref name="timeoutMs"/>.</summary>
        private static async Task WaitForLoadingSignalAsync(Dictionary<Guid, TaskCompletionSource<bool>> signals, Guid id, int timeoutMs)
        {
            TaskCompletionSource<bool> signal;
            lock (signals)
            {
                signals.TryGetValue(id, out signal);
            }
            if (signal != null)
            {
                await Task.WhenAny(signal.Task, Task.Delay(timeoutMs));
            }
        }

        private static OctFrameDataLoadResult CreateOctFrameDataResult(bool hasFrameNavigation, OctFrameDataLoadOutcome outcome)
        {
            return new OctFrameDataLoadResult { HasFrameNavigation = hasFrameNavigation, Outcome = outcome };
        }

        /// <summary>Tells the OCT retry policy how a frame request ended, and notes failures in telemetry.</summary>
        private TransientRetryOutcomeDecision RecordOctPolicyOutcome(Img img, TransientRetryAttempt attempt, TransientRetryOutcome outcome, OctFrameDataRequestSource source)
        {
            TransientRetryOutcomeDecision decision = mOctThumbnailRetryPolicy.RecordOutcome(attempt, outcome, DateTimeOffset.UtcNow);
            if (outcome == TransientRetryOutcome.TransientFailure || outcome == TransientRetryOutcome.NonTransientFailure)
            {
                App.LogTelemetry("OctFrameDataRequestFailed", null, new Dictionary<string, string>
                {
                    { "imageId", img?.Id.ToString("D") ?? "(none)" },
                    { "outcome", outcome.ToString() },
                    { "source", source.ToString() },
                    { "exhausted", decision.Exhausted.ToString() }
                });
            }
            return decision;
        }

        /// <summary>A failure worth retrying: the network, a timeout, or a server error.</summary>
        private static bool IsTransientOctFailure(Exception ex)
        {
            for (Exception current = ex; current != null; current = current.InnerException)
            {
                if (current is HttpRequestException || current is TimeoutException || current is TaskCanceledException || current is System.IO.IOException)
                {
                    return true;
                }
                if (current is ApiRequestException api && ((int)api.StatusCode >= 500 || (int)api.StatusCode == 429 || (int)api.StatusCode == 408))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Starts loading the frames of an OCT just opened, so stepping through them does not wait.</summary>
        private async Task WarmOctFramesAsync(Img img)
        {
            if (img == null || img.FrameUrls == null || img.FrameUrls.Count < 2)
            {
                return;
            }
            var loader = new ImgLoadMgr();
            foreach (string url in new[] { img.CurrentFrameIndex - 1, img.CurrentFrameIndex + 1 }
                .Where(i => i >= 0 && i < img.FrameUrls.Count)
                .Select(i => img.FrameUrls[i]))
            {
                try
                {
                    await loader.EnsureLocalCacheFileAsync(url, false);
                }
                catch (Exception)
                {
                    // Warming ahead is best effort; the frame loads when it is shown.
                }
            }
        }

        /// <summary>The OCT whose current B-scan draws the reference lines: the active image when it has frames, else the first open one.</summary>
        private Img GetActiveOctOverlaySource()
        {
            if (mSelectedImg != null && mSelectedImg.OctFrames != null && mSelectedImg.OctFrames.Count > 0 && mSelectedImgs.Contains(mSelectedImg))
            {
                return mSelectedImg;
            }
            return mSelectedImgs.FirstOrDefault(i => i != null && i.OctFrames != null && i.OctFrames.Count > 0);
        }

        /// <summary>Every open OCT with frame metadata, the active one first.</summary>
        private IEnumerable<Img> EnumerateOctOverlaySources()
        {
            Img active = GetActiveOctOverlaySource();
            if (active != null)
            {
                yield return active;
            }
            foreach (Img img in mSelectedImgs.ToList())
            {
                if (img != null && img != active && img.OctFrames != null && img.OctFrames.Count > 0)
                {
                    yield return img;
                }
            }
        }

        /// <summary>The open DICOM images an OCT's reference line may be drawn on (not OCTs themselves), same eye first.</summary>
        private IEnumerable<Img> EnumerateOctReferenceCandidates(Img octImg)
        {
            return mSelectedImgs
                .Where(i => i != null && i != octImg && string.Equals(i.FileType, "DCM", StringComparison.OrdinalIgnoreCase)
                            && (i.OctFrames == null || i.OctFrames.Count == 0))
                .OrderByDescending(i => AreViewerEyesPairCompatible(i, octImg))
                .ToList();
        }

        /// <summary>The open OCTs that may have a B-scan taken on <paramref name="referenceImg"/>.</summary>
        private IEnumerable<Img> EnumerateDisplayedOctNavigationCandidates(Img referenceImg)
        {
            return mSelectedImgs
                .Where(i => i != null && i != referenceImg && string.Equals(i.FileType, "DCM", StringComparison.OrdinalIgnoreCase)
                            && AreViewerEyesPairCompatible(i, referenceImg))
                .ToList();
        }

        /// <summary>The open images whose frames step together with <paramref name="sourceImg"/> (sync on): the other OCTs of the same eye.</summary>
        private IEnumerable<Img> EnumerateSynchronizedFrameImgs(Img sourceImg)
        {
            if (!mIsSyncEnabled || sourceImg == null)
            {
                return Enumerable.Empty<Img>();
            }
            return mSelectedImgs
                .Where(i => i != null && i != sourceImg && i.HasFrameNavigation && AreViewerEyesPairCompatible(i, sourceImg))
                .ToList();
        }

        /// <summary>Each image once, in order, without nulls.</summary>
        private List<Img> CreateDistinctImgList(IEnumerable<Img> imgs)
        {
            var seen = new HashSet<Guid>();
            return (imgs ?? Enumerable.Empty<Img>()).Where(i => i != null && seen.Add(i.Id)).ToList();
        }

        /// <summary>Takes the reference lines off the open images, except <paramref name="keep"/>.</summary>
        private void ClearReferenceLines(Img keep = null)
        {
            foreach (Img img in mSelectedImgs.ToList())
            {
                if (img != null && img != keep && img.HasReferenceLine)
                {
                    img.ClearReferenceLine();
                }
            }
        }

        /// <summary>
        /// Projects the B-scan line (row1, col1, row2, col2 in <paramref name="targetImg"/>'s pixels) onto
        /// <paramref name="targetElement"/>, which shows the image uniformly scaled and centred (the width stretched by the
        /// image's display stretch). False when the coordinates or sizes are not usable.
        /// </summary>
        private bool TryProjectReferenceLine(Img targetImg, Image targetElement, Img octImg, string referencedSopInstanceUid,
            IReadOnlyList<float> coordinates, out ReferenceLineProjection projection)
        {
            projection = null;
            if (targetImg == null || targetElement == null || coordinates == null || coordinates.Count < 4
                || !string.Equals(targetImg.DicomSopInstanceUid, referencedSopInstanceUid, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            double coordinateWidth = targetImg.DicomColumns > 0 ? targetImg.DicomColumns
                : targetImg.HdSourcePixelWidth > 0 ? targetImg.HdSourcePixelWidth : targetImg.HdBitmap?.PixelWidth ?? 0;
            double coordinateHeight = targetImg.DicomRows > 0 ? targetImg.DicomRows
                : targetImg.HdSourcePixelHeight > 0 ? targetImg.HdSourcePixelHeight : targetImg.HdBitmap?.PixelHeight ?? 0;
            double hostWidth = targetElement.ActualWidth;
            double hostHeight = targetElement.ActualHeight;
            double stretch = targetImg.DisplayWidthStretch > 0 ? targetImg.DisplayWidthStretch : 1.0;
            if (coordinateWidth <= 0 || coordinateHeight <= 0 || hostWidth <= 0 || hostHeight <= 0)
            {
                return false;
            }

            double scale = Math.Min(hostWidth / (coordinateWidth * stretch), hostHeight / coordinateHeight);
            double renderedWidth = coordinateWidth * stretch * scale;
            double renderedHeight = coordinateHeight * scale;
            double offsetX = (hostWidth - renderedWidth) / 2;
            double offsetY = (hostHeight - renderedHeight) / 2;

            projection = new ReferenceLineProjection
            {
                HostWidth = hostWidth,
                HostHeight = hostHeight,
                CoordinateWidth = coordinateWidth,
                CoordinateHeight = coordinateHeight,
                RenderedWidth = renderedWidth,
                RenderedHeight = renderedHeight,
                OffsetX = offsetX,
                OffsetY = offsetY,
                RawRow1 = coordinates[0],
                RawColumn1 = coordinates[1],
                RawRow2 = coordinates[2],
                RawColumn2 = coordinates[3],
                X1 = offsetX + coordinates[1] * stretch * scale,
                Y1 = offsetY + coordinates[0] * scale,
                X2 = offsetX + coordinates[3] * stretch * scale,
                Y2 = offsetY + coordinates[2] * scale
            };
            return true;
        }

        /// <summary>A click on a reference image, in the coordinates the reference lines are drawn in (the image element's).</summary>
        private static Point TransformPointToOverlayHost(Image referenceImage, Point clickPosition)
        {
            return clickPosition;
        }

        private static double GetDistanceFromPointToLineSegment(Point point, double x1, double y1, double x2, double y2)
        {
            double dx = x2 - x1;
            double dy = y2 - y1;
            double lengthSquared = dx * dx + dy * dy;
            double t = lengthSquared <= 0 ? 0 : Math.Max(0, Math.Min(1, ((point.X - x1) * dx + (point.Y - y1) * dy) / lengthSquared));
            double px = x1 + t * dx - point.X;
            double py = y1 + t * dy - point.Y;
            return Math.Sqrt(px * px + py * py);
        }

        /// <summary>
        /// Whether a frame at <paramref name="distance"/> from the click beats the best one so far: nearer wins; at the same
        /// distance the OCT already active, then its frame nearest the current one.
        /// </summary>
        private static bool IsPreferredOctNavigationMatch(double distance, Img candidateImg, OctFrameMetadata frame, double bestDistance,
            Img bestImg, int bestFrameIndex, Img currentOct, Img referenceImg)
        {
            const double Tie = 0.5;
            if (bestImg == null || distance < bestDistance - Tie)
            {
                return true;
            }
            if (distance > bestDistance + Tie)
            {
                return false;
            }
            bool candidateActive = currentOct != null && candidateImg.Id == currentOct.Id;
            bool bestActive = currentOct != null && bestImg.Id == currentOct.Id;
            if (candidateActive != bestActive)
            {
                return candidateActive;
            }
            return Math.Abs(frame.FrameZeroBasedIndex - candidateImg.CurrentFrameIndex) < Math.Abs(bestFrameIndex - bestImg.CurrentFrameIndex);
        }

        /// <summary>The position of <paramref name="img"/> among the open images; -1 when it is not open.</summary>
        private int GetSelectedImgIndex(Img img)
        {
            return img == null || mSelectedImgs == null ? -1 : mSelectedImgs.IndexOf(img);
        }

        private static string FormatReferenceCoordinates(IReadOnlyList<float> coordinates)
        {
            return coordinates == null || coordinates.Count == 0
                ? "none"
                : string.Join(",", coordinates.Select(c => c.ToString("0.##", CultureInfo.InvariantCulture)));
        }

        /// <summary>The middle of a reference line (x = column, y = row).</summary>
        private static void GetReferenceLineMidpoint(IReadOnlyList<float> coordinates, out double midX, out double midY)
        {
            midX = 0;
            midY = 0;
            if (coordinates != null && coordinates.Count >= 4)
            {
                midX = (coordinates[1] + coordinates[3]) / 2.0;
                midY = (coordinates[0] + coordinates[2]) / 2.0;
            }
        }

        /// <summary>
        /// How the B-scans of <paramref name="octImg"/> taken on <paramref name="referencedSop"/> sweep the image: the first
        /// and last frame, their line midpoints, and the row and column range all lines cover.
        /// </summary>
        private static bool TryGetReferenceLineSweepSummary(Img octImg, string referencedSop, out int firstIndex, out int lastIndex,
            out double firstMidX, out double firstMidY, out double lastMidX, out double lastMidY,
            out double minRow, out double maxRow, out double minColumn, out double maxColumn)
        {
            firstIndex = lastIndex = -1;
            firstMidX = firstMidY = lastMidX = lastMidY = minRow = maxRow = minColumn = maxColumn = 0;
            List<OctFrameMetadata> frames = octImg?.OctFrames?
                .Where(f => f != null && f.ReferenceCoordinates != null && f.ReferenceCoordinates.Count >= 4
                            && string.Equals(f.ReferencedSopInstanceUid, referencedSop, StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => f.FrameZeroBasedIndex)
                .ToList();
            if (frames == null || frames.Count == 0)
            {
                return false;
            }

            firstIndex = frames[0].FrameZeroBasedIndex;
            lastIndex = frames[frames.Count - 1].FrameZeroBasedIndex;
            GetReferenceLineMidpoint(frames[0].ReferenceCoordinates, out firstMidX, out firstMidY);
            GetReferenceLineMidpoint(frames[frames.Count - 1].ReferenceCoordinates, out lastMidX, out lastMidY);
            minRow = frames.Min(f => Math.Min(f.ReferenceCoordinates[0], f.ReferenceCoordinates[2]));
            maxRow = frames.Max(f => Math.Max(f.ReferenceCoordinates[0], f.ReferenceCoordinates[2]));
            minColumn = frames.Min(f => Math.Min(f.ReferenceCoordinates[1], f.ReferenceCoordinates[3]));
            maxColumn = frames.Max(f => Math.Max(f.ReferenceCoordinates[1], f.ReferenceCoordinates[3]));
            return true;
        }

        /// <summary>The number of frames a DICOM declares (NumberOfFrames); 0 when it cannot be read, 1 when it declares none.</summary>
        private static int HasMeaningfulDeclaredDicomFrameCount(string dicomPath)
        {
            try
            {
                DicomFile file = DicomFile.Open(dicomPath, FileReadOption.SkipLargeTags);
                return file.Dataset.GetSingleValueOrDefault(DicomTag.NumberOfFrames, 1);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>True when the image already shows a real thumbnail (not the 1-pixel placeholder).</summary>
        private static bool HasUsableThumbnailBitmap(Img img)
        {
            return img?.ThumbnailBitmap != null && img.ThumbnailBitmap.PixelHeight > 1;
        }
    }
}
