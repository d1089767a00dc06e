/*
 * Summarizes DICOMDIR-style export manifests, hands out media-safe package paths and indexes
 * manifest entries for lookup. It also holds the request, result and ledger shapes for
 * candidate-ledger dry runs. The allocator is seeded from an existing manifest through Create,
 * which replays RememberExportedEntry for each entry. Later Allocate calls therefore skip paths
 * already on disk and continue the patient and instance ordinals after the highest ones seen.
 * BuildSummary counts statuses and sums bytes only for the first occurrence of each trimmed,
 * case-insensitive relative path, so a file shared by several entries is counted once. The entry
 * index resolves a candidate by SOP instance UID, then entry key, then image id.
 */
using AlbeRo.Classes;
using AlbeRo.Entities;
using Microsoft.Data.Sqlite;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Windows.Storage;

namespace AlbeRo.Classes
{
	public partial class ExportService
	{
		/// <summary>
		/// Held as decimal so that cost arithmetic avoids binary floating-point rounding.
		/// </summary>
		static readonly decimal DefaultExportCostMarkupMultiplier = 5.0m;
		static readonly decimal DefaultExportMinimumCustomerChargeUsd = 0.0m;
		static readonly decimal DefaultExportEgressUsdPerGb = 0.087m;
		/// <summary>
		/// Decimal gigabyte of 10^9 bytes, not 2^30; dividing 2,500,000,000 bytes by it gives
		/// exactly 2.5.
		/// </summary>
		static readonly decimal DecimalBytesPerGb = 1000000000m;

		/// <summary>
		/// One allocated slot in the package: RelativePath uses forward slashes, while
		/// ReferencedFileId is the same path with backslashes.
		/// </summary>
		sealed class VirtualDicomPackageFileAllocation
		{
			public string PatientFolderName { get; set; }
			public string FileName { get; set; }
			public string RelativePath { get; set; }
			public string ReferencedFileId { get; set; }
		}

