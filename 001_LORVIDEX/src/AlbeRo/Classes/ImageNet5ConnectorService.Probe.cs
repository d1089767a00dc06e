/*
 * Tests the configured ImageNet5 SQL database and summarizes what it holds for the operator, and
 * separately tries to link a patient identity read from that database to an existing server
 * patient. ProbeAsync loads the settings, opens a reader and reads the health row, schema columns,
 * storage roots and OCT presence. It then builds diagnostics, stores the OCT archive state in
 * shared fields, counts photos over four time windows, checks storage roots and records a stage
 * summary. Errors inside the probe are turned into a FailureSentence on the returned result.
 * TryMatchDatabasePatientAsync returns null for missing input, a mismatch or any exception.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.Core;
using Windows.Storage;
using Windows.Storage.AccessCache;
using LORVIDEX.Core.Reconciliation;
using AlbeRo.Entities;
using ImageNet5Domain = LORVIDEX.Core.ImageNet5;

namespace AlbeRo.Classes
{
    public sealed partial class ImageNet5ConnectorService
    {
        /// <summary>
        /// Reads the identity row for patientUid and resolves it. The resolved MRN must agree with
        /// mrnKey before ApiService is asked to match by last name, first name, MRN and birth date.
        /// It returns a patient only when the server returns one with a non-empty Id.
        /// </summary>
        private async Task<Patient?> TryMatchDatabasePatientAsync(Guid patientUid, string mrnKey)
        {
            if (patientUid == Guid.Empty || string.IsNullOrWhiteSpace(mrnKey))
            {
                return null;
            }

            try
            {
                ImageNet5Domain.PatientIdentityRow? candidate;
                // The reader is disposed right after the single identity read, so no connection
                // stays open during resolution or the server call.
                using (ImageNet5SqlReader reader = await ImageNet5SqlReader.OpenAsync(
                    ImageNet5ConnectionSettings.FromApp()).ConfigureAwait(true))
                {
                    candidate = await reader.ReadIdentityAsync(patientUid).ConfigureAwait(true);
                }

                // Both names are required because MatchExistingPatient is called with them.
                if (candidate == null
                    || string.IsNullOrWhiteSpace(candidate.LastName)
                    || string.IsNullOrWhiteSpace(candidate.FirstName))
                {
                    return null;
                }

                ImageNet5Domain.ImageNet5ResolvedIdentity? resolved =
                    ImageNet5Domain.ImageNet5Identity.Resolve(candidate, "Topcon Maestro", null, null)
                        as ImageNet5Domain.ImageNet5ResolvedIdentity;
                // mrnKey is compared with NormalizeEmrId(resolved.Mrn, false), ignoring case, so
                // callers must pass a key already normalized the same way.
                if (resolved == null || !string.Equals(
                    PatientIdentityRules.NormalizeEmrId(resolved.Mrn, false), mrnKey, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                // Without a usable birth date, the empty-date millis value is sent in place of a
                // real date of birth.
                long birthMillis = resolved.HasUsableBirthDate
                    ? DateTimeUtils.ConvertDOBToMillis(resolved.BirthDate!.Value)
                    : DateTimeUtils.GetEmptyDateTimeMillis();
                Patient? matched = await ApiService.Instance.MatchExistingPatient(
                    resolved.LastName, resolved.FirstName, resolved.Mrn, birthMillis).ConfigureAwait(true);
                // If matched is null, null != Guid.Empty is true, so matched (null) is returned. A
                // patient whose Id is Guid.Empty also yields null.
                return matched?.Id != Guid.Empty ? matched : null;
            }
            catch
            {
                // PatientRx matching is a shortcut for instant upload. The browse header must
                // still describe the selected folder when the server/database is unavailable.
                return null;
            }
        }

        public async Task<ImageNet5ProbeResult> ProbeAsync()
        {
            // Roots starts as an empty read-only list, so every early return still carries a
            // non-null list.
            ImageNet5ProbeResult result = new ImageNet5ProbeResult
            {
                Roots = new List<ImageNet5RootStatus>().AsReadOnly()
            };
            ImageNet5ConnectionSettings settings = ImageNet5ConnectionSettings.FromApp();
            if (!settings.IsConfigured)
            {
                result.FailureSentence = "Enter the SQL Server, database and login first.";
                return result;
            }

            try
            {
                using ImageNet5SqlReader? reader = await OpenForProbeAsync(settings, result);
                // A null reader ends the probe with whatever OpenForProbeAsync left in result.
                if (reader == null)
                {
                    return result;
                }

                result.ServerVersion = reader.ServerVersion;

                ImageNet5Domain.HealthRow? health = await reader.ReadHealthAsync();
                if (health == null)
                {
                    result.FailureSentence = "The database answered but returned no health row.";
                    return result;
                }

                List<ImageNet5Domain.SchemaColumnRow> columns = await reader.ReadSchemaColumnsAsync();
                List<ImageNet5Domain.StoragePathRow> roots = await reader.ReadStorageRootsAsync();
                ImageNet5Domain.OctPresenceRow? octPresence = await reader.ReadOctPresenceAsync();
                ImageNet5Domain.ImageNet5DatabaseDiagnostics diagnostics =
                    ImageNet5Domain.ImageNet5DatabaseDiagnostics.From(health, columns, roots, octPresence);

                // The archived count is queried only when the archive columns exist. Diagnostics
                // are then rebuilt from the same rows plus that count.
                if (diagnostics.OctArchiveColumnsPresent)
                {
                    ImageNet5Domain.HealthRow archiveHealth = health;
                    IReadOnlyList<ImageNet5Domain.SchemaColumnRow> archiveColumns = columns;
                    IEnumerable<ImageNet5Domain.StoragePathRow> archiveRoots = roots;
                    ImageNet5Domain.OctPresenceRow? archivePresence = octPresence;
                    long? archived = await reader.ReadOctArchivedCountAsync();
                    diagnostics = ImageNet5Domain.ImageNet5DatabaseDiagnostics.From(
                        archiveHealth, archiveColumns, archiveRoots, archivePresence, archived);
                }

                result.Diagnostics = diagnostics;
                result.OctArchived = diagnostics.OctArchivedCount;
                // Stores the column flag as 1 or 0 and clears mOctArchiveRoot before
                // ResolveOctArchiveRootAsync runs.
                Volatile.Write(ref mOctArchiveColumns, diagnostics.OctArchiveColumnsPresent ? 1 : 0);
                Volatile.Write(ref mOctArchiveRoot, null);
                RootHandle? archiveRoot = await ResolveOctArchiveRootAsync();
                result.OctArchiveFolder = archiveRoot?.DeclaredLocation;
                // An archive folder can be declared but unreadable: OctArchiveFolder is set while
                // OctArchiveFolderReadable is false.
                result.OctArchiveFolderReadable = archiveRoot?.Folder != null;
                result.DatabaseName = health.Database;
                // Clamps the row count to int. For example, 3,000,000,000 rows is reported as
                // 2,147,483,647.
                result.Patients = (int)Math.Min(int.MaxValue, health.PatientRows);

                // Uses local time. The "today" window starts at local midnight, the 7- and 30-day
                // windows run back from the current moment, and DateTime.MinValue counts
                // everything.
                DateTime now = DateTime.Now;
                ImageNet5Domain.PreviewRow today = await reader.ReadPreviewSinceAsync(now.Date);
                ImageNet5Domain.PreviewRow last7Days = await reader.ReadPreviewSinceAsync(now.AddDays(-7));
                ImageNet5Domain.PreviewRow last30Days = await reader.ReadPreviewSinceAsync(now.AddDays(-30));
                ImageNet5Domain.PreviewRow total = await reader.ReadPreviewSinceAsync(DateTime.MinValue);

                result.Photos = SynthesizeCounts(today.Count, last7Days.Count, last30Days.Count, total.Count, now);
                // Only a total is known for OCT, so its three windowed counts are passed as zero.
                result.OctDatasets = SynthesizeCounts(0, 0, 0, octPresence?.OctDatasets ?? 0, now);

                // Probe stays cheap (only top-level root rows). Capacity-scan of subfolders happens on Diagnose only.
                List<ImageNet5RootStatus> rootStatuses = await DiscoverRootsAsync(diagnostics.StorageRoots);
                result.Roots = rootStatuses.AsReadOnly();
                // Ok follows CanIngest. On failure, the first diagnostic error is shown, or a
                // generic sentence when the error list is empty.
                result.Ok = diagnostics.CanIngest;
                if (!result.Ok)
                {
                    result.FailureSentence = diagnostics.Errors.Count == 0
                        ? "The database schema was not recognized."
                        : diagnostics.Errors[0];
                }

                // Numbers are formatted with the invariant culture so the log line has no
                // culture-specific separators. Booleans appear as True or False.
                await RecordStageAsync("imagenet5-probe",
                            "ok=" + result.Ok
                            + " patients=" + health.PatientRows.ToString(CultureInfo.InvariantCulture)
                            + " media=" + health.MediaRows.ToString(CultureInfo.InvariantCulture)
                            + " photosToday=" + today.Count.ToString(CultureInfo.InvariantCulture)
                            + " photos7d=" + last7Days.Count.ToString(CultureInfo.InvariantCulture)
                            + " photos30d=" + last30Days.Count.ToString(CultureInfo.InvariantCulture)
                            + " photosAll=" + total.Count.ToString(CultureInfo.InvariantCulture)
                            + " octDatasets=" + (octPresence?.OctDatasets ?? 0).ToString(CultureInfo.InvariantCulture)
                            + " octArchived=" + diagnostics.OctArchivedCount.ToString(CultureInfo.InvariantCulture)
                            + " archiveFolder=" + (result.OctArchiveFolder == null
                                ? "(none)"
                                : (result.OctArchiveFolderReadable ? "readable" : "unreadable"))
                            + " roots=" + diagnostics.StorageRoots.Count.ToString(CultureInfo.InvariantCulture)
                            + " parents=" + rootStatuses.Count.ToString(CultureInfo.InvariantCulture)
                            + " needsGrant=" + rootStatuses.Count(status => status.State == ImageNet5RootState.NeedsGrant).ToString(CultureInfo.InvariantCulture)
                            + " canIngest=" + diagnostics.CanIngest
                            + " canIngestOct=" + diagnostics.CanIngestOct).ConfigureAwait(true);
            }
            catch (ImageNet5SqlException exception)
            {
                // Known server-side failures carry their own operator sentence.
                result.Ok = false;
                result.Error = exception;
                // Unlike the general catch below, this path records no stage entry.
                result.FailureSentence = DescribeSqlFailure(exception);
                return result;
            }
            catch (Exception exception)
            {
                result.Ok = false;
                result.Error = exception;
                // Produces, for example, "The connection test failed: <trimmed message>
                // (TimeoutException)".
                result.FailureSentence = "The connection test failed: "
                    + TrimForOperator(exception.Message) + " (" + exception.GetType().Name + ")";
                await RecordStageAsync("imagenet5-probe",
                    "ok=false exception=" + exception.GetType().Name
                    + " message=" + TrimForOperator(exception.Message)).ConfigureAwait(true);
                return result;
            }

            return result;
        }
    }
}
