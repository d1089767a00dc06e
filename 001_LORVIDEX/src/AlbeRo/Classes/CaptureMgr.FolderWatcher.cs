/*
 * Runs the watched Working folder side of capture intake: it settles each arriving file by type,
 * processes it, passes it through an unsent-image gate, hands it to the connector or sets it
 * aside, and schedules later retries. Per-capture save claims, kept in a locked dictionary with
 * increasing tokens and an expiry, stop two savers from writing one capture at once. A shared
 * retry book (sWorkingRetry) drives one cancellable timed wake, and a generation counter marks
 * older wakes as replaced. Self-heal checks look for stale Working files, and telemetry for throws
 * and retries is rate-limited and capped by Interlocked counters.
 */
using BitMiracle.LibTiff.Classic;
using CSJ2K;
using AlbeRo.Entities;
using AlbeRo.Models;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Search;
using Windows.Storage.Streams;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;

namespace AlbeRo.Classes
{
    public static partial class CaptureMgr
    {
        #region Image Save Claims
        /// <summary>
        /// Claims the right to save this capture. Returns a token (non-zero) when the
        /// claim is taken — the caller then saves and must Release — or 0 when another
        /// live claim on the same capture is held and has not yet expired.
        /// </summary>
        internal static long TryClaimSave(Guid imageId)
        {
            // The time is read once, before the lock, so the expiry test and the new claim's start
            // use the same instant. A claim taken at time t blocks others until now minus t
            // reaches SaveClaimExpiry; after that a new claimant replaces it.
            DateTimeOffset now = DateTimeOffset.UtcNow;
            lock (sSaveClaimsLock)
            {
                if (sSaveClaims.TryGetValue(imageId, out SaveClaim existing) && now - existing.SinceUtc < SaveClaimExpiry)
                {
                    return 0;
                }

                // The pre-increment under the lock gives every claim its own token. A holder whose
                // claim expired and was replaced keeps its older token, so its later ReleaseSave
                // or RenewSaveClaim finds a mismatch and does nothing.
                long token = ++sSaveClaimTokens;
                sSaveClaims[imageId] = new SaveClaim { SinceUtc = now, Token = token };
                return token;
            }
        }

        internal static void ReleaseSave(Guid imageId, long token)
        {
            lock (sSaveClaimsLock)
            {
                // Only the holder of the current token removes the entry, so a late release from a
                // replaced claimant cannot free a claim that someone else now holds.
                if (sSaveClaims.TryGetValue(imageId, out SaveClaim existing) && existing.Token == token)
                {
                    sSaveClaims.Remove(imageId);
                }
            }
        }

        /// <summary>
        /// Takes the save claim on a capture unconditionally, replacing any claim
        /// already held, and returns the new token.
        /// </summary>
        private static long ClaimFreshSave(Guid imageId)
        {
            // No expiry check here: any live claim is overwritten, and its holder's token goes
            // stale from this point.
            lock (sSaveClaimsLock)
            {
                long token = ++sSaveClaimTokens;
                sSaveClaims[imageId] = new SaveClaim { SinceUtc = DateTimeOffset.UtcNow, Token = token };
                return token;
            }
        }

        private static void RenewSaveClaim(Guid imageId, long token)
        {
            lock (sSaveClaimsLock)
            {
                // Renewal restarts the expiry clock only for the current token holder, so a long
                // save can keep its claim while a replaced holder cannot extend a claim it no
                // longer has.
                if (sSaveClaims.TryGetValue(imageId, out SaveClaim existing) && existing.Token == token)
                {
                    existing.SinceUtc = DateTimeOffset.UtcNow;
                }
            }
        }
        #endregion

        #region Unsent Image Retry Ceiling
        /// <summary>
        /// Records a failed retry of a capture the connector never handed off and
        /// returns whether the retry-ceiling marker accepted it.
        /// </summary>
        private static async Task<bool> TryMarkUnsentSaveTwiceAsync(Guid imageId, string workingName)
        {
            // A false result and a throw from the marker both end as false, so the caller sees one
            // outcome: the mark was not accepted.
            try
            {
                if (await LocalDicomIndexStore.Instance.TryMarkUnsentSaveAsync(imageId, workingName))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                // A null working name is logged as an empty string so the property dictionary
                // never carries a null value.
                App.LogTelemetry("Unsent retry-ceiling marker threw, deferring capture", ex, new Dictionary<string, string>
                    {
                        { "imageId", imageId.ToString() },
                        { "sourceName", workingName ?? string.Empty }
                    }, LogSeverityLevel.Error);
            }
            return false;
        }

