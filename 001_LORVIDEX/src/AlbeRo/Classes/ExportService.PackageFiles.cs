/*
 * Builds a DICOM export package on disk one image at a time and keeps a resumable record of its
 * progress. Each image becomes a manifest entry: it is converted to DICOM slice files, may get
 * .dcm copies and a downloaded original-source sidecar, and is then validated to set its status.
 * Package state lives in one manifest object. That object is written to manifest and checkpoint
 * JSON files and to an append-only ledger with one JSON record per line. On resume the manifest is
 * read back and normalized, and terminal ledger rows are replayed to restore entries whose keys it
 * does not already hold. After the entries are settled, TryWriteDicomDirAsync filters the
 * acceptable entries, validates their slices, builds and freezes the DICOMDIR index, and records
 * the outcome in the manifest for a later flush.
 */
using AlbeRo.Entities;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Pickers;


namespace AlbeRo.Classes {
    public partial class ExportService {
        /// <summary>
        /// Builds one "image-candidate" ledger row for an image found inside a scan window. The
        /// window bounds and capture date arrive as epoch milliseconds and are also stored as
        /// ISO-8601 round-trip text through FormatCandidateMillis. A CreatedAt of
        /// DateTimeOffset.MinValue counts as unset and is written as null rather than as year 1.
        /// </summary>
        private static VirtualDicomCandidateLedgerRecord
            BuildCandidateImageRecord(
                long sequence,
                string runId,
                VirtualDicomCandidateWindow window,
                Guid patientId,
                Img image) {
            // RecordedAtLocal is the moment this row is built, not the time the image was captured
            // or scanned.
            return new VirtualDicomCandidateLedgerRecord {
                SchemaVersion = "lorvidex-export-history-scan-ledger-record-v1",
                Sequence = sequence,
                RunId = runId,
                RecordKind = "image-candidate",
                RecordedAtLocal = DateTimeOffset.Now,
                Status = "candidate",
                UtcStart = window.UtcStart,
                UtcEnd = window.UtcEnd,
                UtcStartLocal = FormatCandidateMillis(window.UtcStart),
                UtcEndLocal = FormatCandidateMillis(window.UtcEnd),
                WindowDepth = window.Depth,
                PatientId = patientId.ToString(),
                ImageId = image.Id.ToString(),
                ImageName = image.Name,
                FileType = image.FileType,
                ModalityName = image.ModalityName,
                CaptureDate = image.CaptureDate,
                CaptureDateLocal = FormatCandidateMillis(image.CaptureDate),
                CreatedAtLocal = image.CreatedAt == DateTimeOffset.MinValue
                    ? null
                    : image.CreatedAt.ToString("o", CultureInfo.InvariantCulture) };
        }

