/*
 * Compares an incoming cached DICOM file with an indexed record by hashing their normalized
 * datasets, gathers candidate patients through direct, field and fuzzy searches, copies files into
 * a quarantine folder under timestamped names, and loads the shared SOP recovery journal as a
 * lookup set. The patient search runs its stages in sequence and appends every result to one list
 * through helper methods. Both quarantine methods obtain the folder from
 * EnsureQuarantineFolderAsync and let the storage API generate a unique name instead of
 * overwriting. The journal lookup requires App.aDicomStoreIndexFolder to be set before it is
 * called.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Windows.Storage;
using AlbeRo.Entities;
using FellowOakDicom;
using Newtonsoft.Json.Linq;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Maintains the local DICOM repository.
    /// </summary>
    internal sealed partial class LocalDicomRepositoryService
    {
        /// <summary>
        /// Returns true only when both files parse and their normalized dataset hashes match
        /// ignoring case; a null argument, a blank or missing existing path, or any exception
        /// yields false, so doubt is treated as "not a duplicate".
        /// </summary>
        private static async Task<bool> IsCachedFileDuplicateOfExistingRecordAsync(StorageFile incomingFile, LocalDicomIndexRecord existingRecord)
        {
            if (incomingFile == null ||
                existingRecord == null ||
                string.IsNullOrWhiteSpace(existingRecord.FilePath) ||
                !File.Exists(existingRecord.FilePath))
            {
                return false;
            }

            try
            {
                DicomFile incomingDataset;
                // Each stream is disposed as soon as its dataset is parsed, so both file handles
                // are released before hashing starts.
                using (var incomingStream = await incomingFile.OpenStreamForReadAsync())
                {
                    incomingDataset = await DicomFile.OpenAsync(incomingStream, FileReadOption.SkipLargeTags);
                }

                DicomFile existingDataset;
                using (var existingStream = File.OpenRead(existingRecord.FilePath))
                {
                    existingDataset = await DicomFile.OpenAsync(existingStream, FileReadOption.SkipLargeTags);
                }

                var incomingDatasetSha256 = ComputeNormalizedDatasetSha256(incomingDataset);
                var existingDatasetSha256 = ComputeNormalizedDatasetSha256(existingDataset);
                // A null incoming hash fails the check, so two datasets that cannot be hashed are
                // never reported as equal.
                return incomingDatasetSha256 != null &&
                       string.Equals(incomingDatasetSha256, existingDatasetSha256, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds the candidate list in four stages: the direct match, a field search with the
        /// patient ID, a field search by name alone, then a fuzzy name search; the last argument of
        /// each field search is a label naming that stage.
        /// </summary>
        private static async Task<IReadOnlyList<Patient>> TryFindExistingPatientsForPresenceAsync(LocalDicomPatientIdentity patientIdentity, string sourceKind, string sopInstanceUid)
        {
            var candidatePatients = new List<Patient>();
            var singlePatient = await TryMatchExistingPatientForPresenceAsync(patientIdentity, sourceKind, sopInstanceUid).ConfigureAwait(false);
            AddCandidatePatient(candidatePatients, singlePatient);

            await AddCandidatePatientsFromQueryAsync(
                candidatePatients,
                patientIdentity.FirstName,
                patientIdentity.LastName,
                patientIdentity.PatientId,
                sourceKind,
                sopInstanceUid,
                "field-search-with-patient-id").ConfigureAwait(false);

            await AddCandidatePatientsFromQueryAsync(
                candidatePatients,
                patientIdentity.FirstName,
                patientIdentity.LastName,
                null,
                sourceKind,
                sopInstanceUid,
                "field-search-name-only").ConfigureAwait(false);

            // Joins only the non-blank name parts with one space, e.g. first name "Ana" and a null
            // last name give "Ana"; when nothing is left after normalizing, the fuzzy search is
            // skipped.
            var queryNameText = NormalizeText(string.Join(" ", new[] { patientIdentity.FirstName, patientIdentity.LastName }.Where(value => !string.IsNullOrWhiteSpace(value))));
            if (!string.IsNullOrWhiteSpace(queryNameText))
            {
                await AddCandidatePatientsFromFuzzyQueryAsync(
                    candidatePatients,
                    queryNameText,
                    sourceKind,
                    sopInstanceUid).ConfigureAwait(false);
            }

            return candidatePatients;
        }

        private async Task<string> SaveToQuarantineAsync(StorageFile cachedDicomFile, LocalDicomIndexRecord record)
        {
            var quarantineFolder = await EnsureQuarantineFolderAsync();
            // Uses the first 12 characters of the content hash, or a fresh hyphen-free GUID when
            // the record or its hash is missing; e.g. hash "abcdef0123456789" gives
            // "yyyyMMddHHmmss_abcdef012345.dcm".
            var baseName = !string.IsNullOrWhiteSpace(record?.ContentSha256)
                ? record.ContentSha256.Substring(0, Math.Min(12, record.ContentSha256.Length))
                : Guid.NewGuid().ToString("N");
            var targetFileName = string.Format("{0}_{1}.dcm", DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss"), baseName);
            var copied = await cachedDicomFile.CopyAsync(quarantineFolder, targetFileName, NameCollisionOption.GenerateUniqueName);
            return copied.Path;
        }

        private async Task<string> SaveToSuspectQuarantineAsync(StorageFile cachedDicomFile, string reason)
        {
            var quarantineFolder = await EnsureQuarantineFolderAsync();
            // Places the UTC timestamp and the reason text before the original file name, so the
            // reason becomes part of the quarantined file's name.
            var targetFileName = string.Format("{0}_{1}_{2}", DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss"), reason, cachedDicomFile.Name);
            var copied = await cachedDicomFile.CopyAsync(quarantineFolder, targetFileName, NameCollisionOption.GenerateUniqueName);
            // The diagnostic is written only after the copy has succeeded.
            await App.AppendSupportDiagnosticAsync("LocalDicomRepository", "Quarantined cached DICOM because retained identity metadata was incomplete.");
            return copied.Path;
        }

        private static async Task<List<string>> ReadSharedSopRecoveryJournalAsync(StorageFolder indexFolder)
        {
            // A missing journal file yields an empty list instead of an error.
            if (await indexFolder.TryGetItemAsync(SharedSopRecoveryJournalName) is StorageFile journalFile)
            {
                // Lines are trimmed, blank lines are dropped and duplicates are removed ignoring
                // case, keeping the first spelling seen.
                return (await FileIO.ReadLinesAsync(journalFile))
                    .Select(line => (line ?? string.Empty).Trim())
                    .Where(line => line.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }

            return new List<string>();
        }

        private static async Task<HashSet<string>> LoadSharedSopRecoveryLookupAsync()
        {
            var indexFolder = App.aDicomStoreIndexFolder;
            if (indexFolder == null)
            {
                // Throwing here keeps an uninitialized store from being mistaken for an empty
                // journal.
                throw new InvalidOperationException("dicom-store index folder not ready");
            }

            // The set ignores case, so lookups match journal entries whatever their letter case.
            return new HashSet<string>(await ReadSharedSopRecoveryJournalAsync(indexFolder), StringComparer.OrdinalIgnoreCase);
        }
    }
}
