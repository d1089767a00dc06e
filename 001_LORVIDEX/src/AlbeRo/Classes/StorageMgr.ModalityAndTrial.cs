/*
 * Resolves two things for the signed-in location: a modality record for a scan family, and a trial
 * patient for a pending subject identified by EMR ID. Modality resolution first tries the cached
 * list for the location. Only on a miss, while holding a create gate, it re-reads the list from
 * the API, stamps it back into the cache, and posts at most one new modality. Per-key retry delays
 * and a captured load-gate generation stop stale or repeated creates. Trial resolution runs under
 * its own gate and goes through remembered patients, exact EMR matches and patient creation, in
 * that order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Dynamic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using AlbeRo.Entities;
using Newtonsoft.Json;
using Windows.Globalization.DateTimeFormatting;
using Windows.UI.Popups;
using Microsoft.Data.Sqlite;
using LORVIDEX.Core;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.Trial;
using System.Text.Json.Serialization;
using Microsoft.Extensions.DependencyInjection;
using AlbeRo.Models;

namespace AlbeRo.Classes
{
    public partial class StorageMgr
    {
        /// <summary>
        /// The result carries either a modality, or a null modality with the device flag set, plus
        /// a reason and the location it was resolved for. Every early exit returns a Failed
        /// resolution with a short reason code, such as "offline" or "gate-busy", instead of
        /// throwing.
        /// </summary>
        internal async Task<ModalityResolution> EnsureModalityForScanTypeAsync(ScanModalityFamily family, Guid deviceModalityId, string deviceModalityName, string purpose, bool ignoreWait = false)
        {
            // The location is read once, so each later check can tell whether the user switched
            // locations while this call was awaiting.
            var locationId = App.aLocationId;
            if (family == null) return ModalityResolution.Failed("no-scan-modality", locationId);
            if (string.IsNullOrWhiteSpace(locationId)) return ModalityResolution.Failed("no-location", locationId);

            // A different generation later means the device list was reloaded meanwhile, so
            // results gathered under the old one are discarded.
            var generation = DeviceListLoadGate.Shared.Generation;

            // Fast path: reuse on-hand configuration without touching network or gate.
            var local = SnapshotModalities(ModalitiesFor(locationId));
            if (local != null)
            {
                Modality hit;
                var choice = ChooseModality(family, local, deviceModalityId, deviceModalityName, out hit);
                if (hit != null) return new ModalityResolution(hit, false, choice.Reason, locationId);
                // ChooseModality may decide that the device's own modality should be used even
                // without a matching record; the true flag passes that decision to the caller.
                if (choice.UseDevice) return new ModalityResolution(null, true, choice.Reason, locationId);
            }

            // Cloud mode and connectivity are checked only after a local miss, so cached hits
            // still resolve offline.
            if (!mUseCloud) return ModalityResolution.Failed("local-mode", locationId);
            if (!App.IsConnectedToInternet()) return ModalityResolution.Failed("offline", locationId);

            // The key combines generation, location and the family's create name, falling back to
            // its first name. A failed create therefore delays only that family at that location,
            // and a reload starts with fresh keys.
            var retryKey = ModalityRetryKey(generation, locationId, family.CreateName ?? family.Names[0]);
            if (!ignoreWait && IsModalityCreateWaiting(retryKey)) return ModalityResolution.Failed("retry-wait", locationId);

            // If the wait times out, the method returns before entering the try, so Release in the
            // finally runs only when the gate was actually acquired.
            if (!await mModalityCreateGate.WaitAsync(ModalityGateTimeout).ConfigureAwait(false))
                return ModalityResolution.Failed("gate-busy", locationId);

            try
            {
                // Location or generation may have changed while this call waited for the gate.
                if (!string.Equals(App.aLocationId, locationId, StringComparison.OrdinalIgnoreCase) || generation != DeviceListLoadGate.Shared.Generation)
                    return ModalityResolution.Failed("location-changed", locationId);

                // Another caller holding the gate may have just created and cached the modality,
                // so the snapshot is taken again before any network work.
                local = SnapshotModalities(ModalitiesFor(locationId));
                if (local != null)
                {
                    Modality hit;
                    var localChoice = ChooseModality(family, local, deviceModalityId, deviceModalityName, out hit);
                    if (hit != null) return new ModalityResolution(hit, false, localChoice.Reason, locationId);
                }

                // A caller that held the gate earlier may have failed and set a delay for this
                // same key.
                if (!ignoreWait && IsModalityCreateWaiting(retryKey)) return ModalityResolution.Failed("retry-wait", locationId);

                var sw = Stopwatch.StartNew();
                var token = App.aApiToken;
                // The client is created per call and disposed with the using block; the auth retry
                // handler wraps every request it sends.
                using (var http = new HttpClient(new AuthRetryHandler(new HttpClientHandler())))
                {
                    Modality created = null;
                    http.Timeout = ModalityRequestDeadline;
                    var baseUri = new Uri(App.aApiUrl);

                    // Fresh list first (against the stale snapshot), deadline-capped.
                    var listResult = await WithModalityDeadline(NonInteractiveApiGet.GetJsonAsync<ObservableCollection<Modality>>(http, NonInteractiveApiGet.BuildEntityUri(baseUri, "Modality", locationId), token, System.Threading.CancellationToken.None)).ConfigureAwait(false);
                    // A failed list read also delays creates for this key, so repeated scans do
                    // not keep hitting a failing endpoint.
                    if (!listResult.Succeeded) { DelayModalityCreate(retryKey); return ModalityResolution.Failed("list-" + listResult.Failure, locationId); }

                    var loaded = listResult.Value;
                    // Null entries from the response are dropped before choosing and caching.
                    var refreshed = loaded.Where(m => m != null).ToList();
                    // Checked again before stamping, so a list fetched for an old location or
                    // generation never overwrites the current cache.
                    if (!string.Equals(App.aLocationId, locationId, StringComparison.OrdinalIgnoreCase) || generation != DeviceListLoadGate.Shared.Generation)
                        return ModalityResolution.Failed("location-changed", locationId);
                    StampModalities(new ObservableCollection<Modality>(refreshed), locationId, generation);

                    Modality pick;
                    var choice = ChooseModality(family, refreshed, deviceModalityId, deviceModalityName, out pick);
                    // A match in the fresh list clears any pending delay for the key.
                    if (pick != null) { ClearModalityCreateDelay(retryKey); return new ModalityResolution(pick, false, choice.Reason, locationId); }

                    if (choice.UseDevice) return new ModalityResolution(null, true, choice.Reason, locationId);

                    // Checked a third time right before the POST, because the list request itself
                    // may have taken the whole deadline.
                    if (IsModalityCreateWaiting(retryKey)) return ModalityResolution.Failed("retry-wait", locationId);

                    // Create exactly one missing family. Deadline-capped.
                    var createResult = await WithModalityDeadline(NonInteractiveApiPost.PostJsonAsync<Modality>(http, NonInteractiveApiPost.BuildEntityUri(baseUri, "Modality"), new Dictionary<string, string> { { "name", choice.CreateName }, { "locationId", locationId } }, token, System.Threading.CancellationToken.None)).ConfigureAwait(false);
                    // The body posts only the name and location. For example, creating "CT" at
                    // location L sends {"name":"CT","locationId":L}.
                    created = createResult.Value;
                    var createFailure = createResult.Failure;
                    // A response without a usable id counts as a failure with reason "no-id".
                    if (created != null && created.Id == Guid.Empty) { created = null; createFailure = "no-id"; }
                    if (created == null)
                    {
                        // The failure is delayed and logged with the HTTP status and elapsed
                        // milliseconds, so the next attempt for this key waits.
                        DelayModalityCreate(retryKey);
                        App.LogTelemetry("ImageModalityCreateFailed",
                            null,
                            new Dictionary<string, string> { { "name", choice.CreateName ?? string.Empty }, { "scanModality", family.Abbreviation ?? string.Empty }, { "purpose", purpose ?? string.Empty }, { "failure", createFailure ?? string.Empty }, { "locationId", locationId } },
                            new Dictionary<string, double> { { "status", createResult.StatusCode }, { "durationMs", sw.ElapsedMilliseconds } });
                        return ModalityResolution.Failed("create-" + createFailure, locationId);
                    }

                    // If the server omits the name, the requested name is filled in so later
                    // matching and telemetry see it.
                    if (string.IsNullOrWhiteSpace(created.Name)) created.Name = choice.CreateName;
                    // The new record joins the refreshed list, which is re-stamped only when
                    // location and generation still match.
                    refreshed.Add(created);
                    // Protect post-create API/cache - only stamp if location+generation still valid.
                    if (string.Equals(App.aLocationId, locationId, StringComparison.OrdinalIgnoreCase) && generation == DeviceListLoadGate.Shared.Generation)
                        StampModalities(new System.Collections.ObjectModel.ObservableCollection<Modality>(refreshed), locationId, generation);
                    ClearModalityCreateDelay(retryKey);

                    // The "before" field excludes the created record, so it lists the modalities
                    // that existed before this create.
                    App.LogTelemetry("ImageModalityCreated",
                        null,
                        new Dictionary<string, string> { { "name", created.Name }, { "modalityId", created.Id.ToString() }, { "scanModality", family.Abbreviation ?? string.Empty }, { "purpose", purpose ?? string.Empty }, { "locationModalitiesBefore", string.Join(",", refreshed.Where(m => m != created).Select(m => m.Name)) }, { "locationId", locationId } },
                        new Dictionary<string, double> { { "durationMs", sw.ElapsedMilliseconds } });
                    return new ModalityResolution(created, false, "created", locationId);
                }
            }
            finally
            {
                // Runs on every path after a successful wait, including returns and exceptions
                // inside the try.
                mModalityCreateGate.Release();
            }
        }

        /// <summary>
        /// The core resolution runs only while sTrialSubjectResolveGate is held; the finally
        /// releases it even when the core throws.
        /// </summary>
        public async Task<TrialSubjectResolutionResult> ResolveTrialSubjectByExactEmrIdAsync(PendingTrialSubjectIntent intent)
        {
            await sTrialSubjectResolveGate.WaitAsync();
            try
            {
                return await ResolveTrialSubjectByExactEmrIdCoreAsync(intent);
            }
            finally
            {
                sTrialSubjectResolveGate.Release();
            }
        }

        /// <summary>
        /// Outcomes are Success, Review (a person must decide), Retry (try later) or Offline.
        /// Exceptions are converted to one of these, never rethrown.
        /// </summary>
        private async Task<TrialSubjectResolutionResult> ResolveTrialSubjectByExactEmrIdCoreAsync(PendingTrialSubjectIntent intent)
        {
            if (intent == null || intent.TenantId != CurrentPendingTrialTenantId)
                return TrialSubjectResolutionResult.Review("Pending trial subject belongs to a different tenant.");
            // The blocked check repeats after each await, because the queue can become blocked
            // while a lookup or insert is in flight.
            if (IsPendingTrialRegistryProcessingBlocked())
                return TrialSubjectResolutionResult.Retry("Trial queue needs attention; new trial work is paused.");
            if (!App.IsConnectedToInternet())
                return TrialSubjectResolutionResult.Offline("Waiting for internet");

            // The normalized code is used for every lookup and for the ordinal comparison with the
            // created patient's EMR ID.
            var emrId = TrialSubjectMappingPreset.NormalizeCode(intent.EmrId);
            if (string.IsNullOrWhiteSpace(emrId))
                return TrialSubjectResolutionResult.Review("Pending trial subject has no EMR ID.");

            try
            {
                if (IsPendingTrialRegistryProcessingBlocked())
                    return TrialSubjectResolutionResult.Retry("Trial queue needs attention; new trial work is paused.");
                // A remembered patient is accepted only if it is still on the roster; this lookup
                // also allows a case-insensitive key match.
                var remembered = TryGetRememberedTrialPatient(emrId, allowCaseInsensitiveKeyFallback: true);
                if (remembered != null && await IsPatientStillOnRosterAsync(remembered))
                    return TrialSubjectResolutionResult.Success(remembered);

                var matches = await LoadExactTrialPatientMatchesAsync(emrId);
                if (IsPendingTrialRegistryProcessingBlocked())
                    return TrialSubjectResolutionResult.Retry("Trial queue needs attention; new trial work is paused.");
                // Several exact matches are ambiguous and go to review rather than picking one.
                if (matches.Count > 1)
                    return TrialSubjectResolutionResult.Review(MultipleExactTrialPatientMatchesPrefix + emrId + ".");
                if (matches.Count == 1)
                {
                    await AddPatientToRosterIfMissingAsync(matches[0]);
                    RememberResolvedTrialPatient(emrId, matches[0]);
                    return TrialSubjectResolutionResult.Success(matches[0]);
                }

                // With no server match, only an exact-key remembered patient still on the roster
                // is accepted before creating a new one.
                var rosterRecord = TryGetRememberedTrialPatient(emrId, allowCaseInsensitiveKeyFallback: false);
                if (rosterRecord != null && await IsPatientStillOnRosterAsync(rosterRecord))
                    return TrialSubjectResolutionResult.Success(rosterRecord);

                // A subject that came from another location is not created here; an empty origin
                // is allowed.
                if (!string.IsNullOrWhiteSpace(intent.OriginLocationId) && !string.Equals(intent.OriginLocationId, App.aLocationId, StringComparison.OrdinalIgnoreCase))
                    return TrialSubjectResolutionResult.Review("Sign in to the trial subject's original location before creating it.");

                var draft = intent.ToDraft();
                var created = new Patient
                {
                    Firstname = draft.FirstName,
                    Lastname = draft.LastName,
                    MiddleInitial = string.Empty,
                    DOB = draft.DateOfBirthMillis,
                    EMRId = emrId,
                };

                Patient createdPatient = null;
                Exception createException = null;
                if (IsPendingTrialRegistryProcessingBlocked())
                    return TrialSubjectResolutionResult.Retry("Trial queue needs attention; new trial work is paused.");
                // The insert exception is kept rather than thrown, because the server may have
                // stored the patient anyway; the re-query below can then find it.
                try
                {
                    createdPatient = await ApiService.Instance.InsertPatientAsync(created, "trialkit-pending");
                }
                catch (Exception ex)
                {
                    createException = ex;
                }

                if (IsPendingTrialRegistryProcessingBlocked())
                    return TrialSubjectResolutionResult.Retry("Trial queue needs attention; new trial work is paused.");
                // The created patient is trusted only with a real id and an EMR ID that normalizes
                // to the requested one.
                if (createdPatient != null && createdPatient.Id != Guid.Empty && string.Equals(TrialSubjectMappingPreset.NormalizeCode(createdPatient.EMRId), emrId, StringComparison.Ordinal))
                {
                    await AddPatientToRosterIfMissingAsync(createdPatient);
                    RememberResolvedTrialPatient(emrId, createdPatient);
                    return TrialSubjectResolutionResult.Success(createdPatient);
                }

                // For example, if the insert timed out but the server saved the patient, this
                // lookup returns one match and resolution still succeeds.
                matches = await LoadExactTrialPatientMatchesAsync(emrId);
                if (IsPendingTrialRegistryProcessingBlocked())
                    return TrialSubjectResolutionResult.Retry("Trial queue needs attention; new trial work is paused.");
                if (matches.Count == 1)
                {
                    await AddPatientToRosterIfMissingAsync(matches[0]);
                    RememberResolvedTrialPatient(emrId, matches[0]);
                    return TrialSubjectResolutionResult.Success(matches[0]);
                }
                if (matches.Count > 1)
                    return TrialSubjectResolutionResult.Review(MultipleExactTrialPatientMatchesPrefix + emrId + ".");

                // Zero matches after an attempted create yield Retry, using the insert error
                // message when there was one.
                return TrialSubjectResolutionResult.Retry(createException != null ? createException.Message : "The trial patient could not be confirmed after creation.");
            }
            catch (Exception ex)
            {
                // Connectivity is checked again so network failures report Offline rather than a
                // generic retry.
                if (!App.IsConnectedToInternet())
                    return TrialSubjectResolutionResult.Offline("Waiting for internet");
                return TrialSubjectResolutionResult.Retry(ex.Message);
            }
        }
    }
}
