/*
 * Mirrors a frame choice across linked OCT images, toggles zoom on a double tap, and writes
 * support diagnostics about OCT reference navigation, reference-line overlays and thumbnail pair
 * opening. Each diagnostic method builds a key=value string and passes it to
 * App.AppendSupportDiagnosticAsync under a category name. Missing values print as "null", or as
 * empty text where only an Id is read. Every diagnostic swallows any exception, so logging can't
 * disturb its caller. The overlay diagnostic keeps the last message it wrote in a page field, and
 * frame synchronization guards itself with a page flag.
 */
using System;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Img = AlbeRo.Entities.Img;

namespace AlbeRo
{
	public sealed partial class GalleryGridPage : BasePage
	{
		/// <summary>
		/// Shows frame targetIndex on each image that EnumerateSynchronizedFrameImgs yields for
		/// sourceImg. An image is skipped when its frame navigation can't be ensured or its
		/// FrameUrls don't hold that index. For example, index 5 with 5 URLs is out of range and
		/// skipped.
		/// </summary>
		private async Task SynchronizeSelectedFramePartnerAsync(Img sourceImg, int targetIndex)
		{
			// Guards against reentry. A call made while another is still awaiting returns here at
			// once, and TryDisplayFrameAsync is also told not to synchronize selection itself.
			if (mIsSynchronizingFrameSelection)
				return;
			mIsSynchronizingFrameSelection = true;
			try
			{
				foreach (Img img in EnumerateSynchronizedFrameImgs(sourceImg))
				{
					if (!await EnsureOctFrameNavigationAsync(img, OctFrameDataRequestSource.UserInitiated))
						continue;
					if (img.FrameUrls != null && targetIndex >= 0 && targetIndex < img.FrameUrls.Count)
						await TryDisplayFrameAsync(img, targetIndex, GetGalleryImageElement(img), activateImage: false, synchronizeSelection: false);
				}
			}
			finally
			{
				// Clearing the flag in finally means a failed navigation or display can't leave
				// synchronization disabled for good.
				mIsSynchronizingFrameSelection = false;
			}
		}

		/// <summary>
		/// Picks one of three cases: reset when zoomed in, fit width and zoom to 2 when in fit mode
		/// or overridden, otherwise zoom to 2 alone.
		/// </summary>
		private async void DoubleTapZoom(ScrollViewer scv, bool IsFitWidthOverride = false)
		{
			if (((Image)scv.FindName("GalleryImg")) is Image targetImage)
			{
				// The 1.05 threshold counts only a clearly enlarged view as zoomed in, so a factor
				// near 1.0 falls through to the zoom-in branches.
				if (scv.ZoomFactor > 1.05f)
				{
					FitWidth(targetImage, false);
					// Waits about one 60 Hz frame between the FitWidth change and the zoom call.
					await Task.Delay(16);
					SetScrollViewerZoomAtPoint(scv, new Point(scv.ActualWidth / 2, scv.ActualHeight / 2), 1f);
				}
				else if (IsFitMode(targetImage) || IsFitWidthOverride)
				{
					FitWidth(targetImage, true);
					await Task.Delay(16);
					SetScrollViewerZoomAtPoint(scv, new Point(scv.ActualWidth / 2, scv.ActualHeight / 2), 2f);
				}
				else
				{
					// The view is neither in fit mode nor overridden, so the fit state is left
					// alone and only the zoom changes.
					SetScrollViewerZoomAtPoint(scv, new Point(scv.ActualWidth / 2, scv.ActualHeight / 2), 2f);
				}
			}
		}