        /// <summary>
        /// Treats zero and negative milliseconds as "no timestamp" and returns null, so 0 never
        /// appears as a 1970 date. Other values are converted by DateTimeUtils and formatted with
        /// the invariant "o" pattern.
        /// </summary>
        private static string FormatCandidateMillis(long millis) {
            return millis <= 0L
                ? null
                : DateTimeUtils.ConvertMillisToDateTime(millis).ToString("o", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Produces the manifest entry for one image and settles its Status to "exported" or
        /// "failed". Failures inside the try are caught and returned as a failed entry, but an
        /// exception from BuildBaseManifestEntry happens before the try and reaches the caller. The
        /// steps run in a fixed order: policy exclusion, source hydration, slice encoding, cleanup
        /// of hydrated inputs, compatibility copies, original sidecar, validation, and final
        /// status.
        /// </summary>
        private async Task<VirtualDicomDirectoryManifestEntry>
            ExportImageAsDicomPackageEntryAsync(
                Patient patient,
                Img img,
                StorageFolder packageFolder,
                StorageFolder dicomFolder,
                StorageFolder originalsFolder,
                StorageFolder compatibilityFolder,
                VirtualDicomPackageMediaAllocator mediaAllocator,
                bool includeOriginals,
                bool includePatientInfoInOriginalFilenames,
                bool includeDicomCompatibilityCopies) {
            // Created before the try so the catch block can still fill in failure details on the
            // same object.
            var entry = BuildBaseManifestEntry(patient, img);
            try {
                // Stream and Cine style sources are rejected before anything is downloaded or
                // encoded. Both status fields are set to failed and both file lists are left
                // empty, so later DICOMDIR filtering ignores the entry.
                if (ShouldExcludeNonStillMedia(img)) {
                    entry.Status = "failed";
                    entry.LedgerStatus = "failed";
                    entry.FailureStage = "source-image";
                    entry.FailureReason = "Virtual DVD on DICOM export skips non-still image source modes such as Stream and Cine because those modes can select extremely large DICOM frame counts. Existing older DICOM package entries are left untouched.";
                    entry.DicomValidationStatus = "failed";
                    entry.DicomValidationReason = "non-still-source-media-modality-excluded-by-policy";
                    entry.ExportedDicomFiles = new List<VirtualDicomDirectoryFileEntry>();
                    entry.ExportedOriginalFiles = new List<VirtualDicomDirectoryOriginalEntry>();
                    return entry;
                }

                // The hydrated source files serve only as input for encoding. The finally block
                // deletes them whether BuildSliceFilesAsync succeeds or throws.
                IReadOnlyList<StorageFile> sourceFiles = await HydrateSourceFilesAsync(img).ConfigureAwait(false);
                IReadOnlyList<DicomSliceStorageResult> encodedSlices;
                try {
                    encodedSlices = await DicomConversionService.Instance.BuildSliceFilesAsync(patient, img, dicomFolder, sourceFiles, mediaAllocator).ConfigureAwait(false);
                } finally {
                    await DeleteStorageFilesAsync(sourceFiles).ConfigureAwait(false);
                }

                // Turns each encoded slice into a manifest file record. Null results and results
                // without a File are skipped, so this list can be shorter than encodedSlices.
                List<VirtualDicomDirectoryFileEntry> exportedDicomFiles = new List<VirtualDicomDirectoryFileEntry>();
                foreach(DicomSliceStorageResult encodedSlice in encodedSlices) {
                    if(encodedSlice == null || encodedSlice.File == null) {
                        continue;
                    }
                    // Builds the path relative to the package root by placing the slice file name
                    // under the DICOM root folder name. It assumes the encoder wrote each slice
                    // directly inside dicomFolder.
                    exportedDicomFiles.Add(new VirtualDicomDirectoryFileEntry {
                        RelativePath = DicomMediaFileNameService.NormalizePackageRelativePath(Path.Combine(DicomDirPackageRootFolderName, encodedSlice.File.Name)),
                        FileName = encodedSlice.File.Name,
                        ByteLength = encodedSlice.ByteLength,
                        Sha256 = encodedSlice.Sha256,
                        SliceIndex = encodedSlice.SliceIndex,
                        SliceCount = encodedSlice.SliceCount > 0 ? encodedSlice.SliceCount : encodedSlices.Count,
                        InstanceNumber = encodedSlice.InstanceNumber
                    });
                }

                int compatibilityCopiesWritten = 0;
                if(includeDicomCompatibilityCopies) {
                    foreach(VirtualDicomDirectoryFileEntry dicomFile in exportedDicomFiles) {
                        if(dicomFile == null || string.IsNullOrWhiteSpace(dicomFile.RelativePath)) {
                            continue;
                        }

                        // Turns the '/'-separated package path back into a platform path under the
                        // package folder so the slice just written can be reopened as a
                        // StorageFile.
                        string sourceDicomPath = Path.Combine(packageFolder.Path, dicomFile.RelativePath.Replace('/', Path.DirectorySeparatorChar));
                        StorageFile sourceDicom = await StorageFile.GetFileFromPathAsync(sourceDicomPath);
                        // Each slice's copy is named from the entry, not from the slice. In a
                        // multi-slice entry the later copies get distinct names only because
                        // GenerateUniqueName adds a suffix.
                        VirtualDicomDirectoryCompatibilityCopyEntry compatibilityCopy = await TryExportDicomCompatibilityCopyAsync(
                            compatibilityFolder,
                            entry,
                            sourceDicom).ConfigureAwait(false);
                        if(compatibilityCopy != null) {
                            compatibilityCopiesWritten++;
                        }
                    }
                }

                // The file lists are attached before validation because ValidateAfterExportAsync
                // receives only the entry and inspects what it references.
                entry.ExportedDicomFiles = exportedDicomFiles;
                entry.ExportedOriginalFiles = new List<VirtualDicomDirectoryOriginalEntry>();
                // A sidecar that returns null, for example when offline, just leaves the originals
                // list empty. An exception thrown while downloading or copying reaches the catch
                // below and fails the whole entry.
                if(includeOriginals) {
                    VirtualDicomDirectoryOriginalEntry originalEntry = await TryExportOriginalSidecarAsync(
                        originalsFolder,
                        patient,
                        img,
                        includePatientInfoInOriginalFilenames).ConfigureAwait(false);
                    if(originalEntry != null) {
                        entry.ExportedOriginalFiles.Add(originalEntry);
                    }
                }

                // Validation results are copied onto the entry first, then Status is decided from
                // the raw result and the copy rule.
                DicomValidationResult dicomValidation = await ExportDicomValidationService.Instance.ValidateAfterExportAsync(entry).ConfigureAwait(false);
                ApplyDicomValidationToEntry(entry, dicomValidation);
                // This app-wide setting decides whether the copy rule affects status at all; the
                // per-export flag only controls whether copies are attempted.
                bool requireDicomCompatibilityCopies = App.aVirtualDvdExportRequireCompatibilityCopies;
                // If copies were not requested, the requirement counts as met. If they were
                // requested, at least one must exist. Example: requested with zero written gives
                // false, and with the setting on the entry fails even when validation passed.
                bool compatibilityCopyReady = !includeDicomCompatibilityCopies || compatibilityCopiesWritten > 0;
                // A null validation result counts as acceptable. The entry is "exported" only when
                // validation is acceptable and the copy requirement is off or met.
                entry.Status = (((dicomValidation == null || dicomValidation.IsAcceptableForStatus) && (!requireDicomCompatibilityCopies || compatibilityCopyReady)) ? "exported" : "failed");
                return entry;
            } catch(Exception ex) {
                entry.Status = "failed";
                entry.FailureStage = string.IsNullOrWhiteSpace(entry.FailureStage) ? "package-entry" : entry.FailureStage;
                entry.FailureReason = ex.Message;
                entry.DicomValidationStatus = "failed";
                entry.DicomValidationReason = ex.Message;
                entry.ExportedDicomFiles = new List<VirtualDicomDirectoryFileEntry>();
                entry.ExportedOriginalFiles = new List<VirtualDicomDirectoryOriginalEntry>();
                // Telemetry values are read null-safely because the failure may come from a path
                // where patient or img is null.
                App.LogTelemetry("ExportService.ExportImageAsDicomPackageEntryAsync", ex, new Dictionary<string, string>
                {
                    { "patientId", patient != null ? patient.Id.ToString() : null },
                    { "imageId", img != null ? img.Id.ToString() : null },
                    { "fileType", img != null ? img.FileType : null },
                    { "modality", img != null ? img.ModalityName : null },
                    { "deviceName", img != null ? img.DeviceName : null }
                });
                return entry;
            }
        }

        /// <summary>
        /// Creates the "pending" entry that every export path starts from. The identity is resolved
        /// once and supplies both the entry key and the expected Study, Series, SOP and SOP Class
        /// UIDs. Missing patient, image or identity values become null fields instead of
        /// exceptions.
        /// </summary>
        private static VirtualDicomDirectoryManifestEntry BuildBaseManifestEntry(Patient patient, Img img) {
            VirtualDicomExportIdentity identity = VirtualDicomExportIdentityService.Instance.Resolve(patient, img);
            return new VirtualDicomDirectoryManifestEntry {
                Status = "pending",
                LedgerStatus = "pending",
                EntryKey = BuildEntryKey(identity, img),
                PatientId = patient != null ? patient.Id.ToString() : null,
                PatientEmrId = patient != null ? patient.EMRId : null,
                PatientName = BuildManifestPatientName(patient, img),
                PatientBirthDate = DicomPatientMetadata.BuildPatientBirthDate(patient, img),
                PatientSex = DicomPatientMetadata.BuildPatientSex(patient, img),
                PatientAge = DicomPatientMetadata.BuildPatientAge(patient, img),
                ImageId = img != null ? img.Id.ToString() : null,
                SourceFileType = img != null ? img.FileType : null,
                SourceModalityName = img != null ? img.ModalityName : null,
                SourceDeviceName = img != null ? img.DeviceName : null,
                SourceEye = img != null ? img.Eye : null,
                SourceCaptureDateLocal = BuildCaptureDateLocal(img),
                VirtualIdentityStatus = identity != null ? identity.Status.ToString() : null,
                UnsupportedReason = identity != null ? identity.UnsupportedReason : null,
                ExpectedStudyInstanceUid = identity != null ? identity.StudyInstanceUid : null,
                ExpectedSeriesInstanceUid = identity != null ? identity.SeriesInstanceUid : null,
                ExpectedSopInstanceUid = identity != null ? identity.SopInstanceUid : null,
                ExpectedSopClassUid = identity != null ? identity.SopClassUid : null
            };
        }


        /// <summary>
        /// Downloads the image's best available source and copies it into the originals folder as a
        /// sidecar, returning its manifest record. It returns null without throwing when there is
        /// no URL, no internet connection, no usable local name, no downloaded file, or no copy.
        /// Exceptions from the download or copy calls go to the caller.
        /// </summary>
        private async Task<VirtualDicomDirectoryOriginalEntry>
            TryExportOriginalSidecarAsync(
                StorageFolder originalsFolder,
                Patient patient,
                Img img,
                bool includePatientInfoInFilename) {
            string sourceUrl = ChooseOriginalSourceUrl(img);
            // The connection check comes before any network call, so an offline export skips
            // sidecars instead of failing each entry.
            if(string.IsNullOrWhiteSpace(sourceUrl) || !NetworkMgr.Instance.IsInternetConnected()) {
                return null;
            }

            // The preferred local name is the source name that feeds the name builder. A blank
            // name means the sidecar is skipped.
            string sourceName = StorageMgr.GetPreferredLocalFileName(img, sourceUrl);
            if(string.IsNullOrWhiteSpace(sourceName)) {
                return null;
            }

            // The download lands in a temporary folder; only the copy made below becomes part of
            // the package.
            StorageFile sourceFile = await NetworkMgr.Instance.DownloadFileToTempFolder(sourceUrl).ConfigureAwait(false);
            if(sourceFile == null) {
                return null;
            }

            // BuildOriginalSidecarFileName reports which naming rule it used through this out
            // value, and the record's Role is chosen from it.
            string fileNameMode;
            string outputBaseName = BuildOriginalSidecarFileName(
                patient,
                img,
                sourceName,
                sourceFile,
                includePatientInfoInFilename,
                out fileNameMode);
            // GenerateUniqueName lets two images whose rendered names collide both be kept; the
            // actual name is read back from exportedFile.
            StorageFile exportedFile = await sourceFile.CopyAsync(
                originalsFolder,
                outputBaseName,
                NameCollisionOption.GenerateUniqueName);
            if(exportedFile == null) {
                return null;
            }

            // The copied file is read fully into memory to record its exact length and its
            // SHA-256, written as uppercase hex without dashes.
            byte[] originalBytes = File.ReadAllBytes(exportedFile.Path);
            // Template naming takes priority over the patient-info flag when choosing the Role,
            // matching the order used by the name builder.
            VirtualDicomDirectoryOriginalEntry entry = new VirtualDicomDirectoryOriginalEntry {
                Role = string.Equals(fileNameMode, "template", StringComparison.OrdinalIgnoreCase)
                    ? "original_sidecar_template"
                    : includePatientInfoInFilename
                        ? "original_sidecar_patient_info"
                        : "original_sidecar_image_id",
                RelativePath = DicomMediaFileNameService.NormalizePackageRelativePath(Path.Combine("originals", exportedFile.Name)),
                FileName = exportedFile.Name,
                ByteLength = originalBytes.LongLength,
                Sha256 = BitConverter.ToString(SHA256.HashData(originalBytes)).Replace("-", string.Empty),
                OriginalImageUrl = sourceUrl,
                OriginalFileName = sourceName,
                OriginalFileType = exportedFile.FileType,
                FileNameMode = fileNameMode
            };

            // Failure to delete the temporary download is ignored because the returned record
            // describes only the copy inside the package.
            try {
                await sourceFile.DeleteAsync();
            } catch(Exception) {
            }

            return entry;
        }

        /// <summary>
        /// Copies one DICOM slice into the compatibility folder under a .dcm name and returns its
        /// record, or null when any argument is null or the copy fails. SourceRelativePath and
        /// SourceFileName come from the entry's DICOM fields, not from sourceDicom, so every copy
        /// made for one entry records the same source.
        /// </summary>
        private static async Task<VirtualDicomDirectoryCompatibilityCopyEntry>
            TryExportDicomCompatibilityCopyAsync(
                StorageFolder compatibilityFolder,
                VirtualDicomDirectoryManifestEntry entry,
                StorageFile sourceDicom) {
            if(compatibilityFolder == null || sourceDicom == null || entry == null) {
                return null;
            }

            string outputBaseName = BuildDicomCompatibilityFileName(entry);
            StorageFile exportedFile = await sourceDicom.CopyAsync(
                compatibilityFolder,
                outputBaseName,
                NameCollisionOption.GenerateUniqueName);
            if(exportedFile == null) {
                return null;
            }

            // As with sidecars, the length and hash are taken from the copy inside the package,
            // not from the source slice.
            byte[] copyBytes = File.ReadAllBytes(exportedFile.Path);
            return new VirtualDicomDirectoryCompatibilityCopyEntry {
                RelativePath = DicomMediaFileNameService.NormalizePackageRelativePath(Path.Combine(DicomDirPackageRootFolderName, DicomDirCompatibilityCopyFolderName, exportedFile.Name)),
                FileName = exportedFile.Name,
                ByteLength = copyBytes.LongLength,
                Sha256 = BitConverter.ToString(SHA256.HashData(copyBytes)).Replace("-", string.Empty),
                SourceRelativePath = DicomMediaFileNameService.NormalizePackageRelativePath(entry.DicomRelativePath ?? string.Empty),
                SourceFileName = NormalizeText(entry.DicomFileNameOnDisk)
            };
        }

        /// <summary>
        /// Builds a flat .dcm file name from the path that DICOMDIR references for the entry.
        /// Backslashes become '/', empty segments are dropped, and a leading package root folder
        /// segment is removed when other segments follow it. The rest are joined with underscores.
        /// Example: with root folder R, "R/P0000001/I0000001" becomes "P0000001_I0000001.dcm".
        /// </summary>
        private static string BuildDicomCompatibilityFileName(VirtualDicomDirectoryManifestEntry entry) {
            string referencedPath = GetDicomDirReferencedFileId(entry);
            string[] pathParts = (NormalizeText(referencedPath) ?? string.Empty)
                .Replace('\\', '/')
                .Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            // A path made only of the root folder name keeps it as the base name, because the root
            // is removed only when more segments follow.
            if(pathParts.Length > 1 && string.Equals(pathParts[0], DicomDirPackageRootFolderName, StringComparison.OrdinalIgnoreCase)) {
                pathParts = pathParts.Skip(1).ToArray();
            }

            // With no usable path, the image id is used, or a fresh GUID in "N" form when that is
            // blank too, so the name is never just ".dcm".
            string baseName = pathParts.Length == 0
                ? NormalizeText(entry != null ? entry.ImageId : null) ?? Guid.NewGuid().ToString("N")
                : string.Join("_", pathParts);

            return SafeFileName(baseName + ".dcm");
        }

        /// <summary>
        /// Chooses one of three sidecar naming rules and reports it through fileNameMode. A
        /// non-blank app template that renders a non-blank stem wins. Otherwise the name is
        /// "&lt;imageToken&gt;_&lt;sourceName&gt;", or with patient info
        /// "&lt;LAST&gt;_&lt;FIRST&gt;_&lt;DOB&gt;_&lt;imageToken&gt;&lt;ext&gt;". In the
        /// patient-info form, only the patient prefix is shortened to fit MaxPackageFileNameLength.
        /// </summary>
        private static string BuildOriginalSidecarFileName(
            Patient patient,
            Img img,
            string sourceName,
            StorageFile sourceFile,
            bool includePatientInfoInFilename,
            out string fileNameMode) {
            if(!string.IsNullOrWhiteSpace(App.aExportFileNameTemplate)) {
                string templateFileNameStem = StorageMgr.RenderExportFileNameTemplate(img, patient);
                if(!string.IsNullOrWhiteSpace(templateFileNameStem)) {
                    fileNameMode = "template";
                    return SafeFileName(templateFileNameStem + BuildOriginalSidecarFileExtension(sourceName, sourceFile));
                }
            }

            // Reached only when the template is unset or renders blank, so template mode is never
            // reported with a non-template name.
            fileNameMode = BuildOriginalSidecarFileNameMode(includePatientInfoInFilename);
            // The image id in "N" form gives 32 hex digits without dashes. An empty id gets a
            // random GUID so the name still has a unique token.
            string imageToken = img != null && img.Id != Guid.Empty
                ? img.Id.ToString("N")
                : Guid.NewGuid().ToString("N");
            // The image-id form keeps the full source name, extension included, after the token,
            // and applies no length trimming here besides SafeFileName.
            if(!includePatientInfoInFilename) {
                return SafeFileName(imageToken + "_" + sourceName);
            }

            string extension = BuildOriginalSidecarFileExtension(sourceName, sourceFile);
            string suffix = "_" + imageToken + extension;
            string patientPrefix = BuildOriginalSidecarPatientPrefix(patient, img);
            // The prefix budget is whatever the limit leaves after the suffix, and never less than
            // one character. Example: "_" plus 32 hex digits plus ".jpg" is 37 characters, so with
            // a limit of L the prefix is cut to L − 37 and then stripped of edge underscores.
            int maxPrefixLength = Math.Max(1, MaxPackageFileNameLength - suffix.Length);
            if(patientPrefix.Length > maxPrefixLength) {
                patientPrefix = patientPrefix.Substring(0, maxPrefixLength).Trim('_');
            }

            // Trimming underscores after truncation could leave nothing, so a fixed placeholder
            // keeps the name from starting with the separator.
            if(string.IsNullOrWhiteSpace(patientPrefix)) {
                patientPrefix = "UNKNOWNPATIENT";
            }

            return SafeFileName(patientPrefix + suffix);
        }

        /// <summary>
        /// These two labels are the non-template fileNameMode values; NormalizeManifestEntry also
        /// assigns "image-id" to sidecar records that have no mode.
        /// </summary>
        private static string BuildOriginalSidecarFileNameMode(bool includePatientInfoInFilename) {
            return includePatientInfoInFilename ? "patient-info" : "image-id";
        }

        /// <summary>
        /// Builds "LAST_FIRST_DOB" from uppercase tokens. Each part falls back to its own
        /// placeholder, so one missing value does not hide the others; for example a missing birth
        /// date gives "SMITH_ANNA_DOBUNKNOWN".
        /// </summary>
        private static string BuildOriginalSidecarPatientPrefix(Patient patient, Img img) {
            string lastName = NormalizeFileNameToken(ChooseOriginalSidecarPatientValue(patient != null ? patient.Lastname : null, img != null ? img.PatientLastName : null), "UNKNOWNLAST");
            string firstName = NormalizeFileNameToken(ChooseOriginalSidecarPatientValue(patient != null ? patient.Firstname : null, img != null ? img.PatientFirstName : null), "UNKNOWNFIRST");
            string birthDate = NormalizeFileNameToken(DicomPatientMetadata.BuildPatientBirthDate(patient, img), "DOBUNKNOWN");
            return lastName + "_" + firstName + "_" + birthDate;
        }

        /// <summary>
        /// The patient record's value wins; the value stored on the image is used only when
        /// NormalizeText gives null for the patient value.
        /// </summary>
        private static string ChooseOriginalSidecarPatientValue(string patientValue, string imageValue) {
            return NormalizeText(patientValue) ?? NormalizeText(imageValue);
        }

        /// <summary>
        /// Picks the sidecar extension from the source name first, then from the downloaded file's
        /// FileType, and finally ".bin". A dot is added when missing, and the result, dot included,
        /// is cut to MaxOriginalSidecarExtensionLength characters.
        /// </summary>
        private static string BuildOriginalSidecarFileExtension(string sourceName, StorageFile sourceFile) {
            string extension = NormalizeText(Path.GetExtension(sourceName));
            if(string.IsNullOrWhiteSpace(extension) && sourceFile != null) {
                extension = NormalizeText(sourceFile.FileType);
            }

            if(string.IsNullOrWhiteSpace(extension)) {
                return ".bin";
            }

            // FileType may come without a leading dot, so "jpeg" and ".jpeg" both end up as
            // ".jpeg".
            extension = extension.StartsWith(".", StringComparison.Ordinal) ? extension : "." + extension;
            return extension.Length <= MaxOriginalSidecarExtensionLength
                ? extension
                : extension.Substring(0, MaxOriginalSidecarExtensionLength);
        }

        /// <summary>
        /// Turns free text into an uppercase filename token. Letters and digits are kept, and any
        /// run of whitespace, '_' or '-' collapses to one underscore. Other characters are dropped,
        /// no separator is emitted before the first kept character, and edge underscores are
        /// trimmed. Example: "O'Neil - Smith" becomes "ONEIL_SMITH". A result with no letters or
        /// digits returns the fallback.
        /// </summary>
        private static string NormalizeFileNameToken(string value, string fallback) {
            string normalized = NormalizeText(value);
            if(string.IsNullOrWhiteSpace(normalized)) {
                return fallback;
            }

            StringBuilder builder = new StringBuilder();
            bool lastWasSeparator = false;
            // char.IsLetterOrDigit accepts letters from any script, so accented or non-Latin names
            // keep their characters after invariant uppercasing.
            foreach(char ch in normalized.ToUpperInvariant()) {
                if(char.IsLetterOrDigit(ch)) {
                    builder.Append(ch);
                    lastWasSeparator = false;
                    continue;
                }

                if(char.IsWhiteSpace(ch) || ch == '_' || ch == '-') {
                    if(!lastWasSeparator && builder.Length > 0) {
                        builder.Append('_');
                        lastWasSeparator = true;
                    }
                }
            }

            // Only a trailing underscore can remain here, because leading ones are never appended;
            // the trim covers both ends anyway.
            string token = builder.ToString().Trim('_');
            return string.IsNullOrWhiteSpace(token) ? fallback : token;
        }

        /// <summary>
        /// Filters images by modality. A null image is never exported, and a null or empty modality
        /// list means every image passes. Otherwise ModalityName must match one listed value,
        /// ignoring case.
        /// </summary>
        private static bool ShouldExportModality(Img img, List<string> modalities) {
            if(img == null) {
                return false;
            }

            if(modalities == null || modalities.Count == 0) {
                return true;
            }

            return modalities.Any(delegate(string modality) {
                return string.Equals(modality, img.ModalityName, StringComparison.OrdinalIgnoreCase);
            });
        }

        /// <summary>
        /// Prefers the HD URL and returns ImgUrl only when the HD URL is blank. The result can
        /// still be null or blank, and TryExportOriginalSidecarAsync checks for that.
        /// </summary>
        private static string ChooseOriginalSourceUrl(Img img) {
            if(img == null) {
                return null;
            }

            if(!string.IsNullOrWhiteSpace(img.HdImgUrl)) {
                return img.HdImgUrl;
            }

            return img.ImgUrl;
        }

        /// <summary>
        /// Joins the patient's names as stored, without the token normalization used for sidecar
        /// names, and adds the short birth date only when it is non-empty. The patient must not be
        /// null.
        /// </summary>
        private string MakeFolderNameForPatient(Patient patient) {
            string birthDateString = patient.GetShortDOB2String();
            if(!string.IsNullOrEmpty(birthDateString)) {
                return patient.Lastname + "_" + patient.Firstname + "_" + birthDateString;
            }

            return patient.Lastname + "_" + patient.Firstname;
        }

        /// <summary>
        /// Builds a unique file name for a native export within one batch. StorageMgr's name is
        /// used when it can be built; an exception is logged and the name falls back to one derived
        /// from the HD image URL. usedFileNames is changed here, and the first use of a name keeps
        /// it as is.
        /// </summary>
        private string BuildNativeExportFileName(Img img, Patient patient, HashSet<string> usedFileNames) {
            string rawExportFileName = null;

            try {
                rawExportFileName = StorageMgr.BuildExportFileName(img, patient, null);
            } catch(Exception ex) {
                App.LogTelemetry("ExportService.BuildNativeExportFileName fell back to blob name", ex, null, null);
            }

            if(string.IsNullOrWhiteSpace(rawExportFileName)) {
                rawExportFileName = MakeFilenameForImg(img);
            }

            string desiredStem = Path.GetFileNameWithoutExtension(rawExportFileName);
            string extension = Path.GetExtension(rawExportFileName);
            string candidateFileName = rawExportFileName;

            int suffix = 2;
            // Repeated names get a counter before the extension: if "a.jpg" is taken, the next is
            // "a_2.jpg", then "a_3.jpg". Whether case differences count as duplicates depends on
            // the comparer of the set passed in.
            while(!usedFileNames.Add(candidateFileName)) {
                candidateFileName = desiredStem + "_" + suffix.ToString() + extension;
                suffix++;
            }

            return candidateFileName;
        }

        /// <summary>
        /// Takes the last path segment of the HD image URL and cuts any query string at the first
        /// '?', so "img.jpg?v=2" becomes "img.jpg". Because the check is pos &gt; 0, a segment that
        /// starts with '?' is returned unchanged.
        /// </summary>
        private string MakeFilenameForImg(Img img) {
            int pos;
            string filename;

            filename = Path.GetFileName(img.HdImgUrl);
            if((pos = filename.IndexOf("?")) > 0) {
                filename = filename.Substring(0, pos);
            }

            return filename;
        }

        /// <summary>
        /// Downloads one image with a single GET and stores it under the given name. The whole
        /// response body is buffered in memory before the file is created.
        /// </summary>
        private async Task DownloadImgToFolder(StorageFolder folder, string imgUrl, string imgFileName) {
            var httpRequest = (HttpWebRequest)WebRequest.Create(imgUrl);
            httpRequest.Method = "GET";
            httpRequest.KeepAlive = false;
            httpRequest.Timeout = 30000;

            using(HttpWebResponse response = await httpRequest.GetResponseAsync().ConfigureAwait(false) as HttpWebResponse) {
                byte[] imgBytes;

                using(Stream responseStream = response.GetResponseStream()) {
                    using(var memoryStream = new MemoryStream()) {
                        await responseStream.CopyToAsync(memoryStream).ConfigureAwait(false);
                        imgBytes = memoryStream.ToArray();
                    }
                }

                // CreateFileAsync without a collision option fails if the name already exists. The
                // bytes are then written through the file's filesystem path rather than a storage
                // stream.
                StorageFile aTestFile = await folder.CreateFileAsync(imgFileName);
                System.IO.File.WriteAllBytes(aTestFile.Path, imgBytes);
            }
        }

        /// <summary>
        /// Shows a folder picker starting at the computer location and returns the chosen folder,
        /// or null when the user cancels.
        /// </summary>
        private async Task<StorageFolder> PickExportFolder() {
            FolderPicker folderPicker = new FolderPicker();
            folderPicker.SuggestedStartLocation = PickerLocationId.ComputerFolder;
            // The picker needs at least one file type filter before it can be shown; "*" allows
            // all.
            folderPicker.FileTypeFilter.Add("*");
            return await folderPicker.PickSingleFolderAsync();
        }

        /// <summary>
        /// Serializes the value as indented JSON and fully replaces any existing file of that name,
        /// so readers never see content from an earlier write mixed in.
        /// </summary>
        private static async Task<StorageFile> WriteJsonFileAsync(StorageFolder folder, string fileName, object value) {
            StorageFile file = await folder.CreateFileAsync(fileName, CreationCollisionOption.ReplaceExisting);
            await FileIO.WriteTextAsync(file, JsonConvert.SerializeObject(value, Formatting.Indented));
            return file;
        }

        /// <summary>
        /// Any read or parse failure becomes null, so callers handle an unreadable scan report the
        /// same way as a missing one.
        /// </summary>
        private static async Task<VirtualDicomCandidateLedgerDryRunResult>
            TryReadVirtualDicomExportScanReportAsync(StorageFolder folder) {
            try {
                return await DataMgr.Instance.ReadVirtualDicomExportScanReportAsync(folder).ConfigureAwait(false);
            } catch(Exception) {
                return null;
            }
        }

        /// <summary>
        /// Persists the package's current state. The timestamp, summary and cost estimate are
        /// recomputed first so both files agree. The manifest is written before the checkpoint; if
        /// the checkpoint write fails, the manifest is already updated.
        /// </summary>
        private static async Task FlushPackageStateAsync(StorageFolder folder, VirtualDicomDirectoryManifest manifest) {
            manifest.UpdatedAtLocal = DateTimeOffset.Now;
            manifest.Summary = BuildSummary(manifest.Entries ?? new List<VirtualDicomDirectoryManifestEntry>());
            ApplyCostEstimate(manifest);

            await WriteJsonFileAsync(folder, DicomDirManifestFileName, manifest).ConfigureAwait(false);
            // The checkpoint copies the manifest's status fields but not its entries, so status
            // can be read without loading every entry.
            await WriteJsonFileAsync(folder, DicomDirCheckpointFileName, new VirtualDicomDirectoryCheckpoint {
                SchemaVersion = manifest.SchemaVersion,
                BatchId = manifest.BatchId,
                Status = manifest.Status,
                CreatedAtLocal = manifest.CreatedAtLocal,
                UpdatedAtLocal = manifest.UpdatedAtLocal,
                PatientCount = manifest.PatientCount,
                ImageCount = manifest.ImageCount,
                Summary = manifest.Summary,
                Ledger = manifest.Ledger,
                PackageArtifacts = manifest.PackageArtifacts,
                CostPolicy = manifest.CostPolicy,
                CostEstimate = manifest.CostEstimate,
                DicomDirStatus = manifest.DicomDirStatus,
                DicomDirFileCount = manifest.DicomDirFileCount,
                DicomDirReferencedFileCount = manifest.DicomDirReferencedFileCount,
                DicomDirFileName = manifest.DicomDirFileName,
                DicomDirDetail = manifest.DicomDirDetail
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Starts a new, empty ledger. ReplaceExisting discards earlier rows, and the stream is
        /// also truncated to zero length and rewound so no old bytes remain.
        /// </summary>
        private static async Task<StorageFile> CreateLedgerFileAsync(StorageFolder folder) {
            StorageFile file = await folder.CreateFileAsync(PackageLedgerFileName, CreationCollisionOption.ReplaceExisting);
            using(Stream writeStream = await file.OpenStreamForWriteAsync().ConfigureAwait(false)) {
                writeStream.SetLength(0L);
                writeStream.Position = 0L;
            }
            return file;
        }

        /// <summary>
        /// Restores entries from the ledger into the manifest and returns how many were added. Only
        /// parseable rows that carry an entry and a terminal status are used. Keys already in the
        /// manifest win, and within the ledger the first terminal row for a key wins. Example: a
        /// manifest holding "image:A" and rows A failed, B exported, B failed adds B's exported row
        /// and returns 1.
        /// </summary>
        private static async Task<int> ReplayLedgerEntriesAsync(StorageFolder folder, VirtualDicomDirectoryManifest manifest) {
            // Building the summary first also creates an empty ledger file if none exists, so
            // GetFileAsync below cannot fail for a missing file.
            VirtualDicomDirectoryLedgerSummary summary = await BuildLedgerSummaryAsync(folder).ConfigureAwait(false);
            if(manifest.Entries == null) {
                manifest.Entries = new List<VirtualDicomDirectoryManifestEntry>();
            }

            // An empty or unparseable ledger leaves the entries as they are but still stores the
            // fresh summary.
            if(summary.RowCount == 0) {
                manifest.Ledger = summary;
                return 0;
            }

            StorageFile ledgerFile = await folder.GetFileAsync(PackageLedgerFileName);
            IList<string> lines = await FileIO.ReadLinesAsync(ledgerFile);
            // Keys are compared ignoring case, so "image:ABC" and "image:abc" count as the same
            // entry.
            HashSet<string> existingKeys = new HashSet<string>(manifest.Entries.Where(delegate(VirtualDicomDirectoryManifestEntry candidate) {
                return candidate != null && !string.IsNullOrWhiteSpace(candidate.EntryKey);
            }).Select(delegate(VirtualDicomDirectoryManifestEntry candidate) {
                return candidate.EntryKey;
            }), StringComparer.OrdinalIgnoreCase);
            int addedEntries = 0;

            foreach(string line in lines ?? new List<string>()) {
                if(string.IsNullOrWhiteSpace(line)) {
                    continue;
                }

                VirtualDicomDirectoryLedgerRecord record;
                try {
                    record = JsonConvert.DeserializeObject<VirtualDicomDirectoryLedgerRecord>(line);
                } catch(Exception) {
                    continue;
                }

                // Malformed lines and non-terminal rows are skipped instead of stopping the
                // replay, so one bad line does not block the rest.
                if(record == null || record.Entry == null || !IsTerminalLedgerStatus(record.Status)) {
                    continue;
                }

                // Rows without a key get one built from the expected SOP Instance UID, then from
                // the image id, using the same prefixes as NormalizeManifestEntry. Rows with
                // neither cannot be matched and are dropped.
                string entryKey = record.Entry.EntryKey;
                if(string.IsNullOrWhiteSpace(entryKey)) {
                    entryKey = !string.IsNullOrWhiteSpace(record.Entry.ExpectedSopInstanceUid) ? "sop:" + record.Entry.ExpectedSopInstanceUid :
                        !string.IsNullOrWhiteSpace(record.Entry.ImageId) ? "image:" + record.Entry.ImageId : null;
                    if(string.IsNullOrWhiteSpace(entryKey)) {
                        continue;
                    }

                    record.Entry.EntryKey = entryKey;
                }

                NormalizeManifestEntry(record.Entry);
                // The row's status replaces the entry's LedgerStatus before the duplicate check.
                // This changes only the deserialized copy, not an entry already in the manifest.
                record.Entry.LedgerStatus = NormalizeText(record.Status) ?? record.Entry.LedgerStatus;
                if(existingKeys.Add(entryKey)) {
                    manifest.Entries.Add(record.Entry);
                    addedEntries++;
                }
            }

            // The summary is rebuilt after replay because restored entries change the counts it
            // reports.
            manifest.Summary = BuildSummary(manifest.Entries);
            manifest.Ledger = summary;
            return addedEntries;
        }

        /// <summary>
        /// Counts ledger rows without restoring entries. The file is created empty if missing,
        /// unparseable lines are skipped, and LastSequence is the highest sequence seen, not the
        /// sequence of the final line.
        /// </summary>
        private static async Task<VirtualDicomDirectoryLedgerSummary> BuildLedgerSummaryAsync(StorageFolder folder) {
            StorageFile ledgerFile = await folder.CreateFileAsync(PackageLedgerFileName, CreationCollisionOption.OpenIfExists);
            IList<string> lines = await FileIO.ReadLinesAsync(ledgerFile);
            VirtualDicomDirectoryLedgerSummary summary = CreateEmptyLedgerSummary();
            foreach(string line in lines ?? new List<string>()) {
                if(string.IsNullOrWhiteSpace(line)) {
                    continue;
                }

                VirtualDicomDirectoryLedgerRecord record = null;
                try {
                    record = JsonConvert.DeserializeObject<VirtualDicomDirectoryLedgerRecord>(line);
                } catch(Exception) {
                    continue;
                }

                if(record == null) {
                    continue;
                }

                summary.RowCount++;
                if(record.Sequence > summary.LastSequence) {
                    summary.LastSequence = record.Sequence;
                }

                if(IsTerminalLedgerStatus(record.Status)) {
                    summary.TerminalRowCount++;
                }
            }

            return summary;
        }

        /// <summary>
        /// The starting summary has LastSequence 0, so the first appended record gets sequence 1.
        /// </summary>
        private static VirtualDicomDirectoryLedgerSummary CreateEmptyLedgerSummary() {
            return new VirtualDicomDirectoryLedgerSummary {
                SchemaVersion = "lorvidex-vde-ledger-v1",
                Kind = "ndjson",
                RelativePath = PackageLedgerFileName,
                RowCount = 0,
                TerminalRowCount = 0,
                LastSequence = 0L
            };
        }

        /// <summary>
        /// Appends one record for an entry whose LedgerStatus is terminal and does nothing
        /// otherwise. The in-memory ledger counters advance before the file write. Each record is
        /// written as one unindented JSON line because the readers above parse the file line by
        /// line.
        /// </summary>
        private static async Task AppendLedgerRecordAsync(StorageFile ledgerFile, VirtualDicomDirectoryManifest manifest, string mode, VirtualDicomDirectoryManifestEntry entry, VirtualDicomDirectoryRunSummary runSummary) {
            if(ledgerFile == null || manifest == null || entry == null || !IsTerminalLedgerStatus(entry.LedgerStatus)) {
                return;
            }

            // The next sequence is one past the last known value. A manifest without a ledger
            // summary starts at 1 and gets a fresh summary.
            long sequence = manifest.Ledger != null ? manifest.Ledger.LastSequence + 1L : 1L;
            if(manifest.Ledger == null) {
                manifest.Ledger = CreateEmptyLedgerSummary();
            }
            manifest.Ledger.LastSequence = sequence;
            manifest.Ledger.RowCount++;
            manifest.Ledger.TerminalRowCount++;

            // The whole entry is embedded, which lets ReplayLedgerEntriesAsync rebuild it without
            // the manifest. RunId comes from the current run summary, or from the manifest's last
            // run id when none is given.
            VirtualDicomDirectoryLedgerRecord record = new VirtualDicomDirectoryLedgerRecord {
                SchemaVersion = manifest.Ledger.SchemaVersion,
                Sequence = sequence,
                RecordedAtLocal = DateTimeOffset.Now,
                BatchId = manifest.BatchId,
                RunId = runSummary != null ? runSummary.RunId : manifest.LastRunId,
                Mode = mode,
                Status = entry.LedgerStatus ?? entry.Status ?? string.Empty,
                Entry = entry
            };

            await Windows.Storage.FileIO.AppendTextAsync(ledgerFile, JsonConvert.SerializeObject(record, Formatting.None) + Environment.NewLine);
        }

        /// <summary>
        /// Exported, failed and skipped are the only final outcomes, compared ignoring case. Null
        /// and "pending" are not final, so such entries are never written to the ledger or
        /// replayed.
        /// </summary>
        private static bool IsTerminalLedgerStatus(string status) {
            return string.Equals(status, "exported", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(status, "failed", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(status, "skipped", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Loads a saved manifest, preferring the main manifest file; the candidate manifest is
        /// read only when the main file does not exist. A blank file gives null, and a main file
        /// that exists but is blank does not fall back to the candidate. JSON errors are not caught
        /// here.
        /// </summary>
        private static async Task<VirtualDicomDirectoryManifest> TryReadManifestAsync(StorageFolder folder) {
            StorageFile manifestFile = await TryGetFileAsync(folder, DicomDirManifestFileName).ConfigureAwait(false);
            if(manifestFile == null) {
                StorageFile candidateFile = await TryGetFileAsync(folder, DicomDirCandidateManifestFileName).ConfigureAwait(false);
                if(candidateFile == null) {
                    return null;
                }

                string candidateContent = await FileIO.ReadTextAsync(candidateFile);
                if(string.IsNullOrWhiteSpace(candidateContent)) {
                    return null;
                }

                return JsonConvert.DeserializeObject<VirtualDicomDirectoryManifest>(candidateContent);
            }

            string content = await FileIO.ReadTextAsync(manifestFile);
            if(string.IsNullOrWhiteSpace(content)) {
                return null;
            }

            return JsonConvert.DeserializeObject<VirtualDicomDirectoryManifest>(content);
        }

        /// <summary>
        /// Starts a manifest for a new batch with status "running", an empty ledger summary, a
        /// pending DICOMDIR and the default cost policy. Blank modality names are dropped, but
        /// unlike MergeSelectedModalities duplicates are kept.
        /// </summary>
        private static VirtualDicomDirectoryManifest
            CreateNewManifest(
                string batchId,
                DateTimeOffset createdAt,
                bool includeOriginals,
                bool includePatientInfoInOriginalFilenames,
                bool includeDicomCompatibilityCopies,
                List<string> modalities) {
            return new VirtualDicomDirectoryManifest {
                SchemaVersion = "lorvidex-virtual-dicom-directory-export-v1",
                BatchId = batchId,
                Status = "running",
                CreatedAtLocal = createdAt,
                UpdatedAtLocal = createdAt,
                SelectionMode = "selected-patients",
                IncludeOriginals = includeOriginals,
                IncludePatientInfoInOriginalFilenames = includePatientInfoInOriginalFilenames,
                IncludeDicomCompatibilityCopies = includeDicomCompatibilityCopies,
                ManifestFlushInterval = DefaultPackageManifestFlushInterval,
                SelectedModalities = (modalities ?? new List<string>()).Where(delegate(string value) {
                    return !string.IsNullOrWhiteSpace(value);
                }).ToList(),
                Ledger = CreateEmptyLedgerSummary(),
                DicomDirStatus = "pending",
                DicomDirDetail = "DICOMDIR will be generated after exported DICOM files are finalized.",
                CostPolicy = CreateDefaultCostPolicy(),
                Entries = new List<VirtualDicomDirectoryManifestEntry>(),
                RunHistory = new List<VirtualDicomDirectoryRunSummary>()
            };
        }

        /// <summary>
        /// Fills null or blank manifest fields with the same defaults CreateNewManifest uses, so
        /// resumed manifests loaded from disk can be used without null checks. It then normalizes
        /// each entry and recomputes the summary and cost estimate.
        /// </summary>
        private static void NormalizeManifestForResume(VirtualDicomDirectoryManifest manifest) {
            if(manifest.Entries == null) {
                manifest.Entries = new List<VirtualDicomDirectoryManifestEntry>();
            }

            if(manifest.RunHistory == null) {
                manifest.RunHistory = new List<VirtualDicomDirectoryRunSummary>();
            }

            if(manifest.SelectedModalities == null) {
                manifest.SelectedModalities = new List<string>();
            }

            if(string.IsNullOrWhiteSpace(manifest.SelectionMode)) {
                manifest.SelectionMode = "selected-patients";
            }

            if(manifest.ManifestFlushInterval <= 0) {
                manifest.ManifestFlushInterval = DefaultPackageManifestFlushInterval;
            }

            if(manifest.Ledger == null) {
                manifest.Ledger = CreateEmptyLedgerSummary();
            }

            if(string.IsNullOrWhiteSpace(manifest.DicomDirStatus)) {
                manifest.DicomDirStatus = "pending";
            }

            if(string.IsNullOrWhiteSpace(manifest.DicomDirDetail)) {
                manifest.DicomDirDetail = "DICOMDIR will be generated after exported DICOM files are finalized.";
            }

            if(manifest.CostPolicy == null) {
                manifest.CostPolicy = CreateDefaultCostPolicy();
            }

            // Null items in the entry list are left in place; NormalizeManifestEntry returns early
            // for them.
            foreach(VirtualDicomDirectoryManifestEntry entry in manifest.Entries) {
                NormalizeManifestEntry(entry);
            }

            manifest.Summary = BuildSummary(manifest.Entries);
            ApplyCostEstimate(manifest);
        }

        /// <summary>
        /// Fills in an entry's derivable fields in place. A missing key comes from the SOP Instance
        /// UID ("sop:") or the image id ("image:"), and stays null when both are blank.
        /// AttemptCount and RunAttempts are kept in sync: AttemptCount 0 with RunAttempts 2 gives 2
        /// for both, and two zero values stay zero.
        /// </summary>
        private static void NormalizeManifestEntry(VirtualDicomDirectoryManifestEntry entry) {
            if(entry == null) {
                return;
            }

            if(string.IsNullOrWhiteSpace(entry.EntryKey)) {
                entry.EntryKey = !string.IsNullOrWhiteSpace(entry.ExpectedSopInstanceUid) ? "sop:" + entry.ExpectedSopInstanceUid :
                    !string.IsNullOrWhiteSpace(entry.ImageId) ? "image:" + entry.ImageId : null;
            }

            if(entry.AttemptCount <= 0) {
                entry.AttemptCount = entry.RunAttempts;
            }

            if(entry.RunAttempts <= 0) {
                entry.RunAttempts = entry.AttemptCount;
            }

            // A sidecar record without a naming mode is given "image-id", one of the two
            // non-template labels.
            if(entry.Original != null && string.IsNullOrWhiteSpace(entry.Original.FileNameMode)) {
                entry.Original.FileNameMode = "image-id";
            }
        }

        /// <summary>
        /// Combines saved and requested modalities in that order, drops blanks, and removes
        /// duplicates ignoring case, keeping the first spelling. Example: ["OCT"] plus ["oct",
        /// "FA"] gives ["OCT", "FA"].
        /// </summary>
        private static List<string> MergeSelectedModalities(List<string> existing, List<string> requested) {
            return (existing ?? new List<string>()).Concat(requested ?? new List<string>()).Where(delegate(string value) {
                return !string.IsNullOrWhiteSpace(value);
            }).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Records that DICOMDIR generation is deferred and writes both state files. Unlike
        /// FlushPackageStateAsync, it does not refresh UpdatedAtLocal, the summary or the cost
        /// estimate. Its checkpoint carries the validation summary but not the cost fields.
        /// </summary>
        private static async Task WriteDicomDirDeferredMarkerAsync(StorageFolder folder, VirtualDicomDirectoryManifest manifest) {
            manifest.DicomDirStatus = "deferred";
            manifest.DicomDirFileCount = 0;
            manifest.DicomDirReferencedFileCount = 0;
            manifest.DicomDirFileName = "DICOMDIR";
            manifest.DicomDirDetail = "DICOMDIR was deferred, later export resumption owns final DICOMDIR generation.";
            manifest.DicomValidation = new VirtualDicomDirectoryDicomValidationSummary {
                Status = "not-validated",
                Detail = manifest.DicomDirDetail
            };
            await WriteJsonFileAsync(folder, DicomDirManifestFileName, manifest).ConfigureAwait(false);
            await WriteJsonFileAsync(folder, DicomDirCheckpointFileName, new VirtualDicomDirectoryCheckpoint {
                SchemaVersion = manifest.SchemaVersion,
                BatchId = manifest.BatchId,
                Status = manifest.Status,
                CreatedAtLocal = manifest.CreatedAtLocal,
                UpdatedAtLocal = manifest.UpdatedAtLocal,
                PatientCount = manifest.PatientCount,
                ImageCount = manifest.ImageCount,
                Summary = manifest.Summary,
                Ledger = manifest.Ledger,
                PackageArtifacts = manifest.PackageArtifacts,
                DicomDirStatus = manifest.DicomDirStatus,
                DicomDirFileCount = manifest.DicomDirFileCount,
                DicomDirReferencedFileCount = manifest.DicomDirReferencedFileCount,
                DicomDirFileName = manifest.DicomDirFileName,
                DicomDirDetail = manifest.DicomDirDetail,
                DicomValidation = manifest.DicomValidation
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Rewrites README.txt in the package root from the manifest each time it is called; null
        /// arguments do nothing.
        /// </summary>
        private static async Task TryWritePackageReadmeAsync(StorageFolder packageFolder, VirtualDicomDirectoryManifest manifest) {
            if(packageFolder == null || manifest == null) {
                return;
            }

            StorageFile readmeFile = await packageFolder.CreateFileAsync("README.txt", CreationCollisionOption.ReplaceExisting);
            await Windows.Storage.FileIO.WriteTextAsync(readmeFile, BuildPackageReadmeText(manifest));
        }

        /// <summary>
        /// Builds the README text. Counts are written with the invariant culture so the file reads
        /// the same on any locale. The stored summary is used when present, otherwise one is
        /// computed from the entries without being saved back to the manifest.
        /// </summary>
        private static string BuildPackageReadmeText(VirtualDicomDirectoryManifest manifest) {
            VirtualDicomDirectoryManifestSummary summary = manifest.Summary ?? BuildSummary(manifest.Entries ?? new List<VirtualDicomDirectoryManifestEntry>());

            StringBuilder builder = new StringBuilder();
            builder.AppendLine("DradeZa DICOM Export Package");
            builder.AppendLine("==================================");
            builder.AppendLine();
            builder.AppendLine("This folder contains a DICOM export package created by DradeZa.");
            builder.AppendLine();
            builder.AppendLine("Package summary");
            builder.AppendLine("---------------");
            builder.AppendLine("Status: " + NormalizeDisplayToken(manifest.Status));
            builder.AppendLine("DICOM files: " + summary.UniqueDicomFileCount.ToString(CultureInfo.InvariantCulture));
            builder.AppendLine("Compatibility .dcm files: " + summary.UniqueCompatibilityDicomCopyFileCount.ToString(CultureInfo.InvariantCulture));
            builder.AppendLine("Original sidecar files: " + summary.UniqueOriginalFileCount.ToString(CultureInfo.InvariantCulture));
            builder.AppendLine("DICOMDIR status: " + NormalizeDisplayToken(manifest.DicomDirStatus) + " (" + manifest.DicomDirReferencedFileCount.ToString(CultureInfo.InvariantCulture) + " files)");
            builder.AppendLine("Package bytes written by export: " + summary.PackageBytesWritten.ToString(CultureInfo.InvariantCulture));
            builder.AppendLine();
            builder.AppendLine("Main files and folders");
            builder.AppendLine("----------------------");
            builder.AppendLine(DicomDirFileName);
            builder.AppendLine("  Directory index for DICOMDIR-compatible viewers and import tools.");
            builder.AppendLine();
            builder.AppendLine("DICOM\\");
            builder.AppendLine("  DICOM media files referenced by DICOMDIR. Files may have names like");
            builder.AppendLine("  DICOM\\P0000001\\I0000001 with no .dcm extension. This is expected for");
            builder.AppendLine("  DICOMDIR media. These extensionless files are still DICOM files.");
            builder.AppendLine();
            builder.AppendLine("dicom-compatibility\\");
            builder.AppendLine("  Optional .dcm convenience copies, present only when compatibility copies");
            builder.AppendLine("  were selected during export. These files are for tools or operators that");
            builder.AppendLine("  expect a .dcm extension. They are not the DICOMDIR media file-set.");
            builder.AppendLine();
            builder.AppendLine("originals\\");
            builder.AppendLine("  Optional source-file sidecars, present only when originals were selected");
            builder.AppendLine("  during export. These files are provided for review and traceability. They");
            builder.AppendLine("  are not referenced by DICOMDIR.");
            builder.AppendLine();
            builder.AppendLine("manifest.json");
            builder.AppendLine("  Detailed export manifest with exported entries, file paths, hashes,");
            builder.AppendLine("  DICOMDIR status, package size, source bytes, cost policy, and estimate.");
            builder.AppendLine();
            builder.AppendLine("checkpoint.json");
            builder.AppendLine("  Export checkpoint and summary used for status, resume, and support review.");
            builder.AppendLine();
            builder.AppendLine(PackageLedgerFileName);
            builder.AppendLine("  Append-only export ledger used for resume and troubleshooting.");
            builder.AppendLine();
            builder.AppendLine("Import guidance");
            builder.AppendLine("---------------");
            builder.AppendLine("For DICOMDIR-compatible systems, import from the package root and select DICOMDIR.");
            builder.AppendLine("For systems that only browse .dcm files, use the optional dicom-compatibility folder if it is present.");
            builder.AppendLine("Do not rename files inside the DICOM folder. Renaming those files can break DICOMDIR references.");
            builder.AppendLine();
            builder.AppendLine("Size and cost note");
            builder.AppendLine("------------------");
            builder.AppendLine("Compatibility .dcm copies and originals sidecars can make the package larger.");
            builder.AppendLine("The manifest and checkpoint include package size and export service estimate details for support and billing review.");
            return builder.ToString();
        }

        /// <summary>
        /// Decides whether the package gets a DICOMDIR and records the outcome in the manifest's
        /// DICOMDIR and validation fields. Nothing is saved here, so the caller must flush the
        /// manifest afterward. Three checks run in order, and the first that fails stops the
        /// process: slice validation, building and validating the DICOMDIR, then freezing it.
        /// Exceptions from these stages are caught and recorded as "failed".
        /// </summary>
        private static async Task TryWriteDicomDirAsync(StorageFolder packageFolder, VirtualDicomDirectoryManifest manifest) {
            if(packageFolder == null || manifest == null) {
                return;
            }

            // An entry counts only if it is exported, is not "invalid_export", has at least one
            // DICOM file, and either passed validation or was explicitly "not-validated".
            List<VirtualDicomDirectoryManifestEntry> exportedEntries =
                (manifest.Entries ?? new List<VirtualDicomDirectoryManifestEntry>())
                .Where(delegate(VirtualDicomDirectoryManifestEntry candidate) {
                    return candidate != null &&
                        !string.Equals(candidate.Status, "invalid_export", StringComparison.OrdinalIgnoreCase) &&
                        (candidate.ExportedDicomFiles != null && candidate.ExportedDicomFiles.Count > 0 &&
                        string.Equals(candidate.Status, "exported", StringComparison.OrdinalIgnoreCase) &&
                        (candidate.DicomValidationAcceptedForStatus || string.Equals(candidate.DicomValidationStatus, "not-validated", StringComparison.OrdinalIgnoreCase)));
                })
                .ToList();

            // With nothing to index, any existing DICOMDIR is deleted (a missing file is ignored)
            // so the folder holds no index pointing at removed or failed files.
            if(exportedEntries.Count == 0) {
                try {
                    StorageFile staleDicomDir = await packageFolder.GetFileAsync(DicomDirFileName);
                    await staleDicomDir.DeleteAsync();
                } catch(Exception) {
                }

                manifest.DicomDirStatus = "not-created";
                manifest.DicomDirFileCount = 0;
                manifest.DicomDirReferencedFileCount = 0;
                manifest.DicomDirFileName = DicomDirFileName;
                manifest.DicomDirDetail = "DICOMDIR was not created because the package has no non-invalid exported media files.";
                manifest.DicomValidation = new VirtualDicomDirectoryDicomValidationSummary {
                    Status = "not-validated",
                    Detail = manifest.DicomDirDetail
                };
                return;
            }

            // Slices are validated as one set before any index is built, so a failed check stops
            // before DICOMDIR creation and stores that validation as the manifest's result.
            try {
                VirtualDicomDirectoryDicomValidationSummary candidateSliceValidation =
                    await DicomConversionService.Instance.ValidateExportedInstanceSetAsync(packageFolder.Path, exportedEntries).ConfigureAwait(false);
                if(!candidateSliceValidation.IsAcceptableForStatus) {
                    manifest.DicomDirStatus = "failed";
                    manifest.DicomDirFileCount = 0;
                    manifest.DicomDirReferencedFileCount = 0;
                    manifest.DicomDirFileName = DicomDirFileName;
                    manifest.DicomDirDetail = !string.IsNullOrWhiteSpace(candidateSliceValidation.Detail)
                        ? candidateSliceValidation.Detail
                        : "Exported image instance slices failed validation before DICOMDIR creation.";
                    manifest.DicomValidation = candidateSliceValidation;
                    return;
                }

                // BuildAndValidateAsync writes the DICOMDIR candidate into the package folder.
                // When it fails validation, that file is deleted so it is not published.
                VirtualDicomDirectoryDicomValidationSummary candidateDicomDirValidation =
                    await DicomDirService.Instance.BuildAndValidateAsync(packageFolder.Path, exportedEntries).ConfigureAwait(false);
                if(!candidateDicomDirValidation.IsAcceptableForStatus) {
                    try {
                        StorageFile invalidDicomDir = await packageFolder.GetFileAsync(DicomDirFileName);
                        await invalidDicomDir.DeleteAsync();
                    } catch(Exception) {
                    }

                    manifest.DicomDirStatus = "failed";
                    manifest.DicomDirFileCount = 0;
                    manifest.DicomDirReferencedFileCount = 0;
                    manifest.DicomDirFileName = DicomDirFileName;
                    manifest.DicomDirDetail = !string.IsNullOrWhiteSpace(candidateDicomDirValidation.Detail)
                        ? candidateDicomDirValidation.Detail
                        : "Candidate DICOMDIR validation failed; invalid file was removed.";
                    manifest.DicomValidation = candidateDicomDirValidation;
                    return;
                }

                // Only a Frozen result publishes the index. The status becomes "not-validated",
                // with one DICOMDIR file and a referenced count of 0. The detail prefers the slice
                // validation text, the slice result is kept when it was itself not validated, and
                // the package artifact inventory is rebuilt.
                FrozenDicomDirService.DryRunResult freezeResult = await FrozenDicomDirService.Instance.TryFreezeAsync(
                    packageFolder.Path,
                    candidateDicomDirValidation).ConfigureAwait(false);
                if(freezeResult.Status == VirtualDicomDirectoryDicomDirArtifactStatus.Frozen) {
                    manifest.DicomDirStatus = "not-validated";
                    manifest.DicomDirFileCount = 1;
                    manifest.DicomDirReferencedFileCount = 0;
                    manifest.DicomDirFileName = freezeResult.FileName;
                    manifest.DicomDirDetail = NormalizeText(candidateSliceValidation.Detail) ?? candidateDicomDirValidation.Detail;
                    manifest.DicomValidation = candidateSliceValidation.IsNotValidated ? candidateSliceValidation : candidateDicomDirValidation;
                    manifest.PackageArtifacts = BuildDicomArtifactManifest(packageFolder.Path);
                    return;
                }

                // Every other freeze result, including Reused, is a failure; the two messages
                // differ only in which case occurred, and the DICOMDIR file is then deleted.
                bool reused = freezeResult.Status == VirtualDicomDirectoryDicomDirArtifactStatus.Reused;
                manifest.DicomDirStatus = "failed";
                manifest.DicomDirFileCount = 0;
                manifest.DicomDirReferencedFileCount = 0;
                manifest.DicomDirFileName = DicomDirFileName;
                manifest.DicomDirDetail = reused
                    ? "Reusable frozen DICOMDIR artifact could not be inventory/hash validated; invalid file was removed and publish failed."
                    : "Frozen DICOMDIR candidate inventory/hash validation failed; invalid file was removed and publish failed.";
                manifest.DicomValidation = candidateDicomDirValidation;

                try {
                    StorageFile invalidDicomDir = await packageFolder.GetFileAsync(DicomDirFileName);
                    await invalidDicomDir.DeleteAsync();
                } catch(Exception) {
                }
            } catch(Exception ex) {
                // An exception from any stage becomes a failed status whose detail includes the
                // exception message; no DICOMDIR file is deleted on this path.
                manifest.DicomDirStatus = "failed";
                manifest.DicomDirFileCount = 0;
                manifest.DicomDirReferencedFileCount = 0;
                manifest.DicomDirFileName = DicomDirFileName;
                manifest.DicomDirDetail = "DICOMDIR creation error " + NormalizeText(ex.Message);
                manifest.DicomValidation = new VirtualDicomDirectoryDicomValidationSummary {
                    Status = "failed",
                    Detail = manifest.DicomDirDetail
                };
            }
        }
    }
}
