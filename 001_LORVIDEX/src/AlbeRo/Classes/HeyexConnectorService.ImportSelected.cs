/*
 * Imports a caller-chosen list of series ids. First it checks the settings, sign-in, the working
 * folder, the resolved root and a poll slot. Then, for each sid, it takes a fresh look at the
 * index and ledger under mStateLock and skips rows that are missing, not convertible or already
 * converted with an unchanged stamp. The remaining sids go through ConvertOneAsync, and each
 * result is sent both to the progress callback and to the summary. HandleStoreTimeoutAsync counts
 * store timeouts per sid for non-manual rounds and records a Failed ledger decision once the
 * settle policy gives up. UpdateHistoryBacklogHoldAsync decides whether history conversion waits
 * on the Working backlog.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using LORVIDEX;
using LORVIDEX.Core;
using LORVIDEX.Core.Heidelberg;
using LORVIDEX.Core.Ingest;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The on-device half of the Heidelberg HEYEX connector. Converts the series HEYEX lists
    /// and hands them on for upload, holding older history while uploads in Working back up.
    /// </summary>
    public sealed partial class HeyexConnectorService
    {
        /// <summary>
        /// Returns true while history conversion is held because the Working history backlog is
        /// measured against the refreshed cap; the gate object keeps the held flag between calls.
        /// </summary>
        private async Task<bool> UpdateHistoryBacklogHoldAsync()
        {
            int cap = RefreshHistoryBacklogCap();
            int backlog = CaptureMgr.WorkingHistoryBacklog;
            // The previous flag is read before Update so that a change can be detected; the stage
            // record is only written when the hold starts or ends, not on every call.
            bool wasHeld = mHistoryBacklogGate.IsHeld;
            bool held = mHistoryBacklogGate.Update(backlog, cap);
            if (held != wasHeld)
            {
                await RecordStageAsync(held ? "heyex-history-held-for-uploads" : "heyex-history-resumed",
                    (held ? "Older HEYEX scans wait: history waiting for upload in Working reached the cap. "
                     : "Uploads caught up; HEYEX history converts again. ")
                    + "workingHistoryBacklog=" + backlog.ToString(CultureInfo.InvariantCulture)
                    + " cap=" + cap.ToString(CultureInfo.InvariantCulture)
                    + " resumeAt=" + HistoryBacklogGate.ResumeAt(cap).ToString(CultureInfo.InvariantCulture));
            }

            if (held)
            {
                // While history is held, ask Working for a backlog pass at most once a minute,
                // and only while signed in and the tenant is active or stale.
                long nowTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                // Throttles the pass request by comparing against the last stored request time.
                // For example, a held call 59 seconds after the last request is skipped, and one
                // 60 seconds after it goes through.
                if (nowTicks - Interlocked.Read(ref mHistoryHeldPassRequestUtcTicks) >= TimeSpan.TicksPerMinute
                    && StorageMgr.CheckIfAuthenticated())
                {
                    // Only these two tenant statuses trigger a pass; any other status leaves
                    // history held without asking Working.
                    if (App.aTenantStatus == TenantStatus.Production
                        || App.aTenantStatus == TenantStatus.Preprod)
                    {
                        // The request time is stored before the pass starts, so the throttle
                        // counts from the request and not from when the pass finishes.
                        Interlocked.Exchange(ref mHistoryHeldPassRequestUtcTicks, nowTicks);
                        // The task is started and discarded: this method does not wait for the
                        // pass, and the held result is returned at once.
                        _ = Task.Run(() => CaptureMgr.RequestWorkingFolderPassAsync());
                    }
                }
            }
            return held;
        }

        /// <summary>
        /// In a manual round the attempt stays 1 and mPending is left untouched, so a manual
        /// timeout never reaches the give-up branch and only marks the sid as held.
        /// </summary>
        private async Task HandleStoreTimeoutAsync(HeyexSeriesIndexEntry entry, HeyexFileStamp stamp, DateTime nowUtc, HeyexStoreTimeoutException ex, bool manual)
        {
            int attempt = 1;
            if (!manual)
            {
                PendingSeries pending;
                // The first timeout for a sid creates its pending record, with the first-seen time
                // set to this round's clock.
                if (!mPending.TryGetValue(entry.Sid, out pending))
                {
                    pending = new PendingSeries { FirstSeenUtc = nowUtc };
                    mPending[entry.Sid] = pending;
                }
                pending.StoreTimeouts++;
                pending.PreviousSize = stamp.SizeBytes;
                // Pushes the next read of this series back by InUseRetryInterval and keeps the
                // size seen now for later comparison.
                pending.NextReadAttemptUtc = nowUtc + InUseRetryInterval;
                // The attempt number is the running timeout count for this sid; on the third
                // timeout, for example, attempt is 3, and that value goes to both the log and the
                // give-up check.
                attempt = pending.StoreTimeouts;
            }
            LogStoreTimeout(ex, entry.Sid, attempt);
            if (!manual && HeyexSettlePolicy.GiveUpAfterStoreTimeouts(attempt))
            {
                // Giving up drops the sid from the pending and held maps and writes a Failed
                // ledger row whose reason names the exception type, such as "stage:" followed by
                // that type name.
                mPending.Remove(entry.Sid);
                HeyexSettleState removed;
                mHeldNow.TryRemove(entry.Sid, out removed);
                // The ledger is also read under mStateLock by the import loop, so the write takes
                // the same lock.
                lock (mStateLock)
                {
                    RecordLedgerDecision(
                        entry.Sid,
                        stamp.SizeBytes,
                        stamp.LastWriteUtcTicks,
                        null,
                        HeyexLedgerOutcome.Failed,
                        "stage:" + ex.GetType().Name,
                        DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                }
            }
            else
            {
                // Otherwise the sid stays visible as held because the share is in use, and it will
                // be tried again later.
                mHeldNow[entry.Sid] = HeyexSettleState.InUseByHeyex;
            }
            // The failure state is set on both branches, whether the series was given up or is
            // only waiting.
            await SetFailureAsync(
                ShareNotAnsweringState,
                "heyex-store-timeout",
                "phase=convert sid=" + entry.Sid.ToString(CultureInfo.InvariantCulture)
                + " what=" + ex.What
                + " attempt=" + attempt.ToString(CultureInfo.InvariantCulture),
                true);
        }

        /// <summary>
        /// Returns a per-sid summary; progress gets one outcome per sid through Report. When
        /// reimport is true, a row that was already converted is imported again even if its stamp
        /// is unchanged.
        /// </summary>
        public async Task<HeyexImportSummary> ImportSelectedAsync(IReadOnlyList<int> sids, string indexGeneration, IProgress<HeyexImportOutcome> progress, bool reimport)
        {
            HeyexImportSummary summary = new HeyexImportSummary();
            // An empty or null list counts as success and clears WorkSection without taking the
            // poll slot.
            if (sids == null || sids.Count == 0)
            {
                summary.Ok = true;
                App.WorkSection = string.Empty;
                return summary;
            }
            // Each precondition failure returns with only a failure sentence set, before any
            // folder or state work.
            if (!App.aAutoSave)
            {
                summary.FailureSentence = "Importing needs AutoSave turned on in DradeZa settings.";
                return summary;
            }
            if (!StorageMgr.CheckIfAuthenticated())
            {
                summary.FailureSentence = "Sign in to DradeZa first, then import.";
                return summary;
            }
            if (App.aWorkingFolder == null)
            {
                summary.FailureSentence = "DradeZa's working folder is not ready yet. Try again in a moment.";
                return summary;
            }

            RootResolution root = await ResolveRootAsync(CancellationToken.None);
            if (!root.Ok)
            {
                summary.FailureSentence = root.FailureSentence;
                return summary;
            }

            // The outer try starts only once the slot is held, so the final persist and ExitManual
            // run only for rounds that got the slot.
            if (!await WaitForPollSlotAsync())
            {
                summary.FailureSentence = "The HEYEX watcher is busy right now. Try again in a minute.";
                return summary;
            }

            try
            {
                try
                {
                    await EnsureStateLoadedAsync();

                    // The root resolved now must match the one the loaded state was built from,
                    // compared without regard to case; otherwise the listed rows may belong to
                    // another folder.
                    if (!string.Equals(mAppliedRootPath, root.Layout.Granted.Path, StringComparison.OrdinalIgnoreCase))
                    {
                        summary.FailureSentence = "The HEYEX folder changed. Press Refresh list, then import.";
                        return summary;
                    }

                    string currentGeneration;
                    lock (mStateLock)
                    {
                        currentGeneration = mIndex == null ? null : mIndex.Generation;
                    }

                    // A null generation from the caller skips this check; any other value must
                    // match the current index generation exactly.
                    if (indexGeneration != null && !string.Equals(indexGeneration, currentGeneration, StringComparison.Ordinal))
                    {
                        summary.FailureSentence = "HEYEX's list was read again from a different HEYEX folder since these rows were shown. Tick the scans again, then import.";
                        return summary;
                    }

                    // The ledger store kind is set up and the layout is stored before the loop, so
                    // that conversions below use this root.
                    await EnsureLedgerStoreKindAsync(root.Layout);
                    mCurrentLayout = root.Layout;

                    foreach (int sid in sids)
                    {
                        // Settings are checked again for each sid, so a sign-out partway through
                        // stops the rest; sids already reported stay in the summary.
                        if (!App.aAutoSave || !StorageMgr.CheckIfAuthenticated() || App.aWorkingFolder == null)
                        {
                            summary.FailureSentence = "Importing stopped: AutoSave went off or DradeZa signed out.";
                            return summary;
                        }

                        // Re-validate per scan (a scan may have stopped being ready).
                        HeyexSeriesIndexEntry entry = null;
                        HeyexLedgerRow ledgerRow = null;
                        bool hasLedgerRow = false;
                        // The index entry and ledger row are copied under the lock; the checks
                        // after it work on these copies.
                        lock (mStateLock)
                        {
                            HeyexSeriesIndexEntry found;
                            if (mIndex.TryGet(sid, out found))
                            {
                                entry = found;
                                HeyexLedgerRow row;
                                if (mLedger.TryGet(sid, out row))
                                {
                                    ledgerRow = row;
                                    hasLedgerRow = true;
                                }
                            }
                        }

                        if (entry == null)
                        {
                            Report(progress, summary, sid, HeyexImportResult.NotFound, "no longer in HEYEX's list (press Refresh list)");
                            continue;
                        }

                        if (!entry.IsConvertible)
                        {
                            Report(progress, summary, sid, HeyexImportResult.Skipped, HeyexBrowse.ReasonText(HeyexCursorPolicy.SkipReasonFor(entry)));
                            continue;
                        }

                        // Already in DradeZa unless the caller forces a re-add
                        // or the HEYEX files changed since.
                        if (hasLedgerRow && ledgerRow.Outcome == HeyexLedgerOutcome.Converted && !reimport
                            && !ledgerRow.StampChanged(entry.SdbSizeBytes, entry.SdbLastWriteUtcTicks))
                        {
                            Report(progress, summary, sid, HeyexImportResult.AlreadyImported, "in DradeZa");
                            continue;
                        }

                        // The folder is looked up again because it may have been deleted or moved
                        // since the list was read.
                        StorageFolder folder = await TryGetSeriesFolderAsync(entry, root.Layout, CancellationToken.None);
                        if (folder == null)
                        {
                            // Gone since it was listed.
                            RecordSkip(entry, "noFolder", DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                            // The message depends on whether the entry came from the ImagePool or
                            // from a patient folder.
                            Report(
                                progress,
                                summary,
                                sid,
                                HeyexImportResult.NotFound,
                                entry.IsImagePool ? "folder " + entry.FolderName + " is no longer in the ImagePool (deleted in HEYEX?)" : "patient folder " + entry.FolderName + " is not under 'patients' (archived?)");
                            continue;
                        }

                        // Marks the start of this conversion; only ledger rows stamped at or after
                        // this time count as this round's answer.
                        long startedUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                        Exception failure = null;
                        try
                        {
                            await ConvertOneAsync(folder, entry, false, ManualGeneration, true, CancellationToken.None);
                        }
                        catch (Exception inUse) when (HeyexSettlePolicy.IsInUseByAnotherProcess(inUse.HResult))
                        {
                            // Still being written: surface as held, retry later.
                            mHeldNow[entry.Sid] = HeyexSettleState.InUseByHeyex;
                            // A sharing violation means the files are still being written, so the
                            // sid is marked held rather than failed.
                            Report(progress, summary, sid, HeyexImportResult.Held, StillWritingSentence);
                            continue;
                        }
                        catch (HeyexStoreTimeoutException)
                        {
                            // Share stopped answering: transient, reported as held.
                            Report(progress, summary, sid, HeyexImportResult.Held, ShareNotAnsweringSentence);
                            continue;
                        }
                        catch (Exception x)
                        {
                            // Any other exception is kept so it can be finished and reported after
                            // the try block.
                            failure = x;
                        }

                        if (failure != null)
                        {
                            // After the failure is recorded, the sid is removed from pending so
                            // that no timed retry picks it up.
                            await FinishAtClockAsync(entry, folder, failure);
                            mPending.Remove(entry.Sid);
                            await SetFailureAsync(
                                "copy failed",
                                "heyex-copy-failed",
                                "phase=import-selected sid=" + entry.Sid.ToString(CultureInfo.InvariantCulture)
                                + " exceptionType=" + failure.GetType().Name
                                + " hresult=0x" + failure.HResult.ToString("X8", CultureInfo.InvariantCulture),
                                true);
                            Report(progress, summary, sid, HeyexImportResult.Failed,
                                IsAccessDenied(failure)
                                    ? "failed: no permission to read the HEYEX folder (choose it again)"
                                    : "failed while saving (send support log if it repeats)");
                            continue;
                        }

                        // The round may have ended by failing or skipping; report what the ledger says.
                        HeyexLedgerRow after;
                        bool answered;
                        lock (mStateLock)
                        {
                            // A ledger row older than the start time comes from an earlier round.
                            // For example, a row stamped before startedUtcTicks leaves answered
                            // false, and the sid is reported as held.
                            answered = mLedger.TryGet(sid, out after) && after.UtcTicks >= startedUtcTicks;
                        }

                        if (!answered)
                        {
                            // No fresh ledger row: held, not missing.
                            Report(progress, summary, sid, HeyexImportResult.Held, StillWritingSentence);
                        }
                        else if (after.Outcome == HeyexLedgerOutcome.Converted)
                        {
                            Report(progress, summary, sid, HeyexImportResult.Imported, "in DradeZa");
                        }
                        else if (after.Outcome == HeyexLedgerOutcome.Failed)
                        {
                            Report(progress, summary, sid, HeyexImportResult.Failed, "failed while saving");
                        }
                        else
                        {
                            // Any other outcome is treated as a skip, and the ledger's stored
                            // reason is shown as text.
                            Report(progress, summary, sid, HeyexImportResult.Skipped, HeyexBrowse.ReasonText(after.Reason));
                        }
                    }

                    // Ok is set only after every sid has been reported; an early return inside the
                    // loop leaves it unset.
                    summary.Ok = true;
                    App.WorkSection = string.Empty;
                    return summary;
                }
                catch (Exception x)
                {
                    summary.Ok = false;
                    // The exception message is passed through SafeDiagnosticText with a limit of
                    // 160 for the user sentence and 200 for the stage record.
                    summary.FailureSentence = "The import stopped: " + SafeDiagnosticText(x.Message, 160) + " (" + x.GetType().Name + ")";
                    await RecordStageAsync("heyex-import-selected", "ok=false exception=" + x.GetType().Name + " message=" + SafeDiagnosticText(x.Message, 200));
                    return summary;
                }
            }
            finally
            {
                try
                {
                    // Errors from the final persist are swallowed so that ExitManual below still
                    // runs and the manual round always ends.
                    await PersistStateIfDirtyAsync(true);
                }
                catch
                {
                    // Best-effort final persist.
                }

                ExitManual();
            }
        }
    }
}