		/// <summary>
		/// The defaults let callers pass only the values known for an outcome. The value -1 and
		/// double.MaxValue are written as given and mark that no frame or distance was chosen.
		/// </summary>
		private async Task AppendOctReferenceNavigationDiagnosticAsync(
			string outcome,
			AlbeRo.Entities.Img referenceImg = null,
			AlbeRo.Entities.Img activeOctImg = null,
			AlbeRo.Entities.Img chosenOctImg = null,
			int chosenFrameIndex = -1,
			double chosenDistance = double.MaxValue,
			int matchingOctCount = 0,
			int matchingFrameCount = 0)
		{
			try
			{
				string message =
					$"outcome={outcome} referenceImg={referenceImg?.Id} referenceIndex={GetSelectedImgIndex(referenceImg)} " +
					"referenceEye=" + (referenceImg?.Eye ?? "null") + " referenceSop=" + (referenceImg?.DicomSopInstanceUid ?? "null") + " " +
					$"activeOct={activeOctImg?.Id} activeIndex={GetSelectedImgIndex(activeOctImg)} activeEye={activeOctImg?.Eye ?? "null"} " +
					$"chosenOct={chosenOctImg?.Id} chosenIndex={GetSelectedImgIndex(chosenOctImg)} chosenEye={chosenOctImg?.Eye ?? "null"} " +
					$"frameIndex={chosenFrameIndex} distance={FormatDiagnosticNumber(chosenDistance)} " +
					$"matchingOctCount={matchingOctCount} matchingFrameCount={matchingFrameCount} selectedCount={mSelectedImgs?.Count ?? 0}";
				await App.AppendSupportDiagnosticAsync("OctReferenceNavigation", message);
			}
			catch (Exception)
			{
			}
		}

