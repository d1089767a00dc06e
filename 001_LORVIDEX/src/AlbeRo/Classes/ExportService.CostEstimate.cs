/*
 * Supports the DICOM directory export by filtering manifest entries, checking DICOMDIR-style
 * relative paths, estimating and reporting source-read cost, reusing prior package entries, and
 * building the checkpoint record. The cost path runs ApplyCostEstimateToResult, then
 * ApplyCostEstimate, then BuildCostEstimate, which buckets entries by normalized access tier,
 * prices each bucket from the policy, and rounds the totals; SendDicomExportCostSlackAlert then
 * reports the copied result fields. The reuse path has TryMarkExistingEntryReusedAsync check an
 * entry found through the manifest entry index against the current entry's identity and the
 * package files. The manifest and its entries are shared mutable state: several helpers rewrite
 * entry status, keys or the estimate in place.
 */
using CSJ2K;
using FellowOakDicom;
using FellowOakDicom.Imaging;
using AlbeRo.Classes;
using AlbeRo.Entities;
using Newtonsoft.Json;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Bmp;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Windows.Data.Json;
using Windows.Storage;

#nullable disable

namespace AlbeRo.Classes
{
	public partial class ExportService
	{
		/// <summary>
		/// Yields lazily, in manifest order, only entries with a Dicom part and status "exported"
		/// (any case), keeping the first entry per normalized file name; names are compared
		/// case-insensitively, so "A.DCM" after "a.dcm" is dropped, and blank names are skipped.
		/// </summary>
		private static IEnumerable<VirtualDicomDirectoryManifestEntry> GetUniqueExportedDicomEntries(VirtualDicomDirectoryManifest manifest)
		{
			HashSet<string> seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			IEnumerable<VirtualDicomDirectoryManifestEntry> entries = manifest?.Entries ?? new List<VirtualDicomDirectoryManifestEntry>();
			foreach (VirtualDicomDirectoryManifestEntry entry in entries)
			{
				if (entry?.Dicom == null)
				{
					continue;
				}

				if (!string.Equals(entry.Status, "exported", StringComparison.OrdinalIgnoreCase))
				{
					continue;
				}

				string fileName = NormalizeText(entry.Dicom.FileName);
				if (string.IsNullOrEmpty(fileName) || !seenNames.Add(fileName))
				{
					continue;
				}

				yield return entry;
			}
		}

		/// <summary>
		/// An explicit DicomDirReferencedFileId wins and is returned without the media-safety
		/// check; otherwise the RelativePath is used only if every segment passes it. Either way
		/// forward slashes become backslashes, e.g. "DICOM/IMG00001" gives "DICOM\IMG00001"; null
		/// means the entry cannot be referenced.
		/// </summary>
		private static string GetDicomDirReferencedFileId(VirtualDicomDirectoryManifestEntry entry)
		{
			string dicomDirReferencedFileId = NormalizeText(entry?.Dicom?.DicomDirReferencedFileId);
			if (!string.IsNullOrWhiteSpace(dicomDirReferencedFileId))
			{
				return dicomDirReferencedFileId.Replace('/', '\\');
			}

			string relativePath = NormalizeText(entry?.Dicom?.RelativePath);
			if (!IsDicomDirMediaSafeRelativePath(relativePath))
			{
				return null;
			}

			return relativePath.Replace('/', '\\');
		}

