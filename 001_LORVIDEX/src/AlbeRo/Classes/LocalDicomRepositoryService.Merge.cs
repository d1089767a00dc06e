using System;
using System.IO;
using System.Threading.Tasks;
using LORVIDEX.Core.Ingest;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>Registering a file again over an existing row: what is kept from the row, and when its cloud mapping is checked again.</summary>
    internal sealed partial class LocalDicomRepositoryService
    {
        /// <summary>A row mapped to an app image whose cloud original is not confirmed yet has its cloud mapping checked again.</summary>
        private static bool ShouldRevalidateCloudMapping(LocalDicomIndexRecord record)
        {
            return record != null
                && HasAppImageIdentity(record)
                && !string.Equals(NormalizeText(record.CloudOriginalState), "confirmed", StringComparison.OrdinalIgnoreCase);
        }

        private static Task<bool> DoesFileExistAsync(string path)
        {
            string text = NormalizeText(path);
            return Task.FromResult(text != null && File.Exists(text));
        }

        /// <summary>
        /// The incoming record with what the stored row already settled: its app image, cloud mapping, source, patient and
        /// first receipt; last seen now.
        /// </summary>
        private static LocalDicomIndexRecord MergeRecord(LocalDicomIndexRecord baseRecord, LocalDicomIndexRecord incomingRecord, string nowUtc = null)
        {
            LocalDicomIndexRecord merged = incomingRecord ?? baseRecord;
            if (merged == null)
            {
                return null;
            }

            if (baseRecord != null && !ReferenceEquals(baseRecord, merged))
            {
                merged.CloudOriginalState = RetainedRegistration.MergeCloudOriginalState(
                    baseRecord.AppImageId, baseRecord.CloudOriginalState, merged.AppImageId, merged.CloudOriginalState);
                merged.AppImageId = NormalizeText(merged.AppImageId) ?? baseRecord.AppImageId;
                merged.CloudHdImgUrl = NormalizeText(merged.CloudHdImgUrl) ?? baseRecord.CloudHdImgUrl;
                merged.CloudMappingLastSeenUtc = NormalizeText(merged.CloudMappingLastSeenUtc) ?? baseRecord.CloudMappingLastSeenUtc;
                merged.SourceKind = NormalizeText(baseRecord.SourceKind) ?? merged.SourceKind;
                merged.SourceWorkingName = NormalizeText(baseRecord.SourceWorkingName) ?? merged.SourceWorkingName;
                merged.AuthoritativePatientId = NormalizeText(merged.AuthoritativePatientId) ?? baseRecord.AuthoritativePatientId;
                merged.ReceivedUtc = NormalizeText(baseRecord.ReceivedUtc) ?? merged.ReceivedUtc;
                merged.FilePath = NormalizeText(merged.FilePath) ?? baseRecord.FilePath;
            }

            merged.LastSeenUtc = nowUtc ?? DateTimeOffset.UtcNow.ToString("O");
            return merged;
        }

        /// <summary>Checks the stored row's cloud mapping again (its recorded cloud HD URL); true when it is now confirmed.</summary>
        private static async Task<bool> TryResolveCloudMappingAsync(LocalDicomIndexRecord baseRecord, LocalDicomIndexRecord incomingRecord, StorageFile incomingFile)
        {
            if (!Guid.TryParse(NormalizeText(baseRecord?.AppImageId), out Guid appImageId) || appImageId == Guid.Empty)
            {
                return false;
            }

            string url = NormalizeText(baseRecord.CloudHdImgUrl) ?? NormalizeText(incomingRecord?.CloudHdImgUrl);
            return url != null
                && await TryReconcileRecordedCloudHdUrlAsync("LocalDicomRepository.register-file", url, appImageId).ConfigureAwait(false);
        }
    }
}
