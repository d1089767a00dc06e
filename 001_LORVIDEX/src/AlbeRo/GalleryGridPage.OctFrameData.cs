/*
 * Loads DICOM identity and OCT frame data for gallery images on demand and caches the results on
 * each Img. Each loader first checks cheap conditions: null, dirty, non-DCM, already loaded or
 * already loading. It then raises the image's loading flag and begins a per-id loading signal
 * before awaiting ApiService, and clears both in finally so waiting callers are released even when
 * the load fails. The frame-data path also passes each fetch through a retry policy keyed by the
 * image id and records the outcome back to it. It returns a result that tells callers whether
 * frame navigation exists, or why and until when loading is blocked.
 */
using AlbeRo.Classes;
using AlbeRo.Entities;
using LORVIDEX.Core.Net;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage;
using Windows.System;
using Windows.UI;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Navigation;

// The Blank Page item template is documented at https://go.microsoft.com/fwlink/?LinkID=390556

namespace AlbeRo
{
    public sealed partial class GalleryGridPage : BasePage
    {
        /// <summary>
        /// Outcome of a frame-data request; EmptyFrameless means the API answered with no frame
        /// URLs, as distinct from an exception.
        /// </summary>
        private enum OctFrameDataLoadOutcome
        {
            Success,
            Blocked,
            TransientFailure,
            TerminalFailure,
            EmptyFrameless
        }

        /// <summary>
        /// Origin of a frame-data request; only UserInitiated changes behaviour below, selecting
        /// the user-initiated retry mode and passing false as the second argument of
        /// GetAllFrameUrlsAsync.
        /// </summary>
        private enum OctFrameDataRequestSource
        {
            Selection,
            UserInitiated,
            Preload
        }

        /// <summary>
        /// Result returned to callers; InFlight, EligibleAtUtc, Exhausted and BlockReason are
        /// filled only on the blocked and failure paths that set them.
        /// </summary>
        private readonly struct OctFrameDataLoadResult
        {
            public bool HasFrameNavigation { get; init; }
            public OctFrameDataLoadOutcome Outcome { get; init; }
            public bool InFlight { get; init; }
            public bool Exhausted { get; init; }
            public DateTimeOffset? EligibleAtUtc { get; init; }
            public TransientRetryBlockReason BlockReason { get; init; }
        }

