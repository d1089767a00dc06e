/*
 * Runs one work item through copy, bundle, convert, optional pachymetry and disc-page steps,
 * staging and sidecar retention, timing each phase and filling an ItemRun that the finally block
 * reports to the engine. Files are copied into a fresh work directory under index-prefixed names,
 * and localToKey and keyToFile map those local paths back to the item's keys so converter,
 * pachymetry and disc outputs can be tied to their source files. A follow-up item (no uploads,
 * some analyses, an enabled report page) skips bundling and only produces pachymetry maps or a
 * disc page. Staging happens only while the generation is active, auto-save is on and storage is
 * authenticated. The work directory is deleted whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Zenlelio;
using LORVIDEX.Dicom.Zenlelio;

namespace AlbeRo.Classes
{
    public sealed partial class CirrusConnectorService
    {
        // Copy, bundle, convert, and stage one work item; the outcome is reported whatever happens.
        private async Task RunItemCoreAsync(CirrusWorkItem item, CancellationToken ct, int generation)
        {
            // Times the whole item; the total is recorded as "item" and passed to AfterItem in the
            // finally block.
            Stopwatch used = Stopwatch.StartNew();
            ItemRun run = new ItemRun();
            // Stays null when the item returns before the work directory is created, so
            // DeleteWorkDirectory then receives null.
            string workRoot = null;
            // A pachymetry item whose report page is switched off on the card is marked off, which
            // makes it ineligible for maps and selects the switched-off reason below; the disc
            // flags work the same way.
            run.PachyOff = IsPachymetryItem(item) && !App.CirrusWantsReport(CirrusReport.Pachymetry);
            bool pachyEligible = IsPachymetryItem(item) && !run.PachyOff;
            run.DiscOff = IsDiscItem(item) && !App.CirrusWantsReport(CirrusReport.OpticDisc);
            bool discEligible = IsDiscItem(item) && !run.DiscOff;
            // Example: Uploads empty, one analysis, a pachymetry item whose report is wanted, so
            // followUp is true and the item goes on with only its analysis; with no analyses it is
            // false.
            bool followUp = (item.Uploads == null || item.Uploads.Count == 0)
                && (pachyEligible || discEligible) && item.Analyses != null && item.Analyses.Count > 0;
            try
            {
                if (item.Uploads == null || item.Uploads.Count == 0)
                {
                    // With nothing to upload and no eligible follow-up there is nothing to
                    // produce, so the item is handed off as deferred without creating any
                    // directory.
                    if (!followUp)
                    {
                        run.Status = CirrusHandoffStatus.Handed;
                        run.Reason = run.PachyOff || run.DiscOff
                            ? "analysis follow-up: report page switched off on the CIRRUS card"
                            : "analysis follow-up: sidecar deferred (no cube in the work item)";
                        run.Deferred = true;
                        return;
                    }
                }

                workRoot = CreateWorkDirectory();
                string srcDir = Path.Combine(workRoot, "src");
                string outputDir = Path.Combine(workRoot, "out");
                Directory.CreateDirectory(srcDir);
                Directory.CreateDirectory(outputDir);

                // ---- copy: every needed resource into the working directory -----------
                run.Phase = "copy";
                // Both maps ignore case, so keys differing only in case count as one source.
                var localToKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var keyToFile = new Dictionary<string, CirrusWorkFile>(StringComparer.OrdinalIgnoreCase);
                // Skipped files and analyses are copied as well as uploads so conversion and the
                // report steps can read them; outputs whose source is not an upload are dropped
                // after conversion.
                List<CirrusWorkFile> allFiles = new List<CirrusWorkFile>();
                if (item.Uploads != null)
                    allFiles.AddRange(item.Uploads);
                if (item.Skipped != null)
                    allFiles.AddRange(item.Skipped);
                if (item.Analyses != null)
                    allFiles.AddRange(item.Analyses);
                Stopwatch copyTime = Stopwatch.StartNew();
                int copyIndex = 0;
                foreach (CirrusWorkFile need in allFiles)
                {
                    // A null entry is skipped, and a key already copied (for example one listed in
                    // both Uploads and Analyses) is copied once, keeping its first CirrusWorkFile.
                    if (need == null || keyToFile.ContainsKey(need.Key))
                        continue;
                    ct.ThrowIfCancellationRequested();
                    // The three-digit prefix keeps sources with the same safe name apart, e.g.
                    // 000_scan and 001_scan; the index advances only for files actually copied.
                    string localPath = Path.Combine(srcDir,
                        copyIndex.ToString("D3", CultureInfo.InvariantCulture) + "_" + SafeLocalName(need.Name));
                    copyIndex += 1;
                    App.WorkSection = "cirrus:copy " + need.Key;
                    CopyResult copied = await CopyToWorkingAsync(need, localPath, ct).ConfigureAwait(false);
                    TouchActivity();
                    // Any copy that is not Ok ends the item: Gone maps to Gone, Failed to Failed,
                    // any other outcome to NotStarted, and the reason carries the outcome, the key
                    // and the problem text if present.
                    if (copied.Outcome != CopyOutcome.Ok)
                    {
                        run.Status = copied.Outcome == CopyOutcome.Gone
                            ? CirrusHandoffStatus.Gone
                            : (copied.Outcome == CopyOutcome.Failed ? CirrusHandoffStatus.Failed : CirrusHandoffStatus.NotStarted);
                        run.Reason = "copy " + copied.Outcome.ToString() + " " + need.Key
                            + (copied.Problem == null ? string.Empty : " " + copied.Problem);
                        return;
                    }
                    localToKey[localPath] = need.Key;
                    keyToFile[need.Key] = need;
                    run.FilesCopied += 1;
                    // Adds the declared Size of the work file, not a length measured on disk.
                    run.BytesCopied += need.Size;
                }
                run.CopyMs = copyTime.ElapsedMilliseconds;
                mSteps.Record("copy", run.CopyMs);

                // ---- bundle: group the copied files into acquisitions ------------------
                run.Phase = "bundle";
                App.WorkSection = "cirrus:bundle " + item.AcquisitionKey;
                Stopwatch bundleTime = Stopwatch.StartNew();
                BundlePlan bundle;
                // A follow-up gets an empty plan, so the convert loop does nothing and no header
                // is reported unreadable.
                if (followUp)
                    bundle = new BundlePlan();
                else
                    bundle = await Task.Run(() => BuildBundlePlan(item, localToKey, keyToFile, ct), ct).ConfigureAwait(false);
                run.BundleMs = bundleTime.ElapsedMilliseconds;
                mSteps.Record("bundle", run.BundleMs);
                // Unreadable keys are kept in the plan and later explain uploads that produced no
                // output.
                if (bundle.UnreadableKeys.Count > 0)
                    run.Flags.Add("host:header-unreadable");

                // ---- convert: one output folder per acquisition -------------------------
                run.Phase = "convert";
                CirrusExportOptions options = CreateExportOptions();
                // Every frame the converter writes is counted through App.RecordOutputFile.
                options.FrameWritten = frame => App.RecordOutputFile();

                var written = new List<WrittenOutput>();
                var reasons = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var sidecarPaths = new List<string>();
                Stopwatch convertTime = Stopwatch.StartNew();
                int acquisitionIndex = 0;
                foreach (CirrusAcquisition acquisition in bundle.Acquisitions)
                {
                    ct.ThrowIfCancellationRequested();
                    // Each acquisition writes into its own two-digit folder: 00, 01, 02 and so on.
                    string folder = Path.Combine(outputDir,
                        acquisitionIndex.ToString("D2", CultureInfo.InvariantCulture));
                    acquisitionIndex += 1;
                    App.WorkSection = "cirrus:convert " + item.AcquisitionKey;
                    CirrusAcquisition captured = acquisition;
                    TouchActivity();
                    CirrusConversionResult result = await Task.Run(
                        () => ConvertAcquisition(captured, folder, options, ct), ct).ConfigureAwait(false);
                    TouchActivity();
                    // MapConversion ties the converter's result back to source keys, adding
                    // entries to written, per-key reasons and run flags.
                    MapConversion(result, folder, localToKey, keyToFile, written, reasons, run.Flags);
                    foreach (string sidecar in result.SidecarFiles)
                        sidecarPaths.Add(Path.Combine(folder, sidecar));
                    try
                    {
                        // Manifests found on disk are collected besides the sidecars the converter
                        // reports; DirectoryNotFoundException derives from IOException, so a
                        // folder never created is tolerated too.
                        sidecarPaths.AddRange(Directory.GetFiles(folder, "*.cirrus-manifest.json"));
                    }
                    catch (IOException) { }
                }
                run.ConvertMs = convertTime.ElapsedMilliseconds;
                mSteps.Record("convert", run.ConvertMs);

                // Only outputs whose source the item asked to upload go further.
                var uploadKeys = new HashSet<string>(
                    item.Uploads != null ? item.Uploads.Select(u => u.Key) : Enumerable.Empty<string>(),
                    StringComparer.OrdinalIgnoreCase);
                // Outputs from skipped or analysis sources are removed here and the removal is
                // flagged.
                if (written.RemoveAll(w => !uploadKeys.Contains(w.SourceKey)) > 0)
                    run.Flags.Add("host:non-upload-output-dropped");
                run.Written = written.Count;

                // Every upload without a surviving output is listed as not converted; its text
                // reason comes from the converter if given, else from the unreadable-header set,
                // and notConverted keeps those texts for Summarize.
                var writtenKeys = new HashSet<string>(written.Select(w => w.SourceKey), StringComparer.OrdinalIgnoreCase);
                var notConverted = new List<string>();
                if (item.Uploads != null)
                {
                    foreach (CirrusWorkFile upload in item.Uploads)
                    {
                        if (!writtenKeys.Contains(upload.Key))
                        {
                            run.NotConverted.Add(upload.Key);
                            if (!reasons.TryGetValue(upload.Key, out string reason))
                                reason = bundle.UnreadableKeys.Contains(upload.Key)
                                    ? "header unreadable after copy"
                                    : "not in the converted series";
                            notConverted.Add(reason);
                        }
                    }
                }

                // ---- pachymetry maps ------------------------------------------------------
                var pachyWritten = new List<WrittenOutput>();
                if (pachyEligible)
                {
                    // Pachymetry runs only for eligible items, including follow-ups whose uploads
                    // list is empty.
                    run.Phase = "pachymetry";
                    run.PachyTried = true;
                    App.WorkSection = "cirrus:pachymetry " + item.AcquisitionKey;
                    try
                    {
                        pachyWritten = await Task.Run(() =>
                            WritePachymetryMaps(item, localToKey, keyToFile, outputDir, options, run, ct), ct).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (!(ex is OperationCanceledException))
                    {
                        pachyWritten = new List<WrittenOutput>();
                        run.PachyNumbers.Clear();
                        run.Flags.Add("pachymetry:unexpected");
                        run.PachyProblem = "unexpected " + ex.GetType().Name;
                        foreach (CirrusWorkFile analysis in item.Analyses ?? new CirrusWorkFile[0])
                            if (!run.PachyFailedKeys.Contains(analysis.Key))
                                run.PachyFailedKeys.Add(analysis.Key);
                    }

                    TouchActivity();
                    // Each failed pachymetry key adds one not-converted key and a matching reason
                    // text.
                    foreach (string failedKey in run.PachyFailedKeys)
                    {
                        run.NotConverted.Add(failedKey);
                        notConverted.Add("pachymetry maps not written: " + (run.PachyProblem ?? "unknown"));
                    }
                }

                // A follow-up's disc page goes out with the maps.
                if (discEligible && followUp)
                    pachyWritten.AddRange(await DiscStepAsync(item, localToKey, keyToFile,
                        outputDir, options, run, notConverted, ct).ConfigureAwait(false));

                // Nothing to stage: a follow-up is handed off, deferred only when no map or page
                // failed; a full item fails, and clearing NotConverted makes the finally block
                // report plain status.
                if (written.Count == 0 && pachyWritten.Count == 0)
                {
                    if (followUp)
                    {
                        run.Status = CirrusHandoffStatus.Handed;
                        if (run.PachyFailedKeys.Count > 0 || run.DiscFailedKeys.Count > 0)
                        {
                            run.Reason = run.PachyFailedKeys.Count > 0
                                ? "analysis follow-up: pachymetry maps not written (" + (run.PachyProblem ?? "unknown") + ")"
                                : "analysis follow-up: disc page not written (" + (run.DiscProblem ?? "unknown") + ")";
                            return;
                        }
                        // For a follow-up, pachymetry eligibility picks the wording; otherwise the
                        // item was disc-only.
                        run.Reason = pachyEligible
                            ? "analysis follow-up: no pachymetry maps (none in the analysis)"
                            : "analysis follow-up: no disc page (not a valid ZENLELIO ONH analysis)";
                        run.Deferred = true;
                        return;
                    }
                    run.Status = CirrusHandoffStatus.Failed;
                    run.Reason = "nothing converted: " + Summarize(notConverted);
                    run.NotConverted.Clear();
                    return;
                }

                // Checked once before any staging; when it fails, written outputs are discarded
                // with the work directory and the item is reported not started.
                if (!IsRunActive(generation) || !App.aAutoSave || !StorageMgr.CheckIfAuthenticated())
                {
                    run.Status = CirrusHandoffStatus.NotStarted;
                    run.Reason = "stopped before staging";
                    return;
                }

                // ---- stage ------------------------------------------------------------------
                run.Phase = "stage";
                Stopwatch stageTime = Stopwatch.StartNew();
                foreach (WrittenOutput output in written.Concat(pachyWritten))
                {
                    App.WorkSection = "cirrus:stage " + output.WorkingName;
                    // When the source key is absent, source stays null and StageAsync receives
                    // that null.
                    keyToFile.TryGetValue(output.SourceKey, out CirrusWorkFile source);
                    // A true result counts as newly staged and a false one as already in the
                    // working area.
                    if (await StageAsync(output, source).ConfigureAwait(false)) run.Staged += 1; else run.AlreadyInWorking += 1;
                    TouchActivity();
                }
                run.StageMs = stageTime.ElapsedMilliseconds;
                mSteps.Record("stage", run.StageMs);

                // The disc page of a full item is built after the rest has staged.
                var discWritten = new List<WrittenOutput>();
                // The disc step of a full item runs after the other outputs have staged, so the
                // run conditions are checked again before its pages are staged.
                if (discEligible && !followUp)
                {
                    discWritten = await DiscStepAsync(item, localToKey, keyToFile,
                        outputDir, options, run, notConverted, ct).ConfigureAwait(false);
                    if (discWritten.Count > 0)
                    {
                        if (!IsRunActive(generation) || !App.aAutoSave || !StorageMgr.CheckIfAuthenticated())
                        {
                            // When stopped, each page's source key is marked disc-failed and not
                            // converted (each once) and the pages are cleared, so the item still
                            // ends as handed with those keys listed.
                            foreach (WrittenOutput page in discWritten)
                            {
                                if (!run.DiscFailedKeys.Contains(page.SourceKey))
                                    run.DiscFailedKeys.Add(page.SourceKey);
                                if (!run.NotConverted.Contains(page.SourceKey))
                                    run.NotConverted.Add(page.SourceKey);
                            }
                            run.DiscProblem = "stopped before staging the page";
                            notConverted.Add("disc page not staged: stopped");
                            discWritten.Clear();
                        }
                    }
                    foreach (WrittenOutput output in discWritten)
                    {
                        App.WorkSection = "cirrus:stage " + output.WorkingName;
                        keyToFile.TryGetValue(output.SourceKey, out CirrusWorkFile source);
                        if (await StageAsync(output, source).ConfigureAwait(false)) run.Staged += 1; else run.AlreadyInWorking += 1;
                        TouchActivity();
                    }
                }

                // Queued after staging, once every map has been through StageAsync.
                QueuePachymetryNumbers(run);
                // Negative byte counts add nothing: outputs of 1000, -1 and 500 bytes give 1500;
                // outputs counted as already in the working area are included.
                run.UploadedBytes = written.Concat(pachyWritten).Concat(discWritten).Sum(w => Math.Max(0L, w.Bytes));

                run.Phase = "sidecars";
                // Sidecars are filtered last, after all outputs are staged, and problems are noted
                // in the run flags.
                run.Sidecars = await KeepAcceptedSidecarsAsync(sidecarPaths, run.Flags);

                run.Status = CirrusHandoffStatus.Handed;
                // The reason stays null when every upload, map and page was produced.
                run.Reason = run.NotConverted.Count == 0 ? null : Summarize(notConverted);
            }
            catch (OperationCanceledException)
            {
                // Cancellation at any phase reports not started, naming the phase reached, and
                // clears the key list so plain status is reported.
                run.Status = CirrusHandoffStatus.NotStarted;
                run.Reason = "interrupted in " + run.Phase + " (connector stopped)";
                run.NotConverted.Clear();
            }
            catch (Exception ex)
            {
                // Any other exception fails the item with the phase and a description of the
                // exception.
                run.Status = CirrusHandoffStatus.Failed;
                run.Reason = run.Phase + " " + CirrusIoFailure.Describe(ex);
                run.NotConverted.Clear();
            }
            finally
            {
                try
                {
                    // A handed item with unconverted keys is reported with that key list; every
                    // other case is reported by status; a failure while reporting is swallowed so
                    // cleanup still runs.
                    if (run.Status == CirrusHandoffStatus.Handed && run.NotConverted.Count > 0)
                        mEngine.ReportHandoff(item.Key, run.NotConverted, run.Reason, run.UploadedBytes);
                    else
                        mEngine.ReportHandoff(item.Key, run.Status, run.Reason, run.UploadedBytes);
                }
                catch { }

                // Cleanup, the item timing and AfterItem run on every path, including early
                // returns and exceptions.
                DeleteWorkDirectory(workRoot);
                mSteps.Record("item", used.ElapsedMilliseconds);
                AfterItem(item, run, used.ElapsedMilliseconds);
            }
        }
    }
}