        /// <summary>
        /// Identifies a capture arrival by its name and creation stamp, so a new
        /// capture under the same name never shares the retry count of an older one.
        /// </summary>
        private static string UnsentRetryKey(StorageFile workingFile)
        {
            // With no file or a blank name there is nothing to key on, so null is returned and the
            // caller passes that null on to the gate.
            if (workingFile == null || string.IsNullOrWhiteSpace(workingFile.Name))
            {
                return null;
            }

            // The creation ticks are written with the invariant culture so the key stays the same
            // on any locale; a file named a.jpg whose creation UtcTicks are 100 gives the key
            // "a.jpg|100".
            return workingFile.Name + "|" + workingFile.DateCreated.UtcTicks.ToString(CultureInfo.InvariantCulture);
        }

        private static async Task<bool> PassUnsentImageGateAsync(StorageFile workingFile, string retryKey)
        {
            // When the gate refuses this pass, a retry wake is armed so the file gets another try
            // later and is not left waiting for the next folder event.
            bool allowRetry = await ClaimOrKeepUnsentImageAsync(retryKey, workingFile);
            if (!allowRetry)
            {
                ArmWorkingRetryWake();
            }

            return allowRetry;
        }
        #endregion

        #region Folder Watcher
        public static async Task RefreshWatchProcess()
        {
            try
            {
                // The checks short-circuit in order (scanning enabled, non-interactive auth,
                // database file, tenant), so once one fails the later checks and their popups do
                // not run.
                if (!CheckScanningEnabledAndShowPopup()
                    || !CheckAuthAndShowPopup(interactive: false)
                    || !CheckForValidDbFileAndShowPopup("RefreshWatchProcess")
                    || !CheckIfTenantSelected(false))
                {
                    // Any failed precondition stops both the folder watcher and the ping timer, so
                    // no pass runs against a state the checks rejected.
                    StopWatchingFolder();
                    StopPingFolderTimer();
                    return;
                }

                await InicializeFolderWatcherAsync();
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so a caller that refreshes on an event is
                // not broken by a failed start.
                App.LogTelemetry("CaptureMgr.RefreshWatchProcess threw", ex);
            }
        }