		/// <summary>
		/// Rejects blank or rooted paths, then splits on either slash kind, dropping empty
		/// segments, so "A//B" is checked as "A" and "B".
		/// </summary>
		private static bool IsDicomDirMediaSafeRelativePath(string relativePath)
		{
			string normalized = NormalizeText(relativePath);
			if (string.IsNullOrWhiteSpace(normalized) || Path.IsPathRooted(normalized))
			{
				return false;
			}

			string[] segments = normalized.Replace('\\', '/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
			if (segments.Length == 0)
			{
				return false;
			}

			foreach (string segment in segments)
			{
				if (!IsDicomDirMediaSafePathSegment(segment))
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// A segment passes only with 1 to 8 characters, all of them A–Z, 0–9 or underscore:
		/// "IMG00001" passes, while "img00001" (lowercase) and "IMG000001" (nine characters) fail.
		/// </summary>
		private static bool IsDicomDirMediaSafePathSegment(string segment)
		{
			if (string.IsNullOrWhiteSpace(segment) || segment.Length > 8)
			{
				return false;
			}

			foreach (char character in segment)
			{
				bool isUpper = character >= 'A' && character <= 'Z';
				bool isDigit = character >= '0' && character <= '9';
				bool isUnderscore = character == '_';
				if (!isUpper && !isDigit && !isUnderscore)
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Uppercases the configured AE title, keeps only A–Z, digits and underscore, and caps the
		/// result at 16 characters, e.g. "my-ae.1" becomes "MYAE1". A null or fully stripped value
		/// falls back to the fixed default.
		/// </summary>
		private static string BuildDicomDirSourceAeTitle()
		{
			string configured = (NormalizeText(ConfigService.dicomSettings?.AETitle) ?? "DRADEZA").ToUpperInvariant();
			StringBuilder builder = new StringBuilder();
			foreach (char character in configured)
			{
				bool isUpper = character >= 'A' && character <= 'Z';
				bool isDigit = character >= '0' && character <= '9';
				bool isUnderscore = character == '_';
				if (isUpper || isDigit || isUnderscore)
				{
					builder.Append(character);
				}
			}

			string candidate = builder.Length == 0 ? "DRADEZA" : builder.ToString();
			return candidate.Length > 16 ? candidate.Substring(0, 16) : candidate;
		}

		/// <summary>
		/// Best-effort delete: a null folder or blank name returns at once, and any exception,
		/// including a missing file from GetFileAsync, is swallowed, so callers never see a
		/// failure.
		/// </summary>
		private static async Task TryDeletePackageRootFileAsync(StorageFolder folder, string fileName)
		{
			try
			{
				if (folder == null || string.IsNullOrWhiteSpace(fileName))
				{
					return;
				}

				StorageFile file = await folder.GetFileAsync(fileName);
				if (file != null)
				{
					await file.DeleteAsync();
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Keeps an existing Summary and CostPolicy and builds only the missing ones, but always
		/// rebuilds CostEstimate, so repeated calls reflect the current entries.
		/// </summary>
		private static void ApplyCostEstimate(VirtualDicomDirectoryManifest manifest)
		{
			if (manifest == null)
			{
				return;
			}

			if (manifest.Summary == null)
			{
				manifest.Summary = BuildSummary(manifest.Entries ?? new List<VirtualDicomDirectoryManifestEntry>());
			}

			if (manifest.CostPolicy == null)
			{
				manifest.CostPolicy = CreateDefaultCostPolicy();
			}

			manifest.CostEstimate = BuildCostEstimate(manifest.Summary, manifest.Entries ?? new List<VirtualDicomDirectoryManifestEntry>(), manifest.CostPolicy);
		}

		/// <summary>
		/// Default pricing used when a manifest has no policy; unknown source tiers are priced as
		/// archive-priority, and the 5.0 markup with a zero minimum means the customer charge is
		/// five times the internal cost.
		/// </summary>
		private static VirtualDicomDirectoryCostPolicy CreateDefaultCostPolicy()
		{
			return new VirtualDicomDirectoryCostPolicy
			{
				SchemaVersion = "lorvidex-dicom-export-cost-policy-v1",
				PolicyVersion = DicomExportCostPolicyVersion,
				PriceSnapshotId = DicomExportPriceSnapshotId,
				Currency = "USD",
				Region = "eastus",
				Redundancy = "LRS",
				SourceTierAssumptionWhenUnknown = "archive-priority",
				EstimateMode = "actual-source-bytes-conservative-unknown-tier",
				MarkupMultiplier = 5.0m,
				MinimumCustomerChargeUsd = 0.0m,
				EgressUsdPerGb = 0.087m,
				HotReadOperationUsdPer10k = 0.004m,
				CoolRetrievalUsdPerGb = 0.01m,
				CoolReadOperationUsdPer10k = 0.01m,
				ColdRetrievalUsdPerGb = 0.03m,
				ColdReadOperationUsdPer10k = 0.10m,
				ArchiveStandardRetrievalUsdPerGb = 0.02m,
				ArchiveStandardReadOperationUsdPer10k = 5.0m,
				ArchivePriorityRetrievalUsdPerGb = 0.10m,
				ArchivePriorityReadOperationUsdPer10k = 50.00m,
				FreeEgressPoolAppliedGb = 0m,
				Notes = "Client-side policy estimate. Store raw/internal cost in diagnostics and Slack; show customer charge as the customer-facing number."
			};
		}

		/// <summary>
		/// Bucket bytes and read counts are summed from every entry with a Dicom part, not only
		/// exported ones, while egress uses summary.SourceBytesRead. Example: 2 GB from three
		/// archive-priority entries gives retrieval 2 × 0.10 = 0.20, reads 3/10000 × 50 = 0.015,
		/// egress 2 × 0.087 = 0.174, internal 0.389, customer 0.389 × 5 = 1.945.
		/// </summary>
		private static VirtualDicomDirectoryCostEstimate BuildCostEstimate(VirtualDicomDirectoryManifestSummary summary, IReadOnlyList<VirtualDicomDirectoryManifestEntry> entries, VirtualDicomDirectoryCostPolicy policy)
		{
			summary = summary ?? new VirtualDicomDirectoryManifestSummary();
			policy = policy ?? CreateDefaultCostPolicy();

			VirtualDicomDirectoryCostEstimate estimate = new VirtualDicomDirectoryCostEstimate
			{
				SchemaVersion = "lorvidex-dicom-export-cost-estimate-v1",
				PolicyVersion = policy.PolicyVersion,
				PriceSnapshotId = policy.PriceSnapshotId,
				Currency = policy.Currency,
				EstimateMode = policy.EstimateMode,
				SourceTierAssumptionWhenUnknown = policy.SourceTierAssumptionWhenUnknown,
				PackageBytesWritten = summary.PackageBytesWritten,
				PackageDicomBytesWritten = summary.PackageDicomBytesWritten,
				PackageOriginalBytesWritten = summary.PackageOriginalBytesWritten,
				PackageCompatibilityDicomBytesWritten = summary.PackageCompatibilityDicomBytesWritten,
				SourceBytesRead = summary.SourceBytesRead,
				SourceReadOperationCount = summary.UniqueDicomFileCount,
				NativeDicomPassThroughCount = summary.NativeDicomPassThroughCount,
				ConvertedToDicomCount = summary.ConvertedToDicomCount,
				MarkupMultiplier = policy.MarkupMultiplier,
				MinimumCustomerChargeUsd = policy.MinimumCustomerChargeUsd,
				FreeEgressPoolAppliedGb = policy.FreeEgressPoolAppliedGb,
				SourceBytesByAccessTier = CreateTierUlongDictionary(),
				SourceReadOperationsByAccessTier = CreateTierIntDictionary()
			};

			foreach (VirtualDicomDirectoryManifestEntry entry in entries ?? new List<VirtualDicomDirectoryManifestEntry>())
			{
				if (entry?.Dicom == null)
				{
					continue;
				}

				// NormalizeCostAccessTier only returns keys seeded by the Create*Dictionary
				// helpers, so the indexers below never hit a missing key.
				string tier = NormalizeCostAccessTier(entry.Dicom.SourceAccessTier, policy);
				estimate.SourceBytesByAccessTier[tier] += entry.Dicom.SourceBytesRead;
				estimate.SourceReadOperationsByAccessTier[tier] += 1;
			}

			foreach (KeyValuePair<string, ulong> pair in estimate.SourceBytesByAccessTier)
			{
				decimal gb = BytesToDecimalGb(pair.Value);
				decimal retrievalUsdPerGb = GetRetrievalUsdPerGb(pair.Key, policy);
				estimate.SourceRetrievalCostUsd += (gb * retrievalUsdPerGb);
			}

			foreach (KeyValuePair<string, int> pair in estimate.SourceReadOperationsByAccessTier)
			{
				decimal readUsdPer10k = GetReadOperationUsdPer10k(pair.Key, policy);
				estimate.SourceReadOperationCostUsd += (pair.Value / 10000m) * readUsdPer10k;
			}

			decimal freeEgressGb = policy.FreeEgressPoolAppliedGb;
			// The free pool is subtracted from total source gigabytes and clamped at zero, so a
			// pool larger than the data read yields no egress cost.
			decimal billableEgressGb = Math.Max(0m, BytesToDecimalGb(summary.SourceBytesRead) - freeEgressGb);
			estimate.SourceEgressCostUsd = billableEgressGb * policy.EgressUsdPerGb;
			estimate.EstimatedInternalAzureCostUsd = estimate.SourceRetrievalCostUsd + estimate.SourceReadOperationCostUsd + estimate.SourceEgressCostUsd;
			// The customer charge is taken from the unrounded internal cost, and only afterwards
			// are all money fields rounded to four places.
			estimate.EstimatedCustomerChargeUsd = Math.Max(policy.MinimumCustomerChargeUsd, estimate.EstimatedInternalAzureCostUsd * policy.MarkupMultiplier);
			estimate.EstimatedInternalAzureCostUsd = RoundMoney(estimate.EstimatedInternalAzureCostUsd);
			estimate.EstimatedCustomerChargeUsd = RoundMoney(estimate.EstimatedCustomerChargeUsd);
			estimate.SourceRetrievalCostUsd = RoundMoney(estimate.SourceRetrievalCostUsd);
			estimate.SourceReadOperationCostUsd = RoundMoney(estimate.SourceReadOperationCostUsd);
			estimate.SourceEgressCostUsd = RoundMoney(estimate.SourceEgressCostUsd);
			return estimate;
		}

		/// <summary>
		/// Seeds every tier bucket at zero so each tier appears in the estimate even when no entry
		/// falls into it; keys match case-insensitively.
		/// </summary>
		private static Dictionary<string, ulong> CreateTierUlongDictionary()
		{
			return new Dictionary<string, ulong>(StringComparer.OrdinalIgnoreCase)
			{
				{ "hot", 0UL },
				{ "cool", 0UL },
				{ "cold", 0UL },
				{ "archive-standard", 0UL },
				{ "archive-priority", 0UL },
				{ "unknown", 0UL }
			};
		}

		/// <summary>
		/// Same tier keys as the byte buckets, holding read counts.
		/// </summary>
		private static Dictionary<string, int> CreateTierIntDictionary()
		{
			return new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
			{
				{ "hot", 0 },
				{ "cool", 0 },
				{ "cold", 0 },
				{ "archive-standard", 0 },
				{ "archive-priority", 0 },
				{ "unknown", 0 }
			};
		}

		/// <summary>
		/// Input is trimmed and lowercased; plain "archive" maps to archive-standard. Any other
		/// value, including null, becomes archive-priority only when the policy assumption is
		/// exactly that tier; any other assumption, such as "hot", yields "unknown".
		/// </summary>
		private static string NormalizeCostAccessTier(string accessTier, VirtualDicomDirectoryCostPolicy policy)
		{
			string normalized = NormalizeText(accessTier)?.ToLowerInvariant();
			switch (normalized)
			{
				case "hot":
				case "cool":
				case "cold":
				case "archive-standard":
				case "archive-priority":
					return normalized;
				case "archive":
					return "archive-standard";
				default:
					if (NormalizeText(policy?.SourceTierAssumptionWhenUnknown)?.ToLowerInvariant() == "archive-priority")
					{
						return "archive-priority";
					}
					return "unknown";
			}
		}

		/// <summary>
		/// Hot and unknown tiers carry no retrieval charge, so their bytes cost only egress; tier
		/// names are matched case-sensitively and rely on the lowercase keys from
		/// NormalizeCostAccessTier.
		/// </summary>
		private static decimal GetRetrievalUsdPerGb(string tier, VirtualDicomDirectoryCostPolicy policy)
		{
			switch (tier)
			{
				case "cool":
					return policy.CoolRetrievalUsdPerGb;
				case "cold":
					return policy.ColdRetrievalUsdPerGb;
				case "archive-standard":
					return policy.ArchiveStandardRetrievalUsdPerGb;
				case "archive-priority":
					return policy.ArchivePriorityRetrievalUsdPerGb;
				default:
					return 0m;
			}
		}

		/// <summary>
		/// Hot and unknown tiers share the hot read rate.
		/// </summary>
		private static decimal GetReadOperationUsdPer10k(string tier, VirtualDicomDirectoryCostPolicy policy)
		{
			switch (tier)
			{
				case "cool":
					return policy.CoolReadOperationUsdPer10k;
				case "cold":
					return policy.ColdReadOperationUsdPer10k;
				case "archive-standard":
					return policy.ArchiveStandardReadOperationUsdPer10k;
				case "archive-priority":
					return policy.ArchivePriorityReadOperationUsdPer10k;
				default:
					return policy.HotReadOperationUsdPer10k;
			}
		}

		/// <summary>
		/// Uses decimal gigabytes of 10^9 bytes, e.g. 2,500,000,000 bytes gives 2.5.
		/// </summary>
		private static decimal BytesToDecimalGb(ulong bytes)
		{
			return bytes == 0 ? 0m : (bytes / 1000000000m);
		}

		private static decimal RoundMoney(decimal value)
		{
			// Four decimal places, with midpoints away from zero: 0.00005 becomes 0.0001.
			return Math.Round(value, 4, MidpointRounding.AwayFromZero);
		}

		/// <summary>
		/// Rebuilds the manifest estimate as a side effect, then copies its fields onto the result;
		/// a null manifest leaves the result untouched.
		/// </summary>
		private static void ApplyCostEstimateToResult(VirtualDicomDirectoryExportResult result, VirtualDicomDirectoryManifest manifest)
		{
			if (result == null)
			{
				return;
			}

			ApplyCostEstimate(manifest);
			VirtualDicomDirectoryCostEstimate estimate = manifest?.CostEstimate;
			VirtualDicomDirectoryCostPolicy policy = manifest?.CostPolicy;
			if (estimate == null)
			{
				return;
			}

			result.CostPolicyVersion = estimate.PolicyVersion;
			result.PriceSnapshotId = estimate.PriceSnapshotId;
			result.CostEstimateMode = estimate.EstimateMode;
			result.SourceTierAssumptionWhenUnknown = estimate.SourceTierAssumptionWhenUnknown;
			result.EstimatedInternalAzureCostUsd = estimate.EstimatedInternalAzureCostUsd;
			result.EstimatedCustomerChargeUsd = estimate.EstimatedCustomerChargeUsd;
			result.SourceRetrievalCostUsd = estimate.SourceRetrievalCostUsd;
			result.SourceReadOperationCostUsd = estimate.SourceReadOperationCostUsd;
			result.SourceEgressCostUsd = estimate.SourceEgressCostUsd;
			result.CostMarkupMultiplier = estimate.MarkupMultiplier;
			result.MinimumCustomerChargeUsd = estimate.MinimumCustomerChargeUsd;
			result.FreeEgressPoolAppliedGb = estimate.FreeEgressPoolAppliedGb;
			// The currency falls back to the policy's when the estimate has none.
			result.CostCurrency = estimate.Currency ?? policy?.Currency;
		}

		/// <summary>
		/// Reports only results that have a batch id and are not cancelled. The message is a single
		/// line of space-separated key=value pairs; blank text fields show as "unknown", and any
		/// failure while building or sending is swallowed so the export is never interrupted.
		/// </summary>
		private static void SendDicomExportCostSlackAlert(VirtualDicomDirectoryExportResult result)
		{
			if (result == null || string.IsNullOrWhiteSpace(result.BatchId) || string.Equals(result.Status, "cancelled", StringComparison.OrdinalIgnoreCase))
			{
				return;
			}

			try
			{
				string message =
					"messageType=dicom-export-cost-estimate" +
					" batchId=" + result.BatchId +
					" runId=" + result.RunId +
					" status=" + result.Status +
					" selectionMode=" + NormalizeDisplayToken(result.SelectionMode) +
					" discoveredPatients=" + result.DiscoveredPatientCount +
					" patientsReady=" + result.HydratedPatientCount +
					" dicomWritten=" + result.ExportedDicomCount +
					" originals=" + result.ExportedOriginalCount +
					" compatibilityDicomCopies=" + result.ExportedCompatibilityDicomCopyCount +
					" packageBytes=" + result.PackageBytesWritten +
					" compatibilityBytes=" + result.PackageCompatibilityDicomBytesWritten +
					" sourceBytesRead=" + result.SourceBytesRead +
					" convertedToDicom=" + result.ConvertedToDicomCount +
					" nativeDicom=" + result.NativeDicomPassThroughCount +
					" dicomDirStatus=" + NormalizeDisplayToken(result.DicomDirStatus) +
					" dicomDirRefs=" + result.DicomDirReferencedFileCount +
					" internalAzureCostUsd=" + FormatMoneyInvariant(result.EstimatedInternalAzureCostUsd) +
					" customerChargeUsd=" + FormatMoneyInvariant(result.EstimatedCustomerChargeUsd) +
					" markup=" + result.CostMarkupMultiplier.ToString("0.####", CultureInfo.InvariantCulture) +
					" policy=" + NormalizeDisplayToken(result.CostPolicyVersion) +
					" priceSnapshot=" + NormalizeDisplayToken(result.PriceSnapshotId) +
					" estimateMode=" + NormalizeDisplayToken(result.CostEstimateMode) +
					" unknownTierAssumption=" + NormalizeDisplayToken(result.SourceTierAssumptionWhenUnknown);

				App.LogSlack(message, "DICOM export cost estimate", null, ":moneybag:");
			}
			catch
			{
			}
		}

		private static string NormalizeDisplayToken(string value)
		{
			return string.IsNullOrWhiteSpace(value) ? "unknown" : value.Trim();
		}

		private static string FormatMoneyInvariant(decimal value)
		{
			return value.ToString("0.0000", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Returns an empty index rather than null when the manifest or its entries are missing, so
		/// FindExistingEntry can always be called.
		/// </summary>
		private static VirtualDicomDirectoryManifestEntryIndex BuildManifestEntryIndex(VirtualDicomDirectoryManifest manifest)
		{
			VirtualDicomDirectoryManifestEntryIndex index = new VirtualDicomDirectoryManifestEntryIndex();
			if (manifest?.Entries == null)
			{
				return index;
			}

			foreach (VirtualDicomDirectoryManifestEntry entry in manifest.Entries)
			{
				index.Add(entry);
			}

			return index;
		}

		private static VirtualDicomDirectoryManifestEntry FindExistingEntry(VirtualDicomDirectoryManifestEntryIndex index, VirtualDicomDirectoryManifestEntry candidate)
		{
			if (index == null || candidate == null)
			{
				return null;
			}

			return index.Find(candidate);
		}

		/// <summary>
		/// Reuse requires a previously exported entry whose identity matches the current one and
		/// whose DICOM file still resolves under the package. When originals are included, any
		/// recorded original must also exist and, without patient info in names, keep the same file
		/// name. When compatibility copies are requested, a compatibility record and file are
		/// required, and a recorded RuntimeFileName must equal the DICOM file's name. Any miss
		/// returns false and leaves the entry unchanged.
		/// </summary>
		private static async Task<bool> TryMarkExistingEntryReusedAsync(StorageFolder packageFolder, VirtualDicomDirectoryManifestEntry existingEntry, VirtualDicomDirectoryManifestEntry currentEntry, bool includeOriginals, bool includePatientInfoInOriginalFilenames, bool includeDicomCompatibilityCopies, StorageFolder compatibilityFolder, string runId)
		{
			if (packageFolder == null || existingEntry == null || existingEntry.Dicom == null || !string.Equals(existingEntry.Status, "exported", StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}

			if (!ExistingEntryMetadataMatchesCurrent(existingEntry, currentEntry))
			{
				return false;
			}

			StorageFile dicomFile = await TryGetPackageRelativeFileAsync(packageFolder, existingEntry.Dicom.RelativePath);
			if (dicomFile == null)
			{
				return false;
			}

			if (includeOriginals && existingEntry.Original != null)
			{
				StorageFile originalFile = await TryGetPackageRelativeFileAsync(packageFolder, existingEntry.Original.RelativePath);
				if (originalFile == null)
				{
					return false;
				}

				if (!includePatientInfoInOriginalFilenames && !string.Equals(NormalizeText(existingEntry.Original.FileName), NormalizeText(currentEntry?.Original?.FileName), StringComparison.OrdinalIgnoreCase))
				{
					return false;
				}
			}

			if (includeDicomCompatibilityCopies)
			{
				if (compatibilityFolder == null || existingEntry.CompatibilityDicom == null)
				{
					return false;
				}

				// The compatibility file is looked up by its relative path from packageFolder;
				// compatibilityFolder is only required to be non-null.
				StorageFile compatibilityFile = await TryGetPackageRelativeFileAsync(packageFolder, existingEntry.CompatibilityDicom.RelativePath);
				if (compatibilityFile == null)
				{
					return false;
				}

				if (!string.IsNullOrWhiteSpace(existingEntry.CompatibilityDicom.RuntimeFileName) && !string.Equals(existingEntry.CompatibilityDicom.RuntimeFileName, dicomFile.Name, StringComparison.OrdinalIgnoreCase))
				{
					return false;
				}
			}

			// On success the existing entry is updated in place: its failure fields and notes are
			// cleared and it is stamped with this run.
			existingEntry.Status = "reused-existing";
			existingEntry.FailureCode = null;
			existingEntry.FailureMessage = null;
			existingEntry.LastAttemptAtLocal = DateTimeOffset.Now;
			existingEntry.LastRunId = runId;
			existingEntry.Notes = null;
			return true;
		}

		/// <summary>
		/// A null current entry counts as a match, so reuse then depends only on the file checks.
		/// </summary>
		private static bool ExistingEntryMetadataMatchesCurrent(VirtualDicomDirectoryManifestEntry existingEntry, VirtualDicomDirectoryManifestEntry currentEntry)
		{
			if (currentEntry == null)
			{
				return true;
			}

			return ManifestTextMatches(existingEntry.PatientId, currentEntry.PatientId) &&
				ManifestTextMatches(existingEntry.PatientEmrId, currentEntry.PatientEmrId) &&
				ManifestTextMatches(existingEntry.PatientName, currentEntry.PatientName) &&
				ManifestTextMatches(existingEntry.PatientBirthDate, currentEntry.PatientBirthDate) &&
				ManifestTextMatches(existingEntry.PatientSex, currentEntry.PatientSex) &&
				ManifestTextMatches(existingEntry.ExpectedStudyInstanceUid, currentEntry.ExpectedStudyInstanceUid) &&
				ManifestTextMatches(existingEntry.ExpectedSeriesInstanceUid, currentEntry.ExpectedSeriesInstanceUid) &&
				ManifestTextMatches(existingEntry.ExpectedSopInstanceUid, currentEntry.ExpectedSopInstanceUid);
		}

		/// <summary>
		/// Values are trimmed and null equals empty, but the comparison is case-sensitive: " 123"
		/// matches "123", while "abc" does not match "ABC".
		/// </summary>
		private static bool ManifestTextMatches(string existingValue, string currentValue)
		{
			string left = existingValue?.Trim() ?? string.Empty;
			string right = currentValue?.Trim() ?? string.Empty;
			return string.Equals(left, right, StringComparison.Ordinal);
		}

		/// <summary>
		/// The replacement is normalized before insertion and takes the existing entry's position,
		/// keeping manifest order; if there is no existing entry, or the list does not contain it,
		/// the replacement is appended.
		/// </summary>
		private static void ReplaceOrAddManifestEntry(VirtualDicomDirectoryManifest manifest, VirtualDicomDirectoryManifestEntry existingEntry, VirtualDicomDirectoryManifestEntry replacement)
		{
			if (manifest.Entries == null)
			{
				manifest.Entries = new List<VirtualDicomDirectoryManifestEntry>();
			}

			NormalizeManifestEntry(replacement);

			if (existingEntry == null)
			{
				manifest.Entries.Add(replacement);
				return;
			}

			int index = manifest.Entries.IndexOf(existingEntry);
			if (index < 0)
			{
				manifest.Entries.Add(replacement);
				return;
			}

			manifest.Entries[index] = replacement;
		}

		/// <summary>
		/// Fills only blank expected UIDs, so values already on the entry are kept. The key is
		/// derived after the UIDs, so a SOP UID just copied from the materialized instance can form
		/// "sop:&lt;uid&gt;"; otherwise "image:&lt;id&gt;" is used, and null if neither exists.
		/// </summary>
		private static void BackfillExpectedIdentity(VirtualDicomDirectoryManifestEntry entry, LocalDicomRetrieveInstance materialized)
		{
			if (entry == null || materialized == null)
			{
				return;
			}

			if (string.IsNullOrWhiteSpace(entry.ExpectedStudyInstanceUid))
			{
				entry.ExpectedStudyInstanceUid = materialized.StudyInstanceUid;
			}

			if (string.IsNullOrWhiteSpace(entry.ExpectedSeriesInstanceUid))
			{
				entry.ExpectedSeriesInstanceUid = materialized.SeriesInstanceUid;
			}

			if (string.IsNullOrWhiteSpace(entry.ExpectedSopInstanceUid))
			{
				entry.ExpectedSopInstanceUid = materialized.SopInstanceUid;
			}

			if (string.IsNullOrWhiteSpace(entry.ExpectedSopClassUid))
			{
				entry.ExpectedSopClassUid = materialized.SopClassUid;
			}

			if (string.IsNullOrWhiteSpace(entry.EntryKey))
			{
				entry.EntryKey = !string.IsNullOrWhiteSpace(entry.ExpectedSopInstanceUid)
					? "sop:" + entry.ExpectedSopInstanceUid
					: (!string.IsNullOrWhiteSpace(entry.ImageId) ? "image:" + entry.ImageId : null);
			}
		}

		/// <summary>
		/// Uses the same "sop:" then "image:" scheme as BackfillExpectedIdentity, so keys from
		/// either path match; an empty Guid counts as no image id.
		/// </summary>
		private static string BuildEntryKey(VirtualDicomExportIdentity identity, Img img)
		{
			if (identity != null && !string.IsNullOrWhiteSpace(identity.SopInstanceUid))
			{
				return "sop:" + identity.SopInstanceUid;
			}

			if (img != null && img.Id != Guid.Empty)
			{
				return "image:" + img.Id.ToString();
			}

			return null;
		}

		/// <summary>
		/// Returns a full path only if it lies strictly inside the root. With root C:\pkg, "../x"
		/// resolves to C:\x and "." to C:\pkg; neither starts with "C:\pkg\", so both return null.
		/// Rooted or blank inputs are rejected before combining.
		/// </summary>
		private static string ResolvePackageRelativePath(string packageRoot, string relativePath)
		{
			if (string.IsNullOrWhiteSpace(packageRoot) || string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath))
			{
				return null;
			}

			string normalized = relativePath.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
			string fullPath = Path.GetFullPath(Path.Combine(packageRoot, normalized));
			string normalizedRoot = Path.GetFullPath(packageRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			if (!fullPath.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase))
			{
				return null;
			}

			return fullPath;
		}

		/// <summary>
		/// Hashes the whole file and returns 64 uppercase hex characters.
		/// </summary>
		private static string ComputeSha256(string filePath)
		{
			using (FileStream stream = File.OpenRead(filePath))
			using (SHA256 hash = SHA256.Create())
			{
				return string.Concat(hash.ComputeHash(stream).Select(value => value.ToString("X2")));
			}
		}

		/// <summary>
		/// The manifest must be non-null. The latest run is the last RunHistory item, and the
		/// summary is recomputed from the entries rather than read from manifest.Summary.
		/// </summary>
		private static VirtualDicomDirectoryCheckpoint BuildCheckpoint(VirtualDicomDirectoryManifest manifest)
		{
			VirtualDicomDirectoryRunSummary latestRun = manifest.RunHistory != null && manifest.RunHistory.Count > 0 ? manifest.RunHistory[manifest.RunHistory.Count - 1] : null;
			return new VirtualDicomDirectoryCheckpoint
			{
				SchemaVersion = "lorvidex-virtual-dicom-directory-checkpoint-v1",
				BatchId = manifest.BatchId,
				RunId = manifest.ActiveRunId,
				Mode = latestRun != null ? latestRun.Mode : null,
				Status = manifest.Status,
				CreatedAtLocal = manifest.CreatedAtLocal,
				UpdatedAtLocal = manifest.UpdatedAtLocal == DateTimeOffset.MinValue ? DateTimeOffset.Now : manifest.UpdatedAtLocal,
				CompletedAtLocal = manifest.CompletedAtLocal,
				Summary = BuildSummary(manifest.Entries ?? new List<VirtualDicomDirectoryManifestEntry>()),
				RunSummary = latestRun,
				Ledger = manifest.Ledger,
				ManifestFlushInterval = manifest.ManifestFlushInterval,
				LedgerReplayAppliedCount = manifest.LedgerReplayAppliedCount,
				IncludeOriginals = manifest.IncludeOriginals,
				IncludePatientInfoInOriginalFilenames = manifest.IncludePatientInfoInOriginalFilenames,
				IncludeDicomCompatibilityCopies = manifest.IncludeDicomCompatibilityCopies,
				PackageReadmeFileName = ExportService.PackageReadmeFileName,
				DicomCompatibilityFolderName = ExportService.DicomCompatibilityFolderName,
				LastLedgerSequence = latestRun != null ? latestRun.LastLedgerSequence : (manifest.Ledger != null ? manifest.Ledger.LastSequence : 0),
				LastManifestLedgerSequence = manifest.Ledger != null ? manifest.Ledger.LastSequence : 0,
				ProcessedEntryCount = latestRun != null ? latestRun.ProcessedCount : 0,
				LastImageId = latestRun != null && !string.IsNullOrWhiteSpace(latestRun.LastImageId) ? latestRun.LastImageId : (manifest.Entries == null || manifest.Entries.Count == 0 ? null : manifest.Entries[manifest.Entries.Count - 1].ImageId),
				LastExpectedSopInstanceUid = manifest.Entries == null || manifest.Entries.Count == 0 ? null : manifest.Entries[manifest.Entries.Count - 1].ExpectedSopInstanceUid,
				ManifestFileName = "manifest.json",
				DicomDirStatus = manifest.DicomDirStatus,
				DicomDirDetail = manifest.DicomDirDetail,
				DicomDirReferencedFileCount = manifest.DicomDirReferencedFileCount,
				DicomDirFileLength = manifest.DicomDirFileLength,
				DicomDirFileSha256 = manifest.DicomDirFileSha256,
				CostPolicy = manifest.CostPolicy,
				CostEstimate = manifest.CostEstimate
			};
		}

	}
}
