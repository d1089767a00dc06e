/*
 * Imports the selected browse items from the external image database, turning each one into an
 * outcome that records a result code and a user-facing message. ImportAsync opens one SQL reader
 * and then walks the items in order. Photos go to ImportPhotoAsync, OCT items go to
 * ImportStudyAsync, and any other kind fails straight away. ImportPhotoAsync checks the photo
 * ledger, then finds the file through a granted root folder and reads a validated snapshot. It
 * ingests that snapshot, then records and persists the ledger entry. A per-patient photo cache is
 * shared across the whole loop, so rows for the same patient reuse one query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LORVIDEX.Core.ImageNet5;
using LORVIDEX.Core.OptosLocal;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The IMAGEnet 5.x connector.
    /// </summary>
    public sealed partial class ImageNet5ConnectorService
    {
        /// <summary>Imports one retinal photo; drives the per-row ledger and the row's state text.</summary>
        private async Task<ImageNet5ImportOutcome> ImportPhotoAsync(
            ImageNet5SqlReader reader, ImageNet5BrowseItem item, bool reimportLedgered,
            Dictionary<Guid, List<PatientPhotoRow>> photosByPatient)
        {
            // The same key is used for the ledger entry, as the observation's FileName and for
            // MarkOwedSavedAsync, so all three stay tied to one media uid.
            var key = LedgerKey(item.Uid);
            var alreadyLedgered = mPhotoLedger.TryGet(key, out var seen);
            // A ledgered item is skipped unless a reimport was asked for. The message shows when
            // it was ingested before.
            if (alreadyLedgered && !reimportLedgered)
                return new ImageNet5ImportOutcome(item, ImageNet5ImportResult.AlreadyImported,
                    $"Already imported {LocalStamp(seen.IngestedUtcTicks)}.");

            // one photo query per patient, shared by every row of that patient
            if (!photosByPatient.TryGetValue(item.PatientUid, out var photos))
            {
                // The dictionary lives only for one ImportAsync call. If three rows belong to one
                // patient, the first row triggers the query and the other two reuse its list.
                photos = await reader.ReadPatientPhotosAsync(item.PatientUid);
                photosByPatient[item.PatientUid] = photos;
            }
            // A null result means the media uid is no longer among the patient's current photos.
            var photo = photos.FirstOrDefault(p => p.Media.MediaUid == item.Uid);
            if (photo == null)
                return new ImageNet5ImportOutcome(item, ImageNet5ImportResult.MissingFile,
                    "No longer a live photo in IMAGEnet.");
            if (!photo.HasLocation)
                return new ImageNet5ImportOutcome(item, ImageNet5ImportResult.MissingFile,
                    "IMAGEnet has no folder on record for this photo.");

            var rootHandle = await ResolveRootAsync(photo.Location);
            // Only NeedsGrant stops here, before any file access. Every other root state goes on
            // to path resolution.
            if (rootHandle.State == ImageNet5RootState.NeedsGrant)
                return new ImageNet5ImportOutcome(item, ImageNet5ImportResult.NeedsGrant,
                    $"Grant the folder {photo.Location} on the card first.");

            // The path is resolved against just this photo's granted root, not against every root.
            var sourcePath = ImageNet5PathResolver.Resolve(photo.Location, photo.Media.FileName, photo.Media.FileExt,
                new[] { new ImageNet5GrantedRoot(rootHandle.GrantedLocation, rootHandle.Folder.Path) });
            var file = await TryGetFileUnderRootAsync(rootHandle, sourcePath);
            // A null result means the file could not be found under the root.
            if (file == null)
                return new ImageNet5ImportOutcome(item, ImageNet5ImportResult.MissingFile,
                    "File not found under its IMAGEnet folder (archived or purged).");

            // The file's size and modified time feed the observation, and later the ledger entry
            // along with the snapshot hash.
            var properties = await file.GetBasicPropertiesAsync();
            var candidate = new PhotoCandidate(photo.Media)
            {
                File = file,
                Root = rootHandle,
                SourceFolderPath = System.IO.Path.GetDirectoryName(sourcePath),
                SourceFileName = System.IO.Path.GetFileName(sourcePath),
                Observation = new OptosLocalFileObservation
                {
                    FileName = key,
                    SizeBytes = CheckedSize(properties.Size),
                    LastWriteUtcTicks = properties.DateModified.UtcDateTime.Ticks
                }
            };

            ValidatedSnapshot snapshot;
            // Only decode failures become DecodeFailed. Any other exception escapes from both this
            // method and ImportAsync.
            try { snapshot = await ReadValidatedSnapshotAsync(file, candidate.Observation); }
            catch (Exception exc) when (IsPhotoDecodeFailure(exc))
            {
                return new ImageNet5ImportOutcome(item, ImageNet5ImportResult.DecodeFailed,
                    "Not a readable picture (JPEG, PNG, BMP or TIFF).");
            }

            // This is true only when the item was ledgered and a reimport was allowed, because
            // otherwise the method has already returned.
            var isRevision = alreadyLedgered;
            if (!await IngestPhotoAsync(ManualGeneration, candidate, reader, snapshot, isRevision))
                return new ImageNet5ImportOutcome(item, ImageNet5ImportResult.Failed,
                    "DradeZa did not accept the photo. Check the status line above; send support log if it repeats.");

            // The time is taken only after ingest is accepted. The same ticks go into the ledger
            // and into item.ImportedAtUtc, so both agree.
            var ingestedUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            if (isRevision)
                mPhotoLedger.MarkRevision(key, candidate.Observation.SizeBytes,
                    candidate.Observation.LastWriteUtcTicks, snapshot.ContentSha256, ingestedUtcTicks);
            else
                mPhotoLedger.Add(key, candidate.Observation.SizeBytes,
                    candidate.Observation.LastWriteUtcTicks, snapshot.ContentSha256, ingestedUtcTicks);
            // The ledger is saved before the item is marked owed for "send-now".
            await PersistPhotoLedgerAsync();
            await MarkOwedSavedAsync(key, "send-now");

            item.ImportedAtUtc = new DateTimeOffset(new DateTime(ingestedUtcTicks, DateTimeKind.Utc));
            return new ImageNet5ImportOutcome(item, ImageNet5ImportResult.Imported,
                isRevision ? "Imported again (DradeZa's duplicate check decides)." : "Imported.");
        }

        /// <summary>
        /// Import a set of studies in order, charting each outcome via
        /// <paramref name="progress"/>.
        /// </summary>
        public async Task<ImageNet5ImportSummary> ImportAsync(
            IReadOnlyList<ImageNet5BrowseItem> items, bool reimportLedgered,
            IProgress<ImageNet5ImportOutcome> progress)
        {
            var summary = new ImageNet5ImportSummary();
            ImageNet5SqlReader reader;
            // Any exception while opening the reader gives a summary with FailureSentence set and
            // no outcomes.
            try { reader = await ImageNet5SqlReader.OpenAsync(ImageNet5ConnectionSettings.FromApp()); }
            catch (Exception) { summary.FailureSentence = "Couldn't reach IMAGEnet."; return summary; }
            var photosByPatient = new Dictionary<Guid, List<PatientPhotoRow>>();
            foreach (var item in items)
            {
                ImageNet5ImportOutcome outcome;
                // An unsupported kind gets a Failed outcome, and the loop carries on with the next
                // item.
                switch (item.Kind)
                {
                    case ImageNet5BrowseItemKind.Photo:
                        outcome = await ImportPhotoAsync(reader, item, reimportLedgered, photosByPatient);
                        break;
                    case ImageNet5BrowseItemKind.Oct:
                        outcome = await ImportStudyAsync(item, reimportLedgered);
                        break;
                    default:
                        outcome = new ImageNet5ImportOutcome(item, ImageNet5ImportResult.Failed,
                            $"{item.Kind} imports aren't built yet.");
                        break;
                }
                summary.Outcomes.Add(outcome);
                // The progress callback is optional. It receives outcomes in item order, each
                // after it has been added to the summary.
                progress?.Report(outcome);
            }
            return summary;
        }
    }
}