        /// <summary>
        /// Reports a throw that escaped a working pass, rate-limited and capped per session,
        /// naming the file that was being tried and, for a paced retry, its backoff state.
        /// </summary>
        private static void ReportWorkingPassThrew(
            VisitedHistoryFile tried,
            LORVIDEX.Core.Ingest.WorkingRetryStep step,
            Exception thrown)
        {
            try
            {
                // Every throw is counted here, including the ones that the rate limit and the cap
                // below keep out of telemetry.
                Interlocked.Increment(ref sWorkingPassThrows);

                DateTimeOffset now = WorkingRetryNow();

                // A step that exists and was not kept on purpose means the file is on a paced
                // backoff; any other throw counts as unpaced.
                bool paced = step != null && !step.KeptOnPurpose;

                long lastUnpacedReportTicks = Interlocked.Read(ref sLastUnpacedThrowReportTicks);
                // Zero ticks mean no unpaced throw has been reported yet this session, which is
                // passed on as a null last-report time.
                DateTimeOffset? lastUnpacedReportUtc = lastUnpacedReportTicks == 0
                    ? null
                    : new DateTimeOffset(lastUnpacedReportTicks, TimeSpan.Zero);

                // ReportThrow decides from the step and the last unpaced report time whether this
                // throw is worth reporting now; a null exception is never reported.
                if (thrown != null
                    && LORVIDEX.Core.Ingest.WorkingRetryBook.ReportThrow(step, lastUnpacedReportUtc, now))
                {
                    // Only an unpaced throw moves the unpaced report mark.
                    if (!paced)
                    {
                        // Paced throws have their own schedule in the step, so only unpaced
                        // reports move the shared mark that rate-limits the next unpaced report.
                        Interlocked.Exchange(ref sLastUnpacedThrowReportTicks, now.UtcTicks);
                    }

                    // The ordinal keeps rising past the cap, so once MaxWorkingRetryReports is
                    // exceeded, later throws pass the rate limit but log nothing.
                    int ordinal = Interlocked.Increment(ref sWorkingPassThrowReports);
                    if (ordinal <= MaxWorkingRetryReports)
                    {
                        var properties = new Dictionary<string, string>
                        {
                            { "exceptionType", thrown.GetType().FullName },
                            {
                                "hresult",
                                string.Format(CultureInfo.InvariantCulture, "0x{0:X8}", thrown.HResult)
                            },
                            {
                                "report",
                                ordinal.ToString(CultureInfo.InvariantCulture) + " of at most "
                                + MaxWorkingRetryReports.ToString(CultureInfo.InvariantCulture) + " this session"
                            }
                        };

                        if (tried != null)
                        {
                            properties["file"] = tried.Name;
                            properties["path"] = tried.Path;

                            // Same derivation as the per-file retry line, so the two lines that
                            // speak about one file always name one origin.
                            properties["folder"] = GetWorkingFolderOriginPath(Path.GetFileNameWithoutExtension(tried.Name).ToUpper()) ?? string.Empty;
                            // The arrival ticks are written in round-trip ("o") format, so two
                            // arrivals under one name can be told apart in the logs.
                            properties["arrivedUtc"] = new DateTime(tried.ArrivedUtcTicks, DateTimeKind.Utc).ToString("o", CultureInfo.InvariantCulture);
                        }

                        if (paced)
                        {
                            properties["failedTries"] = step.Failures.ToString(CultureInfo.InvariantCulture);
                            // This is the rounded seconds until the next paced try: 12.6 seconds
                            // away is logged as 13, and an overdue try gives a negative number.
                            properties["nextTryInS"] = ((long)System.Math.Round((step.NextTryUtc - now).TotalSeconds))
                                .ToString(CultureInfo.InvariantCulture);
                        }

                        App.LogTelemetry("Working pass threw", thrown, properties);
                        // The diagnostic line is written even when no file was being tried, and
                        // names that case explicitly instead of leaving the file blank.
                        AppendCapturePipelineDiagnosticAsync(
                            "working-pass-threw",
                            string.Format(
                                "A try of a Working file threw. file={0} exceptionType={1} hresult=0x{2:X8} message={3}",
                                tried == null ? "(none: before a file)" : tried.Name,
                                thrown.GetType().Name,
                                thrown.HResult,
                                thrown.Message));
                    }
                }
            }
            catch
            {
                // Observability only. A second failure here must never take down the
                // thread that reports.
            }
        }

        private static void NoteHistoryTryThrew(VisitedHistoryFile tried, bool kept)
        {
            try
            {
                // Without a file there is no key or arrival to record against, so the throw is not
                // noted in the history book.
                if (tried == null)
                {
                    return;
                }

                DateTimeOffset now = DateTimeOffset.UtcNow;
                // A deliberate keep is recorded as kept, not as a failure, so it never adds to the
                // count that can mark a file as stuck.
                if (kept)
                {
                    sHistoryFiles.NoteKept(tried.Key, tried.ArrivedUtcTicks, now);
                }
                else if (sHistoryFiles.NoteTryThrew(tried.Key, tried.ArrivedUtcTicks, now))
                {
                    // NoteTryThrew returning true is the signal to report this arrival as stuck.
                    ReportHistoryFileStuck(tried);
                }
            }
            catch
            {
                // Bookkeeping only.
            }
        }

        /// <summary>
        /// Records a Working file a deferral is keeping back, optionally until a given
        /// wall-clock time, translated onto the retry book's clock.
        /// </summary>
        private static void NoteWorkingFileKept(StorageFile workingFile, DateTimeOffset? untilUtc, bool failing = false)
        {
            VisitedHistoryFile file = VisitedHistoryFile.Of(workingFile);
            if (file == null)
            {
                return;
            }

            // The promised time is moved from wall-clock time onto the retry book's clock by
            // keeping its offset from now: a promise 30 seconds after UtcNow becomes
            // WorkingRetryNow() plus 30 seconds. A null untilUtc records a keep with no promised
            // time.
            DateTimeOffset? promiseUtc = untilUtc == null
                ? null
                : WorkingRetryNow() + (untilUtc.Value - DateTimeOffset.UtcNow);

            sWorkingRetry.NoteKept(file.Key, promiseUtc, failing);
        }

