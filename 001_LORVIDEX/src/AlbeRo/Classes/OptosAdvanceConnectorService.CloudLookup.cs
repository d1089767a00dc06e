/*
 * Reports whether a person already exists in the cloud and which images they hold, and sizes how
 * much history backfill may run right now. GetCloudFactsAsync checks a shared cache under a lock.
 * On a miss it searches by the sample, falls back to an MRN query where needed, and loads the
 * images for every candidate. GetCellChekCloudFactsAsync wraps it for name and birth-date lookups
 * once authentication is confirmed. PacedOpenSessionHistoryBudgetAsync turns the backlog, the
 * still-working count and the time since the last live copy into an allowed count, and counts each
 * reason for a zero.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using LORVIDEX.Core.ImageNet5;
using LORVIDEX.Core.Garvilia;
using LORVIDEX.Core.OptosAdvance;
using AlbeRo.Entities;

namespace AlbeRo.Classes
{
    public sealed partial class OptosAdvanceConnectorService
    {
            private async Task<CloudPatientFacts> GetCloudFactsAsync(string key, CloudPatientSample sample, bool patientIdIsClinicMrn, bool useSharedCache, bool failClosed)
            {
                var useCache = useSharedCache;
            lock (mCloudCache)
            {
                // Entries marked Unknown are never reused, so a lookup that could not check is
                // always asked again.
                if (useCache && mCloudCache.TryGetValue(CloudCacheKey(key, patientIdIsClinicMrn), out var cached) && cached.Status != OptosAdvanceCloudPresence.Unknown)
                {
                    // A not-found answer expires after CloudNotFoundTtl and any other answer after
                    // CloudCacheTtl, each measured from the entry's FetchedUtc.
                    if (DateTimeOffset.UtcNow - cached.FetchedUtc < (cached.Status == OptosAdvanceCloudPresence.PatientNotFound ? CloudNotFoundTtl : CloudCacheTtl))
                        return cached;
                }
            }
            var facts = new CloudPatientFacts { FetchedUtc = DateTimeOffset.UtcNow, IdentityKey = sample == null ? null : OptosAdvanceCatchUpCloudBatch.IdentityKeyOf(sample.FamilyName, sample.GivenName, sample.DateOfBirth) };
            // This counts only real fetches, because a fresh cache hit has already returned.
            Interlocked.Increment(ref mCloudFetchCount);
            var ownership = new CloudPersonLookup();
            try
            {
                bool ambiguous = false;
                var candidates = await FindCloudPatientsAsync(sample, ownership).ConfigureAwait(false);
                // The MRN fallback runs only in clinic-MRN mode with no hits. ShareMrn keeps exact
                // MRN matches and GroupBy on Id drops duplicates. Two distinct patients sharing
                // the MRN make the answer ambiguous.
                if (patientIdIsClinicMrn && candidates.Count == 0)
                {
                    // The clinic ID search is a transport grain, while identity selection decides exactly whether the MRN matches.
                    var byMrn = await ApiService.Instance.LoadPatientsFromQueryAsync(string.Empty, string.Empty, sample.PatientId ?? key, App.aLocationId).ConfigureAwait(false);
                    candidates = (byMrn ?? new System.Collections.ObjectModel.ObservableCollection<Patient>()).Where(p => ShareMrn(sample.PatientId ?? key, p)).GroupBy(p => p.Id).Select(g => g.First()).ToList();
                    ambiguous = candidates.Count > 1;
                }
                // With failClosed, a failed ownership lookup reports Unknown even when candidates
                // were found.
                if (ownership.Failed && (candidates.Count == 0 || failClosed))
                {
                    // The cache is written only on a definite answer, so a bad attempt is asked again at once rather than held for the cache TTL.
                    facts.Status = OptosAdvanceCloudPresence.Unknown;
                    await RecordThrottledStageAsync("optos-advance-cloud-lookup-failed", "A person lookup for the already-in-DradeZa check failed; the answer is 'could not check', not 'not found'.").ConfigureAwait(false);
                }
                else if (ambiguous)
                {
                    facts.Status = OptosAdvanceCloudPresence.PatientAmbiguous;
                }
                else if (candidates.Count == 0)
                {
                    facts.Status = OptosAdvanceCloudPresence.PatientNotFound;
                }
                else
                {
                    // The first candidate supplies PatientId, but RecordCount covers all of them.
                    // For example, three candidates with two matching the birth date give
                    // RecordCount 3 and ExactBirthDateRecordCount 2. The count is -1 when no birth
                    // date was supplied.
                    facts.PatientId = candidates[0].Id;
                    facts.RecordCount = candidates.Count;
                    facts.ExactBirthDateRecordCount = sample != null && sample.DateOfBirth.HasValue ? candidates.Count(p => DateTimeUtils.ConvertMillisToDateTime(p.DOB).Date == sample.DateOfBirth.Value.Date) : -1;
                    foreach (var candidate in candidates)
                    {
                        var imgs = await ApiService.Instance.LoadImgsAsync(candidate.Id).ConfigureAwait(false);
                        foreach (var img in imgs ?? new System.Collections.ObjectModel.ObservableCollection<Img>())
                        {
                            // An image with no capture time cannot be dated, so it adds no fact.
                            if (img == null || img.CaptureDate == 0)
                                continue;
                            var local = DateTimeUtils.ConvertMillisToDateTime(img.CaptureDate).ToLocalTime();
                            facts.Facts.Add(new CloudImageFact(img.Id, local, img.Eye, img.ModalityName, img.DeviceName, img.FileType));
                        }
                    }
                    facts.Status = OptosAdvanceCloudPresence.Present;
                }
            }
            catch (Exception exception)
            {
                // An Unknown result from an exception may still be stored below, but the read
                // check skips Unknown entries, so it is fetched again next time.
                facts.Status = OptosAdvanceCloudPresence.Unknown;
                await RecordThrottledStageAsync("optos-advance-cloud-presence-failed", "The already-in-DradeZa check could not reach the cloud. exceptionType=" + exception.GetType().Name).ConfigureAwait(false);
            }
            if (useCache && !ownership.Failed)
            {
                // The write uses the same CloudCacheKey formula as the read, so MRN-mode and
                // name-mode answers for one key stay separate.
                lock (mCloudCache)
                    mCloudCache[CloudCacheKey(key, patientIdIsClinicMrn)] = facts;
            }
            return facts;
        }

        internal async Task<CellChekPersonCloudFacts> GetCellChekCloudFactsAsync(string familyName, string givenName, DateTime? dateOfBirth)
        {
            string key = CellChekCloudKey(familyName, givenName, dateOfBirth);
            // A null key returns the enum's default value without any cloud call.
            if (key == null)
                return new CellChekPersonCloudFacts(default(OptosAdvanceCloudPresence), null, null);
            try
            {
                // An unauthenticated session reports Unknown and neither reads nor writes the
                // cache.
                if (!StorageMgr.CheckIfAuthenticated())
                    return new CellChekPersonCloudFacts(OptosAdvanceCloudPresence.Unknown, null, null);
                // PatientId is null, so the MRN fallback never runs here. failClosed makes any
                // failed ownership lookup return Unknown.
                var facts = await GetCloudFactsAsync(key, new CloudPatientSample
                {
                    FamilyName = familyName,
                    GivenName = givenName,
                    PatientId = null,
                    DateOfBirth = dateOfBirth
                }, patientIdIsClinicMrn: false, useSharedCache: true, failClosed: true).ConfigureAwait(false);
                return new CellChekPersonCloudFacts(facts.Status, facts.PatientId, facts.Facts, facts.RecordCount, facts.ExactBirthDateRecordCount);
            }
            catch
            {
                // Any exception becomes Unknown, so callers always get a result.
                return new CellChekPersonCloudFacts(OptosAdvanceCloudPresence.Unknown, null, null);
            }
        }

        internal async Task<int> PacedOpenSessionHistoryBudgetAsync()
        {
            // Ten seconds, in ticks, since the last live copy.
            const long quietWindowTicks = 100000000L;
            // A backlog of 200 or more stops history work outright and is counted separately from
            // the other zero reasons.
            if (CaptureMgr.WorkingHistoryBacklog >= 200)
            {
                Interlocked.Increment(ref mHistoryBudgetZeroCap);
                return 0;
            }
            int stillInWorking = await CountHistoryStillInWorkingAsync();
            long lastLiveCopyTicks = Interlocked.Read(ref mLastLiveCopyUtcTicks);
            // With no live copy recorded yet, quietTicks is long.MaxValue, so the session counts
            // as quiet indefinitely.
            long quietTicks = lastLiveCopyTicks == 0L ? long.MaxValue : DateTimeOffset.UtcNow.UtcDateTime.Ticks - lastLiveCopyTicks;
            int allowed = LORVIDEX.Core.OptosLocal.OptosLocalBackfillPacing.AllowByQueueDepth(false, quietTicks, stillInWorking, 3, quietWindowTicks);
            if (allowed <= 0)
            {
                // A zero budget is blamed on recent live copying when less than ten seconds have
                // passed, and on queue depth otherwise.
                if (quietTicks < quietWindowTicks)
                    Interlocked.Increment(ref mHistoryBudgetZeroQuiet);
                else
                    Interlocked.Increment(ref mHistoryBudgetZeroDepth);
            }
            return allowed;
        }
    }
}
