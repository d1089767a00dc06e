/*
 * Answers, for one patient identity, which images that patient already has in the cloud, and keeps
 * a short-lived cache of those answers keyed by the identity key. GetFactsAsync builds the key,
 * serves a fresh cache entry when one exists, and otherwise runs LookUpAsync:
 * FindExactPatientsAsync resolves the patient, LoadImageFactsAsync reads the image list, and
 * WithoutCountOnlyObjects turns it into cloud objects while tallying CIRRUS images that lack a
 * Series UID and a known signature. FindPatientImagesAsync walks the same resolution path without
 * the cache, the sign-in check or the counters. All counters are updated with Interlocked, so they
 * can be read by AppendMetrics while lookups run on other threads.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Heidelberg;
using LORVIDEX.Core.Zenlelio;
using AlbeRo.Entities;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The cloud check for one loaded Zenlelio CIRRUS study: the patient's
    /// existing stored images, looked up by the patient's identity key.
    ///
    /// Every failure mode (not signed in, timeout, malformed data) is
    /// Unknown to the engine and fails OPEN: the scan is still captured and
    /// uploaded. Nothing here ever logs or traces patient, study, or file
    /// values.
    /// </summary>
    internal sealed class CirrusCloudCheckAdapter : ICirrusCloudCheck
    {
        /// <summary>
        /// A cached answer is reused only while younger than this; one stored at minute 0 is served
        /// up to just before minute 5, then re-queried.
        /// </summary>
        static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(5);
        /// <summary>
        /// When a store finds 512 entries already present, the whole cache is emptied first, so it
        /// then holds one entry.
        /// </summary>
        const int MaxCacheEntries = 512;

        /// <summary>
        /// Guards mCache only; the counters below use Interlocked instead and are never read under
        /// this lock.
        /// </summary>
        readonly object mLock = new object();
        readonly Dictionary<string, CacheEntry> mCache = new Dictionary<string, CacheEntry>(StringComparer.Ordinal);

        sealed class CacheEntry
        {
            internal DateTimeOffset FetchedUtc;
            internal CirrusCloudFacts Facts;
        }

        /// <summary>
        /// Lifetime counters reported by AppendMetrics: every call to GetFactsAsync increments
        /// mLookups, including null identities and cache hits.
        /// </summary>
        long mLookups;
        long mCacheHits;
        long mFailures;
        long mPatientsNotFound;
        long mPatientsAmbiguous;
        long mNoIdentity;
        /// <summary>CIRRUS objects seen without a SeriesInstanceUid or known signature: lifetime counters.</summary>
        long mCountOnlyLookups;
        /// <summary>
        /// Sums of image counts, not of lookups: one lookup with three count-only OCT images adds
        /// three here.
        /// </summary>
        long mCountOnlyOct;
        long mCountOnlyPhoto;
        /// <summary>Same counters for the current telemetry window (reset on each emission).</summary>
        long mCountOnlyWindowLookups;
        long mCountOnlyWindowOct;
        long mCountOnlyWindowPhoto;
        /// <summary>UTC ticks of the last periodic count-only tally sent to telemetry (0 until the first one).</summary>
        long mCountOnlyLastReportUtcTicks;
        /// <summary>
        /// Minimum gap between two count-only telemetry emissions in NoteCountOnly.
        /// </summary>
        static readonly TimeSpan CountOnlyReportInterval = TimeSpan.FromMinutes(10);

        public async Task<CirrusCloudFacts> GetFactsAsync(CirrusPatientIdentity patient, CancellationToken cancellationToken)
        {
            // Counted before any check, so cloudLookups equals hits plus misses plus early
            // returns.
            Interlocked.Increment(ref mLookups);
            if (patient == null)
            {
                Interlocked.Increment(ref mNoIdentity);
                // A missing identity yields an empty fact set through Of rather than Unknown, and
                // it is returned before the cache, so it is never stored.
                return CirrusCloudFacts.Of(Array.Empty<LORVIDEX.Core.ImageNet5.CloudImageFact>());
            }
            // A signed-out state has no counter of its own and is never cached, so the next call
            // checks again.
            if (!StorageMgr.CheckIfAuthenticated())
                return CirrusCloudFacts.Unknown("signed-out");

            string birthDate = IsoBirthDate(patient.BirthDate);
            // A null key means the identity is not usable for matching; it is counted with the
            // null-patient case under cloudNoIdentity.
            string key = HeyexCloudIdentity.KeyFor(patient.PatientId, patient.FamilyName, patient.GivenName, birthDate);
            if (key == null)
            {
                Interlocked.Increment(ref mNoIdentity);
                return CirrusCloudFacts.Of(Array.Empty<LORVIDEX.Core.ImageNet5.CloudImageFact>());
            }

            // The lock covers only the read; it is released before the await, so concurrent misses
            // for the same key each run their own lookup and the later store overwrites the
            // earlier.
            lock (mLock)
            {
                if (mCache.TryGetValue(key, out CacheEntry cached)
                    && DateTimeOffset.UtcNow - cached.FetchedUtc < CacheTtl)
                {
                    Interlocked.Increment(ref mCacheHits);
                    return cached.Facts;
                }
            }

            // This check sits outside the try, so a token already cancelled here throws to the
            // caller instead of producing Unknown("cancelled").
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                CirrusCloudFacts facts = await LookUpAsync(patient, key, birthDate, cancellationToken)
                                                 .ConfigureAwait(false);
                // Only definitive answers are cached; Unknown always re-queries.
                if (facts.Known)
                {
                    lock (mLock)
                    {
                        // The clear and the store happen under one lock, so no reader sees the
                        // cache over the bound.
                        if (mCache.Count >= MaxCacheEntries)
                            mCache.Clear(); // trivially bounded; never iterated for logging
                        mCache[key] = new CacheEntry { FetchedUtc = DateTimeOffset.UtcNow, Facts = facts };
                    }
                }
                return facts;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only cancellation of the caller's own token lands here; an
                // OperationCanceledException from another source falls to the general catch and is
                // counted as a failure.
                return CirrusCloudFacts.Unknown("cancelled");
            }
            catch (Exception ex)
            {
                Interlocked.Increment(ref mFailures);
                // The exception is reduced to a description by CirrusIoFailure.Describe and the
                // answer is Unknown, which the cache skips, so the next call retries.
                return CirrusCloudFacts.Unknown(CirrusIoFailure.Describe(ex));
            }
        }

        public void Clear()
        {
            // Drops cached answers only; the counters keep their values.
            lock (mLock)
                mCache.Clear();
        }

        /// <summary>
        /// Writes lifetime counters only; the window counters in NoteCountOnly are not reported
        /// here. Existing keys with the same names are overwritten.
        /// </summary>
        public void AppendMetrics(IDictionary<string, double> metrics)
        {
            if (metrics == null)
                return;
            metrics["cloudLookups"] = Interlocked.Read(ref mLookups);
            metrics["cloudCacheHits"] = Interlocked.Read(ref mCacheHits);
            metrics["cloudFailures"] = Interlocked.Read(ref mFailures);
            metrics["cloudPatientNotFound"] = Interlocked.Read(ref mPatientsNotFound);
            metrics["cloudPatientAmbiguous"] = Interlocked.Read(ref mPatientsAmbiguous);
            metrics["cloudNoIdentity"] = Interlocked.Read(ref mNoIdentity);
            metrics["cloudCountOnlyLookups"] = Interlocked.Read(ref mCountOnlyLookups);
            metrics["cloudCountOnlyOct"] = Interlocked.Read(ref mCountOnlyOct);
            metrics["cloudCountOnlyPhoto"] = Interlocked.Read(ref mCountOnlyPhoto);
        }

        /// <summary>
        /// Turns the cloud images into cloud objects. CIRRUS OCT volumes and
        /// photo images that carry neither a SeriesInstanceUid nor a known
        /// signature are counted for telemetry; all objects are returned.
        /// </summary>
        internal CirrusCloudFacts WithoutCountOnlyObjects(IReadOnlyList<LORVIDEX.Core.ImageNet5.CloudImageFact> images)
        {
            // Every image that CirrusCloudObject.From converts is kept in the result; the
            // count-only test only feeds the tallies.
            var objects = new List<CirrusCloudObject>();
            int countOnlyOct = 0, countOnlyPhoto = 0;
            foreach (LORVIDEX.Core.ImageNet5.CloudImageFact image in images ?? Array.Empty<LORVIDEX.Core.ImageNet5.CloudImageFact>())
            {
                CirrusCloudObject obj = CirrusCloudObject.From(image);
                if (obj == null)
                    continue;
                // All four conditions must hold: a CIRRUS device, an OCT volume or photo image, an
                // empty Series UID, and a signature not known to CirrusCloudMatch.
                bool countOnlyCirrus = CirrusCloudMatch.IsCirrusDevice(obj.DeviceName)
                    && (obj.IsOctVolume || obj.IsPhotoImage)
                    && string.IsNullOrEmpty(obj.SeriesInstanceUid)
                    && !CirrusCloudMatch.IsKnownSignature(obj.Signature);
                objects.Add(obj);
                if (countOnlyCirrus)
                {
                    // The split uses IsOct rather than IsOctVolume, and anything not IsOct is
                    // tallied as photo; two OCT and one photo image give oct 2, photo 1.
                    if (obj.IsOct)
                        countOnlyOct++;
                    else
                        countOnlyPhoto++;
                }
            }
            // NoteCountOnly is reached at most once per call and only with a nonzero total, so one
            // call adds one to the lookup counters however many images matched.
            if (countOnlyOct + countOnlyPhoto > 0)
                NoteCountOnly(countOnlyOct, countOnlyPhoto);
            return CirrusCloudFacts.OfObjects(objects);
        }

        /// <summary>
        /// Adds to the lifetime and window counters and sends at most one
        /// tally per <see cref="CountOnlyReportInterval"/> across all callers,
        /// as a support diagnostic and a telemetry event.
        /// </summary>
        void NoteCountOnly(int oct, int photo)
        {
            // Lifetime and window counters get the same amounts; the window set is later zeroed by
            // the emitting caller while the lifetime set keeps growing.
            Interlocked.Increment(ref mCountOnlyLookups);
            Interlocked.Add(ref mCountOnlyOct, oct);
            Interlocked.Add(ref mCountOnlyPhoto, photo);
            Interlocked.Increment(ref mCountOnlyWindowLookups);
            Interlocked.Add(ref mCountOnlyWindowOct, oct);
            Interlocked.Add(ref mCountOnlyWindowPhoto, photo);

            long nowTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            long lastTicks = Interlocked.Read(ref mCountOnlyLastReportUtcTicks);
            // A zero timestamp means nothing has been sent yet, so the first count-only call
            // always emits. After an emission at minute 0, calls at minute 4 only add to the
            // window and return; a call at minute 11 goes on.
            if (lastTicks != 0
                && nowTicks - lastTicks < CountOnlyReportInterval.Ticks)
                return;
            // Only the caller whose compare-exchange replaces the timestamp it read emits; a
            // racing caller that read the same value sees a changed timestamp and returns, leaving
            // its counts in the window.
            if (Interlocked.CompareExchange(ref mCountOnlyLastReportUtcTicks, nowTicks, lastTicks) != lastTicks)
                return; // another caller won this window
            // Exchange reads and zeroes each window counter in one step, so counts added by other
            // threads after this point fall into the next window.
            long lookups = Interlocked.Exchange(ref mCountOnlyWindowLookups, 0);
            long windowOct = Interlocked.Exchange(ref mCountOnlyWindowOct, 0);
            long windowPhoto = Interlocked.Exchange(ref mCountOnlyWindowPhoto, 0);
            // Both nonzero gives "oct+photo", only OCT gives "oct", and every other case,
            // including both zero, gives "photo".
            string kind = windowOct > 0 && windowPhoto > 0 ? "oct+photo" : windowOct > 0 ? "oct" : "photo";
            try
            {
                // The text carries only the kind and counts, with no patient, study or file
                // values. The returned task is not awaited.
                App.AppendSupportDiagnosticAsync(
                    "CirrusConnector",
                    "stage=cirrus-cloud-gate-count-only detail=decision=upload kind=" + kind
                        + " lookups=" + lookups.ToString(CultureInfo.InvariantCulture)
                        + " cloudOct=" + windowOct.ToString(CultureInfo.InvariantCulture)
                        + " cloudPhoto=" + windowPhoto.ToString(CultureInfo.InvariantCulture)
                        + " (CIRRUS images in DradeZa without frame count or Series UID: "
                        + "the engine does not trust a count-only match; such scans are uploaded, "
                        + "see cloudCountOnlyWithheld per hand-off)",
                    null);
                App.LogTelemetry(
                    "CirrusCloudGateCountOnly",
                    null,
                    new Dictionary<string, string>
                    {
                        { "route", "cirrus" },
                        { "decision", "upload" },
                        { "kind", kind }
                    },
                    new Dictionary<string, double>
                    {
                        { "lookups", lookups },
                        { "cloudOct", windowOct },
                        { "cloudPhoto", windowPhoto }
                    });
            }
            catch
            {
                // telemetry must never disturb the capture path
            }
        }

        async Task<CirrusCloudFacts> LookUpAsync(CirrusPatientIdentity patient, string key, string birthDate, CancellationToken ct)
        {
            // Zero, one and several resolved patients each lead to a different answer; only
            // exactly one leads to an image query.
            var candidates = await FindExactPatientsAsync(patient, key, birthDate, ct).ConfigureAwait(false);
            if (candidates.Count == 0)
            {
                Interlocked.Increment(ref mPatientsNotFound);
                // No matching patient gives an empty but known answer, which GetFactsAsync caches
                // for the TTL.
                return CirrusCloudFacts.Of(Array.Empty<LORVIDEX.Core.ImageNet5.CloudImageFact>());
            }
            if (candidates.Count > 1)
            {
                // More than one patient with the same exact identity:
                // refusing to guess which one owns the study is the safe
                // choice (fail open, scan still uploads).
                Interlocked.Increment(ref mPatientsAmbiguous);
                return CirrusCloudFacts.Of(Array.Empty<LORVIDEX.Core.ImageNet5.CloudImageFact>());
            }
            var images = await LoadImageFactsAsync(candidates[0].Id, ct).ConfigureAwait(false);
            return WithoutCountOnlyObjects(images);
        }

        /// <summary>
        /// Tries the direct match first; only when it returns null and the key carries an id does
        /// it fall back to an MRN query filtered on the normalized EMR id. A null id with no direct
        /// match returns an empty list.
        /// </summary>
        static async Task<List<Patient>> FindExactPatientsAsync(
            CirrusPatientIdentity patient, string key, string birthDate, CancellationToken ct)
        {
            var results = new List<Patient>();

            Patient match = await TryMatchCloudPatientAsync(patient, birthDate, HeyexCloudIdentity.IdOf(key)).ConfigureAwait(false);
            // Cancellation is checked only between awaited calls; the calls themselves are not
            // passed the token.
            ct.ThrowIfCancellationRequested();
            if (match != null)
            {
                results.Add(match);
            }
            else if (HeyexCloudIdentity.IdOf(key) != null)
            {
                // Fallback: query by MRN and keep the distinct patients whose
                // normalized EMR id equals the identity key's id.
                ObservableCollection<Patient> candidates = await ApiService.Instance.LoadPatientsFromQueryAsync(
                    string.Empty, string.Empty, patient.PatientId ?? HeyexCloudIdentity.IdOf(key), App.aLocationId).ConfigureAwait(false);
                ct.ThrowIfCancellationRequested();
                results = (candidates ?? new ObservableCollection<Patient>())
                    .Where(p => p != null && string.Equals(
                        LORVIDEX.Core.Reconciliation.PatientIdentityRules.NormalizeEmrId(p.EMRId, ignoreLeadingZeros: false),
                        HeyexCloudIdentity.IdOf(key), StringComparison.Ordinal))
                    .GroupBy(p => p.Id).Select(g => g.First()).ToList();
            }

            return results;
        }

        static async Task<List<LORVIDEX.Core.ImageNet5.CloudImageFact>> LoadImageFactsAsync(Guid patientId, CancellationToken ct)
        {
            ObservableCollection<Img> imgs = await ApiService.Instance.LoadImgsAsync(patientId).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            var facts = new List<LORVIDEX.Core.ImageNet5.CloudImageFact>();
            foreach (Img img in imgs ?? new ObservableCollection<Img>())
            {
                // A capture time of zero marks an image that is left out entirely, so the fact
                // list can be shorter than the image list.
                if (img == null || img.CaptureDate == 0)
                    continue; // unknown capture instant: left out, not guessed
                // The stored value goes through ConvertMillisToDateTime and is then shifted to
                // local time before it becomes a fact.
                DateTime captured = DateTimeUtils.ConvertMillisToDateTime(img.CaptureDate).ToLocalTime();
                facts.Add(new LORVIDEX.Core.ImageNet5.CloudImageFact(
                    img.Id, captured, img.Eye, img.ModalityName, img.DeviceName, img.FileType));
            }
            return facts;
        }

        /// <summary>
        /// Follows the same key, resolution and image steps as GetFactsAsync but returns the
        /// resolved patient id too; it has no catch of its own, so exceptions from the queries
        /// reach the caller.
        /// </summary>
        internal async Task<CirrusPatientImages> FindPatientImagesAsync(CirrusPatientIdentity patient, CancellationToken ct)
        {
            if (patient == null)
                return new CirrusPatientImages(CirrusPatientImagesStatus.NoIdentity, Guid.Empty, null);

            string birthDate = IsoBirthDate(patient.BirthDate);
            string key = HeyexCloudIdentity.KeyFor(patient.PatientId, patient.FamilyName, patient.GivenName, birthDate);
            if (key == null)
                return new CirrusPatientImages(CirrusPatientImagesStatus.NoIdentity, Guid.Empty, null);

            var candidates = await FindExactPatientsAsync(patient, key, birthDate, ct).ConfigureAwait(false);
            if (candidates.Count == 0)
                return new CirrusPatientImages(CirrusPatientImagesStatus.NotFound, Guid.Empty, null);
            if (candidates.Count > 1)
                return new CirrusPatientImages(CirrusPatientImagesStatus.Ambiguous, Guid.Empty, null);

            var images = await LoadImageFactsAsync(candidates[0].Id, ct).ConfigureAwait(false);
            return new CirrusPatientImages(CirrusPatientImagesStatus.Found, candidates[0].Id, images);
        }

        /// <summary>
        /// Asks the cloud for a matching patient and accepts it only when its
        /// MRN equals the key's id or the identity matches exactly. Null on
        /// any mismatch or failure.
        /// </summary>
        static async Task<Patient> TryMatchCloudPatientAsync(CirrusPatientIdentity patient, string birthDate, string mrnKey)
        {
            // Both names are required because MatchExistingPatient is called with them; a blank
            // one skips straight to the MRN fallback in FindExactPatientsAsync.
            if (string.IsNullOrWhiteSpace(patient.FamilyName)
                || string.IsNullOrWhiteSpace(patient.GivenName))
                return null;
            try
            {
                // When the birth date cannot be turned into milliseconds, the empty-date value
                // from DateTimeUtils is sent instead.
                long dobMillis = HeyexCloudIdentity.BirthDateMillis(birthDate)
                    ?? DateTimeUtils.GetEmptyDateTimeMillis();
                Patient cloud = await ApiService.Instance.MatchExistingPatient(
                    patient.FamilyName.Trim(), patient.GivenName.Trim(), patient.PatientId ?? string.Empty,
                    dobMillis).ConfigureAwait(false);
                if (cloud == null || cloud.Id == Guid.Empty)
                    return null;

                // A null key id disables the MRN path, leaving only the exact identity test.
                bool byMrn = mrnKey != null && string.Equals(
                    LORVIDEX.Core.Reconciliation.PatientIdentityRules.NormalizeEmrId(cloud.EMRId, ignoreLeadingZeros: false),
                    mrnKey, StringComparison.Ordinal);
                bool exact = HeyexCloudIdentity.IsExactMatch(
                    patient.PatientId, patient.FamilyName, patient.GivenName, birthDate,
                    new LORVIDEX.Core.Patients.PatientMatchCandidate
                    {
                        Id = cloud.Id,
                        FirstName = cloud.Firstname,
                        LastName = cloud.Lastname,
                        DobMillis = cloud.DOB,
                        EmrId = cloud.EMRId,
                        IsHidden = cloud.IsHidden
                    });
                // The returned patient is accepted if either test passes; when neither does,
                // FindExactPatientsAsync may still find it through the MRN query.
                return (byMrn || exact) ? cloud : null;
            }
            catch
            {
                // A failure counts as no match; the scan is still captured
                // and uploaded, never skipped.
                return null;
            }
        }

        /// <summary>
        /// Keeps only the first eight characters and requires them to parse as yyyyMMdd; a
        /// 14-character value with trailing time digits keeps its date part, a 6-character value or
        /// an impossible month such as 13 gives the empty string.
        /// </summary>
        internal static string IsoBirthDate(string da)
        {
            if (!string.IsNullOrEmpty(da) && da.Length >= 8
                && DateTime.TryParseExact(da.Substring(0, 8), "yyyyMMdd", CultureInfo.InvariantCulture,
                                          DateTimeStyles.None, out DateTime d))
                return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            return string.Empty;
        }
    }
}
