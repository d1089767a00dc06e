using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using LORVIDEX.Core.Connectors;
using LORVIDEX.Core.OptosLocal;
using Windows.Storage;

namespace AlbeRo.Classes
{
    public sealed partial class OptosLocalConnectorService
    {
        /// <summary>Operator-facing preview of the observed store's retrievable photos.</summary>
        public sealed partial class StorePreview
        {
            public OptosLocalPreviewCounts Photos { get; set; }
            public string FolderPath { get; set; }
        }

        private static readonly Lazy<OptosLocalConnectorService> sInstance =
            new Lazy<OptosLocalConnectorService>(() => new OptosLocalConnectorService());

        private static readonly ConnectorStagingNames sStaging =
            OptosLocalStagingNames.Create();
        private static readonly TimeSpan OutcomesPersistInterval = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan UploadSizesPersistInterval = TimeSpan.Zero;
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan ImportGateWait = TimeSpan.FromSeconds(45);
        private static readonly TimeSpan PollTelemetryInterval = TimeSpan.FromMinutes(10);
        // Per-file retry ladder: 10s, 1m, 10m, 1h.
        private static readonly long[] FileRetryDelaysTicks =
        {
            TimeSpan.FromSeconds(10).Ticks,
            TimeSpan.FromMinutes(1).Ticks,
            TimeSpan.FromMinutes(10).Ticks,
            TimeSpan.FromHours(1).Ticks,
        };
        private static readonly TimeSpan MidPassHeartbeatInterval = TimeSpan.FromMinutes(5);

        /// <summary>Photos of the visit already recorded in the seen ledger.</summary>
        private int CountLedgeredPhotos(VantageVisit visit)
        {
            lock (mLedgerLock)
            {
                return VantageVisitBrowse.CountLedgered(visit, mLedger);
            }
        }

        /// <summary>
        /// Whether a live, still-valid grant exists for the CURRENT store path.
        /// </summary>
        private Task<bool> IsStoreGrantCurrentAsync()
        {
            return ConfigService.IsCurrentOptosStoreGrantAsync(mCurrentStorePath);
        }

        /// <summary>
        /// Get Started button enablement: live authorization on the current store path.
        /// </summary>
        private Task<bool> CanGetStartedAsync()
        {
            return ConfigService.IsCurrentOptosStoreGrantAsync(mCurrentStorePath);
        }

        /// <summary>
        /// Whether the current store is still authorized.
        /// </summary>
        private Task<bool> IsStoreCurrentAsync()
        {
            return ConfigService.IsCurrentOptosStoreGrantAsync(mCurrentStorePath);
        }

        /// <summary>
        /// A secondary-image directory entry with its size/last-write stamp.
        /// A stamp that cannot be proven leaves <see cref="HasStamp"/> false;
        /// an entry no longer present is <see cref="Missing"/>, and a probe
        /// fault is carried in <see cref="ProbeError"/>.
        /// </summary>
        private sealed class SecondaryEntry
        {
            public string Name;
            public bool HasStamp;
            public long SizeBytes;
            public long LastWriteUtcTicks;
            public long CreatedUtcTicks;
            public StorageFile File;
            public bool Missing;
            public string ProbeError;
            /// <summary>
            /// Fill the size/last-write stamp, first through the folder's own
            /// path, then through the file handle. A file that cannot be found
            /// marks the entry Missing.
            /// </summary>
            public async Task EnsureStampAsync(StorageFolder secondaryFolder)
            {
                if (HasStamp || Missing) return;
                if (File == null && secondaryFolder != null
                    && !string.IsNullOrEmpty(secondaryFolder.Path))
                {
                    try
                    {
                        FileInfo fileInfo = new FileInfo(Path.Combine(
                            secondaryFolder.Path, Name));
                        if (fileInfo.Exists)
                        {
                            SizeBytes = fileInfo.Length;
                            LastWriteUtcTicks = fileInfo.LastWriteTimeUtc.Ticks;
                            HasStamp = true;
                            return;
                        }
                    }
                    catch
                    {
                        // Falls through to the handle-based probe below.
                    }
                    try
                    {
                        IStorageItem item = await secondaryFolder
                            .TryGetItemAsync(Name);
                        File = item as StorageFile;
                    }
                    catch (Exception ex)
                    {
                        ProbeError = ex.GetType().Name;
                        File = null;
                    }
                }
                if (File == null)
                {
                    Missing = true;
                    return;
                }
                try
                {
                    var basic = await File.GetBasicPropertiesAsync();
                    SizeBytes = CheckedSize(basic.Size);
                    LastWriteUtcTicks = basic.DateModified.UtcDateTime.Ticks;
                    HasStamp = true;
                }
                catch (FileNotFoundException)
                {
                    // No longer present.
                    File = null;
                    Missing = true;
                }
            }
        }

