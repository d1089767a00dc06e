/*
 * Handles service shutdown and the on-disk store of pending maps, and records when exports or
 * printouts are held. StopAsync stops the service and then polls the shared mPollInFlight counter
 * until a running poll pass ends. StoreMapAsync writes a map's picture, XML and meta text into a
 * per-scope folder that StoredMapsFolderAsync resolves from the shared mStateScope field.
 * SweepStagingLeftoversAsync clears temporary files that sStaging recognises, and the two Record
 * methods report held items through RecordStageAsync and telemetry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;

namespace AlbeRo.Classes
{
    public sealed partial class KeratographConnectorService
    {
        /// <summary>
        /// Stops the service, then waits in bounded steps for a poll pass that is
        /// still running to finish.
        /// </summary>
        public async Task StopAsync()
        {
            StopCore("stopped");

            // Gives up after 200 delays even if a pass is still in flight, so stopping cannot hang
            // indefinitely. Volatile.Read makes each check see the latest value set by the polling
            // code.
            for (int attempt = 0; attempt < 200 && Volatile.Read(ref mPollInFlight) != 0; attempt++)
            {
                await Task.Delay(MaxPrintoutsJudgedPerPass).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Writes a pending map's picture, XML and meta line into the stored maps
        /// folder of the current state scope. A map without XML is not stored.
        /// </summary>
        private async Task StoreMapAsync(PendingMap map)
        {
            if (map.Xml == null)
            {
                return;
            }

            try
            {
                StorageFolder folder = await StoredMapsFolderAsync(true).ConfigureAwait(false);
                if (folder == null)
                {
                    return;
                }

                // The old meta file is deleted before anything else is written and the new one is
                // written last, so a failure partway through leaves this key with no meta file
                // rather than a meta file beside a partial picture or XML.
                StorageFile oldMeta = (await folder.TryGetItemAsync(map.Key + ".meta")) as StorageFile;
                if (oldMeta != null)
                {
                    await oldMeta.DeleteAsync(StorageDeleteOption.PermanentDelete);
                }

                StorageFile picture = await folder.CreateFileAsync(
                    map.Key + PictureStageSuffix,
                    CreationCollisionOption.ReplaceExisting);
                await FileIO.WriteBytesAsync(picture, map.Package.MapPng);

                StorageFile xml = await folder.CreateFileAsync(
                    map.Key + ".xml",
                    CreationCollisionOption.ReplaceExisting);
                await FileIO.WriteBytesAsync(xml, map.Xml);

                // The seven fields are the "v1" tag, first-seen UTC ticks, baseline flag, local
                // write ticks ("0" when unknown), flat flag, source file and map file name. A map
                // that is not in the baseline, has no write time, is zipped and comes from source
                // "a|b.zip" yields "v1|<ticks>|0|0|0|a_b.zip|<name>". Only the source file has its
                // "|" characters replaced.
                string meta = string.Join("|", new string[]
                {
                    "v1",
                    map.FirstSeenUtcTicks.ToString(CultureInfo.InvariantCulture),
                    map.InBaseline ? "1" : "0",
                    map.WrittenLocal.HasValue
                        ? map.WrittenLocal.Value.Ticks.ToString(CultureInfo.InvariantCulture)
                        : "0",
                    map.Flat ? "1" : "0",
                    (map.SourceFile ?? string.Empty).Replace("|", "_"),
                    map.Package.MapFileName ?? string.Empty,
                });

                StorageFile metaFile = await folder.CreateFileAsync(
                    map.Key + ".meta",
                    CreationCollisionOption.ReplaceExisting);
                await FileIO.WriteTextAsync(metaFile, meta);

                // Set only after all three writes succeed; any exception skips it, so Stored stays
                // false.
                map.Stored = true;
            }
            catch (Exception ex)
            {
                // Any failure is recorded through the throttled stage call and then swallowed, so
                // callers never see an exception from storing.
                await RecordThrottledStageAsync(
                    "keratograph-export-store-failed",
                    "store " + ex.GetType().Name)
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The stored maps folder of the current state scope in the app's local
        /// folder; null when there is no scope, or when it does not exist yet and
        /// may not be created.
        /// </summary>
        private async Task<StorageFolder> StoredMapsFolderAsync(bool create)
        {
            // The scope is read once into a local so that both branches use the same value even if
            // the field changes during the awaits.
            string scope = mStateScope;
            if (string.IsNullOrEmpty(scope))
            {
                return null;
            }

            StorageFolder local = ApplicationData.Current.LocalFolder;
            if (create)
            {
                // OpenIfExists makes repeated calls reuse the folders, giving the layout
                // LocalFolder, then StoredMapsFolder, then the scope.
                StorageFolder maps = await local.CreateFolderAsync(
                    StoredMapsFolder,
                    CreationCollisionOption.OpenIfExists);
                return await maps.CreateFolderAsync(scope, CreationCollisionOption.OpenIfExists);
            }

            // Without create, TryGetItemAsync is used so nothing is made. A missing folder, or a
            // file with that name, gives null through the "as" cast.
            StorageFolder existing = (await local.TryGetItemAsync(StoredMapsFolder)) as StorageFolder;
            if (existing == null)
            {
                return null;
            }

            return (await existing.TryGetItemAsync(scope)) as StorageFolder;
        }

        /// <summary>
        /// Removes up to 100 staging files an earlier run left in the temporary
        /// folder. Failures are ignored.
        /// </summary>
        private static async Task SweepStagingLeftoversAsync()
        {
            try
            {
                IReadOnlyList<StorageFile> files = await ApplicationData.Current.TemporaryFolder.GetFilesAsync();
                int removed = 0;
                foreach (StorageFile file in files)
                {
                    // The limit counts only successful deletions, so files that fail to delete do
                    // not use up the 100.
                    if (removed >= 100)
                    {
                        break;
                    }

                    if (!sStaging.IsLeftover(file.Name))
                    {
                        continue;
                    }

                    try
                    {
                        await file.DeleteAsync(StorageDeleteOption.PermanentDelete);
                        removed++;
                    }
                    catch
                    {
                    }
                }

                // A stage entry is written only when at least one file was removed. A failure to
                // list the folder is swallowed by the outer catch.
                if (removed > 0)
                {
                    await RecordStageAsync(
                        "keratograph-stage-swept",
                        "Leftover staging files of an earlier run removed. count=" +
                            removed.ToString(CultureInfo.InvariantCulture));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Records that an export is held instead of sent.
        /// </summary>
        private static async Task RecordExportHeldAsync(string why, string fileName, string reason, bool flat)
        {
            await RecordStageAsync(
                "keratograph-export-held",
                "A Keratograph export is held, not sent: " + why + ". file=" + fileName)
                .ConfigureAwait(false);

            // A null reason is sent as "unknown", and the flat flag chooses "flat" or "zip" for
            // the form field.
            App.LogTelemetry(
                "KeratographExportHeld",
                null,
                new Dictionary<string, string>
                {
                    { "reason", reason ?? "unknown" },
                    { "file", fileName ?? string.Empty },
                    { "form", flat ? "flat" : "zip" },
                },
                null);
        }

        /// <summary>
        /// Records once per printout that it is held instead of sent.
        /// </summary>
        private static async Task RecordPrintoutHeldAsync(PrintoutLook look, string why, string fileName)
        {
            // HeldTold is set before the await, so a second call for the same look returns here
            // even while the first record is still being written.
            if (look.HeldTold)
            {
                return;
            }

            look.HeldTold = true;
            await RecordStageAsync(
                "keratograph-printout-held",
                "A Keratograph printout is held, not sent: " + why + ". file=" + fileName)
                .ConfigureAwait(false);
        }
    }
}
