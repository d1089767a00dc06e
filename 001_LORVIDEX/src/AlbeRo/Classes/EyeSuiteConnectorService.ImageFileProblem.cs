using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.EyeSuite.Imaging;
using LORVIDEX.Core.ImageNet5;
using LORVIDEX.Core.Garvilia;
using LORVIDEX.Core.OptosAdvance;

namespace AlbeRo.Classes
{
    public sealed partial class EyeSuiteConnectorService
    {
        private async Task<SendOutcome> HoldImageForFileProblemAsync(ImageFileRead read, string key, EyeSuiteImageRecord image, string logText, ImagePassState images)
        {
            long nowUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            DateTime now = DateTime.Now;
            EyeSuiteImageFileProblem problem = read.Problem;

            mImageFileMisses.TryGetValue(key, out int misses);
            if (!read.OnlyBackingOff && EyeSuiteImageFile.CountsAsMiss(problem, image.CaptureTime, now))
            {
                misses++;
                mImageFileMisses[key] = misses;
            }

            bool givenUp = EyeSuiteImageFile.IsRetryableFileProblem(problem) && EyeSuiteImageFile.BackoffAtCap(misses);
            mImageFileHolds[key] = new EyeSuiteImageFileHold(problem, EyeSuiteImageKeys.RowFingerprint(image), givenUp);

            long retryAtUtcTicks = EyeSuiteImageFile.RetryAtUtcTicks(problem, image.CaptureTime, now, nowUtcTicks, Math.Max(1, misses));
            if (read.OnlyBackingOff)
            {
                long latestMissRetry = read.Misses
                    .Select(miss => MissRecheckAtUtcTicks(miss, nowUtcTicks))
                    .DefaultIfEmpty(0L)
                    .Max();
                retryAtUtcTicks = Math.Max(nowUtcTicks + EyeSuiteImageFile.NewPhotoRecheck.Ticks, latestMissRetry);
            }

            ImageHold(key, EyeSuiteImageNoteKind.File, retryAtUtcTicks, problem, null);

            string tried = string.Join(" | ", read.Misses.Select(miss =>
                miss.Kind.ToString() + ":" + miss.State.ToString() + ":" + miss.Detail + ":" + (miss.Path ?? "-")));

            string details = logText
                + " problem=" + problem.ToString()
                + (read.Path == null ? string.Empty : " path=" + read.Path)
                + (read.Size > 0L ? " bytes=" + read.Size.ToString(CultureInfo.InvariantCulture) : string.Empty)
                + " misses=" + misses.ToString(CultureInfo.InvariantCulture)
                + (givenUp ? " givenUp=True" : string.Empty)
                + (tried.Length == 0 ? string.Empty : " tried=" + SafeText(tried, 1500))
                + (read.Detail == null ? string.Empty : " detail=" + SafeText(read.Detail, MaxManualStates));

            if (givenUp && misses == EyeSuiteImageFile.FileBackoffSteps.Length)
            {
                await RecordThrottledStageAsync("eyesuite-image-file-given-up",
                    "A photo's file could not be found through the whole back-off; it is skipped (looked for every 6 hours, sent if it comes back). " + details).ConfigureAwait(false);
            }

            switch (problem)
            {
                case EyeSuiteImageFileProblem.TimedOut:
                    SetImageFolderState(EyeSuiteImageFolderState.NotReachable, image);
                    if (!read.OnlyBackingOff)
                    {
                        await RecordThrottledStageAsync("eyesuite-image-folder-unreachable",
                            "A folder of EyeSuite's photos did not answer in time; photos on that folder wait 10 minutes (other folders and the visual fields go on). " + details).ConfigureAwait(false);
                    }
                    return SendOutcome.Skipped;

                case EyeSuiteImageFileProblem.FolderUnreachable:
                    SetImageFolderState(EyeSuiteImageCardText.UnreachableStateFor(images.Roots, image.MainPath), image);
                    await RecordThrottledStageAsync("eyesuite-image-folder-unreachable",
                        "A photo's folder can't be reached from this PC; it is looked for again later. " + details).ConfigureAwait(false);
                    return SendOutcome.Skipped;

                case EyeSuiteImageFileProblem.FileMissing:
                    await RecordThrottledStageAsync("eyesuite-image-file-missing",
                        "A photo EyeSuite lists is not in its folder; it is looked for again later. " + details).ConfigureAwait(false);
                    return SendOutcome.Skipped;

                case EyeSuiteImageFileProblem.TooLarge:
                    Interlocked.Increment(ref mImagesTooLarge);
                    await RecordThrottledStageAsync("eyesuite-image-too-large",
                        "A photo is larger than 40 MB; it is held. " + details).ConfigureAwait(false);
                    return SendOutcome.Skipped;

                case EyeSuiteImageFileProblem.CrcMismatch:
                    Interlocked.Increment(ref mImagesCrcMismatch);
                    await RecordThrottledStageAsync("eyesuite-image-crc-mismatch",
                        "A photo's file is not the one EyeSuite recorded; it is held, never sent as this photo. " + details
                        + " expected=" + read.Crc.Expected.ToString(CultureInfo.InvariantCulture)
                        + " actual=" + (read.Crc.Actual.HasValue ? read.Crc.Actual.Value.ToString(CultureInfo.InvariantCulture) : "?")).ConfigureAwait(false);
                    return SendOutcome.Skipped;

                case EyeSuiteImageFileProblem.StillBeingWritten:
                    return SendOutcome.NotYet;

                default:
                    Interlocked.Increment(ref mImagesUnreadable);
                    await RecordThrottledStageAsync("eyesuite-image-not-whole",
                        "A photo's file could not be read whole; it is looked at again later. " + details).ConfigureAwait(false);
                    return SendOutcome.Skipped;
            }
        }