		private async Task AppendOctReferenceOverlayDiagnosticAsync(
			string outcome,
			string reason,
			AlbeRo.Entities.Img octImg,
			AlbeRo.Entities.OctFrameMetadata currentFrame,
			Image targetImage,
			AlbeRo.Entities.Img targetImg,
			ReferenceLineProjection projection)
		{
			try
			{
				// A blank or whitespace reason is logged as "unspecified" so the field is never
				// empty.
				reason = string.IsNullOrWhiteSpace(reason) ? "unspecified" : reason;
				string rawCoordinates = FormatReferenceCoordinates(currentFrame?.ReferenceCoordinates);
				double currentMidX = 0d;
				double currentMidY = 0d;
				// The midpoint stays at (0,0) when the frame has no reference coordinates.
				if (currentFrame?.ReferenceCoordinates != null)
					GetReferenceLineMidpoint(currentFrame.ReferenceCoordinates, out currentMidX, out currentMidY);
				string sweepSummary = "none";
				// The sweep stays "none" unless TryGetReferenceLineSweepSummary succeeds for this
				// image and referenced SOP instance.
				if (TryGetReferenceLineSweepSummary(octImg, currentFrame?.ReferencedSopInstanceUid, out int sweepFirstIndex, out int sweepLastIndex, out double sweepFirstMidX, out double sweepFirstMidY, out double sweepLastMidX, out double sweepLastMidY, out double sweepMinRow, out double sweepMaxRow, out double sweepMinColumn, out double sweepMaxColumn))
					sweepSummary = $"order={sweepFirstIndex}->{sweepLastIndex} firstMid=({FormatDiagnosticNumber(sweepFirstMidX)},{FormatDiagnosticNumber(sweepFirstMidY)}) lastMid=({FormatDiagnosticNumber(sweepLastMidX)},{FormatDiagnosticNumber(sweepLastMidY)}) rowRange={FormatDiagnosticNumber(sweepMinRow)}-{FormatDiagnosticNumber(sweepMaxRow)} colRange={FormatDiagnosticNumber(sweepMinColumn)}-{FormatDiagnosticNumber(sweepMaxColumn)}";
				string projectionSummary = projection == null
					? "none"
					: $"host={FormatDiagnosticNumber(projection.HostWidth)}x{FormatDiagnosticNumber(projection.HostHeight)} coord={FormatDiagnosticNumber(projection.CoordinateWidth)}x{FormatDiagnosticNumber(projection.CoordinateHeight)} render={FormatDiagnosticNumber(projection.RenderedWidth)}x{FormatDiagnosticNumber(projection.RenderedHeight)} offset=({FormatDiagnosticNumber(projection.OffsetX)},{FormatDiagnosticNumber(projection.OffsetY)}) projected=({FormatDiagnosticNumber(projection.X1)},{FormatDiagnosticNumber(projection.Y1)})-({FormatDiagnosticNumber(projection.X2)},{FormatDiagnosticNumber(projection.Y2)})";
				string imageSummary = targetImage == null ? "null" : $"{FormatDiagnosticNumber(targetImage.ActualWidth)}x{FormatDiagnosticNumber(targetImage.ActualHeight)}";
				// The signature includes rendered sizes and projection values, so a layout change
				// alone produces a new entry.
				string overlaySignature =
					$"outcome={outcome} reason={reason} octImg={octImg?.Id} frameIndex={currentFrame?.FrameZeroBasedIndex.ToString() ?? "null"} " +
					"inStack=" + (currentFrame?.InStackPositionNumber?.ToString() ?? "null") +
					" refSop=" + (currentFrame?.ReferencedSopInstanceUid ?? "null") +
					" raw=" + rawCoordinates +
					" currentMid=(" + FormatDiagnosticNumber(currentMidX) + "," + FormatDiagnosticNumber(currentMidY) + ") " +
					$"targetImg={targetImg?.Id} targetSop={targetImg?.DicomSopInstanceUid ?? "null"} " +
					"targetDicom=" + (targetImg?.DicomRows.ToString() ?? "0") + "x" + (targetImg?.DicomColumns.ToString() ?? "0") +
					" targetSource=" + (targetImg?.HdSourcePixelWidth.ToString() ?? "0") + "x" + (targetImg?.HdSourcePixelHeight.ToString() ?? "0") +
					" targetActual=" + imageSummary + " " + projectionSummary + " sweep=" + sweepSummary;
				// An ordinal comparison against the last written signature means an unchanged
				// overlay state is logged once, not on every refresh.
				if (string.Equals(overlaySignature, mLastOctReferenceOverlayDiagnosticSignature, StringComparison.Ordinal))
					return;

				// The field is updated before the write, so a failed write is not retried for the
				// same signature.
				mLastOctReferenceOverlayDiagnosticSignature = overlaySignature;
				await App.AppendSupportDiagnosticAsync("OctReferenceOverlay", overlaySignature);
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Records whether the paired image is already selected, along with the pair session and
		/// sync scope.
		/// </summary>
		private async Task AppendThumbnailPairOpenDiagnosticAsync(
			string outcome,
			AlbeRo.Entities.Img sourceImg,
			bool sourceHasOctFrames,
			AlbeRo.Entities.Img pairedImg,
			int matchingLinkCount)
		{
			try
			{
				string message =
					$"outcome={outcome} sourceImg={sourceImg?.Id} sourceEye={sourceImg?.Eye ?? "null"} " +
					$"sourceSop={sourceImg?.DicomSopInstanceUid ?? "null"} sourceHasOctFrames={sourceHasOctFrames} " +
					$"pairedImg={pairedImg?.Id} pairedEye={pairedImg?.Eye ?? "null"} " +
					$"pairedSelected={pairedImg != null && mSelectedImgs != null && mSelectedImgs.Contains(pairedImg)} " +
					$"matchingLinkCount={matchingLinkCount} selectedCount={mSelectedImgs?.Count ?? 0} " +
					$"pairSession={mIsThumbnailPairSessionActive} syncScope={ThumbnailPairSyncScope}";
				await App.AppendSupportDiagnosticAsync("ThumbnailPairOpen", message);
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Uses the same category as the thumbnail pair open diagnostic, with added and visible
		/// counts describing the result.
		/// </summary>
		private async Task AppendThumbnailPairOpenResultDiagnosticAsync(
			string outcome,
			AlbeRo.Entities.Img sourceImg,
			AlbeRo.Entities.Img pairedImg,
			int addedImgCount,
			int visibleImgCount)
		{
			try
			{
				string message =
					$"outcome={outcome} sourceImg={sourceImg?.Id} pairedImg={pairedImg?.Id} " +
					$"addedImgCount={addedImgCount} visibleImgCount={visibleImgCount} " +
					$"pairSession={mIsThumbnailPairSessionActive} syncScope={ThumbnailPairSyncScope}";
				await App.AppendSupportDiagnosticAsync("ThumbnailPairOpen", message);
			}
			catch (Exception)
			{
			}
		}
	}
}
