/*
 * Decides, for each browse row, whether its scan already exists in the cloud account.
 * ResolveCloudPresenceAsync groups rows by cloud key and gets one set of patient facts per group
 * from GetCloudFactsAsync. That lookup keeps results in mCloudCache under a lock and fetches again
 * after a failure. Rows not yet imported get a presence verdict first; already-imported rows then
 * only get match details. The two helpers write a throttled twin-skipped stage line from
 * interlocked counters and bound a WinRT async operation with a timeout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage;
using LORVIDEX.Core;
using LORVIDEX.Core.Heidelberg;
using LORVIDEX.Core.ImageNet5;
using AlbeRo.Entities;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Checks browse rows against the cloud account: finds the cloud patient for each
    /// patient key, loads that patient's images and marks every row with whether the
    /// scan is already there.
    /// </summary>
    public sealed partial class HeyexConnectorService
    {
        /// <summary>
        /// Sets the cloud presence of every row, one cloud lookup per patient key, and
        /// reports each row as soon as it is decided.
        /// </summary>
        public async Task ResolveCloudPresenceAsync(IReadOnlyList<HeyexBrowseRow> rows, IProgress<HeyexBrowseRow> progress)
        {
            // Null or empty input returns without reporting anything.
            if (rows == null || rows.Count == 0)
                return;

            bool signedIn = false;
            // Any exception from the sign-in check counts as signed out, so every keyed group gets
            // Failed without a cloud call.
            try
            {
                signedIn = StorageMgr.CheckIfAuthenticated();
            }
            catch
            {
                signedIn = false;
            }

            // Null rows and rows without an Entry are dropped and never reported. A null key
            // becomes the empty string, so all keyless rows form one group marked NoMrn. The
            // ordinal comparer keeps keys that differ only by case in separate groups.
            IEnumerable<IGrouping<string, HeyexBrowseRow>> groups = rows
                .Where(r => r != null && r.Entry != null)
                .GroupBy(r => CloudKeyOf(r.Entry) ?? string.Empty, StringComparer.Ordinal);

            foreach (IGrouping<string, HeyexBrowseRow> group in groups)
            {
                string cloudKey = group.Key;
                // The first row's entry drives the patient lookup for the whole group.
                HeyexSeriesIndexEntry sample = group.First().Entry;

                CloudPatientFacts facts;
                if (cloudKey.Length == 0)
                    facts = new CloudPatientFacts { Status = HeyexCloudPresence.NoMrn, FetchedUtc = DateTimeOffset.UtcNow };
                else if (!signedIn)
                    facts = new CloudPatientFacts { Status = HeyexCloudPresence.Failed, FetchedUtc = DateTimeOffset.UtcNow };
                else
                    facts = await GetCloudFactsAsync(cloudKey, sample);

                // A successful lookup returns Absent, so only then are image facts available to
                // match. NoMrn, Failed, PatientNotFound and PatientAmbiguous are copied to rows
                // unchanged.
                bool cloudChecked = facts.Status == HeyexCloudPresence.Absent || facts.Status == HeyexCloudPresence.Present;
                // One set per patient key, shared by both loops below. Whatever the match calls
                // record in it carries from not-yet-imported rows over to imported ones.
                HashSet<Guid> claimed = new HashSet<Guid>();

                // Oldest exam first, so the order of rows fixes the order in which the match calls
                // see the shared claimed set.
                foreach (HeyexBrowseRow row in group.Where(r => !r.AlreadyImported).OrderBy(r => r.Entry.ExamUtcTicks))
                {
                    row.CloudPatientId = facts.PatientId;
                    // Cleared so a row that finds no match ends with a null image id even if one
                    // was set before.
                    row.CloudImageId = null;
                    if (cloudChecked)
                    {
                        // Cloud capture times are converted to local time in GetCloudFactsAsync,
                        // so the exam time is made local too.
                        DateTime? examLocal = row.Entry.ExamUtc.HasValue
                            ? row.Entry.ExamUtc.Value.ToLocalTime()
                            : null;

                        // Only OCT entries are matched. A checked non-OCT row skips all three
                        // lookups and ends Absent.
                        CloudImageFact match = row.Entry.IsOct
                            ? ImageNet5CloudMatch.FindMatch(facts.Facts, true, row.Entry.Eye, examLocal, claimed)
                            : null;
                        if (match == null && row.Entry.IsOct)
                            match = ImageNet5CloudMatch.FindConnectorUpload(facts.Facts.Where(IsHeidelbergFact).ToList(), row.Entry.Eye, examLocal, claimed);

                        if (match != null)
                        {
                            row.CloudPresence = HeyexCloudPresence.Present;
                            row.CloudMatchLocal = match.CapturedLocal;
                            row.CloudMatchSource = match.DeviceName;
                            row.CloudMatchDateOnly = match.IsDateOnly;
                            row.CloudImageId = match.ImageId;
                        }
                        else
                        {
                            // The export lookup is not given the claimed set.
                            CloudImageFact export = row.Entry.IsOct
                                ? ImageNet5CloudMatch.FindOctExport(facts.Facts, row.Entry.Eye, examLocal)
                                : null;
                            if (export != null)
                            {
                                row.CloudPresence = HeyexCloudPresence.Present;
                                row.CloudMatchLocal = export.CapturedLocal;
                                row.CloudMatchSource = export.DeviceName;
                                row.CloudMatchDateOnly = export.IsDateOnly;
                                row.CloudImageId = export.ImageId;
                            }
                            else
                            {
                                row.CloudPresence = HeyexCloudPresence.Absent;
                            }
                        }
                    }
                    else
                    {
                        // Status comes from the group's lookup when the cloud was not checked.
                        row.CloudPresence = facts.Status;
                    }

                    // Each row is reported as soon as it is decided; a null progress is allowed.
                    progress?.Report(row);
                }

                // CloudPresence is left untouched for imported rows; only the patient id and match
                // details are set. Both matchers run whatever IsOct says.
                foreach (HeyexBrowseRow row in group.Where(r => r.AlreadyImported).OrderBy(r => r.Entry.ExamUtcTicks))
                {
                    row.CloudPatientId = facts.PatientId;
                    row.CloudImageId = null;
                    if (cloudChecked)
                    {
                        DateTime? examLocal = row.Entry.ExamUtc.HasValue
                            ? row.Entry.ExamUtc.Value.ToLocalTime()
                            : null;

                        CloudImageFact match = ImageNet5CloudMatch.FindMatch(facts.Facts, true, row.Entry.Eye, examLocal, claimed)
                            ?? ImageNet5CloudMatch.FindConnectorUpload(facts.Facts, row.Entry.Eye, examLocal, claimed);
                        if (match != null)
                        {
                            row.CloudImageId = match.ImageId;
                            row.CloudMatchLocal = match.CapturedLocal;
                            row.CloudMatchSource = match.DeviceName;
                            row.CloudMatchDateOnly = match.IsDateOnly;
                        }
                    }

                    progress?.Report(row);
                }
            }
        }

        /// <summary>
        /// Writes the twin-skipped stage line when twins were skipped since the last one,
        /// at most once per <see cref="StageThrottle"/>. Never throws.
        /// </summary>
        private async Task FlushTwinSkippedLineAsync()
        {
            // Any exception, including one from RecordStageAsync, is swallowed. The pending count
            // is then not reduced and carries over to the next line.
            try
            {
                if (Interlocked.Read(ref mTwinSkippedSinceLine) == 0L)
                    return;

                long nowTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                long lastTicks = Interlocked.Read(ref mLastTwinLineUtcTicks);
                // A zero stamp means no line was written yet, so the first line goes out at once.
                if (lastTicks != 0L && nowTicks - lastTicks < StageThrottle.Ticks)
                    return;

                // The stamp is set before the awaited write, so callers arriving during the write
                // are throttled.
                Interlocked.Exchange(ref mLastTwinLineUtcTicks, nowTicks);
                long skipped = Interlocked.Read(ref mTwinSkippedSinceLine);
                await RecordStageAsync("heyex-twin-skipped",
                    "HEYEX holds these scans twice (another series number, same exam, every scan fact equal); the second copy was not saved again. count="
                    + skipped.ToString(CultureInfo.InvariantCulture)
                    + " total=" + TwinSkippedCount.ToString(CultureInfo.InvariantCulture)
                    + " last=" + (Volatile.Read(ref mLastTwinPair) ?? "(none)"));
                // Subtracting instead of zeroing keeps skips counted during the await for the next
                // line.
                Interlocked.Add(ref mTwinSkippedSinceLine, -skipped);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Finds the cloud patient for a patient key and the facts of that patient's images.
        /// Results are cached for <see cref="CloudCacheTtl"/>; a failed lookup is not served
        /// from the cache.
        /// </summary>
        private async Task<CloudPatientFacts> GetCloudFactsAsync(string cloudKey, HeyexSeriesIndexEntry sample)
        {
            // The lock guards only dictionary access and is released before any await. A hit must
            // be younger than the TTL and not Failed.
            lock (mCloudCache)
            {
                if (mCloudCache.TryGetValue(cloudKey, out CloudPatientFacts cached)
                    && DateTimeOffset.UtcNow - cached.FetchedUtc < CloudCacheTtl
                    && cached.Status != HeyexCloudPresence.Failed)
                    return cached;
            }

            // Stamped before the lookup, so cache age counts from the start of the fetch.
            CloudPatientFacts facts = new CloudPatientFacts { FetchedUtc = DateTimeOffset.UtcNow };
            try
            {
                List<Patient> candidates = new List<Patient>();
                // When mrnKey is null, only MatchExistingPatient can find a patient; otherwise the
                // group ends PatientNotFound.
                string mrnKey = HeyexCloudIdentity.IdOf(cloudKey);

                // An existing match becomes the only candidate and the query is skipped.
                Patient matched = await MatchExistingPatient(sample, mrnKey);
                if (matched != null)
                {
                    candidates.Add(matched);
                }
                else if (mrnKey != null)
                {
                    // The search text is the sample's PatientId, or mrnKey when that is null,
                    // scoped to App.aLocationId.
                    IList<Patient> found = await ApiService.Instance.LoadPatientsFromQueryAsync(string.Empty, string.Empty, sample.PatientId ?? mrnKey, App.aLocationId);
                    if (found == null)
                        found = new List<Patient>();
                    // Deduplicating by Id means the same patient returned twice counts once. Two
                    // different ids give PatientAmbiguous.
                    candidates = found
                        .Where(p => IsCloudPatientFor(p, mrnKey))
                        .GroupBy(p => p.Id)
                        .Select(g => g.First())
                        .ToList();
                }

                if (candidates.Count == 0)
                {
                    facts.Status = HeyexCloudPresence.PatientNotFound;
                }
                else if (candidates.Count > 1)
                {
                    facts.Status = HeyexCloudPresence.PatientAmbiguous;
                }
                else
                {
                    // PatientId is set before the image load. If that load throws, the Failed
                    // result still carries the id.
                    facts.PatientId = candidates[0].Id;
                    IList<Img> imgs = await ApiService.Instance.LoadImgsAsync(candidates[0].Id);
                    if (imgs == null)
                        imgs = new List<Img>();
                    foreach (Img img in imgs)
                    {
                        // Null images and images with a zero CaptureDate are skipped. CaptureDate
                        // is read as milliseconds.
                        if (img != null && img.CaptureDate != 0L)
                        {
                            DateTime capturedLocal = DateTimeUtils.ConvertMillisToDateTime(img.CaptureDate).ToLocalTime();
                            facts.Facts.Add(new CloudImageFact(img.Id, capturedLocal, img.Eye, img.ModalityName, img.DeviceName, img.FileType));
                        }
                    }
                    // Absent means the facts were loaded; Present is only ever decided per row.
                    facts.Status = HeyexCloudPresence.Absent;
                }
            }
            catch (Exception ex)
            {
                // Any exception marks the lookup Failed and records a throttled stage with just
                // the exception type.
                facts.Status = HeyexCloudPresence.Failed;
                await RecordThrottledStageAsync("heyex-cloud-presence-failed",
                    "The already-in-DradeZa check could not reach the cloud. exceptionType=" + ex.GetType().Name);
            }

            lock (mCloudCache)
            {
                // Failed results are stored too, but the read above ignores them, so the next call
                // fetches again.
                mCloudCache[cloudKey] = facts;
            }
            return facts;
        }

        /// <summary>
        /// Awaits a viewer-store operation for at most <paramref name="timeout"/>. On timeout
        /// the operation is cancelled, its later fault is observed, and a
        /// <see cref="HeyexStoreTimeoutException"/> is thrown unless <paramref name="ct"/> was cancelled.
        /// </summary>
        private static async Task<T> AwaitWithTimeoutAsync<T>(IAsyncOperation<T> operation, TimeSpan timeout, CancellationToken ct, string what)
        {
            Task<T> task = operation.AsTask();
            // Task.Delay is also given ct, so cancelling ct ends the delay early and takes the
            // timeout path below.
            if (await Task.WhenAny(task, Task.Delay(timeout, ct)) == task)
                return await task;

            try
            {
                // Errors from Cancel are ignored so the timeout still surfaces.
                operation.Cancel();
            }
            catch
            {
            }
            // Reading Exception marks a later fault as observed, so it is not reported as an
            // unobserved task exception.
            task.ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
            // Cancellation by ct takes precedence: the caller gets OperationCanceledException
            // instead of the timeout exception.
            ct.ThrowIfCancellationRequested();
            throw new HeyexStoreTimeoutException(what, timeout);
        }
    }
}