        private async Task<StorageFolder> GetImagesFolderAsync(CancellationToken ct)
        {
            if (!ConfigService.HasEyeSuiteImagesGrant())
            {
                mImagesFolder = null;
                Volatile.Write(ref mImagesFolderPath, null);
                return null;
            }

            long nowUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            if (nowUtcTicks < Interlocked.Read(ref mImagesFolderNextLookUtcTicks))
            {
                return mImagesFolder;
            }
            Interlocked.Exchange(ref mImagesFolderNextLookUtcTicks, nowUtcTicks + FolderIndexMaxAge.Ticks);

            try
            {
                mImagesFolder = await GuardAsync(ConfigService.GetEyeSuiteImagesFolder(), FolderLookupTimeout, ct, "photos folder lookup").ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                mImagesFolder = null;
                await RecordThrottledStageAsync("eyesuite-image-folder-unreachable",
                    "The chosen EyeSuite photos folder could not be opened; photos wait (looked at again in 10 minutes). exceptionType="
                    + ex.GetType().Name
                    + " hresult=0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture)).ConfigureAwait(false);
            }

            Volatile.Write(ref mImagesFolderPath, mImagesFolder == null ? null : mImagesFolder.Path);
            return mImagesFolder;
        }

        private async Task<bool?> IsSaveFailureInCloudAsync(EyeSuiteImageSaveFailure failure, TimeSpan timeout, CancellationToken ct)
        {
            IReadOnlyList<EyeSuiteImageRecord> rows = mImageRows;
            if (rows == null || !EyeSuiteImageKeys.TryParse(failure.PhotoKey, out var parts))
            {
                return null;
            }

            EyeSuiteImageRecord row = rows.FirstOrDefault(candidate => candidate != null && candidate.ImageKey == parts.ImageKey);
            EyeSuiteImageIdentity identity = row == null ? null : EyeSuiteImageIdentity.Resolve(row, null, DateTime.Now, null);
            if (identity == null || !identity.IsResolved)
            {
                return null;
            }

            try
            {
                OptosAdvanceConnectorService.Instance.InvalidatePersonCloud(identity.LastName, identity.FirstName, identity.DateOfBirth);
                CellChekPersonCloudFacts cloud = await GuardAsync(
                    OptosAdvanceConnectorService.Instance.GetPersonCloudFactsAsync(identity.LastName, identity.FirstName, identity.DateOfBirth),
                    timeout, ct, "save failure cloud check").ConfigureAwait(false);

                if (cloud == null || cloud.Status == OptosAdvanceCloudPresence.Failed || cloud.Status == OptosAdvanceCloudPresence.Unknown)
                {
                    return null;
                }

                return cloud.Facts != null && cloud.Facts.Any(fact => IsSaveFailureFact(fact, failure, parts));
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