		/// <summary>
		/// Status counts compare case-insensitively. A null list yields an all-zero summary. Dicom
		/// files are counted whatever their status, but Original and CompatibilityCopy files are
		/// counted only when their own status is "exported". If two entries share a Dicom path of
		/// 500 bytes, UniquePackageFileCount is 1 and PackageBytesWritten is 500, while
		/// SourceBytesRead still adds both entries' reads.
		/// </summary>
		static VirtualDicomDirectoryManifestSummary BuildSummary(IReadOnlyList<VirtualDicomDirectoryManifestEntry> entries)
		{
			var safeEntries = entries ?? new List<VirtualDicomDirectoryManifestEntry>();
			var summary = new VirtualDicomDirectoryManifestSummary
			{
				TotalEntries = safeEntries.Count,
				ExportedDicomCount = safeEntries.Count(entry => string.Equals(entry.Status, "exported", StringComparison.OrdinalIgnoreCase)),
				ExportedOriginalCount = safeEntries.Count(entry => entry.Original != null && string.Equals(entry.Original.Status, "exported", StringComparison.OrdinalIgnoreCase)),
				ExportedCompatibilityDicomCopyCount = safeEntries.Count(entry => entry.CompatibilityCopy != null && string.Equals(entry.CompatibilityCopy.Status, "exported", StringComparison.OrdinalIgnoreCase)),
				FailedCount = safeEntries.Count(entry => string.Equals(entry.Status, "failed", StringComparison.OrdinalIgnoreCase)),
				SkippedCount = safeEntries.Count(entry => string.Equals(entry.Status, "skipped", StringComparison.OrdinalIgnoreCase)),
				DuplicateSopConflictCount = safeEntries.Count(IsDuplicateSopConflictEntry),
				MaterializationFailureDetailCount = safeEntries.Count(entry => !string.IsNullOrWhiteSpace(entry?.MaterializationFailureCode) ||
					!string.IsNullOrWhiteSpace(entry?.MaterializationFailureDetail))
			};

			// packagePaths is shared by all three file kinds. A path reported as both Dicom and
			// Original therefore adds once to the package total, yet once to each kind's own
			// total.
			var packagePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			var dicomPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			var originalPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			var compatibilityDicomPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			ulong packageBytesWritten = 0;
			ulong dicomBytesWritten = 0;
			ulong originalBytesWritten = 0;
			ulong compatibilityDicomBytesWritten = 0;
			ulong sourceBytesRead = 0;

			foreach (var entry in safeEntries)
			{
				// Null entries are ignored here, so they add nothing to the type counts or byte
				// totals.
				if (entry == null)
					continue;

				if (entry.Dicom != null)
				{
					// Materialization types matching neither helper add to neither counter, so
					// these two counts need not sum to the number of Dicom entries.
					if (IsNativeDicomPassThrough(entry.Dicom.MaterializationType))
						summary.NativeDicomPassThroughCount++;
					else if (IsConvertedOrWrappedDicom(entry.Dicom.MaterializationType))
						summary.ConvertedToDicomCount++;

					if (TryAddUniquePackageFile(packagePaths, entry.Dicom.RelativePath))
					{
						summary.UniquePackageFileCount++;
						packageBytesWritten += entry.Dicom.FileLength;
					}

					if (TryAddUniquePackageFile(dicomPaths, entry.Dicom.RelativePath))
					{
						summary.UniqueDicomFileCount++;
						dicomBytesWritten += entry.Dicom.FileLength;
					}

					// Not deduplicated by path: every entry's source read adds to the total, even
					// when its output file was already counted.
					sourceBytesRead += entry.Dicom.SourceBytesRead;
				}

				// Originals with any status other than "exported" contribute no files or bytes,
				// even if a path is set.
				if (entry.Original != null && string.Equals(entry.Original.Status, "exported", StringComparison.OrdinalIgnoreCase))
				{
					if (TryAddUniquePackageFile(packagePaths, entry.Original.RelativePath))
					{
						summary.UniquePackageFileCount++;
						packageBytesWritten += entry.Original.FileLength;
					}

					if (TryAddUniquePackageFile(originalPaths, entry.Original.RelativePath))
					{
						summary.UniqueOriginalFileCount++;
						originalBytesWritten += entry.Original.FileLength;
					}
				}

				if (entry.CompatibilityCopy != null && string.Equals(entry.CompatibilityCopy.Status, "exported", StringComparison.OrdinalIgnoreCase))
				{
					if (TryAddUniquePackageFile(packagePaths, entry.CompatibilityCopy.RelativePath))
					{
						summary.UniquePackageFileCount++;
						packageBytesWritten += entry.CompatibilityCopy.FileLength;
					}

					if (TryAddUniquePackageFile(compatibilityDicomPaths, entry.CompatibilityCopy.RelativePath))
					{
						summary.UniqueCompatibilityDicomCopyFileCount++;
						compatibilityDicomBytesWritten += entry.CompatibilityCopy.FileLength;
					}
				}
			}

			summary.PackageBytesWritten = packageBytesWritten;
			summary.PackageDicomBytesWritten = dicomBytesWritten;
			summary.PackageOriginalBytesWritten = originalBytesWritten;
			summary.PackageCompatibilityDicomBytesWritten = compatibilityDicomBytesWritten;
			summary.SourceBytesRead = sourceBytesRead;
			return summary;
		}

		/// <summary>
		/// Returns true only the first time a non-blank trimmed path is seen. "a/b" and " A/B "
		/// collide under the set's case-insensitive comparer. A blank path is never counted.
		/// </summary>
		static bool TryAddUniquePackageFile(ISet<string> relativePaths, string relativePath)
		{
			var normalizedRelativePath = NormalizeText(relativePath);
			return !string.IsNullOrWhiteSpace(normalizedRelativePath) && relativePaths.Add(normalizedRelativePath);
		}