        private static void ArmWorkingRetryWake(bool followUp = false)
        {
            DateTimeOffset now = WorkingRetryNow();

            // The retry book gives the earliest due wake, or null when nothing is waiting.
            DateTimeOffset? due = sWorkingRetry.NextWakeUtc(now);

            // A follow-up wake is due no later than the minimum wake interval.
            if (followUp
                && (!due.HasValue || due.Value > now + LORVIDEX.Core.Ingest.WorkingRetryBook.MinWake))
            {
                due = now + LORVIDEX.Core.Ingest.WorkingRetryBook.MinWake;
            }

            // Zero stands for "no wake" in the stored due ticks, so clearing and arming can be
            // compared on one long value.
            long dueTicks = due.HasValue ? due.Value.UtcTicks : 0;
            long generation;
            CancellationToken cancel;

            lock (sWorkingRetryWakeLock)
            {
                // The wake already waiting covers an unchanged due time.
                if (dueTicks == sWorkingRetryWakeDueTicks)
                {
                    return;
                }

                sWorkingRetryWakeDueTicks = dueTicks;
                // Each re-arm gets a new generation, which is passed to the waiter together with
                // its cancellation token.
                generation = Interlocked.Increment(ref sWorkingRetryWakeGeneration);
                if (sWorkingRetryWakeCancel != null)
                {
                    // The previous wait is cancelled before its source is disposed, so only one
                    // timed wake is pending at a time.
                    sWorkingRetryWakeCancel.Cancel();
                    sWorkingRetryWakeCancel.Dispose();
                    sWorkingRetryWakeCancel = null;
                }

                // With nothing due the old wake is cleared and zero is stored, so a later request
                // with a real due time re-arms.
                if (!due.HasValue)
                {
                    return;
                }

                sWorkingRetryWakeCancel = new CancellationTokenSource();
                cancel = sWorkingRetryWakeCancel.Token;
            }

            // One extra second lands the wake just after the due time, not just before it. The
            // delay is capped at one hour, so a due time 90 minutes away first wakes after 60
            // minutes.
            TimeSpan delay = due.Value - now + TimeSpan.FromSeconds(1);
            if (delay > TimeSpan.FromHours(1))
            {
                delay = TimeSpan.FromHours(1);
            }

            Task.Run(() => WaitForWorkingRetryDueAsync(delay, generation, cancel));
        }

        private static void ReportWorkingFileRetry(VisitedHistoryFile file, LORVIDEX.Core.Ingest.WorkingRetryStep step)
        {
            // The counter rises on every call, so once it passes MaxWorkingRetryReports, retries
            // are no longer logged for the rest of the session.
            int reportNumber = Interlocked.Increment(ref sWorkingRetryReports);
            if (reportNumber > MaxWorkingRetryReports)
            {
                return;
            }

            DateTimeOffset now = WorkingRetryNow();
            const string retryEvent = "WorkingFileRetry";

            var retryProperties = new Dictionary<string, string>
            {
                { "file", file.Name },
                { "path", file.Path },

                // The arrival this retry count belongs to, beside the name: two arrivals
                // under one filename must not read as one file retrying.
                { "arrivedUtc", new DateTime(file.ArrivedUtcTicks, DateTimeKind.Utc).ToString("o", CultureInfo.InvariantCulture) },
                { "failedTries", step.Failures.ToString(CultureInfo.InvariantCulture) },

                { "nextTryInS", ((long)System.Math.Round((step.NextTryUtc - now).TotalSeconds)).ToString(CultureInfo.InvariantCulture) },

                { "backedOff", sWorkingRetry.BackedOff(now).ToString(CultureInfo.InvariantCulture) },
                {
                    "report",
                    reportNumber.ToString(CultureInfo.InvariantCulture) + " of at most "
                    + MaxWorkingRetryReports.ToString(CultureInfo.InvariantCulture) + " this session"
                }
            };

            App.LogTelemetry(retryEvent, null, retryProperties);
        }