        /// <summary>
        /// A listing of the secondary-image folder: its entries, the listing
        /// mode, how long it took and why a direct listing failed.
        /// </summary>
        private sealed class SecondaryListing
        {
            public List<SecondaryEntry> Entries;
            public string Mode;
            public long ElapsedMs;
            public string DirectFailure;
        }

        // Poll telemetry collected between reports.
        private sealed class PollTelemetryWindow
        {
            public readonly OptosLocalListingMetrics Listings =
                new OptosLocalListingMetrics();
            public long LastReportUtcTicks;
            public long LastMidPassReportUtcTicks;
            public string StorePath;
            public long StartedUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
        }

        // Per-file retry clock, keyed to the source size/last-write stamp.
        private sealed class FileRetryClock
        {
            public int Attempts;
            public long NextAttemptUtcTicks;
            public long SizeBytes;
            public long LastWriteUtcTicks;
            // Why the clock runs (OptosLocalFileRetryPolicy.MissingReason …) and when it started (UTC ticks).
            public string Reason;
            public long AtUtcTicks;
        }

        // A file's source stamp as observed for the baseline.
        private sealed class BaselineFileStamp
        {
            internal BaselineFileStamp(long sizeBytes, long lastWriteUtcTicks)
            {
                SizeBytes = sizeBytes;
                LastWriteUtcTicks = lastWriteUtcTicks;
            }

            internal long SizeBytes { get; }
            internal long LastWriteUtcTicks { get; }
        }

        // One pending working-folder handoff with the data needed to resolve it later.
        private sealed class DurableHandoffReservation
        {
            internal DurableHandoffReservation(
                string workingDisplayName,
                string originalFileName,
                int tenantId,
                Guid locationId,
                string storeFingerprintSha256,
                IDictionary<string, string> extractedData)
            {
                WorkingDisplayName = workingDisplayName;
                OriginalFileName = originalFileName;
                TenantId = tenantId;
                LocationId = locationId;
                StoreFingerprintSha256 = storeFingerprintSha256;
                ExtractedData = new Dictionary<string, string>(
                    extractedData,
                    StringComparer.Ordinal);
            }

            internal string WorkingDisplayName { get; }
            internal string OriginalFileName { get; }
            internal int TenantId { get; }
            internal Guid LocationId { get; }
            internal string StoreFingerprintSha256 { get; }
            internal Dictionary<string, string> ExtractedData { get; }
        }

        /// <summary>
        /// A byte snapshot of a source file together with its SHA-256 content hash.
        /// </summary>
        private sealed partial class ValidatedSecondarySnapshot
        {
            internal ValidatedSecondarySnapshot(byte[] bytes, string contentSha256)
            {
                Bytes = bytes;
                ContentSha256 = contentSha256;
            }

            internal byte[] Bytes { get; }
            internal string ContentSha256 { get; }
        }

        /// <summary>
        /// One database file with the size and last-write stamp recorded when it was observed.
        /// </summary>
        private sealed class DatabaseFileStamp
        {
            internal DatabaseFileStamp(
                StorageFile file,
                long sizeBytes,
                long lastWriteUtcTicks)
            {
                File = file;
                SizeBytes = sizeBytes;
                LastWriteUtcTicks = lastWriteUtcTicks;
            }

            internal StorageFile File { get; }
            internal long SizeBytes { get; }
            internal long LastWriteUtcTicks { get; }
        }
    }
}