		/// <summary>
		/// Whitespace-only or null input becomes null, so callers can chain it with ??.
		/// </summary>
		static string NormalizeText(string value)
		{
			return !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;
		}

		/// <summary>
		/// A duplicate-SOP conflict is recognised whether it was recorded as a skip reason or as an
		/// error.
		/// </summary>
		static bool IsDuplicateSopConflictEntry(VirtualDicomDirectoryManifestEntry entry)
		{
			return entry != null &&
				(string.Equals(entry.SkipReason, "duplicate-sop-instance-conflict", StringComparison.OrdinalIgnoreCase) ||
				 string.Equals(entry.Error, "duplicate-sop-instance-conflict", StringComparison.OrdinalIgnoreCase));
		}

		static bool IsNativeDicomPassThrough(string materializationType)
		{
			return string.Equals(materializationType, "cloud-materialized", StringComparison.OrdinalIgnoreCase);
		}

		static bool IsConvertedOrWrappedDicom(string materializationType)
		{
			return string.Equals(materializationType, "virtual-generated-dicom", StringComparison.OrdinalIgnoreCase) ||
				string.Equals(materializationType, "virtual-encapsulated-pdf-dicom", StringComparison.OrdinalIgnoreCase) ||
				string.Equals(materializationType, "generated-dicom", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Reads the size from the storage item's basic properties rather than opening the file.
		/// </summary>
		static async Task<ulong> GetFileLengthAsync(StorageFile file)
		{
			var basicProperties = await file.GetBasicPropertiesAsync();
			return basicProperties.Size;
		}

		/// <summary>
		/// Mutable allocation state for one package build. Both ordinals only grow, and instance
		/// ordinals are shared across all patients rather than restarting per patient folder.
		/// </summary>
		sealed class VirtualDicomPackageMediaAllocator
		{
			/// <summary>
			/// The first entry recorded for a SOP instance UID wins; later entries with the same
			/// UID are not stored.
			/// </summary>
			readonly Dictionary<string, VirtualDicomDirectoryManifestEntry> entriesBySop =
				new Dictionary<string, VirtualDicomDirectoryManifestEntry>(StringComparer.OrdinalIgnoreCase);
			readonly Dictionary<string, string> patientFoldersByPatientId = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			readonly HashSet<string> usedRelativePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			readonly HashSet<string> usedPatientFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			/// <summary>
			/// Ordinals start at 1, so Allocate never hands out the zero ordinal used by
			/// AllocateFallback.
			/// </summary>
			int nextPatientOrdinal = 1;
			int nextInstanceOrdinal = 1;

			/// <summary>
			/// A null manifest or null entry list gives an empty allocator whose first allocation
			/// is P0000001 with I0000001.
			/// </summary>
			public static VirtualDicomPackageMediaAllocator Create(VirtualDicomDirectoryManifest manifest)
			{
				var allocator = new VirtualDicomPackageMediaAllocator();
				foreach (var entry in manifest?.Entries ?? new List<VirtualDicomDirectoryManifestEntry>())
					allocator.RememberExportedEntry(entry);

				return allocator;
			}

			/// <summary>
			/// Returns the same fixed all-zero path on every call and does not record it in any
			/// allocator, so repeated fallbacks share one path.
			/// </summary>
			public static VirtualDicomPackageFileAllocation AllocateFallback()
			{
				return new VirtualDicomPackageFileAllocation
				{
					PatientFolderName = "P0000000",
					FileName = "I0000000",
					RelativePath = BuildPackageRelativePath(DicomDirPackageRootFolderName, "P0000000", "I0000000"),
					ReferencedFileId = "DICOM\\P0000000\\I0000000"
				};
			}

			public VirtualDicomDirectoryManifestEntry FindExportedBySop(string sopInstanceUid)
			{
				return !string.IsNullOrWhiteSpace(sopInstanceUid) && entriesBySop.TryGetValue(sopInstanceUid, out var entry)
					? entry
					: null;
			}

			/// <summary>
			/// Reserves the entry's path and advances the ordinals past it. The SOP key comes from
			/// the written DICOM, or from the expected UID when that is blank. Entries without a
			/// Dicom part are ignored.
			/// </summary>
			public void RememberExportedEntry(VirtualDicomDirectoryManifestEntry entry)
			{
				var dicomEntry = entry?.Dicom;
				if (dicomEntry == null)
					return;

				if (!string.IsNullOrWhiteSpace(dicomEntry.RelativePath))
				{
					usedRelativePaths.Add(dicomEntry.RelativePath);
					RememberMediaPathOrdinals(entry.PatientId, dicomEntry.RelativePath);
				}

				// NormalizeText trims both candidates and turns blanks into null, so a
				// whitespace-only written UID falls through to the expected one.
				var sopInstanceUid = NormalizeText(dicomEntry.SopInstanceUid) ?? NormalizeText(entry.ExpectedSopInstanceUid);
				if (!string.IsNullOrWhiteSpace(sopInstanceUid) && !entriesBySop.ContainsKey(sopInstanceUid))
					entriesBySop[sopInstanceUid] = entry;
			}

			/// <summary>
			/// The patient key is tried in order: the patient's Id, the image's PatientId, then
			/// "unknown". All images without either id therefore share one patient folder. Each
			/// patient key keeps its folder for the allocator's lifetime.
			/// </summary>
			public VirtualDicomPackageFileAllocation Allocate(Patient patient, Img img)
			{
				var patientIdentity = patient != null && patient.Id != Guid.Empty
					? patient.Id.ToString()
					: img != null && img.PatientId != Guid.Empty
						? img.PatientId.ToString()
						: "unknown";
				if (!patientFoldersByPatientId.TryGetValue(patientIdentity, out var patientFolderName))
				{
					patientFolderName = AllocatePatientFolderName();
					patientFoldersByPatientId[patientIdentity] = patientFolderName;
				}

				// The loop skips any instance path already reserved, for example by a seeded
				// manifest entry. Patient A may get P0000001/I0000001, and then patient B gets
				// P0000002/I0000002, because the instance ordinal is global.
				while (nextInstanceOrdinal <= 9_999_999)
				{
					var instanceFolderName = "I" + nextInstanceOrdinal.ToString("0000000", CultureInfo.InvariantCulture);
					nextInstanceOrdinal++;

					var relativePath = BuildPackageRelativePath(DicomDirPackageRootFolderName, patientFolderName, instanceFolderName);
					// HashSet.Add both tests and reserves the path, so no two allocations return
					// the same path.
					if (!usedRelativePaths.Add(relativePath))
						continue;

					return new VirtualDicomPackageFileAllocation
					{
						PatientFolderName = patientFolderName,
						FileName = instanceFolderName,
						RelativePath = relativePath,
						ReferencedFileId = relativePath.Replace('/', '\\')
					};
				}

				// Reached only after ordinal 9,999,999 has been consumed, since names are fixed at
				// one letter plus seven digits.
				throw new InvalidOperationException("DICOMDIR media-safe instance sequence is exhausted.");
			}

			/// <summary>
			/// Skips folder names already reserved by seeded paths, even when their ordinals were
			/// not parseable.
			/// </summary>
			string AllocatePatientFolderName()
			{
				while (nextPatientOrdinal <= 9_999_999)
				{
					var patientFolderName = "P" + nextPatientOrdinal.ToString("0000000", CultureInfo.InvariantCulture);
					nextPatientOrdinal++;
					if (usedPatientFolders.Add(patientFolderName))
						return patientFolderName;
				}

				throw new InvalidOperationException("DICOMDIR media-safe patient folder sequence is exhausted.");
			}

			/// <summary>
			/// Only paths with exactly three segments under the package root folder are considered,
			/// with either slash accepted. For segments P0000003 and I0000042, the next patient
			/// ordinal becomes at least 4 and the next instance ordinal at least 43. Math.Max keeps
			/// ordinals from moving backwards when entries arrive out of order.
			/// </summary>
			void RememberMediaPathOrdinals(string patientId, string relativePath)
			{
				var parts = (relativePath ?? string.Empty).Replace('\\', '/')
					.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
				if (parts.Length != 3 || !string.Equals(parts[0], DicomDirPackageRootFolderName, StringComparison.OrdinalIgnoreCase))
					return;

				// The folder is reserved even if it does not match the P-plus-seven-digits
				// pattern, so AllocatePatientFolderName never reuses it.
				usedPatientFolders.Add(parts[1]);
				if (parts[1].Length == "P0000000".Length &&
					parts[1][0] == 'P' &&
					int.TryParse(parts[1].Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var patientOrdinal))
				{
					nextPatientOrdinal = Math.Max(nextPatientOrdinal, patientOrdinal + 1);
				}

				if (parts[2].Length == "I0000000".Length &&
					parts[2][0] == 'I' &&
					int.TryParse(parts[2].Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var instanceOrdinal))
				{
					nextInstanceOrdinal = Math.Max(nextInstanceOrdinal, instanceOrdinal + 1);
				}

				// The first seeded folder for a patient id sticks, so later allocations for that
				// patient key land in the same folder.
				if (!string.IsNullOrWhiteSpace(patientId) &&
					!patientFoldersByPatientId.ContainsKey(patientId))
				{
					patientFoldersByPatientId[patientId] = parts[1];
				}
			}
		}

		/// <summary>
		/// Three lookup maps over the same entries. The first entry stored under a key wins, and
		/// one entry may sit under several keys.
		/// </summary>
		sealed class VirtualDicomDirectoryManifestEntryIndex
		{
			readonly Dictionary<string, VirtualDicomDirectoryManifestEntry> entriesBySop =
				new Dictionary<string, VirtualDicomDirectoryManifestEntry>(StringComparer.OrdinalIgnoreCase);
			readonly Dictionary<string, VirtualDicomDirectoryManifestEntry> entriesByEntryKey =
				new Dictionary<string, VirtualDicomDirectoryManifestEntry>(StringComparer.OrdinalIgnoreCase);
			readonly Dictionary<string, VirtualDicomDirectoryManifestEntry> entriesByImageId =
				new Dictionary<string, VirtualDicomDirectoryManifestEntry>(StringComparer.OrdinalIgnoreCase);

			public void Add(VirtualDicomDirectoryManifestEntry entry)
			{
				if (entry == null)
					return;

				// Expected and written SOP UIDs share one map, so a candidate can be matched by
				// either form of the UID.
				AddIfAbsent(entriesBySop, entry.ExpectedSopInstanceUid, entry);
				AddIfAbsent(entriesBySop, entry.Dicom?.SopInstanceUid, entry);
				AddIfAbsent(entriesByEntryKey, entry.EntryKey, entry);
				AddIfAbsent(entriesByImageId, entry.ImageId, entry);
			}

			/// <summary>
			/// Removal is by reference across every map before re-adding. Keys still held by other
			/// entries are not taken over by the replacement, because AddIfAbsent keeps the
			/// existing holder.
			/// </summary>
			public void Replace(VirtualDicomDirectoryManifestEntry existingEntry, VirtualDicomDirectoryManifestEntry replacement)
			{
				Remove(existingEntry);
				Add(replacement);
			}

			/// <summary>
			/// Priority is the SOP UID, then the entry key, then the image id. Only the candidate's
			/// ExpectedSopInstanceUid is tried, not its written Dicom UID.
			/// </summary>
			public VirtualDicomDirectoryManifestEntry Find(VirtualDicomDirectoryManifestEntry candidate)
			{
				if (candidate == null)
					return null;

				if (TryGet(entriesBySop, candidate.ExpectedSopInstanceUid, out var entry))
					return entry;

				if (TryGet(entriesByEntryKey, candidate.EntryKey, out entry))
					return entry;

				return TryGet(entriesByImageId, candidate.ImageId, out entry)
					? entry
					: null;
			}

			void Remove(VirtualDicomDirectoryManifestEntry entry)
			{
				if (entry == null)
					return;

				RemoveEntry(entriesBySop, entry);
				RemoveEntry(entriesByEntryKey, entry);
				RemoveEntry(entriesByImageId, entry);
			}

			/// <summary>
			/// Blank keys are never indexed, which keeps TryGet from matching entries on empty
			/// values.
			/// </summary>
			static void AddIfAbsent(IDictionary<string, VirtualDicomDirectoryManifestEntry> index, string key, VirtualDicomDirectoryManifestEntry entry)
			{
				if (string.IsNullOrWhiteSpace(key) || index.ContainsKey(key))
					return;

				index[key] = entry;
			}

			static bool TryGet(IDictionary<string, VirtualDicomDirectoryManifestEntry> index, string key, out VirtualDicomDirectoryManifestEntry entry)
			{
				entry = null;
				return !string.IsNullOrWhiteSpace(key) && index.TryGetValue(key, out entry);
			}

			/// <summary>
			/// Scans the whole map, so each removal costs time in proportion to the map size. Keys
			/// are copied to a list first because removing during enumeration of a Dictionary
			/// throws.
			/// </summary>
			static void RemoveEntry(IDictionary<string, VirtualDicomDirectoryManifestEntry> index, VirtualDicomDirectoryManifestEntry entry)
			{
				var keysToRemove = index.Where(pair => ReferenceEquals(pair.Value, entry)).Select(pair => pair.Key).ToList();
				foreach (var key in keysToRemove)
					index.Remove(key);
			}
		}

		/// <summary>
		/// Builds a DICOM person-name style "Last^First". Each part falls back separately to the
		/// image's field when the patient's is blank, so Lastname "Last" with no Firstname and
		/// image first name "First" gives "Last^First". Only the patient values are trimmed. If one
		/// part is missing, the other is returned alone.
		/// </summary>
		static string BuildManifestPatientName(Patient patient, Img img)
		{
			var lastName = patient != null && !string.IsNullOrWhiteSpace(patient.Lastname) ? patient.Lastname.Trim() : img?.PatientLastName;
			var firstName = patient != null && !string.IsNullOrWhiteSpace(patient.Firstname) ? patient.Firstname.Trim() : img?.PatientFirstName;
			if (!string.IsNullOrWhiteSpace(lastName) && !string.IsNullOrWhiteSpace(firstName))
				return lastName + "^" + firstName;
			return string.IsNullOrWhiteSpace(lastName) ? firstName : lastName;
		}

		/// <summary>
		/// Zero or negative capture times and any conversion failure give null rather than an
		/// exception. The "o" format writes a round-trip ISO 8601 timestamp.
		/// </summary>
		static string BuildCaptureDateLocal(Img img)
		{
			if (img == null || img.CaptureDate <= 0)
				return null;

			try
			{
				var localTime = DateTimeUtils.ConvertMillisToDateTime(img.CaptureDate);
				return localTime.ToString("o");
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Sets the defaults in the constructor: a cap threshold of 1000 rows, a minimum window of
		/// 3,600,000 ms (one hour), depth 16 and 100 patients to hydrate. MaxPendingWindows gets no
		/// default and starts at 0.
		/// </summary>
		public sealed class VirtualDicomCandidateLedgerDryRunRequest
		{
			public int MaxPendingWindows { get; set; }
			public VirtualDicomCandidateLedgerDryRunRequest()
			{
				ActivityCapThreshold = 1000;
				MinimumWindowMillis = (long)TimeSpan.FromHours(1).TotalMilliseconds;
				MaxWindowDepth = 16;
				MaxPatientsToHydrate = 100;
				HydrateImages = true;
			}

			/// <summary>
			/// The output folder is a live storage handle, so it is excluded from JSON
			/// serialization.
			/// </summary>
			[Newtonsoft.Json.JsonIgnore]
			public StorageFolder OutputRootFolder { get; set; }
			public string LocationId { get; set; }
			public bool AllLocations { get; set; }
			public long UtcStart { get; set; }
			public long UtcEnd { get; set; }
			public int ActivityCapThreshold { get; set; }
			public long MinimumWindowMillis { get; set; }
			public int MaxWindowDepth { get; set; }
			public int MaxPatientsToHydrate { get; set; }
			public bool HydrateImages { get; set; }
		}

		/// <summary>
		/// Counters and paths describing one dry run. CandidatePatientIds starts as an empty list
		/// so callers can add without a null check, and it is excluded from JSON.
		/// </summary>
		public sealed class VirtualDicomCandidateLedgerDryRunResult
		{
			public DateTimeOffset StartedAt { get; set; }
			public DateTimeOffset FinishedAt { get; set; }
			public string PackageFolderPath { get; set; }
			public string PackageDisplayName { get; set; }
			public long LedgerRecordCount { get; set; }
			public int VisitedWindowCount { get; set; }
			public int CapSuspectWindowCount { get; set; }
			public int UnsplitCapSuspectWindowCount { get; set; }
			public int MaxObservedDepth { get; set; }
			public int TotalActivityRowsSeen { get; set; }
			public int TotalPatientCandidatesFound { get; set; }
			public int SkippedPatientCandidateCount { get; set; }
			public int HydratedPatientCount { get; set; }
			public VirtualDicomCandidateLedgerDryRunResult()
			{
				CandidatePatientIds = new List<Guid>();
			}

			public string SchemaVersion { get; set; }
			public string RunId { get; set; }
			public string Status { get; set; }
			public DateTimeOffset StartedAtLocal { get; set; }
			public DateTimeOffset CompletedAtLocal { get; set; }
			public string LocationId { get; set; }
			public bool AllLocations { get; set; }
			public long UtcStart { get; set; }
			public long UtcEnd { get; set; }
			public int ActivityCapThreshold { get; set; }
			public long MinimumWindowMillis { get; set; }
			public int MaxWindowDepth { get; set; }
			public int MaxPatientsToHydrate { get; set; }
			public bool HydrateImages { get; set; }
			public bool ImageWindowFilterApplied { get; set; }
			public string OutputFolderPath { get; set; }
			public string LedgerPath { get; set; }
			public string SummaryPath { get; set; }
			public string CheckpointPath { get; set; }
			public int WindowCount { get; set; }
			public int CompletedWindowCount { get; set; }
			public int SplitWindowCount { get; set; }
			public int IncompleteWindowCount { get; set; }
			public int FailedWindowCount { get; set; }
			public int PatientCandidateCount { get; set; }
			public int ImageHydrationAttemptCount { get; set; }
			public int ImageHydrationFailedCount { get; set; }
			public int ImageCandidateCount { get; set; }
			public int ImageOutsideWindowSkippedCount { get; set; }
			public int ImageUnknownDateSkippedCount { get; set; }
			public bool HydrationLimitReached { get; set; }
			public long LedgerRowCount { get; set; }
			[Newtonsoft.Json.JsonIgnore]
			public List<Guid> CandidatePatientIds { get; set; }
		}

		/// <summary>
		/// A time slice in UTC milliseconds. DurationMillis is derived and goes negative if UtcEnd
		/// is set before UtcStart.
		/// </summary>
		sealed class VirtualDicomCandidateWindow
		{
			public long DurationMillis { get { return UtcEnd - UtcStart; } }
			public long UtcStart { get; set; }
			public long UtcEnd { get; set; }
			public int Depth { get; set; }
		}

		/// <summary>
		/// One flat row for the dry-run ledger. Window, patient and image fields share this shape,
		/// and RecordKind tells which fields apply.
		/// </summary>
		sealed class VirtualDicomCandidateLedgerRecord
		{
			public string SchemaVersion { get; set; }
			public long Sequence { get; set; }
			public string RunId { get; set; }
			public string RecordKind { get; set; }
			public DateTimeOffset RecordedAtLocal { get; set; }
			public string Status { get; set; }
			public string LocationId { get; set; }
			public bool AllLocations { get; set; }
			public long UtcStart { get; set; }
			public long UtcEnd { get; set; }
			public string UtcStartLocal { get; set; }
			public string UtcEndLocal { get; set; }
			public int WindowDepth { get; set; }
			public int ResponseItemCount { get; set; }
			public int ImageSignalCount { get; set; }
			public int PatientCandidateCount { get; set; }
			public int ActivityCapThreshold { get; set; }
			public bool CapSuspect { get; set; }
			public bool Split { get; set; }
			public string PatientId { get; set; }
			public string ImageId { get; set; }
			public string ImageName { get; set; }
			public string FileType { get; set; }
			public string ModalityName { get; set; }
			public long CaptureDate { get; set; }
			public string CaptureDateLocal { get; set; }
			public string CreatedAtLocal { get; set; }
			public string Detail { get; set; }
			public string Error { get; set; }
		}

		/// <summary>
		/// Drops null or blank segments and joins the rest with forward slashes. ("root", "",
		/// "I0000001") gives "root/I0000001". A null array gives an empty string, and segments are
		/// not trimmed.
		/// </summary>
		static string BuildPackageRelativePath(params string[] parts)
		{
			return string.Join("/", (parts ?? new string[0]).Where(part => !string.IsNullOrWhiteSpace(part)));
		}

		/// <summary>
		/// A blank value becomes "unknown" before sanitising, so a path segment is never empty.
		/// </summary>
		static string SafePathSegment(string value)
		{
			return SafeFileName(string.IsNullOrWhiteSpace(value) ? "unknown" : value);
		}

		/// <summary>
		/// Each character from Path.GetInvalidFileNameChars becomes '_', and the result is cut to
		/// MaxPackageFileNameLength characters. That character set depends on the host platform.
		/// </summary>
		static string SafeFileName(string value)
		{
			var safe = string.IsNullOrWhiteSpace(value) ? "unknown" : value.Trim();
			foreach (var invalid in Path.GetInvalidFileNameChars())
				safe = safe.Replace(invalid, '_');

			return safe.Length <= MaxPackageFileNameLength ? safe : safe.Substring(0, MaxPackageFileNameLength);
		}

		public sealed partial class VirtualDicomDirectoryExportResult
		{
			/// <summary>
			/// Counters for one DICOMDIR export batch, which the partial declaration extends
			/// elsewhere in the class.
			/// </summary>
			public string BatchId { get; set; }
			public string RunId { get; set; }
			public string Mode { get; set; }
			public string Status { get; set; }
			public string Error { get; set; }
			public string BatchFolderPath { get; set; }
			public string ManifestPath { get; set; }
			public string CheckpointPath { get; set; }
			public string LedgerPath { get; set; }
			public int ManifestFlushInterval { get; set; }
			public int LedgerReplayAppliedCount { get; set; }
			public bool IncludePatientInfoInOriginalFilenames { get; set; }
			public bool IncludeDicomCompatibilityCopies { get; set; }
			public int TotalEntries { get; set; }
			public int ExportedDicomCount { get; set; }
			public int ReusedDicomCount { get; set; }
			public int ExportedOriginalCount { get; set; }
			public int ExportedCompatibilityDicomCopyCount { get; set; }
			public int FailedCount { get; set; }
		}
	}
}