        /// <summary>
        /// Settles and processes one Working file by its type, then hands it to the
        /// connector or sets it aside when nothing handles it.
        /// </summary>
        private static async Task ProcessWorkingFileByTypeAsync(StorageFile workingFile, WatchPassObservation passObservation)
        {
            // The stopwatch covers the whole pass, early returns and throws included, because the
            // elapsed time is recorded in the finally block.
            System.Diagnostics.Stopwatch passStopwatch = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // A null FileType becomes empty and the match is case-insensitive; extensions not
                // listed skip settling and go straight to processing.
                switch ((workingFile.FileType ?? string.Empty).ToLowerInvariant())
                {
                    case ".jpg":
                    case ".gif":
                    case ".png":
                    case ".jpeg":
                    case ".jfif":
                    case ".bmp":
                    case ".dcm":
                    case ".tiff":
                    case ".tif":
                        // An image or DICOM file still being written after 10 seconds is logged
                        // and left in place without processing, so a later pass can pick it up.
                        if (!await workingFile.WaitForWriteCompletionAsync(TimeSpan.FromSeconds(10)))
                        {
                            LogDiagnosticEventSafe("working-settle-timeout", "A file in the working folder did not finish writing within 10 seconds.", new Dictionary<string, string>
                            {
                                { "sourceName", workingFile.Name },
                                { "fileType", (workingFile.FileType ?? string.Empty).Trim().ToLowerInvariant() }
                            }, LogSeverityLevel.Warning);
                            return;
                        }
                        break;
                    case ".opt":
                    case ".xml":
                        // Option and XML companions get a shorter 5-second settle window, and on
                        // timeout they are left in place the same way.
                        if (!await workingFile.WaitForWriteCompletionAsync(TimeSpan.FromSeconds(5)))
                        {
                            LogDiagnosticEventSafe("working-settle-timeout", "A file in the working folder did not finish writing within 5 seconds.", new Dictionary<string, string>
                            {
                                { "sourceName", workingFile.Name },
                                { "fileType", (workingFile.FileType ?? string.Empty).Trim().ToLowerInvariant() }
                            }, LogSeverityLevel.Warning);
                            return;
                        }
                        break;
                    case ".pdf":
                        // PDFs get a fixed one-second pause with no write-completion check.
                        await Task.Delay(1000);
                        break;
                }

                await ProcessStabilizedFile(workingFile, passObservation);

                // When a companion still waits on images to settle, a local-only verdict is
                // recorded without awaiting and the file is not handed to the connector.
                if (LORVIDEX.Core.Ingest.WorkingFileSettleJudge.CompanionSettleOwedOnDisk(App.TenantWorkingFolderPath, workingFile.Name, workingFile.FileType, workingFile.Path))
                {
                    _ = LORVIDEX.Core.CaptureHandoff.LocalVerdictDeferralGate.RecordLocalVerdictAsync(
                        LORVIDEX.Core.CaptureHandoff.LocalVerdictDeferralGate.LocalOnlyKind.CompanionWithoutImages,
                        workingFile.Name);
                    return;
                }

                string retryKey = UnsentRetryKey(workingFile);
                bool allowRetryWork = await PassUnsentImageGateAsync(workingFile, retryKey);

                // Dispatch is tried only when the gate allowed it; the && short-circuit keeps a
                // refused file away from the connector.
                if (allowRetryWork && await ConfigService.TryDispatchFileToConnectorAsync(workingFile))
                {
                    // Clearing the retry mark is best effort: the file is already dispatched, so a
                    // failure here is ignored.
                    try { await ConfigService.TryClearUnsentRetryMarkAsync(retryKey); } catch { }

                    await TryResetImportedFallbackFromDispatchedFiles(workingFile);
                }
                else if (!IsHandledWorkingFile(workingFile))
                {
                    _ = SetAsideUnsupportedWorkingFileAsync(workingFile);
                }
            }
            catch (Exception ex)
            {
                // The null-conditional access keeps the logging from throwing again when
                // workingFile itself is null.
                App.LogTelemetry("CaptureMgr.ProcessWorkingFileByTypeAsync threw", ex, new Dictionary<string, string> { { "fileName", workingFile?.Name } });
            }
            finally
            {
                try
                {
                    LORVIDEX.Core.Ingest.SequenceStageTelemetry.RecordSeconds(LORVIDEX.Core.Ingest.SequenceStageTelemetry.WorkingFileProcessingMs, passStopwatch.ElapsedMilliseconds / 1000d);
                }
                catch { }
            }
        }

