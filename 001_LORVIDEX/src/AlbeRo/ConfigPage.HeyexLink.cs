/*
 * Runs a settings page's Heyex scan-import card and the sections around it. Browse rows become
 * HeyexRowVm view models whose status text and colour come from HeyexConnectorService holds and
 * cloud presence. ImportHeyexRowsAsync re-enumerates the chosen scans off the UI thread, splits
 * them into stable and held lists, imports the stable ones, retries the held tail once, and turns
 * the merged HeyexImportRun into status lines. mHeyexImportInFlight, read by
 * UpdateHeyexSelectionControls, stops a second import while one runs. Server discovery keeps one
 * cancellation source in a field shared by RunHeyexFindAsync and CancelHeyexFind; owed-card lines
 * and the CellChek section hydrate their controls behind flags that silence their own change
 * handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.ViewManagement;
using LORVIDEX.Core.Garvilia;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.Heidelberg;
using AlbeRo.Classes;
using Auth0.OidcClient;

namespace AlbeRo
{
    public sealed partial class ConfigPage : Page
    {
        #region HEYEX eye scan link

        /// <summary>
        /// The plain-English sentence under each HEYEX scan row, for a patient who has never heard of "HEYEX" or "layer boundaries".
        /// </summary>
        private static string DescribeHeyexInDradeZa(HeyexBrowseRow row)
        {
            // A hold that is still doing something is the most truthful thing to say about the row.
            HeyexSettleState settle;
            // The hold check is skipped for imported rows and for rows with no Entry. A row under
            // a hold reads StillWritingSentence whatever its cloud presence. The HeyexSettleState
            // that comes out is not used.
            if (!row.AlreadyImported && row.Entry != null && HeyexConnectorService.Instance.TryGetHold(row.Entry.Sid, out settle))
                return HeyexConnectorService.StillWritingSentence;

            if (row.AlreadyImported)
            {
                // Say when the import landed.
                string importedWhen = row.LedgerUtcTicks > 0L ? new DateTime(row.LedgerUtcTicks, DateTimeKind.Utc).ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture) : null;
                // A LedgerUtcTicks of zero or less gives no time, so only the prefix is returned,
                // with no comma. A positive value is read as UTC ticks, turned into local time and
                // formatted with the current culture's short general pattern.
                return "in DradeZa" + (importedWhen == null ? string.Empty : ", " + importedWhen);
            }

            // Rows that are not imported get HeyexBrowse.StatusText plus a suffix chosen by cloud
            // presence. Only Present replaces the status text entirely, with the matched date and
            // its source.
            switch (row.CloudPresence)
            {
                case HeyexCloudPresence.Present:
                    // CloudMatchDateOnly picks the short date pattern "d" over date-and-time "g",
                    // so a match known only to the day shows no midnight time. A missing match
                    // date reads "date unknown", and a blank source reads "other source".
                    return "in DradeZa, " + (row.CloudMatchLocal.HasValue ? row.CloudMatchLocal.Value.ToString(row.CloudMatchDateOnly ? "d" : "g", System.Globalization.CultureInfo.CurrentCulture) : "date unknown")
                        + (string.IsNullOrWhiteSpace(row.CloudMatchSource) ? " · other source" : " · " + row.CloudMatchSource);

                case HeyexCloudPresence.ExportOnly:
                    return HeyexBrowse.StatusText(row) + " (only a report export is there)";

                case HeyexCloudPresence.Checking:
                    return HeyexBrowse.StatusText(row) + " · checking…";

                case HeyexCloudPresence.NoMrn:
                    return HeyexBrowse.StatusText(row) + " (no HEYEX ID or birth date to check)";

                case HeyexCloudPresence.Unknown:
                    return HeyexBrowse.StatusText(row) + " (patient not in DradeZa)";

                case HeyexCloudPresence.PatientAmbiguous:
                    return HeyexBrowse.StatusText(row) + " (? several patients have this ID)";

                case HeyexCloudPresence.Failed:
                    return HeyexBrowse.StatusText(row) + " (? couldn't check the cloud)";
            }

            // Any presence value not listed above, including ones added to the enum later, falls
            // back to the bare status text.
            return HeyexBrowse.StatusText(row);
        }

        /// <summary>
        /// row.Entry is dereferenced without a null check, so every row passed here must carry an
        /// Entry. The view model's status starts from row.Status and is then overridden while the
        /// connector holds the scan.
        /// </summary>
        private static HeyexRowVm BuildHeyexRow(HeyexBrowseRow row)
        {
            var entry = row.Entry;
            // ExamUtc is converted to local time once. The result feeds both the short "g" cell
            // and the full "F" tooltip, which also appends ExamTimeSource in brackets.
            DateTime? examLocal = entry.ExamUtc.HasValue ? entry.ExamUtc.Value.ToLocalTime() : null;

            // Blank text fields show an em dash, and so does a BscanCount of zero or less. For
            // example, FolderName "F1", Sid 42, no type name, no layers and no stamp give the
            // tooltip "F1  scan 42  (counts from HEYEX's database; exact after import)".
            var vm = new HeyexRowVm
            {
                Row = row,
                Sid = entry.Sid,
                Exam = examLocal.HasValue ? examLocal.Value.ToString("g", System.Globalization.CultureInfo.CurrentCulture) : "(no time)",
                ExamTooltip = examLocal.HasValue ? examLocal.Value.ToString("F", System.Globalization.CultureInfo.CurrentCulture) + " (" + entry.ExamTimeSource.ToString() + ")" : "HEYEX recorded no exam time for this scan",
                Patient = HeyexBrowse.PatientText(entry),
                HeyexId = string.IsNullOrWhiteSpace(entry.PatientId) ? "—" : entry.PatientId,
                Dob = string.IsNullOrWhiteSpace(entry.BirthDate) ? "—" : entry.BirthDate,
                Eye = HeyexBrowse.EyeText(entry.Eye),
                Scans = entry.BscanCount > 0 ? entry.BscanCount.ToString(System.Globalization.CultureInfo.CurrentCulture) : "—",
                Device = string.IsNullOrWhiteSpace(entry.DeviceName) ? "—" : entry.DeviceName,
                Tooltip = entry.FolderName + "  scan " + entry.Sid.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + (string.IsNullOrWhiteSpace(entry.TypeName) ? string.Empty : "  " + entry.TypeName)
                    + (entry.HasLayers ? "  (layer boundaries present)" : string.Empty)
                    + (entry.HasSdbStamp ? string.Empty : "  (counts from HEYEX's database; exact after import)"),
                CanImport = row.CanImport
            };

            // The row's own status is applied first. This way a row with no hold still gets text,
            // brush and status set in one place.
            ApplyHeyexStatus(vm, row.Status, HeyexBrowse.StatusText(row));

            HeyexSettleState settle;
            // The override keeps New as New and turns every other status into NotImported. Both
            // values share one colour in ApplyHeyexStatus, so a held row looks the same whatever
            // it was before, while its filterable status stays close to the original.
            if (!row.AlreadyImported && HeyexConnectorService.Instance.TryGetHold(entry.Sid, out settle))
            {
                // Still writing — shown yellow.
                ApplyHeyexStatus(vm, row.Status == HeyexBrowseStatus.New ? HeyexBrowseStatus.New : HeyexBrowseStatus.NotImported, HeyexConnectorService.StillWritingSentence);
            }

            return vm;
        }

        /// <summary>
        /// Text, brush and status are set together, so the three can't drift apart. Imported and
        /// Failed each get their own colour, New and NotImported share one, and every other status
        /// gets the fallback. A new brush is made on each call.
        /// </summary>
        private static void ApplyHeyexStatus(HeyexRowVm vm, HeyexBrowseStatus status, string text)
        {
            vm.StatusText = text;

            Windows.UI.Color colour;
            switch (status)
            {
                case HeyexBrowseStatus.Imported:
                    colour = Windows.UI.Color.FromArgb(255, 0x9F, 0xD4, 0x9F);
                    break;
                case HeyexBrowseStatus.Failed:
                    colour = Windows.UI.Color.FromArgb(255, 0xE8, 0xA0, 0x9A);
                    break;
                case HeyexBrowseStatus.New:
                case HeyexBrowseStatus.NotImported:
                    colour = Windows.UI.Color.FromArgb(255, 0xF0, 0xD0, 0x80);
                    break;
                default:
                    colour = Windows.UI.Color.FromArgb(255, 0xA0, 0xA0, 0xA0);
                    break;
            }

            vm.StatusBrush = new SolidColorBrush(colour);
            vm.Status = status;
        }

        /// <summary>
        /// Checking or unchecking a row only refreshes the buttons. The counts are recomputed from
        /// mHeyexRows each time rather than tracked as a running total.
        /// </summary>
        private void HeyexItem_Checked(object sender, RoutedEventArgs e) => UpdateHeyexSelectionControls();
        private void HeyexItem_Unchecked(object sender, RoutedEventArgs e) => UpdateHeyexSelectionControls();

        private void HeyexSelectAllShown_Click(object sender, RoutedEventArgs e)
        {
            // Only importable rows are ticked. Rows that cannot import keep whatever IsSelected
            // value they had.
            foreach (var row in mHeyexRows.Where(r => r.CanImport))
                row.IsSelected = true;
            UpdateHeyexSelectionControls();
        }

        private void HeyexClearSelection_Click(object sender, RoutedEventArgs e)
        {
            // Clearing unticks every row, including rows that cannot import, so nothing stays
            // selected out of sight.
            foreach (var row in mHeyexRows)
                row.IsSelected = false;
            UpdateHeyexSelectionControls();
        }

        private System.Collections.Generic.List<HeyexRowVm> HeyexSelectedRows()
        {
            // A row counts only when it is both ticked and importable. A ticked row that has since
            // lost CanImport is left out of the button count and of any import.
            return mHeyexRows.Where(row => row.IsSelected && row.CanImport).ToList();
        }

        private void UpdateHeyexSelectionControls()
        {
            if (btnHeyexImportSelected == null)
                return;                       // Before InitializeComponent has returned.

            // For example, three ticked rows, one of them no longer importable, with five
            // importable rows shown, give the label "Import selected (2)". Select-all stays
            // enabled because shown is 5.
            int selected = HeyexSelectedRows().Count;
            int shown = mHeyexRows.Count(r => r.CanImport);

            btnHeyexImportSelected.Content = "Import selected (" + selected.ToString(System.Globalization.CultureInfo.CurrentCulture) + ")";
            // Import needs a selection, no import or browse running, and a chosen root. Select-all
            // and Clear only need no import running, so they stay usable while a browse is
            // refreshing.
            btnHeyexImportSelected.IsEnabled = selected > 0 && !mHeyexImportInFlight && !mHeyexBrowseInFlight && mHeyexRootSet;
            btnHeyexSelectAllShown.IsEnabled = shown > 0 && !mHeyexImportInFlight;
            btnHeyexClearSelection.IsEnabled = selected > 0 && !mHeyexImportInFlight;
        }

        private async void HeyexImportSelected_Click(object sender, RoutedEventArgs e)
        {
            var selected = HeyexSelectedRows();
            if (selected.Count == 0)
                return;                       // Defence in depth — the button is already disabled.

            // The selection is passed as a copied list, so rows ticked or unticked during the
            // import do not change the batch being imported.
            await ImportHeyexRowsAsync(selected);
        }

        private async void HeyexImportRow_Click(object sender, RoutedEventArgs e)
        {
            // The row's import button takes its view model from DataContext. A missing or
            // non-importable model is ignored without any message.
            var vm = (sender as FrameworkElement)?.DataContext as HeyexRowVm;
            if (vm == null || !vm.CanImport)
                return;

            // A one-item list takes the single-scan path in ImportHeyexRowsAsync, with its own
            // status wording and patient name.
            await ImportHeyexRowsAsync(new System.Collections.Generic.List<HeyexRowVm>{ vm });
        }

        /// <summary>
        /// The only import path for both buttons. The in-flight flag is set before the first await,
        /// so a second click during enumeration returns straight away. Every exit, including that
        /// early return, passes through the finally that re-reads the flag and refreshes the
        /// buttons.
        /// </summary>
        private async Task ImportHeyexRowsAsync(List<HeyexRowVm> selected)
        {
            try
            {
                // This early return still runs the finally. The flag is already true there, so it
                // is left alone and only the buttons are refreshed.
                if (mHeyexImportInFlight)
                    return;
                mHeyexImportInFlight = true;
                UpdateHeyexSelectionControls();

                // single changes three things: the status wording, whether a patient name reaches
                // the ID-conflict remedy, and the "scan" or "batch" wording in the maintenance
                // line.
                bool single = selected.Count == 1;
                string single_patient_name = null; // The patient's name for a single import — used only in the "recently on the clinic's sharing database" question.
                List<HeyexSeriesIndexEntry> batch;
                if (single)
                {
                    // Enumerate just this scan into a fresh index, leaving the browse list itself untouched.
                    var one = await Task.Run(() => HeyexConnectorService.Instance.EnumerateScans(sid => sid == selected[0].Sid));
                    // If the scan can no longer be found, batch is empty. The background step then
                    // imports nothing and reports no results.
                    batch = one.Entries;
                    var bits = new List<string>();
                    if (!string.IsNullOrWhiteSpace(selected[0].Patient))
                        bits.Add(selected[0].Patient);
                    if (!string.IsNullOrWhiteSpace(selected[0].Exam))
                        bits.Add(selected[0].Exam);
                    // The status joins whichever of patient and exam are not blank with " · ", for
                    // example "Importing <patient>  ·  <exam>…". If both are blank it reads
                    // "Importing …".
                    txtHeyexImportStatus.Text = "Importing " + string.Join("  ·  ", bits) + "…";
                    // The name is kept only when enumeration found exactly one entry with a known
                    // identity. In every other case it stays null, and the conflict remedy gets no
                    // name.
                    if (batch.Count == 1 && batch[0].IdentityKnown)
                        single_patient_name = batch[0].Patient.ToString();
                }
                else
                {
                    // A batch starts from the entries taken when the list was browsed. The
                    // background step re-enumerates each one by Sid before anything is imported.
                    batch = selected.Select(r => r.Entry).ToList();
                    txtHeyexImportStatus.Text = "Importing " + batch.Count.ToString(System.Globalization.CultureInfo.CurrentCulture) + " scans…";
                }

                // True while the import below overlaps HEYEX's daily maintenance window — Util.IsHeyexMaintenanceWindowNow.
                // Set once here, then read by the outcome lines further down and the batch summary, so no three callers disagree.
                bool maintenance = Util.IsHeyexMaintenanceWindowNow();

                // Imagepool_LOGS first: the OCT JPEG is detached as SOON as it lands, which deletes the very file we need to tell a damaged capture from a mangled download.
                Func<List<HeyexSeriesIndexEntry>, HeyexImportRun> run = entries =>
                {
                    // cleanup is filled through Import's out parameter. The finally passes it to
                    // ImportScratch.Cleanup even when Import throws, and in that case it may still
                    // be null.
                    List<string> cleanup = null;
                    try
                    {
                        // Import gets the entries, Media.Wsi, an upload callback that returns only
                        // UploadFileAsync's Success flag, and a status callback. Its
                        // HeyexImportRun is what the later merge works on.
                        return HeyexImporter.Import(entries, Media.Wsi, async (destinationPath, localId) =>
                        {
                            var upload = await ImageUploadService.UploadFileAsync(localId, destinationPath);
                            return upload.Success;
                        }, status =>
                        {
                            // Status updates are posted to the dispatcher without waiting, so the
                            // import thread never blocks on the UI. A null status clears the text.
                            _ = Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, () =>
                            {
                                txtHeyexImportStatus.Text = status ?? string.Empty;
                            });
                        }, cleanupScratchDirectories: out cleanup);
                    }
                    finally
                    {
                        // Remove directories only after the run-wide root has outlived every SQLite handle created under it.
                        ImportScratch.Cleanup(cleanup);
                    }
                };

                // The whole partition, import and recovery sequence runs on the thread pool. It
                // reaches page controls only through run's dispatched status callback, and it
                // reassigns the captured batch list as rows settle.
                HeyexImportRun result = await Task.Run(() =>
                {
                    var connector = HeyexConnectorService.Instance;
                    List<HeyexSeriesIndexEntry> current;
                    var stableting = new List<HeyexSeriesIndexEntry>();
                    var heldting = new List<HeyexSeriesIndexEntry>();
                    // First pass: each entry is re-enumerated by Sid. Exactly one match is probed.
                    // Zero or several matches put the original, stale entry on the held list
                    // without a probe.
                    foreach (var entry in batch)
                    {
                        var latest = connector.EnumerateScans(sid => sid == entry.Sid).Entries;
                        current = latest.Count == 1 ? latest : null;
                        if (current == null)
                        {
                            heldting.Add(entry);
                            continue;
                        }

                        var probe = connector.ProbeScan(current[0]);
                        // Whatever HeyexSettlePolicy reports as dynamic is held, and the rest is
                        // imported together in a single run.
                        if (HeyexSettlePolicy.IsReportedDynamic(probe))
                            heldting.Add(current[0]);
                        else
                            stableting.Add(current[0]);
                    }

                    // When nothing is stable, an empty run carrying Media.Wsi stands in. This
                    // keeps Results and Entries non-null for the merge and the outcome lines.
                    HeyexImportRun value = stableting.Count > 0
                        ? run(stableting)
                        : new HeyexImportRun
                        {
                            Results = new List<HeyexScanImportResult>(),
                            Entries = new List<HeyexSeriesIndexEntry>(),
                            Wsi = Media.Wsi
                        };

                    // One targeted second snapshot for only the short HELD tail. Still-changing residents get the
                    // documented second run; all other held rows stop at the clear terminal state below. Longer
                    // snapshot ages above remain healthy STABLE scans, not blanket batch failures.
                    if (heldting.Count > 0)
                    {
                        // survivors collects held entries that are still reported dynamic on a
                        // second look. Only these go through the settle and recovery logic below.
                        var survivors = new List<HeyexSeriesIndexEntry>();
                        // The snapshot time is read once, so every survivor is observed against
                        // the same moment.
                        var snapshot_current = Util.GetUnixTime();
                        int snapshot_index;
                        int second_index;
                        foreach (var candidate in heldting)
                        {
                            HeyexSeriesIndexEntry fresh = null;
                            // A candidate that still does not enumerate to exactly one row gets no
                            // new hold here. It stays in the held list and is reported as in
                            // progress.
                            var again = connector.EnumerateScans(sid => sid == candidate.Sid).Entries;
                            if (again.Count == 1)
                                fresh = again[0];

                            if (fresh != null && HeyexSettlePolicy.IsReportedDynamic(connector.ProbeScan(fresh)))
                                survivors.Add(fresh);
                            else if (fresh != null)
                                connector.HoldForTimestampWindow(HeyexRowVm.SyntheticSidFor(Math.Max(1L, candidate.Sid), fresh.FolderName ?? candidate.FolderName), false);
                        }

                        // A large snapshot may age a tiny genuine scan past the 120-second observation window.
                        // HEYEX's ImageFormat terminal states are the affirmative snapshot proof: stable regular
                        // rows are forced WHOLE; unchanged DYNAMIC rows are recovered. Still-changing rows remain
                        // held until their own follow-up poll can observe a stable run.
                        int settled_count = 0;
                        // Each survivor ends in exactly one of three ways: settled by buffer
                        // count, recovered from an observation, or put back under a timestamp
                        // hold. Only the first two count toward settled_count.
                        foreach (var survivor in survivors)
                        {
                            snapshot_index = -1;
                            // The batch row is found by folder name, ignoring case and treating
                            // null as empty. The first match wins, so duplicate folder names
                            // always resolve to the earliest row.
                            for (int probe_index = 0; probe_index < batch.Count; probe_index++)
                            {
                                if (string.Equals(batch[probe_index].FolderName ?? string.Empty, survivor.FolderName ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                                {
                                    snapshot_index = probe_index;
                                    break;
                                }
                            }

                            // A survivor whose folder is not in the batch is skipped entirely. It
                            // is not settled, not held and not counted.
                            if (snapshot_index < 0)
                                continue;

                            // The two generation baselines limit the dynamic streams to those
                            // recorded between the snapshot row and the current row. Those streams
                            // are then filtered to the folder leaf name of the batch row.
                            int current_generation = connector.DynamicGenerationBaseline(survivor);
                            int snapshot_generation = connector.DynamicGenerationBaseline(batch[snapshot_index]);
                            var stored = connector.DynamicStreamsAfter(snapshot_generation, current_generation).Where(item => string.Equals(Path.GetFileName(item.FolderPath ?? string.Empty), Path.GetFileName(batch[snapshot_index].FolderPath ?? string.Empty), StringComparison.OrdinalIgnoreCase)).ToList();
                            // If exactly one of the terminal rows is still dynamic WITHOUT proven transient rows, do not
                            // wait for a file watcher. Clear the record to the terminal row and import the recovered WHOLE scan.
                            HeyexScheduledPoll.Observation observation = null;
                            // An observation is built only when no streams were stored and Observe
                            // ranks the pair at or above TerminalProof. Otherwise observation
                            // stays null and cannot cause a recovery.
                            if (stored.Count == 0 && HeyexScheduledPoll.Observe(batch[snapshot_index], survivor, snapshot_current).CompareTo(HeyexScheduledPoll.TerminalProof) >= 0)
                            {
                                second_index = -1;
                                for (int probe_index = 0; probe_index < batch.Count; probe_index++)
                                {
                                    if (string.Equals(batch[probe_index].FolderName ?? string.Empty, survivor.FolderName ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                                    {
                                        second_index = probe_index;
                                        break;
                                    }
                                }
                                // When the second folder search finds nothing, null is passed as
                                // the snapshot row rather than an index out of range.
                                observation = HeyexScheduledPoll.NextObservation((second_index >= 0 ? batch[second_index] : null), survivor, snapshot_current, connector.ProbeScan(survivor));
                            }

                            // Settling by buffer count takes priority over the observation. Either
                            // outcome replaces the batch row with the settled entry and adds one
                            // to settled_count, which later triggers the second partition.
                            var settled = connector.SettleIfBufferCountReached(survivor, stored);
                            if (settled != null)
                            {
                                batch[snapshot_index] = settled;
                                settled_count++;
                            }
                            else if (observation != null)
                            {
                                // A recovered entry has its buffer count remembered and is put
                                // under a settle hold, then counted. The log entry is written only
                                // when slog returns true for it.
                                connector.RememberObservedBufferCount(observation.Entry);
                                if (slog(observation.Entry, "heyex.heldScanRecovered"))
                                {
                                    // The log pairs the recovered buffer counts and end sentinel
                                    // with the snapshot row's counts and presence flags. Sid is
                                    // written in invariant digits.
                                    var transition_logging = new System.Collections.Generic.Dictionary<string, string>()
                                    {
                                        { "recoveredBufImg", BufferCountText(observation.FinalBufImg, 0) }, { "recoveredBufRef", BufferCountText(observation.FinalBufRef, 0) },
                                        { "recoverySentinel", TimestampSentinelText(observation.FinalEndTick, 0) }, { "sid", survivor.Sid.ToString(System.Globalization.CultureInfo.InvariantCulture) },
                                        { "snapshotBufImg", BufferCountText(batch[snapshot_index].BufImg, batch[snapshot_index].ImagePresent) }, { "snapshotBufRef", BufferCountText(batch[snapshot_index].BufRef, batch[snapshot_index].ReferencePresent) }
                                    };
                                    ls("pageconfig", "heyex.heldScanRecovered", "HEYEX held scan recovered from reported completion", null, transition_logging, null);
                                }
                                batch[snapshot_index] = observation.Entry;
                                connector.HoldForSettle(observation.Entry);
                                settled_count++;
                            }
                            else
                            {
                                // With neither outcome, the current survivor replaces the stale
                                // batch row. This way the later re-enumeration starts from the
                                // newest copy.
                                batch[snapshot_index] = survivor;
                                // Any still-held survivor asks the live dispatcher to own a scheduled poll. An EMPTY
                                // snapshot for an uncounted device has no snapshot generation/terminal set; an exact
                                // current row may become recoverable after one more poll. A non-empty serial-stream
                                // snapshot drives the incomplete-holding path itself and still needs the follow-up poll.
                                connector.HoldForTimestampWindow(survivor, snapshot_index >= 0 && batch[snapshot_index].BufImg < 0 && batch[snapshot_index].BufRef < 0);
                            }
                        }

                        // A second partition and import happen only when at least one survivor
                        // settled or was recovered. Otherwise the first run's results stand, and
                        // the held list is reported as is.
                        if (settled_count > 0)
                        {
                            // The ORIGINAL command's batch contains the scans database-first recovery forced WHOLE (including
                            // boundary-rescaled inputs preserved in the synthetic held index). Without this prune, the
                            // enclosing re-import below re-reads HELD-only results, terminalises an empty successful batch
                            // and aborts its remaining stable work.
                            var imported_sids = new HashSet<long>(value.Results.Where(row => row != null && row.Success).Select(row => row.Sid));
                            // Batch rows whose Sid already succeeded in the first run are dropped.
                            // For example, Sids {5, 7, 9} with 5 imported leave {7, 9} to be
                            // checked again.
                            batch = batch.Where(entry => !imported_sids.Contains(entry.Sid)).ToList();
                            // Every survivor leaves the held list by folder name, whether it
                            // settled or not. The passes below add back those that are still
                            // dynamic or cannot be found.
                            foreach (var survivor in survivors)
                            {
                                heldting.RemoveAll(entry => string.Equals(entry.FolderName ?? string.Empty, survivor.FolderName ?? string.Empty, StringComparison.OrdinalIgnoreCase));
                            }
                            // Rows that cannot be found are added to the held list only when no
                            // held row shares their folder name. Found rows are probed and sorted
                            // again.
                            foreach (var entry in batch)
                            {
                                var latest = connector.EnumerateScans(sid => sid == entry.Sid).Entries;
                                current = latest.Count == 1 ? latest : null;
                                if (current == null)
                                {
                                    if (!heldting.Any(held => string.Equals(held.FolderName ?? string.Empty, entry.FolderName ?? string.Empty, StringComparison.OrdinalIgnoreCase)))
                                        heldting.Add(entry);
                                    continue;
                                }

                                var probe = connector.ProbeScan(current[0]);
                                if (HeyexSettlePolicy.IsReportedDynamic(probe))
                                    heldting.Add(current[0]);
                                else
                                    stableting.Add(current[0]);
                            }

                            // The stable list is emptied, so only the next pass decides what goes
                            // into the second import.
                            stableting.Clear();
                            foreach (var entry in batch)
                            {
                                var latest = connector.EnumerateScans(sid => sid == entry.Sid).Entries;
                                current = latest.Count == 1 ? latest : null;
                                if (current == null)
                                {
                                    if (!heldting.Any(held => string.Equals(held.FolderName ?? string.Empty, entry.FolderName ?? string.Empty, StringComparison.OrdinalIgnoreCase)))
                                        heldting.Add(entry);
                                    continue;
                                }

                                // A row whose folder already has a held copy is never treated as
                                // stable, even when its probe reads as regular. It is not added
                                // twice either.
                                bool already_has_held_copy = heldting.Any(held => string.Equals(held.FolderName ?? string.Empty, current[0].FolderName ?? string.Empty, StringComparison.OrdinalIgnoreCase));
                                var probe = connector.ProbeScan(current[0]);
                                // A database-first recovery keeps only the terminal fragment's BufImg/BufRef shell, so its
                                // DOCOSCF row can decode as a one-scan REGULAR group and look "stable". The recovered row is
                                // not eligible for the stable import partition; this batch already imported its packets.
                                if (HeyexSettlePolicy.IsReportedDynamic(probe) || already_has_held_copy)
                                {
                                    if (!already_has_held_copy)
                                        heldting.Add(current[0]);
                                }
                                else
                                {
                                    stableting.Add(current[0]);
                                }
                            }

                            var remaining = stableting.Count > 0 ? run(stableting) : new HeyexImportRun { Results = new List<HeyexScanImportResult>(), Entries = new List<HeyexSeriesIndexEntry>(), Wsi = Media.Wsi };
                            if (remaining.Results.Count > 0)
                            {
                                // When the first run produced no results, the second run's object
                                // is returned unchanged, including its own HeldEntries. The final
                                // assembly below is skipped in that case.
                                if (value.Results.Count == 0)
                                    return remaining;

                                // Results for Sids imported again replace the first run's. For
                                // example, value {7 failed} and remaining {7 succeeded, 9
                                // succeeded} give {7 succeeded, 9 succeeded}. Entries are appended
                                // as they are.
                                var remaining_sids = new HashSet<long>(remaining.Results.Select(row => row.Sid));
                                value.Results.RemoveAll(row => remaining_sids.Contains(row.Sid));
                                value.Results.AddRange(remaining.Results);
                                value.Entries.AddRange(remaining.Entries);
                                // The second run's Wsi takes over only when it is non-null.
                                if (remaining.Wsi != null)
                                    value.Wsi = remaining.Wsi;
                            }
                        }
                    }

                    // HeldEntries is this call's held list when it has any rows, and otherwise
                    // whatever the first run reported.
                    return new HeyexImportRun { Results = value.Results, Entries = value.Entries, Wsi = value.Wsi, HeldEntries = heldting.Any() ? heldting : value.HeldEntries };
                });

                // Failed to connect: the WSI already had the Heyex id for this patient under a different hospital_number,
                // so Heyex_Patient_Id_Is_Unique rejected the set — and was rolled back, nothing half-written.
                // The remedy belongs to DradeZa (EditPatientPage), so hand the OPERATOR to it rather than just printing an identical error.
                //
                // When the backend says it ALSO has a sharing database for this clinic the batch was not abandoned because the patient was already here —
                // the outcome row below reads "recently on the clinic's sharing database", and the operator is handed a second door rather than a dead end.
                if (HeyexConnectorService.Instance.LastImportFailure == HeyexImportFailure.HeyexIdAlreadyInUse)
                    await OfferHeyexIdConflictRemedyAsync(single_patient_name, HideSharingDatabaseSentence: !HeyexHasSharingDatabase());

                // Per-scan outcome line — the operator's record that one scan in a batch did NOT come across.
                var lines = new List<string>();
                // The three flags record what kinds of outcome the per-scan pass saw. any_success
                // decides the "Imported what was ready;" prefix and the final message; the other
                // two are only set here.
                bool any_success = false;
                bool any_failure = false;
                bool any_skip = false;
                foreach (var scan_result in result.Results)
                {
                    if (scan_result.Success)
                    {
                        any_success = true;
                        continue;
                    }

                    // The label falls back from patient, to folder, to "scan <sid>" in invariant
                    // digits, so a failure with no matching entry still names something.
                    var entry = result.Entries.FirstOrDefault(e => e.Sid == scan_result.Sid);
                    string label = entry != null ? (string.IsNullOrWhiteSpace(entry.Patient) ? entry.FolderName : entry.Patient) : ("scan " + scan_result.Sid.ToString(System.Globalization.CultureInfo.InvariantCulture));

                    // A capture that was not complete counts as a skip, not a failure. When
                    // Incomplete is null, a fixed sentence about the scan still being written is
                    // used instead.
                    if (scan_result.IncompleteCapture)
                    {
                        // The patient-facing name (IncompleteReason.PatientSentence), as on the iNUM page.
                        lines.Add("Skipped — " + label + ": " + (scan_result.Incomplete?.PatientSentence ?? "the scan was still being written"));
                        any_skip = true;
                    }
                    else
                    {
                        // Any other failure reports the importer's own Message after the label.
                        lines.Add("Skipped — " + label + ": " + scan_result.Message);
                        any_failure = true;
                    }
                }

                // The "recently" wording is true only while the batch's start times sit inside the sharing window — re-checked here, so a long-open card printing minutes later cannot claim it.
                var recent_starts = new List<long>(result.Entries.Count);
                // Start times are taken from every enumerated entry, whether or not it succeeded.
                foreach (var enumerated_entry in result.Entries)
                    recent_starts.Add(enumerated_entry.StartTime);
                // "Recently" wording needs all three: a maintenance window, a backend-only reason,
                // and either no entries at all or every start recently begun.
                bool skip_recently_wording = maintenance && HeyexWsiOnlyReason(result.OnlyInBackendReason) != null && (recent_starts.Count == 0 || HeyexConnectorService.AllRecentlyStarted(recent_starts));

                // A date-only start time is the same collapsed-day trap — the window's very beginning and very end never read as "recently".
                bool skip_start_times_date_only = recent_starts.Count > 0 && recent_starts.All(value => !HeyexHelper.NonPlausibleDatetime(value) && HeyexHelper.TimeOnlyFromLong(value) == TimeSpan.Zero);
                // HeldEntries must be non-null here. A null throws ArgumentNullException, which
                // the catch below reports in an error dialog. Each held entry gets one "In
                // progress" line.
                foreach (HeyexSeriesIndexEntry held_entry in (result.HeldEntries ?? throw new ArgumentNullException("result.HeldEntries")))
                {
                    lines.Add("In progress — " + HeyexPatientLabel(held_entry) + HeyexScanStartClause(held_entry.StartTime, skip_start_times_date_only) + ": still being written — checking again shortly.");
                }

                // Each enumerated entry can add up to two lines: an "imported but may be
                // incomplete" line, and a "recently on the sharing database" skip line.
                foreach (var entry in result.Entries)
                {
                    // Only a successful import that started recently during maintenance gets this
                    // warning. single switches the tail between "in that scan" and "in that
                    // batch".
                    if (maintenance && HeyexConnectorService.IsRecentlyStarted(entry.StartTime) && result.Results.Any(r => r.Sid == entry.Sid && r.Success))
                    {
                        lines.Add("Imported — " + HeyexPatientLabel(entry) + HeyexScanStartClause(entry.StartTime, skip_start_times_date_only) + ": started minutes ago (" + Util.HeyexMaintenanceWindowLabel + "), so it (and a little of anything else" + (single ? " in that scan)" : " in that batch)") + " may be missing — ask the clinic to re-run it.");
                    }
                    // In practice only skip_recently_wording matters here, because that flag
                    // already requires maintenance and a non-null reason.
                    if (!maintenance || HeyexWsiOnlyReason(result.OnlyInBackendReason) == null || !skip_recently_wording)
                        continue;

                    // stored decides which of two sentences follows: copied but still changing, or
                    // not copied and worth retrying in a few minutes.
                    bool stored = result.Results.Any(r => r.Sid == entry.Sid && r.Success);
                    lines.Add("Skipped — " + HeyexPatientLabel(entry) + HeyexScanStartClause(entry.StartTime, skip_start_times_date_only) + (stored
                        ? ": recently on the clinic's sharing database; essential maintenance copied it into DradeZa during the import's heartbeat window, and its own state is still changing. Checking again shortly."
                        : ": recently on the clinic's sharing database; essential maintenance is updating its files, so this is probably temporary — import again in a few minutes."));
                }

                // One line for the batch as a whole, and only when it earned one — a genuine conflict or a live backend.
                {
                    // At most one batch-wide line is added, and only when HeyexWsiOnlyReason
                    // returns a reason.
                    var offered = HeyexWsiOnlyReason(result.OnlyInBackendReason);
                    if (offered != null)
                        lines.Add(HeyexBrowse.WsiOnlyMessage(offered));
                }

                // Didn't belong here: the scan carried a DOB that no longer matched the patient it was filed under, so it was set aside rather than copied.
                // The wording comes from the diagnosed reason, so a date the scan doesn't carry gets its own true sentence rather than "different date of birth".
                foreach (var entry in result.Entries)
                    if (entry.DobMismatch)
                        lines.Add("Skipped — " + HeyexPatientLabel(entry) + ": " + IngestSkippedMessage.QuarantinePatientLine(entry.DobMismatchReason, LORVIDEX.Core.Ingest.IngestPatientLineStyle.Specific) + ".");

                // Scans Imagepool_LOGS owns outright, named and grouped.
                IngestSkippedMessage.HeyexDamagedPacketSummary(result.Entries, lines, patientLabelOf: HeyexPatientLabel, delimiter: " · ");

                // Bad DECLARED COLOUR codings — packets whose ExpCodeName formula claims a colour space OCT.ExportPreamble cannot produce, omitted from the parse. Each gets a line NAMING the HEYEX scan and its declared coding, plus one summary line when several declared the same coding: "scan 1232990670 declared CS_sRGB_none_Bits24" is something the operator can hand to support.
                if (result.ColourMismatch != null && result.ColourMismatch.Count > 0)
                {
                    // Each non-blank folder name maps, ignoring case, to its first entry. Later
                    // entries with the same folder are dropped from the lookup.
                    var scans_by_folder = result.Entries.Where(entry => !string.IsNullOrWhiteSpace(entry.FolderName)).GroupBy(entry => entry.FolderName, StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.First());
                    var by_folder = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                    var ordered_folders = new List<string>();
                    // by_folder collects the distinct declared codings per folder, and
                    // ordered_folders keeps the order folders were first seen. Mismatches whose
                    // path has a blank leaf name are skipped.
                    foreach (var mismatch in result.ColourMismatch)
                    {
                        string folder = Path.GetFileName(mismatch.FolderPath);
                        if (string.IsNullOrWhiteSpace(folder))
                            continue;

                        List<string> codings;
                        if (!by_folder.TryGetValue(folder, out codings))
                        {
                            codings = new List<string>();
                            by_folder[folder] = codings;
                            ordered_folders.Add(folder);
                        }

                        if (!codings.Contains(mismatch.DeclaredColourCoding, StringComparer.OrdinalIgnoreCase))
                            codings.Add(mismatch.DeclaredColourCoding);
                    }

                    var shared_codings = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                    var shared_order = new List<string>();
                    // Grouping uses only each folder's first coding. For example, folders A, B and
                    // C with first codings X, X and Y give one line "2 scans declared X: A, B" and
                    // a separate line for C.
                    foreach (string coding in ordered_folders.Select(folder => by_folder[folder][0]))
                        if (!shared_codings.ContainsKey(coding) && ordered_folders.Count(folder => string.Equals(by_folder[folder][0], coding, StringComparison.OrdinalIgnoreCase)) > 1)
                        {
                            shared_order.Add(coding);
                            shared_codings[coding] = ordered_folders.Where(folder => string.Equals(by_folder[folder][0], coding, StringComparison.OrdinalIgnoreCase)).ToList();
                        }

                    foreach (string coding in shared_order)
                    {
                        // Each folder in a group is named through its entry's patient label when
                        // one exists, and by its raw folder name otherwise.
                        var names = shared_codings[coding].Select(folder => scans_by_folder.TryGetValue(folder, out var entry) ? HeyexPatientLabel(entry) : folder).ToList();
                        lines.Add("Skipped — " + names.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " scans declared " + (HeyexHelper.DescribeCodingString(coding) ?? coding) + ": " + string.Join(", ", names) + " — omitted from the import.");
                    }

                    foreach (string folder in ordered_folders)
                    {
                        string coding = by_folder[folder][0];
                        // Folders already named in a group line do not get their own line, so none
                        // is reported twice.
                        if (shared_codings.TryGetValue(coding, out var shared) && shared.Contains(folder))
                            continue;

                        var entry = scans_by_folder.TryGetValue(folder, out var described_entry) ? described_entry : null;
                        // With no entry, an all-digit folder is still shown: "123" gives "Skipped
                        // — scan 123 declared …". A folder such as "abc" gives just "Skipped —
                        // scan declared …".
                        lines.Add("Skipped — scan" + (entry != null ? " " + HeyexPatientLabel(entry) : (Regex.IsMatch(folder, @"^\d+$") ? " " + folder : string.Empty)) + " declared " + (HeyexHelper.DescribeCodingString(coding) ?? coding) + " — omitted from the import.");
                    }
                }

                // With no lines, a single scan or any success reads "Imported.". A batch with
                // nothing imported and nothing explained gets the partial-import wording instead,
                // with extra maintenance detail when inside the window.
                if (lines.Count == 0)
                {
                    result.Message = single || any_success ? "Imported." : (maintenance ? "Imported what was ready. A few scans may be missing — essential maintenance copied them in during the import's heartbeat window; ask the clinic to re-run the import." : "Imported what was ready. A few scans may be missing — ask the clinic to re-run the import.");
                }
                else
                {
                    // For example, one success and one incomplete skip give "Imported what was
                    // ready;" then "Skipped — <label>: <sentence>", each on its own line.
                    if (any_success)
                        lines.Insert(0, "Imported what was ready;");
                    result.Message = string.Join("\n", lines);
                }

                // The message is written back into result.Message before it is shown. A null
                // message clears the status text.
                txtHeyexImportStatus.Text = result.Message ?? string.Empty;

                // Anything that came across only requires promptly broadcasting the atomic refresh markers.
                if (result.Results.Any(r => r.Success))
                {
                    // Any success starts the refresh signal and a rescan without waiting for
                    // either; after the rescan, the pending row is the one with the first selected
                    // Sid. With no success, only a CouldNotConnect result changes the reader
                    // indicator, on the dispatcher. The in-flight flag then follows
                    // IsCandidateHeldRun, so the buttons stay disabled while the connector reports
                    // such a run.
                    _ = LiveDataRefreshSignalSet();
                }

                // Refresh the card in the list so the Import button stops offering what was just imported.
                if (result.Results.Any(r => r.Success))
                    _ = ScanHeyexAsync(prewarmSelection: res => mHeyexPendingRowAfterScan = mHeyexRows.FirstOrDefault(r => r.Sid == selected[0].Sid));
                // A scan that came back not-changed is a real state (e.g. there genuinely was nothing new).
                // A throw, or every scan being skipped, is not — it is a connection failure the operator has to hear about.
                else if (result.CouldNotConnect)
                    _ = Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, () => SetHeyexReader(reader_running: true, server_running: false, real_data: false, selected_ok: true));

                // A failed scan can complete the candidate-held held state synchronously.
                mHeyexImportInFlight = HeyexConnectorService.Instance.IsCandidateHeldRun;
            }
            catch (Exception ex)
            {
                // The flag is cleared before the finally. That lets the finally re-read
                // IsCandidateHeldRun rather than keep a stale true after a throw.
                mHeyexImportInFlight = false;
                App.LogTelemetry(App.TelemetryGenericExceptionName, exception: ex);
                ShowError(ex);
                // The dialog shows the exception type, a blank line, then the message. It goes
                // through ShowMessageDialogUnlessClosingAsync, which is passed the page's closing
                // state.
                MessageDialog dialog = new MessageDialog($"{ex.GetType()}{Environment.NewLine}{Environment.NewLine}{ex.Message}", "Error importing from HEYEX");
                await ShowMessageDialogUnlessClosingAsync(dialog);
            }
            finally
            {
                // The flag is re-read only when it is false, so a true set by the success path
                // stays. The buttons are refreshed on every exit, including the early return.
                if (!mHeyexImportInFlight)
                    mHeyexImportInFlight = HeyexConnectorService.Instance.IsCandidateHeldRun;
                UpdateHeyexSelectionControls();
            }
        }

        #endregion

        #region HEYEX server discovery

        /// <summary>Manual "Find servers" button.</summary>
        private async void FindHeyexServer_Click(object sender, Windows.UI.Xaml.RoutedEventArgs e)
        {
            // The search task is discarded, so the click handler returns at once.
            _ = FindHeyexServerAsync(false);
        }

        /// <summary>
        /// Automatic pass, once, after the HEYEX picker first appears for a given root.
        /// Deliberately quiet: it says nothing about whether it found anything until the answer becomes treatment-specific.
        /// </summary>
        private async Task AutoFindHeyexServerAsync()
        {
            // Returns when an automatic pass was already tried or any search, manual or automatic,
            // is running.
            if (mHeyexAutoFindAttempted || mHeyexServerFindInFlight)
                return;

            // The flag is set before the search runs. An automatic pass that fails or is cancelled
            // is therefore not retried through this method.
            mHeyexAutoFindAttempted = true;
            await RunHeyexFindAsync(automatic: true);
        }

        private async Task RunHeyexFindAsync(bool automatic)
        {
            // The in-flight guard is shared by manual and automatic searches, so only one network
            // sweep runs at a time.
            if (mHeyexServerFindInFlight)
                return;

            mHeyexServerFindInFlight = true;

            // The list is cleared and hidden, and the status text set, on the dispatcher without
            // waiting. The sweep below can start before that update has run.
            this.Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, () => {
                mHeyexFound.Clear();
                listHeyexFound.Visibility = Visibility.Collapsed;
                txtHeyexFindStatus.Text = automatic
                    ? "Looking for the HEYEX server on this practice's network…"
                    : "Searching your network for the HEYEX server…";
            });

            try
            {
                // The cancellation source is kept in a field so CancelHeyexFind can reach it. The
                // cancel-requested flag is reset for this search only.
                var cts = new System.Threading.CancellationTokenSource();
                mHeyexFindCancel = cts;
                mHeyexFindCancelRequested = false;

                // Progress is posted to the UI thread. A null progress or a blank sentence shows
                // the default searching sentence.
                Util.HeyexServerFindProgress progress_callback = progress =>
                {
                    this.Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, () =>
                        txtHeyexFindStatus.Text = progress == null || string.IsNullOrWhiteSpace(progress.Sentence)
                            ? "Searching your network for the HEYEX server…"
                            : progress.Sentence);
                };

                // Non-blank configuration detail lines are logged before the sweep, so the log
                // shows the settings the search started from.
                foreach (string line in HeyexDetailLinesFromConfig())
                    if (!string.IsNullOrWhiteSpace(line))
                        LogUtil.Info("HeyexServerFind.configProbe", line);

                // FindServer runs on the thread pool with the progress callback and the token
                // source. Its Details lines are logged whether or not the search was stopped.
                var result = await Task.Run(() => mIngestSources.HeyexConnector.FindServer(progress_callback, cts));

                foreach (var d in result.Details)
                    LogUtil.Info("HeyexServerFind detail", d);

                // The cancel flag is checked after FindServer returns, so a stopped search never
                // replaces the list, even if it finished with results. Counts fall back to 0 when
                // Looked is null.
                if (mHeyexFindCancelRequested)
                {
                    this.Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, () =>
                        txtHeyexFindStatus.Text = "Search stopped. Press Find servers to start again, or choose the HEYEX folder yourself.");
                    LogUtil.Info("HeyexServerFind", $"stopped at {result.Looked?.Count ?? 0} addresses, {result.ComputersAnswering} completed booth-card conversations, {result.ElapsedMs}ms");
                    App.LogTelemetry("HeyexServerFindCancelled", null, new Dictionary<string, string>
                    {
                        { "visitedAddresses", (result.Looked?.Count ?? 0).ToString() },
                        { "negotiationAttempts", result.ComputersAnswering.ToString("D") },
                        { "elapsedMs", result.ElapsedMs.ToString("D") }
                    }, null);
                    return;
                }

                // Only an uncancelled search fills the found list, then resets the button label.
                ShowHeyexFound(result);

                this.Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, () =>
                    btnFindHeyexServer.Content = "Find servers");

                // Telemetry records whether the search was automatic, how many candidates were
                // ranked, the outcome class, and the endpoint counters held in the page's fields.
                App.LogTelemetry("HeyexServerFind", null, new Dictionary<string, string>
                {
                    { "automatic", automatic ? "true" : "false" },
                    { "now", result.Ranked.Count.ToString() },
                    { "outcome", HeyexServerDiscovery.ClassifyOutcome(result) },
                    { "endpoints3456", mHeyexEndpointCount3456.ToString("D") },
                    { "endpointHosts3456", mHeyexEndpointHostCount3456.ToString("D") },
                    { "endpointAlive3456", mHeyexEndpointAliveCount3456.ToString("D") },
                    { "endpointAppColoured3456", mHeyexEndpointAppColouredCount3456.ToString("D") },
                    { "endpointUsable3456", mHeyexEndpointUsableCount3456.ToString("D") },
                    { "endpointHandshakeFail3456", mHeyexEndpointHandshakeFailCount3456.ToString("D") }
                });
            }
            catch (Exception ex)
            {
                // Any exception ends in a retry sentence and resets the button label. It is logged
                // locally and sent to telemetry, and is not rethrown.
                LogUtil.Exception(ex);
                this.Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, () => {
                    txtHeyexFindStatus.Text = "The search could not finish. Press Find servers to try again, or choose the HEYEX folder yourself.";
                    btnFindHeyexServer.Content = "Find servers";
                });
                App.LogTelemetry(App.TelemetryGenericExceptionName, exception: ex);
            }
            finally
            {
                // The token field is cleared before the in-flight flag, so CancelHeyexFind sees no
                // source once a new search may start.
                mHeyexFindCancel = null;
                mHeyexServerFindInFlight = false;
            }
        }

        /// <summary>
        /// Rebuilds the found list from result.Ranked in rank order. The list is shown only when it
        /// has at least one item.
        /// </summary>
        private void ShowHeyexFound(HeyexServerFindResult result)
        {
            mHeyexFound.Clear();

            // i numbers the automation IDs in rank order: "ConfigHeyexFoundUse0",
            // "ConfigHeyexFoundUse1", and so on.
            int i = 0;
            foreach (var candidate in result.Ranked)
            {
                mHeyexFound.Add(new HeyexFoundVm
                {
                    Candidate = candidate,
                    Description = HeyexServerDiscovery.DescribeCandidate(candidate),
                    UseTooltip = candidate.State == HeyexShareState.Open
                        ? "Connect the HEYEX card to " + candidate.SharePath + " and test it"
                        : "Sign in to " + candidate.SharePath + " with the HEYEX share account (Windows asks once), then connect and test",
                    AutomationId = "ConfigHeyexFoundUse" + i.ToString(System.Globalization.CultureInfo.InvariantCulture)
                });
                i++;
            }

            // The status text is set even when nothing was found, using the result's own sentence,
            // or empty when that is null.
            listHeyexFound.Visibility = mHeyexFound.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            txtHeyexFindStatus.Text = result.Sentence ?? string.Empty;
        }

        private void CancelHeyexFind()
        {
            // The field is copied to a local first, so the finally in RunHeyexFindAsync clearing
            // it cannot leave this method holding null partway through.
            var cts = mHeyexFindCancel;
            if (cts == null)
                return;

            // The flag is set before Cancel, so the check after FindServer treats the search as
            // stopped even if the sweep finishes normally first.
            mHeyexFindCancelRequested = true;
            // Cancelling on the background pool keeps the interface from waiting while the sweep shuts down.
            Task.Run(() =>
            {
                try
                {
                    cts.Cancel();
                }
                catch
                {
                    // The sweep may finish and dispose its CTS the instant this reads the reference.
                }
            });
        }

        /// <summary>If a list is still on screen while the clinic found the share their own way, that list no longer explains what they have chosen, so it goes.</summary>
        private void HeyexFolderChosen()
        {
            // Choosing a folder by hand stops any running sweep, then removes the list the sweep
            // produced.
            CancelHeyexFind();

            mHeyexFound.Clear();
            // listHeyexFound is checked for null before its visibility is set; mHeyexFound is
            // cleared without a check.
            if (listHeyexFound != null)
                listHeyexFound.Visibility = Visibility.Collapsed;
        }

        private async void UseHeyexFound_Click(object sender, Windows.UI.Xaml.RoutedEventArgs e)
        {
            var element = sender as FrameworkElement;
            // The button's DataContext may be either a HeyexFoundVm wrapper or a bare
            // HeyexServerCandidate, and both are accepted. Anything else does nothing.
            var candidate = (element?.DataContext as HeyexFoundVm)?.Candidate ?? element?.DataContext as HeyexServerCandidate;
            if (candidate == null)
                return;

            await UseHeyexCandidateAsync(candidate);
        }

        private async Task UseHeyexCandidateAsync(HeyexServerCandidate candidate)
        {
            // usedFoundList marks this candidate as coming from the discovery list rather than
            // another source.
            await ApplyHeyexCandidateAsync(candidate, true, usedFoundList: true);
        }

        private static string HeyexSignInSentence(string signIn, HeyexServerCandidate candidate)
        {
            // Each known sign-in outcome maps to its own instruction. Any other value is shown
            // inside the default sentence so it still appears on screen.
            switch (signIn)
            {
                case "cancelled":
                    return "Sign-in cancelled. Press Use again to sign in to " + candidate.SharePath + " (user name usually Imagepooluser; the password is in Imagepooluser.txt in the ImagePool folder on the HEYEX server), or press Choose HEYEX folder.";
                case "not-remembered":
                    return "The sign-in was not remembered (the Remember box was unticked), so DradeZa cannot use it later. Press Use again and leave Remember ticked.";
                case "not-saved":
                    return "Windows did not keep the sign-in on this PC. Press Choose HEYEX folder, browse to " + candidate.SharePath + " and sign in there with Remember ticked.";
                default:
                    return "The sign-in dialog did not work (" + signIn + "). Press Choose HEYEX folder, browse to " + candidate.SharePath + " and sign in there.";
            }
        }

        private static void LogHeyexUse(HeyexServerCandidate candidate, string outcome)
        {
            try
            {
                // Null host and outcome are written as empty strings. State and Source are written
                // by their enum names.
                App.LogTelemetry("HeyexServerUse", null, new Dictionary<string, string>
                {
                    { "host", candidate.Host ?? string.Empty },
                    { "state", candidate.State.ToString() },
                    { "source", candidate.Source.ToString() },
                    { "outcome", outcome ?? string.Empty }
                }, null);
            }
            catch
            {
                // The log is a witness, not a dependency — never let it change what the clinic is doing.
            }
        }

        #endregion

        #region Owed-card lines

        /// <summary>
        /// Shows or hides an owed-card line. Null controls make it a no-op, and a null or invisible
        /// line collapses the panel.
        /// </summary>
        private static void ShowOwedLine(Grid panel, TextBlock text, HyperlinkButton link, OwedCardLine line)
        {
            if (panel == null || text == null || link == null)
                return;

            if (line == null || !line.Visible)
            {
                if (panel.Visibility != Visibility.Collapsed)
                    panel.Visibility = Visibility.Collapsed;
                return;
            }

            // Each property is written only when its value differs, so calling again with an
            // unchanged line changes nothing on screen.
            if (!string.Equals(text.Text, line.Text, StringComparison.Ordinal))
                text.Text = line.Text;

            string linkText = line.LinkText ?? string.Empty;
            if (!string.Equals(link.Content as string, linkText, StringComparison.Ordinal))
                link.Content = linkText;
            // Visibility follows whether LinkText is null, not whether it is empty. For example,
            // LinkText "" shows an empty link, while null hides it.
            link.Visibility = line.LinkText == null ? Visibility.Collapsed : Visibility.Visible;

            if (panel.Visibility != Visibility.Visible)
                panel.Visibility = Visibility.Visible;
        }

        private static void BringSettingIntoView(Control setting)
        {
            if (setting == null)
                return;

            // The control is scrolled into view first, then given programmatic focus, so the
            // focused setting is also on screen.
            setting.StartBringIntoView();
            setting.Focus(FocusState.Programmatic);
        }

        /// <summary>
        /// Each owed-line link leads to the button that chooses the matching folder or root.
        /// </summary>
        private void HeyexOwedLink_Click(object sender, RoutedEventArgs e) => BringSettingIntoView(btnChooseHeyexRoot);
        private void OptosLocalOwedLink_Click(object sender, RoutedEventArgs e) => BringSettingIntoView(btnChooseOptosLocalFolder);
        private void OptosAdvanceOwedLink_Click(object sender, RoutedEventArgs e) => BringSettingIntoView(btnChooseOptosAdvanceFolder);

        #endregion

        #region CellChek connector

        private void CellChekConfigSection_Loaded(object sender, RoutedEventArgs e)
        {
            // mCellChekHydrating is true while saved values are pushed into the controls. This
            // stops the SelectionChanged handler from writing the backfill window back to settings
            // during loading.
            using (App.EnterUiSection("ConfigPage.CellChekTab.Hydrate"))
            {
                mCellChekHydrating = true;
                toggleCellChekConnector.IsOn = App.aCellChekConnectorEnabled;
                cmbCellChekBackfillWindow.SelectedIndex = BackfillWindowValueToIndex(App.aCellChekBackfillWindow);
                mCellChekHydrating = false;
            }

            WireCellChekTable();

            // The timer and its Tick handler are created once, so loading the section again does
            // not attach the handler twice. The timer restarts on every load, with a one-second
            // interval.
            if (mCellChekHealthTimer == null)
            {
                mCellChekHealthTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                mCellChekHealthTimer.Tick += CellChekHealthTimer_Tick;
            }

            mCellChekHealthTimer.Start();
            // A refresh starts at once without waiting, so the section does not sit idle until the
            // first tick.
            _ = RefreshCellChekNowAsync();
        }

        private void CellChekConfigSection_Unloaded(object sender, RoutedEventArgs e)
        {
            // Unloading stops the timer and unwires the checks. The timer object is kept, and the
            // next load restarts it.
            StopCellChekHealthTimer();
        }

        private void StopCellChekHealthTimer()
        {
            if (mCellChekHealthTimer != null)
                mCellChekHealthTimer.Stop();
            UnwireCellChekChecks();
        }

        private void CellChekBackfillWindow_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Changes made during hydration are ignored, and so is an index of -1, which has no
            // value to map.
            if (mCellChekHydrating || cmbCellChekBackfillWindow.SelectedIndex < 0)
                return;

            App.aCellChekBackfillWindow = BackfillWindowIndexToValue(cmbCellChekBackfillWindow.SelectedIndex);
            // The chosen window is stored both in App and in local settings under
            // "cellchekbackfillwindow", so both read the same value.
            mAppSettings.Values["cellchekbackfillwindow"] = App.aCellChekBackfillWindow;
        }

        /// <summary>
        /// Each brush is created on first use and cached in a static field. The green, amber, red
        /// and grey colours use the same ARGB values as ApplyHeyexStatus's Imported,
        /// New/NotImported, Failed and fallback cases.
        /// </summary>
        private static SolidColorBrush CellChekGreenBrush =>
            sCellChekGreenBrush ?? (sCellChekGreenBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0x9F, 0xD4, 0x9F)));

        private static SolidColorBrush CellChekAmberBrush =>
            sCellChekAmberBrush ?? (sCellChekAmberBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0xF0, 0xD0, 0x80)));

        private static SolidColorBrush CellChekRedBrush =>
            sCellChekRedBrush ?? (sCellChekRedBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0xE8, 0xA0, 0x9A)));

        private static SolidColorBrush CellChekGreyBrush =>
            sCellChekGreyBrush ?? (sCellChekGreyBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0xA0, 0xA0, 0xA0)));

        private static SolidColorBrush CellChekLightBrush =>
            sCellChekLightBrush ?? (sCellChekLightBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0xD0, 0xD0, 0xD0)));

        private void WireCellChekTable()
        {
            // Returns without marking anything when the list control does not exist yet, so a
            // later call can still wire it.
            if (listCellChekPatients == null)
                return;

            // Once wired, later calls only ask for a reload, and only when the list has already
            // loaded once.
            if (mCellChekTableWired)
            {
                mCellChekReloadWanted = mCellChekListLoadedOnce;
                return;
            }

            mCellChekTableWired = true;
            // The list is bound to mCellChekPatients a single time. Later changes reach it through
            // that collection.
            listCellChekPatients.ItemsSource = mCellChekPatients;

            mCellChekFilterHydrating = true;
            // The five filters are added in fixed order, with the enum value kept in Tag and the
            // label from CellChekBrowse.FilterLabel.
            foreach (var filter in new[] { CellChekBrowseFilter.Everything, CellChekBrowseFilter.NotSentYet, CellChekBrowseFilter.AlreadySent, CellChekBrowseFilter.WaitingToSend, CellChekBrowseFilter.HeldBack })
            {
                cmbCellChekFilter.Items.Add(new ComboBoxItem
                {
                    Content = CellChekBrowse.FilterLabel(filter),
                    Tag = filter
                });
            }
            // Index 0 selects Everything while mCellChekFilterHydrating is set, so the filter
            // change handler can tell this selection apart from one the user made.
            cmbCellChekFilter.SelectedIndex = 0;
            mCellChekFilterHydrating = false;

            // Window buttons, browse enabling and the waiting sentence are set last, after the
            // list and filter exist.
            ApplyCellChekWindowButtons();
            UpdateCellChekBrowseEnabled();
            txtCellChekBrowseStatus.Text = CellChekWaitingSentence();
        }

        #endregion
    }
}
