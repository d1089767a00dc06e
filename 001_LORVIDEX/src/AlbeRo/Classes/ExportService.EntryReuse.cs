/*
 * Decides whether a DICOM entry recorded by an earlier export run can be kept instead of being
 * written again, and provides helpers for finding files inside the package and for loading a scope
 * patient. TryReuseExistingDicomEntryAsync compares the recorded entry with the current one and
 * with the files on disk, finding those files through TryGetPackageRelativeFileAsync. On most
 * failed checks it writes a SkipReason onto the existing entry and returns false. On success it
 * marks the entry as reused by the given run and logs a diagnostic. The two file lookup helpers
 * return null on any error instead of throwing.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using AlbeRo.Entities;
using Newtonsoft.Json;
using Windows.Storage;

namespace AlbeRo.Classes {
    public partial class ExportService {
        /// <summary>
        /// Only existingEntry is changed here; currentEntry is read only by the metadata
        /// comparison. When no hash is recorded, or the recorded length is zero, that check is
        /// skipped, so such an entry passes on the file existing alone.
        /// </summary>
        private static async Task<bool> TryReuseExistingDicomEntryAsync(StorageFolder packageFolder, VirtualDicomDirectoryManifestEntry existingEntry, VirtualDicomDirectoryManifestEntry currentEntry, bool includeOriginals, bool includePatientInfoInOriginalFilenames, bool includeDicomCompatibilityCopies, StorageFolder compatibilityFolder, string runId) {
            // These early exits leave SkipReason as it was, because there is no usable entry to
            // explain.
            if (packageFolder == null || existingEntry == null || existingEntry.Dicom == null || !string.Equals(existingEntry.Status, "exported", StringComparison.OrdinalIgnoreCase)) {
                return false;
            }

            if (!ExistingEntryMetadataMatchesCurrent(existingEntry, currentEntry)) {
                existingEntry.SkipReason = "existing-entry-metadata-stale";
                return false;
            }

            StorageFile existingDicomFile = await TryGetPackageRelativeFileAsync(packageFolder, existingEntry.Dicom.RelativePath).ConfigureAwait(false);
            if (existingDicomFile == null) {
                existingEntry.SkipReason = "existing-dicom-missing";
                return false;
            }

            // The hash is always computed, even when no recorded hash exists to compare it with.
            string existingDicomHash = await ComputeSha256Async(existingDicomFile).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(existingEntry.Dicom.FileSha256) && !string.Equals(existingEntry.Dicom.FileSha256, existingDicomHash, StringComparison.OrdinalIgnoreCase)) {
                existingEntry.SkipReason = "existing-dicom-hash-mismatch";
                return false;
            }

            ulong existingDicomLength = await GetFileLengthAsync(existingDicomFile).ConfigureAwait(false);
            // A recorded length of 0 counts as unknown, not as an empty file.
            if (existingEntry.Dicom.FileLength > 0 && existingDicomLength != existingEntry.Dicom.FileLength) {
                existingEntry.SkipReason = "existing-dicom-length-mismatch";
                return false;
            }

            // When includeOriginals is false, the original sidecar is not checked at all.
            if (includeOriginals && existingEntry.Original != null && string.Equals(existingEntry.Original.Status, "exported", StringComparison.OrdinalIgnoreCase)) {
                // An entry with no stored mode is treated as the mode for false. It therefore
                // matches only when patient info is not being put into original filenames.
                string existingFileNameMode = NormalizeText(existingEntry.Original.FileNameMode) ?? BuildOriginalSidecarFileNameMode(false);
                string expectedFileNameMode = BuildOriginalSidecarFileNameMode(includePatientInfoInOriginalFilenames);
                if (!string.Equals(existingFileNameMode, expectedFileNameMode, StringComparison.OrdinalIgnoreCase)) {
                    existingEntry.SkipReason = "existing-original-filename-mode-mismatch";
                    return false;
                }

                StorageFile existingOriginalFile = await TryGetPackageRelativeFileAsync(packageFolder, existingEntry.Original.RelativePath).ConfigureAwait(false);
                if (existingOriginalFile == null) {
                    existingEntry.SkipReason = "existing-original-missing";
                    return false;
                }

                string existingOriginalHash = await ComputeSha256Async(existingOriginalFile).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(existingEntry.Original.FileSha256) && !string.Equals(existingEntry.Original.FileSha256, existingOriginalHash, StringComparison.OrdinalIgnoreCase)) {
                    existingEntry.SkipReason = "existing-original-hash-mismatch";
                    return false;
                }
            } else if (includeOriginals) {
                existingEntry.SkipReason = "existing-original-unavailable";
                return false;
            }

            if (includeDicomCompatibilityCopies) {
                if (compatibilityFolder == null) {
                    existingEntry.SkipReason = "existing-compatibility-folder-unavailable";
                    return false;
                }

                // The compatibility copy is exported again from the existing DICOM file on every
                // reuse attempt. The result overwrites CompatibilityCopy even when the method then
                // returns false.
                existingEntry.CompatibilityCopy = await TryExportDicomCompatibilityCopyAsync(compatibilityFolder, existingEntry, existingDicomFile).ConfigureAwait(false);
                if (existingEntry.CompatibilityCopy == null || !string.Equals(existingEntry.CompatibilityCopy.Status, "exported", StringComparison.OrdinalIgnoreCase)) {
                    existingEntry.SkipReason = "existing-compatibility-copy-unavailable";
                    return false;
                }
            }

            existingEntry.Disposition = "skipped-existing";
            existingEntry.LastRunId = runId;
            existingEntry.LastRunAction = "reused";
            existingEntry.LastRunDisposition = "reused-existing-dicom";
            existingEntry.ReusedAtLocal = DateTimeOffset.Now;
            // Both timestamps share one DateTimeOffset.Now value, so they are identical.
            existingEntry.LastUpdatedAtLocal = existingEntry.ReusedAtLocal;
            existingEntry.SkipReason = "existing-matching-hash";
            // Normalization runs after all reuse fields are set, so those values are normalized
            // too.
            NormalizeManifestEntry(existingEntry);
            await App.AppendSupportDiagnosticAsync(
                "DicomDirectoryExport",
                "stage=reused-existing-dicom runId=" + runId + " imageId=" + existingEntry.ImageId + " sopInstanceUid=" + (existingEntry.Dicom != null ? existingEntry.Dicom.SopInstanceUid : null));
            return true;
        }

        private static async Task<StorageFile> TryGetPackageRelativeFileAsync(StorageFolder packageFolder, string relativePath) {
            // Rooted paths are rejected so that the lookup always starts at packageFolder.
            if (packageFolder == null || string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath)) {
                return null;
            }

            // For example, "a\\b//c.dcm" becomes ["a", "b", "c.dcm"]. Empty segments caused by
            // repeated separators are dropped.
            string[] parts = relativePath.Replace('\\', '/').Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            // Rejecting "." and ".." segments keeps the walk from moving above packageFolder.
            if (parts.Length == 0 || parts.Any(part => part == "." || part == ".." || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)) {
                return null;
            }

            try {
                StorageFolder current = packageFolder;
                // Every segment except the last is opened as a folder, and the last segment is
                // opened as the file.
                for (int i = 0; i < parts.Length - 1; i++) {
                    current = await current.GetFolderAsync(parts[i]).AsTask().ConfigureAwait(false);
                }
                return await current.GetFileAsync(parts[parts.Length - 1]).AsTask().ConfigureAwait(false);
            }
            catch {
                return null;
            }
        }

        private static async Task<StorageFile> TryGetFileAsync(StorageFolder folder, string fileName) {
            if (folder == null || string.IsNullOrWhiteSpace(fileName)) {
                return null;
            }

            try {
                return await folder.GetFileAsync(fileName).AsTask().ConfigureAwait(false);
            }
            catch {
                return null;
            }
        }

        /// <summary>
        /// Returns null for an empty id. If currentLocationId does not parse as a Guid, LocationId
        /// stays unset. No exception is caught here, so the result and any error handling come from
        /// TryHydratePatientAsync.
        /// </summary>
        private static async Task<Patient> TryLoadScopePatientAsync(Guid patientId, string currentLocationId) {
            if (patientId == Guid.Empty) {
                return null;
            }

            var patient = new Patient { Id = patientId };
            if (Guid.TryParse(currentLocationId, out Guid locationId)) {
                patient.LocationId = locationId;
            }

            return await DicomPatientMetadata.TryHydratePatientAsync(patient, "DicomDirectoryExport", "scope-patient-metadata-error").ConfigureAwait(false);
        }
    }
}
