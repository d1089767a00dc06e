/*
 * Reconciles photo save outcomes and Unsaved-drain retry reports with the failure ledger, then
 * marks the ledger dirty and touches the snapshot once if anything changed. The save-outcome and
 * retry-report queues are drained in order. The in-memory maps (failures in a row, failed image
 * ids, copied hand-overs, reservations) are kept in step with the ledger. Helpers probe protected
 * folders, count other recent Working files, record slow-cloud and database failures, and hold
 * reserved hand-overs while the office does not match.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.EyeSuite.Imaging;
using LORVIDEX.Core.Ingest;

namespace AlbeRo.Classes
{
/// <summary>
/// Sends finished EyeSuite captures from the computer's Working folder
/// into EyeSuite's database and records each stage of the hand-over.
/// </summary>
public sealed partial class EyeSuiteConnectorService
{
    /// <summary>
    /// Returns null when there is no lookup, when the folder was added, or when it does not exist.
    /// Any other error returns the folder name so the caller can list folders that could not be
    /// read. A folder with a blank path is skipped silently. Cancellation is rethrown only when
    /// this token asked for it.
    /// </summary>
    private static async Task<string?> ProbeProtectedFolderAsync(Task<StorageFolder?>? lookup, string name, List<EyeSuiteProtectedFolder> folders, CancellationToken ct)
    {
        if (lookup == null)
        {
            return null;
        }
        try
        {
            StorageFolder? storageFolder = await GuardAsync(lookup, ProtectedFolderLookup, ct, "preview protected folder " + name).ConfigureAwait(continueOnCapturedContext: false);
            if (storageFolder != null && !string.IsNullOrWhiteSpace(storageFolder.Path))
            {
                folders.Add(new EyeSuiteProtectedFolder(name, storageFolder.Path));
            }
            return null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (FileNotFoundException)
        {
            return null;
        }
        catch (DirectoryNotFoundException)
        {
            return null;
        }
        catch (Exception)
        {
            return name;
        }
    }

    private async Task ProcessImageSaveReportsAsync()
    {
        // Collects whether any ledger write happened, so the dirty flag and snapshot are set once
        // at the end, not per item.
        bool ledgerChanged = false;
        if (mLedger != null)
        {
            // Seeds the image-id map from the ledger; TryAdd leaves entries that are already
            // there.
            foreach (EyeSuiteImageSaveFailure known in EyeSuiteImageSaveFailures.All(mLedger))
            {
                mFailedImageIds.TryAdd(known.ImageId, known.PhotoKey);
            }
        }

        while (mPhotoSaveOutcomes.TryDequeue(out var outcome))
        {
            string key = outcome.Handoff.Key;
            string databaseId = outcome.Handoff.DatabaseId;
            // On success the in-a-row count is cleared. The ledger entry is forgotten only for the
            // database read now, since the ledger belongs to that database.
            if (outcome.Saved)
            {
                mImageSaveFailuresInARow.Remove(key);
                if (mLedger != null && string.Equals(databaseId, mDatabaseId, StringComparison.Ordinal) && EyeSuiteImageSaveFailures.ForgetPhoto(mLedger, key))
                {
                    ledgerChanged = true;
                }
                continue;
            }
            // Without a ledger, or for another database, a failure is only recorded (throttled)
            // and never tracked.
            if (mLedger == null || !string.Equals(databaseId, mDatabaseId, StringComparison.Ordinal))
            {
                await RecordThrottledStageAsync("eyesuite-image-save-failed-other-database", "A photo's save failed after its hand-over, but the database read now is another one; it is not tracked (the Unsaved drain still retries its parked copy). key=" + key + " imageId=" + outcome.ImageId.ToString()).ConfigureAwait(continueOnCapturedContext: false);
                continue;
            }
            // A photo that ended in Unassigned is recorded but not tracked, so nothing will send
            // it again.
            if (outcome.SavedToUnassigned)
            {
                await RecordStageAsync("eyesuite-image-save-failed-unassigned", "A photo's save failed after its hand-over; DradeZa's fallback put it in the web Unassigned list, so it is not sent again (no duplicate). key=" + key + " imageId=" + outcome.ImageId.ToString() + " status=" + SafeText(outcome.StatusMessage, MaxManualStates) + " detail=" + SafeText(outcome.Detail, 400)).ConfigureAwait(continueOnCapturedContext: false);
                continue;
            }

            mImageSaveFailuresInARow.TryGetValue(key, out int inARow);
            EyeSuiteImageSaveFailure? previous = EyeSuiteImageSaveFailures.Get(mLedger, key);
            // Takes the larger of the memory and ledger counts so the run continues after a
            // restart. For example, memory 0 and ledger 3 gives 4.
            int failures = Math.Max(inARow, previous?.Failures ?? 0) + 1;
            EyeSuiteImageSaveFailureReason reason = EyeSuiteImageSaveFailures.ReasonOf(outcome.StatusMessage, outcome.Detail, outcome.EyeMissing);
            EyeSuiteImageSaveState state = EyeSuiteImageSaveFailures.InitialState(reason);
            EyeSuiteImageSaveFailure failure = EyeSuiteImageSaveFailures.Remember(mLedger, key, outcome.ImageId, reason, state, failures, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
            mImageSaveFailuresInARow[key] = failures;
            mFailedImageIds[outcome.ImageId] = key;
            ledgerChanged = true;
            // Frees the hand-over's slot. If releasing the reservation throws, the entry is still
            // dropped from the map.
            mCopiedHandoffs.Remove(outcome.Handoff.DisplayName);
            if (mHandoffReservations.ContainsKey(outcome.Handoff.DisplayName))
            {
                try
                {
                    await ReleaseHandoffReservationAsync(outcome.Handoff.DisplayName).ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (Exception)
                {
                    mHandoffReservations.Remove(outcome.Handoff.DisplayName);
                }
            }

            // If this database's not-yet-seen first-sent marker is this photo, its setting is
            // removed so the failed photo is not taken as first sent. Errors in settings access
            // are ignored.
            EyeSuiteImageFirstSent firstSent = FirstSentFor(databaseId);
            if (!firstSent.Seen && string.Equals(firstSent.Key, key, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    ApplicationData.Current.LocalSettings.Values.Remove(ImagesFirstSentSettingPrefix + databaseId);
                }
                catch
                {
                }
            }
            await RecordStageAsync("eyesuite-image-save-failed", "A photo's save failed after its hand-over; it is not counted as sent. Its parked copy is the Unsaved drain's to retry (same image id), never handed over again by the lane. key=" + key + " imageId=" + outcome.ImageId.ToString() + " reason=" + reason.ToString() + " state=" + failure.State.ToString() + " failuresInARow=" + failures.ToString(CultureInfo.InvariantCulture) + " eyeMissing=" + outcome.EyeMissing.ToString() + " status=" + SafeText(outcome.StatusMessage, MaxManualStates) + " detail=" + SafeText(outcome.Detail, 400)).ConfigureAwait(continueOnCapturedContext: false);
        }

        // Retry reports only matter for images the ledger tracks; others are dropped.
        while (mUnsavedRetryReports.TryDequeue(out var report))
        {
            EyeSuiteImageSaveFailure? tracked = mLedger == null ? null : EyeSuiteImageSaveFailures.GetByImage(mLedger, report.ImageId);
            if (tracked == null)
            {
                continue;
            }
            // A saved retry removes the ledger entry by image id and clears the in-a-row count
            // under the tracked photo key.
            if (report.Saved)
            {
                EyeSuiteImageSaveFailures.ForgetImage(mLedger, report.ImageId);
                mImageSaveFailuresInARow.Remove(tracked.PhotoKey);
                ledgerChanged = true;
                await RecordStageAsync("eyesuite-image-save-retried-saved", "The Unsaved drain saved a failed photo's parked copy (same image id): it is sent. key=" + tracked.PhotoKey + " imageId=" + report.ImageId.ToString()).ConfigureAwait(continueOnCapturedContext: false);
                continue;
            }
            // Only a final refusal on an entry not yet in NeedsPerson changes state, so repeated
            // refusals do not record again.
            if (!report.RefusedForGood || tracked.NeedsPerson)
            {
                continue;
            }
            EyeSuiteImageSaveFailures.Update(mLedger, tracked, EyeSuiteImageSaveState.NeedsPerson, EyeSuiteImageSaveFailureReason.ServerRefused);
            ledgerChanged = true;
            await RecordStageAsync("eyesuite-image-save-needs-person", "The Unsaved drain was refused for good on a failed photo's parked copy; it needs a person (Send now). key=" + tracked.PhotoKey + " imageId=" + report.ImageId.ToString() + " httpStatus=" + report.HttpStatus.ToString(CultureInfo.InvariantCulture)).ConfigureAwait(continueOnCapturedContext: false);
        }

        // The dirty flag leaves persisting the ledger to other code; TouchSnapshot runs once after
        // both queues.
        if (ledgerChanged)
        {
            mLedgerDirty = true;
            TouchSnapshot();
        }
    }

    /// <summary>
    /// Holds the unit with a CloudSlow note and counts slow events atomically, since the count is
    /// shared. The result is always Failed.
    /// </summary>
    private async Task<SendOutcome> NoteCloudSlowAsync(string key, string stage, string detail)
    {
        HoldAfterFailure(key, EyeSuiteUnitNoteKind.CloudSlow);
        long slowSoFar = Interlocked.Increment(ref mCloudSlowCount);
        await RecordThrottledStageAsync(stage, detail + " slowSoFar=" + slowSoFar.ToString(CultureInfo.InvariantCulture)).ConfigureAwait(continueOnCapturedContext: false);
        return SendOutcome.Failed;
    }

    /// <summary>
    /// Returns -1 when there is no Working folder or the listing fails for a reason other than this
    /// token's cancellation. Otherwise it counts files that IsOtherRecentWorkingFile accepts, given
    /// whether the name carries the marker and when the file was created.
    /// </summary>
    private static async Task<int> CountOtherRecentWorkingFilesAsync(CancellationToken ct)
    {
        StorageFolder? storageFolder = App.aWorkingFolder;
        if (storageFolder == null)
        {
            return -1;
        }
        try
        {
            // The guard's limit here is twice MaxWorkingListing.
            IReadOnlyList<StorageFile> files = await GuardAsync(storageFolder.GetFilesAsync(), EyeSuiteHistoryDrip.MaxWorkingListing + EyeSuiteHistoryDrip.MaxWorkingListing, ct, "working listing").ConfigureAwait(continueOnCapturedContext: false);
            // One instant is taken so every file is judged against the same time.
            DateTimeOffset now = DateTimeOffset.UtcNow;
            int count = 0;
            foreach (StorageFile item in files)
            {
                if (EyeSuiteHistoryDrip.IsOtherRecentWorkingFile(ConnectorHandoffRegistry.HasMarker(WorkingFileKey.Of(item.Name), WorkingNameMarker), item.DateCreated, now))
                {
                    count++;
                }
            }
            return count;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception)
        {
            return -1;
        }
    }

    /// <summary>
    /// Pushes the next database attempt forward by DatabaseRetryAfterFailure. A client reporting
    /// itself broken is disposed here, so later code does not keep using it.
    /// </summary>
    private async Task NoteDatabaseFailureAsync(Exception ex, string phase, EyeSuiteConnectionSettings settings)
    {
        mNextDatabaseAttemptUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks + DatabaseRetryAfterFailure.Ticks;
        if (mClient != null && mClient.IsBroken)
        {
            DisposeClient();
        }
        EyeSuiteConnectionProblem problem = EyeSuiteConnectionAdvice.Classify(ex, false);
        // The stage name carries the phase, for example phase "open" gives
        // "eyesuite-database-open-failed"; the message is cut to 300 characters.
        await SetFailureAsync(EyeSuiteConnectionAdvice.StateOf(problem), "eyesuite-database-" + phase + "-failed", "problem=" + problem.ToString() + " server=" + settings.Describe() + " exceptionType=" + ex.GetType().Name + " message=" + SafeText(ex.Message, 300)).ConfigureAwait(continueOnCapturedContext: false);
    }

    private async Task HoldHandoffsForOfficeAsync()
    {
        int held = 0;
        // Takes a copy of the keys before looping. Each reserved display name still in the
        // registry is discarded there and counted.
        foreach (string displayName in mHandoffReservations.Keys.ToList())
        {
            if (ConnectorHandoffRegistry.Has(displayName))
            {
                ConnectorHandoffRegistry.Discard(displayName);
                held++;
            }
        }
        // Records only when at least one hand-over was held, and throttled, since this can run
        // repeatedly while the office differs.
        if (held > 0)
        {
            await RecordThrottledStageAsync("eyesuite-handoffs-held-for-office", "EyeSuite printouts waiting in Working are held while the sign-in's office is not the Options office. count=" + held.ToString(CultureInfo.InvariantCulture)).ConfigureAwait(continueOnCapturedContext: false);
        }
    }
}
}
