using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using AlbeRo.Classes;
using AlbeRo.Entities;
using AlbeRo.Models;
using Windows.Storage;

namespace AlbeRo.Models
{
    public partial class ConnectionDashboardRetainedIndexFile
    {
        /// <summary>The retained store the index was read from.</summary>
        public string RootPath { get; set; }

        /// <summary>The retained instances of the HFA3 historical export SOP classes.</summary>
        public IReadOnlyList<LocalDicomIndexRecord> Records { get; set; } = Array.Empty<LocalDicomIndexRecord>();
    }
}

namespace AlbeRo.Services
{
    /// <summary>
    /// The support summaries the dashboard writes into the diagnostics folder: the HFA3 inbound proof of a source
    /// (retained, accepted and committed counts) and the worklist set-up readiness, each as JSON and Markdown.
    /// </summary>
    public sealed partial class ConnectionDashboardService
    {
        /// <summary>The retained index of the HFA3 historical export SOP classes, read from the local DICOM index.</summary>
        private static async Task<ConnectionDashboardRetainedIndexFile> LoadRetainedIndexAsync(string retainedRoot)
        {
            try
            {
                return new ConnectionDashboardRetainedIndexFile
                {
                    RootPath = retainedRoot,
                    Records = await TryGetHfa3RetainedIndexRecordsAsync(null).ConfigureAwait(false),
                };
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>The retained index split by source AE (the working name a receive records), one entry each.</summary>
        private static List<StudyRetainedIndexEntry> BuildHfa3RetainedIndexEntries(ConnectionDashboardRetainedIndexFile index, string cacheFolderPath)
        {
            return (index?.Records ?? Array.Empty<LocalDicomIndexRecord>())
                .Where(record => record != null)
                .GroupBy(record => Normalize(record.SourceWorkingName) ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .Select(group => new StudyRetainedIndexEntry
                {
                    SourceAeTitle = group.Key.Length == 0 ? null : group.Key,
                    Records = group.ToList(),
                    StudyCount = group.Select(record => record.StudyInstanceUid).Where(uid => !string.IsNullOrWhiteSpace(uid)).Distinct(StringComparer.Ordinal).Count(),
                    InstanceCount = group.Count(),
                    CacheFolderPath = cacheFolderPath,
                })
                .ToList();
        }

        /// <summary>What writing a migration run summary came to.</summary>
        internal sealed class Hfa3MigrationRunSummaryOutcome
        {
            public ConnectionDashboardHfa3MigrationRunSummaryResult SummaryResult { get; set; }
            public string FolderPath { get; set; }
        }

        /// <summary>Writes the HFA3 inbound proof summary of one source (or of every source when none is given).</summary>
        internal sealed class HFA3MigrationRunSummaryService
        {
            public async Task<Hfa3MigrationRunSummaryOutcome> EnsureSummaryAsync(StudyRetainedIndexEntry entry, ModalityWitnessClass witness)
            {
                DateTimeOffset collectedAt = DateTimeOffset.Now;
                DicomSettings settings = await ConfigService.GetDicomSettings().ConfigureAwait(false);
                DicomReceiver.ListenerStatus listenerStatus = DicomReceiver.LastStatus;
                IList<DicomTrafficEventRow> traffic = await TryGetRecentDicomTrafficAsync(QueueTrafficEventLimit).ConfigureAwait(false);
                Hfa3HistoricalExportEvidence evidence = await GetHfa3HistoricalExportEvidenceAsync(entry?.SourceAeTitle, traffic).ConfigureAwait(false);
                DicomRemoteApplicationEntity source = ConfigService.GetRegisteredDicomRemoteApplicationEntity(entry?.SourceAeTitle);
                var row = new ConnectionDashboardRow
                {
                    Kind = "remote-ae",
                    Name = Coalesce(source?.FriendlyName, entry?.SourceAeTitle, "HFA3 sources"),
                    SourceAETitle = entry?.SourceAeTitle,
                    ProfileId = source?.ProfileId,
                };
                if (source != null)
                {
                    ApplyHfa3HistoricalExportSurface(row, source, settings, listenerStatus, evidence);
                }

                StorageFolder folder = await CreateHfa3MigrationRunSummaryFolderAsync(row, collectedAt).ConfigureAwait(false);
                await WriteArtifactJsonFileAsync(folder, "hfa3-" + witness.ToString().ToLowerInvariant() + "-proof-summary.json",
                    BuildHfa3MigrationRunSummaryArtifact(row, row.Hfa3HistoricalExport, evidence, settings, listenerStatus, collectedAt)).ConfigureAwait(false);
                await WriteArtifactTextFileAsync(folder, "hfa3-" + witness.ToString().ToLowerInvariant() + "-proof-summary.md",
                    BuildHfa3MigrationRunSummaryMarkdown(row, row.Hfa3HistoricalExport, evidence, settings, listenerStatus, collectedAt)).ConfigureAwait(false);

                string counts = (entry?.InstanceCount ?? evidence.RetainedIndexCount).ToString(CultureInfo.InvariantCulture) + " retained instance(s), "
                    + evidence.RecentReceivedCount.ToString(CultureInfo.InvariantCulture) + " received, "
                    + evidence.PendingCommitmentCount.ToString(CultureInfo.InvariantCulture) + " commitment(s) pending";
                return new Hfa3MigrationRunSummaryOutcome
                {
                    FolderPath = folder.Path,
                    SummaryResult = new ConnectionDashboardHfa3MigrationRunSummaryResult
                    {
                        Detail = "HFA3 inbound proof summary written (" + counts + "): " + folder.Path,
                    },
                };
            }
        }

        /// <summary>Writes the worklist set-up readiness summary (what a device needs, row by row).</summary>
        internal sealed class ConnectionDashboardSetupReadinessSummaryService
        {
            public async Task<ConnectionDashboardSetupReadinessSummaryResult> EnsureSummaryAsync()
            {
                DateTimeOffset collectedAt = DateTimeOffset.Now;
                ConnectionDashboardService service = Instance;
                DicomSettings settings = await ConfigService.GetDicomSettings().ConfigureAwait(false);
                DicomReceiver.ListenerStatus listenerStatus = DicomReceiver.LastStatus;
                IReadOnlyList<DicomRemoteApplicationEntity> remoteSources = ConfigService.GetRegisteredDicomRemoteApplicationEntities() ?? Array.Empty<DicomRemoteApplicationEntity>();
                IReadOnlyList<DicomWebEndpoint> endpoints = ConfigService.GetRegisteredDicomWebEndpoints() ?? Array.Empty<DicomWebEndpoint>();
                IReadOnlyList<DicomMwlPreset> presets = ConfigService.GetRegisteredDicomMwlPresets();
                string activePresetId = ConfigService.GetActiveDicomMwlPresetId();
                LocalDicomModalityWorklistSyncState mwlState = await service.TryGetSyncStateAsync().ConfigureAwait(false);
                IList<ConnectionDashboardOperationRow> rows = service.BuildDeviceReadinessRows(settings, listenerStatus, remoteSources, endpoints, presets, activePresetId, mwlState);

                StorageFolder folder = await CreateWorklistSetupReadinessSummaryFolderAsync(collectedAt).ConfigureAwait(false);
                await WriteArtifactJsonFileAsync(folder, "worklist-setup-readiness.json",
                    BuildWorklistSetupReadinessSummaryArtifact(rows, settings, listenerStatus, remoteSources, endpoints, presets, activePresetId, mwlState, collectedAt)).ConfigureAwait(false);
                await WriteArtifactTextFileAsync(folder, "worklist-setup-readiness.md",
                    BuildWorklistSetupReadinessSummaryMarkdown(rows, settings, listenerStatus, remoteSources, endpoints, presets, activePresetId, mwlState, collectedAt)).ConfigureAwait(false);

                int ready = rows.Count(row => string.Equals(ClassifySetupReadiness(row.StatusKind), "Ready", StringComparison.Ordinal));
                return new ConnectionDashboardSetupReadinessSummaryResult
                {
                    Detail = "Setup summary written (" + ready.ToString(CultureInfo.InvariantCulture) + " of " + rows.Count.ToString(CultureInfo.InvariantCulture) + " ready): " + folder.Path,
                };
            }
        }
    }
}
