/*
 * Turns the files of one work item into DICOM outputs that are handed off, and reports what
 * happened. WritePachymetryMaps and WriteDiscPages walk localToKey (local path to host file key)
 * and write one output folder per analysis file. MapConversion does the same for the reports of a
 * conversion result. Each of these returns WrittenOutput records whose LocalPath and WorkingName
 * are what StageAsync copies into the working folder after proof checks. A shared ItemRun collects
 * counters, flags, SOP UIDs and parked keys across these steps, and AfterItem reads it to update
 * the Interlocked counters, the status lines and the telemetry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Zenlelio;
using LORVIDEX.Dicom.Zenlelio;
using Newtonsoft.Json;
using Windows.Storage;

namespace AlbeRo.Classes
{
    public sealed partial class CirrusConnectorService
    {
        /// <summary>
        /// Writes the pachymetry map DICOMs of every analysis file of the item. A file that is not a
        /// pachymetry analysis is skipped (a cornea-only map set is flagged); a failed map is counted
        /// and its key parked for retry.
        /// </summary>
        private static List<WrittenOutput> WritePachymetryMaps(
            CirrusWorkItem item,
            Dictionary<string, string> localToKey,
            Dictionary<string, CirrusWorkFile> keyToFile,
            string outputDir,
            CirrusExportOptions options,
            ItemRun run,
            CancellationToken ct)
        {
            List<WrittenOutput> written = new List<WrittenOutput>();
            // Analysis keys are compared case-insensitively, so a localToKey value matches
            // whatever casing the item's Analyses list uses. A null Analyses list gives an empty
            // set, and then no file is written.
            HashSet<string> analysisKeys = new HashSet<string>(
                (item.Analyses ?? new CirrusWorkFile[0]).Select(a => a.Key),
                StringComparer.OrdinalIgnoreCase);
            // mapIndex advances for every analysis file handed to the writer, including ones that
            // turn out not to be pachymetry. Folder numbers therefore follow localToKey
            // enumeration order and can skip values among the folders that hold maps.
            int mapIndex = 0;
            foreach (KeyValuePair<string, string> pair in localToKey)
            {
                if (!analysisKeys.Contains(pair.Value))
                {
                    continue;
                }

                // Cancellation is checked once per analysis file, before its folder is chosen, and
                // the exception propagates out of this method to the caller.
                ct.ThrowIfCancellationRequested();
                // Two-digit invariant formatting: index 3 gives "pachy03", and index 100 gives
                // "pachy100", because D2 is only a minimum width.
                string folder = Path.Combine(outputDir, "pachy" + mapIndex.ToString("D2", CultureInfo.InvariantCulture));
                mapIndex += 1;
                CirrusPachymetryMapResult result = CirrusPachymetryMapWriter.Write(pair.Key, folder, options, ct);
                // Time is added for every file the writer saw, pachymetry or not, so PachyMs
                // covers the whole walk.
                run.PachyMs += result.ElapsedMs;
                if (!result.IsPachymetry)
                {
                    // Only this exact detail text, compared ordinally, marks the cornea-only case.
                    // Any other non-pachymetry result is skipped silently, with no flag and no
                    // problem text.
                    if (string.Equals(result.Detail, "corneal map only (no epithelial map)", StringComparison.Ordinal))
                    {
                        run.Flags.Add("pachymetry:corneal-map-only");
                        // PachyProblem holds a single value, so a later file's problem overwrites
                        // an earlier one.
                        run.PachyProblem = result.Detail;
                    }

                    continue;
                }

                // PachyAnalyses counts pachymetry analyses whether or not their maps were written.
                // PachymetryOutcome compares it with PachyMaps to tell a failure from a success.
                run.PachyAnalyses += 1;
                if (!result.Success)
                {
                    // WriteFailed takes precedence over Failure. It gives the flag
                    // "pachymetry:write-failed" and problem text "write-failed" followed by the
                    // detail passed through SafeText with a limit of 120. Otherwise the Failure
                    // enum name is used as the label.
                    string label = result.WriteFailed
                        ? "write-failed"
                        : result.Failure.ToString();
                    run.Flags.Add("pachymetry:" + label);
                    run.PachyProblem = label + (string.IsNullOrEmpty(result.Detail)
                        ? string.Empty : " " + SafeText(result.Detail, 120));
                    // The host key, not the local path, is recorded. The count of PachyFailedKeys
                    // is reported as "parked" in the telemetry.
                    run.PachyFailedKeys.Add(pair.Value);
                    continue;
                }

                CirrusWorkFile file;
                // When the key has no work file, file stays null, and the working name then hashes
                // the key with size and last-write ticks of 0.
                keyToFile.TryGetValue(pair.Value, out file);
                // first marks where this analysis's outputs begin in written, so the GetRange
                // below passes BuildPendingNumbers only the maps of the current file, not those of
                // earlier analyses.
                int first = written.Count;
                foreach (CirrusPachymetryMapOutput map in result.Outputs)
                {
                    // The kind is both the record's Kind and the suffix of its working name. Maps
                    // from one source file share the hash and are told apart by kind.
                    string kind = "pachy-" + map.Kind;
                    written.Add(new WrittenOutput
                    {
                        LocalPath = Path.Combine(folder, map.FileName),
                        WorkingName = file == null
                            ? WorkingNameFor(pair.Value, 0L, 0L, kind)
                            : WorkingNameFor(file.Key, file.Size, file.LastWriteUtcTicks, kind),
                        SourceKey = pair.Value,
                        Kind = kind,
                        SopInstanceUid = map.SopInstanceUid,
                        Bytes = map.Bytes,
                    });
                    run.PachySops.Add(map.SopInstanceUid);
                    run.PachyBytes += map.Bytes;
                }

                // BuildPendingNumbers receives the writer result, the work file (which may be
                // null) and this analysis's outputs. A null return queues nothing for this file.
                PendingNumbers numbers = BuildPendingNumbers(result, file, written.GetRange(first, written.Count - first), run);
                if (numbers != null)
                {
                    run.PachyNumbers.Add(numbers);
                }
            }

            // PachyMaps is assigned rather than added, so it reflects the maps written by this
            // call across all analysis files.
            run.PachyMaps = written.Count;
            return written;
        }

        /// <summary>
        /// Runs the disc-page writer only for optic-disc items and returns its outputs. A
        /// cancellation inside the writer returns an empty list and leaves reasons untouched. Any
        /// other exception is swallowed, flagged as disc:crashed, and still adds run.DiscReason to
        /// reasons.
        /// </summary>
        private async Task<List<WrittenOutput>> DiscStepAsync(
            CirrusWorkItem item,
            Dictionary<string, string> localToKey,
            Dictionary<string, CirrusWorkFile> keyToFile,
            string outputDir,
            CirrusExportOptions options,
            ItemRun run,
            List<string> reasons,
            CancellationToken ct)
        {
            // Task.Yield returns control to the caller before the synchronous writer runs, so the
            // writer never runs inline on the caller's stack ahead of the first await.
            await Task.Yield();
            // DiscTried stays false for non-disc items, so DiscOutcome reports not-reached for
            // them unless DiscOff is set.
            if (!IsDiscItem(item))
            {
                return new List<WrittenOutput>();
            }

            run.DiscTried = true;
            List<WrittenOutput> written;
            try
            {
                written = WriteDiscPages(item, localToKey, keyToFile, outputDir, options, run, ct);
            }
            catch (OperationCanceledException)
            {
                return new List<WrittenOutput>();
            }
            catch
            {
                written = new List<WrittenOutput>();
                run.Flags.Add("disc:crashed");
            }

            // Neither this method nor WriteDiscPages sets DiscReason, so the value appended is
            // whatever the run already holds.
            reasons.Add(run.DiscReason);
            return written;
        }

        /// <summary>
        /// Returns the local path of the first localToKey entry whose work file has the given role,
        /// or null when none does. With several matches, the dictionary's enumeration order decides
        /// which one wins.
        /// </summary>
        private static string LocalOf(
            Dictionary<string, string> localToKey,
            Dictionary<string, CirrusWorkFile> keyToFile,
            CirrusRole role)
        {
            foreach (KeyValuePair<string, string> pair in localToKey)
            {
                CirrusWorkFile file;
                if (keyToFile.TryGetValue(pair.Value, out file) && file != null && file.Role == role)
                {
                    return pair.Key;
                }
            }

            return null;
        }

        // ---- disc assessment -----------------------------------------------------------------

        /// <summary>
        /// An optic-disc acquisition: the instrument's own protocol name says so.
        /// </summary>
        internal static bool IsDiscItem(CirrusWorkItem item)
        {
            // The substring match ignores case, so any protocol containing "optic disc" in any
            // casing qualifies. A null item or a null protocol is never a disc item.
            return item != null
                && item.Protocol != null
                && item.Protocol.IndexOf("optic disc", StringComparison.OrdinalIgnoreCase) >= 0;
        }


        /// <summary>
        /// Works like WritePachymetryMaps but for disc pages. Each ONH analysis yields at most one
        /// page, and every page receives the item's Cube-role and EnFace-role files.
        /// </summary>
        private static List<WrittenOutput> WriteDiscPages(
            CirrusWorkItem item,
            Dictionary<string, string> localToKey,
            Dictionary<string, CirrusWorkFile> keyToFile,
            string outputDir,
            CirrusExportOptions options,
            ItemRun run,
            CancellationToken ct)
        {
            List<WrittenOutput> written = new List<WrittenOutput>();
            HashSet<string> analysisKeys = new HashSet<string>(
                (item.Analyses ?? new CirrusWorkFile[0]).Select(a => a.Key),
                StringComparer.OrdinalIgnoreCase);
            // The Cube-role and EnFace-role paths are looked up once and shared by every page.
            // Either may be null when no file of the item has that role.
            string ridePath = LocalOf(localToKey, keyToFile, CirrusRole.Cube);
            string scanPath = LocalOf(localToKey, keyToFile, CirrusRole.EnFace);
            int pageIndex = 0;
            foreach (KeyValuePair<string, string> pair in localToKey)
            {
                if (!analysisKeys.Contains(pair.Value))
                {
                    continue;
                }

                ct.ThrowIfCancellationRequested();
                // Folders disc00, disc01, and so on follow enumeration order, and the index
                // advances for every analysis file handed to the writer, ONH or not.
                string folder = Path.Combine(outputDir, "disc" + pageIndex.ToString("D2", CultureInfo.InvariantCulture));
                pageIndex += 1;
                CirrusDiscPageResult result = CirrusDiscPageWriter.Write(pair.Key, folder, options, ct,
                    ridePath, scanPath);
                run.DiscMs += result.ElapsedMs;
                // View details are recorded even for non-ONH results. DiscTomograms counts every
                // such file, while DiscEnFace and DiscViewsProblem keep only the last file's
                // values.
                if (result.Views != null)
                {
                    if (result.Views.HasTomograms)
                    {
                        run.DiscTomograms += 1;
                    }
                    // The value is none when there is no source en-face image; otherwise
                    // EnFaceFromZenlelio chooses between zenlelio and unified.
                    run.DiscEnFace = result.Views.SourceEnFace == null
                        ? "none"
                        : (result.Views.EnFaceFromZenlelio ? "zenlelio" : "unified");
                    run.DiscViewsProblem = result.Views.Problem;
                }

                // A non-ONH result adds no output, no flag and no count beyond its view details.
                if (result.IsOnh)
                {
                    run.DiscAnalyses += 1;
                    if (!result.Success)
                    {
                        string label = result.WriteFailed
                            ? "write-failed"
                            : result.Failure.ToString();
                        run.Flags.Add("disc:" + label);
                        run.DiscProblem = label + (string.IsNullOrEmpty(result.Detail)
                            ? string.Empty : " " + SafeText(result.Detail, 120));
                        // IoError failures are flagged and described but not added to
                        // DiscFailedKeys. Every other disc failure is parked, and pachymetry parks
                        // all of its failures.
                        if (result.Failure != CirrusDiscReadFailure.IoError)
                        {
                            run.DiscFailedKeys.Add(pair.Value);
                        }
                    }
                    else
                    {
                        CirrusWorkFile file;
                        keyToFile.TryGetValue(pair.Value, out file);
                        // A successful ONH analysis gives exactly one output, of kind disc-page,
                        // built from the result's single FileName.
                        written.Add(new WrittenOutput
                        {
                            LocalPath = Path.Combine(folder, result.FileName),
                            WorkingName = file == null
                                ? WorkingNameFor(pair.Value, 0L, 0L, "disc-page")
                                : WorkingNameFor(file.Key, file.Size, file.LastWriteUtcTicks, "disc-page"),
                            SourceKey = pair.Value,
                            Kind = "disc-page",
                            SopInstanceUid = result.SopInstanceUid,
                            Bytes = result.Bytes,
                        });
                        run.DiscSops.Add(result.SopInstanceUid);
                        run.DiscBytes += result.Bytes;
                    }
                }
            }

            // Because only successful ONH analyses add to written, DiscPages equals their number
            // for this call.
            run.DiscPages = written.Count;
            return written;
        }

        // ---- conversion -> written pairs -----------------------------------------------------

        private static CirrusExportOptions CreateExportOptions()
        {
            // Builds a new options object on each call. Raw line pairs, frame locations and
            // analysis sidecars are all written, and the lossless round-trip check is off.
            return new CirrusExportOptions
            {
                OctPixelMode = CirrusOctPixelMode.TransposeLossless,
                IncludeRawLinePairs = true,
                WriteFrameLocations = true,
                WriteAnalysisSidecars = true,
                // One volume at a time.
                MaxParallelFrames = 1,
                VerifyLosslessRoundTrip = false,

                // Origin named "IA CIRRUS" on every handed-off file.
                StationName = StationName,
            };
        }

        /// <summary>
        /// Folds a conversion result back onto host file keys: each object names its source file by
        /// its prefix. A report whose source cannot be mapped is flagged, never guessed; a report
        /// that was not converted records its reason as a failure of its file.
        /// </summary>
        private static void MapConversion(
            CirrusConversionResult converted,
            string folder,
            Dictionary<string, string> localToKey,
            Dictionary<string, CirrusWorkFile> keyToFile,
            List<WrittenOutput> written,
            Dictionary<string, string> failures,
            List<string> flags)
        {
            // A null result adds no outputs, failures or flags.
            if (converted == null)
            {
                return;
            }

            // Indexes each local file by the first four characters of its file name, ignoring
            // case. Names shorter than four characters are left out. When two files share a
            // prefix, the one enumerated later wins.
            Dictionary<string, string> fileKeyByFileName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, string> pair in localToKey)
            {
                string name = Path.GetFileName(pair.Key);
                if (name.Length >= 4)
                {
                    fileKeyByFileName[name.Substring(0, 4)] = pair.Value;
                }
            }

            // Converter flags are copied before any report is examined, so they are kept even when
            // every report turns out to be unmapped.
            foreach (string flag in converted.Flags)
            {
                flags.Add(flag);
            }

            foreach (CirrusObjectReport report in converted.Objects)
            {
                if (report == null)
                {
                    continue;
                }

                string fileKey = null;
                string sourcePrefix = report.SourceFilePrefix ?? string.Empty;
                // A report whose prefix is null, shorter than four characters, or matches no local
                // file leaves fileKey null.
                if (sourcePrefix.Length >= 4)
                {
                    fileKeyByFileName.TryGetValue(sourcePrefix.Substring(0, 4), out fileKey);
                }

                if (fileKey == null)
                {
                    // An unmapped report adds this flag once per report and produces neither an
                    // output nor a failure entry.
                    flags.Add("host:report-unmapped");
                    continue;
                }

                // A report is treated as written only when its outcome is Converted and it has a
                // non-empty output name. A Converted report without a name falls through to the
                // failure branch.
                if (report.Outcome == CirrusObjectOutcome.Converted
                    && !string.IsNullOrEmpty(report.OutputFileName))
                {
                    // An ordinal match on this exact SOP class UID string gives the kind "opt",
                    // and every other class gives "op". The same kind is used for both Kind and
                    // the working-name suffix.
                    bool opticNerve = string.Equals(
                        report.SopClassUid,
                        "1.2.840.10008.5.1.4.1.1.77.1.5.4",
                        StringComparison.Ordinal);
                    CirrusWorkFile file;
                    keyToFile.TryGetValue(fileKey, out file);
                    written.Add(new WrittenOutput
                    {
                        LocalPath = Path.Combine(folder, report.OutputFileName),
                        WorkingName = file == null
                            ? WorkingNameFor(fileKey, 0L, 0L, opticNerve ? "opt" : "op")
                            : WorkingNameFor(file.Key, file.Size, file.LastWriteUtcTicks,
                                opticNerve ? "opt" : "op"),
                        SourceKey = fileKey,
                        Kind = opticNerve ? "opt" : "op",
                        SopInstanceUid = report.SopInstanceUid,
                        Bytes = report.OutputBytes,
                    });
                }
                else
                {
                    // Failures are keyed by host file key, so a later failed report for the same
                    // file replaces an earlier one. The text is the outcome name, a space and the
                    // reason, then the detail from SafeText in parentheses when a detail exists.
                    failures[fileKey] = report.Outcome.ToString()
                        + " " + report.Reason
                        + (string.IsNullOrEmpty(report.Detail) ? string.Empty : " (" + SafeText(report.Detail, 120) + ")");
                }
            }
        }

        // ---- naming / staging ----------------------------------------------------------------

        /// <summary>
        /// The handed-off working name for a converted file: <c>cirrus-</c> + the first 16 chars
        /// of a hash of KEY + SIZE + LWT, carrying <see cref="WorkingNameMarker"/> plus the file
        /// kind. Re-import changes size and LWT, so the name changes with it.
        /// </summary>
        internal static string WorkingNameFor(string fileKey, long size, long lastWriteUtcTicks, string kind)
        {
            // Worked example: key "ab", size 10 and last-write ticks 5 give the basis "AB|10|5".
            // Upper-casing gives keys that differ only in case the same name, and invariant
            // formatting keeps the digits the same in every locale.
            string basis = (fileKey ?? string.Empty).ToUpperInvariant()
                + "|" + size.ToString(CultureInfo.InvariantCulture)
                + "|" + lastWriteUtcTicks.ToString(CultureInfo.InvariantCulture);
            // The kind comes after the hash and marker, so all outputs of one source file share
            // their first 16 hash characters.
            return "cirrus-" + Hex16(basis) + WorkingNameMarker + kind + ".dcm";
        }

        /// <summary>
        /// Stages one converted file at its final destination: write a temp file as a sibling, prove
        /// it against the source, then copy it into place under the working name. A file already
        /// present at the exact working name is treated as staged.
        /// </summary>
        private async Task<bool> StageAsync(WrittenOutput output, CirrusWorkFile source)
        {
            // Every exception becomes false, including those from resolving the folder, copying
            // and proving, so this method never throws to its caller.
            try
            {
                StorageFolder workingFolder;
                try
                {
                    workingFolder = await ResolveWorkingFolderAsync();
                }
                catch
                {
                    return false;
                }

                if (workingFolder == null || output == null || string.IsNullOrEmpty(output.LocalPath))
                {
                    return false;
                }

                // An existing file at the working name, checked through
                // SettingsUtilities.GetLocalPath under volume\, counts as already staged, and no
                // copy is made.
                if (File.Exists(SettingsUtilities.GetLocalPath("volume\\" + output.WorkingName)))
                {
                    return true;
                }

                // A missing local output returns false rather than true: there is nothing to
                // stage.
                FileInfo info = new FileInfo(output.LocalPath);
                if (!info.Exists)
                {
                    return false;
                }

                // GenerateUniqueName gives each staging attempt for the same working name its own
                // temp file instead of failing on a collision.
                StorageFile tempFile = await workingFolder.CreateFileAsync(
                    IaDeviceDiscovery.CirrusStagingTempPrefix + output.WorkingName + ".tmp",
                    CreationCollisionOption.GenerateUniqueName);
                // ReadWrite and Delete sharing lets the copy proceed while another handle still
                // has the local file open for writing or deleting.
                using (Stream source_ = File.Open(output.LocalPath, FileMode.Open,
                           FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (Stream sink = await tempFile.OpenStreamForWriteAsync())
                {
                    await source_.CopyToAsync(sink);
                    await sink.FlushAsync();
                }

                // The working name is checked again after the copy. If it appeared meanwhile, true
                // is returned without any proof or replacement.
                if (File.Exists(SettingsUtilities.GetLocalPath("volume\\" + output.WorkingName)))
                {
                    return true;
                }

                StorageFile destination;
                using (Stream tempRead = await tempFile.OpenStreamForReadAsync())
                {
                    // The temp copy's proofs must equal those of a fresh read of the local output.
                    // On a mismatch the temp is deleted and false is returned before anything is
                    // written under the working name.
                    if (!ProofsOf(tempRead).Equals(
                            ProofsOf(File.Open(output.LocalPath, FileMode.Open, FileAccess.Read,
                                FileShare.ReadWrite | FileShare.Delete))))
                    {
                        await DeleteTempAsync(tempFile);
                        return false;
                    }

                    // A failed fixity proof deletes the temp; the working name never appears.
                    if (!await CloudFolderFixity.ProveAsync(tempRead))
                    {
                        await DeleteTempAsync(tempFile);
                        return false;
                    }

                    // The stream is rewound because the proof steps have just read it, and the
                    // destination copy must start from the first byte.
                    tempRead.Position = 0;
                    // ReplaceExisting overwrites any file that reached the working name after the
                    // earlier existence checks.
                    destination = await workingFolder.CreateFileAsync(
                        output.WorkingName, CreationCollisionOption.ReplaceExisting);
                    using (Stream sink = await destination.OpenStreamForWriteAsync())
                    {
                        await tempRead.CopyToAsync(sink);
                        await sink.FlushAsync();
                    }
                }

                // The revocation capture, GrantedFile and GrantedLease are set only after the
                // destination copy is flushed. The temp file is deleted after them.
                RevocationGeneration.Capture(destination);
                output.GrantedFile = destination;
                output.GrantedLease = await CommittedLease.ForCloudAsync(destination);
                await DeleteTempAsync(tempFile);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Counts the item's outcome and records its status line and telemetry: live and problem
        /// handoffs always, history progress throttled.
        /// </summary>
        private void AfterItem(CirrusWorkItem item, ItemRun run, long totalMs)
        {
            // Exceptions anywhere in the body are swallowed. One thrown midway leaves the later
            // counters, status lines and telemetry unrecorded for this item.
            try
            {
                bool live = item.Lane == CirrusLane.Live;
                bool followUp = item.Lane == CirrusLane.AnalysisFollowUp;
                // A handed item lands in exactly one bucket: deferred, follow-up or acquisition,
                // tested in that order. Acquisitions are further split into live and history, and
                // history also counts toward the window total.
                switch (run.Status)
                {
                    case CirrusHandoffStatus.Handed:
                        if (run.Deferred)
                        {
                            Interlocked.Increment(ref mFollowUpsDeferred);
                        }
                        else if (followUp)
                        {
                            Interlocked.Increment(ref mFollowUpsHanded);
                        }
                        else
                        {
                            Interlocked.Increment(ref mAcquisitionsHanded);
                            if (live)
                            {
                                Interlocked.Increment(ref mAcquisitionsHandedLive);
                            }
                            else
                            {
                                Interlocked.Increment(ref mAcquisitionsHandedHistory);
                                Interlocked.Increment(ref mWindowHistoryHanded);
                            }
                        }

                        // The last-live timestamp moves only when a live handoff staged at least
                        // one file.
                        if (live && run.Staged > 0)
                        {
                            Interlocked.Exchange(ref mLastLiveHandoffUtcTicks, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                        }

                        // Unconverted files add to the running total only for Handed items,
                        // whether or not the item was deferred.
                        Interlocked.Add(ref mFilesNotConverted, run.NotConverted.Count);
                        break;

                    case CirrusHandoffStatus.Failed:
                        Interlocked.Increment(ref mAcquisitionsFailed);
                        break;

                    case CirrusHandoffStatus.Gone:
                        Interlocked.Increment(ref mAcquisitionsGone);
                        break;

                    default:
                        Interlocked.Increment(ref mAcquisitionsHeld);
                        break;
                }

                // An item is clean only when it was handed in full, with no unconverted files and
                // no deferral.
                bool clean = run.Status == CirrusHandoffStatus.Handed
                    && run.NotConverted.Count == 0
                    && !run.Deferred;
                string description = DescribeItem(item, run, totalMs);
                bool withheld = item.Cloud.CountOnlyWithheld > 0;
                // Live items, problem items and items with withheld cloud counts each get an
                // immediate status line. Clean history items share one throttled progress line
                // carrying the running history total.
                if (live || !clean || withheld)
                {
                    RecordStageAsync(clean ? "cirrus-handoff" : "cirrus-handoff-problem", description);
                }
                else
                {
                    RecordThrottledStageAsync("cirrus-history-progress",
                        "history acquisitions handed since start="
                        + Interlocked.Read(ref mAcquisitionsHandedHistory).ToString(CultureInfo.InvariantCulture)
                        + " last: " + description);
                }

                // Telemetry is always sent for live items. A non-live problem item sends it only
                // when TryClaimProblemTelemetry accepts the joined key, for example
                // "AnalysisFollowUp|Handed|True|False" for a handed follow-up with unconverted
                // files and nothing withheld. Clean non-live items send none.
                if (live
                    || ((!clean || withheld)
                        && TryClaimProblemTelemetry(item.Lane.ToString()
                            + "|" + run.Status.ToString()
                            + "|" + (run.NotConverted.Count > 0).ToString()
                            + "|" + withheld.ToString())))
                {
                    App.LogTelemetry("CirrusHandoff", null, ItemProperties(item, run), ItemMetrics(item, run, totalMs));
                }

                // The pachymetry report also runs for a pachymetry item with analyses whose step
                // never ran. Its outcome then reads not-reached, or off when PachyOff is set.
                if (run.PachyTried
                    || (IsPachymetryItem(item) && item.Analyses != null && item.Analyses.Count > 0))
                {
                    RecordStageAsync("cirrus-pachymetry", DescribePachymetry(item, run));
                    Dictionary<string, double> metrics = new Dictionary<string, double>();
                    metrics.Add("maps", run.PachyMaps);
                    metrics.Add("analyses", run.PachyAnalyses);
                    metrics.Add("pachyMs", run.PachyMs);
                    metrics.Add("pachyBytes", run.PachyBytes);
                    metrics.Add("staged", run.Staged);
                    metrics.Add("alreadyInWorking", run.AlreadyInWorking);
                    metrics.Add("parked", run.PachyFailedKeys.Count);
                    metrics.Add("numbersQueued", run.PachyNumbersQueued);
                    App.LogTelemetry("CirrusPachymetryMaps", null, PachymetryProperties(item, run), metrics);
                }

                // The disc report follows the same rule as pachymetry: a disc item with analyses
                // is reported even when DiscTried is false.
                if (run.DiscTried || (IsDiscItem(item) && HasAnalyses(item)))
                {
                    RecordStageAsync("cirrus-disc", DescribeDisc(item, run));
                    Dictionary<string, double> metrics = new Dictionary<string, double>();
                    metrics.Add("pages", run.DiscPages);
                    metrics.Add("tomograms", run.DiscTomograms);
                    metrics.Add("analyses", run.DiscAnalyses);
                    metrics.Add("discMs", run.DiscMs);
                    metrics.Add("discBytes", run.DiscBytes);
                    metrics.Add("staged", run.Staged);
                    metrics.Add("alreadyInWorking", run.AlreadyInWorking);
                    metrics.Add("parked", run.DiscFailedKeys.Count);
                    App.LogTelemetry("CirrusDiscPages", null, DiscProperties(item, run), metrics);
                }

                // Parked-file telemetry is sent for any status whenever unconverted files exist.
                // It lists those files and the distinct flags.
                if (run.NotConverted.Count > 0)
                {
                    Dictionary<string, string> properties = new Dictionary<string, string>();
                    properties.Add("acquisitionKey", item.AcquisitionKey ?? string.Empty);
                    properties.Add("lane", item.Lane.ToString());
                    properties.Add("files", string.Join(",", run.NotConverted));
                    properties.Add("reason", SafeText(run.Reason, 400));
                    properties.Add("flags", string.Join(",", run.Flags.Distinct()));
                    Dictionary<string, double> metrics = new Dictionary<string, double>();
                    metrics.Add("count", run.NotConverted.Count);
                    App.LogTelemetry("CirrusFileParked", null, properties, metrics);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Null item texts and null run texts become empty strings, and lists are joined with
        /// commas, so telemetry fields are always present.
        /// </summary>
        private static Dictionary<string, string> PachymetryProperties(CirrusWorkItem item, ItemRun run)
        {
            Dictionary<string, string> properties = new Dictionary<string, string>();
            properties.Add("route", ConnectorName);
            properties.Add("workKey", item.Key ?? string.Empty);
            properties.Add("acquisitionKey", item.AcquisitionKey ?? string.Empty);
            properties.Add("lane", item.Lane.ToString());
            properties.Add("eye", item.Eye ?? string.Empty);
            properties.Add("captureDay", item.CaptureDay ?? string.Empty);
            properties.Add("status", run.Status.ToString());
            properties.Add("outcome", PachyOutcomeOf(item, run));
            properties.Add("parkedForRetry", string.Join(",", run.PachyFailedKeys));
            properties.Add("problem", run.PachyProblem ?? string.Empty);
            properties.Add("numbersProblem", run.PachyNumbersProblem ?? string.Empty);
            properties.Add("numbersNote", run.PachyNumbersNote ?? string.Empty);
            properties.Add("sops", string.Join(",", run.PachySops));
            properties.Add("analysisKeys", item.Analyses == null
                ? string.Empty
                : string.Join(",", item.Analyses.Select(a => a.Key)));
            properties.Add("phase", run.Phase ?? string.Empty);
            properties.Add("reason", SafeText(run.Reason, 300));
            return properties;
        }

        /// <summary>
        /// Same shape as PachymetryProperties but with the disc fields, plus the en-face source
        /// (none when unset) and the views problem passed through SafeText with a limit of 200.
        /// </summary>
        private static Dictionary<string, string> DiscProperties(CirrusWorkItem item, ItemRun run)
        {
            Dictionary<string, string> properties = new Dictionary<string, string>();
            properties.Add("route", ConnectorName);
            properties.Add("workKey", item.Key ?? string.Empty);
            properties.Add("acquisitionKey", item.AcquisitionKey ?? string.Empty);
            properties.Add("lane", item.Lane.ToString());
            properties.Add("eye", item.Eye ?? string.Empty);
            properties.Add("captureDay", item.CaptureDay ?? string.Empty);
            properties.Add("status", run.Status.ToString());
            properties.Add("outcome", DiscOutcomeOf(item, run));
            properties.Add("parkedForRetry", string.Join(",", run.DiscFailedKeys));
            properties.Add("problem", run.DiscProblem ?? string.Empty);
            properties.Add("enFace", run.DiscEnFace ?? "none");
            properties.Add("viewsProblem", SafeText(run.DiscViewsProblem, 200));
            properties.Add("sops", string.Join(",", run.DiscSops));
            properties.Add("analysisKeys", item.Analyses == null
                ? string.Empty
                : string.Join(",", item.Analyses.Select(a => a.Key)));
            properties.Add("phase", run.Phase ?? string.Empty);
            properties.Add("reason", SafeText(run.Reason, 300));
            return properties;
        }

        private static string DiscOutcomeOf(CirrusWorkItem item, ItemRun run)
        {
            // DiscOff takes precedence over every other state of the run.
            if (run.DiscOff)
            {
                return "off";
            }

            return DiscOutcome(run.Status, run.DiscTried, run.DiscAnalyses, run.DiscPages, HasAnalyses(item));
        }

        private static string PachyOutcomeOf(CirrusWorkItem item, ItemRun run)
        {
            if (run.PachyOff)
            {
                return "off";
            }

            return PachymetryOutcome(run.Status, run.PachyTried, run.PachyAnalyses, run.PachyMaps, HasAnalyses(item));
        }

        /// <summary>
        /// Null and empty Analyses lists both count as having no analyses.
        /// </summary>
        private static bool HasAnalyses(CirrusWorkItem item)
        {
            return item.Analyses != null && item.Analyses.Count > 0;
        }

        internal static string DiscOutcome(
            CirrusHandoffStatus status, bool tried, int analyses, int pages, bool hadAnalysis)
        {
            // When nothing was written, counted or listed, the result is no-analysis-yet if the
            // step ran and not-reached otherwise.
            if (pages == 0 && analyses == 0 && !hadAnalysis)
            {
                return tried ? "no-analysis-yet" : "not-reached";
            }

            // Any page outweighs failures. For example, pages=1 gives staged only when the status
            // is Handed; with status Failed it gives written-not-staged.
            if (pages > 0)
            {
                return status == CirrusHandoffStatus.Handed
                    ? "staged" : "written-not-staged";
            }

            // For example, pages=0 with analyses=2 gives failed.
            if (analyses > 0)
            {
                return "failed";
            }

            // Only reached with no pages, no ONH analyses and analyses listed. It gives
            // no-page-in-analysis when tried, for example when every analysis file was non-ONH.
            return tried ? "no-page-in-analysis" : "not-reached";
        }

        /// <summary>
        /// Builds one space-separated key=value status line. enface defaults to none, and the
        /// free-text fields go through SafeText.
        /// </summary>
        private static string DescribeDisc(CirrusWorkItem item, ItemRun run)
        {
            return "key=" + item.Key
                + " lane=" + item.Lane.ToString()
                + " eye=" + (item.Eye ?? string.Empty)
                + " day=" + (item.CaptureDay ?? string.Empty)
                + " status=" + run.Status.ToString()
                + " outcome=" + DiscOutcomeOf(item, run)
                + " parked=" + run.DiscFailedKeys.Count.ToString(CultureInfo.InvariantCulture)
                + " analyses=" + run.DiscAnalyses.ToString(CultureInfo.InvariantCulture)
                + " pages=" + run.DiscPages.ToString(CultureInfo.InvariantCulture)
                + " tomograms=" + run.DiscTomograms.ToString(CultureInfo.InvariantCulture)
                + " enface=" + (run.DiscEnFace ?? "none")
                + " viewsProblem=" + SafeText(run.DiscViewsProblem, 120)
                + " staged=" + run.Staged.ToString(CultureInfo.InvariantCulture)
                + " alreadyInWorking=" + run.AlreadyInWorking.ToString(CultureInfo.InvariantCulture)
                + " bytes=" + run.DiscBytes.ToString(CultureInfo.InvariantCulture)
                + " discMs=" + run.DiscMs.ToString(CultureInfo.InvariantCulture)
                + " sops=" + string.Join(",", run.DiscSops)
                + " problem=" + (run.DiscProblem ?? string.Empty)
                + " reason=" + SafeText(run.Reason, 200);
        }

        internal static string PachymetryOutcome(
            CirrusHandoffStatus status, bool tried, int analyses, int maps, bool hadAnalysis)
        {
            // Follows the same ladder as DiscOutcome. For example, maps=3 with status Handed gives
            // staged, and maps=0 with analyses=1 gives failed.
            if (maps == 0 && analyses == 0 && !hadAnalysis)
            {
                return tried ? "no-analysis-yet" : "not-reached";
            }

            if (maps > 0)
            {
                return status == CirrusHandoffStatus.Handed ? "staged" : "written-not-staged";
            }

            if (analyses > 0)
            {
                return "failed";
            }

            // A cornea-only result never raises PachyAnalyses, so an item whose only analysis is
            // cornea-only gives no-maps-in-analysis once tried.
            return tried ? "no-maps-in-analysis" : "not-reached";
        }

        /// <summary>
        /// Same line shape as DescribeDisc, plus the queued-numbers count and the numbers problem
        /// and note.
        /// </summary>
        private static string DescribePachymetry(CirrusWorkItem item, ItemRun run)
        {
            return "key=" + item.Key
                + " lane=" + item.Lane.ToString()
                + " eye=" + (item.Eye ?? string.Empty)
                + " day=" + (item.CaptureDay ?? string.Empty)
                + " status=" + run.Status.ToString()
                + " outcome=" + PachyOutcomeOf(item, run)
                + " parked=" + run.PachyFailedKeys.Count.ToString(CultureInfo.InvariantCulture)
                + " analyses=" + run.PachyAnalyses.ToString(CultureInfo.InvariantCulture)
                + " maps=" + run.PachyMaps.ToString(CultureInfo.InvariantCulture)
                + " staged=" + run.Staged.ToString(CultureInfo.InvariantCulture)
                + " alreadyInWorking=" + run.AlreadyInWorking.ToString(CultureInfo.InvariantCulture)
                + " bytes=" + run.PachyBytes.ToString(CultureInfo.InvariantCulture)
                + " pachyMs=" + run.PachyMs.ToString(CultureInfo.InvariantCulture)
                + " sops=" + string.Join(",", run.PachySops)
                + " problem=" + (run.PachyProblem ?? string.Empty)
                + " numbersQueued=" + run.PachyNumbersQueued.ToString(CultureInfo.InvariantCulture)
                + " numbersProblem=" + (run.PachyNumbersProblem ?? string.Empty)
                + " numbersNote=" + (run.PachyNumbersNote ?? string.Empty)
                + " reason=" + SafeText(run.Reason, 200);
        }
    }
}
