/*
 * Answers read-only questions for the connector and runs one scan pass over the selected store. It
 * previews how many studies a configured store folder holds, lists the databases the index
 * connection can reach, and matches a sample against existing cloud patients. Each of these probes
 * swallows its exceptions and returns null, and the patient match also sets Failed on the lookup
 * it is given. ScanSelectedStoreAsync skips the pass while a stored unavailable-until tick value
 * lies in the future. Otherwise it opens an index reader, copies a page, retries owed rows and
 * backfills, checking IsRunActive(generation) between steps so that a superseded run stops early.
 */
using LORVIDEX.Core;
using LORVIDEX.Core.OptosLocal;
using AlbeRo.Entities;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Storage;
using Windows.UI.Core;

namespace AlbeRo.Classes
{
    public sealed partial class OptosAdvanceConnectorService
    {
        private enum IndexCopyOutcome
        {
            Copied = 0,
            Retry = 1,
            Missing = 2,
            WaitForStore = 3
        }

        private struct VisitLedgerCounts
        {
            internal int Copied;
            internal int Skipped;
        }

        /// <summary>
        /// Probes the user's configured store folder. Returns null when no store folder is
        /// configured or the folder cannot be read.
        /// </summary>
        public static async Task<StorePreview> TryBuildIndexPreviewAsync()
        {
            try
            {
                var folder = await ConfigService.GetOptosAdvanceStoreFolder();

                if (folder is null || string.IsNullOrWhiteSpace(folder.Path))
                {
                    return null;
                }

                // The path-based preview is tried first, and only a null result falls through to
                // counting subfolder names here.
                var preview = await TryBuildIndexPreviewAsync(folder.Path);

                if (preview != null)
                {
                    return preview;
                }

                var rootPath = folder.Path;
                List<string> names;

                try
                {
                    // Task.Run keeps the synchronous directory enumeration off the calling thread.
                    names = await Task.Run(() => Directory.EnumerateDirectories(rootPath).Select(Path.GetFileName).ToList());
                }
                catch (UnauthorizedAccessException)
                {
                    // No direct file-system access: enumerate through the storage broker instead.
                    IReadOnlyList<StorageFolder> children = await folder.CreateFolderQuery().GetFoldersAsync();
                    names = children.Select(child => child.Name).ToList();
                }

                DateTime captureLocal;
                var metadata = new List<DateTime>();

                foreach (var name in names)
                {
                    // Only folder names that parse as a capture time are counted, so unrelated
                    // folders add nothing and an empty store yields an empty list.
                    if (MonacoStoreScanner.TryParseStudyCaptureLocal(name, out captureLocal))
                    {
                        metadata.Add(captureLocal);
                    }
                }

                return new StorePreview
                {
                    Studies = OptosLocalPreview.Count(metadata, DateTime.Now.Ticks),
                    FolderPath = folder.Path
                };
            }
            catch
            {
                // Any failure returns null, including one from the storage-broker fallback.
                return null;
            }
        }

        /// <summary>
        /// Lists the databases the index connection can see. Returns null when the listing fails.
        /// </summary>
        internal static async Task<List<string>> TryListDatabasesAsync(OptosAdvanceIndexConnectionSettings settings)
        {
            try
            {
                return await OptosAdvanceIndexReader.ListDatabasesAsync(settings).ConfigureAwait(false);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Looks up an existing cloud patient for the sample. Returns null when the sample is
        /// incomplete, no patient matches, or the lookup fails (which is flagged on the lookup).
        /// </summary>
        private static async Task<Patient> TryMatchCloudPatientAsync(CloudPatientSample sample, CloudPersonLookup lookup)
        {
            // A blank or whitespace-only family or given name rejects the sample before any
            // network call is made.
            if (sample == null
                || string.IsNullOrWhiteSpace(sample.FamilyName)
                || string.IsNullOrWhiteSpace(sample.GivenName))
            {
                return null;
            }

            try
            {
                // A missing date of birth becomes the empty-date millisecond value, so the match
                // call always receives a number.
                long dateOfBirthMillis = sample.DateOfBirth.HasValue
                    ? DateTimeUtils.ConvertDOBToMillis(sample.DateOfBirth.Value)
                    : DateTimeUtils.GetEmptyDateTimeMillis();

                // Names are trimmed and a null PatientId is sent as an empty string. The default
                // token means this call cannot be cancelled.
                var patient = await ApiService.Instance.MatchExistingPatient(
                    sample.FamilyName.Trim(),
                    sample.GivenName.Trim(),
                    sample.PatientId ?? string.Empty,
                    dateOfBirthMillis,
                    default(CancellationToken)).ConfigureAwait(false);

                // A returned patient whose Id is Guid.Empty is treated as no match.
                return patient == null || patient.Id == Guid.Empty ? null : patient;
            }
            catch
            {
                // Only an exception sets Failed, and only when a lookup was supplied. A plain
                // no-match leaves it untouched.
                if (lookup != null)
                {
                    lookup.Failed = true;
                }

                return null;
            }
        }

        private async Task PersistSizeFilesAsync()
        {
            // The two files are persisted one after the other, with the upload sizes written
            // first.
            await this.mUploadSizesFile.TryPersistAsync();
            await this.mFoundSizesFile.TryPersistAsync();
        }

        /// <summary>
        /// Runs one index pass over the selected store: copies the next index page, retries owed
        /// rows and copies a backfill page while the run stays active. Returns false when the index
        /// is backed off or could not be read.
        /// </summary>
        private async Task<bool> ScanSelectedStoreAsync(StorageFolder root, int generation)
        {
            // Volatile.Read lets a deadline written on another thread be seen. While now is before
            // it, the pass returns false without opening the index.
            if (DateTimeOffset.UtcNow.UtcDateTime.Ticks
                    < Volatile.Read(ref this.mIndexUnavailableUntilUtcTicks))
            {
                return false;
            }

            var settings = OptosAdvanceIndexConnectionSettings.FromApp();
            Volatile.Write(ref this.mIndexIsRemote, settings.IsRemote);
            // This flag is recomputed on every pass from freshly read settings and the root path.
            this.mIndexMapsOntoGrant = MapsOntoGrant(settings, root.Path);

            try
            {
                using (var reader = await OptosAdvanceIndexReader.OpenAsync(settings))
                {
                    // A negative cursor means the index lane has not been started yet for this
                    // service.
                    if (this.mIndexCursor < 0L)
                    {
                        await this.StartIndexLaneAsync(reader, settings);
                    }

                    // The page copy always runs once the reader is open. Only the retry and
                    // backfill steps are gated on the run still being active.
                    await this.CopyIndexPageAsync(reader, root, generation, true);

                    if (this.IsRunActive(generation))
                    {
                        await this.RetryOwedItemsAsync(reader, generation, root);
                    }

                    if (this.IsRunActive(generation))
                    {
                        await this.RunIndexBackfillAsync(reader, root, generation);
                    }
                }

                // The census check runs after the reader is disposed and only when no step threw.
                // It is not gated on IsRunActive here.
                this.StartTransferCensusIfDue(settings, root.Path, generation);

                return true;
            }
            catch (Exception ex)
            {
                // Any exception in the pass, including one from starting the census, is reported
                // here and the pass returns false.
                await this.NoteIndexUnreachableAsync(settings, ex);

                return false;
            }
        }
    }
}
