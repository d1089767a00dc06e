using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Garvilia;
using LORVIDEX.Core.OptosAdvance;
using LORVIDEX.Core.Queueing;
using Windows.Storage;

namespace AlbeRo.Classes
{
    public sealed partial class CellChekConnectorService
    {
        /// <summary>
        /// Builds a Present or Missing state for each requested name. Cached looks from
        /// FileLooksNow are used first, and only the rest are probed in the folder, all within one
        /// shared FileLookBudget. Each new probe result is also written to mFileLooks so later
        /// calls can reuse it.
        /// </summary>
        private async Task<IReadOnlyDictionary<string, CellChekFileState>> LookTableFilesAsync(StorageFolder imageFolder, IReadOnlyList<string> fileNames, CancellationToken ct)
        {
            // The case-insensitive comparer matches the Distinct below, so names differing only by
            // case share one entry.
            var states = new Dictionary<string, CellChekFileState>(StringComparer.OrdinalIgnoreCase);
            if (imageFolder == null || fileNames == null)
            {
                return states;
            }

            IReadOnlyDictionary<string, CellChekFileState> known = FileLooksNow();
            Stopwatch watch = Stopwatch.StartNew();
            // Blank names are dropped and case-insensitive duplicates are collapsed. At most
            // MaxFileLooks names are taken, and cached hits count toward that cap.
            foreach (string name in fileNames
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(MaxFileLooks))
            {
                CellChekFileState state;
                // Cached hits skip the budget check. But once the loop breaks, later names are
                // left out of the result even if they are cached.
                if (known.TryGetValue(name, out state))
                {
                    states[name] = state;
                    continue;
                }

                // The remaining time, not a fixed value, bounds each probe, so the whole batch
                // stays within the budget. If the budget were 2s and 1.5s had passed, this probe
                // would get 0.5s.
                TimeSpan left = FileLookBudget - watch.Elapsed;
                if (left <= TimeSpan.Zero || ct.IsCancellationRequested)
                {
                    break;
                }

                try
                {
                    // Anything that is not a StorageFile, such as a folder with that name or no
                    // item at all, counts as Missing.
                    state = await GuardAsync(imageFolder.TryGetItemAsync(name), left, ct, "table file look").ConfigureAwait(false) is StorageFile
                        ? CellChekFileState.Present
                        : CellChekFileState.Missing;
                }
                catch (CellChekFolderTimeoutException)
                {
                    break;
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch
                {
                    // Other failures skip only this name: it goes into neither the result nor the
                    // cache, so a later call probes it again.
                    continue;
                }

                states[name] = state;
                // The lock is needed because mFileLooks is shared with other callers of this
                // service.
                lock (mFileLooks)
                {
                    mFileLooks[name] = new FileLook
                    {
                        State = state,
                        LookedUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks
                    };
                }
            }

            return states;
        }

        /// <summary>
        /// Asks the cloud about each usable patient in turn and reports one result per patient.
        /// After the first failure, every later patient is reported as Failed without calling the
        /// cloud. Cancellation returns quietly, and the remaining patients get no report.
        /// </summary>
        private async Task CheckPeopleInCloudAsync(IReadOnlyList<CellChekBrowsePatient> patients, IProgress<CellChekPersonCheck> progress, CancellationToken ct)
        {
            if (patients == null || progress == null)
            {
                return;
            }

            // The deferral total is kept across the whole run, so waiting for live work is capped
            // at CloudDeferLimit in total, not per patient.
            TimeSpan deferred = TimeSpan.Zero;
            bool cloudFailed = false;
            foreach (CellChekBrowsePatient patient in patients.Where(candidate => candidate != null && candidate.HasUsableIdentity))
            {
                if (ct.IsCancellationRequested)
                {
                    return;
                }

                if (cloudFailed)
                {
                    progress.Report(new CellChekPersonCheck(patient, new CellChekPersonCloudFacts(OptosAdvanceCloudPresence.Failed, null, null)));
                    continue;
                }

                try
                {
                    while (IsLiveBusy && deferred < CloudDeferLimit)
                    {
                        await Task.Delay(CloudDeferStep, ct).ConfigureAwait(false);
                        deferred += CloudDeferStep;
                    }

                    CellChekPersonCloudFacts facts = await GuardAsync(
                        OptosAdvanceConnectorService.Instance.GetPersonCloudFactsAsync(patient.LastName, patient.FirstName, patient.DateOfBirth),
                        TableCloudTimeout,
                        ct,
                        "table cloud check").ConfigureAwait(false);
                    progress.Report(new CellChekPersonCheck(patient, facts));
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception)
                {
                    cloudFailed = true;
                    progress.Report(new CellChekPersonCheck(patient, new CellChekPersonCloudFacts(OptosAdvanceCloudPresence.Failed, null, null)));
                }
            }
        }

        /// <summary>
        /// Returns the file under its scoped name. If only the legacy file exists, it is renamed to
        /// that name and the adoption is recorded. If neither exists, the result is null.
        /// </summary>
        private static async Task<StorageFile> AdoptLegacyFileAsync(StorageFolder local, string scopedName, string legacyName, string what, LocalQueueOwnershipStamp scope)
        {
            if (await local.TryGetItemAsync(scopedName) is StorageFile scoped)
            {
                return scoped;
            }

            StorageFile legacy = await local.TryGetItemAsync(legacyName) as StorageFile;
            if (legacy == null)
            {
                return null;
            }

            // FailIfExists makes the rename throw if a scoped file has appeared since the check
            // above, and that exception reaches the caller.
            await legacy.RenameAsync(scopedName, NameCollisionOption.FailIfExists);
            await RecordStageAsync(
                "cellchek-" + what + "-adopted",
                "The earlier single CellChek " + what + " now belongs to tenant " + scope.TenantId.ToString(CultureInfo.InvariantCulture) + ", location " + scope.LocationId.ToString("D") + ".").ConfigureAwait(false);
            return legacy;
        }

        /// <summary>
        /// Parks the key with a CloudSlow note, counts slow-cloud events atomically, and logs the
        /// running count through the throttled recorder. The result is always Failed.
        /// </summary>
        private async Task<SendOutcome> HoldForSlowCloudAsync(string key, string stage, string detail)
        {
            HoldAfterFailure(key, CellChekPictureNoteKind.CloudSlow);
            long slowSoFar = Interlocked.Increment(ref mCloudSlowCount);
            await RecordStageThrottledAsync(stage, detail + " slowSoFar=" + slowSoFar.ToString(CultureInfo.InvariantCulture)).ConfigureAwait(false);
            return SendOutcome.Failed;
        }
    }
}
