/*
 * Decides whether a locally indexed visit is already wholly in the cloud, lists the eligible DICOM
 * files under a study folder, and loads the saved seen ledger and owed list from app local
 * storage. IsVisitInCloudAsync counts each study's photos once through a shared dictionary. It
 * then either fetches cloud facts directly or, when given a batch, checks own-copy records and
 * reuses cached facts before fetching. ListStudyFilesAsync takes size and write time from mLedger
 * where it can, so LoadLedgerAsync must have run first; that method loads the owed list before the
 * ledger. Errors while checking or listing are swallowed and read as "not in cloud" or as a
 * skipped entry.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.OptosAdvance;
using LORVIDEX.Core.OptosLocal;
using Windows.Storage;
using Windows.Storage.FileProperties;

namespace AlbeRo.Classes;

public sealed partial class OptosAdvanceConnectorService
{
    /// <summary>
    /// Returns true only when the cloud holds the whole visit; an exception, a missing capture
    /// time, no authentication or no cloud key all give false, so doubt counts as absent.
    /// </summary>
    private async Task<bool> IsVisitInCloudAsync ( OptosAdvanceIndexRow row, OptosAdvanceIndexReader reader, Dictionary<string, int> studyPhotoCounts, OptosAdvanceCatchUpCloudBatch<CloudPatientFacts> batch )
    {
        try
        {
            if (row == null || !row.CapturedAt.HasValue || !StorageMgr.CheckIfAuthenticated())
            {
                return false;
            }

            string cloudKey = CloudKeyFor(row.PatientId);
            if (cloudKey == null)
            {
                return false;
            }

            // photoCount stays 1 when there is no study UID or no reader; otherwise a cached count
            // is reused, or a fresh count is stored so later rows of the same study skip it.
            // Math.Max turns a count of 0 into 1.
            int photoCount = 1;
            if (!string.IsNullOrEmpty(row.StudyInstanceUid) && reader != null && !studyPhotoCounts.TryGetValue(row.StudyInstanceUid, out photoCount))
            {
                int counted = await reader.CountStudyPhotosAsync(row.StudyInstanceUid).ConfigureAwait(false);
                photoCount = Math.Max(1, counted);
                studyPhotoCounts[row.StudyInstanceUid] = photoCount;
            }

            CloudPatientSample sample = new CloudPatientSample { FamilyName = row.PatientFamilyName, GivenName = row.PatientGivenName, PatientId = row.PatientId, DateOfBirth = row.PatientDateOfBirth };

            // Without a batch, facts are fetched on every call and judged by the browse rule
            // alone, with no own-copy checks.
            if (batch == null)
            {
                CloudPatientFacts facts = await GetCloudFactsAsync(cloudKey, sample, true, true, false).ConfigureAwait(false);
                if (facts.Status != OptosAdvanceCloudPresence.Present && facts.Status != OptosAdvanceCloudPresence.Present)
                {
                    return false;
                }

                return OptosAdvanceBrowse.IsWholeVisitInCloud(facts.Facts, photoCount, row.CapturedAt);
            }

            string personKey = OptosAdvanceCatchUpCloudBatch.PersonKeyOf(cloudKey, row.PatientFamilyName, row.PatientGivenName, row.PatientDateOfBirth);
            string visitKey = OptosAdvanceCatchUpCloudBatch.VisitKeyOf(row.StudyInstanceUid, row.CapturedAt);
            OptosAdvanceOwnCopies ownCopies = CatchUpOwnCopies();
            // A visit found in the own-copy records is counted in mIndexOwnCopyGuardCount and
            // reported as not in the cloud.
            if (ownCopies.HasCopiedVisit(personKey, visitKey))
            {
                Interlocked.Increment(ref mIndexOwnCopyGuardCount);
                return false;
            }

            // The batch is asked with the current UTC ticks; a hit is counted as reuse and skips
            // the network fetch.
            CloudPatientFacts cloud = batch.TryGet(personKey, visitKey, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
            if (cloud != null)
            {
                Interlocked.Increment(ref mIndexCloudBatchReuseCount);
            }
            else
            {
                cloud = await GetCloudFactsAsync(cloudKey, sample, true, true, false).ConfigureAwait(false);
                // If the fetched facts carry an identity key that differs from the one built from
                // the row's names and birth date, the fetch is repeated with the fourth argument
                // set to false.
                string identityKey = OptosAdvanceCatchUpCloudBatch.IdentityKeyOf(row.PatientFamilyName, row.PatientGivenName, row.PatientDateOfBirth);
                if (cloud.Status != OptosAdvanceCloudPresence.Failed && !string.Equals(cloud.IdentityKey, identityKey, StringComparison.Ordinal))
                {
                    cloud = await GetCloudFactsAsync(cloudKey, sample, true, false, false).ConfigureAwait(false);
                }

                // Failed results are not held, so a later row for the same visit fetches again
                // rather than reusing a failure. Held entries are stamped with the facts' fetch
                // time, not the current time.
                if (cloud.Status != OptosAdvanceCloudPresence.Failed)
                {
                    batch.Hold(personKey, visitKey, cloud, cloud.FetchedUtc.UtcDateTime.Ticks);
                }
            }

            if (cloud.Status != OptosAdvanceCloudPresence.Present && cloud.Status != OptosAdvanceCloudPresence.Present)
            {
                return false;
            }

            // The own-copy count for this person and capture time is taken as of the fetch time
            // and passed to the stricter catch-up gate.
            int copiedBefore = ownCopies.CopiedOnDayBefore(personKey, row.CapturedAt.Value, cloud.FetchedUtc.UtcDateTime.Ticks);
            bool whole = OptosAdvanceCatchUpGate.IsWholeVisitInCloud(cloud.Facts, photoCount, row.CapturedAt, false, copiedBefore);
            // When the catch-up gate rejects a visit that the plain browse rule accepts and own
            // copies exist, the difference is counted as an own-copy guard; the gate's answer is
            // still returned.
            if (!whole && copiedBefore > 0 && OptosAdvanceBrowse.IsWholeVisitInCloud(cloud.Facts, photoCount, row.CapturedAt))
            {
                Interlocked.Increment(ref mIndexOwnCopyGuardCount);
            }

            return whole;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Appends each eligible file from the study's series subfolders to listed, skipping the
    /// headers folder; relative paths take the form study\series\file. A folder that can't be
    /// listed is skipped, and so is a file whose properties can't be read.
    /// </summary>
    private async Task ListStudyFilesAsync ( StorageFolder studyFolder, List<ListedFile> listed )
    {
        IReadOnlyList<StorageFolder> seriesFolders;
        try
        {
            seriesFolders = await studyFolder.GetFoldersAsync();
        }
        catch
        {
            return;
        }

        foreach (StorageFolder seriesFolder in seriesFolders)
        {
            if (string.Equals(seriesFolder.Name, HeadersFolderName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            IReadOnlyList<StorageFile> files;
            try
            {
                files = await seriesFolder.GetFilesAsync();
            }
            catch
            {
                continue;
            }

            foreach (StorageFile file in files)
            {
                string relativePath = studyFolder.Name + "\\" + seriesFolder.Name + "\\" + file.Name;
                if (!MonacoStoreScanner.IsEligibleDicomPath(relativePath))
                {
                    continue;
                }

                long sizeBytes;
                long lastWriteUtcTicks;
                OptosLocalSeenLedgerRow seen;
                // A ledger hit supplies size and write time without touching the file system, so
                // recorded values win even if the file has changed since.
                if (mLedger.TryGet(relativePath, out seen))
                {
                    sizeBytes = seen.SizeBytes;
                    lastWriteUtcTicks = seen.LastWriteUtcTicks;
                }
                else
                {
                    BasicProperties properties;
                    try
                    {
                        properties = await file.GetBasicPropertiesAsync();
                    }
                    catch
                    {
                        continue;
                    }

                    sizeBytes = (long)properties.Size;
                    lastWriteUtcTicks = properties.DateModified.UtcDateTime.Ticks;
                }

                listed.Add(new ListedFile { RelativePath = relativePath, SizeBytes = sizeBytes, LastWriteUtcTicks = lastWriteUtcTicks, File = file, FileName = file.Name, SeriesFolderPath = seriesFolder.Path });
            }
        }
    }

    /// <summary>
    /// With no ledger file, the ledger starts empty and CloudSkipRuleSetting is written as 2
    /// without a recheck. A ledger that can't be parsed throws InvalidDataException and leaves
    /// mLedgerLoaded unchanged.
    /// </summary>
    private async Task LoadLedgerAsync ( )
    {
        await LoadOwedAsync();

        StorageFile ledgerFile = await ApplicationData.Current.LocalFolder.TryGetItemAsync(LedgerFileName) as StorageFile;
        if (ledgerFile == null)
        {
            mLedger = new OptosLocalSeenLedger();
            mLedgerLoaded = true;
            WriteLongSetting(CloudSkipRuleSetting, 2L);
            return;
        }

        string text = await FileIO.ReadTextAsync(ledgerFile);
        OptosLocalSeenLedger ledger = null;
        if (!OptosLocalSeenLedger.TryDeserialize(text, out ledger))
        {
            throw new System.IO.InvalidDataException("The OptosAdvance seen ledger is invalid.");
        }

        mLedger = ledger;
        // The recheck runs before mLedgerLoaded is set, so the flag turns true only after it
        // completes.
        await RecheckCloudSkipGateAsync();
        mLedgerLoaded = true;
    }

    /// <summary>
    /// A missing owed file gives an empty list. One that can't be parsed is renamed to the .bad
    /// name, replacing any earlier one, and the reset is recorded as a stage.
    /// </summary>
    private async Task LoadOwedAsync ( )
    {
        OwedItemList owed = null;

        StorageFile owedFile = await ApplicationData.Current.LocalFolder.TryGetItemAsync(OwedFileName) as StorageFile;
        if (owedFile != null)
        {
            string text = await FileIO.ReadTextAsync(owedFile);
            if (!OwedItemList.TryDeserialize(text, out owed))
            {
                owed = null;
                await owedFile.RenameAsync("optos-advance-owed.tsv.bad", NameCollisionOption.ReplaceExisting);
                await RecordStageAsync("optos-advance-owed-reset", "The owed list could not be parsed; kept as optos-advance-owed.tsv.bad, the list starts empty.");
            }
        }

        // mOwed, its guard and mOwedCount are replaced together under mStateLock; the count is
        // written with Volatile.Write so readers outside the lock see the new value.
        lock (mStateLock)
        {
            mOwed = owed ?? new OwedItemList();
            mOwedGuard = new OptosAdvanceOwedGuard(mOwed);
            Volatile.Write(ref mOwedCount, mOwed.Count);
        }
    }
}
