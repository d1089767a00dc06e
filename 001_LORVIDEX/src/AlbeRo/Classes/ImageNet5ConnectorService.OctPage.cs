/*
 * Converts one page of OCT dataset rows in two passes. The first pass builds a candidate for each
 * row in row order. It skips rows outside the window or without a root, identifier or file, and it
 * holds or blocks rows whose file or folder is not yet reachable. For each file it finds, it
 * records the size and last-write time. Those observations are then judged once, together, by the
 * scan policy against the shared mOctLedger, which sorts them into ready, pending, unchanged and
 * changed sets. The second pass walks the candidates in the same order and moves the row cursor
 * forward until the first blocked, held or pending row, a failed conversion, a superseded run, or
 * the conversion budget. Counters are updated through Interlocked, and the first-seen dictionary
 * for missing files is only touched under its own lock.
 */
using LORVIDEX.Core.ImageNet5;
using LORVIDEX.Core.OptosLocal;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;

namespace AlbeRo.Classes
{
    public sealed partial class ImageNet5ConnectorService
    {
        /// <summary>
        /// Walks one page of OCT rows. Each row's file is located
        /// under its root, and the files found are evaluated against
        /// the OCT ledger. Ready or changed files are then converted
        /// in row order, up to the conversion budget.
        /// </summary>
        async Task<PageOutcome> ProcessOctPageAsync(
            ImageNet5SqlReader reader,
            IReadOnlyList<OctDatasetRow> rows,
            bool isBackfill,
            OptosLocalBackfillWindow window,
            long nowLocalTicks,
            int conversionBudget,
            int generation,
            bool owedRetry,
            bool todayFirst)
        {
            // An empty or null page returns this outcome untouched, with no cursor advance and
            // zero copies.
            var outcome = new PageOutcome();

            if (rows == null || rows.Count == 0)
            {
                return outcome;
            }

            // An owed retry settles with a policy keyed by the first row's ledger key, while a
            // normal walk uses the shared scan policy. The chosen policy is also passed to
            // ConvertOneOctAsync, so evaluation and conversion use the same rules.
            var policy = owedRetry
                ? OwedSettlePolicy(LedgerKey(rows[0].OctDatasetUid))
                : mOctScanPolicy;
            // Every row gets a candidate, skipped ones included, because the second pass needs
            // each row's cursor to move past it in order.
            var candidates = new List<OctCandidate>(rows.Count);

            foreach (var row in rows)
            {
                var candidate = new OctCandidate(row);
                candidates.Add(candidate);

                // The date window only applies to normal walks. Owed retries are processed
                // whatever their scan date is.
                if (!owedRetry &&
                    !InScope(isBackfill,
                        row.MeasurementDateTime ?? row.SessionDate,
                        window, nowLocalTicks))
                {
                    candidate.Skip = true;
                    Interlocked.Increment(ref mOctSkippedWindow);
                    NoteWalkPassed(isBackfill,
                        LedgerKey(row.OctDatasetUid), "outsideWindow");
                    continue;
                }

                // Without an OCT root the row cannot be located at all, so it is counted, skipped,
                // and reported through a throttled stage message.
                if (string.IsNullOrWhiteSpace(row.OctRoot))
                {
                    candidate.Skip = true;
                    Interlocked.Increment(ref mOctSkippedNoRoot);
                    NoteWalkPassed(isBackfill,
                        LedgerKey(row.OctDatasetUid), "octNoRoot");
                    SetOctLaneState("oct root missing");

                    await RecordThrottledStageAsync(
                        "imagenet5-oct-root-missing",
                        "OCTDS rows exist but StoragePaths has no OCT DATA (Usage 5) root; rows are counted and skipped. total=" +
                        OctSkippedNoRoot.ToString(CultureInfo.InvariantCulture));
                    continue;
                }

                // No path can be built without a dataset identifier, so the row is counted as a
                // missing file.
                if (!row.DatasetIdent.HasValue)
                {
                    candidate.Skip = true;
                    Interlocked.Increment(ref mOctSkippedMissingFile);
                    NoteWalkPassed(isBackfill,
                        LedgerKey(row.OctDatasetUid), "fileMissing");
                    continue;
                }

                RootHandle root;
                string[] paths;

                if (row.IsArchived)
                {
                    root = await ResolveOctArchiveRootAsync();

                    // A null root means no archive folder has been picked. WaitsForArchiveFolder
                    // is set only for rows not yet converted, so outcome.ArchivedNoFolder counts
                    // only rows still owed a conversion.
                    if (root == null)
                    {
                        candidate.Skip = true;
                        candidate.WaitsForArchiveFolder = !IsConverted(row);
                        Interlocked.Increment(ref mOctArchivedNoFolder);
                        NoteWalkPassed(isBackfill,
                            LedgerKey(row.OctDatasetUid), "archiveFolderNotSet");

                        await RecordThrottledStageAsync(
                            "imagenet5-oct-archived-no-folder",
                            "An archived OCTDS row (Archive=1) found no OCT archive folder on the card; counted and skipped until one is picked. total=" +
                            OctArchivedNoFolderCount.ToString(CultureInfo.InvariantCulture));
                        continue;
                    }

                    // On a live walk an unopenable archive folder defers the row to the catch-up
                    // instead of stopping the page. Unlike the other skips, this one does not call
                    // NoteWalkPassed.
                    if (root.Folder == null && !isBackfill)
                    {
                        candidate.Skip = true;
                        candidate.WaitsForArchiveFolder = !IsConverted(row);
                        Interlocked.Increment(ref mOctArchivedNoFolder);

                        await RecordThrottledStageAsync(
                            "imagenet5-oct-archived-live-deferred",
                            "A live OCTDS row is archived but the OCT archive folder does not open; counted and left to the catch-up, which restarts when the folder opens again. total=" +
                            OctArchivedNoFolderCount.ToString(CultureInfo.InvariantCulture) +
                            " folder=" +
                            SafeDiagnosticText(root.DeclaredLocation, 300));
                        continue;
                    }

                    // Reached only on a backfill walk. The row is marked blocked and the first
                    // loop stops, so no later rows get candidates. The second pass advances over
                    // the rows before this one and then reports failure here.
                    if (root.Folder == null)
                    {
                        SetOctLaneState("oct archive folder missing");

                        await SetFailureAsync(
                            "oct archive folder missing",
                            "imagenet5-oct-archive-folder-missing",
                            "The OCT archive folder on the card cannot be opened; the OCT page stopped without advancing. folder=" +
                            SafeDiagnosticText(root.DeclaredLocation, 300),
                            false);

                        candidate.Blocked = true;
                        break;
                    }

                    // Archived files are resolved from the disk number and dataset identifier
                    // beneath the opened archive folder.
                    paths = ImageNet5PathResolver.ResolveOctArchive(
                        root.Folder.Path,
                        row.DiskNumber.Value,
                        row.DatasetIdent.Value.ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    root = await ResolveRootAsync(row.OctRoot);

                    // An ungranted live root blocks the page at this row, just as an unopenable
                    // archive folder does during backfill.
                    if (root.State == ImageNet5RootState.NeedsGrant)
                    {
                        SetOctLaneState("oct root missing");

                        await SetFailureAsync(
                            "oct root missing",
                            "imagenet5-store-root-missing",
                            "The OCT DATA root is neither granted nor directly reachable; the OCT page stopped without advancing. location=" +
                            SafeDiagnosticText(row.OctRoot, 300),
                            false);

                        candidate.Blocked = true;
                        break;
                    }

                    // The live root is passed as its granted location paired with the opened
                    // folder path.
                    paths = ImageNet5PathResolver.ResolveOct(
                        row.OctRoot,
                        row.DatasetIdent.Value.ToString(CultureInfo.InvariantCulture),
                        new[]
                        {
                            new ImageNet5GrantedRoot(root.GrantedLocation, root.Folder.Path)
                        });
                }

                StorageFile file = null;
                string filePath = null;

                try
                {
                    // Candidate paths are tried in order and the first file that exists wins. A
                    // null path list acts as empty, which leaves the file null.
                    foreach (var path in paths ?? new string[0])
                    {
                        file = await TryGetFileUnderRootAsync(root, path);

                        if (file != null)
                        {
                            filePath = path;
                            break;
                        }
                    }

                    if (file != null)
                    {
                        var properties = await file.GetBasicPropertiesAsync();

                        // The observation is keyed by the dataset's ledger key, not the file name,
                        // so the decision sets and ledger entries match per dataset.
                        candidate.Observation = new OptosLocalFileObservation
                        {
                            FileName = LedgerKey(row.OctDatasetUid),
                            SizeBytes = CheckedSize(properties.Size),
                            LastWriteUtcTicks = properties.DateModified.UtcDateTime.Ticks
                        };
                    }
                }
                catch (Exception ex)
                {
                    await SetPathFailureAsync(ex);
                    candidate.Blocked = true;
                    break;
                }

                // A missing archived file is skipped straight away with no waiting period, because
                // the archive holds no files still being written.
                if (file == null && row.IsArchived)
                {
                    candidate.Skip = true;
                    Interlocked.Increment(ref mOctArchiveFileMissing);
                    NoteWalkPassed(isBackfill,
                        LedgerKey(row.OctDatasetUid), "archiveFileMissing");

                    await RecordThrottledStageAsync(
                        "imagenet5-oct-archive-file-missing",
                        "An archived OCTDS row has no .fda/.fds/.fas under the OCT archive folder's " +
                        ImageNet5PathResolver.ArchiveDiskFolderName(row.DiskNumber.Value) +
                        "; counted and skipped. total=" +
                        OctArchiveFileMissingCount.ToString(CultureInfo.InvariantCulture));
                    continue;
                }

                // On an owed retry a still-missing file is recorded as owed again, and the row is
                // always skipped.
                if (file == null && owedRetry)
                {
                    candidate.Skip = true;

                    await OweIfMissingAsync(
                        OwedOctLane,
                        LedgerKey(row.OctDatasetUid),
                        "oct-file-missing",
                        isBackfill,
                        true,
                        row.MeasurementDateTime ?? row.SessionDate,
                        nowLocalTicks,
                        mOctLedger);
                    continue;
                }

                // For a normal walk, the first time a dataset's file is found missing is
                // remembered under a lock, because the dictionary persists across pages.
                if (file == null)
                {
                    var utcNow = DateTime.UtcNow;
                    DateTime firstSeenUtc;

                    lock (mOctFileMissingFirstSeenUtc)
                    {
                        if (!mOctFileMissingFirstSeenUtc.TryGetValue(
                            row.OctDatasetUid, out firstSeenUtc))
                        {
                            firstSeenUtc = utcNow;
                            mOctFileMissingFirstSeenUtc[row.OctDatasetUid] = firstSeenUtc;
                        }
                    }

                    // While ShouldHold returns true, HoldForFile stops the second pass at this
                    // row, so the cursor does not pass it and the next page checks for the file
                    // again.
                    if (ImageNet5LateFilePolicy.ShouldHold(
                        isBackfill || todayFirst,
                        row.MeasurementDateTime ?? row.SessionDate,
                        new DateTime(nowLocalTicks),
                        firstSeenUtc,
                        utcNow))
                    {
                        candidate.HoldForFile = true;

                        // firstSeenUtc equals utcNow only when the entry was just inserted, so the
                        // held telemetry and stage message are sent once per wait, not on every
                        // page.
                        if (firstSeenUtc == utcNow)
                        {
                            App.LogTelemetry("ImageNet5OctFileNotYetOnDisk", null,
                                new Dictionary<string, string>
                                {
                                    { "octDatasetUid", row.OctDatasetUid.ToString("N") },
                                    { "decision", "held" },
                                    { "scanLocal", (row.MeasurementDateTime ?? row.SessionDate)?.ToString("O") ?? "(none)" }
                                },
                                null);

                            await RecordThrottledStageAsync(
                                "imagenet5-oct-file-not-yet-on-disk",
                                "An OCTDS row has no .fda under the OCT DATA root yet; the page waits for it (up to 10 minutes) instead of skipping it.");
                        }

                        continue;
                    }

                    // Once holding is refused, the row is skipped, and OweIfMissingAsync reports
                    // whether it was recorded as owed.
                    candidate.Skip = true;

                    var owed = await OweIfMissingAsync(
                        OwedOctLane,
                        LedgerKey(row.OctDatasetUid),
                        "oct-file-missing",
                        isBackfill,
                        false,
                        row.MeasurementDateTime ?? row.SessionDate,
                        nowLocalTicks,
                        mOctLedger);

                    // Remove returns true only if this row had been waiting. Waited-time telemetry
                    // is sent only for live walks that are not today-first. For example, a row
                    // first seen at 12:00 and given up at 12:10 reports waitedSeconds 600.
                    lock (mOctFileMissingFirstSeenUtc)
                    {
                        if (mOctFileMissingFirstSeenUtc.Remove(row.OctDatasetUid) &&
                            !isBackfill && !todayFirst)
                        {
                            App.LogTelemetry("ImageNet5OctFileNotYetOnDisk", null,
                                new Dictionary<string, string>
                                {
                                    { "octDatasetUid", row.OctDatasetUid.ToString("N") },
                                    { "decision", owed ? "owed-after-wait" : "skipped-after-wait" },
                                    { "waitedSeconds", ((long)(utcNow - firstSeenUtc).TotalSeconds).ToString(CultureInfo.InvariantCulture) }
                                },
                                null);
                        }
                    }

                    // An owed row still lets the cursor advance, but it is not counted or reported
                    // as a missing file.
                    if (owed)
                    {
                        continue;
                    }

                    Interlocked.Increment(ref mOctSkippedMissingFile);
                    NoteWalkPassed(isBackfill,
                        LedgerKey(row.OctDatasetUid), "fileMissing");

                    await RecordThrottledStageAsync(
                        "imagenet5-oct-file-missing",
                        "An OCTDS row has no .fda/.fds/.fas under the OCT DATA root; counted and skipped. total=" +
                        OctSkippedMissingFile.ToString(CultureInfo.InvariantCulture));
                    continue;
                }

                // The file exists now, so any earlier wait entry is cleared and a later miss
                // starts a fresh wait.
                lock (mOctFileMissingFirstSeenUtc)
                {
                    mOctFileMissingFirstSeenUtc.Remove(row.OctDatasetUid);
                }

                candidate.File = file;
                candidate.Root = root;
                // The folder and file name are split from the path that matched, for use by the
                // conversion.
                candidate.SourceFolderPath = Path.GetDirectoryName(filePath);
                candidate.SourceFileName = Path.GetFileName(filePath);
            }

            // Only candidates whose file was found carry an observation, and only these go to the
            // policy.
            var observations = candidates
                .Where(candidate => candidate.Observation != null)
                .Select(candidate => candidate.Observation)
                .ToList();
            OptosLocalScanDecision decision = null;

            // With no observations the decision stays null and all four sets stay empty.
            if (observations.Count != 0)
            {
                decision = policy.Evaluate(
                    observations,
                    mOctLedger,
                    DateTimeOffset.UtcNow.UtcDateTime.Ticks);
            }

            // The sets are keyed by ledger key and ignore case, matching the FileName values set
            // above.
            var ready = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var pending = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var unchanged = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var changed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (decision != null)
            {
                foreach (var observation in decision.ReadyToIngest)
                {
                    ready.Add(observation.FileName);
                }

                foreach (var observation in decision.PendingStability)
                {
                    pending.Add(observation.FileName);
                }

                foreach (var observation in decision.AlreadySeenUnchanged)
                {
                    unchanged.Add(observation.FileName);
                }

                foreach (var observation in decision.SeenButChanged)
                {
                    changed.Add(observation.FileName);
                }
            }

            // Copies counts successful conversions only and is compared against the budget.
            var copies = 0;

            foreach (var candidate in candidates)
            {
                // A superseded run generation stops the walk, and the outcome keeps whatever
                // cursor advance it reached.
                if (!IsRunActive(generation))
                {
                    break;
                }

                if (candidate.Blocked)
                {
                    outcome.Failed = true;
                    break;
                }

                if (candidate.HoldForFile)
                {
                    outcome.StoppedPending = true;
                    break;
                }

                // Skipped rows always move the cursor past themselves, so they are not revisited.
                if (candidate.Skip)
                {
                    outcome.AdvancedTo = candidate.Row.Cursor;

                    if (candidate.WaitsForArchiveFolder)
                    {
                        outcome.ArchivedNoFolder++;
                    }

                    continue;
                }

                // Any candidate that gets here has a located file and therefore an observation.
                var fileName = candidate.Observation.FileName;

                // A file whose size or write time has not settled stops the page, and the walk
                // resumes at this row.
                if (pending.Contains(fileName))
                {
                    outcome.StoppedPending = true;
                    break;
                }

                // A file the ledger already holds unchanged is marked saved from the ledger and
                // passed over without converting.
                if (unchanged.Contains(fileName))
                {
                    await MarkOwedSavedAsync(fileName, "ledger");
                    outcome.AdvancedTo = candidate.Row.Cursor;
                    continue;
                }

                var seenButChanged = changed.Contains(fileName);

                // A file in none of the sets is treated like a pending one, and the page stops
                // here.
                if (!seenButChanged && !ready.Contains(fileName))
                {
                    outcome.StoppedPending = true;
                    break;
                }

                // The budget stops the walk without a pending or failed flag. For example, with a
                // budget of 2, the third convertible row is left and the cursor stays on the
                // second.
                if (copies >= conversionBudget)
                {
                    break;
                }

                OctResult result;

                try
                {
                    result = await ConvertOneOctAsync(
                        reader,
                        candidate,
                        seenButChanged,
                        generation,
                        false,
                        policy,
                        owedRetry ? "retry" : "lane");
                }
                catch (Exception ex)
                {
                    // A thrown conversion is recorded under the backfill or convert label, and the
                    // page fails at this row without advancing past it.
                    await SetFileFailureAsync(
                        isBackfill ? "oct-backfill" : "oct-convert", ex);
                    outcome.Failed = true;
                    break;
                }

                switch (result)
                {
                    case OctResult.Converted:
                        copies++;
                        SetOctLaneState("watching");

                        // Backfill and live conversions update separate last-item timestamps.
                        if (isBackfill)
                        {
                            Interlocked.Exchange(ref mLastOctBackfillItemUtcTicks,
                                DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                            CaptureMgr.NoteHistoryHandedToWorking(2);
                        }
                        else
                        {
                            Interlocked.Exchange(ref mLastLiveIngestUtcTicks,
                                DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                        }

                        outcome.AdvancedTo = candidate.Row.Cursor;
                        break;

                    // DecodeFailed advances the cursor like Unchanged, so an undecodable file does
                    // not hold up the rows behind it.
                    case OctResult.Unchanged:
                    case OctResult.DecodeFailed:
                        outcome.AdvancedTo = candidate.Row.Cursor;
                        break;

                    // Retry leaves the cursor on this row for the next page.
                    case OctResult.Retry:
                        outcome.StoppedPending = true;
                        break;

                    // Any other result counts as a failure.
                    default:
                        outcome.Failed = true;
                        break;
                }

                // The break inside the switch only leaves the switch, so this check is what ends
                // the loop on a stop or a failure.
                if (outcome.StoppedPending || outcome.Failed)
                {
                    break;
                }
            }

            outcome.Copies = copies;
            return outcome;
        }
    }
}