        internal static Task RequestWorkingFolderPassAsync()
        {
            return ProcessWorkingFolder();
        }

        /// <summary>
        /// Logs once when an unsupported-file gate reports that it is full.
        /// </summary>
        private static void ReportUnsupportedGateFull(LORVIDEX.Core.Diagnostics.OncePerKeyGate gate, string gateName, ref int loggedFlag)
        {
            // The full signal is taken first, then the flag is swapped to 1, so each flag lets
            // through only its first report; every gate passes in its own flag.
            if (gate.TryTakeFullSignal() && Interlocked.Exchange(ref loggedFlag, 1) == 0)
            {
                const string gateFullEvent = "WatchUnsupportedGateFull";
                var gateProperties = new Dictionary<string, string>
                {
                    { "gate", gateName },
                    { "capacity", gate.Capacity.ToString(CultureInfo.InvariantCulture) }
                };

                App.LogTelemetry(gateFullEvent, null, gateProperties);
            }
        }

        /// <summary>
        /// Checks whether the folder watcher looks dead or has left stale Working files
        /// behind, and starts a self-heal when the check says so.
        /// </summary>
        public static void NudgeWatchSelfHealIfDead()
        {
            try
            {
                if (!StorageMgr.CheckIfAuthenticated())
                {
                    return;
                }

                // The self-heal is only considered when the tenant status is 1 or 2.
                if (App.aTenantStatus != 1 && App.aTenantStatus != 2)
                {
                    return;
                }

                bool inboxWithoutGrant = ConfigService.InboxQuestionSettledThisLaunch && !DicomReceiver.HasInboxFolderGrant();
                // The inbox sweep is nudged on every call that gets this far, whatever the
                // self-heal decision turns out to be.
                NudgeInboxSweepIfDue();

                string leftoverWorkingFile = null;
                // The stale-file finder lambda fills leftoverWorkingFile through the closure, so
                // the last lambda sees a leftover name only if Decide ran the finder first;
                // otherwise it reads null.
                LORVIDEX.Core.Ingest.WatchSelfHealVerdict verdict = LORVIDEX.Core.Ingest.WatchSelfHealCheck.Decide(
                    sWorkingPassGate,
                    isWatcherWorking && InboxRoundIsHeld(),
                    IsWatchingFolder || inboxWithoutGrant,
                    () =>
                    {
                        FindStaleWorkingFiles(out string strandedWorkingFile, out leftoverWorkingFile);
                        return strandedWorkingFile;
                    },
                    WatchSelfHealAgedWorkingFileAge,
                    sLastWatchSelfHealAttemptUtc,
                    WatchSelfHealMinInterval,
                    WorkingPassGateStuckCeiling,
                    DateTimeOffset.UtcNow,
                    () => leftoverWorkingFile);

                if (verdict == null)
                {
                    return;
                }

                // The compare-exchange lets only one self-heal run at a time; this method sets the
                // flag and never clears it.
                if (Interlocked.CompareExchange(ref sWatchSelfHealRunning, 1, 0) != 0)
                {
                    return;
                }

                // The attempt time is stored before the run starts, so the minimum-interval test
                // on the next call counts from this attempt.
                sLastWatchSelfHealAttemptUtc = DateTimeOffset.UtcNow;
                // The self-heal is started without awaiting, so this check returns right away.
                RunWatchSelfHealAsync(verdict.Reason, verdict.Detail);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Finds the first supported Working file stranded past the last completed pass,
        /// and, when a leftover rescan is due, the first leftover file.
        /// </summary>
        private static void FindStaleWorkingFiles(out string stranded, out string leftover)
        {
            stranded = null;
            leftover = null;
            try
            {
                // The folder is read once into a local, so a change to the field during the scan
                // does not affect this pass.
                StorageFolder workingFolder = aWorkingFolder;
                if (workingFolder == null)
                {
                    return;
                }

                // The leftover rescan is due once LeftoverRescanInterval has passed since the last
                // leftover rescan; until then, leftover files are ignored.
                bool leftoverRescanDue = DateTimeOffset.UtcNow - sLastWorkingLeftoverRescanUtc >= LORVIDEX.Core.Ingest.WorkingRescanCheck.LeftoverRescanInterval;
                DateTime nowUtc = DateTime.UtcNow;
                DateTime lastPassCompletedUtc = sWorkingPassGate.LastPassCompletedUtc.UtcDateTime;

                foreach (string filePath in Directory.EnumerateFiles(workingFolder.Path))
                {
                    if (!LORVIDEX.Core.Ingest.IngestFileCatalog.IsSupportedExtension(Path.GetExtension(filePath)))
                    {
                        continue;
                    }

                    // Each file is judged by its creation time against the last completed pass and
                    // the aged-file threshold.
                    LORVIDEX.Core.Ingest.WorkingFileStaleness staleness = LORVIDEX.Core.Ingest.WorkingRescanCheck.Classify(
                        File.GetCreationTimeUtc(filePath), lastPassCompletedUtc, WatchSelfHealAgedWorkingFileAge, nowUtc);

                    if (staleness == LORVIDEX.Core.Ingest.WorkingFileStaleness.Stranded)
                    {
                        // The first stranded file ends the scan at once; a leftover found earlier
                        // in the loop stays in its out value.
                        stranded = Path.GetFileName(filePath);
                        return;
                    }

                    // Only the first leftover is kept, and only when a rescan is due.
                    if (staleness == LORVIDEX.Core.Ingest.WorkingFileStaleness.Leftover && leftover == null && leftoverRescanDue)
                    {
                        leftover = Path.GetFileName(filePath);
                    }
                }
            }
            catch
            {
            }
        }

        private static Task RunUiAffineStepAsync(Func<Task> step)
        {
            // The step is wrapped to return a bool so it can use the generic UI-thread runner,
            // which expects a result.
            return RunOnUiThreadAsync<bool>(async () =>
            {
                await step();
                return true;
            });
        }

        /// <summary>
        /// Returns the folder tag of a Working file name: the text between the last
        /// "_-" and the last "-_", or null when the name carries none.
        /// </summary>
        private static string ExtractWorkingFolderTag(string displayName)
        {
            if (string.IsNullOrEmpty(displayName))
            {
                return null;
            }

            // A worked case: in "IMG_-Room4-_001" the last "-_" is at index 10 and the last "_-"
            // before it is at index 3, giving the tag "Room4".
            int tagEnd = displayName.LastIndexOf("-_", StringComparison.Ordinal);
            if (tagEnd < 0)
            {
                return null;
            }

            int tagStart = displayName.LastIndexOf("_-", tagEnd, StringComparison.Ordinal);
            // The tag is null when there is no opening "_-" before the closing marker, or when
            // nothing lies between the two markers.
            if (tagStart < 0 || tagEnd <= tagStart + 2)
            {
                return null;
            }

            return displayName.Substring(tagStart + 2, tagEnd - tagStart - 2);
        }

        private static void RememberSolosFolderTag(string displayName)
        {
            string tag = ExtractWorkingFolderTag(displayName);
            // Names without a tag are not stored, so they can never match later.
            if (string.IsNullOrEmpty(tag))
            {
                return;
            }

            // The set is locked on itself, so adding and checking tags from different threads do
            // not overlap.
            lock (sSolosFolderTags)
            {
                sSolosFolderTags.Add(tag);
            }
        }

        private static bool IsRememberedSolosFolderTag(string displayName)
        {
            string tag = ExtractWorkingFolderTag(displayName);
            if (string.IsNullOrEmpty(tag))
            {
                // An untagged name is never treated as a remembered solos folder.
                return false;
            }

            lock (sSolosFolderTags)
            {
                return sSolosFolderTags.Contains(tag);
            }
        }

        private static void LogConnectorHandoffUnassigned(string connectorStagePrefix, string reason, Img img, StorageFile sourceImgFile, string originalFileName, Dictionary<string, string> extracted)
        {
            try
            {
                // Any throw from the core logger is swallowed, so logging an unassigned handoff
                // never breaks the handoff path.
                LogConnectorHandoffUnassignedCore(connectorStagePrefix, reason, img, sourceImgFile, originalFileName, extracted);
            }
            catch
            {
            }
        }
        #endregion
    }
}
