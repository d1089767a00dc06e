/*
 * Prepares ImageNet5 backfill and browse data for the connector in three steps. The first builds
 * or reuses an index-ordered walk for the OCT or photo lane and persists its name, key and start
 * time so a later run can resume. The second sets an item's DeclaredPath and Reachability by
 * resolving the OCT archive root and probing candidate files. The third groups worklist items by
 * normalized MRN, reads cloud facts once per group, and matches non-imported items before imported
 * ones. Within a group, both passes share one claimed set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using LORVIDEX.Core.ImageNet5;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.OptosLocal;
using LORVIDEX.Core.Reconciliation;

namespace AlbeRo.Classes
{
    public sealed partial class ImageNet5ConnectorService
    {
        /// <summary>
        /// Index-ordered backfill walk for one lane, refreshing and resuming the persisted walk.
        /// </summary>
        private async Task<LaneWalk> AdvanceLaneWalkAsync(bool oct, bool newestFirst, ImageNet5SqlReader reader,
            LORVIDEX.Core.OptosLocal.OptosLocalBackfillWindow window, long nowLocalTicks)
        {
            LaneCursors cursors = oct ? mOctCursors : mPhotoCursors;
            // The walk name comes from the direction and the lane cursors, so any change to either
            // gives a new name and forces a fresh listing.
            string name = WalkNameFor(oct, newestFirst, cursors);
            LaneWalk cached = oct ? mOctWalk : mPhotoWalk;

            // Reuses the in-memory walk only on an exact ordinal name match, which skips the
            // database listing entirely.
            if (cached != null && string.Equals(cached.Name, name, StringComparison.Ordinal))
                return cached;

            string walkSetting = oct ? OctWalkSetting : PhotoWalkSetting;
            string walkKeySetting = oct ? OctWalkKeySetting : PhotoWalkKeySetting;
            Stopwatch index_watch = Stopwatch.StartNew();

            // Lists the lane's rows from the reader, passing the lane cursors' BackfillEnd.
            List<ImageNet5WalkRow> listed = oct
                ? await reader.ReadOctWalkListAsync(cursors.BackfillEnd)
                : await reader.ReadPhotoWalkListAsync(cursors.BackfillEnd);

            // Maps each entry Id to its row Uid. If two rows share an Id, the later row's Uid
            // overwrites the earlier one, while both entries stay in the list.
            Dictionary<long, Guid> uid_by_device = new Dictionary<long, Guid>();
            List<HistoryWalkEntry> entries = new List<HistoryWalkEntry>(listed.Count);

            foreach (ImageNet5WalkRow row in listed)
            {
                // Rows outside the backfill window are dropped before mapping, so they are neither
                // walked nor resolvable by Id.
                if (!InScope(true, row.CapturedLocal, window, nowLocalTicks)) continue;

                HistoryWalkEntry entry = row.ToEntry();
                uid_by_device[entry.Id] = row.Uid;
                entries.Add(entry);
            }

            // The walk resumes only when the persisted name equals the current name. In that case
            // the saved walk key is handed to HistoryWalk.Create; otherwise it gets null and
            // starts fresh.
            bool resumed = string.Equals(ReadSetting(walkSetting), name, StringComparison.Ordinal);
            var walk = new LaneWalk(name,
                HistoryWalk.Create(entries, newestFirst,
                    resumed ? ReadWalkKey(walkKeySetting) : null),
                uid_by_device);

            if (!resumed)
            {
                // Clears the old key before recording the new name, so a stale key never pairs
                // with a new walk name. The start time is stored as UTC ticks in invariant
                // culture.
                WriteWalkKey(walkKeySetting, null);
                WriteSetting(walkSetting, name);
                WriteSetting(oct ? OctWalkStartedSetting : PhotoWalkStartedSetting,
                    DateTimeOffset.UtcNow.UtcDateTime.Ticks.ToString(CultureInfo.InvariantCulture));
            }

            // Records the listed place with the walk's current position and count for this lane.
            KeepWalkPlace(oct, HistoryWalkPlace.Listed(
                oct ? OctWalkPlace : PhotoWalkPlace, resumed, walk.Walk.Position, walk.Walk.Count));
            // Caches the walk so the next call with the same name returns at the early exit above.
            if (oct) { mOctWalk = walk; } else { mPhotoWalk = walk; }

            // The stage name says resumed or started. The window falls back to the label "today"
            // when no backfill window setting is present.
            await RecordStageAsync(
                $"imagenet5-backfill-walk-{(resumed ? "resumed" : "started")}",
                "lane=" + (oct ? OwedOctLane : OwedPhotoLane)
                + " order=" + (newestFirst ? "patient-newest" : "patient-oldest")
                + " window=" + (App.aImageNet5BackfillWindow ?? "today")
                + " listed=" + listed.Count.ToString(CultureInfo.InvariantCulture)
                + " total=" + walk.Walk.Count.ToString(CultureInfo.InvariantCulture)
                + " position=" + walk.Walk.Position.ToString(CultureInfo.InvariantCulture)
                + " listMs=" + index_watch.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture)
                + " backfillEnd=" + cursors.BackfillEnd.ToHex());

            return walk;
        }

        private static async Task<bool> ExistsUnderRootAsync(RootHandle root, string fullPath)
        {
            try
            {
                // A non-null file result means the file exists; any exception from the lookup
                // counts as not existing.
                return await TryGetFileUnderRootAsync(root, fullPath) != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Resolve the picked archive root, the disk folder inside it, and whether the exact
        /// declared file exists under that picked folder.
        /// </summary>
        private async Task ProbeReachabilityAsync(ImageNet5BrowseItem item, int diskNumber, int? datasetIdent)
        {
            // Name the declared folder once here; each branch below only fills in the verdict and detail.
            string disk_folder = ImageNet5PathResolver.ArchiveDiskFolderName(diskNumber) ?? "Folder_?";

            // Without a dataset ident no file name can be built, so only the disk folder is shown
            // and the item gets NoLocation.
            if (!datasetIdent.HasValue)
            {
                item.DeclaredPath = $"(OCT archive) {disk_folder}";
                item.Reachability = ImageNet5Reachability.NoLocation;
                return;
            }

            RootHandle root = await ResolveOctArchiveRootAsync();

            // No archive root was picked, so the item shows the expected folder and file name as
            // the path it would look for.
            if (root == null)
            {
                item.DeclaredPath = $"(OCT archive folder not picked) {disk_folder}\\{datasetIdent.Value.ToString(CultureInfo.InvariantCulture)}.fda";
                item.Reachability = ImageNet5Reachability.InArchiveNoFolder;
                return;
            }

            // A root exists but its folder could not be opened, so the item shows the root's
            // declared location instead.
            if (root.Folder == null)
            {
                item.DeclaredPath = root.DeclaredLocation;
                item.Reachability = ImageNet5Reachability.ArchiveFolderUnreadable;
                return;
            }

            string[] candidates = ImageNet5PathResolver.ResolveOctArchive(
                root.Folder.Path, diskNumber, datasetIdent.Value.ToString(CultureInfo.InvariantCulture));

            // Defaults the path to the first candidate, or to the root folder path when there are
            // none, so a miss still shows where the lookup went.
            item.DeclaredPath = candidates != null && candidates.Length > 0 ? candidates[0] : root.Folder.Path;

            // The first candidate that exists wins. A null candidate array is treated as empty and
            // falls through to MissingInArchive.
            foreach (string candidate in candidates ?? Array.Empty<string>())
            {
                if (await ExistsUnderRootAsync(root, candidate))
                {
                    item.DeclaredPath = candidate;
                    item.Reachability = ImageNet5Reachability.Reachable;
                    return;
                }
            }

            item.Reachability = ImageNet5Reachability.MissingInArchive;
        }

        /// <summary>
        /// Apply the cached cloud facts to a worklist. Items are grouped by normalized MRN, one cloud
        /// read per patient; absence is reported only from a conclusive patient-level result.
        /// </summary>
        public async Task EnrichBrowseItemsFromCloudAsync(
            IReadOnlyList<ImageNet5BrowseItem> items, IProgress<ImageNet5BrowseItem> progress)
        {
            if (items == null || items.Count == 0) return;

            bool authenticated = false;
            // Authentication is checked once for the whole worklist; an exception counts as not
            // authenticated.
            try { authenticated = StorageMgr.CheckIfAuthenticated(); }
            catch { authenticated = false; }

            // A null normalized MRN becomes the empty string, so all items without a usable MRN
            // land in one group.
            foreach (var group in items.GroupBy(
                item => PatientIdentityRules.NormalizeEmrId(item.Mrn, false) ?? string.Empty,
                StringComparer.Ordinal))
            {
                string mrn_norm = group.Key;

                CloudPatientFacts facts;
                if (mrn_norm.Length == 0)
                {
                    // No cloud read happens for items without an MRN or when unauthenticated;
                    // those groups get a NoMrn or Failed status.
                    facts = new CloudPatientFacts { Status = ImageNet5CloudPresence.NoMrn, FetchedUtc = DateTimeOffset.UtcNow };
                }
                else if (!authenticated)
                {
                    facts = new CloudPatientFacts { Status = ImageNet5CloudPresence.Failed, FetchedUtc = DateTimeOffset.UtcNow };
                }
                else
                {
                    // The group's first item supplies the patient uid and raw MRN for its single
                    // cloud read.
                    facts = await BuildCloudFactsAsync(mrn_norm, group.First().PatientUid, group.First().Mrn);
                }

                var claimed = new HashSet<Guid>();
                // Only Absent or Present facts are conclusive. Any other status is copied straight
                // onto each item, so absence is never inferred from a failed read.
                bool conclusive = facts.Status == ImageNet5CloudPresence.Absent || facts.Status == ImageNet5CloudPresence.Present;

                // Items are ordered by capture date, with undated ones last via MaxValue, so
                // earlier captures reach FindMatch first with the shared claimed set.
                foreach (ImageNet5BrowseItem item in group.Where(i => !i.AlreadyImported).OrderBy(
                    i => i.CaptureDate ?? DateTime.MaxValue))
                {
                    item.CloudPatientId = facts.PatientId;
                    // Resets the image id so an id from an earlier enrichment cannot survive a
                    // miss.
                    item.CloudImageId = null;

                    if (conclusive)
                    {
                        CloudImageFact match = ImageNet5CloudMatch.FindMatch(
                            facts.Facts, item.Kind == ImageNet5BrowseItemKind.Oct, item.Eye, item.CaptureDate, claimed);

                        if (match != null)
                        {
                            item.CloudPresence = ImageNet5CloudPresence.Present;
                            item.CloudMatchLocal = match.CapturedLocal;
                            item.CloudMatchSource = match.DeviceName;
                            item.CloudMatchDateOnly = match.IsDateOnly;
                            item.CloudImageId = match.ImageId;
                        }
                        else
                        {
                            // Export-only: the cloud holds an official PDF/ZIP but no original.
                            CloudImageFact export = (item.Kind == ImageNet5BrowseItemKind.Oct)
                                ? ImageNet5CloudMatch.FindOctExport(facts.Facts, item.Eye, item.CaptureDate) : null;

                            if (export != null)
                            {
                                item.CloudPresence = ImageNet5CloudPresence.ExportOnly;
                                item.CloudMatchLocal = export.CapturedLocal;
                                item.CloudMatchSource = export.DeviceName;
                                item.CloudMatchDateOnly = export.IsDateOnly;
                                item.CloudImageId = export.ImageId;
                            }
                            else
                            {
                                // Reached only with conclusive facts and neither an original nor
                                // an export found.
                                item.CloudPresence = ImageNet5CloudPresence.Absent;
                            }
                        }
                    }
                    else
                    {
                        item.CloudPresence = facts.Status;
                    }

                    progress?.Report(item);
                }

                // The local id is resolved only for imported OCT rows.
                foreach (ImageNet5BrowseItem item in group.Where(i => i.AlreadyImported).OrderBy(
                    i => i.CaptureDate ?? DateTime.MaxValue))
                {
                    item.CloudPatientId = facts.PatientId;
                    item.CloudImageId = null;

                    // Only imported OCT items are looked up locally; imported photos get null here
                    // and fall to cloud matching.
                    Guid? imported = item.Kind == ImageNet5BrowseItemKind.Oct
                        ? await DatasetUidOfPublishedExamAsync(item) : null;

                    // A locally resolved dataset uid takes precedence over any cloud match for
                    // imported items.
                    if (imported != null)
                    {
                        item.CloudImageId = imported;
                    }
                    else if (conclusive)
                    {
                        CloudImageFact match = ImageNet5CloudMatch.FindMatch(
                            facts.Facts, item.Kind == ImageNet5BrowseItemKind.Oct, item.Eye, item.CaptureDate, claimed);

                        // Runs only after FindMatch misses and only for OCT. It receives the same
                        // claimed set as every other match call in this group.
                        if (match == null && item.Kind == ImageNet5BrowseItemKind.Oct)
                        {
                            // Connector uploads carry no original-file hash or source-file name to match on;
                            // for OCT only, match them by eye and capture time.
                            match = ImageNet5CloudMatch.FindConnectorUpload(
                                facts.Facts, item.Eye, item.CaptureDate, claimed);
                        }

                        if (match != null) item.CloudImageId = match.ImageId;
                    }

                    // Progress is reported per item as soon as its fields are final, in both
                    // passes.
                    progress?.Report(item);
                }
            }
        }
    }
}
