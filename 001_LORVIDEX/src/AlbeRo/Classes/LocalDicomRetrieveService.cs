/*
 * Resolves retrieve requests into a list of instances capped at MaxInstances, where a value of
 * zero or less means 200. It queries the local index at image level, keeps only records the
 * retained classifier reports as locally present, and orders them stably. Local rows always come
 * first. Cloud materialization is asked only for the shortfall, skipping SOP UIDs already served
 * locally, and only when configuration enables it. The count of local rows is reported to the
 * eviction service on every call, before any cloud results are added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Resolves minimal local inventory back from the explicit retained-instance repository.
    ///
    /// Important bounded truth:
    /// - this is local inventory/materialization only
    /// - it does not pretend to accept C-MOVE or move bytes over the wire
    /// - rows are explicit retained-instance rows, not metadata-only index hits and not compatibility binaries
    /// </summary>
    internal sealed class LocalDicomRetrieveService
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode builds exactly one instance even when threads race on
        /// first access. The private constructor keeps this the only instance.
        /// </summary>
        private static readonly Lazy<LocalDicomRetrieveService> sInstance =
            new Lazy<LocalDicomRetrieveService>(() => new LocalDicomRetrieveService());

        public static LocalDicomRetrieveService Instance
        {
            get { return sInstance.Value; }
        }

        private LocalDicomRetrieveService()
        {
        }

        /// <summary>
        /// Returns local retained rows first, then cloud-materialized rows. The combined list never
        /// holds more than the normalized cap.
        /// </summary>
        public async Task<IReadOnlyList<LocalDicomRetrieveInstance>> ResolveAsync(LocalDicomRetrieveCriteria criteria)
        {
            if (criteria == null)
            {
                throw new ArgumentNullException("criteria");
            }

            // The index query uses the same cap, so the local list cannot exceed it before
            // filtering.
            IReadOnlyList<LocalDicomIndexRecord> records = await LocalDicomIndexStore.Instance.QueryAsync(new LocalDicomQueryCriteria()
            {
                Level = LocalDicomQueryLevel.Image,
                StudyInstanceUid = criteria.StudyInstanceUid,
                SeriesInstanceUid = criteria.SeriesInstanceUid,
                SopInstanceUid = criteria.SopInstanceUid,
                SopClassUid = criteria.SopClassUid,
                MaxResults = criteria.MaxInstances <= 0 ? 200 : criteria.MaxInstances
            });

            // The cap is normalized again here. For example, MaxInstances of -5 or 0 becomes 200,
            // and 50 stays 50.
            int maxInstances = criteria.MaxInstances <= 0 ? 200 : criteria.MaxInstances;
            // Records without an InstanceNumber sort last by using int.MaxValue. Ties are broken
            // case-insensitively by SOP UID and then internal id, so the order is deterministic.
            List<LocalDicomRetrieveInstance> localMaterializedRows = records
                .Where(IsLocallyPresent)
                .OrderBy(record => record.InstanceNumber ?? int.MaxValue)
                .ThenBy(record => record.SopInstanceUid ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ThenBy(record => record.InternalInstanceId ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .Select(record => new LocalDicomRetrieveInstance()
                {
                    InternalInstanceId = record.InternalInstanceId,
                    SopInstanceUid = record.SopInstanceUid,
                    StudyInstanceUid = record.StudyInstanceUid,
                    SeriesInstanceUid = record.SeriesInstanceUid,
                    SopClassUid = record.SopClassUid,
                    TransferSyntaxUid = record.TransferSyntaxUid,
                    FilePath = record.FilePath,
                    ContentSha256 = record.ContentSha256,
                    InstanceNumber = record.InstanceNumber,
                    ResultSource = "retained-local",
                    RetrieveAvailability = "local-retained",
                    MaterializationDetail = "retained-repository"
                })
                .ToList();

            // This count is taken before any Take or cloud addition, so it reflects only local
            // rows.
            DicomStoreEvictionService.NoteLocalQueryRetrieveServed(localMaterializedRows.Count);

            // Returns early when the cloud path is disabled or local rows already fill the cap.
            if (!ConfigService.IsCloudQueryRetrieveMaterializationEnabled() ||
                localMaterializedRows.Count >= maxInstances)
            {
                return localMaterializedRows.Take(maxInstances).ToList();
            }

            // Comparison ignores case, and blank UIDs are dropped, so rows without a UID exclude
            // nothing.
            HashSet<string> excludedSopInstanceUids = new HashSet<string>(
                localMaterializedRows
                    .Select(instance => instance.SopInstanceUid)
                    .Where(value => !string.IsNullOrWhiteSpace(value)),
                StringComparer.OrdinalIgnoreCase);

            // Asks only for the shortfall. For example, with a cap of 200 and 150 local rows, it
            // requests 50.
            IReadOnlyList<LocalDicomRetrieveInstance> cloudMaterialized = await CloudDicomRetrieveMaterializationService.Instance.TryMaterializeAsync(
                criteria,
                maxInstances - localMaterializedRows.Count,
                excludedSopInstanceUids);

            // A null cloud result counts as empty. Take trims the list if the cloud returns more
            // than was requested, for example 60 instead of 50.
            return localMaterializedRows
                .Concat(cloudMaterialized ?? Array.Empty<LocalDicomRetrieveInstance>())
                .Take(maxInstances)
                .ToList();
        }

        private static bool IsLocallyPresent(LocalDicomIndexRecord record)
        {
            return LocalDicomRetainedRecordClassifier.IsLocallyPresentOriginal(record);
        }
    }
}
