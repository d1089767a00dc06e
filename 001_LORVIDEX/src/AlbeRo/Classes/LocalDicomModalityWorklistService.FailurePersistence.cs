/*
 * Records a failed worklist sync for a location: the cache is rewritten with preserved entries, a
 * diagnostic is logged, and a failed result is built from state read back afterwards.
 */
using System;
using System.Threading.Tasks;

namespace AlbeRo.Classes;

internal sealed partial class LocalDicomModalityWorklistService
{
    private async Task<LocalDicomModalityWorklistSyncResult> PersistFailurePreservingExistingCacheAsync(
        string activeLocationId,
        LocalDicomModalityWorklistSyncState currentState,
        string sourceMode,
        string sourceDetail,
        string attemptUtc,
        string failureDetail,
        Exception? ex)
    {
        var preservedEntries = await GetFailurePreservedEntriesAsync(activeLocationId, currentState).ConfigureAwait(false);
        // Previous success and clear times carry over from currentState, so only the attempt time,
        // failure detail and status change; source mode falls back to the hub default when
        // NormalizeText yields null.
        await _store.ReplaceEntriesAsync(
            activeLocationId,
            NormalizeText(sourceMode) ?? "unified-authoritative-hub",
            sourceDetail,
            preservedEntries,
            attemptUtc,
            currentState?.LastSuccessUtc,
            failureDetail,
            "failed",
            currentState?.LastClearedUtc).ConfigureAwait(false);

        // Re-read after the write so EntryCount reports what the store holds.
        var syncState = await _store.GetSyncStateAsync().ConfigureAwait(false);
        await App.AppendSupportDiagnosticAsync(
            "DicomMwl",
            $"stage=sync-failed detail={SanitizeDiagnosticDetail(failureDetail)} preservedEntryCount={preservedEntries?.Count ?? 0}",
            ex).ConfigureAwait(false);

        return new LocalDicomModalityWorklistSyncResult
        {
            Attempted = true,
            Succeeded = false,
            FailureDetail = failureDetail,
            EntryCount = syncState?.CachedEntryCount ?? 0,
            SyncState = syncState
        };
    }
}
