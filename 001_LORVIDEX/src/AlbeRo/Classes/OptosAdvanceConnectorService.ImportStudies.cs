/*
 * Imports chosen OptosAdvance visits and answers two cloud-presence questions. For each visit it
 * reads the index rows, plans which photo files still need copying, and copies each candidate into
 * the store. It records one outcome per visit in a running summary and reports each outcome
 * through the progress callback. The import claims the same mPollInFlight flag the poll uses
 * before doing any work, and releases it only after any pending ledger save. The two cloud checks
 * build a patient key, fetch cloud facts and ask a matcher about that eye and time; they return
 * false on any failure. TouchStoreRootAsync caches a successful store probe for
 * StoreRootReachableFor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using LORVIDEX.Core.ImageNet5;
using LORVIDEX.Core.Garvilia;
using LORVIDEX.Core.OptosAdvance;
using LORVIDEX.Core.OptosLocal;

namespace AlbeRo.Classes
{
    public sealed partial class OptosAdvanceConnectorService
    {
        /// <summary>Copies the photos of the chosen OptosAdvance visits into the
        /// local upload folder. It waits for the watcher's poll to finish, then
        /// reads each visit's rows from the index and reports one outcome per
        /// visit.</summary>
        public async Task<OptosAdvanceImportSummary> ImportStudiesAsync(IReadOnlyList<int> studyDbIds, bool reimport, IProgress<OptosAdvanceImportOutcome> progress)
        {
            OptosAdvanceImportSummary summary = new OptosAdvanceImportSummary();
            // A null or empty list is a successful run with every count left at zero, and nothing
            // is locked or loaded.
            if (studyDbIds == null || studyDbIds.Count == 0)
            {
                summary.Ok = true;
                return summary;
            }

            // These checks run before the flag is taken, so each early return leaves Ok unset and
            // has nothing to release.
            if (!App.aAutoSave)
            {
                summary.FailureSentence = "Importing needs AutoSave turned on in DradeZa settings.";
                return summary;
            }

            if (!StorageMgr.CheckIfAuthenticated())
            {
                summary.FailureSentence = "Sign in to DradeZa first.";
                return summary;
            }

            if (App.aWorkingFolder == null)
            {
                summary.FailureSentence = "DradeZa's working folder is not ready yet; try again in a moment.";
                return summary;
            }

            // The import and the poll never overlap: wait for a pass in flight.
            Stopwatch waited = Stopwatch.StartNew();
            // CompareExchange stores 1 only when the flag is 0, so the loop checks again every 200
            // ms until the flag is free or ImportGateWait has passed. On timeout it returns before
            // the try below, so the finally never clears a flag this call did not take.
            while (Interlocked.CompareExchange(ref mPollInFlight, 1, 0) != 0)
            {
                if (waited.Elapsed > ImportGateWait)
                {
                    summary.FailureSentence = "The OptosAdvance watcher is busy; try again in a minute.";
                    return summary;
                }

                await Task.Delay(200).ConfigureAwait(false);
            }

            int generation;
            // The generation is read once under mTimerLock, and every copy in this run gets that
            // same value.
            lock (mTimerLock)
            {
                generation = mRunGeneration;
            }

            try
            {
                try
                {
                    await EnsureLedgerLoadedAsync().ConfigureAwait(false);

                    string storePath = null;
                    StorageFolder store = null;
                    // If the store folder cannot be found, the error is swallowed and both values
                    // stay null. A local index can still go ahead; a remote one is stopped just
                    // below.
                    try
                    {
                        store = await ConfigService.GetOptosAdvanceStoreFolder();
                        storePath = store?.Path;
                    }
                    catch
                    {
                        store = null;
                        storePath = null;
                    }

                    OptosAdvanceIndexConnectionSettings settings = OptosAdvanceIndexConnectionSettings.FromApp();
                    // Volatile.Write makes the remote/local choice visible to other threads that
                    // read mIndexIsRemote.
                    Volatile.Write(ref mIndexIsRemote, settings.IsRemote);
                    mIndexMapsOntoGrant = MapsOntoGrant(settings, storePath);
                    if (settings.IsRemote && store == null)
                    {
                        summary.FailureSentence = "Choose the OptosAdvance folder shared from " + settings.Host
                            + " first (Choose OptosAdvance folder..., usually \\\\" + settings.Host
                            + "\\OptosAdvance after the kit's cmdkey lines), then import.";
                        return summary;
                    }

                    // The layout check finishes before the index reader is opened.
                    await CheckStoreLayoutAsync(store).ConfigureAwait(false);

                    // The reader is disposed when the loop ends or when an exception leaves it.
                    using (OptosAdvanceIndexReader reader = await OptosAdvanceIndexReader.OpenAsync(settings).ConfigureAwait(false))
                    {
                        foreach (int studyDbId in studyDbIds)
                        {
                            OptosAdvanceImportOutcome outcome = new OptosAdvanceImportOutcome { StudyDbId = studyDbId };
                            // A failure inside one visit is caught below and becomes that visit's
                            // Failed outcome, so the remaining visits still run.
                            try
                            {
                                List<OptosAdvanceIndexRow> rows = await reader.ReadVisitFilesAsync(studyDbId).ConfigureAwait(false);
                                // With reimport the planner is given an empty ledger, so it sees
                                // no earlier copies for these rows.
                                OptosLocalSeenLedger copies = reimport ? new OptosLocalSeenLedger() : CopiesOf(rows, storePath);
                                OptosAdvanceIndexPlan plan = OptosAdvanceIndexPlanner.Plan(rows, 0L, storePath, copies, mIndexMapsOntoGrant, mIndexStoreDatabasePath);
                                outcome.Photos = plan.PhotoRows;
                                // A visit with no photo rows is Skipped. A visit with photos but
                                // no candidates left is AlreadyImported.
                                if (plan.PhotoRows == 0)
                                {
                                    outcome.Result = OptosAdvanceImportResult.Skipped;
                                    outcome.Detail = "no photos in this visit";
                                }
                                else if (plan.Candidates.Count == 0)
                                {
                                    outcome.Result = OptosAdvanceImportResult.AlreadyImported;
                                    outcome.Detail = "in DradeZa (copied by this PC)";
                                }
                                else
                                {
                                    int missing = 0;
                                    int failed = 0;
                                    foreach (OptosAdvanceIndexCandidate candidate in plan.Candidates)
                                    {
                                        // Every copy result other than Copied or Missing is
                                        // counted as failed.
                                        IndexCopyOutcome copy = await CopyIndexCandidateAsync(candidate, store, generation, true, false).ConfigureAwait(false);
                                        if (copy == IndexCopyOutcome.Copied)
                                        {
                                            outcome.Copied++;
                                        }
                                        else if (copy == IndexCopyOutcome.Missing)
                                        {
                                            missing++;
                                        }
                                        else
                                        {
                                            failed++;
                                        }
                                    }

                                    // The denominator is all photo rows, not only the candidates.
                                    // For example, 5 photo rows, 3 copied, 1 missing and 1 failed
                                    // give "3 of 5 photos copied, 1 " followed by MissingWords and
                                    // then ", 1 failed".
                                    if (outcome.Copied > 0)
                                    {
                                        outcome.Result = OptosAdvanceImportResult.Imported;
                                        outcome.Detail = outcome.Copied.ToString(CultureInfo.InvariantCulture)
                                            + " of " + plan.PhotoRows.ToString(CultureInfo.InvariantCulture)
                                            + " photos copied"
                                            + (missing > 0 ? ", " + missing.ToString(CultureInfo.InvariantCulture) + " " + MissingWords : string.Empty)
                                            + (failed > 0 ? ", " + failed.ToString(CultureInfo.InvariantCulture) + " failed" : string.Empty);
                                    }
                                    else if (missing > 0 && failed == 0)
                                    {
                                        outcome.Result = OptosAdvanceImportResult.NotOnThisPc;
                                        outcome.Detail = "files " + MissingWords;
                                    }
                                    else
                                    {
                                        outcome.Result = OptosAdvanceImportResult.Failed;
                                        // When mIndexLastCopyFailure is null, the detail falls
                                        // back to pointing at the support log.
                                        outcome.Detail = "couldn't copy the files (" + (mIndexLastCopyFailure ?? "see support log") + ")";
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                outcome.Result = OptosAdvanceImportResult.Failed;
                                // Only the exception's type name goes into the detail.
                                outcome.Detail = "import failed (" + ex.GetType().Name + ")";
                            }

                            // Any result outside the listed cases counts as Failed, so the five
                            // counters add up to the number of ids processed.
                            switch (outcome.Result)
                            {
                                case OptosAdvanceImportResult.Imported:
                                    summary.Imported++;
                                    break;
                                case OptosAdvanceImportResult.AlreadyImported:
                                    summary.AlreadyImported++;
                                    break;
                                case OptosAdvanceImportResult.Skipped:
                                    summary.Skipped++;
                                    break;
                                case OptosAdvanceImportResult.NotOnThisPc:
                                    summary.NotOnThisPc++;
                                    break;
                                default:
                                    summary.Failed++;
                                    break;
                            }

                            // Outcomes are reported after tallying, one per id in input order; a
                            // repeated id is processed and reported again.
                            progress?.Report(outcome);
                        }
                    }

                    // Ok means the loop completed, even if some visits failed.
                    summary.Ok = true;
                }
                catch (ImageNet5SqlException ex)
                {
                    // Per-visit errors are caught inside the loop, so this catch handles SQL
                    // errors from opening the reader or from the steps before the loop.
                    summary.FailureSentence = "OptosAdvance's database could not be read (" + ex.Category.ToString()
                        + ", SQL error " + ex.Number.ToString(CultureInfo.InvariantCulture) + ").";
                }
                catch (Exception ex)
                {
                    summary.FailureSentence = "The import stopped (" + ex.GetType().Name + "). Send support log if it repeats.";
                }
            }
            finally
            {
                // A failed save is swallowed so it cannot replace the summary. The flag is cleared
                // only after the save, so a poll cannot start during it.
                if (mLedgerDirty)
                {
                    try
                    {
                        await SaveLedgerAtomicallyAsync().ConfigureAwait(false);
                    }
                    catch
                    {
                    }
                }

                Interlocked.Exchange(ref mPollInFlight, 0);
            }

            return summary;
        }

        /// <summary>Whether a CellChek picture of this patient and eye is already
        /// in the cloud. False when signed out, when a name is missing, or when
        /// the cloud cannot be asked.</summary>
        public async Task<bool> IsCellChekPictureInCloudAsync(string deviceName, string familyName, string givenName, DateTime? dateOfBirth, string eye, DateTime capturedLocal, int picturesOfThisEyeNearby)
        {
            try
            {
                // A false result also covers signed out, blank names and any thrown error, so
                // false means "not known to be in the cloud".
                if (!StorageMgr.CheckIfAuthenticated()
                    || string.IsNullOrWhiteSpace(deviceName)
                    || string.IsNullOrWhiteSpace(familyName)
                    || string.IsNullOrWhiteSpace(givenName))
                {
                    return false;
                }

                CloudPatientFacts facts = await GetCloudFactsAsync(
                    CellChekCloudKey(familyName, givenName, dateOfBirth),
                    new CloudPatientSample
                    {
                        FamilyName = familyName,
                        GivenName = givenName,
                        PatientId = null,
                        DateOfBirth = dateOfBirth,
                    },
                    false, true, true).ConfigureAwait(false);
                // The decision is left to CellChekCloudMatch, which is given the fetched status,
                // patient id and facts.
                return CellChekCloudMatch.IsAlreadyInCloud(
                    new CellChekPersonCloudFacts(facts.Status, facts.PatientId, facts.Facts),
                    deviceName, eye, capturedLocal, picturesOfThisEyeNearby);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Whether an OptosAdvance photo of this patient and eye is
        /// already in the cloud, looked up by the Optos patient code or, without
        /// one, by name and birth date.</summary>
        public async Task<bool> IsOptosPhotoInCloudAsync(string optosCode, string familyName, string givenName, DateTime? dateOfBirth, string eye, DateTime capturedLocal, int photosOfThisEyeNearby)
        {
            try
            {
                if (!StorageMgr.CheckIfAuthenticated())
                {
                    return false;
                }

                // When CloudKeyFor gives no key for the Optos code, the key is built from the
                // trimmed names and the birth date. Without both names there is no lookup.
                string key = CloudKeyFor(optosCode);
                if (key == null)
                {
                    if (string.IsNullOrWhiteSpace(familyName) || string.IsNullOrWhiteSpace(givenName))
                    {
                        return false;
                    }

                    // For example, family " ab ", given "Cd" and no birth date give "NAME:AB|CD|".
                    // A birth date adds eight digits in year, month, day order after the last bar.
                    key = ("name:" + familyName.Trim() + "|" + givenName.Trim() + "|"
                        + (dateOfBirth.HasValue
                            ? dateOfBirth.Value.ToString("yyyyMMdd", CultureInfo.InvariantCulture)
                            : string.Empty)).ToUpperInvariant();
                }

                CloudPatientFacts facts = await GetCloudFactsAsync(
                    key,
                    new CloudPatientSample
                    {
                        FamilyName = familyName,
                        GivenName = givenName,
                        PatientId = optosCode,
                        DateOfBirth = dateOfBirth,
                    },
                    false, true, false).ConfigureAwait(false);
                // Any status other than Present answers false without checking the photo facts.
                if (facts.Status != OptosAdvanceCloudPresence.Present)
                {
                    return false;
                }

                return OptosAdvanceBrowse.IsPhotoHeld(facts.Facts, eye, capturedLocal, photosOfThisEyeNearby);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Checks that the store folder still answers. A recent success
        /// is trusted for StoreRootReachableFor unless a fresh check is asked
        /// for; a failure marks the share unreachable.</summary>
        async Task<bool> TouchStoreRootAsync(StorageFolder root, bool fresh)
        {
            // A null root is reported as reachable, with no probe.
            if (root == null)
            {
                return true;
            }

            long nowTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            // Unless fresh is set, a success recorded within StoreRootReachableFor skips the
            // probe. The timestamp is read with Volatile because other calls may write it.
            if (!fresh && nowTicks - Volatile.Read(ref mStoreRootReachableUtcTicks) < StoreRootReachableFor.Ticks)
            {
                return true;
            }

            try
            {
                // Reading the basic properties makes a real round trip to the folder, so a dropped
                // share throws here.
                await root.GetBasicPropertiesAsync();
                Volatile.Write(ref mStoreRootReachableUtcTicks, nowTicks);
                return true;
            }
            catch (Exception ex)
            {
                // On failure the timestamp is not updated, so the next call probes again.
                await SetShareUnreachableAsync(ex);
                return false;
            }
        }
    }
}
