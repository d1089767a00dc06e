/*
 * Saves the connector's handoff reservations, seen ledgers and owed list to the app's local
 * folder, and turns owed-entry keys into GUIDs. Each save writes a temporary file, reads it back
 * and checks that the text parses. Only then does it rename the temporary file over the live one,
 * so a failed check throws InvalidDataException and leaves the previous file in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using LORVIDEX.Core.Connectors;
using LORVIDEX.Core.OptosLocal;
using Windows.Storage;

namespace AlbeRo.Classes
{
    public sealed partial class ImageNet5ConnectorService
    {
        /// <summary>
        /// Returns the GUIDs of entries whose keys parse, in input order. An entry with an
        /// unparsable key is forgotten with reason "bad-key" and left out, so the result can be
        /// shorter than due.
        /// </summary>
        public async Task<List<Guid>> GoneOwedAsync(IReadOnlyList<ConnectorOwedEntry> due)
        {
            var parsedKeys = new List<Guid>(due.Count);
            foreach (var owedKey in due)
            {
                // Format "N" accepts only 32 hex digits with no hyphens or braces, so a hyphenated
                // string like "01234567-89ab-cdef-0123-456789abcdef" fails here.
                if (!Guid.TryParseExact(owedKey.Key, "N", out var owedGuid))
                {
                    await ForgetOwedBesideProofAsync(owedKey, "bad-key");
                    continue;
                }

                parsedKeys.Add(owedGuid);
            }

            return parsedKeys;
        }

        private async Task PersistHandoffReservationsAsync()
        {
            var json = SerializeHandoffReservations(mHandoffReservations);
            var file = await ApplicationData.Current.LocalFolder.CreateFileAsync(HandoffTempFileName, CreationCollisionOption.ReplaceExisting);
            await FileIO.WriteTextAsync(file, json);
            var text = await FileIO.ReadTextAsync(file);
            // Only whether the text deserializes is checked; the parsed reservations are
            // discarded.
            if (!TryDeserializeHandoffReservations(text, out _))
                throw new InvalidDataException("The candidate IMAGEnet handoff journal failed validation.");
            await file.RenameAsync(HandoffFileName, NameCollisionOption.ReplaceExisting);
            // Set only after the rename succeeds, so a throw above leaves the flag unchanged.
            mHandoffReservationsLoaded = true;
        }

        private static async Task PersistLedgerAsync(OptosLocalSeenLedger ledger, string tempFileName, string fileName)
        {
            StorageFile file = await ApplicationData.Current.LocalFolder.CreateFileAsync(tempFileName, CreationCollisionOption.ReplaceExisting);
            await FileIO.WriteTextAsync(file, ledger.Serialize());
            var text = await FileIO.ReadTextAsync(file);
            OptosLocalSeenLedger parsed = default;
            if (!OptosLocalSeenLedger.TryDeserialize(text, "# imagenet5-ledger v1", out parsed))
                throw new InvalidDataException("The candidate IMAGEnet seen ledger failed validation.");
            await file.RenameAsync(fileName, NameCollisionOption.ReplaceExisting);
        }

        private async Task PersistOctLedgerAsync()
        {
            await PersistLedgerAsync(mOctLedger, OctLedgerTempFileName, OctLedgerFileName);
            // Reached only after the ledger rename completes; a validation failure skips it.
            PersistUploadSizesIfDue(true);
        }

        private async Task PersistPhotoLedgerAsync()
        {
            await PersistLedgerAsync(mPhotoLedger, PhotoLedgerTempFileName, PhotoLedgerFileName);
            PersistUploadSizesIfDue(true);
        }

        private async Task PersistOwedAsync()
        {
            // Marked dirty before any file work and cleared only after the rename, so a throw in
            // between leaves mOwedDirty true.
            mOwedDirty = true;
            PublishOwedCounts();
            StorageFile file = await ApplicationData.Current.LocalFolder.CreateFileAsync(OwedTempFileName, CreationCollisionOption.ReplaceExisting);
            await FileIO.WriteTextAsync(file, mOwed.Serialize());
            var text = await FileIO.ReadTextAsync(file);
            ConnectorOwedList parsed = default;
            // The count comparison also rejects text that parses but yields a different number of
            // entries than the in-memory list.
            if (!ConnectorOwedList.TryParse(text, out parsed) || parsed.Count != mOwed.Count)
                throw new InvalidDataException("The candidate IMAGEnet owed list failed validation.");
            await file.RenameAsync(OwedFileName, NameCollisionOption.ReplaceExisting);
            mOwedDirty = false;
        }
    }
}