        private async Task EnsureDicomIdentityAsync(Img img)
        {
            if (img == null || img.IsDirty || !string.Equals(img.FileType, "DCM", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (img.IsDicomIdentityLoaded)
            {
                return;
            }

            // Another call is already fetching this id, so wait on its signal with a 2000 limit
            // and return without checking whether that fetch succeeded.
            if (img.IsDicomIdentityLoading)
            {
                await WaitForLoadingSignalAsync(mDicomIdentityLoadingSignals, img.Id, 2000);
                return;
            }

            // The flag is set before the signal begins so that concurrent callers take the waiting
            // branch instead of starting a second request.
            img.IsDicomIdentityLoading = true;
            BeginLoadingSignal(mDicomIdentityLoadingSignals, img.Id);
            try
            {
                var dicomIdentity = await ApiService.Instance.GetDicomIdentityAsync(img.Id);
                // A null API result still marks the identity as loaded, with empty UIDs and zero
                // dimensions, so it is not requested again.
                img.DicomStudyInstanceUid = dicomIdentity?.Item1 ?? string.Empty;
                img.DicomSopInstanceUid = dicomIdentity?.Item2 ?? string.Empty;
                img.DicomRows = dicomIdentity?.Item3 ?? 0;
                img.DicomColumns = dicomIdentity?.Item4 ?? 0;
                img.IsDicomIdentityLoaded = true;
            }
            catch (Exception ex)
            {
                // On failure IsDicomIdentityLoaded stays false, so a later call will try the
                // request again.
                await Utils.WriteErrorLogAsync(Utils.ErrorCategory.Image.ToString(), ex.Message, "EnsureDicomIdentityAsync: failed loading DICOM identity for " + img.Id);
            }
            finally
            {
                img.IsDicomIdentityLoading = false;
                CompleteLoadingSignal(mDicomIdentityLoadingSignals, img.Id);
            }
        }
        /// <summary>
        /// True only when more than one frame URL exists; a single-frame image loads successfully
        /// but has nothing to navigate.
        /// </summary>
        private async Task<bool> EnsureOctFrameNavigationAsync(Img img, OctFrameDataRequestSource source = OctFrameDataRequestSource.Selection)
        {
            return (await EnsureOctFrameDataResultAsync(img, source)).HasFrameNavigation;
        }

        private async Task<OctFrameDataLoadResult> EnsureOctFrameDataResultAsync(Img img, OctFrameDataRequestSource source = OctFrameDataRequestSource.Selection)
        {
            if (img == null || img.IsDirty || !string.Equals(img.FileType, "DCM", StringComparison.OrdinalIgnoreCase))
            {
                return CreateOctFrameDataResult(false, OctFrameDataLoadOutcome.Blocked);
            }
            // Cached frame URLs are answered here before the retry policy is consulted, so cache
            // hits never use up an attempt.
            if (img.FrameUrls != null && img.FrameUrls.Count > 0)
            {
                return CreateOctFrameDataResult(img.FrameUrls.Count > 1, OctFrameDataLoadOutcome.Success);
            }
            if (img.IsOctDataLoading)
            {
                // After the wait, found frames mean success; if the other load is still running,
                // the result is Blocked with InFlight set; if it ended without frames, control
                // falls through to the loaded check.
                await WaitForLoadingSignalAsync(mOctDataLoadingSignals, img.Id, 2500);
                if (img.FrameUrls != null && img.FrameUrls.Count > 0)
                {
                    return CreateOctFrameDataResult(img.FrameUrls.Count > 1, OctFrameDataLoadOutcome.Success);
                }
                if (img.IsOctDataLoading)
                {
                    return new OctFrameDataLoadResult { Outcome = OctFrameDataLoadOutcome.Blocked, InFlight = true };
                }
            }
            // Reached when an earlier load finished without frames, for example an empty response,
            // which is now reported as Blocked rather than EmptyFrameless.
            if (img.IsOctDataLoaded)
            {
                return CreateOctFrameDataResult(img.FrameUrls != null && img.FrameUrls.Count > 1,
                    img.FrameUrls != null && img.FrameUrls.Count > 0 ? OctFrameDataLoadOutcome.Success : OctFrameDataLoadOutcome.Blocked);
            }

            // The policy decides whether this id may be fetched now; a denied attempt returns its
            // block reason and next eligible time without touching the loading flags.
            var retryAttempt = mOctThumbnailRetryPolicy.BeginAttempt(img.Id.ToString("D"), DateTimeOffset.UtcNow,
                source == OctFrameDataRequestSource.UserInitiated ? TransientRetryAttemptMode.UserInitiated : TransientRetryAttemptMode.Background);
            if (!retryAttempt.Allowed)
            {
                return new OctFrameDataLoadResult
                {
                    Outcome = OctFrameDataLoadOutcome.Blocked,
                    BlockReason = retryAttempt.BlockReason,
                    EligibleAtUtc = retryAttempt.EligibleAtUtc,
                    Exhausted = retryAttempt.BlockReason == TransientRetryBlockReason.Exhausted
                };
            }

            img.IsOctDataLoading = true;
            BeginLoadingSignal(mOctDataLoadingSignals, img.Id);

            // Declared outside the try so the catch block can still await the metadata request
            // after a frame-URL failure.
            Task<OctImageMetadata> metadataTask = null;
            try
            {
                // Both requests are started before either is awaited, so they run concurrently.
                var frameUrlsTask = ApiService.Instance.GetAllFrameUrlsAsync(img.Id, source != OctFrameDataRequestSource.UserInitiated);
                metadataTask = ApiService.Instance.GetOctImageMetadataAsync(img.Id);
                var frameUrls = await frameUrlsTask;
                if (frameUrls == null || frameUrls.Count == 0)
                {
                    try
                    {
                        var imageTarget = img;
                        var metadata = await metadataTask;
                        ApplyDisplayShape(imageTarget, metadata);
                    }
                    catch
                    {
                        // Keep navigation disabled when the API returns no frame URLs.
                    }
                    // Marking an empty response as loaded makes later calls return from the loaded
                    // check without another request.
                    img.IsOctDataLoaded = true;
                    RecordOctPolicyOutcome(img, retryAttempt, TransientRetryOutcome.EmptyFrameless, source);
                    return CreateOctFrameDataResult(false, OctFrameDataLoadOutcome.EmptyFrameless);
                }

                img.FrameUrls = frameUrls;
                // Starts on the middle frame: 5 URLs give Min(4, 2) = 2, and 1 URL gives Min(0, 0)
                // = 0.
                img.CurrentFrameIndex = Math.Min(frameUrls.Count - 1, frameUrls.Count / 2);
                // TotalPages can grow here but never shrink.
                img.TotalPages = Math.Max(img.TotalPages, frameUrls.Count);
                // A metadata failure is only logged; the load still counts as a success because
                // frame URLs were obtained.
                try
                {
                    var metadata = await metadataTask;
                    if (metadata != null)
                    {
                        ApplyDisplayShape(img, metadata);
                        img.OctStudyInstanceUid = metadata.StudyInstanceUid;
                        img.OctFrames = metadata.Frames;
                    }
                }
                catch (Exception ex)
                {
                    await Utils.WriteErrorLogAsync(Utils.ErrorCategory.Image.ToString(), ex.Message, "EnsureOctFrameDataAsync: failed loading OCT DICOM tags for " + img.Id);
                }
                img.IsOctDataLoaded = true;
                RecordOctPolicyOutcome(img, retryAttempt, TransientRetryOutcome.Success, source);
                return CreateOctFrameDataResult(frameUrls.Count > 1, OctFrameDataLoadOutcome.Success);
            }
            catch (Exception ex)
            {
                // The metadata task is awaited so that its own exception is observed and
                // swallowed; only the frame-URL exception decides the outcome.
                if (metadataTask != null)
                {
                    try
                    {
                        await metadataTask;
                    }
                    catch
                    {
                        // The frame URL failure is the durable policy signal.
                    }
                }
                var transientFailure = IsTransientOctFailure(ex);
                var retryOutcome = transientFailure ? TransientRetryOutcome.TransientFailure : TransientRetryOutcome.NonTransientFailure;
                // The policy's decision supplies the next eligible time and whether retries are
                // exhausted for this id.
                var decision = RecordOctPolicyOutcome(img, retryAttempt, retryOutcome, source);
                await Utils.WriteErrorLogAsync(Utils.ErrorCategory.Image.ToString(), ex.Message, "EnsureOctFrameDataAsync: failed loading OCT frame URLs for " + img.Id);
                return new OctFrameDataLoadResult
                {
                    Outcome = transientFailure ? OctFrameDataLoadOutcome.TransientFailure : OctFrameDataLoadOutcome.TerminalFailure,
                    EligibleAtUtc = decision.EligibleAtUtc,
                    Exhausted = decision.Exhausted
                };
            }
            finally
            {
                img.IsOctDataLoading = false;
                CompleteLoadingSignal(mOctDataLoadingSignals, img.Id);
            }
        }

        /// <summary>
        /// Simpler loader without the retry policy: it returns at once if a load is already
        /// running, issues its two requests one after the other, and marks the data loaded even
        /// when no frame URLs come back.
        /// </summary>
        private async Task EnsureOctViewerDataAsync(Img img)
        {
            if (img == null || img.FileType != "DCM" || img.IsOctDataLoading || img.IsOctDataLoaded)
            {
                return;
            }

            img.IsOctDataLoading = true;
            BeginLoadingSignal(mOctDataLoadingSignals, img.Id);
            try
            {
                var frameUrls = await ApiService.Instance.GetAllFrameUrlsAsync(img.Id, false);
                if (frameUrls != null && frameUrls.Count > 0)
                {
                    img.FrameUrls = frameUrls;
                    // Unlike the frame-data path, TotalPages is overwritten with the frame count
                    // here.
                    img.TotalPages = frameUrls.Count;
                    // An existing frame index is kept when it lies within the new range; otherwise
                    // it resets to Count / 2.
                    if (img.CurrentFrameIndex < 0 || img.CurrentFrameIndex >= frameUrls.Count)
                    {
                        img.CurrentFrameIndex = frameUrls.Count / 2;
                    }
                }

                var metadata = await ApiService.Instance.GetOctImageMetadataAsync(img.Id);
                if (metadata != null)
                {
                    ApplyDisplayShape(img, metadata);
                    img.OctStudyInstanceUid = metadata.StudyInstanceUid;
                    if (metadata.Frames != null && metadata.Frames.Count > 0)
                    {
                        img.OctFrames = metadata.Frames;
                    }
                }
                img.IsOctDataLoaded = true;
            }
            catch (Exception ex)
            {
                // On failure IsOctDataLoaded stays false, so the next call repeats both requests.
                await Utils.WriteErrorLogAsync(Utils.ErrorCategory.Image.ToString(), ex.Message, "EnsureOctViewerDataAsync: failed loading OCT viewer data for img " + img.Id);
            }
            finally
            {
                img.IsOctDataLoading = false;
                CompleteLoadingSignal(mOctDataLoadingSignals, img.Id);
            }
        }

        /// <summary>
        /// Lazily yields the other selected DCM images that are not dirty, skipping the reference
        /// image and any repeated Id.
        /// </summary>
        private IEnumerable<Img> EnumerateSelectedDicomPrefetchCandidates(Img referenceImg)
        {
            if (referenceImg == null || mSelectedImgs == null)
            {
                yield break;
            }

            // Add returns false for an Id already yielded, which filters out duplicate selections.
            var seenIds = new HashSet<Guid>();
            foreach (var selectedImg in mSelectedImgs)
            {
                if (selectedImg == null || selectedImg.Id == referenceImg.Id || selectedImg.IsDirty
                    || !string.Equals(selectedImg.FileType, "DCM", StringComparison.OrdinalIgnoreCase)
                    || !seenIds.Add(selectedImg.Id))
                {
                    continue;
                }
                yield return selectedImg;
            }
        }
    }
}
